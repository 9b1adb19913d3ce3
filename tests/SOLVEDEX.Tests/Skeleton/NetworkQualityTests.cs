/*
 * Exercises the online network-quality pieces through their public calls: a client quality window
 * feeding a peer rate controller, peer telemetry feeding a health window, input redundancy, the
 * adaptive presentation clock, the server network recorder and the startup timeline. Every test
 * drives time itself, by passing seconds explicitly or by swapping in a clock, so results do not
 * depend on wall time. Run shares a snapshot sequence counter and the time of the last rate change
 * across calls, so successive phases of one test continue a single stream.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class NetworkQualityTests
    {
        /// <summary>The client measures 60 Hz snapshots (every tenth lost while lossy) and the server's controller reads its feedback.</summary>
        private static void Run(PlayableOnlineClientQualityWindow client, PlayableOnlinePeerRateController server,
            ref uint sequence, double from, double to, bool lossy, ref double changedAt)
        {
            // The loop stops before reaching `to`, so consecutive calls whose bounds meet neither
            // repeat nor skip a frame time: from 0.0 to 1.9 runs frames 0..113 (113/60 ≈ 1.883),
            // and the next call starts exactly at 1.9.
            for (int frame = 0; from + frame / 60.0 < to; frame++)
            {
                double now = from + frame / 60.0;
                // The sequence advances even for a dropped snapshot, so a drop reaches the client
                // window as a gap in the sequence.
                sequence++;
                // While lossy, the sequences divisible by 10 are withheld, which is a steady 10%
                // loss (1000 basis points).
                if (!lossy || sequence % 10 != 0) client.ObserveSnapshotSequence(sequence, now);
                // The presentation inputs are the same on every frame, so only snapshot loss
                // differs between phases.
                client.ObservePresentationState(false, now, cushionAtFloor: true, jitterP95Milliseconds: 4.0);
                PlayableOnlineQualityFeedbackV15 feedback = client.Capture(now);
                // The server sees feedback every 15 frames, which is four times a second, and
                // changedAt keeps the time of the latest call that returned true.
                if (frame % 15 == 0 && server.Observe(feedback, 0L, now)) changedAt = now;
            }
        }

        [Fact]
        public void TheRateControllerStepsDownOnSustainedLossAndBackUpOnceStable()
        {
            var client = new PlayableOnlineClientQualityWindow();
            var server = new PlayableOnlinePeerRateController(60, 2, 0.0);
            Assert.Equal(60, server.CurrentRateHz);
            uint sequence = 0u;
            double changedAt = double.NaN;

            // After 1.9 s of 10% loss the reported loss is already above the downshift threshold,
            // yet the rate stays at 60, so loss has to persist before the controller acts.
            Run(client, server, ref sequence, 0.0, 1.9, lossy: true, ref changedAt);
            Assert.Equal(60, server.CurrentRateHz);
            Assert.True(client.Capture(1.9).SnapshotLossBasisPoints > PlayableOnlinePeerRatePolicy.DownshiftLossBasisPoints);
            // Continuing the same loss to 4.0 s drops the rate to 40 for reason Loss, at a time
            // between 2 and 3 s.
            Run(client, server, ref sequence, 1.9, 4.0, lossy: true, ref changedAt);
            Assert.Equal(40, server.CurrentRateHz);
            Assert.Equal(PlayableOnlinePeerRateReason.Loss, server.Reason);
            Assert.InRange(changedAt, 2.0, 3.0);

            // The downshift time is copied because changedAt is overwritten when the rate later
            // rises again.
            double down = changedAt;
            // Clean snapshots until down + 11.9 leave the rate at 40; the later phase must reach
            // down + 14.0 before it returns to 60, and the gap is checked against the minimum
            // change interval.
            Run(client, server, ref sequence, 4.0, down + 11.9, lossy: false, ref changedAt);
            Assert.Equal(40, server.CurrentRateHz);
            Run(client, server, ref sequence, down + 11.9, down + 14.0, lossy: false, ref changedAt);
            Assert.Equal(60, server.CurrentRateHz);
            Assert.Equal(PlayableOnlinePeerRateReason.Stable, server.Reason);
            Assert.True(changedAt - down >= PlayableOnlinePeerRatePolicy.MinimumChangeIntervalSeconds);
        }

        [Fact]
        public void TelemetryMeasuresRttLossAndAllocationsAndTheHealthWindowReportsThem()
        {
            var telemetry = new PlayableOnlinePeerTelemetry(0.0);
            var window = new PlayableOnlineNetworkHealthWindow(1.0);
            // A close attempted at the window's start time yields no sample.
            Assert.False(window.TryClose(0.0, telemetry.Capture(0.0, false), 0, 60, 50, 1, false, out _));
            // Beat n is sent at n·0.01 s and acknowledged n·0.001 s later, so round trips grow by
            // 1 ms per beat from 1 ms to 100 ms: 100 samples, a maximum of 100 ms and a P95
            // between 90 and 100 ms.
            for (uint beat = 1; beat <= 100; beat++)
            {
                telemetry.RecordHeartbeatSent(beat, beat * 0.01);
                Assert.True(telemetry.RecordHeartbeatAcknowledged(beat, beat * 0.01 + beat * 0.001));
            }
            // A second acknowledgement of beat 100 returns false and adds no sample, so RttSamples
            // stays at 100.
            Assert.False(telemetry.RecordHeartbeatAcknowledged(100, 2.0));
            // Every fifth sequence is withheld, so 80 arrive. Only 19 count as lost (5, 10, …,
            // 95), because 100, the last withheld one, is never followed by a higher sequence.
            for (uint sequence = 1; sequence <= 100; sequence++)
            {
                if (sequence % 5 != 0) telemetry.ObserveSnapshotSequence(sequence);
                window.ObserveFrame();
            }
            telemetry.ObserveAllocatedBytes(PlayableOnlineTelemetryHotPath.RuntimeFrame, 128);
            // A negative byte count leaves the presentation counter at zero, while the 128-byte
            // runtime sample counts once.
            telemetry.ObserveAllocatedBytes(PlayableOnlineTelemetryHotPath.PresentationFrame, -1);

            PlayableOnlinePeerTelemetrySnapshot snapshot = telemetry.Capture(2.0, true);
            Assert.Equal(100, snapshot.RttSamples);
            Assert.Equal(80, snapshot.SnapshotsObserved);
            Assert.Equal(19, snapshot.SnapshotsLost);
            Assert.InRange(snapshot.RttMilliseconds.P95, 90.0, 100.0);
            Assert.Equal(100.0, snapshot.RttMilliseconds.Maximum, 6);
            Assert.Equal(1, snapshot.RuntimeAllocatedBytes.Count);
            Assert.Equal(0, snapshot.PresentationAllocatedBytes.Count);

            Assert.True(window.TryClose(2.0, snapshot, 3.5, 60, 50, 2, true, out PlayableOnlineNetworkHealthSample sample));
            Assert.Equal(80, sample.SnapshotsReceived);
            // Loss is taken over received plus lost snapshots: 19 / (80 + 19) × 100 ≈ 19.19%.
            Assert.Equal(100.0 * 19 / 99, sample.LossPercent, 6);
            Assert.Equal(50.0, sample.FramesPerSecond, 6);
            // A close only half a window after the previous one at 2.0 yields nothing.
            Assert.False(window.TryClose(2.5, snapshot, 3.5, 60, 50, 2, true, out _));
        }

        [Fact]
        public void InputRedundancyRisesWithUnacknowledgedInputsAndTravelsInTheFeedbackFlags()
        {
            var redundancy = new PlayableOnlineInputRedundancyController();
            Assert.Equal(1, redundancy.CurrentRedundancy(0.0));
            Assert.True(redundancy.Observe(100u, 98u, 1.0));
            Assert.True(redundancy.Observe(101u, 99u, 1.1));
            Assert.Equal(1, redundancy.CurrentRedundancy(1.1));
            // Five outstanding frames (104 against 99) raise redundancy to 3.
            Assert.True(redundancy.Observe(104u, 99u, 1.2));
            Assert.False(redundancy.Observe(103u, 99u, 1.25)); // an older frame never lowers it
            Assert.Equal(3, redundancy.CurrentRedundancy(1.3));
            // With redundancy 3 the resolved count is 2, equal to the first argument.
            Assert.Equal(2, redundancy.ResolveInputCount(2u, 1.3));
            // The redundancy is packed into the feedback flag byte and decodes back to 3.
            byte flags = PlayableOnlineQualityFeedbackWireV15.EncodeInputRedundancy(0, redundancy.CurrentRedundancy(1.3));
            Assert.Equal(3, PlayableOnlineQualityFeedbackWireV15.DecodeInputRedundancy(flags));
            // One window length plus 0.1 s after the raising observation at 1.2, redundancy falls
            // back to 1.
            Assert.Equal(1, redundancy.CurrentRedundancy(1.2 + PlayableOnlineInputRedundancyController.WindowSeconds + 0.1));
            // Feedback whose flags fill the whole redundancy mask fails validation.
            Assert.False(PlayableOnlineQualityFeedbackWireV15.IsValid(new PlayableOnlineQualityFeedbackV15
            {
                Flags = PlayableOnlineQualityFeedbackWireV15.InputRedundancyMask
            }));
        }

        [Fact]
        public void ThePresentationClockPlaysBehindTheNewestSnapshotAndReportsAnUnderrunInADrought()
        {
            var clock = new PlayableOnlineAdaptivePresentationClock(0.0, 60);
            PlayableOnlinePresentationClockStep step = default;
            uint newest = 0u;
            // Four seconds of one new snapshot per 60 Hz frame, newest = 100 + frame; from frame 4
            // the clock is asked to play within the last three snapshots.
            for (int frame = 1; frame <= 240; frame++)
            {
                double now = frame / 60.0;
                newest = 100u + (uint)frame;
                clock.ObserveReadySnapshot((uint)frame, newest, now, now);
                if (frame >= 4) step = clock.Advance(newest - 3u, newest, now, 1.0 / 60.0);
            }
            Assert.True(clock.Initialized);
            // After a steady feed, the effective delay settles between the clock's minimum and
            // maximum.
            Assert.InRange(step.EffectiveDelayTicks, PlayableOnlineAdaptivePresentationClock.MinimumDelaySnapshotIntervals,
                PlayableOnlineAdaptivePresentationClock.MaximumDelaySnapshotIntervals);
            Assert.False(step.Underrun);

            bool underrun = false;
            // Half a second with no new snapshot while newest stays at 340: an underrun appears at
            // some point, the render tick never passes newest, and playback ends at rate 0.
            for (int frame = 241; frame <= 270; frame++)
            {
                step = clock.Advance(newest - 3u, newest, frame / 60.0, 1.0 / 60.0);
                underrun |= step.Underrun;
                Assert.True(step.RenderTick <= newest);
            }
            Assert.True(underrun);
            Assert.Equal(0.0, step.PlaybackRate);
        }

        [Fact]
        public void TheServerRecorderCertifiesEachHumanSeatsPresenceCadenceAndDeparture()
        {
            double now = 0.0;
            // The recorder reads time through the lambda over the local now.
            var recorder = new PlayableOnlineServerNetworkRecorder(3, () => now);
            // Mask 0x03 marks seats 0 and 1 as human, leaving seat 2 as the one bot in the
            // summary.
            recorder.Begin(0.0, humanSeatMask: 0x03, rateHzBySeat: new[] { 60, 60, 60 }, 10L, 0L);
            PlayableOnlineServerPeerNetworkRecorder first = recorder.Peer(0);
            PlayableOnlineServerPeerNetworkRecorder second = recorder.Peer(1);
            // Only frame 10 takes 0.08 s, so one of the 600 frames is over 50 ms.
            for (int frame = 0; frame < 600; frame++) recorder.ObserveFrame(frame == 10 ? 0.08 : 0.01, 0.002, true);
            // Loss reports of 300 and 100 basis points average to the LossBpMean of 200.
            second.ObserveQualityFeedback(300);
            second.ObserveQualityFeedback(100);
            // The drop to 40 and return to 60 count one cadence drop and one recovery, with a
            // minimum of 40 Hz.
            second.ObserveRate(40);
            second.ObserveRate(60);
            // Lost at 10 s and back at 15 s: one absence of 5 s, leaving 55 s present in the 60 s
            // match.
            second.ObserveSeatLoss("Server Activity Timeout", 10.0, departure: false);
            second.ObserveReturn(15.0);
            // The departure at 30 s gives 30 present seconds, keeps its reason and marks the bot
            // takeover.
            first.ObserveSeatLoss("voluntary-departure", 30.0, departure: true);
            first.ObserveBotTakeover();

            MatchNetworkSummaryData summary = recorder.Capture(60.0, DateTimeOffset.UtcNow, "match-ended", 12L, 0L, null);
            Assert.Equal(2, summary.Humans);
            Assert.Equal(1, summary.Bots);
            Assert.Equal(600, summary.Frames);
            Assert.Equal(1, summary.FramesOver50Ms);
            Assert.Equal(2, summary.SampleDrops);
            Assert.Equal(2, summary.Peers.Count);
            MatchNetworkPeerSummary departed = summary.Peers[0];
            Assert.Equal("voluntary-departure", departed.DepartureReason);
            Assert.True(departed.BotTakeover);
            Assert.Equal(30, departed.PresentSeconds);
            MatchNetworkPeerSummary returned = summary.Peers[1];
            Assert.Equal(1, returned.Absences);
            Assert.Equal(1, returned.Returns);
            Assert.Equal(5, returned.AbsenceSeconds);
            Assert.Equal(55, returned.PresentSeconds);
            Assert.Null(returned.DepartureReason);
            Assert.Equal(200, returned.LossBpMean);
            Assert.Equal(40, returned.CadenceMinHz);
            Assert.Equal(1, returned.CadenceDrops);
            Assert.Equal(1, returned.CadenceRecoveries);
        }

        [Fact]
        public void TheStartupTimelineMarksEachStageOnceAndStopsAtItsTerminalStage()
        {
            double now = 1000.0;
            // The timeline is static, so the finally block resets it and its clock for other
            // tests; since now += 40.0 yields a 40 ms delta, the clock counts milliseconds.
            OnlineStartupTimeline.SetClockForTests(() => now);
            try
            {
                OnlineStartupTimeline.Begin("rejoin campaign");
                now += 40.0;
                OnlineStartupTimeline.Mark("connect");
                Assert.Equal("connect", OnlineStartupTimeline.LastStage);
                Assert.Equal(40.0, OnlineStartupTimeline.LastDeltaMilliseconds);
                now += 60.0;
                // Completion stores the stage as "scene-loaded" from the label "scene loaded!",
                // and total elapsed is 100 ms since Begin.
                OnlineStartupTimeline.Complete("scene loaded!");
                Assert.False(OnlineStartupTimeline.Active);
                Assert.Equal("scene-loaded", OnlineStartupTimeline.LastStage);
                Assert.Equal(100.0, OnlineStartupTimeline.LastElapsedMilliseconds);
                now += 5.0;
                // A mark after completion is ignored, and the generation counts the single Begin.
                OnlineStartupTimeline.Mark("late");
                Assert.Equal("scene-loaded", OnlineStartupTimeline.LastStage);
                Assert.Equal(1, OnlineStartupTimeline.Generation);
            }
            finally
            {
                OnlineStartupTimeline.ResetForTests();
            }
        }
    }
}
