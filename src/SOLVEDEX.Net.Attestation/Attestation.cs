/*
 * Validates a match result, carries the signed envelope built from it, and delivers envelopes
 * through a small first-in-first-out retry queue. It also builds and signs canonical JSON for seat
 * events and classifies their HTTP responses. MatchResultDeliveryItem wraps an envelope with a
 * lifetime deadline on the realtime clock and a freshness deadline on the wall clock.
 * MatchResultDeliveryState holds up to four items and only ever attempts the head.
 * MatchResultDeliveryCoordinator is polled through Tick. Each call either finishes the single
 * outstanding attempt, expires the head, or starts a due attempt, and drain state decides whether
 * quitting should wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    public sealed class AttestedMatchResultData
    {
        /// <summary>
        /// Map ids past this cap are dropped, not rejected. The full input count survives in
        /// OriginalMapIdCount and MapIdsTruncated.
        /// </summary>
        public const int MaximumMapIds = 256;

        public const string PartyModeToken = "party";
        public const string PartyNoHumanModeToken = "party-no-human";

        /// <summary>
        /// Accepts "mth_" plus 32 lowercase hex digits, optionally followed by "#n" where n is 2 or
        /// more with no leading zero. So "#2" and "#10" match, while "#1" and "#01" do not.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}(?:#(?:[2-9]|[1-9][0-9]+))?$", RegexOptions.CultureInvariant);

        private readonly AttestedMatchParticipant[] participants;
        private readonly int[] mapIds;

        public AttestedMatchResultData(string matchId, IList<AttestedMatchParticipant> participants, int durationSeconds, IList<int> mapIds, DateTimeOffset occurredAt)
            : this(matchId, participants, durationSeconds, mapIds, occurredAt, AttestedMatchMode.Party)
        {
        }

        /// <summary>
        /// Mode is checked before the match id and participant checks. A null participant list with
        /// PartyNoHuman therefore fails as match-result-mode-invalid rather than
        /// match-result-invalid, because IsNoHumanClosureShape returns false for null.
        /// </summary>
        public AttestedMatchResultData(
            string matchId,
            IList<AttestedMatchParticipant> participants,
            int durationSeconds,
            IList<int> mapIds,
            DateTimeOffset occurredAt,
            AttestedMatchMode mode)
        {
            // Rejects any integer cast into the enum that is neither of the two defined modes.
            if (mode != AttestedMatchMode.Party && mode != AttestedMatchMode.PartyNoHuman)
            {
                throw new ArgumentException("match-result-mode-invalid", "mode");
            }

            if (mode == AttestedMatchMode.PartyNoHuman && !IsNoHumanClosureShape(participants))
            {
                throw new ArgumentException("match-result-mode-invalid", "participants");
            }

            MatchMode = mode;

            // Every failure in this group is reported against the parameter name "matchId",
            // including bad participant counts (outside 1 to 6), a duration below 1 and an empty
            // map list.
            if (string.IsNullOrEmpty(matchId) || matchId != matchId.Trim()
                || !MatchIdPattern.IsMatch(matchId)
                || participants == null || participants.Count < 1 || participants.Count > 6
                || durationSeconds < 1 || mapIds == null || mapIds.Count < 1)
            {
                throw new ArgumentException("match-result-invalid", "matchId");
            }

            // The two dictionaries keep team and placement one-to-one. All members of a team share
            // one placement, and no two teams share a placement. For example, team 7 at placement
            // 1 followed by team 7 at placement 2 fails, and so does team 8 at placement 1.
            HashSet<string> seenParticipants = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<int, int> teamPlacements = new Dictionary<int, int>();
            Dictionary<int, int> placementTeams = new Dictionary<int, int>();
            this.participants = new AttestedMatchParticipant[participants.Count];
            for (int index = 0; index < participants.Count; index++)
            {
                AttestedMatchParticipant participant = participants[index];
                // A null entry is reported with the same duplicate error as a repeated
                // ParticipantId.
                if (participant == null || !seenParticipants.Add(participant.ParticipantId))
                {
                    throw new ArgumentException("match-participant-duplicate", "participants");
                }

                int knownPlacement;
                int knownTeam;
                if ((teamPlacements.TryGetValue(participant.TeamId, out knownPlacement) && knownPlacement != participant.Placement)
                    || (placementTeams.TryGetValue(participant.Placement, out knownTeam) && knownTeam != participant.TeamId))
                {
                    throw new ArgumentException("match-team-ranking-invalid", "participants");
                }

                teamPlacements[participant.TeamId] = participant.Placement;
                placementTeams[participant.Placement] = participant.TeamId;
                this.participants[index] = participant;
            }

            // Placements must be exactly 1 through the number of distinct teams. With teams at
            // placements 1 and 3, the count is 2 and placement 2 is missing, so the ranking is
            // rejected. A placement of 0 or below always leaves a gap in this range.
            for (int placement = 1; placement <= teamPlacements.Count; placement++)
            {
                if (!placementTeams.ContainsKey(placement))
                {
                    throw new ArgumentException("match-team-ranking-not-dense", "participants");
                }
            }

            // OriginalMapIdCount is taken before truncation. Only the retained ids are checked for
            // negatives, so an id past index 255 is never inspected.
            OriginalMapIdCount = mapIds.Count;
            MapIdsTruncated = mapIds.Count > MaximumMapIds;
            int retained = Math.Min(mapIds.Count, MaximumMapIds);
            this.mapIds = new int[retained];
            for (int index = 0; index < retained; index++)
            {
                if (mapIds[index] < 0)
                {
                    throw new ArgumentOutOfRangeException("mapIds");
                }
                this.mapIds[index] = mapIds[index];
            }

            MatchId = matchId;
            DurationSeconds = durationSeconds;
            // The instant is kept but its offset is normalized to UTC.
            OccurredAt = occurredAt.ToUniversalTime();
        }

        public string MatchId { get; }

        public AttestedMatchMode MatchMode { get; }

        /// <summary>
        /// Any MatchMode other than PartyNoHuman maps to "party", though the constructor only
        /// admits the two defined modes.
        /// </summary>
        public string Mode
        {
            get
            {
                return MatchMode == AttestedMatchMode.PartyNoHuman
                    ? PartyNoHumanModeToken
                    : PartyModeToken;
            }
        }

        /// <summary>
        /// Returns true only when there is at least one bot and every non-bot participant has
        /// abandoned. A null list, a null entry or an empty list gives false.
        /// </summary>
        public static bool IsNoHumanClosureShape(IList<AttestedMatchParticipant> participants)
        {
            if (participants == null)
            {
                return false;
            }

            bool hasBot = false;
            for (int index = 0; index < participants.Count; index++)
            {
                AttestedMatchParticipant participant = participants[index];
                if (participant == null)
                {
                    return false;
                }

                if (participant.ParticipantType == AttestedParticipantType.Bot)
                {
                    hasBot = true;
                }
                else if (!participant.Abandoned)
                {
                    return false;
                }
            }

            return hasBot;
        }

        /// <summary>
        /// Always returns a value from 1 to int.MaxValue, so the result satisfies the constructor's
        /// durationSeconds check. Halves round away from zero: 2.5 gives 3, 0.4 rounds to 0 and is
        /// raised to 1, and NaN, infinity or a negative input gives 1.
        /// </summary>
        public static int NoHumanClosureDurationSeconds(double matchSeconds)
        {
            if (double.IsNaN(matchSeconds) || double.IsInfinity(matchSeconds) || matchSeconds < 0d)
            {
                return 1;
            }

            double rounded = Math.Round(matchSeconds, MidpointRounding.AwayFromZero);
            if (rounded >= int.MaxValue)
            {
                return int.MaxValue;
            }

            return Math.Max(1, (int)rounded);
        }

        public int DurationSeconds { get; }

        public DateTimeOffset OccurredAt { get; }

        public int OriginalMapIdCount { get; }

        public bool MapIdsTruncated { get; }

        /// <summary>
        /// Array.Clone copies only references, so the participant objects themselves are shared
        /// with this instance.
        /// </summary>
        public AttestedMatchParticipant[] CopyParticipants()
        {
            return (AttestedMatchParticipant[])participants.Clone();
        }

        public int[] CopyMapIds()
        {
            return (int[])mapIds.Clone();
        }
    }

    /// <summary>
    /// Both byte arrays are cloned on the way in and on the way out, so no caller can change the
    /// stored payload or body.
    /// </summary>
    public sealed class AttestedMatchEnvelope
    {
        private readonly byte[] canonicalPayloadUtf8;
        private readonly byte[] httpBodyUtf8;

        internal AttestedMatchEnvelope(string matchId, DateTimeOffset occurredAt, byte[] canonicalPayloadUtf8, string signature, byte[] httpBodyUtf8)
        {
            MatchId = matchId;
            OccurredAt = occurredAt.ToUniversalTime();
            this.canonicalPayloadUtf8 = (byte[])canonicalPayloadUtf8.Clone();
            Signature = signature;
            this.httpBodyUtf8 = (byte[])httpBodyUtf8.Clone();
        }

        public string MatchId { get; }

        public DateTimeOffset OccurredAt { get; }

        public string Signature { get; }

        public byte[] CopyCanonicalPayloadUtf8()
        {
            return (byte[])canonicalPayloadUtf8.Clone();
        }

        public byte[] CopyHttpBodyUtf8()
        {
            return (byte[])httpBodyUtf8.Clone();
        }
    }

    /// <summary>
    /// StatusCode and TransportFailure echo what the attempt reported. ExpirationReason is None for
    /// every kind except Expired.
    /// </summary>
    public sealed class MatchResultDeliveryEvent
    {
        internal MatchResultDeliveryEvent(
            MatchResultDeliveryEventKind kind,
            MatchResultDeliveryItem item,
            bool transportFailure,
            long statusCode,
            MatchResultExpirationReason expirationReason)
        {
            Kind = kind;
            Item = item;
            TransportFailure = transportFailure;
            StatusCode = statusCode;
            ExpirationReason = expirationReason;
        }

        public MatchResultDeliveryEventKind Kind { get; }

        public MatchResultDeliveryItem Item { get; }

        public bool TransportFailure { get; }

        public long StatusCode { get; }

        public MatchResultExpirationReason ExpirationReason { get; }
    }

    public sealed class MatchResultDeliveryItem
    {
        private readonly byte[] bodyUtf8;

        public MatchResultDeliveryItem(AttestedMatchEnvelope envelope, double enqueuedAtSeconds)
        {
            if (envelope == null)
            {
                throw new ArgumentNullException("envelope");
            }

            bodyUtf8 = envelope.CopyHttpBodyUtf8();
            Signature = envelope.Signature;
            // Stores a 12-character hash prefix of the match id rather than the id itself.
            MatchIdHash = ShortHash(envelope.MatchId);
            EnqueuedAtSeconds = enqueuedAtSeconds;
            // The first attempt is due as soon as the item is enqueued.
            NextAttemptAtSeconds = enqueuedAtSeconds;
            OccurredAt = envelope.OccurredAt;
            // There are two independent deadlines: a lifetime of 180 seconds on the realtime
            // clock, and a wall-clock freshness deadline 890 seconds (900 minus 10) after
            // OccurredAt. For example, an item that occurred at 12:00:00 UTC goes stale at
            // 12:14:50.
            DeadlineSeconds = enqueuedAtSeconds + MatchResultDeliveryState.ItemLifetimeSeconds;
            FreshnessDeadline = OccurredAt.AddSeconds(
                MatchResultDeliveryState.FreshnessWindowSeconds
                - MatchResultDeliveryState.FreshnessSafetySeconds);
        }

        public string Signature { get; }

        public string MatchIdHash { get; }

        public double EnqueuedAtSeconds { get; }

        public DateTimeOffset OccurredAt { get; }

        public double DeadlineSeconds { get; }

        public DateTimeOffset FreshnessDeadline { get; }

        public int Attempts { get; internal set; }

        public double NextAttemptAtSeconds { get; internal set; }

        public byte[] CopyBodyUtf8()
        {
            return (byte[])bodyUtf8.Clone();
        }

        /// <summary>
        /// Hex-encodes the first 6 bytes of the SHA-256 digest, high nibble first, into 12
        /// characters, then zeroes the digest.
        /// </summary>
        private static string ShortHash(string value)
        {
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(Encoding.ASCII.GetBytes(value));
            }

            char[] hex = new char[12];
            const string Digits = "0123456789abcdef";
            for (int index = 0; index < hex.Length / 2; index++)
            {
                hex[index * 2] = Digits[digest[index] >> 4];
                hex[index * 2 + 1] = Digits[digest[index] & 0x0f];
            }
            System.Array.Clear(digest, 0, digest.Length);
            return new string(hex);
        }
    }

    /// <summary>
    /// A bounded FIFO queue in which only the head may be attempted, completed, expired or
    /// discarded.
    /// </summary>
    public sealed class MatchResultDeliveryState : IMatchResultDeliveryState
    {
        public const int Capacity = 4;
        public const int MaximumAttempts = 4;
        public const double DrainGraceSeconds = 8d;
        public const double PendingDrainMaximumSeconds = 180d;
        public const double ItemLifetimeSeconds = 180d;
        public const double FreshnessWindowSeconds = 900d;
        public const double FreshnessSafetySeconds = 10d;

        /// <summary>
        /// Indexed by attempts minus one: the first failure waits 0.5 s, the second 1.5 s, and the
        /// third and every later one 3.5 s.
        /// </summary>
        private static readonly double[] RetryBackoffsSeconds = new double[] { 0.5d, 1.5d, 3.5d };
        private readonly Queue<MatchResultDeliveryItem> queue = new Queue<MatchResultDeliveryItem>(Capacity);

        public int Count
        {
            get { return queue.Count; }
        }

        /// <summary>
        /// A full queue refuses the new item and never evicts an older one.
        /// </summary>
        public bool TryEnqueue(MatchResultDeliveryItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            if (queue.Count >= Capacity)
            {
                return false;
            }

            queue.Enqueue(item);
            return true;
        }

        public MatchResultDeliveryItem Peek()
        {
            return queue.Count == 0 ? null : queue.Peek();
        }

        /// <summary>
        /// The item must be the current head by reference, otherwise the call throws. Attempts is
        /// incremented before classification, so the first completed attempt counts as 1. Only
        /// status 200 without a transport failure is acknowledged; any other 2xx is terminal.
        /// </summary>
        public MatchResultAttemptDecision CompleteAttempt(
            MatchResultDeliveryItem item,
            bool transportFailure,
            long statusCode,
            double nowSeconds)
        {
            if (item == null || queue.Count == 0 || !object.ReferenceEquals(queue.Peek(), item))
            {
                throw new InvalidOperationException("match-result-delivery-order-invalid");
            }

            item.Attempts++;
            if (!transportFailure && statusCode == 200L)
            {
                queue.Dequeue();
                return MatchResultAttemptDecision.Acknowledged;
            }

            bool retryable = transportFailure
                || statusCode == 408L
                || statusCode == 429L
                || (statusCode >= 500L && statusCode <= 599L);
            // Transport failures and 502, 503 and 504 do not use up the attempt budget. They are
            // retried until the lifetime deadline no matter how many attempts came before.
            bool indeterminateTransient = !transportFailure
                && (statusCode == 502L || statusCode == 503L || statusCode == 504L);
            // Other retryable codes (408, 429, 500, 501 and 505 to 599) stop after
            // MaximumAttempts. A 500 on the fourth attempt is therefore terminal.
            bool retryBudgetRemains = transportFailure
                || indeterminateTransient
                || item.Attempts < MaximumAttempts;
            // Only the lifetime deadline is checked here; the freshness deadline is handled by
            // ExpireHead. A retried item stays at the head, so the items behind it wait.
            if (retryable && retryBudgetRemains && nowSeconds < item.DeadlineSeconds)
            {
                // Example: a 429 on attempt 2 at t=10 picks index 1 and schedules the next attempt
                // for t=11.5.
                int backoffIndex = Math.Min(
                    item.Attempts - 1,
                    RetryBackoffsSeconds.Length - 1);
                item.NextAttemptAtSeconds = nowSeconds
                    + RetryBackoffsSeconds[backoffIndex];
                return MatchResultAttemptDecision.Retry;
            }

            queue.Dequeue();
            return MatchResultAttemptDecision.Terminal;
        }

        /// <summary>
        /// Expires at most the head, one item per call. Freshness is tested first, so when both
        /// deadlines have passed the reason is FreshnessWindow.
        /// </summary>
        public MatchResultDeliveryItem ExpireHead(
            double nowSeconds,
            DateTimeOffset utcNow,
            out MatchResultExpirationReason reason)
        {
            reason = MatchResultExpirationReason.None;
            if (queue.Count == 0)
            {
                return null;
            }

            MatchResultDeliveryItem head = queue.Peek();
            if (utcNow >= head.FreshnessDeadline)
            {
                reason = MatchResultExpirationReason.FreshnessWindow;
                return queue.Dequeue();
            }

            if (nowSeconds < head.DeadlineSeconds)
            {
                return null;
            }

            reason = MatchResultExpirationReason.ItemLifetime;
            return queue.Dequeue();
        }

        /// <summary>
        /// Removes the head only if it is this exact object. Any other state is reported as false
        /// without throwing.
        /// </summary>
        public bool TryDiscardHead(MatchResultDeliveryItem item)
        {
            if (item == null || queue.Count == 0
                || !object.ReferenceEquals(queue.Peek(), item))
            {
                return false;
            }
            queue.Dequeue();
            return true;
        }
    }

    /// <summary>
    /// Coordinates one delivery at a time, driven entirely by repeated Tick calls. inFlight,
    /// inFlightItem and inFlightBody are set together when an attempt starts and cleared together
    /// in CompleteInFlight.
    /// </summary>
    public sealed class MatchResultDeliveryCoordinator
    {
        private readonly IMatchResultDeliveryState delivery;
        private readonly IMatchResultAttemptTransport transport;
        private readonly IMatchResultDeliveryClock clock;
        private IMatchResultTransportAttempt inFlight;
        private MatchResultDeliveryItem inFlightItem;
        private byte[] inFlightBody;
        private bool drainRequested;
        private double drainStartedAtSeconds;
        private bool drainObservedPending;
        private bool drainTimedOut;

        public MatchResultDeliveryCoordinator(
            IMatchResultDeliveryState delivery,
            IMatchResultAttemptTransport transport,
            IMatchResultDeliveryClock clock)
        {
            this.delivery = delivery ?? throw new ArgumentNullException("delivery");
            this.transport = transport ?? throw new ArgumentNullException("transport");
            this.clock = clock ?? throw new ArgumentNullException("clock");
        }

        public int PendingCount
        {
            get { return delivery.Count; }
        }

        public bool HasPending
        {
            // An item being attempted is still the queue head until CompleteAttempt dequeues it.
            // The in-flight check also covers an attempt whose item has already left the queue.
            get { return delivery.Count > 0 || inFlight != null; }
        }

        public bool DrainRequested
        {
            get { return drainRequested; }
        }

        public bool DrainTimedOut
        {
            get { return drainTimedOut; }
        }

        /// <summary>
        /// Clamped at zero so a realtime clock that steps backwards cannot produce a negative
        /// elapsed time.
        /// </summary>
        public double DrainElapsedSeconds
        {
            get
            {
                return drainRequested
                    ? Math.Max(0d, clock.RealtimeSeconds - drainStartedAtSeconds)
                    : 0d;
            }
        }

        /// <summary>
        /// A null envelope gives false with a null item. When the queue is full, the out item is
        /// still created and returned even though the result is false.
        /// </summary>
        public bool TryEnqueue(AttestedMatchEnvelope envelope, out MatchResultDeliveryItem item)
        {
            item = envelope == null ? null : new MatchResultDeliveryItem(envelope, clock.RealtimeSeconds);
            bool enqueued = item != null && delivery.TryEnqueue(item);
            if (enqueued && drainRequested)
            {
                drainObservedPending = true;
            }
            return enqueued;
        }

        /// <summary>
        /// Repeated calls keep the original start time, so the drain limits count from the first
        /// request.
        /// </summary>
        public void BeginDrain()
        {
            if (drainRequested)
            {
                return;
            }

            drainRequested = true;
            drainStartedAtSeconds = clock.RealtimeSeconds;
            drainObservedPending = HasPending;
            drainTimedOut = false;
        }

        /// <summary>
        /// With work pending, quitting is delayed for up to 180 s of drain time; after that
        /// drainTimedOut is set and stays set. With nothing pending, quitting proceeds at once if
        /// anything was ever seen pending during the drain. Otherwise the quit waits an 8 s grace
        /// for late results. For example, a drain begun on an empty queue at t=100 delays at t=105
        /// and stops delaying at t=108.
        /// </summary>
        public bool ShouldDelayQuit()
        {
            if (!drainRequested)
            {
                return false;
            }

            bool hasPending = HasPending;
            if (hasPending)
            {
                drainObservedPending = true;
            }

            double elapsed = DrainElapsedSeconds;
            if (hasPending)
            {
                if (elapsed < MatchResultDeliveryState.PendingDrainMaximumSeconds)
                {
                    return true;
                }

                // Never let one unreachable peer keep the process alive
                // indefinitely.
                drainTimedOut = true;
                return false;
            }

            return drainObservedPending
                ? false
                : elapsed < MatchResultDeliveryState.DrainGraceSeconds;
        }

        /// <summary>
        /// Performs at most one step per call and returns null when nothing happened. The
        /// outstanding attempt is polled before expiry, so the head is never expired while its
        /// request is still open. Exceptions from the attempt object count as a transport failure
        /// with status 0.
        /// </summary>
        public MatchResultDeliveryEvent Tick()
        {
            if (inFlight != null)
            {
                bool completed;
                try { completed = inFlight.IsCompleted; }
                catch (Exception) { return CompleteInFlight(true, 0L); }
                if (!completed)
                {
                    return null;
                }
                bool transportFailure; long statusCode;
                try
                {
                    transportFailure = inFlight.TransportFailure;
                    statusCode = inFlight.StatusCode;
                }
                catch (Exception)
                {
                    transportFailure = true;
                    statusCode = 0L;
                }
                return CompleteInFlight(transportFailure, statusCode);
            }

            MatchResultExpirationReason reason;
            MatchResultDeliveryItem expired = delivery.ExpireHead(
                clock.RealtimeSeconds, clock.UtcNow, out reason);
            if (expired != null)
            {
                return new MatchResultDeliveryEvent(
                    MatchResultDeliveryEventKind.Expired,
                    expired,
                    false,
                    0L,
                    reason);
            }

            // Waits until the head's backoff time has passed before starting another attempt.
            MatchResultDeliveryItem head = delivery.Peek();
            if (head == null || clock.RealtimeSeconds < head.NextAttemptAtSeconds)
            {
                return null;
            }

            inFlightItem = head;
            // The transport gets its own copy of the body, which CompleteInFlight zeroes
            // afterwards.
            inFlightBody = head.CopyBodyUtf8();
            try
            {
                inFlight = transport.Begin(inFlightBody);
                // A null attempt or an exception from Begin is completed immediately as a
                // transport failure. It counts as an attempt, and the event is Retry or Terminal
                // rather than AttemptStarted.
                if (inFlight == null)
                {
                    return CompleteInFlight(true, 0L);
                }
                return new MatchResultDeliveryEvent(
                    MatchResultDeliveryEventKind.AttemptStarted,
                    head,
                    false,
                    0L,
                    MatchResultExpirationReason.None);
            }
            catch (Exception)
            {
                return CompleteInFlight(true, 0L);
            }
        }

        /// <summary>
        /// A failure while disposing the attempt overrides the reported result with a transport
        /// failure, even after a 200, so the item is retried instead of acknowledged. The in-flight
        /// fields are cleared before CompleteAttempt runs, so the next Tick can proceed whatever
        /// that call does.
        /// </summary>
        private MatchResultDeliveryEvent CompleteInFlight(bool transportFailure, long statusCode)
        {
            MatchResultDeliveryItem item = inFlightItem;
            try
            {
                if (inFlight != null)
                {
                    inFlight.Dispose();
                }
            }
            catch (Exception)
            {
                transportFailure = true;
                statusCode = 0L;
            }
            inFlight = null;
            if (inFlightBody != null)
            {
                Array.Clear(inFlightBody, 0, inFlightBody.Length);
            }
            inFlightBody = null;
            inFlightItem = null;

            MatchResultAttemptDecision outcome;
            try
            {
                outcome = delivery.CompleteAttempt(
                    item, transportFailure, statusCode, clock.RealtimeSeconds);
            }
            catch (Exception)
            {
                // Disposal and in-flight cleanup must remain safe even if the
                // delivery plugin violates its head-order contract. Discard the
                // specific completed head only when it is still observable.
                delivery.TryDiscardHead(item);
                return new MatchResultDeliveryEvent(
                    MatchResultDeliveryEventKind.DeliveryStateFailure,
                    item,
                    transportFailure,
                    statusCode,
                    MatchResultExpirationReason.None);
            }
            // Maps the state's decision to an event kind. Any decision other than Acknowledged or
            // Retry becomes Terminal.
            switch (outcome)
            {
                case MatchResultAttemptDecision.Acknowledged:
                    return new MatchResultDeliveryEvent(
                        MatchResultDeliveryEventKind.Acknowledged,
                        item,
                        transportFailure,
                        statusCode,
                        MatchResultExpirationReason.None);
                case MatchResultAttemptDecision.Retry:
                    return new MatchResultDeliveryEvent(
                        MatchResultDeliveryEventKind.Retry,
                        item,
                        transportFailure,
                        statusCode,
                        MatchResultExpirationReason.None);
                default:
                    return new MatchResultDeliveryEvent(
                        MatchResultDeliveryEventKind.Terminal,
                        item,
                        transportFailure,
                        statusCode,
                        MatchResultExpirationReason.None);
            }
        }
    }

    /// <summary>
    /// A mutable struct with public fields, so copies taken from a list or array are independent
    /// values.
    /// </summary>
    public struct MatchSeatEventSeat
    {
        public int Seat;
        public string AccountId;
        public MatchSeatEventSeat(int seat, string accountId)
        {
            Seat = seat;
            AccountId = accountId;
        }
    }

    public static class MatchSeatEventCanonicalizer
    {
        public const string Domain = "solvedex.match-seat-event.v1";
        public const string RoutePath = "/server/match-seat-events";
        public const string AttestationVersion = "hmac-sha256-v2";
        public const int MaximumSeats = 16;
        public const int MaximumSeatIndex = 255;
        public const int MaximumSequence = 2147483647;

        /// <summary>
        /// Writes no byte-order mark and throws on text that cannot be encoded, such as unpaired
        /// surrogates.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Unlike the match-result pattern, there is no "#n" suffix here, so an id such as
        /// "mth_…#2" is not a hosted match id.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex AccountIdPattern = new Regex("^solvedex_[0-9a-f]{32}$", RegexOptions.CultureInvariant);

        public static string KindToken(MatchSeatEventKind kind)
        {
            switch (kind)
            {
                case MatchSeatEventKind.RosterFrozen: return "roster_frozen";
                case MatchSeatEventKind.SeatLeft: return "seat_left";
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        public static bool IsAccountId(string accountId)
        {
            return accountId != null && AccountIdPattern.IsMatch(accountId);
        }

        public static bool IsHostedMatchId(string matchId)
        {
            return matchId != null && MatchIdPattern.IsMatch(matchId);
        }

        // Returns null when the (match_id, sequence, kind, seats) values form
        // a conservable ledger entry; otherwise a short stable refusal token.
        public static string DescribeViolation(
            string matchId,
            int sequence,
            MatchSeatEventKind kind,
            IList<MatchSeatEventSeat> seats)
        {
            // Checks run in a fixed order and the first failure wins. Seats must be strictly
            // increasing, which also makes them unique, lie in 0 to 255, and carry distinct
            // well-formed account ids. For example, seats 3 then 3 return "seat-order".
            if (!IsHostedMatchId(matchId)) return "match-id";
            if (sequence < 1) return "sequence";
            if (kind != MatchSeatEventKind.RosterFrozen
                && kind != MatchSeatEventKind.SeatLeft)
            {
                return "kind";
            }
            if (seats == null || seats.Count < 1 || seats.Count > MaximumSeats)
            {
                return "seats-count";
            }
            if (kind == MatchSeatEventKind.SeatLeft && seats.Count != 1)
            {
                return "seat-left-count";
            }
            HashSet<string> accounts = new HashSet<string>(StringComparer.Ordinal);
            int previousSeat = -1;
            for (int index = 0; index < seats.Count; index++)
            {
                MatchSeatEventSeat seat = seats[index];
                if (seat.Seat < 0 || seat.Seat > MaximumSeatIndex)
                {
                    return "seat-range";
                }
                if (seat.Seat <= previousSeat) return "seat-order";
                previousSeat = seat.Seat;
                if (!IsAccountId(seat.AccountId)) return "account-id";
                if (!accounts.Add(seat.AccountId)) return "account-duplicate";
            }
            return null;
        }

        /// <summary>
        /// Values are appended without JSON escaping. The validation above limits ids to fixed hex
        /// formats, so no appended character needs escaping. Key order is fixed at domain,
        /// match_id, sequence, kind, seats, sent_at, and Sign computes its HMAC over exactly these
        /// bytes.
        /// </summary>
        public static byte[] SerializeCanonical(
            string matchId,
            int sequence,
            MatchSeatEventKind kind,
            IList<MatchSeatEventSeat> seats,
            DateTimeOffset sentAt)
        {
            string violation = DescribeViolation(matchId, sequence, kind, seats);
            if (violation != null)
            {
                throw new ArgumentException(
                    "match-seat-event-canonical-invalid:" + violation);
            }

            StringBuilder json = new StringBuilder(96 + 64 * seats.Count);
            json.Append("{\"domain\":\"").Append(Domain)
                .Append("\",\"match_id\":\"").Append(matchId);
            json.Append("\",\"sequence\":").Append(
                sequence.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"kind\":\"").Append(KindToken(kind))
                .Append("\",\"seats\":");
            AppendSeats(json, seats);
            json.Append(",\"sent_at\":\"")
                .Append(MatchResultCanonicalizer.FormatOccurredAt(sentAt));
            json.Append("\"}");
            return StrictUtf8.GetBytes(json.ToString());
        }

        /// <summary>
        /// Rejects an empty secret, then returns the 32-byte HMAC-SHA256 of the canonical bytes as
        /// 64 lowercase hex characters and zeroes the digest.
        /// </summary>
        public static string Sign(byte[] secretUtf8, string matchId, int sequence,
            MatchSeatEventKind kind, IList<MatchSeatEventSeat> seats,
            DateTimeOffset sentAt)
        {
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            }

            byte[] canonical = SerializeCanonical(matchId, sequence, kind, seats,
                sentAt);
            byte[] digest;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                digest = hmac.ComputeHash(canonical);
            }
            string signature = LowercaseHex(digest);
            Array.Clear(digest, 0, digest.Length);
            return signature;
        }

        /// <summary>
        /// The body leaves out the domain field and adds an attestation object, so the signature
        /// covers the canonical form rather than the body itself. Every exception, including a
        /// validation ArgumentException, becomes a refusal that carries only the exception type
        /// name, not the violation token.
        /// </summary>
        public static bool TryCreateBody(
            byte[] secretUtf8,
            string matchId,
            int sequence,
            MatchSeatEventKind kind,
            IList<MatchSeatEventSeat> seats,
            DateTimeOffset sentAt,
            out byte[] body,
            out string refusal)
        {
            body = null;
            refusal = null;
            try
            {
                string signature = Sign(secretUtf8, matchId, sequence, kind, seats,
                    sentAt);
                StringBuilder json = new StringBuilder(
                    160 + 64 * seats.Count);
                json.Append("{\"match_id\":\"").Append(matchId);
                json.Append("\",\"sequence\":").Append(
                    sequence.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"kind\":\"").Append(KindToken(kind))
                    .Append("\",\"seats\":");
                AppendSeats(json, seats);
                json.Append(",\"sent_at\":\"")
                    .Append(MatchResultCanonicalizer.FormatOccurredAt(sentAt));
                json.Append("\",\"attestation\":{\"version\":\"")
                    .Append(AttestationVersion);
                json.Append("\",\"signature\":\"").Append(signature)
                    .Append("\"}}");
                body = StrictUtf8.GetBytes(json.ToString());
                return true;
            }
            catch (Exception ex)
            {
                body = null;
                refusal = "match-seat-event-invalid:" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Emits seats in list order as objects with seat and account_id keys, separated by commas,
        /// with no whitespace.
        /// </summary>
        private static void AppendSeats(StringBuilder json, IList<MatchSeatEventSeat> seats)
        {
            json.Append('[');
            for (int index = 0; index < seats.Count; index++)
            {
                if (index > 0) json.Append(',');
                json.Append("{\"seat\":").Append(seats[index].Seat.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"account_id\":\"").Append(seats[index].AccountId).Append("\"}");
            }
            json.Append(']');
        }

        /// <summary>
        /// Writes two characters per byte, high nibble first, so the output is always twice the
        /// input length.
        /// </summary>
        internal static string LowercaseHex(byte[] bytes)
        {
            const string Digits = "0123456789abcdef";
            char[] text = new char[bytes.Length * 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                text[index * 2] = Digits[bytes[index] >> 4];
                text[index * 2 + 1] = Digits[bytes[index] & 0x0f];
            }
            return new string(text);
        }
    }

    public static class MatchSeatEventResponsePolicy
    {
        public const string AttestationExpiredReason = "match_seat_event_attestation_expired";

        private static readonly double[] BackoffSeconds = new double[]
        {
            0.5, 1.0, 2.0, 4.0, 8.0, 15.0, 30.0
        };

        /// <summary>
        /// Unlike match results, there is no attempt budget here; the caller decides how long to
        /// keep retrying. A 403 is retried only when its reason code matches exactly, and every
        /// other 403 or 4xx is terminal.
        /// </summary>
        public static MatchSeatEventAttemptDecision Classify(
            bool transportFailure, long statusCode, string reasonCode)
        {
            if (!transportFailure && statusCode == 200)
            {
                return MatchSeatEventAttemptDecision.Acknowledged;
            }
            if (transportFailure || statusCode == 408 || statusCode == 429
                || (statusCode >= 500 && statusCode <= 599))
            {
                return MatchSeatEventAttemptDecision.Retry;
            }
            // The documented 403 is terminal for every other reason. Only the
            // attestation clock may have drifted out of the freshness window.
            if (statusCode == 403
                && string.Equals(reasonCode, AttestationExpiredReason,
                    StringComparison.Ordinal))
            {
                return MatchSeatEventAttemptDecision.Retry;
            }
            return MatchSeatEventAttemptDecision.Terminal;
        }

        /// <summary>
        /// Values of 0 or 1 (and any negative value) give 0.5 s, 2 gives 1.0 s, 3 gives 2.0 s, and
        /// 7 or more stays at 30 s.
        /// </summary>
        public static double Backoff(int attemptsSoFar)
        {
            int index = attemptsSoFar <= 1 ? 0 : attemptsSoFar - 1;
            return BackoffSeconds[Math.Min(index, BackoffSeconds.Length - 1)];
        }

        /// <summary>
        /// Scans raw text for the first reason_code of 1 to 80 lowercase letters, digits or
        /// underscores. The body is never parsed as JSON, so a match at any nesting depth counts.
        /// </summary>
        private static readonly Regex ReasonCodePattern = new Regex(
            "\"reason_code\"\\s*:\\s*\"([a-z0-9_]{1,80})\"",
            RegexOptions.CultureInvariant);

        // Extracts reason_code from a response body. Returns null when the
        // body has no usable reason.
        public static string ExtractReasonCode(string responseBody)
        {
            if (string.IsNullOrEmpty(responseBody))
            {
                return null;
            }
            Match match = ReasonCodePattern.Match(responseBody);
            return match.Success ? match.Groups[1].Value : null;
        }
    }

    /// <summary>
    /// Keeps its own copy of the seats array, taken at construction and again in CopySeats.
    /// </summary>
    public sealed class MatchSeatEventItem
    {
        private readonly MatchSeatEventSeat[] seats;

        internal MatchSeatEventItem(
            int sequence,
            MatchSeatEventKind kind,
            MatchSeatEventSeat[] seats,
            double enqueuedAtSeconds)
        {
            Sequence = sequence;
            Kind = kind;
            this.seats = (MatchSeatEventSeat[])seats.Clone();
            EnqueuedAtSeconds = enqueuedAtSeconds;
            NextAttemptAtSeconds = enqueuedAtSeconds;
            // SeatMask sets one bit per seat index from 0 to 30, and higher seats are left out.
            // For example, seats 0, 2 and 5 give 1 + 4 + 32 = 37.
            int mask = 0;
            for (int index = 0; index < seats.Length; index++)
            {
                if (seats[index].Seat >= 0 && seats[index].Seat < 31)
                {
                    mask |= 1 << seats[index].Seat;
                }
            }
            SeatMask = mask;
        }

        public int Sequence { get; }

        public MatchSeatEventKind Kind { get; }

        public double EnqueuedAtSeconds { get; }

        public int Attempts { get; internal set; }

        public double NextAttemptAtSeconds { get; internal set; }

        public int SeatMask { get; }

        public MatchSeatEventSeat[] CopySeats()
        {
            return (MatchSeatEventSeat[])seats.Clone();
        }

        /// <summary>
        /// Compares element by element in order, using ordinal account comparison, so the same
        /// seats in a different order do not match.
        /// </summary>
        internal bool HasSameSeats(MatchSeatEventSeat[] other)
        {
            if (other == null || other.Length != seats.Length)
            {
                return false;
            }
            for (int index = 0; index < seats.Length; index++)
            {
                if (other[index].Seat != seats[index].Seat
                    || !string.Equals(other[index].AccountId,
                        seats[index].AccountId, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// ReasonCode carries whatever reason text the event was created with and may be null.
    /// </summary>
    public sealed class MatchSeatEventDeliveryEvent
    {
        internal MatchSeatEventDeliveryEvent(
            MatchSeatEventDeliveryEventKind kind,
            MatchSeatEventItem item,
            bool transportFailure,
            long statusCode,
            string reasonCode)
        {
            Kind = kind;
            Item = item;
            TransportFailure = transportFailure;
            StatusCode = statusCode;
            ReasonCode = reasonCode;
        }

        public MatchSeatEventDeliveryEventKind Kind { get; }

        public MatchSeatEventItem Item { get; }

        public bool TransportFailure { get; }

        public long StatusCode { get; }

        public string ReasonCode { get; }
    }
}
