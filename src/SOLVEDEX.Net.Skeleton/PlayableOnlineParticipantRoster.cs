using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The account behind each seat, frozen at launch for the match result. A seat without an
    /// account is a bot seat; an unattestable roster names no account at all.
    /// </summary>
    public sealed class PlayableOnlineParticipantRoster
    {
        private readonly string[] accounts;

        private PlayableOnlineParticipantRoster(string[] accounts)
        {
            // Keeps the given array; both factories hand it a fresh one.
            this.accounts = accounts;
        }

        public int Count { get { return accounts.Length; } }

        /// <summary>The account frozen for that seat; null for a bot seat.</summary>
        public string AccountId(int seat)
        {
            // No check of its own: a seat outside 0 to Count - 1 throws from the array access.
            return accounts[seat];
        }

        /// <summary>Freezes one account per seat; throws when the seat count is unsupported,
        /// an account sits twice, or a required account is missing.</summary>
        public static PlayableOnlineParticipantRoster Freeze(string[] accounts, int actorCount, bool requireAccounts)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || accounts == null
                || accounts.Length != actorCount)
            {
                throw new ArgumentException("Participant roster does not cover the frozen seats.", "accounts");
            }
            for (int seat = 0; seat < actorCount; seat++)
            {
                // A null seat fails only when accounts are required. A named seat fails when it is
                // empty or repeats at any later seat, so each pair is compared once.
                if (accounts[seat] == null ? requireAccounts
                    : accounts[seat].Length == 0 || Array.IndexOf(accounts, accounts[seat], seat + 1) >= 0)
                {
                    throw new ArgumentException("Participant roster seat " + seat + " is invalid.", "accounts");
                }
            }
            // Cloned, so the caller's array can change without touching the roster.
            return new PlayableOnlineParticipantRoster((string[])accounts.Clone());
        }

        /// <summary>A roster that attests nobody: every seat is left without an account.</summary>
        public static PlayableOnlineParticipantRoster CreateUnattestableTotal(int actorCount)
        {
            // A negative count yields an empty roster; the count is not checked against supported
            // player counts.
            return new PlayableOnlineParticipantRoster(new string[Math.Max(0, actorCount)]);
        }
    }
}
