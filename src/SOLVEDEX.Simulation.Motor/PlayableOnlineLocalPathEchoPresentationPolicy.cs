/*
 * Swaps the local path echo pose into a candidate pose when enabled and active, and counts echo
 * frames versus authority frames.
 */
namespace SOLVEDEX.Simulation.Motor
{
    public static class PlayableOnlineLocalPathEchoPresentationPolicy
    {
        public static bool AllowsEchoPresentation(bool enabled)
            => enabled;

        public static bool TryOverride(
            bool enabled,
            bool echoActive,
            in PlayableOnlineLocalPathEchoPose echoPose,
            ref PlayableOnlineLocalPathEchoPose candidate,
            ref PlayableOnlineLocalPathEchoPresentationCounters counters)
        {
            if (!AllowsEchoPresentation(enabled))
            {
                return false;
            }

            // Enabled but inactive counts as an authority frame and leaves the candidate
            // unchanged; when disabled, neither counter moves.
            if (!echoActive)
            {
                counters.authorityFrames++;
                return false;
            }

            candidate = echoPose;
            counters.echoFrames++;
            return true;
        }
    }
}
