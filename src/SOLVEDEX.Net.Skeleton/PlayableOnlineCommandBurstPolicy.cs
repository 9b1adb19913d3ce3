using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Sender-side only. The default cap is two command emissions per input
    /// chance; an environment value from 1 through 8 overrides it.
    /// </summary>
    public static class PlayableOnlineCommandBurstPolicy
    {
        public const string EnvironmentVariable = "SOLVEDEX_NET_COMMAND_BURST";
        public const int DefaultMaximum = 2;
        public const int MinimumMaximum = 1;
        public const int HistoricalMaximum = 8;

        /// <summary>
        /// Exact contract: absent => default, one ASCII digit from 1 through 8.
        /// Anything else is rejected.
        /// </summary>
        public static bool TryResolve(string rawValue, out int maximum)
        {
            maximum = DefaultMaximum;
            // Only null means absent. An empty string fails the length check and is rejected.
            if (rawValue == null) return true;
            // Exactly one character is accepted, so "08", " 2" and "9" are all rejected. On
            // rejection, maximum is left at the default.
            if (rawValue.Length != 1 || rawValue[0] < '1' || rawValue[0] > '8')
                return false;
            // Converts the ASCII digit to its value.
            maximum = rawValue[0] - '0';
            return true;
        }

        /// <summary>
        /// Number of identical per-send command emissions for an input chance.
        /// With prediction disabled the count is capped at the maximum.
        /// </summary>
        public static int Emissions(int dueEmissions, int maximum, bool predictionEnabled)
        {
            if (dueEmissions < 0) throw new ArgumentOutOfRangeException(nameof(dueEmissions));
            // The maximum is validated even when prediction bypasses the cap.
            if (maximum < MinimumMaximum || maximum > HistoricalMaximum)
                throw new ArgumentOutOfRangeException(nameof(maximum));
            // With prediction disabled, due 5 and maximum 2 gives 2. With it enabled, all 5 are
            // emitted.
            return predictionEnabled ? dueEmissions : Math.Min(dueEmissions,
                maximum);
        }
    }
}
