/*
 * Unit tests for pacing and liveness helpers, each called directly with fixed inputs: string
 * tokens resolved into a cushion estimator and a command burst cap, a per-seat input drop log
 * line, an elapsed-time cadence scheduler, an event window tracker with a high watermark, a
 * re-armable peer deadline and the transition liveness policy. Only the window tracker and the
 * deadline keep state across calls. Their asserts therefore run in order, and each one depends on
 * the calls before it.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>Input and command pacing, the event window watermark and the peer liveness deadlines.</summary>
    public class PacingAndLivenessTests
    {
        /// <summary>
        /// Builds a RoundStarted frame for a given id with a two-entry score array, so a tracker
        /// told to expect two actors accepts it and one told to expect three refuses it.
        /// </summary>
        private static PlayableOnlineEventFrame RoundStart(uint eventId)
        {
            return new PlayableOnlineEventFrame
            {
                EventId = eventId, Type = PlayableOnlineEventType.RoundStarted, ServerTick = 100u,
                SubjectSlot = -1, OtherSlot = -1, Scores = new int[2], RoundNumber = 1
            };
        }

        [Fact]
        public void TheCushionEstimatorDefaultsToRetardAndOnlyHistoriqueKeepsAOneSnapshotFloor()
        {
            // A null token is not an error: TryResolve succeeds with Retard, whose snapshot floor
            // is 0, while Historique keeps a floor of one snapshot interval.
            Assert.True(PlayableOnlineCushionEstimatorPolicy.TryResolve(null, out PlayableOnlineCushionEstimator estimator));
            Assert.Equal(PlayableOnlineCushionEstimator.Retard, estimator);
            Assert.Equal(0.0, PlayableOnlineCushionEstimatorPolicy.FloorSnapshotIntervals(estimator));
            // Feeding LogToken's output back to TryResolve gives the same estimator, so the logged
            // spelling is also an accepted input.
            Assert.True(PlayableOnlineCushionEstimatorPolicy.TryResolve(
                PlayableOnlineCushionEstimatorPolicy.LogToken(PlayableOnlineCushionEstimator.Historique), out estimator));
            Assert.Equal(PlayableOnlineCushionEstimator.Historique, estimator);
            Assert.Equal(1.0, PlayableOnlineCushionEstimatorPolicy.FloorSnapshotIntervals(estimator));
            Assert.Equal("retard", PlayableOnlineCushionEstimatorPolicy.LogToken(PlayableOnlineCushionEstimator.Retard));

            // The capitalised word is refused, and the out value still falls back to Retard after
            // the failed resolve.
            Assert.False(PlayableOnlineCushionEstimatorPolicy.TryResolve("Historique", out estimator));
            Assert.Equal(PlayableOnlineCushionEstimator.Retard, estimator);
            // An enum value outside the declared members throws instead of returning a floor.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                PlayableOnlineCushionEstimatorPolicy.FloorSnapshotIntervals((PlayableOnlineCushionEstimator)9));
        }

        [Fact]
        public void TheCommandBurstCapIsOneDigitFromOneToEightAndBindsOnlyWithoutPrediction()
        {
            // A null token selects the default cap of 2. Only a single digit from 1 to 8 is
            // accepted, so 9, 0 and the two-digit 12 fail and leave the default in the out value.
            Assert.True(PlayableOnlineCommandBurstPolicy.TryResolve(null, out int maximum));
            Assert.Equal(2, maximum);
            Assert.True(PlayableOnlineCommandBurstPolicy.TryResolve("8", out maximum));
            Assert.Equal(8, maximum);
            Assert.False(PlayableOnlineCommandBurstPolicy.TryResolve("9", out maximum));
            Assert.Equal(2, maximum);
            Assert.False(PlayableOnlineCommandBurstPolicy.TryResolve("0", out maximum));
            Assert.False(PlayableOnlineCommandBurstPolicy.TryResolve("12", out maximum));

            // With 5 commands due and a cap of 2, the cap binds when the flag is false and all 5
            // go out when it is true. A negative due count or a cap of 9 throws.
            Assert.Equal(2, PlayableOnlineCommandBurstPolicy.Emissions(5, 2, false));
            Assert.Equal(5, PlayableOnlineCommandBurstPolicy.Emissions(5, 2, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineCommandBurstPolicy.Emissions(-1, 2, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineCommandBurstPolicy.Emissions(1, 9, false));
        }

        [Fact]
        public void TheInputDropSegmentSumsSeatsSkipsDepthZeroAndFloorsNegativeRepetitionSkips()
        {
            // Seat 0 drops 1 + 2 + 3 = 6 ticks across its three drop counters.
            var first = new MatchNetworkPeerSummary { Seat = 0, InputDecayDrops = 1, InputResyncDrops = 2, InputOverflowDrops = 3 };
            // Depth 0 is a tick that found no input, so it is not consumed.
            first.InputDepthHistogram[0] = 50;
            // Seat 0 consumes 10 + 4 = 14 ticks; the last bin counts like any other non-zero
            // depth.
            first.InputDepthHistogram[1] = 10;
            first.InputDepthHistogram[MatchNetworkPeerSummary.DepthBins - 1] = 4;
            var second = new MatchNetworkPeerSummary { Seat = 1 };
            // Seat 1 has no drops and consumes the 6 ticks at depth 2, bringing the total consumed
            // to 20.
            second.InputDepthHistogram[2] = 6;

            // The null entry in the array is skipped. The callback gives seat 0 a repetition skip
            // of 5 and seat 1 a value of -3, which is shown as r0 and adds nothing, so the total
            // stays 5. Each seat part reads consumed/dropped(decay/resync/overflow)+r skips.
            string segment = PlayableOnlineInputDropLog.Segment(new[] { first, null, second }, seat => seat == 0 ? 5L : -3L);
            // 6 dropped of 26 ticks is 23.08 %.
            Assert.Equal(" inputTicksConsumed=20 inputTicksDropped=6 inputTicksDroppedPct=23.08 inputTicksRepetitionSkipped=5"
                + " inputTicksBySeat=[s0:14/6(1/2/3)+r5,s1:6/0(0/0/0)+r0]", segment);
            // With no seats there are no ticks, so the percentage is written as a dash instead of
            // being divided by zero; a null array throws.
            Assert.Contains("inputTicksDroppedPct=- ", PlayableOnlineInputDropLog.Segment(new MatchNetworkPeerSummary[0]));
            Assert.Throws<ArgumentNullException>(() => PlayableOnlineInputDropLog.Segment(null));
        }

        [Fact]
        public void TheCadenceCarriesFractionsEmitsOnBoundariesAndDropsOverloadInsteadOfQueuingIt()
        {
            const double interval = 1.0 / 60.0;
            // The arguments are carried-over seconds, elapsed seconds, the interval and the most
            // emissions allowed per call. 0.01 s is under one interval of about 0.0167 s, so
            // nothing is emitted and the 0.01 s is carried.
            PlayableOnlineElapsedCadenceStep step = PlayableOnlineElapsedCadenceScheduler.Schedule(0.0, 0.01, interval, 4);
            Assert.Equal(0, step.EmissionCount);
            // Carrying 0.01 s plus a new 0.01 s gives 0.02 s: one emission, with about 0.0033 s
            // left for the next call.
            step = PlayableOnlineElapsedCadenceScheduler.Schedule(step.RemainingSeconds, 0.01, interval, 4);
            Assert.Equal(1, step.EmissionCount);
            Assert.Equal(0.02 - interval, step.RemainingSeconds, 9);

            // Seven summed frames fall a rounding error short of seven intervals and still count as seven.
            double sevenFrames = 0.0;
            for (int frame = 0; frame < 7; frame++)
            {
                sevenFrames += interval;
            }
            // The scheduler tolerates that shortfall and reports seven emissions with nothing
            // carried, not six with almost a full interval left.
            step = PlayableOnlineElapsedCadenceScheduler.Schedule(0.0, sevenFrames, interval, 8);
            Assert.Equal(7, step.EmissionCount);
            Assert.Equal(0.0, step.RemainingSeconds);

            // 0.105 s is 6.3 intervals, so 6 are due but only 2 may be emitted. The other 4 are
            // dropped, not queued, and only the fraction 0.105 - 6/60 = 0.005 s carries over.
            step = PlayableOnlineElapsedCadenceScheduler.Schedule(0.0, 0.105, interval, 2);
            Assert.Equal(2, step.EmissionCount);
            Assert.Equal(4, step.DroppedEmissionCount);
            Assert.Equal(0.005, step.RemainingSeconds, 9);
            // Starvation is the elapsed time not covered by the emitted intervals: 0.105 - 2/60,
            // about 0.0717 s.
            Assert.Equal(0.105 - 2 * interval, step.StarvationSeconds, 9);

            // Negative elapsed time and a cap of zero both throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineElapsedCadenceScheduler.Schedule(0.0, -0.001, interval, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineElapsedCadenceScheduler.Schedule(0.0, 0.01, interval, 0));
        }

        [Fact]
        public void TheEventWindowWatermarkRisesOnlyForNewIdsAndAWindowMustBeContiguous()
        {
            var tracker = new PlayableOnlineSnapshotEventWindowTracker();
            // Each frame is passed with the id before it and a flag for the window's first frame:
            // 5 after 0 as the first, then 6 after 5. Both ids are new.
            Assert.True(tracker.TryObserve(RoundStart(5u), 0u, true, 2, out bool newlyObserved));
            Assert.True(newlyObserved);
            Assert.True(tracker.TryObserve(RoundStart(6u), 5u, false, 2, out newlyObserved));
            Assert.True(newlyObserved);

            // The next snapshot retransmits the same window.
            Assert.True(tracker.TryObserve(RoundStart(5u), 0u, true, 2, out newlyObserved));
            // Retransmitted ids 5 and 6 are accepted again but reported as not new.
            Assert.False(newlyObserved);
            Assert.True(tracker.TryObserve(RoundStart(6u), 5u, false, 2, out newlyObserved));
            Assert.False(newlyObserved);
            // 8 after 6 leaves a gap at 7, so the window is refused.
            Assert.False(tracker.TryObserve(RoundStart(8u), 6u, false, 2, out newlyObserved));
            // Two scores do not describe a three-actor match.
            Assert.False(tracker.TryObserve(RoundStart(9u), 0u, true, 3, out newlyObserved));
            // Neither the retransmissions nor the refused ids 8 and 9 moved the watermark past 6.
            Assert.Equal(6u, tracker.ObservedHighWatermark);
        }

        [Fact]
        public void APeerDeadlineExpiresAtActivityPlusTimeoutAndReArmingOnlyPushesItLater()
        {
            var deadline = new PlayableOnlinePeerLivenessDeadline();
            // A deadline that was never armed does not expire, even at a billion seconds.
            Assert.False(deadline.IsExpired(1e9));
            // Arm returns activity plus timeout, 10 + 5 = 15, and expiry is inclusive: 14.9 is
            // live and 15.0 is expired.
            Assert.Equal(15.0, deadline.Arm(10.0, 5.0));
            Assert.False(deadline.IsExpired(14.9));
            Assert.True(deadline.IsExpired(15.0));
            // Re-arming from older activity, 9 + 5 = 14, keeps 15, while 12 + 5 = 17 moves the
            // deadline later.
            Assert.Equal(15.0, deadline.Arm(9.0, 5.0));
            Assert.Equal(17.0, deadline.Arm(12.0, 5.0));

            // A negative activity time, a zero timeout and a sum that overflows to infinity all
            // throw, and none of them changes the stored 17.
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.Arm(-1.0, 5.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.Arm(20.0, 0.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.Arm(double.MaxValue, double.MaxValue));
            Assert.Equal(17.0, deadline.DeadlineSeconds);
        }

        [Fact]
        public void AServerPeerIsJudgedByTheRematchLobbyThenAnUnfinishedLoadThenAnOpenRoundTransition()
        {
            // With the first flag set the window is LevelTransition, even though both levels are 3
            // and no round transition is open.
            Assert.Equal(PlayableOnlineServerLivenessWindow.LevelTransition,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(true, true, 3u, 3u, false, 0.0, 0.0));
            // Level 3 loads from t=100 after a round transition while the peer still holds level 2.
            Assert.Equal(PlayableOnlineServerLivenessWindow.RoundTransition,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(false, false, 3u, 2u, true, 100.0, 97.9));
            Assert.Equal(PlayableOnlineServerLivenessWindow.LevelTransition,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(false, true, 3u, 2u, true, 100.0, 98.0));
            // With a level mismatch, the second flag set and no round transition open, the window
            // is LevelTransition.
            Assert.Equal(PlayableOnlineServerLivenessWindow.LevelTransition,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(false, true, 3u, 2u, false, 100.0, 50.0));
            // Once the peer holds the target level 3, an open round transition decides and the
            // window is RoundTransition.
            Assert.Equal(PlayableOnlineServerLivenessWindow.RoundTransition,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(false, true, 3u, 3u, true, 100.0, 50.0));
            // A target level of 0 gives None, even with a round transition open and a level
            // mismatch.
            Assert.Equal(PlayableOnlineServerLivenessWindow.None,
                PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(false, false, 0u, 2u, true, 100.0, 50.0));
        }

        [Fact]
        public void RoundEndOpensTheTransitionRoundStartClosesItAndAnOpenTransitionFloorsTheTimeout()
        {
            // The open-transition flag is set by RoundEnded, cleared by RoundStarted and passed
            // through unchanged by other events such as PlayerDied.
            Assert.True(PlayableOnlineTransitionLivenessPolicy.ObserveCriticalEvent(false, PlayableOnlineEventType.RoundEnded));
            Assert.False(PlayableOnlineTransitionLivenessPolicy.ObserveCriticalEvent(true, PlayableOnlineEventType.RoundStarted));
            Assert.True(PlayableOnlineTransitionLivenessPolicy.ObserveCriticalEvent(true, PlayableOnlineEventType.PlayerDied));

            // The floor raises the timeout to at least 10 s: 4 rises to 10, 12 stays, and NaN
            // becomes 10 instead of spreading.
            Assert.Equal(10.0, PlayableOnlineTransitionLivenessPolicy.ApplyRoundTransitionFloor(4.0));
            Assert.Equal(12.0, PlayableOnlineTransitionLivenessPolicy.ApplyRoundTransitionFloor(12.0));
            Assert.Equal(10.0, PlayableOnlineTransitionLivenessPolicy.ApplyRoundTransitionFloor(double.NaN));

            // Differing levels, 4 against 3, make the client wait and equal levels do not; the
            // last flag makes it wait even with a level of 0.
            Assert.True(PlayableOnlineTransitionLivenessPolicy.ClientAwaitsTransition(false, false, 4u, 3u, false));
            Assert.False(PlayableOnlineTransitionLivenessPolicy.ClientAwaitsTransition(false, false, 3u, 3u, false));
            Assert.True(PlayableOnlineTransitionLivenessPolicy.ClientAwaitsTransition(false, false, 0u, 3u, true));
        }
    }
}
