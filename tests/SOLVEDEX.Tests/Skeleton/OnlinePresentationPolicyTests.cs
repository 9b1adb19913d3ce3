/*
 * Checks the online powerup replication bounds and the world and moving-obstacle presentation
 * helpers, called mostly as static functions through the three aliases, with an instantiated
 * entity ledger. Powerup tests pack and unpack actor and disc state, validate it and sanitize it
 * for the wire, checking both refusals and the cause carried by an exception message. World tests
 * cover the sweep tick cursor, the slime window, sweep bounds, circle-polygon overlap, splashes
 * and spark direction. Obstacle tests step presented motion, time a course after a toggle,
 * estimate move percents and find arrival waypoints.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;
using Obstacle = SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy;
using Powerups = SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy;
using World = SOLVEDEX.Net.Skeleton.OnlineWorldPresentationPolicy;

namespace SOLVEDEX.Tests
{
    /// <summary>The powerup replication bounds and the world and moving-obstacle presentation rules.</summary>
    public class OnlinePresentationPolicyTests
    {
        [Fact]
        public void AnActorPowerupStateRoundTripsAndAnIncoherentOneIsRefusedWithItsCause()
        {
            int mask = Powerups.Disguise | Powerups.ReverseInputs;
            int packed = Powerups.PackActorPowerupState(mask, 10, 3, 5, true);
            Assert.True(Powerups.TryUnpackActorPowerupState(packed, true,
                out int unpackedMask, out byte reverse, out int index, out byte seed));
            Assert.Equal((mask, 10, 3, 5), (unpackedMask, (int)reverse, index, (int)seed));
            Assert.False(Powerups.TryUnpackActorPowerupState(packed, false, out _, out _, out _, out _));
            // Clearing Disguise while the packed index is still set makes the state refuse to
            // unpack.
            Assert.False(Powerups.TryUnpackActorPowerupState(packed & ~Powerups.Disguise, true, out _, out _, out _, out _));
            Assert.False(Powerups.TryUnpackActorPowerupState(1, false, out _, out _, out _, out _));

            var refused = Assert.Throws<ArgumentOutOfRangeException>(
                () => Powerups.PackActorPowerupState(Powerups.Disguise, 10, -1, 0, false));
            Assert.Contains("timer-inverse-sans-pouvoir", refused.Message);
            Assert.False(Powerups.TryPackActorPowerupState(Powerups.Disguise, 0, Powerups.MaximumDisguiseCount, 0, true, out _));
            Assert.False(Powerups.TryPackActorPowerupState(0, 0, 2, 0, false, out _));
            // BankShot sits above the sixteen legacy bits the packed state carries.
            Assert.False(Powerups.TryPackActorPowerupState(Powerups.BankShot, 0, -1, 0, false, out _));
        }

        [Fact]
        public void CounterchargeTravelsOnlyForALivingOverdriveHolderAndTheWireEncoderDropsItOtherwise()
        {
            int mask = Powerups.OverdriveDisc | Powerups.ReverseInputs;
            // The final argument, 1f, comes back as the countercharge on unpack.
            uint metadata = Powerups.PackActorMetadata(mask, 5, -1, 0, false, 1f);
            Assert.True(Powerups.IsValidActorPowerupState(mask, metadata, false, false));
            // The same metadata is valid with the last flag false but invalid with it true, and
            // invalid once OverdriveDisc leaves the mask.
            Assert.False(Powerups.IsValidActorPowerupState(mask, metadata, false, true));
            Assert.False(Powerups.IsValidActorPowerupState(Powerups.ReverseInputs, metadata, false, false));
            Powerups.UnpackActorMetadata(metadata, out byte reverse, out int index, out _, out float countercharge, out _, out _, out _);
            Assert.Equal((5, -1, 1f), ((int)reverse, index, countercharge));

            // A countercharge of 3f is refused.
            Assert.False(Powerups.TryPackActorMetadata(mask, 5, -1, 0, false, 3f, false, false, 0f, false, out _));
            var refused = Assert.Throws<ArgumentOutOfRangeException>(
                () => Powerups.PackActorMetadata(mask, 5, -1, 0, false, 1f, dead: true));
            Assert.Contains("countercharge", refused.Message);

            // With the final flag true the sanitizer keeps the mask, drops only the countercharge,
            // reports that discard, and returns metadata that validates for that case.
            int sent = Powerups.SanitizeActorMetadataForWire(mask, 5, -1, 0, false, 1f, false, false, 0f, true,
                out uint sanitized, out _, out OnlinePowerupWireDiscardV28 discarded);
            Assert.Equal(mask, sent);
            Assert.Equal(OnlinePowerupWireDiscardV28.Countercharge, discarded);
            Assert.True(Powerups.IsValidActorPowerupState(sent, sanitized, false, true));
        }

        [Fact]
        public void ADiscTrailNeedsTheMatchingPowerup()
        {
            // Trail 1 goes with FireDisc and 4 with BankShot; FireDisc alone refuses 2, 4 and 8.
            Assert.True(Powerups.IsValidDiscPowerupState(Powerups.FireDisc, 1));
            Assert.False(Powerups.IsValidDiscPowerupState(Powerups.SlimeDisc, 1));
            Assert.False(Powerups.IsValidDiscPowerupState(Powerups.FireDisc, 2));
            Assert.True(Powerups.IsValidDiscPowerupState(Powerups.BankShot, 4));
            Assert.False(Powerups.IsValidDiscPowerupState(Powerups.FireDisc, 4));
            Assert.False(Powerups.IsValidDiscPowerupState(Powerups.FireDisc, 8));

            // Trail 3 is accepted once both FireDisc and SlimeDisc are present, and round-trips
            // through the packed int.
            int packed = Powerups.PackDiscPowerupState(Powerups.FireDisc | Powerups.SlimeDisc, 3);
            Assert.True(Powerups.TryUnpackDiscPowerupState(packed, out int mask, out byte trail));
            Assert.Equal((Powerups.FireDisc | Powerups.SlimeDisc, 3), (mask, (int)trail));
            // Trail value 2 placed from bit 16 up next to FireDisc alone fails to unpack.
            Assert.False(Powerups.TryUnpackDiscPowerupState(Powerups.FireDisc | (2 << 16), out _, out _));
            var refused = Assert.Throws<ArgumentOutOfRangeException>(() => Powerups.PackDiscPowerupState(Powerups.SlimeDisc, 1));
            Assert.Contains("trainee-de-feu-sans-pouvoir-FireDisc", refused.Message);

            // From trail 3, a FireDisc-only mask keeps 1 on the wire and reports a Trail discard.
            Powerups.SanitizeDiscPowerupStateForWire(Powerups.FireDisc, 3, out byte sentTrail, out OnlinePowerupWireDiscardV28 discarded);
            Assert.Equal(1, sentTrail);
            Assert.Equal(OnlinePowerupWireDiscardV28.Trail, discarded);
        }

        [Fact]
        public void TheEntityLedgerIssuesIdsThatNeverRepeatAndLatchesEachEndOnce()
        {
            var ledger = new OnlineMonotonicEntityLifecycleLedger();
            // A second spawn under key 41 returns the same id with fresh false instead of issuing
            // a new one.
            uint first = ledger.RegisterSpawn(41, out bool fresh);
            Assert.True(fresh);
            Assert.Equal(first, ledger.RegisterSpawn(41, out fresh));
            Assert.False(fresh);
            uint second = ledger.RegisterSpawn(42, out _);
            Assert.True(second > first);

            // Collection and terminal end are each granted once per entity; an entity that reached
            // its terminal end cannot then be collected, and unknown key 43 never can.
            Assert.True(ledger.TryBeginCollection(41, out uint collected));
            Assert.Equal(first, collected);
            Assert.False(ledger.TryBeginCollection(41, out _));
            Assert.True(ledger.TryBeginTerminal(42, out _));
            Assert.False(ledger.TryBeginTerminal(42, out _));
            Assert.False(ledger.TryBeginCollection(42, out _));
            Assert.False(ledger.TryBeginCollection(43, out _));

            // ResetRound forgets the key mapping but ids keep rising, so key 41 gets a new id
            // above second and can be collected again; key 0 is rejected.
            ledger.ResetRound();
            Assert.False(ledger.TryResolve(41, out _));
            Assert.True(ledger.RegisterSpawn(41, out _) > second);
            Assert.True(ledger.TryBeginCollection(41, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => ledger.RegisterSpawn(0, out _));
        }

        [Fact]
        public void TheSweepCursorConsumesWholeTicksAndResyncsOnARewindOrAnOverlongFrame()
        {
            double cursor = 0.0;
            // From cursor 0, time 100.5 resyncs: no ticks run and the cursor jumps to 100.5.
            Assert.Equal(0, World.ConsumeWholeTicks(ref cursor, 100.5, out bool resync));
            Assert.True(resync);
            Assert.Equal(100.5, cursor);
            // From 100.5 to 103.2 two whole ticks run; the cursor moves to 102.5 and keeps the 0.7
            // remainder for later.
            Assert.Equal(2, World.ConsumeWholeTicks(ref cursor, 103.2, out resync));
            Assert.False(resync);
            Assert.Equal(102.5, cursor);

            // A time behind the cursor (102.0 < 102.5) is a rewind and resyncs.
            Assert.Equal(0, World.ConsumeWholeTicks(ref cursor, 102.0, out resync));
            Assert.True(resync);
            // The jump to 110.0 runs exactly the per-frame cap without resync, whereas the farther
            // jump to 119.5 resyncs to it; NaN leaves the cursor untouched.
            Assert.Equal(World.MaximumSweepStepsPerFrame, World.ConsumeWholeTicks(ref cursor, 110.0, out resync));
            Assert.False(resync);
            Assert.Equal(0, World.ConsumeWholeTicks(ref cursor, 119.5, out resync));
            Assert.True(resync);
            Assert.Equal(119.5, cursor);
            Assert.Equal(0, World.ConsumeWholeTicks(ref cursor, double.NaN, out resync));
            Assert.Equal(119.5, cursor);
        }

        [Fact]
        public void TheSlimeWindowStaysOpenNinetyTicksAfterTheLastIceContact()
        {
            double lastContact = 0.0;
            Assert.False(World.ObserveSlimeWindow(ref lastContact, false, 100u, 2u, 0.5f));
            // Ice contact at tick 100 with arguments 2 and 0.5 records 101.0 as the contact point.
            Assert.True(World.ObserveSlimeWindow(ref lastContact, true, 100u, 2u, 0.5f));
            Assert.Equal(101.0, lastContact);
            // 1.5 s at 60 Hz.
            Assert.True(World.ObserveSlimeWindow(ref lastContact, false, 191u, 0u, 0f));
            Assert.False(World.ObserveSlimeWindow(ref lastContact, false, 192u, 0u, 0f));
            // A NaN current time keeps the window open.
            Assert.True(World.IsSlimeWindowOpen(double.NaN, lastContact));
        }

        [Fact]
        public void ASweepIsBoundedPerTickAndACircleHitsAConvexPolygonOfEitherWinding()
        {
            // At most 2 units per tick: 2 passes in one tick, 2.1 needs two, and zero displacement
            // or zero ticks is refused.
            Assert.True(World.IsSweepableDisplacement(new Vector2(2f, 0f), 1));
            Assert.False(World.IsSweepableDisplacement(new Vector2(2.1f, 0f), 1));
            Assert.True(World.IsSweepableDisplacement(new Vector2(2.1f, 0f), 2));
            Assert.False(World.IsSweepableDisplacement(Vector2.zero, 1));
            Assert.False(World.IsSweepableDisplacement(new Vector2(1f, 0f), 0));

            var counterClockwise = new[] { new Vector2(0f, 0f), new Vector2(2f, 0f), new Vector2(2f, 2f), new Vector2(0f, 2f) };
            var clockwise = new[] { new Vector2(0f, 2f), new Vector2(2f, 2f), new Vector2(2f, 0f), new Vector2(0f, 0f) };
            // Both windings of the same square give the same answers.
            Assert.True(World.CircleOverlapsConvexPolygon(new Vector2(1f, 1f), 0f, counterClockwise, 4));
            Assert.True(World.CircleOverlapsConvexPolygon(new Vector2(1f, 1f), 0f, clockwise, 4));
            // The circle at (3, 1) with radius 1 just reaches the edge x = 2 and counts as
            // overlapping; radius 0.9 falls short.
            Assert.True(World.CircleOverlapsConvexPolygon(new Vector2(3f, 1f), 1f, clockwise, 4));
            Assert.False(World.CircleOverlapsConvexPolygon(new Vector2(3f, 1f), 0.9f, clockwise, 4));
            // A polygon given only two vertices never overlaps.
            Assert.False(World.CircleOverlapsConvexPolygon(new Vector2(1f, 1f), 1f, counterClockwise, 2));
        }

        [Fact]
        public void SplashesAndSparksPlayOnlyForTheirOwnCause()
        {
            Assert.True(World.ShouldPlayPowerupHazardSplash(PlayableOnlinePowerupDestroyReason.Hazard));
            Assert.False(World.ShouldPlayPowerupHazardSplash(PlayableOnlinePowerupDestroyReason.RoundCleanup));
            // Tile splashes play for 0.5 with 1.5, but not when either argument is changed to 1.
            Assert.True(World.ShouldPlayTileSplash(0.5f, 1.5f));
            Assert.False(World.ShouldPlayTileSplash(1f, 1.5f));
            Assert.False(World.ShouldPlayTileSplash(0.5f, 1f));

            // With the third vector (3, 0) the direction is its unit vector (1, 0) and the cause
            // is an attack; with (3, 4) the third vector is not used and (0, 2) gives (0, 1).
            Vector2 direction = World.ResolveSwitchSparkDirection(Vector2.zero, new Vector2(0f, 2f), new Vector2(3f, 0f), out bool fromAttack);
            Assert.True(fromAttack);
            Assert.Equal(new Vector2(1f, 0f), direction);
            direction = World.ResolveSwitchSparkDirection(Vector2.zero, new Vector2(0f, 2f), new Vector2(3f, 4f), out fromAttack);
            Assert.False(fromAttack);
            Assert.Equal(new Vector2(0f, 1f), direction);
            // With every input zero the spark points up and is not from an attack.
            Assert.Equal(Vector2.up, World.ResolveSwitchSparkDirection(Vector2.zero, Vector2.zero, Vector2.zero, out fromAttack));
            Assert.False(fromAttack);
        }

        [Fact]
        public void AnObstacleStepRevealsMotionArrivesAtAWaypointAndLetsPendingStatesExpire()
        {
            Obstacle.PresentedMotionStep step = Obstacle.StepPresentedMotion(true, true, true, false, true, false, 2, 0f, 1f, 1f);
            Assert.Equal(Obstacle.StateStatic, step.State);
            Assert.False(step.Arrived);

            step = Obstacle.StepPresentedMotion(false, true, false, true, true, true, -1, 0f, 1f, 1f);
            Assert.Equal(Obstacle.StateMoving, step.State);
            Assert.True(step.EstimateMovePercent && step.ExtinguishCells);
            Assert.False(step.PreMovePending || step.SpringPausePending);
            Assert.True(Obstacle.StepPresentedMotion(false, false, true, true, true, false, -1, 0f, 1f, 1f).PreMovePending);

            step = Obstacle.StepPresentedMotion(false, true, true, false, false, false, 2, 0f, 1f, 1f);
            Assert.True(step.Arrived && step.ExtinguishCells);
            Assert.Equal(Obstacle.StateStatic, step.State);

            // Pending survives the legacy pause plus half a second.
            Assert.Equal(Obstacle.StatePreMoving, Obstacle.StepPresentedMotion(false, false, false, false, true, true, -1, 1.4f, 1f, 0f).State);
            Assert.Equal(Obstacle.StateSpringPausing, Obstacle.StepPresentedMotion(false, false, false, false, true, true, -1, 1.6f, 1f, 1.5f).State);
            // A NaN elapsed time never holds a pending state, so the obstacle falls back to
            // static.
            Assert.Equal(Obstacle.StateStatic, Obstacle.StepPresentedMotion(false, false, false, false, true, false, -1, float.NaN, 1f, 1f).State);
        }

        [Fact]
        public void ACourseStartsAfterItsDelayArrivesOnSchedulePinsTheArrivalTickAndIsUnknownUnderFreeze()
        {
            // Pre-move 0.5 s = 30 ticks; the remaining 75% of a 2 s course = 90 ticks.
            Obstacle.CourseTimeline course = Obstacle.CourseAfterToggle(100u, false, Obstacle.StatePreMoving, 0.25f, false, 0.5f, 1f, 2f, 4f);
            Assert.True(course.Known);
            // Start 100 + 30 = 130 and arrival 130 + 90 = 220; at tick 129 the course has not
            // started, so it stays at 0.25.
            Assert.Equal((130u, 220u), (course.StartTick, course.ArrivalTick));
            Assert.Equal(0.25f, Obstacle.PercentAt(course, 129u));
            Assert.Equal(1f, Obstacle.PercentAt(course, course.ArrivalTick));
            Assert.Equal(131u + 180u, Obstacle.CourseAfterToggle(130u, false, Obstacle.StateMoving, 0.25f, true, 0.5f, 1f, 2f, 4f).ArrivalTick);

            // Arrival is synthesized only once the tick reaches ArrivalTick while moving, never
            // from static.
            Assert.True(Obstacle.ShouldSynthesizeArrivalBeforeToggle(course, Obstacle.StateMoving, 220u));
            Assert.False(Obstacle.ShouldSynthesizeArrivalBeforeToggle(course, Obstacle.StateMoving, 219u));
            Assert.False(Obstacle.ShouldSynthesizeArrivalBeforeToggle(course, Obstacle.StateStatic, 300u));
            // A later observed time is capped at the scheduled 220, an earlier one is floored
            // (200.4 to 200), and NaN falls back to 220.
            Assert.Equal(220u, Obstacle.ResolveArrivalTick(course, 250.7));
            Assert.Equal(200u, Obstacle.ResolveArrivalTick(course, 200.4));
            Assert.Equal(220u, Obstacle.ResolveArrivalTick(course, double.NaN));

            // The course is unknown under freeze, at tick 0 or from static; an unknown course just
            // floors the observed time (250.7 to 250).
            Assert.False(Obstacle.CourseAfterToggle(100u, true, Obstacle.StatePreMoving, 0f, false, 0.5f, 1f, 2f, 4f).Known);
            Assert.False(Obstacle.CourseAfterToggle(0u, false, Obstacle.StateMoving, 0f, false, 0.5f, 1f, 2f, 4f).Known);
            Assert.False(Obstacle.CourseAfterToggle(100u, false, Obstacle.StateStatic, 0f, false, 0.5f, 1f, 2f, 4f).Known);
            Assert.Equal(250u, Obstacle.ResolveArrivalTick(default, 250.7));
        }

        [Fact]
        public void AMovePercentIsEstimatedThroughTheInverseEasingAndAcrossTheAngleWrap()
        {
            // The point (2, 1) projects to the middle of the (0, 0) to (4, 0) path; the raw
            // fraction 0.5 comes back as 1/3, or as 2/3 with the flag set.
            Assert.True(Obstacle.TryEstimateTranslationMovePercent(Vector2.zero, new Vector2(4f, 0f), new Vector2(2f, 1f), false, out float percent));
            Assert.Equal(1f / 3f, percent, 4);
            Assert.True(Obstacle.TryEstimateTranslationMovePercent(Vector2.zero, new Vector2(4f, 0f), new Vector2(2f, 1f), true, out percent));
            Assert.Equal(2f / 3f, percent, 4);
            // A path only 0.005 long gives no estimate.
            Assert.False(Obstacle.TryEstimateTranslationMovePercent(Vector2.zero, new Vector2(0.005f, 0f), Vector2.zero, false, out _));

            // 170 to -170 is a 20 degree turn through 180; -175 lies 15 degrees along it.
            Assert.True(Obstacle.TryEstimateRotationMovePercent(170f, -170f, -175f, out percent));
            // The raw fraction 15 / 20 = 0.75 comes back as 2/3.
            Assert.Equal(2f / 3f, percent, 4);
            // A 0.4 degree turn gives no estimate.
            Assert.False(Obstacle.TryEstimateRotationMovePercent(10f, 10.4f, 10f, out _));
        }

        [Fact]
        public void AnArrivalWaypointIsTheNearbyOneOtherThanWhereTheTravelStarted()
        {
            var path = new[] { new Vector2(0f, 0f), new Vector2(4f, 0f), new Vector2(4f, 4f) };
            // Within 0.03 of (4, 0) is waypoint 1. The start waypoint is never chosen even when
            // close, and the midpoint is near none.
            Assert.Equal(1, Obstacle.FindArrivalWaypoint(path, Vector2.zero, new Vector2(4.03f, 0f)));
            Assert.Equal(-1, Obstacle.FindArrivalWaypoint(path, Vector2.zero, new Vector2(0.02f, 0f)));
            Assert.Equal(-1, Obstacle.FindArrivalWaypoint(path, Vector2.zero, new Vector2(2f, 0f)));

            var turns = new[] { new Vector3(0f, 0f, 0f), new Vector3(4f, 0f, 90f) };
            // Rotation also has to match: 90.5 against 90 passes, 80 does not.
            Assert.Equal(1, Obstacle.FindArrivalWaypoint(turns, true, Vector2.zero, 0f, new Vector2(4f, 0f), 90.5f));
            Assert.Equal(-1, Obstacle.FindArrivalWaypoint(turns, true, Vector2.zero, 0f, new Vector2(4f, 0f), 80f));
            // Starting at waypoint 1's position and angle excludes it, but the same position with
            // angle 0 does not, so the start must match in both.
            Assert.Equal(-1, Obstacle.FindArrivalWaypoint(turns, true, new Vector2(4f, 0f), 90f, new Vector2(4f, 0f), 90f));
            Assert.Equal(1, Obstacle.FindArrivalWaypoint(turns, true, new Vector2(4f, 0f), 0f, new Vector2(4f, 0f), 90f));
        }
    }
}
