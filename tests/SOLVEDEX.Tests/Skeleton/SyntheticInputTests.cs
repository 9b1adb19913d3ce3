/*
 * Pins the deterministic bot input patterns by sampling them at chosen ticks and seats and
 * asserting the buttons pressed, the move direction, the aim mode and the cycle count. The disc
 * proof pattern takes a tick, a seat, a snapshot flag and four position floats. Without a snapshot
 * it follows a fixed timeline. With one it steers from the gap to the other player and picks an
 * aim mode by cycle. The combat pattern takes only a tick and a slot, and each slot runs the same
 * timeline shifted by a phase.
 */
using System;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The deterministic input patterns that drive bot seats in proof and rehearsal runs.</summary>
    public class SyntheticInputTests
    {
        [Fact]
        public void TheDiscProofCyclePressesAttackTwiceDashesHoldsThenReleasesWithTheSecondSeatHalfAPeriodLater()
        {
            // In one cycle seat 0 attacks at ticks 30 and 45, dashes at 90, is holding throw at
            // 120 and still at 149, then releases at 150.
            Assert.True(PlayableDiscProofInputPattern.Sample(30, 0, false, 0f, 0f, 0f, 0f).AttackPressed);
            Assert.True(PlayableDiscProofInputPattern.Sample(45, 0, false, 0f, 0f, 0f, 0f).AttackPressed);
            Assert.True(PlayableDiscProofInputPattern.Sample(90, 0, false, 0f, 0f, 0f, 0f).DashPressed);
            Assert.True(PlayableDiscProofInputPattern.Sample(120, 0, false, 0f, 0f, 0f, 0f).ThrowHeld);
            Assert.True(PlayableDiscProofInputPattern.Sample(149, 0, false, 0f, 0f, 0f, 0f).ThrowHeld);
            PlayableDiscProofInputSample release = PlayableDiscProofInputPattern.Sample(150, 0, false, 0f, 0f, 0f, 0f);
            Assert.True(release.ThrowReleased);
            Assert.False(release.ThrowHeld);
            // On the tick after the release every flag is clear again.
            PlayableDiscProofInputSample quiet = PlayableDiscProofInputPattern.Sample(151, 0, false, 0f, 0f, 0f, 0f);
            Assert.False(quiet.AttackPressed || quiet.DashPressed || quiet.ThrowHeld || quiet.ThrowReleased);
            // Tick 180 already counts as cycle 1, so a cycle spans 180 ticks.
            Assert.Equal(1u, PlayableDiscProofInputPattern.Sample(180, 0, false, 0f, 0f, 0f, 0f).Cycle);

            // Seat 1 runs half a period (90 ticks) apart, so its release at 150 + 90 wraps to tick
            // 60. Without a snapshot seat 1 moves along +y and seat 0 along +x.
            PlayableDiscProofInputSample second = PlayableDiscProofInputPattern.Sample(60, 1, false, 0f, 0f, 0f, 0f);
            Assert.True(second.ThrowReleased);
            Assert.Equal(0f, second.MoveX);
            Assert.Equal(1f, second.MoveY);
            Assert.Equal(1f, release.MoveX);

            // Tick 0 is rejected, and so is any seat other than 0 or 1.
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableDiscProofInputPattern.Sample(0, 0, false, 0f, 0f, 0f, 0f));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableDiscProofInputPattern.Sample(1, 2, false, 0f, 0f, 0f, 0f));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableDiscProofInputPattern.Sample(1, -1, false, 0f, 0f, 0f, 0f));
        }

        [Fact]
        public void WithASnapshotADiscProofSeatKeepsItsSpacingAndAimsAtTheWallEveryThirdCycleElseAtTheOther()
        {
            // The other player sits on the x axis: 20 away is far, 5 is near, 10 is in the orbit band.
            PlayableDiscProofInputSample far = PlayableDiscProofInputPattern.Sample(1, 0, true, 0f, 0f, 20f, 0f);
            // A far opponent (20 away) draws seat 0 toward it along +x, and a near one (5 away)
            // pushes it back along -x.
            Assert.Equal(1f, far.MoveX, 5);
            PlayableDiscProofInputSample near = PlayableDiscProofInputPattern.Sample(1, 0, true, 0f, 0f, 5f, 0f);
            Assert.Equal(-1f, near.MoveX, 5);
            PlayableDiscProofInputSample orbit = PlayableDiscProofInputPattern.Sample(1, 0, true, 0f, 0f, 10f, 0f);
            // In the orbit band seat 0 moves sideways along +y. At tick 91 seat 1 circles the
            // other way, along -y.
            Assert.Equal(0f, orbit.MoveX, 5);
            Assert.Equal(1f, orbit.MoveY, 5);
            Assert.Equal(-1f, PlayableDiscProofInputPattern.Sample(91, 1, true, 0f, 0f, 10f, 0f).MoveY, 5);
            // Outside the throw window the aim mode stays Spacing.
            Assert.Equal(PlayableDiscProofAimMode.Spacing, orbit.AimMode);

            // Tick 120 is cycle 0, a wall cycle for seat 0; tick 480 is cycle 2.
            PlayableDiscProofInputSample wall = PlayableDiscProofInputPattern.Sample(120, 0, true, 0f, -4f, 10f, 0f);
            // In a wall cycle, a seat at y = -4 moves along -y, and a seat at the centre moves
            // along -x instead.
            Assert.Equal(PlayableDiscProofAimMode.Wall, wall.AimMode);
            Assert.Equal(-1f, wall.MoveY, 5);
            PlayableDiscProofInputSample wallAtCentre = PlayableDiscProofInputPattern.Sample(120, 0, true, 0f, 0f, 10f, 0f);
            Assert.Equal(-1f, wallAtCentre.MoveX, 5);
            PlayableDiscProofInputSample target = PlayableDiscProofInputPattern.Sample(480, 0, true, 0f, -4f, 3f, 0f);
            Assert.Equal(PlayableDiscProofAimMode.Target, target.AimMode);
            // Cycle 2 aims at the target. The vector from (0, -4) to (3, 0) is (3, 4), length 5,
            // which normalises to (0.6, 0.8).
            Assert.Equal(0.6f, target.MoveX, 5);
            Assert.Equal(0.8f, target.MoveY, 5);
            // Seat 1 releases at tick 60, in its cycle 0, which is not a wall cycle for it.
            Assert.Equal(PlayableDiscProofAimMode.Target, PlayableDiscProofInputPattern.Sample(60, 1, true, 0f, -4f, 3f, 0f).AimMode);
        }

        [Fact]
        public void EachCombatSlotAttacksTwiceHoldsThirtyTicksAndReleasesOncePerPeriodShiftedByItsPhase()
        {
            // Over one full period every slot, 0 to 5, gives exactly two attacks, thirty held
            // ticks and one release.
            for (int slot = 0; slot < 6; slot++)
            {
                int attacks = 0, held = 0, releases = 0;
                for (uint tick = 0; tick < PlayableSyntheticCombatInputPattern.PeriodTicks; tick++)
                {
                    PlayableSyntheticCombatInputSample sample = PlayableSyntheticCombatInputPattern.Sample(tick, slot);
                    attacks += sample.AttackPressed ? 1 : 0;
                    held += sample.ThrowHeld ? 1 : 0;
                    releases += sample.ThrowReleased ? 1 : 0;
                }
                Assert.Equal(2, attacks);
                Assert.Equal(30, held);
                Assert.Equal(1, releases);
            }

            Assert.True(PlayableSyntheticCombatInputPattern.Sample(30, 0).AttackPressed);
            // Slot 1 runs 37 ticks ahead: its release falls on tick 150 - 37.
            Assert.True(PlayableSyntheticCombatInputPattern.Sample(113, 1).ThrowReleased);
            Assert.False(PlayableSyntheticCombatInputPattern.Sample(113, 0).ThrowReleased);
            // Adding two 180-tick periods to slot 1's release tick makes the sample report cycle
            // 2.
            Assert.Equal(2u, PlayableSyntheticCombatInputPattern.Sample(2 * 180 + 113, 1).Cycle);

            // A negative slot yields an all-clear sample instead of throwing, unlike the disc
            // pattern's seat check.
            PlayableSyntheticCombatInputSample none = PlayableSyntheticCombatInputPattern.Sample(67, -1);
            Assert.False(none.AttackPressed || none.ThrowHeld || none.ThrowReleased);
        }
    }
}
