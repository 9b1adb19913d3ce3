/*
 * Tests the disc flight model and the disc sample ring. The flight test throws a disc along +x,
 * moving it in the test itself from the velocity that Step returns, then bounces it off walls and
 * lets a Free disc lose its free force. The ring test interpolates between snapshots, returns
 * recorded transitions exactly, and turns an unreachable jump into a Teleport boundary.
 */
using System;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class PlayableOnlineDiscTests
    {
        private const float FixedDelta = 1f / 60f;

        [Fact]
        public void DiscFliesAlongItsThrowAndBouncesOffAWall()
        {
            PlayableOnlineDiscFlightState flight = PlayableOnlineDiscFlightModel.Begin(
                Vector2.right, 0f, Vector2.zero, 1f, 0f, false, FixedDelta);
            // The environment is only given the disc's current position before each Step; its
            // other fields stay at their defaults.
            var environment = new PlayableOnlineDiscFlightEnvironment();
            Vector2 position = Vector2.zero;
            for (int i = 0; i < 10; i++)
            {
                environment.discPosition = position;
                PlayableOnlineDiscFlightModel.Step(ref flight, in environment, FixedDelta);
                // Step updates velocity but not position, so the test integrates position itself
                // at the fixed delta.
                position += flight.velocity * FixedDelta;
            }
            Assert.Equal(PlayableOnlineDiscFlightPhase.Throwing, flight.phase);
            // Ten steps last 1/6 of a second, so passing x = 1 means an average speed above 6
            // units per second.
            Assert.True(position.x > 1f);
            Assert.Equal(0f, position.y, 4);
            Assert.True(flight.velocity.magnitude <= flight.speedLimit);

            Vector2 incoming = flight.velocity;
            // A left-facing normal is a wall in front of a disc moving right.
            PlayableOnlineDiscFlightModel.ApplyBounce(ref flight, incoming, Vector2.left, false, 0f, FixedDelta);
            // Worked case: an incoming x speed of v becomes -v times Bounciness.
            Assert.Equal(-incoming.x * PlayableOnlineDiscFlightModel.Bounciness, flight.velocity.x, 3);
            Assert.Equal(Vector2.left, flight.throwDirection);
            Assert.False(flight.isSpinning);

            // A returning disc that hits a wall goes free; a step spends its free force once.
            flight.phase = PlayableOnlineDiscFlightPhase.Returning;
            flight.returnDirection = flight.velocity.normalized;
            PlayableOnlineDiscFlightModel.ApplyBounce(ref flight, flight.velocity, Vector2.right, false, 0f, FixedDelta);
            Assert.Equal(PlayableOnlineDiscFlightPhase.Free, flight.phase);
            float freeStrength = flight.freeStrength;
            PlayableOnlineDiscFlightModel.Step(ref flight, in environment, FixedDelta);
            // Free strength decays by a factor of (1 - 20 * dt); at 60 Hz that is 1 - 1/3, leaving
            // two thirds after one step.
            Assert.Equal(freeStrength * (1f - 20f * FixedDelta), flight.freeStrength, 3);
        }

        [Fact]
        public void RingSamplesBetweenSnapshotsAndExactlyAtTransitions()
        {
            var ring = new PlayableOnlineDiscSampleRing();
            // At 60 units per second and 1/60 s per tick, the disc moves one unit per tick, so it
            // goes from x = 0 at tick 10 to x = 2 at tick 12.
            var velocity = new Vector2(60f, 0f);
            ring.InsertSnapshot(10u, Vector2.zero, velocity);
            ring.InsertSnapshot(12u, new Vector2(2f, 0f), velocity);

            Assert.True(ring.TryEvaluate(11.0, out PlayableOnlineDiscSampledPose between));
            Assert.False(between.ExactBoundary);
            // Halfway between the two snapshots, the interpolated position is x = 1.
            Assert.Equal(1f, between.Position.x, 3);

            ring.InsertTransition(11u, 1u, PlayableOnlineDiscSampleKind.Ricochet, new Vector2(1f, 0f), velocity, -velocity);
            // Once a ricochet is recorded at tick 11, evaluating that tick returns the boundary
            // itself, with the outgoing velocity.
            Assert.True(ring.TryEvaluate(11.0, out PlayableOnlineDiscSampledPose bounce));
            Assert.True(bounce.ExactBoundary);
            Assert.Equal(PlayableOnlineDiscSampleKind.Ricochet, bounce.BoundaryKind);
            Assert.Equal(-velocity, bounce.Velocity);
            // Searching from tick 10.5 finds the ricochet at tick 11 as the next discontinuity.
            Assert.True(ring.TryGetNextDiscontinuity(10.5, out uint tick, out _));
            Assert.Equal(11u, tick);

            // A transition needs an event kind, and an unreachable jump is recorded as a teleport.
            Assert.Throws<ArgumentException>(() => ring.InsertTransition(13u, 1u, PlayableOnlineDiscSampleKind.Snapshot, Vector2.zero, velocity, velocity));
            // Going from x = 2 at tick 12 to x = 200 at tick 13 is far beyond one unit per tick,
            // so the ring records a Teleport boundary at tick 13.
            ring.InsertSnapshot(13u, new Vector2(200f, 0f), velocity);
            Assert.True(ring.TryGetBoundary(13u, out PlayableOnlineDiscBoundary jump));
            Assert.Equal(PlayableOnlineDiscSampleKind.Teleport, jump.Kind);
        }
    }
}
