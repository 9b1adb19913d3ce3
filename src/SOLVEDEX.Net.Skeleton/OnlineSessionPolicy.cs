using System;

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineRematchBarrierDecision
    {
        Send,
        NoRecipient,
        HoldNotAllReady,
        HoldEpochChanged,
        HoldConnectedGrewSinceArming,
        HoldInvalidMask
    }

    public enum OnlineDepartureDisposition
    {
        Empty,
        BotTakeoverContinue,
        BotTakeoverFinish,
        TerminalTwoPlayerSession
    }

    public enum OnlineRoundEntryVerdict
    {
        Awaiting,
        Entered,
        EndedBeforeObservation
    }

    public static class OnlineSessionPolicy
    {
        public const int MinimumPlayers = 2;
        public const int MaximumPlayers = 6;
        /// <summary>
        /// Every slot bit from 0 to 5 is set here (63). Any mask with a higher bit fails the range
        /// checks below.
        /// </summary>
        public const byte MaximumOccupiedMask = (1 << MaximumPlayers) - 1;
        // Bounded, client-local authority-observation response to a close frame
        // that arrives before the survivor's own crown observation. This is not a
        // race waiter or transition gate; it simply gives the already ordered
        // close/crown observations one bounded opportunity to share a presentation
        // frame, then releases through existing idempotent paths.
        public const double PeerLeftCrownHoldSeconds = 6.0;
        public const byte NoPendingBotSeatInit = 0;

        public static bool IsSupportedPlayerCount(int playerCount)
        {
            return playerCount >= MinimumPlayers && playerCount <= MaximumPlayers;
        }

        public static byte OccupiedMaskForCount(int playerCount)
        {
            // Unsupported counts throw instead of returning an empty mask.
            if (!IsSupportedPlayerCount(playerCount))
                throw new ArgumentOutOfRangeException("playerCount");
            // The mask is dense from slot 0, so 3 players give 0b111 (7).
            return (byte)((1 << playerCount) - 1);
        }

        public static int CountOccupiedSlots(byte occupiedMask)
        {
            // A bit above slot 5 throws instead of being ignored in the count.
            if ((occupiedMask & ~MaximumOccupiedMask) != 0)
                throw new ArgumentOutOfRangeException("occupiedMask");
            int count = 0;
            for (int slot = 0; slot < MaximumPlayers; slot++)
                if ((occupiedMask & (1 << slot)) != 0)
                    count++;
            return count;
        }

        public static bool IsDenseOccupiedMask(byte occupiedMask)
        {
            int count = CountOccupiedSlots(occupiedMask);
            // Dense means slots 0..count-1 are set with no gaps. 0b1011 counts 3 but is not 0b111,
            // so it is rejected. An empty mask counts 0, which is unsupported, so the result is
            // false.
            return IsSupportedPlayerCount(count) && occupiedMask == OccupiedMaskForCount(count);
        }

        public static bool HaveAllConnectedSlotsReached(byte connectedMask, byte reachedMask)
        {
            if ((connectedMask & ~MaximumOccupiedMask) != 0 || (reachedMask & ~MaximumOccupiedMask) != 0)
                throw new ArgumentOutOfRangeException("connectedMask");
            // An empty connected set is never "all reached". The masks must be equal, so a ready
            // bit on a slot that is not connected also fails.
            return connectedMask != 0 && reachedMask == connectedMask;
        }

        public static OnlineRematchBarrierDecision ResolveRematchStartBarrier(byte connectedMask, byte readyMask,
            byte armedConnectedMask, uint pendingEpoch, uint currentEpoch)
        {
            // Bad masks return a hold instead of throwing. Checking them first also keeps
            // HaveAllConnectedSlotsReached from throwing further down.
            if ((connectedMask & ~MaximumOccupiedMask) != 0 || (readyMask & ~MaximumOccupiedMask) != 0
                || (armedConnectedMask & ~MaximumOccupiedMask) != 0)
                return OnlineRematchBarrierDecision.HoldInvalidMask;
            if (connectedMask == 0)
                return OnlineRematchBarrierDecision.NoRecipient;
            if (pendingEpoch != currentEpoch)
                return OnlineRematchBarrierDecision.HoldEpochChanged;
            // A slot connected now but absent from the armed set joined after arming, so the
            // barrier holds. Slots that left since arming do not block.
            if ((connectedMask & ~armedConnectedMask) != 0)
                return OnlineRematchBarrierDecision.HoldConnectedGrewSinceArming;
            if (!HaveAllConnectedSlotsReached(connectedMask, readyMask))
                return OnlineRematchBarrierDecision.HoldNotAllReady;
            return OnlineRematchBarrierDecision.Send;
        }

        public static bool IsCausalActorMaskWithinRoster(int actorCount, byte causalActorMask)
        {
            return IsSupportedPlayerCount(actorCount) &&
                   (causalActorMask & ~OccupiedMaskForCount(actorCount)) == 0;
        }

        public static bool IsPlausibleRematchReadyMask(int actorCount, byte reachedMask)
        {
            return IsSupportedPlayerCount(actorCount) && reachedMask != 0 &&
                   (reachedMask & ~OccupiedMaskForCount(actorCount)) == 0;
        }

        public static bool IsSlotIndexInvariant(int pairIndex, int slot, int actorCount)
        {
            // Slots stay identity-mapped: pair index 2 must sit in slot 2.
            return IsSupportedPlayerCount(actorCount) && pairIndex >= 0 && pairIndex < actorCount && slot == pairIndex;
        }

        public static bool HaveSeenEveryActor(bool[] seen, int actorCount)
        {
            // A missing or short array returns false instead of throwing. Entries past actorCount
            // are ignored.
            if (seen == null || !IsSupportedPlayerCount(actorCount) || seen.Length < actorCount)
                return false;
            for (int actor = 0; actor < actorCount; actor++)
                if (!seen[actor]) return false;
            return true;
        }

        // The existing client wire carries one remote actor model and must
        // reject any SequenceChanged cause other than RemoteA. The server's N>2
        // bootstrap sends another human a singular Initialize before any human
        // resources exist, sidestepping both gaps without a coordinated handshake.
        public static bool SupportsSingularRemoteActorModel(int actorCount)
        {
            // Unsupported counts throw instead of returning false.
            if (!IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException("actorCount");
            return actorCount == 2;
        }

        public static OnlineDepartureDisposition ResolveDeparture(int actorCount,
            int connectedHumansAfterDeparture)
        {
            // A departure must leave fewer connected humans than actors, so the count range is
            // 0..actorCount-1.
            if (!IsSupportedPlayerCount(actorCount) || connectedHumansAfterDeparture < 0 ||
                connectedHumansAfterDeparture >= actorCount)
                throw new ArgumentOutOfRangeException("connectedHumansAfterDeparture");
            // Zero is checked before the two-player rule, so an emptied two-player session reports
            // Empty, not Terminal.
            if (connectedHumansAfterDeparture == 0)
                return OnlineDepartureDisposition.Empty;
            if (actorCount == 2)
                return OnlineDepartureDisposition.TerminalTwoPlayerSession;
            // With 3 or more actors, one remaining human gives Finish and two or more give
            // Continue.
            return connectedHumansAfterDeparture == 1
                ? OnlineDepartureDisposition.BotTakeoverFinish
                : OnlineDepartureDisposition.BotTakeoverContinue;
        }

        public static bool ShouldHoldPeerLeftForSurvivorCrown(bool peerLeftPending, bool survivorCrownPending,
            bool authoritativeSimulationState, double nowSeconds, double holdDeadlineSeconds)
        {
            // A NaN deadline never holds. A NaN now also fails the comparison, so that releases
            // too.
            return peerLeftPending && survivorCrownPending && authoritativeSimulationState &&
                   !double.IsNaN(holdDeadlineSeconds) && nowSeconds < holdDeadlineSeconds;
        }

        public static OnlineRoundEntryVerdict ResolveRoundEntry(bool isServer, bool playing,
            bool introObserved, bool roundOver)
        {
            // Playing wins on either side. EndedBeforeObservation is only ever reported by the
            // server.
            if (playing) return OnlineRoundEntryVerdict.Entered;
            return isServer && introObserved && roundOver
                ? OnlineRoundEntryVerdict.EndedBeforeObservation : OnlineRoundEntryVerdict.Awaiting;
        }

        // The mask is a latch owned by one live round: it never clears while the
        // round lives, so the round-end mask observation sees every seat taken
        // over during it. BotSeatInit travels on the same per-session reliable
        // ordered channel as CausalMoves, which is what makes the pair exact: a
        // seat is bot from the snapshot BEFORE its init onward, matching the
        // authority's own ResyncTable/ApplyCachedCausalAppearances ordering. Slot, bot-ness
        // and board are already server-validated trusted identity at the call
        // sites; this class checks only the structural roster predicates.
        public static bool TryObserveUniqueBotControlledSlot(int actorCount, int slot, byte currentMask,
            out byte updatedMask)
        {
            // Preset so that every false return leaves the caller's mask unchanged.
            updatedMask = currentMask;
            if (!IsSupportedPlayerCount(actorCount) || slot < 0 || slot >= actorCount ||
                (currentMask & ~OccupiedMaskForCount(actorCount)) != 0)
                return false;
            byte bit = (byte)(1 << slot);
            // A slot already in the latch returns false, so each takeover is observed once per
            // round.
            if ((currentMask & bit) != 0)
                return false;
            updatedMask = (byte)(currentMask | bit);
            return true;
        }

        public static bool TryObserveSeatRestoredSlot(int actorCount, int slot, byte currentMask,
            out byte updatedMask)
        {
            updatedMask = currentMask;
            if (!IsSupportedPlayerCount(actorCount) || slot < 0 || slot >= actorCount ||
                (currentMask & ~OccupiedMaskForCount(actorCount)) != 0)
                return false;
            byte bit = (byte)(1 << slot);
            // Restoring a slot that is not marked returns false and leaves the mask as is.
            if ((currentMask & bit) == 0)
                return false;
            updatedMask = (byte)(currentMask & ~bit);
            return true;
        }

        public static byte ArmBotSeatInit(int actorCount, int slot, byte pendingMask)
        {
            if (!IsSupportedPlayerCount(actorCount) || slot < 0 || slot >= actorCount)
                throw new ArgumentOutOfRangeException("slot");
            // Arming a slot that is already pending leaves the mask unchanged. Bits already in
            // pendingMask are kept as given.
            return (byte)(pendingMask | (1 << slot));
        }

        public static bool IsBotSeatInitPending(byte pendingMask, int slot)
        {
            // An out-of-range slot reads as not pending instead of throwing.
            if (slot < 0 || slot >= MaximumPlayers) return false;
            return (pendingMask & (1 << slot)) != 0;
        }

        public static byte CompleteBotSeatInit(byte pendingMask, int slot)
        {
            // An out-of-range slot leaves the mask unchanged.
            if (slot < 0 || slot >= MaximumPlayers) return pendingMask;
            return (byte)(pendingMask & ~(1 << slot));
        }

        // Returns -1 unless exactly one actor's variant-defined total increased.
        // Ties, decreases, multi-actor movement, or malformed vectors have no
        // trusted attribution and must never guess a player.
        public static int ResolveSingleScoreIncrease(int[] current, int[] previous)
        {
            if (current == null || previous == null || current.Length != previous.Length ||
                !IsSupportedPlayerCount(current.Length))
                throw new ArgumentException("Score vectors must have the same supported length.");
            int winner = -1;
            for (int actor = 0; actor < current.Length; actor++)
            {
                if (current[actor] <= previous[actor]) continue;
                // A second increase returns -1 at once. From previous {3,5,2}, current {4,5,2}
                // gives 0, {4,6,2} gives -1, and an unchanged {3,5,2} gives -1.
                if (winner >= 0) return -1;
                winner = actor;
            }
            return winner;
        }
    }
}
