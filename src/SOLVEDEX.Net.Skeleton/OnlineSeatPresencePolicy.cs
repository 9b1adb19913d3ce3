/*
 * Pure rules for human seats that drop, pause or return during an online match, plus a ledger that
 * tracks returned seats until they have played a full round. The static methods turn counts and
 * flags into a departure disposition, victory-offer timing, park and round-close decisions, a
 * per-round pause budget, rejoin prechecks and display labels. The ledger is fed per seat by
 * ObserveReturned and ObserveInterruption, and per round by paired ObserveRoundStarted and
 * ObserveRoundEnded calls.
 */
using System;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineSeatPresencePolicy
    {
        public const double DefaultPauseGraceSeconds = 3.0;
        public const double DefaultVictoryOfferDelaySeconds = 90.0;
        public const double ClosingConnectionLingerSeconds = 0.5;
        public const int MaximumIntentLogsPerSeatPerRound = 8;

        public static OnlineDepartureDisposition ResolveSeatLoss(int actorCount, OnlineSeatLossKind kind,
            bool rejoinPossible, int connectedHumansAfter, int absentHumansAfter)
        {
            // Unlike ResolveDeparture, out-of-range counts don't throw here; they fall back to
            // bots taking over while play continues.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || connectedHumansAfter < 0 ||
                connectedHumansAfter >= actorCount || absentHumansAfter < 0 || absentHumansAfter >= actorCount)
                return OnlineDepartureDisposition.BotTakeoverContinue;
            // Without a rejoin the plain departure table applies; e.g. three actors with one human
            // still connected give BotTakeoverFinish.
            if (!rejoinPossible)
                return OnlineSessionPolicy.ResolveDeparture(actorCount, connectedHumansAfter);
            if (kind != OnlineSeatLossKind.Departure)
                return OnlineDepartureDisposition.BotTakeoverContinue;
            // With a rejoin possible, the match finishes or ends only on a true departure that
            // leaves exactly one connected human and no absent ones; with two actors that gives
            // TerminalTwoPlayerSession.
            if (connectedHumansAfter == 1 && absentHumansAfter == 0)
                return actorCount == 2 ? OnlineDepartureDisposition.TerminalTwoPlayerSession
                                        : OnlineDepartureDisposition.BotTakeoverFinish;
            return OnlineDepartureDisposition.BotTakeoverContinue;
        }

        public static OnlineDepartureDisposition ResolveSeatLoss(int actorCount, OnlineSeatLossKind kind,
            bool rejoinPossible, int connectedHumansAfter, int absentHumansAfter, bool personaSeats)
        {
            OnlineDepartureDisposition disposition = ResolveSeatLoss(actorCount, kind, rejoinPossible,
                connectedHumansAfter, absentHumansAfter);
            // With persona seats, finishing and terminal outcomes are turned into bots taking over
            // while play continues.
            if (personaSeats && (disposition == OnlineDepartureDisposition.BotTakeoverFinish ||
                disposition == OnlineDepartureDisposition.TerminalTwoPlayerSession))
                return OnlineDepartureDisposition.BotTakeoverContinue;
            return disposition;
        }

        public static bool IsVictoryOfferDue(bool matchLive, int connectedHumans, int otherHumanSeats,
            int otherHumanSeatsNotPresent, double secondsSinceLastLoss, double delaySeconds, bool personaSeats)
        {
            return !personaSeats && IsVictoryOfferDue(matchLive, connectedHumans, otherHumanSeats,
                otherHumanSeatsNotPresent, secondsSinceLastLoss, delaySeconds);
        }

        public static bool IsVictoryOfferDue(bool matchLive, int connectedHumans, int otherHumanSeats,
            int otherHumanSeatsNotPresent, double secondsSinceLastLoss, double delaySeconds)
        {
            // The offer is due only while the match is live and the caller is the lone connected
            // human. Every other human seat must be not present, and at least delaySeconds must
            // have passed; a NaN elapsed time never qualifies.
            return matchLive && connectedHumans == 1 && otherHumanSeats >= 1 &&
                   otherHumanSeatsNotPresent == otherHumanSeats && !double.IsNaN(secondsSinceLastLoss) &&
                   secondsSinceLastLoss >= delaySeconds;
        }

        public static bool ShouldPark(bool matchLive, int countedEntries)
        {
            return matchLive && countedEntries <= 0;
        }

        public static bool ShouldCloseRoundForReturnee(bool matchLive, bool roundInPlay, int connectedHumans, int admittedWaiting)
        {
            // Closes the running round only when no human is connected and at least one admitted
            // returnee is waiting.
            return matchLive && roundInPlay && connectedHumans == 0 && admittedWaiting > 0;
        }

        public static double PauseBudgetPerRoundSeconds(double graceSeconds)
        {
            // Each round's budget is two grace periods, e.g. 3 s grace gives 6 s per round; a NaN,
            // infinite or non-positive grace gives no budget.
            if (double.IsNaN(graceSeconds) || double.IsInfinity(graceSeconds) || graceSeconds <= 0.0)
                return 0.0;
            return 2.0 * graceSeconds;
        }

        public static bool CanOpenPause(double graceSeconds, double pausedSecondsThisRound)
        {
            if (double.IsNaN(graceSeconds) || double.IsInfinity(graceSeconds) || graceSeconds <= 0.0)
                return false;
            double spent = double.IsNaN(pausedSecondsThisRound) || pausedSecondsThisRound < 0.0
                ? 0.0 : pausedSecondsThisRound;
            // A NaN or negative spent time counts as zero. A pause opens only if a full grace
            // period still fits in the rest of the budget: with 3 s grace, 2 s spent leaves 4 s
            // and it opens, while 3.5 s spent leaves 2.5 s and it does not.
            return PauseBudgetPerRoundSeconds(graceSeconds) - spent >= graceSeconds;
        }

        public static JoinAdmissionReason ResolveRejoinPrefilter(bool matchOverOrRematch, bool ticketForThisMatch,
            int humanSeat, OnlineSeatPresence presence, bool alreadyWaiting)
        {
            if (matchOverOrRematch)
                return JoinAdmissionReason.RejoinMatchOver;
            if (!ticketForThisMatch || humanSeat < 0 || presence == OnlineSeatPresence.Ai)
                return JoinAdmissionReason.RejoinNotParticipant;
            if (presence == OnlineSeatPresence.Left)
                return JoinAdmissionReason.RejoinSeatLeft;
            // The checks run in order, so a finished match or rematch wins over seat state; only
            // an Absent seat that isn't already waiting gets None.
            return presence != OnlineSeatPresence.Absent || alreadyWaiting
                ? JoinAdmissionReason.RejoinSeatBusy : JoinAdmissionReason.None;
        }

        public static string Label(OnlineSeatPresence presence)
        {
            switch (presence)
            {
                case OnlineSeatPresence.Present: return "present";
                case OnlineSeatPresence.Paused: return "en-pause";
                case OnlineSeatPresence.Absent: return "absent";
                case OnlineSeatPresence.Left: return "parti";
                case OnlineSeatPresence.Ai: return "ia";
                default: return "inconnu";
            }
        }
    }

    /// <summary>
    /// Tracks, per seat, whether a returned player is still owed credit and whether that seat is
    /// armed for the current round. A seat is credited once it was connected and participating when
    /// a round started and is still connected when that round ends.
    /// </summary>
    public sealed class OnlineSeatCreditLedger
    {
        private readonly bool[] awaitingCredit;
        private readonly bool[] armedThisRound;

        public OnlineSeatCreditLedger(int seatCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(seatCount))
                throw new ArgumentOutOfRangeException("seatCount");
            awaitingCredit = new bool[seatCount];
            armedThisRound = new bool[seatCount];
        }

        public int SeatCount { get { return awaitingCredit.Length; } }

        public void ObserveReturned(int slot)
        {
            if (!IsSeat(slot)) return;
            awaitingCredit[slot] = true;
            armedThisRound[slot] = false;
        }

        public void ObserveInterruption(int slot)
        {
            if (!IsSeat(slot)) return;
            awaitingCredit[slot] = false;
            armedThisRound[slot] = false;
        }

        /// <summary>
        /// Bit n of each mask stands for slot n. A seat is armed only if it awaits credit and is
        /// set in both masks; every other seat is disarmed.
        /// </summary>
        public void ObserveRoundStarted(byte connectedHumanMask, byte participatingMask)
        {
            for (int slot = 0; slot < awaitingCredit.Length; slot++)
            {
                int bit = 1 << slot;
                armedThisRound[slot] = awaitingCredit[slot] && (connectedHumanMask & bit) != 0 &&
                                       (participatingMask & bit) != 0;
            }
        }

        /// <summary>
        /// Returns the mask of seats credited this round and clears their awaiting flag. All armed
        /// flags are cleared, so a seat that dropped before the end must be armed again in a later
        /// round.
        /// </summary>
        public byte ObserveRoundEnded(byte connectedHumanMask)
        {
            byte credited = 0;
            for (int slot = 0; slot < awaitingCredit.Length; slot++)
            {
                int bit = 1 << slot;
                if (armedThisRound[slot] && awaitingCredit[slot] && (connectedHumanMask & bit) != 0)
                {
                    credited |= (byte)bit;
                    awaitingCredit[slot] = false;
                }
                armedThisRound[slot] = false;
            }
            return credited;
        }

        public bool IsAwaitingCredit(int slot) { return IsSeat(slot) && awaitingCredit[slot]; }
        public bool IsArmedThisRound(int slot) { return IsSeat(slot) && armedThisRound[slot]; }
        private bool IsSeat(int slot) { return slot >= 0 && slot < awaitingCredit.Length; }
    }
}
