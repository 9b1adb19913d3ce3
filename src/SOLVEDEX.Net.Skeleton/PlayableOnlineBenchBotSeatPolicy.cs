/*
 * Turns a raw bench-bot seat setting into a seat bitmask and applies it to the bot-control and
 * pending-takeover masks. Resolve arms only in the Development environment and for a supported
 * actor count. It accepts all seats, a decimal number, or a 0x hex number whose bits lie within
 * the occupied seats. TryArm then passes each requested seat, in slot order, through
 * OnlineSessionPolicy.TryObserveUniqueBotControlledSlot, and updates both output masks only if
 * every seat succeeds.
 */
using System.Globalization;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    public enum PlayableOnlineBenchBotSeatResolution
    {
        /// <summary>
        /// Disabled means no setting was given. The two refusals separate a non-development
        /// environment from a bad actor count or mask.
        /// </summary>
        Disabled,
        Armed,
        RefusedHostedProduction,
        RefusedInvalidMask
    }

    public static class PlayableOnlineBenchBotSeatPolicy
    {
        public const string AllSeatsToken = "all";

        /// <summary>Resolve an explicit decimal or 0x-hex seat mask, or case-insensitive all seats.</summary>
        public static PlayableOnlineBenchBotSeatResolution Resolve(
            string raw,
            DeploymentEnvironment environment,
            int actorCount,
            out byte requestedMask)
        {
            requestedMask = 0;
            // A null setting disables the feature before the environment check, so only a present
            // setting can be refused as hosted.
            if (raw == null) return PlayableOnlineBenchBotSeatResolution.Disabled;
            if (environment != DeploymentEnvironment.Development)
            {
                return PlayableOnlineBenchBotSeatResolution.RefusedHostedProduction;
            }
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            }
            string trimmed = raw.Trim();
            // The token all, in any letter case, arms exactly the occupied-seat mask for the actor
            // count.
            if (string.Equals(trimmed, AllSeatsToken, System.StringComparison.OrdinalIgnoreCase))
            {
                requestedMask = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
                return PlayableOnlineBenchBotSeatResolution.Armed;
            }
            // The 0x prefix, in any case, selects hex. NumberStyles.None accepts plain decimal
            // digits only, so signs, surrounding spaces and a bare 0x are refused, as are values
            // above 255.
            bool hex = trimmed.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase);
            string digits = hex ? trimmed.Substring(2) : trimmed;
            uint parsed;
            if (digits.Length == 0 || !uint.TryParse(
                    digits,
                    hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out parsed) || parsed > byte.MaxValue)
            {
                return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            }
            byte occupied = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
            // Any bit outside the occupied seats refuses the whole mask. Example: with an occupied
            // mask of 0x03, input 0x4 gives 0x4 & ~0x3 = 4, which is refused.
            if ((parsed & ~occupied) != 0)
            {
                return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            }
            requestedMask = unchecked((byte)parsed);
            return PlayableOnlineBenchBotSeatResolution.Armed;
        }

        /// <summary>
        /// Arm each requested local seat and accumulate their unique ownership
        /// tokens. Invalid, duplicated or already noncanonical input is
        /// all-or-nothing; unrequested seats retain their current owner action.
        /// </summary>
        public static bool TryArm(
            int actorCount,
            byte requestedMask,
            byte currentBotControlledMask,
            byte currentPendingTakeoverMask,
            out byte updatedBotControlledMask,
            out byte updatedPendingTakeoverMask)
        {
            // Outputs start as the inputs, so a false return hands back the masks unchanged.
            updatedBotControlledMask = currentBotControlledMask;
            updatedPendingTakeoverMask = currentPendingTakeoverMask;
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return false;
            byte occupied = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
            if ((requestedMask & ~occupied) != 0
                || (currentBotControlledMask & ~occupied) != 0
                || (currentPendingTakeoverMask & ~occupied) != 0)
            {
                return false;
            }
            byte botMask = currentBotControlledMask;
            for (int slot = 0; slot < actorCount; slot += 1)
            {
                // Seats not in the request are skipped. botMask carries each accepted seat into
                // the next check, and a failure partway discards all earlier ones.
                byte bit = (byte)(1 << slot);
                if ((requestedMask & bit) == 0) continue;
                byte nextMask;
                if (!OnlineSessionPolicy.TryObserveUniqueBotControlledSlot(actorCount,
                        slot, botMask, out nextMask)) return false;
                botMask = nextMask;
            }
            updatedBotControlledMask = botMask;
            // Existing pending-takeover bits are kept and every requested bit is added.
            updatedPendingTakeoverMask = (byte)(currentPendingTakeoverMask | requestedMask);
            return true;
        }
    }
}
