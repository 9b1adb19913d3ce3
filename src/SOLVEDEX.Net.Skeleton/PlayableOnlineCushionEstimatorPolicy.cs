/*
 * Maps the SOLVEDEX_NET_CUSHION setting to one of two cushion estimators and supplies each one's
 * snapshot-interval floor, fixed margin and log token. Only exact, case-sensitive matches are
 * accepted, and both lookup switches throw for any enum value other than the two handled.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Client-side only. <c>retard</c> is the default estimator;
    /// <c>SOLVEDEX_NET_CUSHION=historique</c> selects the historical one.
    /// </summary>
    public static class PlayableOnlineCushionEstimatorPolicy
    {
        public const string EnvironmentVariable = "SOLVEDEX_NET_CUSHION";
        public const PlayableOnlineCushionEstimator DefaultEstimator
            = PlayableOnlineCushionEstimator.Retard;

        /// <summary>Accepted: absent/retard default; historique. Invalid leaves default.</summary>
        public static bool TryResolve(
            string rawValue,
            out PlayableOnlineCushionEstimator estimator)
        {
            // Null and the exact token retard both select the default. Matching is case-sensitive,
            // so Retard is refused.
            if (rawValue == null
                || string.Equals(rawValue, "retard", System.StringComparison.Ordinal))
            {
                estimator = PlayableOnlineCushionEstimator.Retard;
                return true;
            }
            if (string.Equals(rawValue, "historique", System.StringComparison.Ordinal))
            {
                estimator = PlayableOnlineCushionEstimator.Historique;
                return true;
            }
            // On refusal the out value is still the default, so it holds a usable estimator even
            // after a false return.
            estimator = PlayableOnlineCushionEstimator.Retard;
            return false;
        }

        /// <summary>Snapshot-interval floor: historique 1; retard 0.</summary>
        public static double FloorSnapshotIntervals(
            PlayableOnlineCushionEstimator estimator)
        {
            // The floor is measured in snapshot intervals, not milliseconds.
            switch (estimator)
            {
                case PlayableOnlineCushionEstimator.Retard: return 0.0;
                case PlayableOnlineCushionEstimator.Historique: return 1.0;
                default: throw new ArgumentOutOfRangeException(nameof(estimator),
                    estimator, "Unknown cushion estimator.");
            }
        }

        /// <summary>Absolute margin: 12 ms for both estimators.</summary>
        public static double MarginMilliseconds(
            PlayableOnlineCushionEstimator estimator)
        {
            // Called only to validate the estimator: an unknown value throws here before the fixed
            // 12 ms is returned.
            FloorSnapshotIntervals(estimator);
            return 12.0;
        }

        /// <summary>Stable log token.</summary>
        public static string LogToken(PlayableOnlineCushionEstimator estimator)
        {
            // The tokens equal the accepted setting values, so a logged token passed back to
            // TryResolve selects the same estimator.
            switch (estimator)
            {
                case PlayableOnlineCushionEstimator.Retard: return "retard";
                case PlayableOnlineCushionEstimator.Historique: return "historique";
                default: throw new ArgumentOutOfRangeException(nameof(estimator),
                    estimator, "Unknown cushion estimator.");
            }
        }
    }
}
