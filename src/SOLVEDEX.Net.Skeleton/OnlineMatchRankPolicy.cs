using System;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineMatchRankPolicy
    {
        // Classic competition ranking from the persona engine's authoritative
        // net scores: the highest scores share rank 1, and the next distinct
        // score receives its 1-based ordinal. Equal inputs retain canonical slot
        // order, so ranks remain deterministic client-local presentation data.
        public static int[] RanksFromNetScores(int[] netScores)
        {
            if (netScores == null || !OnlineSessionPolicy.IsSupportedPlayerCount(netScores.Length))
                throw new ArgumentException("Net score vector must have a supported length.");
            int[] order = new int[netScores.Length];
            for (int slot = 0; slot < order.Length; slot++)
                order[slot] = slot;
            // Insertion sort by descending score; the strict < leaves equal scores in slot order.
            for (int index = 1; index < order.Length; index++)
            {
                int slot = order[index];
                int prior = index - 1;
                while (prior >= 0 && netScores[order[prior]] < netScores[slot])
                {
                    order[prior + 1] = order[prior];
                    prior--;
                }
                order[prior + 1] = slot;
            }
            int[] ranks = new int[netScores.Length];
            int rank = 1;
            int priorScore = 0;
            int priorRank = 0;
            for (int index = 0; index < order.Length; index++)
            {
                int slot = order[index];
                // A tie reuses the previous rank, but rank still advances, so scores {5,9,9,2}
                // give ranks {3,1,1,4}.
                ranks[slot] = index > 0 && netScores[slot] == priorScore ? priorRank : rank;
                priorScore = netScores[slot];
                priorRank = ranks[slot];
                rank++;
            }
            return ranks;
        }
    }
}
