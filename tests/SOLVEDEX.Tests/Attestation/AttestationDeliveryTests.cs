/*
 * Tests the delivery coordinators for signed match results and match logs by driving them one tick
 * at a time, with a clock the test moves by hand and a transport that answers each attempt at once
 * from a queue of status codes. Each test enqueues one envelope and expects a failed attempt, then
 * a Retry event, then a quiet tick while the backoff has not run out, then a second attempt that
 * is acknowledged. The result test also rebuilds the exact HTTP body from the canonical payload
 * and its HMAC. The log test first checks that the ring keeps only the newest lines that fit its
 * byte limit.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class AttestationDeliveryTests
    {
        /// <summary>
        /// Key for building the envelopes and for recomputing the expected signatures in Hmac, so
        /// both sides sign with the same bytes.
        /// </summary>
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("test-secret");

        /// <summary>
        /// RealtimeSeconds starts at 100 and moves only when a test adds to it, so a retry becomes
        /// due exactly when the test decides.
        /// </summary>
        private sealed class Clock : IMatchResultDeliveryClock, IMatchLogDeliveryClock
        {
            public double RealtimeSeconds { get; set; } = 100d;
            public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }
        }

        /// <summary>Answers each attempt at once with the next status; keeps a copy of each body sent.</summary>
        private sealed class Transport : IMatchResultAttemptTransport, IMatchLogAttemptTransport
        {
            /// <summary>
            /// Statuses are used in order, one per started attempt; if a test starts more attempts
            /// than it supplied statuses, Queue.Dequeue throws InvalidOperationException.
            /// </summary>
            private readonly Queue<long> statuses;
            public readonly List<byte[]> Bodies = new List<byte[]>();
            public Transport(params long[] statuses) { this.statuses = new Queue<long>(statuses); }
            /// <summary>
            /// The body is cloned so the recorded bytes stay as they were when sent, even if the
            /// caller reuses the array.
            /// </summary>
            private Attempt Begin(byte[] body) { Bodies.Add((byte[])body.Clone()); return new Attempt { StatusCode = statuses.Dequeue() }; }
            IMatchResultTransportAttempt IMatchResultAttemptTransport.Begin(byte[] bodyUtf8) { return Begin(bodyUtf8); }
            IMatchLogTransportAttempt IMatchLogAttemptTransport.Begin(byte[] bodyUtf8) { return Begin(bodyUtf8); }
        }

        /// <summary>
        /// Every attempt reports itself completed and free of transport failure, so the
        /// coordinator's outcome depends only on StatusCode.
        /// </summary>
        private sealed class Attempt : IMatchResultTransportAttempt, IMatchLogTransportAttempt
        {
            public bool IsCompleted { get { return true; } }
            public bool TransportFailure { get { return false; } }
            public long StatusCode { get; set; }
            public void Dispose() { }
        }

        /// <summary>
        /// Lowercase hex of HMAC-SHA256 over the UTF-8 canonical text, the same form the envelope's
        /// Signature is compared against.
        /// </summary>
        private static string Hmac(string canonical)
        {
            return Convert.ToHexStringLower(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(canonical)));
        }

        [Fact]
        public void AMatchResultIsRetriedAndDeliveredWithTheHmacOfItsCanonicalPayload()
        {
            var result = new AttestedMatchResultData(JoinAdmissionTests.MatchId, new[]
            {
                new AttestedMatchParticipant(JoinAdmissionTests.Account, AttestedParticipantType.Account, 1, 1, false),
                new AttestedMatchParticipant("bot-1", AttestedParticipantType.Bot, 2, 2, false)
            }, 95, new[] { 3 }, DateTimeOffset.UtcNow);
            AttestedMatchEnvelope envelope = MatchResultCanonicalizer.CreateEnvelope(result, Secret);
            var clock = new Clock();
            // With 503 then 200, the first attempt fails and is retried, and the second is
            // acknowledged.
            var transport = new Transport(503, 200);
            var coordinator = new MatchResultDeliveryCoordinator(new MatchResultDeliveryState(), transport, clock);
            Assert.True(coordinator.TryEnqueue(envelope, out MatchResultDeliveryItem item));

            // The first tick starts the attempt and the second sees the 503 and schedules a retry.
            // The third returns null because the clock has not moved.
            Assert.Equal(MatchResultDeliveryEventKind.AttemptStarted, coordinator.Tick().Kind);
            Assert.Equal(MatchResultDeliveryEventKind.Retry, coordinator.Tick().Kind);
            Assert.Null(coordinator.Tick());
            // Moving the clock on by half a second is enough for the result retry to fall due.
            clock.RealtimeSeconds += 0.5d;
            Assert.Equal(MatchResultDeliveryEventKind.AttemptStarted, coordinator.Tick().Kind);
            Assert.Equal(MatchResultDeliveryEventKind.Acknowledged, coordinator.Tick().Kind);
            Assert.False(coordinator.HasPending);

            string canonical = Encoding.UTF8.GetString(envelope.CopyCanonicalPayloadUtf8());
            Assert.Equal(Hmac(canonical), envelope.Signature);
            // The expected body is the canonical JSON with its closing brace removed, followed by
            // the attestation object and a new closing brace, so "{...}" becomes
            // "{...,\"attestation\":{...}}".
            string expectedBody = canonical.Substring(0, canonical.Length - 1)
                + ",\"attestation\":{\"version\":\"hmac-sha256-v2\",\"signature\":\"" + Hmac(canonical) + "\"}}";
            // Bodies[1] holds the body of the second, acknowledged attempt.
            Assert.Equal(expectedBody, Encoding.UTF8.GetString(transport.Bodies[1]));
        }

        [Fact]
        public void TheLogRingKeepsTheNewestLinesAndTheirDeliveryIsRetried()
        {
            var ring = new ServerMatchLogRing(ServerMatchLogRing.MaximumLineBytes);
            for (int line = 0; line < 5; line++)
            {
                ring.Append("line" + line + new string('x', 10 * 1024) + "\n");
            }
            ServerMatchLogSnapshot snapshot = ring.CaptureSnapshot();
            Assert.Equal(3, snapshot.LineCount);
            Assert.Equal(2, snapshot.DroppedLines);
            Assert.StartsWith("line2", snapshot.Text);
            Assert.Contains("line4", snapshot.Text);

            // The snapshot's dropped count and its kept text become part of the signed log data.
            var data = new AttestedMatchLogData(JoinAdmissionTests.MatchId, MatchLogCheckpointKind.Result, 1,
                DateTimeOffset.UtcNow, snapshot.DroppedLines, snapshot.Text);
            var clock = new Clock();
            var transport = new Transport(500, 200);
            var coordinator = new MatchLogDeliveryCoordinator(transport, clock);
            coordinator.Enqueue(MatchLogCanonicalizer.CreateEnvelope(data, Secret));

            Assert.Equal(MatchLogDeliveryEventKind.AttemptStarted, coordinator.Tick().Kind);
            Assert.Equal(MatchLogDeliveryEventKind.Retry, coordinator.Tick().Kind);
            Assert.Null(coordinator.Tick());
            // Moving the clock on by exactly RetryBackoffSeconds makes the retry due on the next
            // tick.
            clock.RealtimeSeconds += MatchLogDeliveryCoordinator.RetryBackoffSeconds;
            Assert.Equal(MatchLogDeliveryEventKind.AttemptStarted, coordinator.Tick().Kind);
            Assert.Equal(MatchLogDeliveryEventKind.Acknowledged, coordinator.Tick().Kind);
            Assert.False(coordinator.HasWork);
            // The retry sends the same bytes as the failed attempt.
            Assert.Equal(transport.Bodies[0], transport.Bodies[1]);
            string canonical = Encoding.UTF8.GetString(MatchLogCanonicalizer.SerializeCanonical(data));
            // The signature in the body is the HMAC of SerializeCanonical(data), computed here
            // independently.
            Assert.EndsWith("\"signature\":\"" + Hmac(canonical) + "\"}}", Encoding.UTF8.GetString(transport.Bodies[1]));
        }
    }
}
