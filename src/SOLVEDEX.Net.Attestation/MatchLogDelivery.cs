/*
 * Sends signed match-log bodies through a pluggable transport. It holds at most one item being
 * sent (`current`) and one item waiting behind it (`pending`), so a newer log replaces an older
 * unsent one instead of queuing behind it. Callers Enqueue envelopes and then poll Tick. Tick
 * starts an attempt once the injected clock reaches the item's next-attempt time, watches the
 * running attempt, and sends each outcome through Complete. Complete decides between
 * acknowledgement, retry, supersession and a final give-up. Each item keeps its body in a private
 * array that is copied for every attempt and zeroed when the item leaves the queue or the
 * coordinator is disposed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    public sealed class MatchLogDeliveryItem
    {
        /// <summary>
        /// Holds the body taken from the envelope until Clear zeroes it; attempts are given clones,
        /// never this array itself.
        /// </summary>
        private byte[] bodyUtf8;
        internal MatchLogDeliveryItem(
            AttestedMatchLogEnvelope envelope,
            double now)
        {
            bodyUtf8 = envelope.TakeBodyUtf8();
            MatchIdHash = ShortHash(envelope.MatchId);
            Checkpoint = envelope.Checkpoint;
            Sequence = envelope.Sequence;
            // Setting the first attempt time to the enqueue time makes the item eligible on the
            // very next Tick.
            NextAttemptAtSeconds = now;
        }

        public string MatchIdHash { get; }
        public MatchLogCheckpointKind Checkpoint { get; }
        public int Sequence { get; }
        public int Attempts { get; internal set; }
        public double NextAttemptAtSeconds { get; internal set; }

        /// <summary>
        /// Each attempt gets its own copy so the coordinator can zero that copy when the attempt
        /// ends without touching the retained body needed for a retry; this must not be called
        /// after Clear, because the field is then null.
        /// </summary>
        internal byte[] CopyBodyUtf8()
        {
            return (byte[])bodyUtf8.Clone();
        }

        /// <summary>
        /// Zeroes the body before dropping the reference; the null check makes repeated calls
        /// harmless.
        /// </summary>
        internal void Clear()
        {
            if (bodyUtf8 == null) return;
            Array.Clear(bodyUtf8, 0, bodyUtf8.Length);
            bodyUtf8 = null;
        }

        /// <summary>
        /// Hashes the ASCII bytes of the value with SHA-256 and renders the first six digest bytes
        /// as twelve lowercase hex characters, high nibble first; non-ASCII characters are encoded
        /// as '?' before hashing.
        /// </summary>
        private static string ShortHash(string value)
        {
            byte[] digest;
            using (var hash = SHA256.Create())
            {
                digest = hash.ComputeHash(Encoding.ASCII.GetBytes(value));
            }
            var output = new char[12];
            const string alphabet = "0123456789abcdef";
            for (int i = 0; i < output.Length / 2; i++)
            {
                output[i * 2] = alphabet[digest[i] >> 4];
                output[i * 2 + 1] = alphabet[digest[i] & 0x0F];
            }
            Array.Clear(digest, 0, digest.Length);
            return new string(output);
        }
    }

    public sealed class MatchLogDeliveryCoordinator : IDisposable
    {
        /// <summary>
        /// An item gets at most one retry: Attempts becomes 2 on its second completion, and that
        /// completion then ends as Terminal.
        /// </summary>
        public const int MaximumAttempts = 2;
        public const double RetryBackoffSeconds = 0.25;

        private readonly IMatchLogAttemptTransport transport;
        private readonly IMatchLogDeliveryClock clock;
        /// <summary>
        /// `current` is the item being sent or waiting for its next attempt; `pending` is the
        /// newest item enqueued while `current` was in flight; `inFlightBody` is the copy handed to
        /// the transport, zeroed when the attempt closes.
        /// </summary>
        private MatchLogDeliveryItem current;
        private MatchLogDeliveryItem pending;
        private IMatchLogTransportAttempt inFlight;
        private byte[] inFlightBody;

        public MatchLogDeliveryCoordinator(
            IMatchLogAttemptTransport transport,
            IMatchLogDeliveryClock clock)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            if (clock == null) throw new ArgumentNullException("clock");
            this.transport = transport;
            this.clock = clock;
        }

        public bool HasWork
        {
            get { return current != null || pending != null || inFlight != null; }
        }

        public int PendingCount
        {
            // Counts only queued items, so the value is 0, 1 or 2; a running attempt adds nothing
            // beyond its `current` item.
            get { return (current == null ? 0 : 1) + (pending == null ? 0 : 1); }
        }

        /// <summary>
        /// Counts items dropped by Enqueue before they could be delivered; Superseded outcomes
        /// reported by Complete do not add to it.
        /// </summary>
        public int SupersededCount { get; private set; }

        public void Enqueue(AttestedMatchLogEnvelope envelope)
        {
            Enqueue(envelope, false);
        }

        public void Enqueue(
            AttestedMatchLogEnvelope envelope,
            bool interruptInFlight)
        {
            if (envelope == null) throw new ArgumentNullException("envelope");
            // The item is built before any branch, so the envelope's body is taken in every case,
            // including when the item replaces another at once.
            var item = new MatchLogDeliveryItem(
                envelope,
                clock.RealtimeSeconds);
            // Interrupting only applies while an attempt is running; otherwise the normal rules
            // below apply. Errors from disposing the attempt are ignored, every queued item counts
            // as superseded, and the new item goes out on the next Tick.
            if (interruptInFlight && inFlight != null)
            {
                try { inFlight.Dispose(); } catch (Exception) { }
                inFlight = null;
                ClearInFlightBody();
                if (current != null) current.Clear();
                if (pending != null) pending.Clear();
                if (current != null) SupersededCount++;
                if (pending != null) SupersededCount++;
                current = item;
                pending = null;
                return;
            }
            // An empty queue takes the item straight into the sending slot.
            if (current == null)
            {
                current = item;
                return;
            }
            // The current item is not being sent yet, so it can be replaced outright rather than
            // kept behind.
            if (inFlight == null)
            {
                current.Clear();
                current = item;
                SupersededCount++;
                return;
            }
            // An attempt is running, so the item waits in `pending`, and any older waiting item is
            // discarded in its favour.
            if (pending != null)
            {
                pending.Clear();
                SupersededCount++;
            }
            pending = item;
        }

        public MatchLogDeliveryEvent Tick()
        {
            // An attempt is running. An exception while reading its completion flag is handled
            // like a transport failure and closes the attempt at once.
            if (inFlight != null)
            {
                bool finished;
                try { finished = inFlight.IsCompleted; }
                catch (Exception) { return Complete(true, 0); }
                // A null result means "still waiting"; callers keep polling.
                if (!finished) return null;
                bool transportFailure;
                long statusCode;
                // If reading the outcome throws, the attempt is treated as a transport failure
                // with status 0, which Complete classes as transient.
                try
                {
                    transportFailure = inFlight.TransportFailure;
                    statusCode = inFlight.StatusCode;
                }
                catch (Exception)
                {
                    transportFailure = true;
                    statusCode = 0;
                }
                return Complete(transportFailure, statusCode);
            }
            // There is nothing to send, or a retry's backoff has not yet elapsed.
            if (current == null || clock.RealtimeSeconds < current.NextAttemptAtSeconds)
            {
                return null;
            }
            // The copy is kept in a field so it can be zeroed by Complete, Dispose or an
            // interrupting Enqueue, whichever ends the attempt.
            inFlightBody = current.CopyBodyUtf8();
            try
            {
                inFlight = transport.Begin(inFlightBody);
                // A null attempt, like an exception from Begin, is closed at once as a transport
                // failure. It still counts as an attempt, so the item is retried once after the
                // backoff.
                if (inFlight == null)
                {
                    return Complete(true, 0);
                }
                return new MatchLogDeliveryEvent(
                    MatchLogDeliveryEventKind.AttemptStarted,
                    current,
                    false,
                    0);
            }
            catch (Exception)
            {
                return Complete(true, 0);
            }
        }

        /// <summary>
        /// Abandons any running attempt without reporting an event, zeroes every body it holds and
        /// leaves the coordinator empty; errors from disposing the attempt are swallowed.
        /// </summary>
        public void Dispose()
        {
            try { if (inFlight != null) inFlight.Dispose(); }
            catch (Exception) { }
            inFlight = null;
            ClearInFlightBody();
            if (current != null) current.Clear();
            if (pending != null) pending.Clear();
            current = null;
            pending = null;
        }

        /// <summary>
        /// Closes the running attempt, counts it against the current item, and classifies the
        /// outcome. Only a Retry keeps the item as `current`; every other outcome promotes
        /// `pending`.
        /// </summary>
        private MatchLogDeliveryEvent Complete(
            bool transportFailure,
            long statusCode)
        {
            var item = current;
            // A failure while disposing the attempt overrides the result it reported, so even a
            // 200 then counts as a transport failure and may be retried.
            try { if (inFlight != null) inFlight.Dispose(); }
            catch (Exception)
            {
                transportFailure = true;
                statusCode = 0;
            }
            inFlight = null;
            ClearInFlightBody();
            item.Attempts++;
            // Only exactly 200 counts as delivered. A 204 or 404 is neither ok nor transient, so
            // it ends as Terminal unless a newer item is waiting.
            bool ok = !transportFailure && statusCode == 200;
            bool transient = transportFailure
                || statusCode == 408
                || statusCode == 429
                || (statusCode >= 500 && statusCode <= 599);
            MatchLogDeliveryEventKind eventKind;
            if (ok)
            {
                eventKind = MatchLogDeliveryEventKind.Acknowledged;
            }
            else if (pending != null)
            {
                eventKind = MatchLogDeliveryEventKind.Superseded;
            }
            else if (transient && item.Attempts < MaximumAttempts)
            {
                item.NextAttemptAtSeconds = clock.RealtimeSeconds
                    + RetryBackoffSeconds;
                return new MatchLogDeliveryEvent(
                    MatchLogDeliveryEventKind.Retry,
                    item,
                    transportFailure,
                    statusCode);
            }
            else
            {
                eventKind = MatchLogDeliveryEventKind.Terminal;
            }
            // The finished item is cleared after `pending` is promoted. The returned event still
            // carries the item's hash, checkpoint, sequence and attempt count, but its body is
            // gone.
            current = pending;
            pending = null;
            item.Clear();
            return new MatchLogDeliveryEvent(
                eventKind,
                item,
                transportFailure,
                statusCode);
        }

        /// <summary>
        /// Zeroes the per-attempt copy so the body does not linger after the attempt is closed; it
        /// is safe to call when no copy exists.
        /// </summary>
        private void ClearInFlightBody()
        {
            if (inFlightBody == null) return;
            Array.Clear(inFlightBody, 0, inFlightBody.Length);
            inFlightBody = null;
        }
    }
}
