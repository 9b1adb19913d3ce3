/*
 * Keeps, for each seat, the last published acknowledged-input tick and motor-applied tick.
 * TryPublish picks the next pair from the seat's sink for a human seat, or from the persona clock
 * (or a one-tick step) for a bot seat. Commit stores a pair only if the applied tick is not after
 * the acked tick. Seats switch to bot control with ObserveBotControlled and back with
 * ObserveHumanRestored, which also drops the seat's clock. ObserveServerTick should run before a
 * bot publication so that the clock sees the current server tick. Tick 0 means nothing has been
 * published yet.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Registre des accuses d'entree publies par siege : un siege humain publie ce que son
    /// puits rapporte sans jamais reculer ; un siege tenu par un bot avance par son horloge
    /// de persona, ou d'un tick a defaut.
    /// </summary>
    public sealed class OnlineSeatAckPublicationLedger
    {
        /// <summary>
        /// Last committed acked tick per seat. Zero means nothing published yet, so the regression
        /// check, bot anchors and AdvanceBotActionAnchor all skip a zero entry.
        /// </summary>
        private readonly uint[] publishedAckedInputTicks;
        private readonly uint[] publishedMotorAppliedInputTicks;
        private readonly bool[] botControlledSeats;
        /// <summary>
        /// One-shot flags: once a seat has logged an ack regression, later regressions on it are
        /// corrected without logging, and nothing here resets the flag.
        /// </summary>
        private readonly bool[] ackRegressionWarnedSeats;
        private readonly PersonaInputClock[] personaInputClocks;
        /// <summary>
        /// Server tick handed to persona clocks; it stays 0 until ObserveServerTick is first
        /// called.
        /// </summary>
        private uint observedServerTick;

        public OnlineSeatAckPublicationLedger(int seatCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(seatCount))
                throw new ArgumentOutOfRangeException(nameof(seatCount));
            publishedAckedInputTicks = new uint[seatCount];
            publishedMotorAppliedInputTicks = new uint[seatCount];
            botControlledSeats = new bool[seatCount];
            ackRegressionWarnedSeats = new bool[seatCount];
            personaInputClocks = new PersonaInputClock[seatCount];
        }

        public int SeatCount { get { return publishedAckedInputTicks.Length; } }

        public void ObserveServerTick(uint serverTick)
        {
            observedServerTick = serverTick;
        }

        public void UsePersonaInputClock(int seat, PersonaInputClock clock)
        {
            RequireSeat(seat);
            personaInputClocks[seat] = clock;
        }

        public bool HasPersonaInputClock(int seat)
        {
            RequireSeat(seat);
            return personaInputClocks[seat] != null;
        }

        public uint PublishedAckedInputTick(int seat)
        {
            RequireSeat(seat);
            return publishedAckedInputTicks[seat];
        }

        public uint PublishedMotorAppliedInputTick(int seat)
        {
            RequireSeat(seat);
            return publishedMotorAppliedInputTicks[seat];
        }

        /// <summary>
        /// The bot check comes before the sink check, so a bot seat ignores the sink values even
        /// when a sink is present.
        /// </summary>
        public bool TryPublish(int seat, bool sinkPresent, uint sinkAckedInputTick, uint sinkMotorAppliedInputTick,
            out uint ackedInputTick, out uint motorAppliedInputTick)
        {
            RequireSeat(seat);
            uint lastAcked = publishedAckedInputTicks[seat];
            uint lastApplied = publishedMotorAppliedInputTicks[seat];
            if (botControlledSeats[seat])
            {
                PersonaInputClock clock = personaInputClocks[seat];
                // With no clock the ack steps by one per call. If the previous ack is 0xFFFFFFFF,
                // the sum wraps to 0.
                ackedInputTick = clock != null ? clock.NextAck(lastAcked, observedServerTick) : lastAcked + 1u;
                // Zero is reserved for "never published", so a wrapped or zero clock result is
                // published as 1.
                if (ackedInputTick == 0u) ackedInputTick = 1u;
                // A bot seat never moves its motor-applied tick, so the applied-not-after-acked
                // check in Commit still holds.
                motorAppliedInputTick = lastApplied;
            }
            else if (sinkPresent)
            {
                ackedInputTick = sinkAckedInputTick;
                motorAppliedInputTick = sinkMotorAppliedInputTick;
                // Un accuse ne recule jamais : on republie le dernier couple valide.
                if (lastAcked != 0u && IsTickAfter(lastAcked, ackedInputTick))
                {
                    // Example: published ack 50 and sink ack 48 give a republication of 50 with
                    // the previous applied tick, and one warning for the seat.
                    WarnAckRegressionOnce(seat, lastAcked, ackedInputTick);
                    ackedInputTick = lastAcked;
                    motorAppliedInputTick = lastApplied;
                }
            }
            else
            {
                // With no sink, the last pair is republished unchanged.
                ackedInputTick = lastAcked;
                motorAppliedInputTick = lastApplied;
            }
            // The out values keep the chosen pair even when Commit refuses it, but the stored pair
            // then stays as it was.
            return Commit(seat, ackedInputTick, motorAppliedInputTick);
        }

        public bool TryPublishConnectedBot(int seat, uint latestIgnoredCommandTick,
            out uint ackedInputTick, out uint motorAppliedInputTick)
        {
            RequireSeat(seat);
            ackedInputTick = publishedAckedInputTicks[seat];
            motorAppliedInputTick = publishedMotorAppliedInputTicks[seat];
            // For a human seat the outs carry the current published pair and nothing is committed.
            if (!botControlledSeats[seat]) return false;
            // Example: published ack 100 with ignored command 105 publishes 105. With ignored
            // command 90, or 0, the ack stays at 100.
            bool advances = latestIgnoredCommandTick != 0u
                && (ackedInputTick == 0u || IsTickAfter(latestIgnoredCommandTick, ackedInputTick));
            if (advances) ackedInputTick = latestIgnoredCommandTick;
            return Commit(seat, ackedInputTick, motorAppliedInputTick);
        }

        public void ObserveBotControlled(int seat)
        {
            RequireSeat(seat);
            botControlledSeats[seat] = true;
        }

        public bool IsBotControlled(int seat)
        {
            RequireSeat(seat);
            return botControlledSeats[seat];
        }

        public void ObserveHumanRestored(int seat)
        {
            RequireSeat(seat);
            botControlledSeats[seat] = false;
            // Dropping the clock means a later bot takeover falls back to one-tick steps until
            // UsePersonaInputClock is called again.
            personaInputClocks[seat] = null;
        }

        public void AdvanceBotActionAnchor(int seat, uint serverTick)
        {
            RequireSeat(seat);
            PersonaInputClock clock = personaInputClocks[seat];
            uint current = publishedAckedInputTicks[seat];
            if (!botControlledSeats[seat] || clock == null || current == 0u) return;
            uint advanced = clock.OnAction(current, serverTick);
            // Only a forward move is stored. It is written directly, and the applied tick is left
            // as is.
            if (IsTickAfter(advanced, current)) publishedAckedInputTicks[seat] = advanced;
        }

        public bool TryResolveBotEventAnchor(int seat, out uint anchor)
        {
            RequireSeat(seat);
            anchor = publishedAckedInputTicks[seat];
            // The out anchor is always the published ack, even when the method returns false.
            return botControlledSeats[seat] && anchor != 0u;
        }

        public bool HasObservedAckRegression(int seat)
        {
            RequireSeat(seat);
            return ackRegressionWarnedSeats[seat];
        }

        private bool Commit(int seat, uint ackedInputTick, uint motorAppliedInputTick)
        {
            // Le moteur ne peut avoir applique une entree pas encore accusee.
            if (IsTickAfter(motorAppliedInputTick, ackedInputTick)) return false;
            // Example: acked 10 with applied 12 returns false and stores nothing, while acked 12
            // with applied 10 is stored.
            publishedAckedInputTicks[seat] = ackedInputTick;
            publishedMotorAppliedInputTicks[seat] = motorAppliedInputTick;
            return true;
        }

        private void WarnAckRegressionOnce(int seat, uint published, uint fromSink)
        {
            if (ackRegressionWarnedSeats[seat]) return;
            ackRegressionWarnedSeats[seat] = true;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SEAT_ACK_REGRESSION seat=" + seat
                + " publie=" + published
                + " sink=" + fromSink
                + " predicat=ack-monotone action=republication-du-dernier-couple-valide");
        }

        private void RequireSeat(int seat)
        {
            if (seat < 0 || seat >= publishedAckedInputTicks.Length)
                throw new ArgumentOutOfRangeException(nameof(seat));
        }

        private static bool IsTickAfter(uint left, uint right)
        {
            // Wrap-aware comparison on the signed difference. For example, 1 is after 0xFFFFFFFF
            // because 1 - 0xFFFFFFFF wraps to 2, and equal ticks are never after each other.
            return (int)(left - right) > 0;
        }
    }
}
