namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Windowed receive-queue delay for both directions.
    ///
    /// The base is the lowest round-trip time seen within sixty ten-second buckets. Buckets that fall out of that span are
    /// cleared as newer samples arrive.
    /// </summary>
    public sealed class PlayableOnlinePeerQueueDelay
    {
        /// <summary>
        /// Ring of the 64 latest accepted samples; once full, each new sample overwrites the
        /// oldest.
        /// </summary>
        private const int Capacity = 64;
        private readonly double[] arrivedAtSeconds = new double[Capacity];
        private readonly double[] rttSeconds = new double[Capacity];
        /// <summary>
        /// 60 buckets of 10 s span 600 s; positive infinity marks an empty bucket.
        /// </summary>
        private readonly double[] baseBucketMinimum = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(double.PositiveInfinity, 60));
        private int head;
        private int count;
        /// <summary>
        /// long.MinValue means no bucket has been seen yet.
        /// </summary>
        private long baseBucket = long.MinValue;
        private double noiseSeconds;
        /// <summary>
        /// -1 means never updated. The first update then uses zero elapsed time, which leaves the
        /// noise at 0.
        /// </summary>
        private double noiseUpdatedAtSeconds = -1d;
        private double lastArrivedAtSeconds = double.NegativeInfinity;
        private double lastEchoAtSeconds = double.NegativeInfinity;
        private double burstReleasedAtSeconds = double.NegativeInfinity;
        private bool lastInBurst;

        public int SampleCount => count;
        /// <summary>True after an echo gap of at least 0.6 s until a sample sent after that gap's release arrives.</summary>
        public bool LastSampleInBurst => lastInBurst;
        /// <summary>
        /// The newest sample sits at (head + count - 1) % Capacity.
        /// </summary>
        public double LastSampleSeconds => count == 0 ? double.NaN : rttSeconds[(head + count - 1) % Capacity];

        /// <summary>The lowest round trip across the retained buckets, or NaN when there is none.</summary>
        public double BaseSeconds
        {
            get
            {
                double result = double.PositiveInfinity;
                for (int i = 0; i < baseBucketMinimum.Length; i++)
                {
                    result = System.Math.Min(result, baseBucketMinimum[i]);
                }

                return double.IsPositiveInfinity(result) ? double.NaN : result;
            }
        }

        /// <summary>
        /// Smoothed difference between the one-second and the eight-second window minimum, capped at the threshold.
        /// </summary>
        public double NoiseSeconds => noiseSeconds;
        /// <summary>
        /// A floor above 0.06 s raises the threshold. For example, floor 0.02 s with noise 0.025 s
        /// gives max(0.06, 0.02, 0.1) = 0.1 s.
        /// </summary>
        public double JitterFloorSeconds { get; set; }

        /// <summary>The smallest change that will cross a watermark.</summary>
        public double ThresholdSeconds => System.Math.Max(0.06d, System.Math.Max(JitterFloorSeconds, 4d * NoiseSeconds));

        /// <summary>Returns false when the sample is implausible: non-finite, negative, above 60 s, or arriving before the last accepted one.</summary>
        public bool Observe(double nowSeconds, double sampleSeconds)
        {
            // A bad clock reading is dropped before any state changes, burst tracking included.
            if (double.IsNaN(nowSeconds) || double.IsInfinity(nowSeconds) || nowSeconds < 0d)
            {
                return false;
            }

            bool valid = !double.IsNaN(sampleSeconds)
                && !double.IsInfinity(sampleSeconds)
                && sampleSeconds >= 0d
                && sampleSeconds <= 60d
                && nowSeconds >= lastArrivedAtSeconds;

            // An echo gap of 0.6 s or more marks the samples that follow as carried by a burst.
            bool stalled = !double.IsNegativeInfinity(lastEchoAtSeconds) && nowSeconds - lastEchoAtSeconds >= 0.6d;
            // The first echo never counts as a stall, since no earlier echo exists.
            if (stalled)
            {
                lastInBurst = true;
                burstReleasedAtSeconds = nowSeconds;
            }
            else if (lastInBurst && valid && nowSeconds - sampleSeconds >= burstReleasedAtSeconds)
            {
                // Only a return that was sent after the burst was released clears the mark.
                lastInBurst = false;
            }
            // Invalid samples still refresh the echo time, so only a real silence of 0.6 s opens a
            // burst; the echo time never moves backward.
            if (nowSeconds > lastEchoAtSeconds)
            {
                lastEchoAtSeconds = nowSeconds;
            }

            if (!valid)
            {
                return false;
            }

            // Only accepted samples move this, so arrivals in the ring are nondecreasing and
            // ObserveBase never sees an older bucket.
            lastArrivedAtSeconds = nowSeconds;
            // The write slot is taken before head moves. When the ring is full, that slot holds
            // the oldest sample, which head then skips.
            int writeIndex = (head + count) % Capacity;
            if (count == Capacity)
            {
                head = (head + 1) % Capacity;
            }
            else
            {
                count++;
            }

            arrivedAtSeconds[writeIndex] = nowSeconds;
            rttSeconds[writeIndex] = sampleSeconds;
            ObserveBase(nowSeconds, sampleSeconds);
            // Noise reads the ring, so it runs after the new sample is stored.
            ObserveNoise(nowSeconds);
            return true;
        }

        public bool TryWindowMinimum(double nowSeconds, double windowSeconds, double sentAfterSeconds, int minimumSamples, out double minimumSeconds)
        {
            // A sample counts when it arrived within [now - window, now] and was sent (arrival
            // minus round trip) at or after sentAfterSeconds.
            double oldestArrival = nowSeconds - windowSeconds;
            bool hasSampleOutsideBurst = !lastInBurst;
            double minimum = double.PositiveInfinity;
            int accepted = 0;
            for (int i = 0; i < count; i++)
            {
                int index = (head + i) % Capacity;
                double arrivedAt = arrivedAtSeconds[index];
                if (arrivedAt < oldestArrival || arrivedAt > nowSeconds || arrivedAt - rttSeconds[index] < sentAfterSeconds)
                {
                    continue;
                }

                // While a burst is marked, at least one counted sample must arrive before the
                // release, or the window is refused.
                if (arrivedAt < burstReleasedAtSeconds)
                {
                    hasSampleOutsideBurst = true;
                }

                minimum = System.Math.Min(minimum, rttSeconds[index]);
                accepted++;
            }

            // A minimumSamples value below 1 acts as 1.
            bool result = hasSampleOutsideBurst && accepted >= System.Math.Max(1, minimumSamples);
            minimumSeconds = result ? minimum : double.NaN;
            return result;
        }

        public bool TryExcess(double nowSeconds, double windowSeconds, double sentAfterSeconds, int minimumSamples, out double excessSeconds)
        {
            double baseSeconds = BaseSeconds;
            if (double.IsNaN(baseSeconds) || !TryWindowMinimum(nowSeconds, windowSeconds, sentAfterSeconds, minimumSamples, out double currentMinimum))
            {
                excessSeconds = double.NaN;
                return false;
            }

            // Clamped at zero. For example, base 0.05 s and window minimum 0.08 s give 0.03 s.
            excessSeconds = System.Math.Max(0d, currentMinimum - baseSeconds);
            return true;
        }

        public void Rebase(double nowSeconds, double windowSeconds, int minimumSamples)
        {
            // Without a usable window the base stays as it was.
            if (!TryWindowMinimum(nowSeconds, windowSeconds, double.NegativeInfinity, minimumSamples, out double minimum))
            {
                return;
            }

            for (int i = 0; i < baseBucketMinimum.Length; i++)
            {
                baseBucketMinimum[i] = double.PositiveInfinity;
            }

            // Before any sample the bucket is unset, so the cleared base stays empty and
            // BaseSeconds returns NaN.
            if (baseBucket != long.MinValue)
            {
                baseBucketMinimum[(int)(baseBucket % baseBucketMinimum.Length)] = minimum;
            }
        }

        private void ObserveBase(double nowSeconds, double sampleSeconds)
        {
            // For example, now = 125 s gives bucket 12, stored in slot 12 % 60 = 12. Observe
            // refuses negative times, which keeps the modulo non-negative.
            long bucket = (long)System.Math.Floor(nowSeconds / 10d);
            int slots = baseBucketMinimum.Length;
            // A jump of 60 or more buckets (600 s) clears everything. A shorter step clears only
            // the buckets passed over, whose slots still hold the oldest span.
            if (baseBucket == long.MinValue || bucket - baseBucket >= slots)
            {
                for (int i = 0; i < slots; i++)
                {
                    baseBucketMinimum[i] = double.PositiveInfinity;
                }
            }
            else
            {
                for (long forgotten = baseBucket + 1; forgotten <= bucket; forgotten++)
                {
                    baseBucketMinimum[(int)(forgotten % slots)] = double.PositiveInfinity;
                }
            }

            // The current bucket never moves backward.
            if (baseBucket == long.MinValue || bucket > baseBucket)
            {
                baseBucket = bucket;
            }

            int writeSlot = (int)(baseBucket % slots);
            baseBucketMinimum[writeSlot] = System.Math.Min(baseBucketMinimum[writeSlot], sampleSeconds);
        }

        /// <summary>
        /// True when the minimum of the latest window exceeds the minimum of the window before it by at least
        /// <paramref name="riseSeconds"/>.
        /// </summary>
        public bool IsRising(
            double nowSeconds,
            double windowSeconds,
            int minimumSamples,
            double sentAfterSeconds,
            double riseSeconds)
        {
            // The previous window ends where this one begins; a sample arriving exactly at now -
            // window counts in both.
            return TryWindowMinimum(nowSeconds, windowSeconds, sentAfterSeconds, minimumSamples, out double current)
                && TryWindowMinimum(nowSeconds - windowSeconds, windowSeconds, sentAfterSeconds, minimumSamples, out double previous)
                && (current - previous) >= riseSeconds;
        }

        /// <summary>
        /// True when each of the last <paramref name="windows"/> consecutive windows rose by at least
        /// <paramref name="riseSeconds"/> over the one before it, and the latest half window still rose by half that amount.
        /// </summary>
        public bool IsGrowing(
            double nowSeconds,
            double windowSeconds,
            int windows,
            int minimumSamples,
            double sentAfterSeconds,
            double riseSeconds)
        {
            if (!TryWindowMinimum(nowSeconds, windowSeconds, sentAfterSeconds, minimumSamples, out double newest))
            {
                return false;
            }

            // With windows = 2 and a 1 s window, (now-1, now] must beat (now-2, now-1] and that
            // must beat (now-3, now-2], each by riseSeconds.
            for (int window = 1; window <= windows; window++)
            {
                double lower = nowSeconds - window * windowSeconds;
                if (!TryWindowMinimum(lower, windowSeconds, sentAfterSeconds, minimumSamples, out double older) || newest - older < riseSeconds)
                {
                    return false;
                }

                newest = older;
            }

            // A queue that is holding level does not count as growing; the most recent half window must still be rising.
            double halfSeconds = 0.5d * windowSeconds;
            // For example, minimumSamples 5 gives 2 per half window, and never fewer than 1.
            int halfSamples = System.Math.Max(1, minimumSamples / 2);
            return TryWindowMinimum(nowSeconds, halfSeconds, sentAfterSeconds, halfSamples, out double recent)
                && TryWindowMinimum(nowSeconds - halfSeconds, halfSeconds, sentAfterSeconds, halfSamples, out double earlier)
                && (recent - earlier) >= 0.5d * riseSeconds;
        }

        /// <summary>
        /// Lines the samples up on the send-time axis (arrival minus round trip) and compares the smallest round trip of
        /// the early half with that of the late half.
        ///
        /// The span reaches back at most twice <paramref name="spanSeconds"/> from the newest send time and must cover at
        /// least <paramref name="spanSeconds"/>; each half needs <paramref name="minimumSamples"/> samples.
        /// <paramref name="trendSeconds"/> is the late minimum minus the early one; <paramref name="coveredSeconds"/> is
        /// the send-time span that was used.
        /// </summary>
        public bool TrySentTrend(double nowSeconds, double spanSeconds, int minimumSamples, double sentAfterSeconds, out double trendSeconds, out double coveredSeconds)
        {
            trendSeconds = double.NaN;
            coveredSeconds = 0d;

            double newestSentAt = double.NegativeInfinity;
            // First pass finds the newest send time among the samples that have arrived by now.
            for (int i = 0; i < count; i++)
            {
                int index = (head + i) % Capacity;
                double arrivedAt = arrivedAtSeconds[index];
                double sentAt = arrivedAt - rttSeconds[index];
                if (arrivedAt > nowSeconds || sentAt < sentAfterSeconds)
                {
                    continue;
                }

                if (sentAt > newestSentAt)
                {
                    newestSentAt = sentAt;
                }
            }

            if (double.IsNegativeInfinity(newestSentAt))
            {
                return false;
            }

            // For example, newest send 20 s with a 3 s span gives oldest max(sentAfter, 14) and
            // midpoint 17. Fewer than 3 s of coverage is refused.
            double oldestSentAt = System.Math.Max(sentAfterSeconds, newestSentAt - 2d * spanSeconds);
            if (newestSentAt - oldestSentAt < spanSeconds)
            {
                return false;
            }

            double midpoint = 0.5d * (oldestSentAt + newestSentAt);
            double early = double.PositiveInfinity;
            double late = double.PositiveInfinity;
            int earlyCount = 0;
            int lateCount = 0;
            for (int i = 0; i < count; i++)
            {
                int index = (head + i) % Capacity;
                double arrivedAt = arrivedAtSeconds[index];
                double sentAt = arrivedAt - rttSeconds[index];
                if (arrivedAt > nowSeconds || sentAt < oldestSentAt)
                {
                    continue;
                }

                if (sentAt < midpoint)
                {
                    early = System.Math.Min(early, rttSeconds[index]);
                    earlyCount++;
                }
                else
                {
                    late = System.Math.Min(late, rttSeconds[index]);
                    lateCount++;
                }
            }

            // Each half needs at least max(1, minimumSamples) samples.
            int half = System.Math.Max(1, minimumSamples);
            if (earlyCount < half || lateCount < half)
            {
                return false;
            }

            trendSeconds = late - early;
            coveredSeconds = newestSentAt - oldestSentAt;
            return true;
        }

        private void ObserveNoise(double nowSeconds)
        {
            double elapsed = noiseUpdatedAtSeconds < 0d ? 0d : System.Math.Max(0d, nowSeconds - noiseUpdatedAtSeconds);
            // Stamped even when the windows below are too thin, so time spent without an update
            // never feeds the next smoothing step.
            noiseUpdatedAtSeconds = nowSeconds;
            if (!TryWindowMinimum(nowSeconds, 1d, double.NegativeInfinity, 2, out double fastMinimum)
                || !TryWindowMinimum(nowSeconds, 8d, double.NegativeInfinity, 6, out double slowMinimum))
            {
                return;
            }

            // The spread is clamped to [0, ThresholdSeconds], and that cap already includes the
            // current noise.
            double observed = System.Math.Min(ThresholdSeconds, System.Math.Max(0d, fastMinimum - slowMinimum));
            // Exponential smoothing with a 20 s time constant: after 20 s the value moves about
            // 63% of the way, and after 0 s not at all.
            noiseSeconds += (observed - noiseSeconds) * (1d - System.Math.Exp(-elapsed / 20d));
        }
    }
}
