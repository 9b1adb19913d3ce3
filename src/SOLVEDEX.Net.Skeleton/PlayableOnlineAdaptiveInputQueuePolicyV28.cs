/*
 * Chooses between a lean priming depth of 1 and a safe depth of 2 for the client input queue. It
 * uses only the timing of accepted command arrivals and a starvation counter that the caller
 * supplies. ObserveCommandArrival turns each in-order arrival into a jitter sample: the gap
 * between actual and expected arrival at 60 ticks per second, kept in a time-windowed percentile
 * metric. The caller polls Evaluate, which goes back to safe at once if the starvation count grows
 * while lean. Otherwise, at most every 0.25 s, it lowers to lean after 10 s of clean link, or
 * raises on any unclean evaluation. Reset, also run by the constructor, restores the safe starting
 * state.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Cause reported by Evaluate: None when the depth is unchanged, CleanLink for a lowering, and
    /// Jitter or Starvation for a raising.
    /// </summary>
    public enum PlayableOnlineAdaptiveInputQueueChange
    {
        None,
        CleanLink,
        Jitter,
        Starvation
    }

    /// <summary>
    /// Client-only hysteresis for the lean/safe input queue. It observes
    /// accepted client-tick arrivals and starvation, never server slack or rtt.
    /// </summary>
    public sealed class PlayableOnlineAdaptiveInputQueuePolicyV28
    {
        public const double CleanJitterP95Milliseconds = 4.0;
        public const double JitterWindowSeconds = 5.0;
        public const double HysteresisSeconds = 10.0;
        /// <summary>
        /// Clean also needs at least 240 samples inside the 5 s window, which is about 48 accepted
        /// arrivals per second at 60 ticks per second.
        /// </summary>
        public const int MinimumSamples = 240;
        public const int WindowCapacity = 512;
        /// <summary>
        /// Residuals larger than 1 s in either direction are dropped rather than recorded, so one
        /// long gap cannot dominate the percentile.
        /// </summary>
        public const double MaximumTransitSampleSeconds = 1.0;
        public const double EvaluationIntervalSeconds = 0.25;
        public const int LeanPrimingDepth = 1;
        public const int SafePrimingDepth = 2;
        /// <summary>
        /// Expected client cadence: a tick delta of 3 predicts 3 / 60 = 0.05 s between arrivals.
        /// </summary>
        private const double TickRate = 60.0;
        private bool hasPreviousArrival;
        private uint previousTick;
        private double previousArrivalSeconds;
        private readonly PlayableOnlineRecentPercentileMetric arrivalJitterMilliseconds
            = new PlayableOnlineRecentPercentileMetric(WindowCapacity, JitterWindowSeconds);
        /// <summary>
        /// NaN marks the observing and clean timestamps as not yet set, and NegativeInfinity lets
        /// the first Evaluate pass the interval gate.
        /// </summary>
        private double observingSinceSeconds = double.NaN;
        private double cleanSinceSeconds = double.NaN;
        private double nextEvaluationSeconds = double.NegativeInfinity;
        /// <summary>
        /// -1 means no starvation count has been seen yet, so the first Evaluate only records a
        /// baseline and cannot read it as a rise.
        /// </summary>
        private long lastStarvationCount = -1;

        public PlayableOnlineAdaptiveInputQueuePolicyV28() { Reset(); }

        public int PrimingDepth { get; private set; }
        public long Lowerings { get; private set; }
        public long Raisings { get; private set; }
        public double LastJitterP95Milliseconds { get; private set; }
        public int LastSampleCount { get; private set; }

        public void Reset()
        {
            arrivalJitterMilliseconds.Reset();
            hasPreviousArrival = false;
            previousTick = 0;
            previousArrivalSeconds = 0.0;
            observingSinceSeconds = double.NaN;
            cleanSinceSeconds = double.NaN;
            nextEvaluationSeconds = double.NegativeInfinity;
            lastStarvationCount = -1;
            // A new connection has no send history, so it starts at the safe
            // depth; the clean-link metric below lowers it only when the
            // measured connection remains quiet.
            PrimingDepth = SafePrimingDepth;
            LastJitterP95Milliseconds = 0.0;
            LastSampleCount = 0;
        }

        /// <summary>Observe an accepted command without inferring transit.</summary>
        public void ObserveCommandArrival(uint clientTick, double arrivalSeconds)
        {
            // Non-finite or negative times and client tick 0 are ignored entirely, including for
            // the start of the observation period.
            if (!IsFiniteNonNegative(arrivalSeconds) || clientTick == 0) return;
            // The first valid arrival starts the observation period, which IsClean requires to be
            // at least one jitter window long.
            if (double.IsNaN(observingSinceSeconds)) observingSinceSeconds = arrivalSeconds;
            if (hasPreviousArrival && clientTick > previousTick
                && arrivalSeconds >= previousArrivalSeconds)
            {
                double tickDelta = (clientTick - previousTick) / TickRate;
                // Example: previous tick 100 at 2.000 s and this tick 103 at 2.060 s. The expected
                // gap is 3/60 = 0.050 s, so the residual is 0.010 s, recorded as 10 ms. Early and
                // late arrivals both count by absolute value.
                double residual = arrivalSeconds - previousArrivalSeconds - tickDelta;
                if (Math.Abs(residual) <= MaximumTransitSampleSeconds)
                {
                    arrivalJitterMilliseconds.Add(arrivalSeconds, Math.Abs(residual) * 1000.0);
                }
            }
            // Ignore duplicates/regressions for the cadence base.
            if (!hasPreviousArrival || clientTick > previousTick)
            {
                // A higher tick that arrives at an earlier time yields no sample but still becomes
                // the new base.
                hasPreviousArrival = true;
                previousTick = clientTick;
                previousArrivalSeconds = arrivalSeconds;
            }
        }

        public bool Evaluate(double nowSeconds, long starvationCount,
                             out PlayableOnlineAdaptiveInputQueueChange change)
        {
            change = PlayableOnlineAdaptiveInputQueueChange.None;
            // Starvation is a rise in the caller's cumulative counter since the previous call; a
            // count that falls only resets the baseline.
            bool starvationRaisedThisCall = lastStarvationCount >= 0
                && starvationCount > lastStarvationCount;
            lastStarvationCount = starvationCount;
            // The starvation check runs before the validity and interval gates, so while lean it
            // acts on any call, even between evaluation slots.
            if (PrimingDepth == LeanPrimingDepth
                && starvationRaisedThisCall)
            {
                Raise(PlayableOnlineAdaptiveInputQueueChange.Starvation, out change);
                return true;
            }
            // Invalid times and calls made before the next slot report no change; the slot
            // advances only when a valid evaluation runs.
            if (!IsFiniteNonNegative(nowSeconds) || nowSeconds < nextEvaluationSeconds) return false;
            nextEvaluationSeconds = nowSeconds + EvaluationIntervalSeconds;
            bool clean = IsClean(nowSeconds);
            // While safe, every evaluation must be clean for a continuous 10 s, and any unclean
            // one restarts the timer. Example: clean from 20.0 s, evaluated every 0.25 s, lowers
            // at the first evaluation at or after 30.0 s.
            if (PrimingDepth == SafePrimingDepth)
            {
                if (!clean) { cleanSinceSeconds = double.NaN; return false; }
                if (double.IsNaN(cleanSinceSeconds)) cleanSinceSeconds = nowSeconds;
                if (nowSeconds - cleanSinceSeconds < HysteresisSeconds) return false;
                PrimingDepth = LeanPrimingDepth;
                Lowerings += 1;
                cleanSinceSeconds = double.NaN;
                change = PlayableOnlineAdaptiveInputQueueChange.CleanLink;
                return true;
            }
            // While lean, a single unclean evaluation raises at once; this also happens when the
            // window holds fewer than 240 samples.
            if (clean) return false;
            Raise(PlayableOnlineAdaptiveInputQueueChange.Jitter, out change);
            return true;
        }

        /// <summary>
        /// Stable log tokens for each change; any unlisted value falls back to the None token.
        /// </summary>
        public static string ChangeToken(PlayableOnlineAdaptiveInputQueueChange change)
        {
            switch (change)
            {
                case PlayableOnlineAdaptiveInputQueueChange.CleanLink: return "lien-propre";
                case PlayableOnlineAdaptiveInputQueueChange.Jitter: return "gigue";
                case PlayableOnlineAdaptiveInputQueueChange.Starvation: return "famine";
                default: return "aucun";
            }
        }

        /// <summary>
        /// One-line diagnostic of the current depth, the last computed p95 and sample count, and
        /// the lowering and raising totals, all in invariant culture.
        /// </summary>
        public string Describe()
        {
            return "amorcage=" + PrimingDepth.ToString(CultureInfo.InvariantCulture)
                + " p95Ms=" + LastJitterP95Milliseconds.ToString("0.###", CultureInfo.InvariantCulture)
                + " echantillons=" + LastSampleCount.ToString(CultureInfo.InvariantCulture)
                + " baisses=" + Lowerings.ToString(CultureInfo.InvariantCulture)
                + " remontees=" + Raisings.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Caches the sample count and p95 for Describe and the public properties, so those values
        /// reflect the last evaluation rather than the latest arrival.
        /// </summary>
        private bool IsClean(double nowSeconds)
        {
            int sampleCount = arrivalJitterMilliseconds.Count(nowSeconds);
            LastSampleCount = sampleCount;
            LastJitterP95Milliseconds = sampleCount == 0
                ? 0.0
                : arrivalJitterMilliseconds.P95(nowSeconds);
            // All four conditions must hold: observation has started, at least 5 s have passed
            // since the first arrival, the window holds 240 or more samples, and p95 is at most 4
            // ms.
            return !double.IsNaN(observingSinceSeconds)
                && nowSeconds - observingSinceSeconds >= JitterWindowSeconds
                && sampleCount >= MinimumSamples
                && LastJitterP95Milliseconds <= CleanJitterP95Milliseconds;
        }

        /// <summary>
        /// Shared by the starvation and jitter paths. It forces the safe depth, counts a raising
        /// and clears the clean timer, so a later lowering needs a fresh 10 s clean run.
        /// </summary>
        private void Raise(PlayableOnlineAdaptiveInputQueueChange cause,
                           out PlayableOnlineAdaptiveInputQueueChange change)
        {
            PrimingDepth = SafePrimingDepth;
            Raisings += 1;
            cleanSinceSeconds = double.NaN;
            change = cause;
        }

        private static bool IsFiniteNonNegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }
    }
}
