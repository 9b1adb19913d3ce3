using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Pure codec for the v21 compatible score cell. Net is signed from -99 to 99;
    /// suicides and team kills are independent counters from 0 to 99 in the high bits.
    /// A legacy all-zero-penalty negative value is therefore unchanged byte-for-byte.
    /// </summary>
    public static class OnlineScorePenaltyWireV21
    {
        public const int MinimumNetScore = -99;
        public const int MaximumNetScore = 99;
        public const int MaximumPenalty = 99;

        private const int SuicidesShift = 16;
        private const int TeamKillsShift = 24;
        private const int PenaltyMask = 0xFF;
        private const int NetMask = 0xFFFF;
        private const int UpperWordMask = unchecked((int)0xFFFF0000);

        public static bool IsValidPenalty(int value)
        {
            return value >= 0 && value <= MaximumPenalty;
        }

        /// <summary>Ramene un comptage interne non borne dans 0..99.</summary>
        public static int ClampPenalty(int value)
        {
            return value <= 0 ? 0 : (value <= MaximumPenalty ? value : MaximumPenalty);
        }

        public static int Pack(int netScore, int suicides, int teamKills)
        {
            if (netScore < MinimumNetScore || netScore > MaximumNetScore
                || !IsValidPenalty(suicides) || !IsValidPenalty(teamKills))
                throw new ArgumentOutOfRangeException(
                    nameof(netScore),
                    FormatInvalidTriple(netScore, suicides, teamKills));
            // Legacy byte-for-byte: a negative net without penalties is written as is.
            if (netScore < 0 && suicides == 0 && teamKills == 0)
                return netScore;
            // Keeps the low 16 two's-complement bits of net and puts each penalty in its own byte.
            // For example, net -3, suicides 2, team kills 1 give 0x0102FFFD.
            return (netScore & NetMask) | (suicides << SuicidesShift) | (teamKills << TeamKillsShift);
        }

        public static int UnpackNetScore(int packed)
        {
            // The short cast sign-extends the low word, so 0xFFFD reads back as -3.
            return (short)(packed & NetMask);
        }

        public static int UnpackSuicides(int packed)
        {
            // Without this, a legacy negative would read as 255 suicides.
            if (IsLegacySignExtendedNegative(packed))
                return 0;
            return (packed >> SuicidesShift) & PenaltyMask;
        }

        public static int UnpackTeamKills(int packed)
        {
            if (IsLegacySignExtendedNegative(packed))
                return 0;
            return (packed >> TeamKillsShift) & PenaltyMask;
        }

        public static bool HasValidPenalties(int packed)
        {
            // Catches bytes above 99 coming from arbitrary wire input.
            return IsValidPenalty(UnpackSuicides(packed)) && IsValidPenalty(UnpackTeamKills(packed));
        }

        private static string FormatInvalidTriple(int netScore, int suicides, int teamKills)
        {
            return "score packe invalide : net=" + netScore +
                " suicides=" + suicides + " teamKills=" + teamKills +
                " (bornes net=[" + MinimumNetScore + "," + MaximumNetScore +
                "] penalites=[0," + MaximumPenalty + "])";
        }

        /// <summary>
        /// Detects the all-ones high word of a legacy sign-extended negative net score.
        /// </summary>
        private static bool IsLegacySignExtendedNegative(int packed)
        {
            // Penalties stop at 99 (0x63), so a valid packed cell never has an 0xFF top byte. An
            // all-ones upper word with a negative net can only be the legacy form.
            return (packed & UpperWordMask) == UpperWordMask
                && (short)(packed & NetMask) < 0;
        }
    }
}
