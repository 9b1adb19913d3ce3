using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The floor timeline, the dynamic obstacles and the snapshot replication, judged at their edges.</summary>
    public class ReplicationTests
    {
        private static PlayableOnlineFloorTransitionV15 Floor(uint eventId, uint entityId, PlayableOnlineFloorFamilyV15 family,
            PlayableOnlineFloorPhaseV15 phase, uint tick, int mask = 0)
        {
            return new PlayableOnlineFloorTransitionV15
            {
                EventId = eventId, EntityId = entityId, Family = family, Phase = phase, ServerTick = tick, CausalActorMask = mask
            };
        }

        [Fact]
        public void FloorIdentitiesCarryTheirFamilyAndIndexAndTheStableOrderListsTrapsFirst()
        {
            PlayableOnlineFloorRegistrySlotV15[] slots = PlayableOnlineFloorRegistryV15.BuildStableOrder(2, 1);
            Assert.Equal(3, slots.Length);
            Assert.Equal(PlayableOnlineFloorFamilyV15.TrapFloor, slots[1].Family);
            Assert.Equal(1, slots[1].SourceIndex);
            Assert.Equal(PlayableOnlineFloorFamilyV15.FallingFloor, slots[2].Family);
            Assert.Equal(0, slots[2].SourceIndex);

            Assert.True(PlayableOnlineFloorRegistryV15.TryDecode(slots[2].EntityId, out var family, out int index));
            Assert.Equal(PlayableOnlineFloorFamilyV15.FallingFloor, family);
            Assert.Equal(0, index);
            Assert.NotEqual(0u, slots[0].EntityId);
            Assert.False(PlayableOnlineFloorRegistryV15.TryDecode(slots[0].EntityId & 0xFF000000u, out _, out index));
            Assert.Equal(-1, index);
            Assert.False(PlayableOnlineFloorRegistryV15.TryDecode((3u << 24) | 1u, out _, out _));

            Assert.True(PlayableOnlineFloorRegistryV15.IsValidPhase(PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Respawning));
            Assert.False(PlayableOnlineFloorRegistryV15.IsValidPhase(PlayableOnlineFloorFamilyV15.FallingFloor, PlayableOnlineFloorPhaseV15.Respawning));
            Assert.True(PlayableOnlineFloorRegistryV15.IsValidPhase(PlayableOnlineFloorFamilyV15.FallingFloor, PlayableOnlineFloorPhaseV15.Fallen));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineFloorRegistryV15.Encode(PlayableOnlineFloorFamilyV15.None, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineFloorRegistryV15.BuildStableOrder(-1, 0));
        }

        [Fact]
        public void TheFloorTimelinePresentsEachTransitionOnceInTickOrderAndSamplesItsProgress()
        {
            uint trap = PlayableOnlineFloorRegistryV15.Encode(PlayableOnlineFloorFamilyV15.TrapFloor, 0);
            uint falling = PlayableOnlineFloorRegistryV15.Encode(PlayableOnlineFloorFamilyV15.FallingFloor, 0);
            var timeline = new PlayableOnlineFloorTimelineV15(2);
            var warning = Floor(1, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Warning, 10);
            Assert.True(timeline.ObserveFloor(warning));
            Assert.False(timeline.ObserveFloor(warning));
            Assert.True(timeline.ObserveFloor(Floor(3, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Falling, 20, 0b10)));
            Assert.True(timeline.ObserveFloor(Floor(4, falling, PlayableOnlineFloorFamilyV15.FallingFloor, PlayableOnlineFloorPhaseV15.Warning, 18)));
            Assert.True(timeline.ObservePlayerDied(5, 1, 25, trap, 3));

            var actions = new List<PlayableOnlineFloorPresentationActionV15>();
            Assert.Equal(1, timeline.Advance(15.0, actions));
            Assert.Equal(4, timeline.Advance(30.0, actions));
            // the falling floor's warning (tick 18) was observed last but is presented first
            Assert.Equal(new uint[] { 1, 4, 3, 3, 5 }, actions.ConvertAll(a => a.EventId).ToArray());
            Assert.Equal(PlayableOnlineFloorPresentationActionKindV15.FloorState, actions[2].Kind);
            Assert.Equal(PlayableOnlineFloorPresentationActionKindV15.ActorFalling, actions[3].Kind);
            Assert.Equal(1, actions[3].ActorSlot);
            Assert.Equal(PlayableOnlineFloorPresentationActionKindV15.PlayerDied, actions[4].Kind);
            Assert.Equal(0, timeline.Advance(40.0, actions));

            Assert.False(timeline.TrySample(trap, 5.0, out _));
            Assert.True(timeline.TrySample(trap, 50.0, out var sample));
            Assert.Equal(PlayableOnlineFloorPhaseV15.Falling, sample.Phase);
            Assert.Equal(0.5f, sample.NormalizedProgress, 3); // 30 ticks at 60 Hz into a one-second trap fall
        }

        [Fact]
        public void AFloorTimelineRefusesIncoherentTransitionsAndACancelledDeathDropsItsActorFall()
        {
            uint trap = PlayableOnlineFloorRegistryV15.Encode(PlayableOnlineFloorFamilyV15.TrapFloor, 0);
            var timeline = new PlayableOnlineFloorTimelineV15(2);
            Assert.True(timeline.ObserveFloor(Floor(2, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Falling, 20, 0b01)));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                timeline.ObserveFloor(Floor(2, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Falling, 21, 0b01)));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                timeline.ObserveFloor(Floor(1, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Warning, 22)));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                timeline.ObserveFloor(Floor(4, trap, PlayableOnlineFloorFamilyV15.TrapFloor, PlayableOnlineFloorPhaseV15.Idle, 22, 0b01)));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                timeline.ObserveFloor(Floor(4, trap, PlayableOnlineFloorFamilyV15.FallingFloor, PlayableOnlineFloorPhaseV15.Idle, 22)));
            Assert.Throws<ArgumentOutOfRangeException>(() => timeline.ObservePlayerDied(6, 0, 30, trap, 6));

            Assert.True(timeline.ObservePlayerDied(3, 0, 22, trap, 2));
            Assert.True(timeline.ObservePlayerDied(7, 1, 24, trap, 2)); // slot 1 was not on the falling floor
            timeline.CancelPendingDeaths(0);
            var actions = new List<PlayableOnlineFloorPresentationActionV15>();
            Assert.Equal(1, timeline.Advance(30.0, actions));
            Assert.Equal(PlayableOnlineFloorPresentationActionKindV15.FloorState, actions[0].Kind);

            Assert.True(PlayableOnlineFloorTimelineV15.ShouldHoldActorFalling(20, 20, true));
            Assert.False(PlayableOnlineFloorTimelineV15.ShouldHoldActorFalling(20, 21, true));
            Assert.False(PlayableOnlineFloorTimelineV15.ShouldHoldActorFalling(20, 19, false));
        }

        [Fact]
        public void ATouchingActorIsPushedOutOfCircleAndPolygonObstaclesAndCarriedOnlyByMovingOnes()
        {
            var still = new PlayableOnlineDynamicStateWireV14();
            var circle = PlayableOnlineDynamicColliderGeometryV14.Circle(Vector2.zero, 1f);
            Assert.True(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(circle, still, new Vector2(1.5f, 0f), 1f, out var hit));
            Assert.Equal(0.501f, hit.Correction.x, 4); // overlap 0.5 plus the separation epsilon
            Assert.Equal(1f, hit.Normal.x, 4);
            Assert.False(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(circle, still, new Vector2(2f, 0f), 1f, out _));
            Assert.False(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(circle, still, new Vector2(0.5f, 0f), 0f, out _));

            var turned = new PlayableOnlineDynamicStateWireV14 { RotationDegrees = 90f };
            var offset = PlayableOnlineDynamicColliderGeometryV14.Circle(new Vector2(2f, 0f), 0.5f);
            Assert.True(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(offset, turned, new Vector2(0f, 2.6f), 0.5f, out hit));
            Assert.Equal(1f, hit.Normal.y, 4);

            var square = PlayableOnlineDynamicColliderGeometryV14.Polygon(new[]
            {
                new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) }
            });
            Assert.True(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(square, still, new Vector2(1.5f, 0f), 1f, out hit));
            Assert.Equal(0.501f, hit.Correction.x, 4);
            Assert.True(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(square, still, new Vector2(0.5f, 0f), 0.25f, out hit));
            Assert.Equal(0.751f, hit.Correction.x, 4); // from inside: to the edge plus the radius
            Assert.False(PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(square, still, new Vector2(2.5f, 0f), 1f, out _));

            var contact = new PlayableOnlineDynamicPenetrationV14 { Normal = Vector2.right, ContactMidpoint = new Vector2(1f, 0f) };
            var pushing = new PlayableOnlineDynamicStateWireV14 { Flags = PlayableOnlineDynamicStateFlagsV14.Moving, LinearVelocity = new Vector2(2f, 0f) };
            Assert.Equal(2f, PlayableOnlineDynamicContactSolverV14.MovingObstacleVelocityDelta(pushing, contact).x, 4);
            pushing.LinearVelocity = new Vector2(-2f, 0f);
            Assert.Equal(Vector2.zero, PlayableOnlineDynamicContactSolverV14.MovingObstacleVelocityDelta(pushing, contact));
            pushing.Flags = 0;
            pushing.LinearVelocity = new Vector2(2f, 0f);
            Assert.Equal(Vector2.zero, PlayableOnlineDynamicContactSolverV14.MovingObstacleVelocityDelta(pushing, contact));
            var spinning = new PlayableOnlineDynamicStateWireV14
            {
                Flags = PlayableOnlineDynamicStateFlagsV14.Moving | PlayableOnlineDynamicStateFlagsV14.Rotating, AngularVelocityDegrees = 90f
            };
            Assert.Equal(Mathf.PI / 2f, PlayableOnlineDynamicContactSolverV14.MovingObstacleVelocityDelta(spinning, contact).y, 4);
        }

        private static PlayableOnlineDynamicStateWireV14 At(float x, float rotation = 0f, float velocityX = 0f)
        {
            return new PlayableOnlineDynamicStateWireV14
            {
                Position = new Vector3(x, 0f, 0f), RotationDegrees = rotation, LinearVelocity = new Vector2(velocityX, 0f)
            };
        }

        [Fact]
        public void DynamicHistoryInterpolatesBetweenTicksExtrapolatesOnlyBrieflyAndRefusesOutOfOrderTicks()
        {
            var history = new PlayableOnlineDynamicStateHistoryV14();
            history.Observe(10, At(0f, 350f));
            history.Observe(20, At(10f, 10f, 60f));
            Assert.Throws<InvalidOperationException>(() => history.Observe(20, At(0f)));
            Assert.Throws<ArgumentOutOfRangeException>(() => history.Observe(0, At(0f)));

            Assert.True(history.TrySample(15.0, false, out var state));
            Assert.Equal(5f, state.Position.x, 4);
            Assert.Equal(360f, state.RotationDegrees, 3); // through 0 degrees, not back across 180
            Assert.False(history.TrySample(9.0, false, out _));
            Assert.True(history.TrySample(23.0, true, out state));
            Assert.Equal(13f, state.Position.x, 4); // 3 ticks at 60 units per second
            Assert.True(history.TrySample(23.0, false, out state));
            Assert.Equal(10f, state.Position.x, 4);

            Assert.True(history.TrySampleWithinHorizon(26.0, true, out _));
            Assert.False(history.TrySampleWithinHorizon(27.0, true, out _));
            Assert.False(history.TrySampleWithinHorizon(21.0, false, out _));
        }

        [Fact]
        public void PresentationHoldsTheOldestDynamicFrameOnlyOnceAnEarlierOneWasEvicted()
        {
            var history = new PlayableOnlineDynamicStateHistoryV14();
            for (uint tick = 1; tick <= PlayableOnlineDynamicStateHistoryV14.Capacity; tick++) history.Observe(tick, At(tick));
            Assert.False(history.TrySampleForPresentation(0.5, out _, out bool clamped));
            Assert.False(clamped);

            history.Observe(PlayableOnlineDynamicStateHistoryV14.Capacity + 1, At(99f));
            Assert.Equal(2u, history.OldestServerTick);
            Assert.True(history.TrySampleForPresentation(1.0, out var state, out clamped));
            Assert.True(clamped);
            Assert.Equal(2f, state.Position.x);
            Assert.True(history.TrySampleForPresentation(2.5, out state, out clamped));
            Assert.False(clamped);
            Assert.Equal(2.5f, state.Position.x, 4);
        }

        private static PlayableOnlineEventFrame[] Events(uint count)
        {
            var events = new PlayableOnlineEventFrame[count];
            for (uint i = 0; i < count; i++) events[i].EventId = i + 1;
            return events;
        }

        [Fact]
        public void APeerEmissionResendsEachEventForItsWindowAndCarriesTheMatchBlockAtOpeningOnChangeAndOnRefresh()
        {
            var emission = new PlayableOnlineSnapshotPeerEmissionV28(2);
            var scores = new[] { 0, 0 };
            Assert.Equal(0, emission.Advance(2, Events(2), 2, 1, -1, scores, 2).EventCount);
            var plan = emission.Advance(3, Events(3), 3, 1, -1, scores, 2);
            Assert.Equal(2, plan.EventStart);
            Assert.Equal(1, plan.EventCount);
            plan = emission.Advance(4, Events(4), 4, 1, -1, scores, 2);
            Assert.Equal(2, plan.EventStart); // event 3 again, with the new event 4
            Assert.Equal(2, plan.EventCount);
            Assert.Equal(1, emission.Advance(4, Events(4), 4, 1, -1, scores, 2).EventCount);
            Assert.Equal(0, emission.Advance(4, Events(4), 4, 1, -1, scores, 2).EventCount);

            emission.Reset(2);
            var included = new List<bool>();
            for (int i = 0; i < 38; i++) included.Add(emission.Advance(0, null, 0, 1, -1, scores, 2).IncludeMatchBlock);
            Assert.DoesNotContain(false, included.GetRange(0, 8));
            Assert.DoesNotContain(true, included.GetRange(8, 29));
            Assert.True(included[37]); // refreshed on the thirtieth emission without it
            Assert.False(emission.Advance(0, null, 0, 1, -1, scores, 2).IncludeMatchBlock);
            scores[1] = 1;
            for (int i = 0; i < PlayableOnlineSnapshotPeerEmissionV28.MatchBlockChangeEmissions; i++)
                Assert.True(emission.Advance(0, null, 0, 1, -1, scores, 2).IncludeMatchBlock);
            Assert.False(emission.Advance(0, null, 0, 1, -1, scores, 2).IncludeMatchBlock);
        }

        [Fact]
        public void PersistentWireRefusalsFailOnlyTheSeatWhenEveryCauseWasSeatScoped()
        {
            var emission = new PlayableOnlineSnapshotPeerEmissionV28();
            for (int i = 1; i < PlayableOnlineSnapshotPeerEmissionV28.PersistentWireRefusalThreshold; i++)
                Assert.Equal(PlayableOnlineSnapshotWireEscalationV28.None, emission.RegisterWireRefusal(PlayableOnlineSnapshotRejectV28.SelfMotor));
            Assert.Equal(PlayableOnlineSnapshotWireEscalationV28.SeatFailClose, emission.RegisterWireRefusal(PlayableOnlineSnapshotRejectV28.SelfAction));

            Assert.Equal(PlayableOnlineSnapshotWireEscalationV28.MatchFailure, emission.RegisterWireRefusal(PlayableOnlineSnapshotRejectV28.Length));
            Assert.Equal(PlayableOnlineSnapshotWireEscalationV28.MatchFailure, emission.RegisterWireRefusal(PlayableOnlineSnapshotRejectV28.SelfMotor));
            Assert.Equal(PlayableOnlineSnapshotRejectV28.Length, emission.WireRefusalEscalationCause);

            emission.RegisterWireWritten();
            Assert.Equal(0, emission.WireRefusalStreak);
            Assert.Equal(PlayableOnlineSnapshotWireEscalationV28.None, emission.RegisterWireRefusal(PlayableOnlineSnapshotRejectV28.Length));
        }

        [Fact]
        public void ReceptionWaitsBoundedlyForAMatchBlockAndAnExactSelfThenRetainsTheAcceptedBlock()
        {
            var reception = new PlayableOnlineSnapshotReceptionV28(2);
            for (int i = 1; i < PlayableOnlineSnapshotReceptionV28.AwaitingDiscardLimit; i++)
                Assert.Equal(PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingMatchBlock, reception.Classify(false, true, false));
            Assert.Equal(PlayableOnlineSnapshotReceptionVerdictV28.FailAwaitingMatchBlock, reception.Classify(false, true, false));
            Assert.Equal(PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingExactSelf, reception.Classify(true, false, true));
            Assert.Equal(PlayableOnlineSnapshotReceptionVerdictV28.Accept, reception.Classify(true, false, false));

            reception.CommitAccepted(new PlayableOnlineSnapshotWireFrameV28
            {
                HasMatchBlock = true, RoundNumber = 4, WinnerSlot = 1, PackedScores = new[] { 3, 5 }
            });
            Assert.Equal(PlayableOnlineSnapshotReceptionVerdictV28.Accept, reception.Classify(false, true, false));
            Assert.Equal(5, reception.RetainedPackedScore(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => reception.RetainedPackedScore(2));
            var published = PlayableOnlineSnapshotReceptionV28.ResolvePublishedMatchBlock(
                new PlayableOnlineSnapshotWireFrameV28 { RoundNumber = 9 }, reception.RetainedRoundNumber, reception.RetainedWinnerSlot);
            Assert.Equal(4, published.RoundNumber);
            Assert.Equal(1, published.WinnerSlot);

            reception.CommitAccepted(new PlayableOnlineSnapshotWireFrameV28 { HasMatchBlock = true, RoundNumber = 5, PackedScores = new[] { 7 } });
            Assert.Equal(4, reception.RetainedRoundNumber); // a short score vector is not retained
        }

        [Fact]
        public void ReceptionReportsEachRejectCauseOnceAndCallsAStreakPersistentUntilAnAccept()
        {
            var reception = new PlayableOnlineSnapshotReceptionV28(2);
            Assert.True(reception.RegisterReject(PlayableOnlineSnapshotRejectV28.Length, out bool persistent));
            Assert.False(persistent);
            for (int i = 2; i < PlayableOnlineSnapshotReceptionV28.PersistentRejectThreshold; i++)
                Assert.False(reception.RegisterReject(PlayableOnlineSnapshotRejectV28.Length, out persistent));
            Assert.False(persistent);
            Assert.True(reception.RegisterReject(PlayableOnlineSnapshotRejectV28.DiscId, out persistent));
            Assert.True(persistent);
            Assert.Equal(29, reception.RejectCount(PlayableOnlineSnapshotRejectV28.Length));

            reception.CommitAccepted(new PlayableOnlineSnapshotWireFrameV28());
            Assert.False(reception.RegisterReject(PlayableOnlineSnapshotRejectV28.DiscId, out persistent));
            Assert.False(persistent);
        }

        [Fact]
        public void TheSimulationClockSynchronisesOnItsFirstFrameThenCountsDriftAndClampedSteps()
        {
            var clock = new PlayableOnlineSimulationClockTracker();
            Assert.Throws<ArgumentOutOfRangeException>(() => clock.ObserveFrame(0.5, 0.25, 1.0, 2, 0));
            clock.SetActive(true);
            Assert.Throws<ArgumentOutOfRangeException>(() => clock.ObserveFrame(0.5, 0.25, 1.0, -1, 0));

            // quarter-second steps; the first frame ran 2 steps in 0.6 s and leaves 0.1 s of phase
            PlayableOnlineSimulationClockFrameLedger frame = clock.ObserveFrame(0.6, 0.25, 1.0, 2, 0);
            Assert.Equal(1u, frame.Sequence);
            Assert.Equal(0L, frame.DriftTicks);
            Assert.False(frame.HasDiscontinuity);

            frame = clock.ObserveFrame(0.5, 0.25, 1.0, 1, 0);
            Assert.Equal(2, frame.ExpectedUnscaledSteps);
            Assert.Equal(1L, frame.DriftTicks);

            // 1.5 s is clamped to 1.0 s: six steps were due, four were executable
            frame = clock.ObserveFrame(1.5, 0.25, 1.0, 4, 3);
            Assert.Equal(2, frame.ClampedSteps);
            Assert.Equal(3L, frame.DriftTicks);
            Assert.Equal(1L, frame.ResidualExecutionDriftTicks);
            Assert.Equal(1u, clock.ClampEventCount);
            Assert.Equal(3L, clock.TotalSnapshotSamplesDropped);

            clock.SetActive(false);
            clock.SetActive(true);
            Assert.Equal(0L, clock.ObserveFrame(0.6, 0.25, 1.0, 1, 0).DriftTicks);
            Assert.Equal(3L, clock.MaximumAbsoluteDriftTicks);
        }
    }
}
