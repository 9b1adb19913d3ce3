/*
 * Each test builds a fresh instance and drives it only through public calls. Event ids link the
 * journal and the critical queue: the journal hands them out from 1, and the queue admits only the
 * id after the last one it took, releasing a frame once a snapshot has reached both its tick and
 * its id. The outbox is checked against send statuses, and the edge ledger against its capture,
 * acknowledgement and age rules.
 */
using System;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The host's event journal, the client's critical queue, the transition outbox and the edge ledger.</summary>
    public class CriticalEventTests
    {
        private static PlayableOnlineEventFrame Frame(uint eventId, uint serverTick)
        {
            return new PlayableOnlineEventFrame { EventId = eventId, Type = PlayableOnlineEventType.PlayerDied, ServerTick = serverTick };
        }

        private static PlayableOnlineCausalEdgeRecord Edge(uint tick, byte buttons)
        {
            return new PlayableOnlineCausalEdgeRecord { Tick = tick, Buttons = buttons };
        }

        [Fact]
        public void TheJournalNumbersEventsFromOneAndKeepsOnlyTheNewestOnceFull()
        {
            // Capacity 2 with three appends at ticks 10, 20 and 30: ids 1, 2 and 3 are handed out,
            // and only 2 and 3 stay retained.
            var journal = new PlayableOnlineEventJournal(2);
            int[] scores = { 0, 0 };
            for (uint tick = 10u; tick <= 30u; tick += 10u)
            {
                journal.AppendScores(PlayableOnlineEventType.RoundStarted, tick, 0u, -1, -1, 0u, scores, 1);
            }
            // Changing the caller's array after the appends must not reach the stored frames,
            // since the check below reads 0 from the oldest retained frame.
            scores[0] = 5;

            Assert.Equal(3u, journal.LatestEventId);
            // Asking for five from a journal that holds two still yields ids 2 then 3 at the
            // front, oldest first.
            PlayableOnlineEventFrame[] latest = journal.CopyLatest(5);
            Assert.Equal(new[] { 2u, 3u }, new[] { latest[0].EventId, latest[1].EventId });
            Assert.Equal(0, latest[0].Scores[0]);
            Assert.Equal(30u, journal.CopyLatest(1)[0].ServerTick);
            Assert.Empty(journal.CopyLatest(0));

            Assert.Throws<ArgumentException>(() => journal.CopyLatestTo(2, new PlayableOnlineEventFrame[1]));
            // Subject slot 2 is rejected with a throw, and the unchanged LatestEventId shows that
            // the failed append spent no id.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                journal.AppendScores(PlayableOnlineEventType.PlayerDied, 40u, 0u, 2, -1, 0u, scores, 1));
            Assert.Equal(3u, journal.LatestEventId);
        }

        [Fact]
        public void TryAppendRefusesAnEventTheProtocolRejectsWithoutSpendingItsId()
        {
            var journal = new PlayableOnlineEventJournal(4);
            int[] scores = { 0, 0 };
            // A round start names no player, so subject slot 0 is invalid.
            Assert.False(journal.TryAppendScores(PlayableOnlineEventType.RoundStarted, 10u, 0u, 0, -1, 0u, scores, 1,
                out PlayableOnlineEventFrame refused));
            Assert.Equal(0u, refused.EventId);
            Assert.Equal(0, journal.CopyLatestCount(4));

            Assert.True(journal.TryAppendScores(PlayableOnlineEventType.RoundStarted, 10u, 0u, -1, -1, 0u, scores, 1,
                out PlayableOnlineEventFrame accepted));
            // The first accepted event still receives id 1, so the earlier refusal consumed
            // nothing.
            Assert.Equal(1u, accepted.EventId);
            Assert.Equal(1u, journal.CopyLatest(4)[0].EventId);
        }

        [Fact]
        public void TheCriticalQueueTakesOnlyTheNextContiguousIdAndRefusesWhenFull()
        {
            var queue = new PlayableOnlineCriticalEventQueue(2, "client");
            queue.Enqueue(Frame(1u, 10u));
            // Out-of-sequence ids throw rather than return false: 3 skips the expected 2, and 1
            // repeats.
            Assert.Throws<ArgumentException>(() => queue.TryEnqueue(Frame(3u, 30u)));
            Assert.Throws<ArgumentException>(() => queue.TryEnqueue(Frame(1u, 10u)));
            Assert.True(queue.TryEnqueue(Frame(2u, 20u)));

            // With both slots used, the next contiguous id is refused by a false return, and the
            // last enqueued id stays 2.
            Assert.False(queue.TryEnqueue(Frame(3u, 30u)));
            Assert.Equal(2u, queue.LastEnqueuedEventId);
            Assert.Throws<InvalidOperationException>(() => queue.Enqueue(Frame(3u, 30u)));

            Assert.True(queue.TryDequeue(out PlayableOnlineEventFrame first));
            Assert.Equal(1u, first.EventId);
            Assert.True(queue.TryEnqueue(Frame(3u, 30u)));
        }

        [Fact]
        public void AQueuedEventLeavesOnlyOnceASnapshotReachesItsTickAndIdAndAnAnchorResetRestartsTheSequence()
        {
            var queue = new PlayableOnlineCriticalEventQueue(4);
            queue.Enqueue(Frame(1u, 100u));
            queue.Enqueue(Frame(2u, 110u));
            // Snapshot tick 99 is below event 1's tick of 100, so nothing leaves even though the
            // snapshot id covers both events; at tick 100, snapshot id 0 has not reached event 1.
            Assert.False(queue.TryDequeueVisible(99u, 2u, out _));
            Assert.False(queue.TryDequeueVisible(100u, 0u, out _));
            Assert.True(queue.TryDequeueVisible(100u, 1u, out PlayableOnlineEventFrame visible));
            Assert.Equal(1u, visible.EventId);

            // Event 2 is stamped 110: a snapshot of tick 105 may not already name it.
            Assert.False(queue.IsCausallyValidAtSnapshot(105u, 2u));
            Assert.True(queue.IsCausallyValidAtSnapshot(105u, 1u));
            Assert.True(queue.IsCausallyValidAtSnapshot(110u, 2u));

            // Resetting the anchor to 40 discards the still-queued event 2 and reports one dropped
            // frame; afterwards the next accepted id is 41, one past the anchor.
            Assert.Equal(1, queue.ResetAnchor(40u));
            Assert.Equal(0, queue.Count);
            Assert.Throws<ArgumentException>(() => queue.Enqueue(Frame(3u, 120u)));
            Assert.True(queue.TryEnqueue(Frame(41u, 120u)));
        }

        [Fact]
        public void ATransitionPairStaysArmedThroughBackPressureUntilItsSendCompletes()
        {
            var outbox = new PlayableOnlineReliableTransitionOutbox();
            // Mask 0b101 arms pairs 0 and 2 and leaves pair 1 idle.
            outbox.Arm(0b101u);
            Assert.True(outbox.IsPending(2));
            Assert.False(outbox.IsPending(1));

            // A successful begin reports Sent but leaves the pair pending; the pair clears only
            // after the end reports bytes written.
            Assert.Equal(PlayableOnlineSendDisposition.Sent, outbox.ObserveBegin(2, 0));
            Assert.True(outbox.IsPending(2));
            // -5 is the transport's full send queue.
            Assert.Equal(PlayableOnlineSendDisposition.RetainAndRetry, outbox.ObserveEnd(2, -5));
            Assert.True(outbox.IsPending(2));
            // A non-negative end status is the number of bytes written.
            Assert.Equal(PlayableOnlineSendDisposition.Sent, outbox.ObserveEnd(2, 48));
            Assert.False(outbox.IsPending(2));
            Assert.Equal(1u, outbox.PendingPairMask);

            // Ending a pair that is no longer pending throws, and index 32 lies past the 32 bits
            // of the uint mask.
            Assert.Throws<InvalidOperationException>(() => outbox.ObserveEnd(2, 48));
            Assert.Throws<ArgumentOutOfRangeException>(() => outbox.IsPending(32));
        }

        [Fact]
        public void TheEdgeLedgerKeepsStrictlyLaterGameplayPressesUntilAnAckNamesThem()
        {
            var ledger = new PlayableOnlineCausalEdgeLedger();
            // Button 8 is not a gameplay edge: nothing to keep, not a failure.
            Assert.True(ledger.TryCapture(Edge(10u, 8), out bool captured));
            Assert.False(captured);
            // A press on button 1 at tick 10 is kept; a second press at the same tick is refused
            // because it is not strictly later.
            Assert.True(ledger.TryCapture(Edge(10u, 1), out captured));
            Assert.True(captured);
            Assert.False(ledger.TryCapture(Edge(10u, 2), out captured));
            // Bit 7 lies outside the allowed buttons.
            Assert.False(ledger.TryCapture(Edge(11u, 0x81), out captured));
            // Tick 12 comes after the kept tick 10, so the button 4 press is kept, leaving two
            // records.
            Assert.True(ledger.TryCapture(Edge(12u, 4), out captured));

            var destination = new PlayableOnlineCausalEdgeRecord[PlayableOnlineCausalEdgeProtocol.MaximumRecords];
            Assert.Equal(2, ledger.CopyForCommand(12u, destination));
            // Acknowledging tick 0 removes nothing; acknowledging tick 10 removes the tick-10
            // record and leaves only the tick-12 one.
            Assert.Equal(0, ledger.Acknowledge(0u));
            Assert.Equal(1, ledger.Acknowledge(10u));
            Assert.Equal(1, ledger.CopyForCommand(12u, destination));
            Assert.Equal(12u, destination[0].Tick);
        }

        [Fact]
        public void AnUnacknowledgedEdgeExpiresOnceOlderThanTheMaximumAge()
        {
            var ledger = new PlayableOnlineCausalEdgeLedger();
            ledger.TryCapture(Edge(10u, 1), out _);
            var destination = new PlayableOnlineCausalEdgeRecord[PlayableOnlineCausalEdgeProtocol.MaximumRecords];
            uint maximumAge = PlayableOnlineCausalEdgeProtocol.MaximumAgeTicks;

            // With the edge at tick 10, a command exactly MaximumAgeTicks later still carries it;
            // one tick more drops it and counts one expiry.
            Assert.Equal(1, ledger.CopyForCommand(10u + maximumAge, destination));
            Assert.Equal(0, ledger.CopyForCommand(11u + maximumAge, destination));
            Assert.Equal(1L, ledger.ExpiredCount);
            // A destination shorter than MaximumRecords throws even though the ledger now holds
            // nothing to copy.
            Assert.Throws<ArgumentException>(() => ledger.CopyForCommand(200u, new PlayableOnlineCausalEdgeRecord[1]));
        }
    }
}
