/*
 * Tests for client presentation rules, each a pure function of its arguments. They cover resolving
 * an attack request against animator frames and times, matching animator state hashes to attack
 * families and bit masks, and crediting a family entry. They also cover pointing a death recoil,
 * placing death splats the same way on every client and bounding the pickup presentation delay.
 * Animator states are identified by Animator.StringToHash of their names, so the tests build their
 * hashes the same way.
 */
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The attack animator probe and the small death and pickup presentation rules.</summary>
    public class PresentationRuleTests
    {
        [Fact]
        public void AnAttackRequestIsCommittedOnTheNextFrameOrLaterPendingUntilEnteredAndMissedAtTheDeadlineOrWindow()
        {
            PlayableOnlineAttackAnimatorProbeOutcome outcome;
            int frames;
            // Requested at frame 100, 0 s; the deadline is frame 130.
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 0f, 130, 101, 0.02f, true, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.CommittedNextFrame, outcome);
            Assert.Equal(1, frames);

            // Entry on frame 104 is CommittedDelayed and reports 4 frames.
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 0f, 130, 104, 0.07f, true, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.CommittedDelayed, outcome);
            Assert.Equal(4, frames);

            // On the request frame itself nothing commits, even with the entered flag set, so the
            // result is Pending with 0 frames. Frame 129 without entry is also Pending.
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 0f, 130, 100, 0f, true, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.Pending, outcome);
            Assert.Equal(0, frames);
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 0f, 130, 129, 0.5f, false, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.Pending, outcome);

            // Reaching deadline frame 130 is Missed even with the entered flag set. Reaching
            // WindowSeconds after the request time on frame 110, well before the deadline, is
            // Missed too.
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 0f, 130, 130, 0.5f, true, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.Missed, outcome);
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.TryResolveObservation(100, 1f, 130, 110, 1f + PlayableOnlineAttackAnimatorProbePolicy.WindowSeconds, true, out outcome, out frames));
            Assert.Equal(PlayableOnlineAttackAnimatorProbeOutcome.Missed, outcome);
            Assert.Equal("MISSED", PlayableOnlineAttackAnimatorProbePolicy.OutcomeToken(outcome));
        }

        [Fact]
        public void EachAttackFamilyMatchesItsWindUpOrStrikeOnTheCurrentOrNextStateAndOwnsOneMaskBit()
        {
            int windUpRight = Animator.StringToHash("WindUpMeleeRight");
            int meleeLeft = Animator.StringToHash("MeleeLeft");
            int disarm = Animator.StringToHash("Disarm");
            int idle = Animator.StringToHash("idle");

            // A family can match in either slot: family 1 on a current WindUpMeleeRight, family 2
            // on a next MeleeLeft. Family 1 does not match MeleeLeft, and family 4 matches neither
            // WindUpMeleeRight nor Disarm.
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.MatchesAttackFamily(1, windUpRight, idle));
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.MatchesAttackFamily(2, idle, meleeLeft));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.MatchesAttackFamily(1, meleeLeft, idle));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.MatchesAttackFamily(4, windUpRight, disarm));

            // WindUpMeleeRight with idle gives 0b001, and the pair MeleeLeft and Disarm sets two
            // bits, 0b110. Two idle states set none.
            Assert.Equal(0b001, PlayableOnlineAttackAnimatorProbePolicy.AttackFamilyMask(windUpRight, idle));
            Assert.Equal(0b110, PlayableOnlineAttackAnimatorProbePolicy.AttackFamilyMask(meleeLeft, disarm));
            Assert.Equal(0, PlayableOnlineAttackAnimatorProbePolicy.AttackFamilyMask(idle, idle));

            // A label puts the known name before the hash in brackets. It uses unknown for an
            // unlisted hash and none for 0.
            Assert.Equal("MeleeLeft(" + meleeLeft + ")", PlayableOnlineAttackAnimatorProbePolicy.StateLabel(meleeLeft));
            Assert.Equal("unknown(7)", PlayableOnlineAttackAnimatorProbePolicy.StateLabel(7));
            Assert.Equal("none(0)", PlayableOnlineAttackAnimatorProbePolicy.StateLabel(0));
        }

        [Fact]
        public void AFamilyEntryIsCreditedOnlyOnALaterFrameWithAFreshUncreditedEpoch()
        {
            // The passing case has the flag set, frame 11 after 10, and 4 above 3 with 0 credited.
            // Each failing case breaks one of these: flag off, same frame, 0 in fifth place, 4 not
            // above 4, or 4 already credited.
            Assert.True(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(true, 10, 11, 3u, 4u, 0u));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(false, 10, 11, 3u, 4u, 0u));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(true, 10, 10, 3u, 4u, 0u));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(true, 10, 11, 3u, 0u, 5u));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(true, 10, 11, 4u, 4u, 0u));
            Assert.False(PlayableOnlineAttackAnimatorProbePolicy.CanCreditFamilyEntry(true, 10, 11, 3u, 4u, 4u));
        }

        [Fact]
        public void TheDeathRecoilPointsFromSourceToVictimElseAgainstTheVelocityElseToTheFallback()
        {
            var victim = new Vector2(2f, 1f);
            // From source (2, -3) to victim (2, 1) is (0, 4), normalised to (0, 1).
            Vector2 fromSource = OnlineDeathSlicePolicy.Resolve(victim, true, new Vector2(2f, -3f), new Vector2(5f, 0f));
            Assert.Equal(0f, fromSource.x, 5);
            Assert.Equal(1f, fromSource.y, 5);

            // A source on the victim gives no direction, so the recoil points against the
            // velocity: (0, 4) becomes (0, -1).
            Vector2 coincident = OnlineDeathSlicePolicy.Resolve(victim, true, victim, new Vector2(0f, 4f));
            Assert.Equal(-1f, coincident.y, 5);
            // Without a source, velocity (-3, 0) gives (1, 0).
            Vector2 noSource = OnlineDeathSlicePolicy.Resolve(victim, false, new Vector2(2f, -3f), new Vector2(-3f, 0f));
            Assert.Equal(1f, noSource.x, 5);
            Assert.Equal(0f, noSource.y, 5);

            // With neither a source nor a velocity the result is the Fallback vector, which counts
            // as resolved, unlike zero.
            Vector2 still = OnlineDeathSlicePolicy.Resolve(victim, false, Vector2.zero, Vector2.zero);
            Assert.Equal(OnlineDeathSlicePolicy.Fallback, still);
            Assert.True(OnlineDeathSlicePolicy.IsResolvedDirection(still));
            Assert.False(OnlineDeathSlicePolicy.IsResolvedDirection(Vector2.zero));
        }

        [Fact]
        public void ADeathSplatOffsetIsTheSameOnEveryClientForOneTickSeatAndIndexAndStaysWithinItsHalfExtent()
        {
            // Two calls with the same tick, seat and index give equal offsets. Changing any one of
            // the three gives a different offset.
            Assert.Equal(OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 1), OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 1));
            Assert.NotEqual(OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 1), OnlineDeathSplatPolicy.ResolveOffset(500u, 3, 1));
            Assert.NotEqual(OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 1), OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 2));
            Assert.NotEqual(OnlineDeathSplatPolicy.ResolveOffset(500u, 2, 1), OnlineDeathSplatPolicy.ResolveOffset(501u, 2, 1));

            bool xDiffersFromY = false;
            // Across 200 ticks, seats 0 to 5 and every splat index, both axes stay within ±1.5. At
            // least one offset has x unlike y, so the two axes are not one copied value.
            for (uint tick = 0; tick < 200; tick++)
            {
                for (int index = 0; index < OnlineDeathSplatPolicy.SplatCount; index++)
                {
                    Vector2 offset = OnlineDeathSplatPolicy.ResolveOffset(tick, (int)(tick % 6), index);
                    Assert.InRange(offset.x, -1.5f, 1.5f);
                    Assert.InRange(offset.y, -1.5f, 1.5f);
                    xDiffersFromY |= offset.x != offset.y;
                }
            }
            Assert.True(xDiffersFromY);
        }

        [Fact]
        public void APickupDeadlineIsTheTicksAheadPlusTwoArrivalQuantaClampedBetweenTwoTicksAndTwoSeconds()
        {
            // 30 ticks ahead at 60 Hz is 0.5 s, plus two 0.05 s quanta.
            Assert.Equal(0.6, PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(100u, 70d, 0.05), 9);
            // With no ticks ahead and no quantum, the delay rises to MinimumDeadlineSeconds. 1000
            // ticks ahead, about 16.7 s, is cut to MaximumDeadlineSeconds.
            Assert.Equal(PlayableOnlinePickupPresentationPolicy.MinimumDeadlineSeconds,
                PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(100u, 100d, 0d), 9);
            Assert.Equal(PlayableOnlinePickupPresentationPolicy.MaximumDeadlineSeconds,
                PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(1000u, 0d, 0d), 9);

            // A render tick already past the terminal tick counts as none ahead, not as negative time.
            Assert.Equal(0.1, PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(100u, 103d, 0.05), 9);
            // A render tick that is not a finite, non-negative number counts as the terminal tick.
            Assert.Equal(0.1, PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(100u, double.NaN, 0.05), 9);
            // A negative arrival quantum counts as zero: 30 ticks give 0.5 s with nothing added.
            Assert.Equal(0.5, PlayableOnlinePickupPresentationPolicy.CalculateDeadlineDelaySeconds(100u, 70d, -1d), 9);
        }
    }
}
