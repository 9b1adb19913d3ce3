using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Router policy for time-stop effects in playable-online matches.
    /// </summary>
    public static class OnlineTimeEffectsPolicy
    {
        /// <summary>Online time effects are off by default.</summary>
        public const bool DefaultOnlineTimeEffectsEnabled = false;

        /// <summary>Always true offline; online only when the option is on and a server-sourced freeze is available.</summary>
        public static bool ShouldMirrorEventTimeEffect(
            bool playableOnlineClient, bool optionEnabled, bool serverSourcedFreezeAvailable)
        {
            // Offline clients always mirror, whatever the option or freeze source.
            if (!playableOnlineClient) return true;
            if (!optionEnabled) return false;
            return serverSourcedFreezeAvailable;
        }

        /// <summary>True when at most one fighter is still standing after the death.</summary>
        public static bool IsFinalDuelKill(int standingAfterDeath)
        {
            // Zero standing also counts as final. A negative count is never final.
            return standingAfterDeath >= 0 && standingAfterDeath <= 1;
        }

        /// <summary>
        /// A final duel kill always plays the time effect; any other death follows the event rule.
        /// </summary>
        public static bool ShouldMirrorDeathTimeEffect(
            bool playableOnlineClient, bool optionEnabled, bool serverSourcedFreezeAvailable, int standingAfterDeath)
        {
            // A final duel kill plays the effect even online with the option off or no
            // server-sourced freeze.
            if (IsFinalDuelKill(standingAfterDeath)) return true;
            return ShouldMirrorEventTimeEffect(playableOnlineClient, optionEnabled, serverSourcedFreezeAvailable);
        }

    }
}
