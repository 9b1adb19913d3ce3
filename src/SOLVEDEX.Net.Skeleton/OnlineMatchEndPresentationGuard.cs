/*
 * Ensures the authoritative winner holds rank 1 in a presentation rank array: it writes rank 1
 * only when no slot has it, and otherwise just checks agreement.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineMatchEndPresentationGuard
    {
        public static bool TryEnsureAuthoritativeWinnerHasFirstRank(int[] presentationRanks,
            int authoritativeWinnerSlot)
        {
            if (presentationRanks == null || !OnlineSessionPolicy.IsSupportedPlayerCount(presentationRanks.Length) ||
                authoritativeWinnerSlot < 0 || authoritativeWinnerSlot >= presentationRanks.Length)
                return false;
            int firstRankCount = 0;
            for (int slot = 0; slot < presentationRanks.Length; slot++)
                if (presentationRanks[slot] == 1)
                    firstRankCount++;
            // An existing rank 1 is never overwritten; e.g. ranks {1,1,3} with winner 0 return
            // false because rank 1 is shared.
            if (firstRankCount > 0)
                return firstRankCount == 1 && presentationRanks[authoritativeWinnerSlot] == 1;
            presentationRanks[authoritativeWinnerSlot] = 1;
            return true;
        }
    }
}
