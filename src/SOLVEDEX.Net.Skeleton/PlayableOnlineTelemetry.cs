/*
 * Collects per-session network and frame measurements for one peer and freezes them into a
 * snapshot on demand. PlayableOnlinePeerTelemetry keeps scalar counters and estimators alongside a
 * set of PlayableOnlineStreamingMetric instances; callers feed it through its Record and Observe
 * methods and read it through Capture. Round trips come from heartbeats: a send is stored in a
 * 64-slot history keyed by sequence, and a matching acknowledgement turns into a sample for
 * ObserveRtt, whose smoothed values also drive the retransmission timeout from
 * PlayableOnlinePeerLivenessPolicy. The constructor and Reset bring every field and metric to the
 * same empty state, and each streaming metric feeds every value to its count, sum, maximum and
 * three quantile estimators.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Dependency-free, allocation-aware measurements for one online session.
    ///
    /// <para>Each metric keeps count, mean, maximum and P50/P95/P99; correction outcomes are counted per band
    /// so teleports are never averaged into retained corrections.</para>
    ///
    /// <para>Every collection is fixed-size. Observation runs in bounded constant time and never utilizes closures.</para>
    /// </summary>
    public sealed class PlayableOnlinePeerTelemetry
    {
        /// <summary>
        /// The slot is the sequence modulo 64, so sequences 5 and 69 share slot 5; a heartbeat
        /// still unacknowledged when one 64 later is sent is overwritten, and its late
        /// acknowledgement no longer matches.
        /// </summary>
        private const int HeartbeatHistoryCapacity = 64;
        /// <summary>
        /// Upper bound for round trips, lateness, receive delay and frame times; anything larger is
        /// dropped instead of recorded.
        /// </summary>
        private const double MaximumTimingSampleSeconds = 60d;

        private readonly PlayableOnlineStreamingMetric rawLatenessMilliseconds = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric readyLatenessMilliseconds = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric readyDelayMilliseconds = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric underrunDurationMilliseconds = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric criticalWatermarkStallMilliseconds = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric ackAgeTicks = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric replayLengthTicks = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric retainedMagnitude = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric adoptedMagnitude = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric teleportMagnitude = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric runtimeAllocatedBytes = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric presentationAllocatedBytes = new PlayableOnlineStreamingMetric();
        private readonly PlayableOnlineStreamingMetric rttMilliseconds = new PlayableOnlineStreamingMetric();
        /// <summary>
        /// Parallel arrays indexed by slot: the sequence sent, when it was sent, and whether it
        /// still awaits an acknowledgement.
        /// </summary>
        private readonly uint[] heartbeatSequences = new uint[HeartbeatHistoryCapacity];
        private readonly double[] heartbeatSentAtSeconds = new double[HeartbeatHistoryCapacity];
        private readonly bool[] heartbeatPending = new bool[HeartbeatHistoryCapacity];

        /// <summary>
        /// Capture subtracts this from its own time to report the session duration.
        /// </summary>
        private double startedAtSeconds;

        /// <summary>
        /// Zero means no sample yet, which makes ObserveRtt seed the estimators and makes the
        /// retransmission timeout read 0; both estimates are kept in seconds and exposed in
        /// milliseconds.
        /// </summary>
        private long rttSamples;
        private double smoothedRttSeconds;
        private double rttVariationSeconds;

        /// <summary>
        /// Baseline for raw lateness: the tick and arrival time of the most recently seen raw
        /// snapshot, unused until the flag is set.
        /// </summary>
        private bool hasRawArrival;
        private uint previousRawServerTick;
        private double previousRawArrivalSeconds;

        /// <summary>
        /// The same baseline for released snapshots, kept apart so buffering delay does not mix
        /// into raw lateness.
        /// </summary>
        private bool hasReadyArrival;
        private uint previousReadyServerTick;
        private double previousReadyArrivalSeconds;
        private double arrivalJitterSeconds;

        /// <summary>
        /// Sequence tracking; the last sequence only ever moves forward, and losses are inferred
        /// from gaps ahead of it.
        /// </summary>
        private bool hasSnapshotSequence;
        private uint lastSnapshotSequence;
        private long snapshotsObserved;
        private long snapshotsLost;
        private long snapshotsReordered;
        private long commandBackpressureDrops;
        private long snapshotBackpressureDrops;

        /// <summary>
        /// An underrun episode is open while the flag is set, and its running length accumulates
        /// here until CloseUnderrun records it.
        /// </summary>
        private bool underrunActive;
        private double currentUnderrunSeconds;
        private long underrunFrames;
        private long underrunEpisodes;
        private double underrunTotalSeconds;

        private long retainedCorrections;
        private long adoptedCorrections;
        private long teleportCorrections;

        /// <summary>
        /// Delegating to Reset keeps a new instance and a reset one in the same state.
        /// </summary>
        public PlayableOnlinePeerTelemetry(double nowSeconds = 0d) => Reset(nowSeconds);

        public double SmoothedRttMilliseconds => smoothedRttSeconds * 1000d;
        public long RttSamples => rttSamples;
        /// <summary>
        /// Example: a smoothed round trip of 0.1 s with variation 0.02 s gives 100 + max(80, one 60
        /// Hz tick of about 16.7) = 180 ms.
        /// </summary>
        public double RetransmissionTimeoutMilliseconds => rttSamples == 0L
            ? 0d
            : PlayableOnlinePeerLivenessPolicy.RetransmissionTimeoutMilliseconds(
                smoothedRttSeconds * 1000d,
                rttVariationSeconds * 1000d);
        public double RttVariationMilliseconds => rttVariationSeconds * 1000d;
        public double ArrivalJitterMilliseconds => arrivalJitterSeconds * 1000d;
        public long SnapshotBackpressureDropCount => snapshotBackpressureDrops;

        public void Reset(double nowSeconds)
        {
            // A non-finite or negative start falls back to 0, so durations are then measured from
            // time zero.
            startedAtSeconds = IsFiniteNonNegative(nowSeconds) ? nowSeconds : 0d;
            // Clearing the pending flags makes acknowledgements of heartbeats sent before the
            // reset fail to match.
            System.Array.Clear(heartbeatSequences, 0, heartbeatSequences.Length);
            System.Array.Clear(heartbeatSentAtSeconds, 0, heartbeatSentAtSeconds.Length);
            System.Array.Clear(heartbeatPending, 0, heartbeatPending.Length);

            rttSamples = 0L;
            smoothedRttSeconds = 0d;
            rttVariationSeconds = 0d;
            hasRawArrival = false;
            previousRawServerTick = 0u;
            previousRawArrivalSeconds = 0d;
            hasReadyArrival = false;
            previousReadyServerTick = 0u;
            previousReadyArrivalSeconds = 0d;
            arrivalJitterSeconds = 0d;
            hasSnapshotSequence = false;
            lastSnapshotSequence = 0u;
            snapshotsObserved = 0L;
            snapshotsLost = 0L;
            snapshotsReordered = 0L;
            commandBackpressureDrops = 0L;
            snapshotBackpressureDrops = 0L;
            underrunActive = false;
            currentUnderrunSeconds = 0d;
            underrunFrames = 0L;
            underrunEpisodes = 0L;
            underrunTotalSeconds = 0d;
            retainedCorrections = 0L;
            adoptedCorrections = 0L;
            teleportCorrections = 0L;

            rawLatenessMilliseconds.Reset();
            readyLatenessMilliseconds.Reset();
            readyDelayMilliseconds.Reset();
            underrunDurationMilliseconds.Reset();
            criticalWatermarkStallMilliseconds.Reset();
            ackAgeTicks.Reset();
            replayLengthTicks.Reset();
            retainedMagnitude.Reset();
            adoptedMagnitude.Reset();
            teleportMagnitude.Reset();
            runtimeAllocatedBytes.Reset();
            presentationAllocatedBytes.Reset();
            rttMilliseconds.Reset();
        }

        public void RecordHeartbeatSent(uint sequence, double nowSeconds)
        {
            // Sequence 0 is reserved; since cleared slots hold 0, accepting it could match an
            // empty slot.
            if (sequence == 0u || !IsFiniteNonNegative(nowSeconds))
            {
                return;
            }

            int slot = (int)(sequence % HeartbeatHistoryCapacity);
            heartbeatSequences[slot] = sequence;
            heartbeatSentAtSeconds[slot] = nowSeconds;
            heartbeatPending[slot] = true;
        }

        /// <summary>Converts only a matching, unacknowledged heartbeat. Duplicate or stale acknowledgements do nothing.</summary>
        public bool RecordHeartbeatAcknowledged(uint sequence, double nowSeconds) => RecordHeartbeatAcknowledged(sequence, nowSeconds, out _);

        public bool RecordHeartbeatAcknowledged(uint sequence, double nowSeconds, out double sampleSeconds)
        {
            sampleSeconds = double.NaN;
            if (sequence == 0u || !IsFiniteNonNegative(nowSeconds))
            {
                return false;
            }

            int slot = (int)(sequence % HeartbeatHistoryCapacity);
            // Rejects an acknowledgement for a slot never armed, already acknowledged, or
            // overwritten by a later sequence.
            if (!heartbeatPending[slot] || heartbeatSequences[slot] != sequence)
            {
                return false;
            }

            // The flag is cleared before the range check, so an out-of-range sample, such as a
            // negative one after the clock went back, still consumes the heartbeat and a repeat of
            // that acknowledgement returns false.
            heartbeatPending[slot] = false;
            double sample = nowSeconds - heartbeatSentAtSeconds[slot];
            if (sample < 0d || sample > MaximumTimingSampleSeconds)
            {
                return false;
            }

            ObserveRtt(sample);
            sampleSeconds = sample;
            return true;
        }

        /// <summary>Invalid, non-finite, or clock-regressed samples are rejected before touching estimator state.</summary>
        public void ObserveRtt(double sampleSeconds)
        {
            if (!IsFiniteNonNegative(sampleSeconds) || sampleSeconds > MaximumTimingSampleSeconds)
            {
                return;
            }

            // The first sample seeds the estimators: a 0.2 s sample gives smoothed 0.2 s and
            // variation 0.1 s.
            if (rttSamples == 0L)
            {
                smoothedRttSeconds = sampleSeconds;
                rttVariationSeconds = sampleSeconds * 0.5d;
            }
            else
            {
                // The variation must use the error against the old smoothed value, so it is
                // updated first. Example: smoothed 0.2, variation 0.1, sample 0.3 gives error 0.1,
                // variation 0.075 + 0.025 = 0.1, smoothed 0.175 + 0.0375 = 0.2125.
                double error = System.Math.Abs(smoothedRttSeconds - sampleSeconds);
                rttVariationSeconds = rttVariationSeconds * 0.75d + error * 0.25d;
                smoothedRttSeconds = smoothedRttSeconds * 0.875d + sampleSeconds * 0.125d;
            }

            rttSamples++;
            // The percentile metric receives the raw sample, not the smoothed value.
            rttMilliseconds.Add(sampleSeconds * 1000d);
        }

        /// <summary>Uses signed 32-bit wrap distance; sequence 0 is reserved and never counted.</summary>
        public void ObserveSnapshotSequence(uint sequence)
        {
            if (sequence == 0u)
            {
                return;
            }

            // Every non-zero sequence is counted here, including duplicates and late arrivals.
            snapshotsObserved++;
            if (!hasSnapshotSequence)
            {
                hasSnapshotSequence = true;
                lastSnapshotSequence = sequence;
                return;
            }

            // A repeat of the newest sequence is counted with reordered ones rather than as new.
            if (sequence == lastSnapshotSequence)
            {
                snapshotsReordered++;
                return;
            }

            if (IsSequenceAfter(sequence, lastSnapshotSequence))
            {
                // Unsigned subtraction gives the forward distance; last 10 and new 14 give a gap
                // of 4, counted as 3 lost.
                uint gap = sequence - lastSnapshotSequence;
                if (gap > 1u)
                {
                    snapshotsLost += gap - 1u;
                }

                lastSnapshotSequence = sequence;
            }
            else
            {
                // An older sequence is counted as reordered and leaves the newest one in place, so
                // later gaps are still measured from the highest sequence seen.
                snapshotsReordered++;
            }
        }

        /// <summary>
        /// Raw lateness: how much longer the gap since the previous snapshot was than the tick difference implies.
        /// Arrival jitter is a running average of its absolute value with a gain of 1/16.
        /// </summary>
        public void ObserveSnapshotArrival(uint serverTick, double receivedAtSeconds, double tickRate)
        {
            if (serverTick == 0u || !IsFiniteNonNegative(receivedAtSeconds) || !IsFinitePositive(tickRate))
            {
                return;
            }

            // Only a strictly newer tick yields a sample, but any accepted call below still
            // replaces the baseline, even with an older tick.
            if (hasRawArrival && IsSequenceAfter(serverTick, previousRawServerTick))
            {
                // Example at 60 Hz: ticks 120 then 123 expect 0.05 s; an actual gap of 0.08 s
                // gives lateness 0.03 s, jitter moves a sixteenth of the way toward 0.03, and 30
                // ms is recorded. Early arrivals give negative lateness, which jitter takes as
                // absolute and the metric clamps to 0.
                double expectedGapSeconds = (serverTick - previousRawServerTick) / tickRate;
                double actualGapSeconds = receivedAtSeconds - previousRawArrivalSeconds;
                double lateness = actualGapSeconds - expectedGapSeconds;
                // A negative gap or lateness beyond 60 s skips the sample while the baseline is
                // still advanced below.
                if (actualGapSeconds >= 0d && System.Math.Abs(lateness) <= MaximumTimingSampleSeconds)
                {
                    arrivalJitterSeconds += (System.Math.Abs(lateness) - arrivalJitterSeconds) / 16d;
                    rawLatenessMilliseconds.Add(System.Math.Max(0d, lateness) * 1000d);
                }
            }

            hasRawArrival = true;
            previousRawServerTick = serverTick;
            previousRawArrivalSeconds = receivedAtSeconds;
        }

        /// <summary>Measures ready-to-release lateness separately from raw arrival lateness and the queueing delay from arrival to release.</summary>
        public void ObserveSnapshotReady(uint serverTick, double rawReceivedAtSeconds, double readyAtSeconds, double tickRate)
        {
            if (serverTick == 0u
                || !IsFiniteNonNegative(rawReceivedAtSeconds)
                || !IsFiniteNonNegative(readyAtSeconds)
                || readyAtSeconds < rawReceivedAtSeconds
                || !IsFinitePositive(tickRate))
            {
                return;
            }

            // Time the snapshot was held between raw arrival and release; the lateness check below
            // runs whether or not this is recorded.
            double receiveDelaySeconds = readyAtSeconds - rawReceivedAtSeconds;
            if (receiveDelaySeconds <= MaximumTimingSampleSeconds)
            {
                readyDelayMilliseconds.Add(receiveDelaySeconds * 1000d);
            }

            // Same calculation as raw lateness, measured on release times, so it shows the spacing
            // after buffering.
            if (hasReadyArrival && IsSequenceAfter(serverTick, previousReadyServerTick))
            {
                double expectedGapSeconds = (serverTick - previousReadyServerTick) / tickRate;
                double actualGapSeconds = readyAtSeconds - previousReadyArrivalSeconds;
                double lateness = actualGapSeconds - expectedGapSeconds;
                if (actualGapSeconds >= 0d && System.Math.Abs(lateness) <= MaximumTimingSampleSeconds)
                {
                    readyLatenessMilliseconds.Add(System.Math.Max(0d, lateness) * 1000d);
                }
            }

            hasReadyArrival = true;
            previousReadyServerTick = serverTick;
            previousReadyArrivalSeconds = readyAtSeconds;
        }

        public void ObservePresentationUnderrun(bool holdingAtRightEdge, double frameSeconds)
        {
            if (!IsFiniteNonNegative(frameSeconds) || frameSeconds > MaximumTimingSampleSeconds)
            {
                return;
            }

            // Any frame not holding ends the open episode and records its length.
            if (!holdingAtRightEdge)
            {
                CloseUnderrun();
                return;
            }

            // An episode opens on the first holding frame; three holding frames of 16 ms followed
            // by a normal one give one episode, three frames and a 48 ms duration sample.
            if (!underrunActive)
            {
                underrunActive = true;
                currentUnderrunSeconds = 0d;
                underrunEpisodes++;
            }

            underrunFrames++;
            currentUnderrunSeconds += frameSeconds;
            underrunTotalSeconds += frameSeconds;
        }

        public void ObserveBackpressureDrop(PlayableOnlineSendLane lane)
        {
            // Lane values other than these two are ignored.
            if (lane == PlayableOnlineSendLane.Command)
            {
                commandBackpressureDrops++;
            }
            else if (lane == PlayableOnlineSendLane.Snapshot)
            {
                snapshotBackpressureDrops++;
            }
        }

        /// <summary>
        /// Records the elapsed time of a stall the runtime already declared, as measured by the caller.
        /// Negative or non-finite values are ignored.
        /// </summary>
        public void ObserveCriticalWatermarkStall(double elapsedMilliseconds)
        {
            criticalWatermarkStallMilliseconds.AddNonNegativeFinite(elapsedMilliseconds);
        }

        public void ObserveAckAndReplay(uint ageTicks, uint replayedTicks)
        {
            // Both values are recorded unconditionally, since an unsigned count is always finite
            // and non-negative.
            ackAgeTicks.Add(ageTicks);
            replayLengthTicks.Add(replayedTicks);
        }

        /// <summary>Teleport outcomes are recorded but never averaged into "retained".</summary>
        public void ObserveCorrection(PlayableOnlineTelemetryCorrectionBand band, double magnitude)
        {
            // Invalid magnitudes are dropped before counting, so each band's counter matches its
            // magnitude metric's count; a band outside the three cases records nothing.
            if (!IsFiniteNonNegative(magnitude))
            {
                return;
            }

            switch (band)
            {
                case PlayableOnlineTelemetryCorrectionBand.Retained:
                    retainedCorrections++;
                    retainedMagnitude.Add(magnitude);
                    break;
                case PlayableOnlineTelemetryCorrectionBand.Adopted:
                    adoptedCorrections++;
                    adoptedMagnitude.Add(magnitude);
                    break;
                case PlayableOnlineTelemetryCorrectionBand.Teleport:
                    teleportCorrections++;
                    teleportMagnitude.Add(magnitude);
                    break;
            }
        }

        public void ObserveAllocatedBytes(PlayableOnlineTelemetryHotPath path, long allocatedBytes)
        {
            // Negative byte counts are skipped, and a path other than the two listed records
            // nothing.
            if (allocatedBytes < 0L)
            {
                return;
            }

            if (path == PlayableOnlineTelemetryHotPath.RuntimeFrame)
            {
                runtimeAllocatedBytes.Add(allocatedBytes);
            }
            else if (path == PlayableOnlineTelemetryHotPath.PresentationFrame)
            {
                presentationAllocatedBytes.Add(allocatedBytes);
            }
        }

        public PlayableOnlinePeerTelemetrySnapshot Capture(double nowSeconds, bool closeOpenIntervals)
        {
            // Closing here puts the running underrun into the snapshot; the next holding frame
            // then starts a new episode, so one stall spanning a capture counts as two episodes.
            if (closeOpenIntervals)
            {
                CloseUnderrun();
            }

            return new PlayableOnlinePeerTelemetrySnapshot
            {
                DurationSeconds = IsFiniteNonNegative(nowSeconds) ? System.Math.Max(0d, nowSeconds - startedAtSeconds) : 0d,
                RttSamples = rttSamples,
                SmoothedRttMilliseconds = SmoothedRttMilliseconds,
                RttVariationMilliseconds = RttVariationMilliseconds,
                ArrivalJitterMilliseconds = ArrivalJitterMilliseconds,
                SnapshotsObserved = snapshotsObserved,
                SnapshotsLost = snapshotsLost,
                SnapshotsReordered = snapshotsReordered,
                CommandBackpressureDrops = commandBackpressureDrops,
                SnapshotBackpressureDrops = snapshotBackpressureDrops,
                UnderrunFrames = underrunFrames,
                UnderrunEpisodes = underrunEpisodes,
                UnderrunTotalMilliseconds = underrunTotalSeconds * 1000d,
                RetainedCorrections = retainedCorrections,
                AdoptedCorrections = adoptedCorrections,
                TeleportCorrections = teleportCorrections,
                RawLatenessMilliseconds = rawLatenessMilliseconds.Capture(),
                ReadyLatenessMilliseconds = readyLatenessMilliseconds.Capture(),
                ReadyDelayMilliseconds = readyDelayMilliseconds.Capture(),
                UnderrunDurationMilliseconds = underrunDurationMilliseconds.Capture(),
                CriticalWatermarkStallMilliseconds = criticalWatermarkStallMilliseconds.Capture(),
                AckAgeTicks = ackAgeTicks.Capture(),
                ReplayLengthTicks = replayLengthTicks.Capture(),
                RetainedMagnitude = retainedMagnitude.Capture(),
                AdoptedMagnitude = adoptedMagnitude.Capture(),
                TeleportMagnitude = teleportMagnitude.Capture(),
                RuntimeAllocatedBytes = runtimeAllocatedBytes.Capture(),
                PresentationAllocatedBytes = presentationAllocatedBytes.Capture(),
                RttMilliseconds = rttMilliseconds.Capture(),
            };
        }

        private void CloseUnderrun()
        {
            // Safe to call repeatedly; only an open episode is recorded.
            if (!underrunActive)
            {
                return;
            }

            underrunDurationMilliseconds.Add(currentUnderrunSeconds * 1000d);
            underrunActive = false;
            currentUnderrunSeconds = 0d;
        }

        private static bool IsSequenceAfter(uint candidate, uint previous)
        {
            // Wrap-aware ordering: candidate 1 after 0xFFFFFFFF differs by 2, which is positive,
            // so it counts as after. Values exactly half the range apart cast to int.MinValue and
            // count as after in neither direction.
            return candidate != previous && (int)(candidate - previous) > 0;
        }

        private static bool IsFiniteNonNegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }

        private static bool IsFinitePositive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
        }
    }

    /// <summary>
    /// Allocation-free mean, maximum, and independent P50/P95/P99 stream. Count and sum are exact;
    /// quantiles use the P-square estimator and are deliberately kept separate from each other.
    /// </summary>
    internal sealed class PlayableOnlineStreamingMetric
    {
        /// <summary>
        /// Each estimator receives every value on its own, so the three quantiles never influence
        /// each other.
        /// </summary>
        private readonly PlayableOnlineP2Quantile p50 = new PlayableOnlineP2Quantile(0.50d);
        private readonly PlayableOnlineP2Quantile p95 = new PlayableOnlineP2Quantile(0.95d);
        private readonly PlayableOnlineP2Quantile p99 = new PlayableOnlineP2Quantile(0.99d);

        private long count;
        private double sum;
        /// <summary>
        /// Starts at 0 but the first value always replaces it, so a stream of negative values
        /// reports its true maximum.
        /// </summary>
        private double maximum;

        public void Reset()
        {
            count = 0L;
            sum = 0d;
            maximum = 0d;
            p50.Reset();
            p95.Reset();
            p99.Reset();
        }

        public void Add(double value)
        {
            // Non-finite values are dropped before they reach the count, sum or estimators.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            count++;
            sum += value;
            if (count == 1L || value > maximum)
            {
                maximum = value;
            }

            p50.Add(value);
            p95.Add(value);
            p99.Add(value);
        }

        public void AddNonNegativeFinite(double value)
        {
            // Also rejects negatives, for callers whose input comes unchecked from outside.
            if (value < 0d || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            Add(value);
        }

        public PlayableOnlineMetricSummary Capture()
        {
            // An empty metric reports 0 for mean and maximum, while the quantiles are taken
            // directly from the estimators.
            return new PlayableOnlineMetricSummary
            {
                Count = count,
                Mean = count == 0L ? 0d : sum / count,
                Maximum = count == 0L ? 0d : maximum,
                P50 = p50.Value,
                P95 = p95.Value,
                P99 = p99.Value,
            };
        }
    }
}
