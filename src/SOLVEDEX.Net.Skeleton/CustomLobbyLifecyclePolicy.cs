/*
 * Turns a caller-supplied clock and reported lobby events into close decisions for a listening
 * custom lobby. NoteSeated, NoteAction and NoteSeatedDeparture update shared timestamps and flags.
 * Evaluate takes the current seated and pending counts, gets the seated-only verdict from
 * JudgeSeatedOnly and then applies the pending-admission hold. ReasonOf maps that verdict to a
 * server close reason. Every clock read after construction, getters included, goes through
 * ReadMonotonicClock, so any member can throw if the clock goes backwards or is not finite.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Decides when a listening custom lobby closes. There are three cases:
    /// - never joined: nobody has taken a seat within the grace counted from
    ///   the start of listening;
    /// - empty: players have sat, none is seated now, and the return grace
    ///   of lost players has run out. A voluntary departure grants no grace;
    /// - inactive: at least one player is seated but nothing has happened
    ///   for fifteen minutes.
    /// Pending admissions hold a close for a bounded time only.
    /// </summary>
    public sealed class CustomLobbyLifecyclePolicy
    {
        public const double BackendListenDetectionSeconds = 15.0;
        public const double NeverJoinedMarginSeconds = 10.0;
        public const double AdmissionDeadlineSeconds = 5.0;
        public const double NeverJoinedGraceSeconds = 75.0;
        public const double PendingAdmissionMarginSeconds = 1.5;
        public const double PendingAdmissionHoldSeconds = 10.0;
        public const double LostPlayerReturnGraceSeconds = 30.0;
        public const double InactivitySeconds = 15.0 * 60.0;

        private readonly Func<double> clock;
        private readonly double listeningAt;
        private double lastObservedAt;
        private double lastActionAt;
        /// <summary>
        /// Set by the first NoteSeated and never cleared, so once anyone has sat the never-joined
        /// case can no longer apply.
        /// </summary>
        private bool anySeated;
        private int lostDepartures;
        /// <summary>
        /// Negative infinity means no lost departure has been recorded, so a lobby that had players
        /// is judged Empty as soon as nobody is seated.
        /// </summary>
        private double returnGraceUntil = double.NegativeInfinity;
        /// <summary>
        /// NaN while no close is being held for pending admissions; otherwise the time the current
        /// hold began.
        /// </summary>
        private double closeHeldSince = double.NaN;

        public CustomLobbyLifecyclePolicy(Func<double> clock)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // The constructor reads the clock without the backwards check, and this first reading
            // anchors the uptime, the never-joined grace and the first inactivity interval.
            listeningAt = ReadClock();
            lastObservedAt = listeningAt;
            lastActionAt = listeningAt;
        }

        public bool AnySeated { get { return anySeated; } }
        public int LostDepartures { get { return lostDepartures; } }
        public double UptimeSeconds { get { return ReadMonotonicClock() - listeningAt; } }
        public double SecondsSinceLastAction { get { return ReadMonotonicClock() - lastActionAt; } }
        public double CloseHeldSeconds
        {
            get
            {
                double now = ReadMonotonicClock();
                return double.IsNaN(closeHeldSince) ? 0.0 : now - closeHeldSince;
            }
        }

        public void NoteSeated()
        {
            double now = ReadMonotonicClock();
            anySeated = true;
            lastActionAt = now;
        }

        public void NoteAction() { lastActionAt = ReadMonotonicClock(); }

        public void NoteSeatedDeparture(CustomLobbyDeparture departure)
        {
            double now = ReadMonotonicClock();
            if (departure == CustomLobbyDeparture.Lost)
            {
                lostDepartures++;
                // Math.Max keeps the later deadline, so an earlier loss cannot shorten the grace
                // of a more recent one: losses at 200 s and 210 s keep the lobby open until 240 s.
                returnGraceUntil = Math.Max(returnGraceUntil, now + LostPlayerReturnGraceSeconds);
            }
        }

        /// <summary>
        /// Judges one instant. A close held by pending admissions is deferred,
        /// never lost: once it has been held for the pending hold time it
        /// comes anyway.
        /// </summary>
        public CustomLobbyCloseDecision Evaluate(int seatedCount, int pendingCount)
        {
            if (seatedCount < 0) { throw new ArgumentOutOfRangeException(nameof(seatedCount)); }
            if (pendingCount < 0) { throw new ArgumentOutOfRangeException(nameof(pendingCount)); }
            double now = ReadMonotonicClock();
            CustomLobbyCloseDecision seatedOnly = JudgeSeatedOnly(seatedCount, now);
            if (seatedOnly == CustomLobbyCloseDecision.None)
            {
                // This is the only place the hold is cleared; returning with no pending admissions
                // leaves it set, so a hold resumed later keeps counting from its first start.
                closeHeldSince = double.NaN;
                return CustomLobbyCloseDecision.None;
            }
            if (pendingCount == 0) { return seatedOnly; }
            if (double.IsNaN(closeHeldSince)) { closeHeldSince = now; }
            // Example: a close due at 100 s with pending admissions starts the hold at 100 s and
            // is withheld until 110 s, when the same verdict is returned.
            if (now - closeHeldSince < PendingAdmissionHoldSeconds) { return CustomLobbyCloseDecision.None; }
            return seatedOnly;
        }

        private CustomLobbyCloseDecision JudgeSeatedOnly(int seatedCount, double now)
        {
            if (seatedCount > 0)
            {
                return now - lastActionAt >= InactivitySeconds
                    ? CustomLobbyCloseDecision.Inactive
                    : CustomLobbyCloseDecision.None;
            }
            if (!anySeated)
            {
                return now - listeningAt >= NeverJoinedGraceSeconds
                    ? CustomLobbyCloseDecision.NeverJoined
                    : CustomLobbyCloseDecision.None;
            }
            // Reached only when nobody is seated but someone has sat: a single loss at 200 s keeps
            // the lobby open until 230 s, and it closes from 230 s on.
            return now >= returnGraceUntil
                ? CustomLobbyCloseDecision.Empty
                : CustomLobbyCloseDecision.None;
        }

        public static ServerCloseReason ReasonOf(CustomLobbyCloseDecision decision)
        {
            switch (decision)
            {
                case CustomLobbyCloseDecision.NeverJoined: return ServerCloseReason.LobbyNeverJoined;
                case CustomLobbyCloseDecision.Empty: return ServerCloseReason.LobbyEmpty;
                case CustomLobbyCloseDecision.Inactive: return ServerCloseReason.LobbyInactive;
                default: return ServerCloseReason.Unspecified;
            }
        }

        private double ReadMonotonicClock()
        {
            double now = ReadClock();
            if (now < lastObservedAt) { throw new InvalidOperationException("The custom lobby clock moved backwards."); }
            lastObservedAt = now;
            return now;
        }

        private double ReadClock()
        {
            double now = clock();
            // A NaN reading would make every elapsed-time comparison false, so non-finite values
            // are refused before they reach any timestamp.
            if (double.IsNaN(now) || double.IsInfinity(now)) { throw new InvalidOperationException("The custom lobby clock is not finite."); }
            return now;
        }
    }
}
