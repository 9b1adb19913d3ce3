/*
 * Reads presence timing overrides through an injected environment lookup, checks them against
 * fixed bounds and otherwise falls back to a production default. Resolve is the general reader:
 * through present and accepted it reports whether a value was supplied and whether it was used.
 * ResolveAllLeftTimeoutSeconds applies it to the all-left timeout and logs a warning when a
 * supplied value is refused.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlinePresenceLevers
    {
        public const string PauseGraceEnvironment = "SOLVEDEX_NET_PAUSE_GRACE_S";
        public const string VictoryOfferEnvironment = "SOLVEDEX_NET_VICTORY_OFFER_S";
        public const string AllLeftTimeoutEnvironment = "SOLVEDEX_NET_ALL_LEFT_TIMEOUT_S";
        public const double MinimumPauseGraceSeconds = 1.0;
        public const double MaximumPauseGraceSeconds = 30.0;
        public const double MinimumVictoryOfferSeconds = 5.0;
        public const double MaximumVictoryOfferSeconds = 15.0 * 60.0;
        public const double MinimumAllLeftTimeoutSeconds = 10.0;
        public const double MaximumAllLeftTimeoutSeconds = 15.0 * 60.0;

        public static double Resolve(Func<string, string> readEnvironment, string name, double production,
            double minimum, double maximum, out bool present, out bool accepted)
        {
            present = false;
            accepted = true;
            string raw;
            // A null reader, or one that throws, counts as an unset variable, so the production
            // value is returned with present still false.
            try { raw = readEnvironment == null ? null : readEnvironment(name); }
            catch (Exception) { raw = null; }
            if (string.IsNullOrEmpty(raw))
                return production;
            present = true;
            double value;
            // Parsing uses the invariant culture, so "12.5" reads the same on every machine. Text
            // that doesn't parse, NaN, infinities and out-of-range values are refused; e.g. 5 is
            // below the 10–900 s all-left range.
            if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
            {
                accepted = false;
                return production;
            }
            return value;
        }

        public static double ResolveAllLeftTimeoutSeconds(Func<string, string> readEnvironment)
        {
            bool present;
            bool accepted;
            double seconds = Resolve(readEnvironment, AllLeftTimeoutEnvironment, DedicatedServerEmptyShutdownPolicy.AllLeftTimeoutSeconds,
                MinimumAllLeftTimeoutSeconds, MaximumAllLeftTimeoutSeconds, out present, out accepted);
            if (present && !accepted)
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PRESENCE_LEVER_REJECTED name=" + AllLeftTimeoutEnvironment +
                    " fallbackSeconds=" + seconds.ToString("F1", CultureInfo.InvariantCulture));
            return seconds;
        }
    }
}
