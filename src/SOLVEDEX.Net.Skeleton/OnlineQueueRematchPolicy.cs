/*
 * Rematch-queue rules: a random persona departure delay, whether a queue rematch can be armed from
 * seat bitmasks, and when a departure closes the lobby.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineQueueRematchPolicy
    {
        public const double PersonaDepartureEarliestSeconds = 3d;
        public const double PersonaDepartureLatestSeconds = 12d;

        /// <summary>
        /// Maps a draw in 0..1 linearly onto 3–12 seconds, clamping out-of-range draws and treating
        /// NaN as 0; a draw of 0.5 gives 7.5 s.
        /// </summary>
        public static double PersonaDepartureDelaySeconds(float unitDraw)
        {
            double draw = float.IsNaN(unitDraw) ? 0d : System.Math.Min(1d, System.Math.Max(0d, unitDraw));
            return PersonaDepartureEarliestSeconds
                + (PersonaDepartureLatestSeconds - PersonaDepartureEarliestSeconds) * draw;
        }

        public static bool CanArmQueueRematch(
            int actorCount,
            byte connectedHumanMask,
            byte readyMask,
            byte personaSeatMask,
            byte botControlledMask,
            byte noShowMask)
        {
            // Arming requires no persona, bot-controlled or no-show bit anywhere in those bytes,
            // and every occupied seat both connected as a human and ready; connected and ready
            // bits beyond the occupied mask are ignored.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return false;
            byte fullMask = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
            return personaSeatMask == 0
                && botControlledMask == 0
                && noShowMask == 0
                && (connectedHumanMask & fullMask) == fullMask
                && (readyMask & fullMask) == fullMask;
        }

        public static bool ShouldCloseOnDeparture(bool queueRule, bool inRematchLobby)
        {
            return queueRule && inRematchLobby;
        }
    }
}
