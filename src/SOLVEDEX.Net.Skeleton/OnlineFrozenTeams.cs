using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Client v29 cote scene: miroir passif du gel des equipes.
    /// </summary>
    public static class OnlineFrozenTeams
    {
        /// <summary>
        /// Fixed at six seats. Valid slots are 0..5 for every reader.
        /// </summary>
        private static readonly int[] teamAssignments = new int[6];
        private static bool published;
        private static int teamCount;

        /// <summary>
        /// true si un snapshot gele a ete publie.
        /// </summary>
        public static bool IsPublished => published;

        /// <summary>
        /// Reads 0 while unpublished, so a stale count is never exposed between Clear and the next
        /// Publish.
        /// </summary>
        public static int TeamCount => published ? teamCount : 0;

        public static int GetTeamAssignment(int slot)
        {
            // The range check runs even when unpublished, so a bad slot always throws instead of
            // reading 0.
            if (slot < 0 || slot >= teamAssignments.Length)
                throw new ArgumentOutOfRangeException(nameof(slot));
            return published ? teamAssignments[slot] : 0;
        }

        /// <summary>
        /// Publie le gel des equipes du snapshot; null efface la publication.
        /// </summary>
        public static void Publish(PlayableOnlineCustomGameSnapshot frozenConfig)
        {
            // A null snapshot clears the publication instead of keeping the previous one.
            if (frozenConfig is null)
            {
                Clear();
                return;
            }

            published = true;
            teamCount = frozenConfig.TeamCount;
            // All six slots are overwritten, so nothing from an earlier snapshot survives.
            for (int slot = 0; slot < teamAssignments.Length; slot++)
                teamAssignments[slot] = frozenConfig.GetTeamAssignment(slot);
        }

        /// <summary>
        /// Efface la publication.
        /// </summary>
        public static void Clear()
        {
            published = false;
            teamCount = 0;
            Array.Clear(teamAssignments, 0, teamAssignments.Length);
        }
    }
}
