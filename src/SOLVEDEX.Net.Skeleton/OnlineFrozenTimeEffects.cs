/*
 * Mirrors whether the frozen snapshot requested time effects. Requested reads false until a
 * snapshot is published, Publish(null) falls back to Clear, and Clear resets both flags.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Client v29 cote scene: miroir passif des effets temporels.
    /// </summary>
    public static class OnlineFrozenTimeEffects
    {
        private static bool published;
        private static bool requested;

        public static bool IsPublished => published;

        /// <summary>
        /// Gating on published makes a stale requested flag read false after Clear.
        /// </summary>
        public static bool Requested => published && requested;

        public static void Publish(PlayableOnlineCustomGameSnapshot frozenConfig)
        {
            if (frozenConfig is null)
            {
                Clear();
                return;
            }

            published = true;
            requested = frozenConfig.TimeEffectsRequested;
        }

        public static void Clear()
        {
            published = false;
            requested = false;
        }
    }
}
