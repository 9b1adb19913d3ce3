/*
 * Drives the network telemetry recorders and two runtime containers through short scripted
 * sequences, then checks what their captures report. The client recorder takes send,
 * acknowledgement, presentation, network-type and echo observations between Begin and End, and
 * Capture folds them into a summary. The server recorder takes frames and stalls, plus per-seat
 * observations made through the recorders returned by Peer. Its Capture combines these with
 * per-seat telemetry snapshots and with the counter values passed to Begin and Capture. The fixed
 * ring and exact array pool cases pin down ordering, capacity, reuse and the messages thrown at
 * each bound.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The client and server network recorders and the runtime's fixed ring and exact array pool.</summary>
    public class RuntimeMetricsTests
    {
        [Fact]
        public void TheClientRecorderTimesEachNewlyAcknowledgedInputFromItsOwnSendTime()
        {
            var recorder = new PlayableOnlineClientNetworkRecorder();
            recorder.Begin(0.0, 1);
            // Every tick from 1 to 6 except 4 is sent at tick × 0.1 s, so tick 3 leaves at 0.3 s
            // and tick 5 at 0.5 s.
            for (uint tick = 1; tick <= 6; tick++)
            {
                if (tick != 4) recorder.ObserveInputSent(tick, tick * 0.1);
            }
            recorder.ObserveInputAcknowledged(2, 0.3);
            recorder.ObserveInputAcknowledged(1, 0.35);
            // Acknowledging 5 after 2 times the newly covered sent ticks 3 and 5: 0.7 − 0.3 = 400
            // ms and 0.7 − 0.5 = 200 ms. That gives the two samples and the 400 ms maximum
            // asserted below.
            recorder.ObserveInputAcknowledged(5, 0.7);
            recorder.End();
            // This acknowledgement arrives after End, so the expected sample count stays at 2 and
            // not 3.
            recorder.ObserveInputAcknowledged(6, 0.8);

            // The first acknowledgement only seeds; the older one is ignored; tick 4 was never sent.
            PlayableOnlineClientNetworkSummary summary = recorder.Capture(1.0, default(PlayableOnlinePeerTelemetrySnapshot), false, false);
            Assert.Equal(2, summary.InputAckSamples);
            Assert.Equal(400.0, summary.InputAckMsMax, 6);
        }

        [Fact]
        public void TheClientRecorderChargesPresentationTimeToCadenceTiersAndTheCushionFloorAndReportsEchoOnlyWhenEnabled()
        {
            var recorder = new PlayableOnlineClientNetworkRecorder();
            recorder.Begin(0.0, 1);
            recorder.ObservePresentation(3.0, 3.0, 1.0, 60.0, false, 60.0, 0.5);
            recorder.ObservePresentation(3.0, 3.0, 1.0, 60.0, true, 28.0, 0.25);
            recorder.ObservePresentation(3.0, 3.0, 1.0, 60.0, true, 36.0, 0.25);
            // By the expected totals, the quarter-second frames at 36, 28 and 24 Hz fill the 40,
            // 30 and 20 Hz tiers once each, and the 24 Hz frame gives the 20 Hz minimum.
            recorder.ObservePresentation(3.0, 3.0, 1.0, 60.0, true, 24.0, 0.25);
            // The four flagged frames before the last one sum to 0.25 + 0.25 + 0.25 + 0.5 = 1.25
            // s, matching the floor total. The unflagged first frame's 0.5 s matches the time
            // above the floor.
            recorder.ObservePresentation(3.0, 3.0, 1.0, 60.0, true, 0.0, 0.5);
            recorder.ObservePresentation(3.0, 3.0, 1.0, 0.0, true, 60.0, 1.0);
            // Going from type 1 to type 2 is the single change expected in the summary.
            recorder.ObserveNetworkType(1);
            recorder.ObserveNetworkType(2);
            // The expected share is echo frames over all frames, 10 / (30 + 10) = 0.25, and the
            // gap maximum equals the window's AckPositionMaximum.
            recorder.ObserveEchoWindow(new PlayableOnlineClientEchoWindow { AuthorityFrames = 30, EchoFrames = 10, AckSamples = 2,
                AckPositionAverage = 0.5, AckPositionMaximum = 0.75 });

            PlayableOnlineClientNetworkSummary summary = recorder.Capture(2.0, default(PlayableOnlinePeerTelemetrySnapshot), false, true);
            Assert.Equal(2, summary.CadenceDrops);
            Assert.Equal(20, summary.CadenceMinHz);
            Assert.Equal(0.5, summary.Cadence60Seconds);
            Assert.Equal(0.25, summary.Cadence40Seconds);
            Assert.Equal(0.25, summary.Cadence30Seconds);
            Assert.Equal(0.25, summary.Cadence20Seconds);
            Assert.Equal(1.25, summary.CushionFloorSeconds);
            Assert.Equal(0.5, summary.CushionAboveSeconds);
            // Three ticks at 60 Hz.
            Assert.Equal(50.0, summary.CushionMsMax, 9);
            Assert.Equal(1, summary.NetworkChanges);
            Assert.True(summary.HasEcho);
            Assert.Equal(0.25, summary.EchoShare);
            Assert.Equal(0.75, summary.EchoAckGapMax);
            // The same recorder captured with the last argument false reports no echo, so that
            // flag alone gates the echo fields.
            Assert.False(recorder.Capture(2.0, default(PlayableOnlinePeerTelemetrySnapshot), false, false).HasEcho);
        }

        [Fact]
        public void TheServerRecorderKeepsTheWorstFiveSecondFrameWindowAndChargesOnlyHumanSeats()
        {
            var recorder = new PlayableOnlineServerNetworkRecorder(2, () => 0.0);
            // Only seat 0 is human. The two long values are starting counters that Capture
            // compares with its own, giving reliable deferrals of 7 − 5 = 2.
            recorder.Begin(0.0, humanSeatMask: 0x01, rateHzBySeat: new[] { 60, 60 }, 0L, 5L);
            // Powers of two, so each window sums to exactly five seconds.
            for (int frame = 0; frame < 40; frame++) recorder.ObserveFrame(0.125, 0.001, true);
            // The 40 frames of 125 ms and the 160 of 31.25 ms each fill one five-second window.
            // The worst window's 125 000 µs maximum and the 40 frames over 50 ms both come from
            // the 125 ms run.
            for (int frame = 0; frame < 160; frame++) recorder.ObserveFrame(0.03125, 0.001, true);
            // Passed false, this one-second frame stays out of the 200-frame count.
            recorder.ObserveFrame(1.0, 0.001, false);
            recorder.ObserveStall();
            recorder.End();
            // The stall and frame observed after End add nothing.
            recorder.ObserveStall();
            recorder.ObserveFrame(0.125, 0.001, true);
            var telemetry = new[]
            {
                new PlayableOnlinePeerTelemetrySnapshot { SnapshotBackpressureDrops = 4 },
                new PlayableOnlinePeerTelemetrySnapshot { SnapshotBackpressureDrops = 9 }
            };

            // A null end reason is reported as "other". Backpressure drops come only from human
            // seat 0's telemetry, 4 rather than 4 + 9, and only that seat gets a peer entry.
            MatchNetworkSummaryData summary = recorder.Capture(10.0, DateTimeOffset.UtcNow, null, 0L, 7L, telemetry);
            Assert.Equal(200, summary.Frames);
            Assert.Equal(40, summary.FramesOver50Ms);
            Assert.Equal(125000, summary.FrameWindowUsMax);
            Assert.Equal(1, summary.Stalls);
            Assert.Equal(2, summary.ReliableDeferrals);
            Assert.Equal("other", summary.EndReason);
            Assert.Equal(4, summary.BackpressureDrops);
            Assert.Equal(0, Assert.Single(summary.Peers).Seat);
        }

        [Fact]
        public void ASeatAbsentAtMatchStartLeadsWithTheLossRecordedBeforeTheMatchAsOneAbsence()
        {
            var recorder = new PlayableOnlineServerNetworkRecorder(2, () => 0.0);
            PlayableOnlineServerPeerNetworkRecorder seat = recorder.Peer(1);
            // The loss and the bot takeover are recorded before Begin, which then marks seat 1
            // absent through absentSeatMask 0x02.
            seat.ObserveSeatLoss("Server Activity Timeout", 0.0, departure: false);
            seat.ObserveBotTakeover();
            recorder.Begin(0.0, humanSeatMask: 0x03, rateHzBySeat: new[] { 60, 60 }, 0L, 0L, absentSeatMask: 0x02);
            // A second loss while the seat is already absent keeps the first, normalised reason
            // and opens no second absence.
            seat.ObserveSeatLoss("replacement lost", 5.0, departure: false);
            seat.ObserveAnchor(PlayerMotorContaminationFlags.SeatAbsent);
            seat.ObserveAnchor(PlayerMotorContaminationFlags.None);

            // The absence runs from the match start at 0 s to the capture at 10 s, and only one of
            // the two anchors is counted as contaminated.
            MatchNetworkPeerSummary absent = recorder.Capture(10.0, DateTimeOffset.UtcNow, "completed", 0L, 0L, null).Peers[1];
            Assert.Equal("server-activity-timeout", absent.DepartureReason);
            Assert.True(absent.BotTakeover);
            Assert.Equal(0, absent.DepartureAtSeconds);
            Assert.Equal(1, absent.Absences);
            Assert.Equal(10, absent.AbsenceSeconds);
            Assert.Equal(1, absent.ContaminatedAnchors);

            // Returning at 20 s clears the departure reason, closes the absence at 20 s and leaves
            // 20–30 s as presence.
            seat.ObserveReturn(20.0);
            MatchNetworkPeerSummary returned = recorder.Capture(30.0, DateTimeOffset.UtcNow, "completed", 0L, 0L, null).Peers[1];
            Assert.Null(returned.DepartureReason);
            Assert.Equal(1, returned.Returns);
            Assert.Equal(20, returned.AbsenceSeconds);
            Assert.Equal(10, returned.PresentSeconds);
        }

        [Fact]
        public void TheServerPeerRecorderFoldsInputDepthIngestAgeAndDropsByCause()
        {
            // The clock delegate closes over this local, so advancing it moves the recorder's
            // time.
            double now = 1.0;
            var recorder = new PlayableOnlineServerNetworkRecorder(1, () => now);
            PlayableOnlineServerPeerNetworkRecorder peer = recorder.Peer(0);
            recorder.Begin(0.0, humanSeatMask: 0x01, rateHzBySeat: new[] { 60 }, 0L, 0L);
            peer.OnInputEnqueued(10);
            now += 0.002;
            // Tick 10 waited 0.002 s between enqueue and consume. As the only timed sample, it
            // gives both the 2000 µs median and the 2000 µs maximum.
            peer.OnInputConsumed(10, 0);
            peer.OnInputEnqueued(11);
            now += 0.010;
            // Tick 139 takes tick 11's slot of the 128-tick ingest history, so tick 11 is no longer timed.
            peer.OnInputEnqueued(139);
            // A depth of 40 is expected in the histogram's last bin, DepthBins − 1.
            peer.OnInputConsumed(11, 40);
            peer.OnInputStarved();
            peer.OnInputDropped(PlayerMotorInputDropCause.Resync, 2);
            peer.OnInputDropped(PlayerMotorInputDropCause.Decay, 3);
            peer.OnInputDropped(PlayerMotorInputDropCause.Repetition, 4);
            peer.OnInputDropped(PlayerMotorInputDropCause.Overflow, 5);
            // A negative count leaves the expected resync total at 2.
            peer.OnInputDropped(PlayerMotorInputDropCause.Resync, -1);

            MatchNetworkPeerSummary summary = recorder.Capture(now, DateTimeOffset.UtcNow, "completed", 0L, 0L, null).Peers[0];
            Assert.Equal(1, summary.InputDepthHistogram[0]);
            Assert.Equal(1, summary.InputDepthHistogram[1]);
            Assert.Equal(1, summary.InputDepthHistogram[MatchNetworkPeerSummary.DepthBins - 1]);
            Assert.Equal(2000, summary.IngestConsumeUsP50);
            Assert.Equal(2000, summary.IngestConsumeUsMax);
            Assert.Equal(2, summary.InputResyncDrops);
            Assert.Equal(3, summary.InputDecayDrops);
            Assert.Equal(5, summary.InputOverflowDrops);
            // Repetition drops are read from the peer recorder itself, not from the summary.
            Assert.Equal(4, peer.RepetitionDrops);
        }

        [Fact]
        public void TheFixedRingKeepsInsertionOrderAcrossTheWrapAndRefusesPastItsBounds()
        {
            var ring = new PlayableOnlineFixedRing<int>(3);
            ring.Add(1);
            ring.Add(2);
            ring.Add(3);
            // A full ring throws instead of overwriting.
            Assert.Equal("fixed-ring-capacity", Assert.Throws<InvalidOperationException>(() => ring.Add(4)).Message);
            Assert.Equal(1, ring.RemoveFirst());
            // After 1 is removed, 4 goes into the freed slot. Indexes still count from the oldest
            // item, so index 2 is the slot just set to 5.
            ring.Add(4);
            ring[2] = 5;
            Assert.Equal(new[] { 2, 3, 5 }, new[] { ring[0], ring[1], ring[2] });
            // An index equal to Count is out of range even when the backing storage has that slot.
            Assert.Throws<ArgumentOutOfRangeException>(() => ring[3]);
            Assert.Equal(2, ring.RemoveFirst());
            Assert.Equal(3, ring.RemoveFirst());
            Assert.Equal(5, ring.RemoveFirst());
            Assert.Equal("fixed-ring-empty", Assert.Throws<InvalidOperationException>(() => ring.RemoveFirst()).Message);

            ring.Add(6);
            ring.Add(7);
            // Clear empties the ring, so the next add reads at index 0 and index 1 is out of range
            // again.
            ring.Clear();
            Assert.Equal(0, ring.Count);
            ring.Add(8);
            Assert.Equal(8, ring[0]);
            Assert.Throws<ArgumentOutOfRangeException>(() => ring[1]);
        }

        [Fact]
        public void TheExactArrayPoolReusesClearedArraysOfTheSameLengthUpToItsRetentionCap()
        {
            // Judging by the bounds checked below, the pool takes lengths up to 4 and keeps one
            // array per length.
            var pool = new PlayableOnlineExactArrayPool<int>(4, 1);
            int[] first = pool.Rent(3);
            first[0] = 9;
            pool.Return(first);
            int[] second = pool.Rent(3);
            Assert.Same(first, second);
            // The reused array comes back cleared: the 9 written before Return reads as 0.
            Assert.Equal(0, second[0]);
            // The single kept array of length 3 is already rented, so a new one is handed out.
            Assert.NotSame(first, pool.Rent(3));

            var kept = new int[2];
            var extra = new int[2];
            pool.Return(kept);
            // A second array of the same length goes past the retention cap and is not kept, so
            // only the first comes back.
            pool.Return(extra);
            Assert.Same(kept, pool.Rent(2));
            Assert.NotSame(extra, pool.Rent(2));

            // A zero-length rent returns the same instance each time.
            Assert.Same(pool.Rent(0), pool.Rent(0));
            // Returning null is accepted without an exception.
            pool.Return(null);
            Assert.Throws<ArgumentOutOfRangeException>(() => pool.Rent(5));
            Assert.Throws<ArgumentOutOfRangeException>(() => pool.Return(new int[5]));
        }
    }
}
