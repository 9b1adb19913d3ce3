namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Pure authority policy for playable-online bot/human actor seats.
    /// </summary>
    public static class PlayableOnlineBotHomingPolicy
    {
        /// <summary>
        /// Arms bot homing only for a bot-controlled seat on the authoritative
        /// playable-online server, and never when match homing is already enabled.
        /// </summary>
        public static bool ShouldArmBotHoming(
            bool playableOnline,
            bool isAuthoritativeServer,
            bool matchHomingEnabled,
            int ownerSlot,
            int actorCount,
            byte botControlledMask)
        {
            // Already-enabled match homing always wins, before any other check.
            if (matchHomingEnabled) return false;
            if (!playableOnline || !isAuthoritativeServer) return false;
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return false;
            // The slot is bounded before the shift, so the shift index is never negative.
            if (ownerSlot < 0 || ownerSlot >= actorCount) return false;
            return (botControlledMask & (byte)(1 << ownerSlot)) != 0;
        }
    }
}
