/*
 * Paces a fractional render tick behind the newest ready server tick so snapshots can be presented
 * smoothly. It chooses a target cushion from recent arrival statistics, using either the
 * arrival-jitter ("historique") or the newest-tick lag ("retard") estimator. Each Advance call
 * compares the current cushion with that target and chooses a playback rate of 0, 0.95, 1.0 or
 * 1.075. ObserveReadySnapshot feeds the jitter statistics and watches the sequence-to-tick
 * cadence, switching the snapshot interval once a different supported rate is confirmed. A public
 * instance owns a second, shadow instance that receives the same snapshots, frames and levers but
 * never ConfigureEstimator, so it keeps the historique estimator and supplies the FloorRule*
 * values when the primary runs retard.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.Net.Skeleton
{
    // The presentation-only cushion between snapshot arrivals and the replicated world.
    public sealed class PlayableOnlineAdaptivePresentationClock
    {
        /// <summary>
        /// Delay bounds in snapshot intervals: the minimum feeds BaseMinimumDelayTicks (the span
        /// Advance requires), the initial value gives FixedDelayTicks (two cushion units) and the
        /// maximum scales the arrival quantum in MaximumDelayTicks.
        /// </summary>
        public const double MinimumDelaySnapshotIntervals = 1.0d;
        public const double InitialDelaySnapshotIntervals = 2.0d;
        public const double MaximumDelaySnapshotIntervals = 4.0d;
        /// <summary>
        /// Default safety margin added to the statistical target; ConfigureEstimator may replace it
        /// with anything from 0 to MaximumSafetyMarginMilliseconds.
        /// </summary>
        public const double SafetyMarginMilliseconds = 12.0d;
        public const double ArrivalJitterWindowSeconds = 5.0d;
        /// <summary>
        /// Rates chosen when the cushion is below or above target by more than the deadband; the
        /// rate reported after a capped advance can differ.
        /// </summary>
        public const double SlowPlaybackRate = 0.95d;
        public const double FastPlaybackRate = 1.075d;
        /// <summary>
        /// Server ticks per second, so one tick is 1000 / 60 ≈ 16.67 ms; all millisecond and second
        /// conversions here divide or multiply by this.
        /// </summary>
        public const double TickRate = 60.0d;

        /// <summary>
        /// Samples needed inside the window before a statistical target replaces the fixed delay;
        /// lean mode requires LeanMinimumPercentileSamples instead.
        /// </summary>
        private const int MinimumJitterSamples = 8;
        private const int LeanMinimumPercentileSamples = 32;
        private const int ArrivalJitterWindowCapacity = 512;
        /// <summary>
        /// Arrival samples whose jitter magnitude exceeds this many seconds are discarded rather
        /// than stored.
        /// </summary>
        private const double MaximumTimingSampleSeconds = 60.0d;
        /// <summary>
        /// Used as a general comparison tolerance for ticks and seconds as well as milliseconds, so
        /// tiny floating-point residues do not flip a branch.
        /// </summary>
        private const double NegligibleArrivalJitterMilliseconds = 0.000001d;
        /// <summary>
        /// A decrease needs the target key stable for this long, and the same span since the last
        /// underrun; lean mode uses the shorter Lean values.
        /// </summary>
        private const double StableBeforeDecreaseSeconds = 7.5d;
        private const double DecreaseIntervalSeconds = 3.0d;
        private const double LeanStableBeforeDecreaseSeconds = 1.0d;
        private const double LeanDecreaseIntervalSeconds = 0.5d;
        /// <summary>
        /// A frame longer than this, or a gap this long between Advance calls, resets the
        /// measurements; it is also the rate at which clean frames drain persistentUnderrunSeconds.
        /// </summary>
        private const double LocalHitchSeconds = 0.25d;
        private const double PersistentUnderrunSeconds = 1.0d;
        /// <summary>
        /// While underrunning, each 0.1 s of starvation can raise the target by
        /// DelayAdjustmentSnapshotIntervals of a cushion unit.
        /// </summary>
        private const double UnderrunRaiseIntervalSeconds = 0.1d;
        /// <summary>
        /// Half-width of the band around the target where playback stays at 1.0; at a 3-tick unit
        /// this is 0.5 tick.
        /// </summary>
        private const double OccupancyDeadbandSnapshotIntervals = 1.0d / 6.0d;
        private const double DelayAdjustmentSnapshotIntervals = 1.0d / 3.0d;
        private const int MinimumArrivalQuantumSamples = 4;
        /// <summary>
        /// The measured arrival quantum never exceeds 6 ticks, however large the newest-tick jumps
        /// are.
        /// </summary>
        private const double MaximumArrivalQuantumTicks = 6.0d;
        private const int ArrivalQuantumWindowCapacity = 128;

        /// <summary>
        /// With the fractional cushion, targets round up to multiples of 1/8 tick instead of whole
        /// ticks.
        /// </summary>
        public const double FractionalCushionGridTicks = 0.125d;
        /// <summary>
        /// 120 ms is 7.2 ticks; when the cap applies, MaximumDelayTicks and FixedDelayTicks cannot
        /// exceed it.
        /// </summary>
        public const double CushionCapMilliseconds = 120.0d;
        private bool fractionalCushionEnabled;
        private bool cushionCapAt20HzEnabled;

        /// <summary>
        /// Minimum spacing between lag samples and the percentile read from them, passed to the lag
        /// metric.
        /// </summary>
        public const double NewestLagSampleSpacingSeconds = 0.004d;
        private const int NewestLagWindowCapacity = 1280;
        public const double NewestLagPercentile = 0.97d;
        /// <summary>
        /// Only ConfigureEstimator changes this, and it is not forwarded to historiqueShadow, so
        /// the shadow keeps this default.
        /// </summary>
        private PlayableOnlineCushionEstimator cushionEstimator = PlayableOnlineCushionEstimator.Historique;
        public const double MaximumSafetyMarginMilliseconds = 50.0d;

        /// <summary>
        /// recentKeySeenAtSeconds has one slot per whole tick level 0..32; keys above 32 ticks only
        /// stamp up to the last slot.
        /// </summary>
        private const int RecentKeyLevels = 33;
        /// <summary>
        /// Ring buffer of server ticks seen by the shadow, used to pick the shadow's own oldest
        /// ready tick; null when the instance has no shadow.
        /// </summary>
        private const int ShadowBufferCapacity = 576;
        private readonly PlayableOnlineAdaptivePresentationClock historiqueShadow;
        private readonly uint[] shadowBufferTicks;
        private int shadowBufferHead;
        private int shadowBufferCount;

        /// <summary>
        /// Absolute deviation, in milliseconds, between the wall-clock gap of consecutive raw
        /// arrivals and the server-time gap they cover.
        /// </summary>
        private readonly PlayableOnlineRecentPercentileMetric arrivalJitterMilliseconds =
            new PlayableOnlineRecentPercentileMetric(
                ArrivalJitterWindowCapacity,
                ArrivalJitterWindowSeconds);
        /// <summary>
        /// Size, in ticks, of each forward jump of the newest ready tick; its P95 defines the
        /// effective arrival quantum.
        /// </summary>
        private readonly PlayableOnlineRecentPercentileMetric newestAdvanceTicks =
            new PlayableOnlineRecentPercentileMetric(
                ArrivalQuantumWindowCapacity,
                ArrivalJitterWindowSeconds);
        /// <summary>
        /// Both values are set only through ConfigureEstimator; the floor is always 1 under
        /// historique and between 0 and 1 under retard.
        /// </summary>
        private double safetyMarginMilliseconds = SafetyMarginMilliseconds;
        private double floorSnapshotIntervals = MinimumDelaySnapshotIntervals;
        /// <summary>
        /// Local clock in ticks minus the newest ready tick, sampled every Advance; the retard
        /// estimator reads its spread above the median.
        /// </summary>
        private readonly PlayableOnlineRecentLagMetric newestLagTicks =
            new PlayableOnlineRecentLagMetric(
                NewestLagWindowCapacity,
                ArrivalJitterWindowSeconds,
                NewestLagPercentile,
                NewestLagSampleSpacingSeconds);
        /// <summary>
        /// For each whole tick level, the last time a retard key at or above that level was noted;
        /// negative infinity means never since the last forget.
        /// </summary>
        private readonly double[] recentKeySeenAtSeconds = new double[RecentKeyLevels];
        private bool initialized;
        private bool leanModeEnabled;
        /// <summary>
        /// Highest render tick the shadow has reported, used to prune the shadow buffer; -1 when
        /// the buffer was cleared.
        /// </summary>
        private double shadowLastRenderTick = -1.0d;
        private double renderTick = -1.0d;
        private double lastAdvanceAtSeconds;
        private double targetDelayTicks;
        private double stableStatisticalTarget;
        private double stableStatisticalKey;
        private double fractionalHeldTarget;
        private double fractionalEstablishedKey;
        private double stableStatisticalTargetSince;
        private double lastDecreaseAtSeconds;
        private double lastUnderrunAtSeconds;
        private int consecutiveUnderrunFrames;
        private double persistentUnderrunSeconds;
        private double underrunRaiseAccumulatorSeconds;
        private bool connectionDegraded;
        private bool hasReadySnapshot;
        private uint lastReadySnapshotSequence;
        private uint lastReadyServerTick;
        private double snapshotIntervalTicks;
        private bool cadenceDiscontinuityPending;
        private int cadenceIntervalsSinceDiscontinuity;
        private int currentCadenceRecoveryStreak;
        private int cadence20MatchStreak;
        private int cadence30MatchStreak;
        private int cadence40MatchStreak;
        private int cadence60MatchStreak;
        private bool snapshotCadenceChanged;
        private bool hasRawSnapshotArrival;
        private uint previousRawServerTick;
        private double previousRawArrivalSeconds;
        private double latestObservationSeconds;
        private bool hasNewestReadyProgress;
        private uint newestReadyProgressTick;
        private double newestReadyProgressAtSeconds;

        public PlayableOnlineAdaptivePresentationClock(
            double nowSeconds = 0.0d,
            int initialSnapshotRateHz = PlayableOnlineSnapshotRate.DefaultRateHz,
            bool leanModeEnabled = false)
            : this(
                nowSeconds,
                initialSnapshotRateHz,
                leanModeEnabled,
                true)
        {
        }

        /// <summary>
        /// The shadow is built with withHistoriqueShadow false, so only one level of nesting exists
        /// and shadow-only branches test for null.
        /// </summary>
        private PlayableOnlineAdaptivePresentationClock(
            double nowSeconds,
            int initialSnapshotRateHz,
            bool leanModeEnabled,
            bool withHistoriqueShadow)
        {
            // Interval and lean mode are assigned before ResetState because FixedDelayTicks, which
            // seeds the target, depends on both.
            snapshotIntervalTicks =
                PlayableOnlineSnapshotRate.IntervalTicks(initialSnapshotRateHz);
            this.leanModeEnabled = leanModeEnabled;
            if (withHistoriqueShadow)
            {
                historiqueShadow = new PlayableOnlineAdaptivePresentationClock(
                    nowSeconds,
                    initialSnapshotRateHz,
                    leanModeEnabled,
                    false);
                shadowBufferTicks = new uint[ShadowBufferCapacity];
            }
            ResetState(nowSeconds, false);
        }

        public bool Initialized
        {
            get { return initialized; }
        }

        public double RenderTick
        {
            get { return renderTick; }
        }

        public double TargetDelayTicks
        {
            get { return targetDelayTicks; }
        }

        public double StatisticalTargetTicks
        {
            get { return stableStatisticalTarget; }
        }

        public bool LeanModeEnabled
        {
            get { return leanModeEnabled; }
        }

        public double SnapshotIntervalTicks
        {
            get { return snapshotIntervalTicks; }
        }

        public double SnapshotIntervalMilliseconds
        {
            get
            {
                return snapshotIntervalTicks * 1000.0d / TickRate;
            }
        }

        public double ObservedSnapshotRateHz
        {
            get { return TickRate / snapshotIntervalTicks; }
        }

        public bool SnapshotCadenceChanged
        {
            get { return snapshotCadenceChanged; }
        }

        /// <summary>
        /// Starts from the snapshot interval and, with enough samples, rises to the P95 newest-tick
        /// jump capped at 6: at a 3-tick interval a P95 of 4 gives 4, a P95 of 8 gives 6, and a P95
        /// of 2 still gives 3.
        /// </summary>
        private double EffectiveArrivalQuantumTicks
        {
            get
            {
                double quantum = snapshotIntervalTicks;
                int minimumSamples = leanModeEnabled
                    ? LeanMinimumPercentileSamples
                    : MinimumArrivalQuantumSamples;
                if (newestAdvanceTicks.Count(latestObservationSeconds) >= minimumSamples)
                {
                    quantum = Math.Max(quantum, Math.Min(
                        newestAdvanceTicks.P95(latestObservationSeconds),
                        MaximumArrivalQuantumTicks));
                }
                return quantum;
            }
        }

        public double ArrivalQuantumTicks
        {
            get { return EffectiveArrivalQuantumTicks; }
        }

        // The retard estimator uses the native broadcast cadence; the historique
        // estimator uses the observed arrival quantum.
        private double CushionUnitTicks
        {
            get
            {
                return cushionEstimator == PlayableOnlineCushionEstimator.Retard
                    ? snapshotIntervalTicks
                    : EffectiveArrivalQuantumTicks;
            }
        }

        public PlayableOnlineCushionEstimator CushionEstimator
        {
            get { return cushionEstimator; }
        }

        public double CushionSafetyMarginMilliseconds
        {
            get { return safetyMarginMilliseconds; }
        }

        public double FloorSnapshotIntervals
        {
            get { return floorSnapshotIntervals; }
        }

        public double NewestLagSpreadTicks
        {
            get { return newestLagTicks.PercentileAboveMedian(latestObservationSeconds); }
        }

        /// <summary>
        /// True when the historique-side target has come down to its minimum, within the tolerance.
        /// </summary>
        public bool CushionAtFloor
        {
            get { return FloorRuleTargetDelayTicks <= FloorRuleMinimumDelayTicks + NegligibleArrivalJitterMilliseconds; }
        }

        public double FloorRuleTargetDelayTicks
        {
            get { return FloorRuleClock.targetDelayTicks; }
        }

        public double FloorRuleMinimumDelayTicks
        {
            get { return FloorRuleClock.MinimumDelayTicks; }
        }

        public double FloorRuleRenderTick
        {
            get { return FloorRuleClock.renderTick; }
        }

        /// <summary>
        /// Under retard with a shadow, the historique figures come from the shadow; otherwise this
        /// instance already is the historique clock.
        /// </summary>
        private PlayableOnlineAdaptivePresentationClock FloorRuleClock
        {
            get
            {
                return cushionEstimator == PlayableOnlineCushionEstimator.Historique || historiqueShadow == null
                    ? this
                    : historiqueShadow;
            }
        }

        /// <summary>
        /// Validates the margin to 0..50 ms and the floor to 0..1, with historique allowing only
        /// exactly 1. Returns false and keeps all state when nothing differs; otherwise it clears
        /// measurements, keeping the render tick once initialized.
        /// </summary>
        public bool ConfigureEstimator(
            PlayableOnlineCushionEstimator estimator,
            double marginMilliseconds,
            double floorIntervals,
            double nowSeconds)
        {
            if (estimator != PlayableOnlineCushionEstimator.Historique &&
                estimator != PlayableOnlineCushionEstimator.Retard)
            {
                throw new ArgumentOutOfRangeException("estimator");
            }
            if (double.IsNaN(marginMilliseconds) ||
                double.IsInfinity(marginMilliseconds) ||
                marginMilliseconds < 0.0d ||
                marginMilliseconds > MaximumSafetyMarginMilliseconds)
            {
                throw new ArgumentOutOfRangeException("marginMilliseconds");
            }
            if (double.IsNaN(floorIntervals) || floorIntervals < 0.0d || floorIntervals > 1.0d ||
                (estimator == PlayableOnlineCushionEstimator.Historique && floorIntervals != 1.0d))
            {
                throw new ArgumentOutOfRangeException("floorIntervals");
            }
            if (cushionEstimator == estimator &&
                safetyMarginMilliseconds == marginMilliseconds &&
                floorSnapshotIntervals == floorIntervals)
            {
                return false;
            }
            cushionEstimator = estimator;
            safetyMarginMilliseconds = marginMilliseconds;
            floorSnapshotIntervals = floorIntervals;
            ResetState(nowSeconds, initialized);
            return true;
        }

        private double BaseMinimumDelayTicks
        {
            get { return snapshotIntervalTicks * MinimumDelaySnapshotIntervals; }
        }

        /// <summary>
        /// Two cushion units, e.g. 6 ticks at a 3-tick unit; when the cap applies it is limited to
        /// MaximumDelayTicks, so 12 would become 7.2.
        /// </summary>
        public double FixedDelayTicks
        {
            get
            {
                double fixedTicks = CushionUnitTicks * InitialDelaySnapshotIntervals;
                return CushionCapApplies
                    ? Math.Min(fixedTicks, MaximumDelayTicks)
                    : fixedTicks;
            }
        }

        /// <summary>
        /// E.g. a retard floor of 0.5 on a 3-tick interval gives 1.5 ticks; historique always gives
        /// one arrival quantum.
        /// </summary>
        public double MinimumDelayTicks
        {
            get { return CushionUnitTicks * floorSnapshotIntervals; }
        }

        public double MaximumDelayTicks
        {
            get
            {
                // Four arrival quanta, e.g. 12 ticks at a 3-tick quantum; with the cap, min(12,
                // 7.2) = 7.2, raised back up to MinimumDelayTicks if that is higher.
                double cap = EffectiveArrivalQuantumTicks * MaximumDelaySnapshotIntervals;
                // The cap never lowers the maximum below the floor.
                return CushionCapApplies
                    ? Math.Max(MinimumDelayTicks, Math.Min(cap, CushionCapTicks))
                    : cap;
            }
        }

        public static double CushionCapTicks
        {
            get
            {
                return CushionCapMilliseconds * TickRate / 1000.0d;
            }
        }

        public bool FractionalCushionEnabled
        {
            get { return fractionalCushionEnabled; }
        }

        public bool CushionCapAt20HzEnabled
        {
            get { return cushionCapAt20HzEnabled; }
        }

        /// <summary>
        /// Despite the name, this holds at any snapshot interval longer than one tick, i.e. every
        /// cadence except one snapshot per tick.
        /// </summary>
        private bool CushionCapApplies
        {
            get { return cushionCapAt20HzEnabled && snapshotIntervalTicks > 1.000001d; }
        }

        /// <summary>
        /// The levers are forwarded to the shadow before the no-change check, so the shadow is
        /// updated even when this instance returns false. A real change clears measurements but
        /// keeps the render tick once initialized.
        /// </summary>
        public bool ConfigureCushionLevers(
            bool fractionalCushion,
            bool cushionCapAt20Hz,
            double nowSeconds)
        {
            if (historiqueShadow != null)
            {
                historiqueShadow.ConfigureCushionLevers(
                    fractionalCushion,
                    cushionCapAt20Hz,
                    nowSeconds);
            }
            if (fractionalCushionEnabled == fractionalCushion &&
                cushionCapAt20HzEnabled == cushionCapAt20Hz)
            {
                return false;
            }
            fractionalCushionEnabled = fractionalCushion;
            cushionCapAt20HzEnabled = cushionCapAt20Hz;
            ResetState(nowSeconds, initialized);
            return true;
        }

        public bool ConnectionDegraded
        {
            get { return connectionDegraded; }
        }

        public double ArrivalJitterP95Milliseconds
        {
            get { return arrivalJitterMilliseconds.P95(latestObservationSeconds); }
        }

        /// <summary>
        /// Absent means on; exactly "0" or "1" are accepted; any other text returns false with
        /// enabled set to false.
        /// </summary>
        public static bool TryParseSwitch(string rawValue, out bool enabled)
        {
            enabled = true;
            if (rawValue == null)
            {
                return true;
            }
            if (string.Equals(rawValue, "0", StringComparison.Ordinal))
            {
                enabled = false;
                return true;
            }
            if (string.Equals(rawValue, "1", StringComparison.Ordinal))
            {
                return true;
            }
            enabled = false;
            return false;
        }

        /// <summary>
        /// Unlike TryParseSwitch, absent means off; any text other than "0" or "1" returns false
        /// with enabled false.
        /// </summary>
        public static bool TryParseLeanSwitch(string rawValue, out bool enabled)
        {
            enabled = false;
            if (rawValue == null || string.Equals(rawValue, "0", StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(rawValue, "1", StringComparison.Ordinal))
            {
                enabled = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A real change restarts presentation entirely: the render tick is dropped and the next
        /// Advance re-seats it.
        /// </summary>
        public void ConfigureLeanMode(bool enabled, double nowSeconds)
        {
            if (historiqueShadow != null)
            {
                historiqueShadow.ConfigureLeanMode(enabled, nowSeconds);
            }
            if (leanModeEnabled == enabled)
            {
                return;
            }
            leanModeEnabled = enabled;
            ResetState(nowSeconds, false);
        }

        /// <summary>
        /// Applied unconditionally, even for the current rate, and always drops the render tick,
        /// unlike the cadence-driven switch in ApplySnapshotInterval.
        /// </summary>
        public void ConfigureSnapshotRate(int rateHz, double nowSeconds)
        {
            if (historiqueShadow != null)
            {
                historiqueShadow.ConfigureSnapshotRate(rateHz, nowSeconds);
            }
            snapshotIntervalTicks = PlayableOnlineSnapshotRate.IntervalTicks(rateHz);
            ResetState(nowSeconds, false);
        }

        /// <summary>
        /// The shadow buffer is emptied only on a full reset; a reset that keeps the render tick
        /// keeps the buffered ticks as well.
        /// </summary>
        public void Reset(double nowSeconds, bool preserveRenderTick)
        {
            ResetState(nowSeconds, preserveRenderTick);
            if (historiqueShadow != null)
            {
                historiqueShadow.Reset(nowSeconds, preserveRenderTick);
                if (!preserveRenderTick)
                {
                    shadowBufferHead = 0;
                    shadowBufferCount = 0;
                    shadowLastRenderTick = -1.0d;
                }
            }
        }

        private void ResetState(double nowSeconds, bool preserveRenderTick)
        {
            // Bad timestamps fall back to 0 so the stability and decrease timers always start from
            // a finite value.
            if (!IsFiniteNonNegative(nowSeconds))
            {
                nowSeconds = 0.0d;
            }

            // Read before the metrics are cleared: under historique, FixedDelayTicks follows the
            // measured arrival quantum, which falls back to the snapshot interval once
            // newestAdvanceTicks is empty. Outside lean mode the restart keeps the old quantum,
            // e.g. 2 × 5 = 10 ticks; lean mode rereads it after clearing and gets 2 × 3 = 6.
            double fixedDelayTicks = FixedDelayTicks;
            arrivalJitterMilliseconds.Reset();
            newestAdvanceTicks.Reset();
            newestLagTicks.Reset();
            double startingTarget = leanModeEnabled ? FixedDelayTicks : fixedDelayTicks;
            if (!preserveRenderTick)
            {
                // With initialized false, the next Advance recomputes renderTick from the newest
                // ready tick instead of continuing.
                initialized = false;
                renderTick = -1.0d;
            }
            // All target copies restart equal, so no decrease and no fractional hold carries over
            // from before the reset.
            targetDelayTicks = startingTarget;
            stableStatisticalTarget = startingTarget;
            stableStatisticalKey = startingTarget;
            fractionalHeldTarget = startingTarget;
            fractionalEstablishedKey = startingTarget;
            ForgetRecentKeys();
            stableStatisticalTargetSince = nowSeconds;
            lastDecreaseAtSeconds = nowSeconds;
            lastUnderrunAtSeconds = nowSeconds;
            lastAdvanceAtSeconds = nowSeconds;
            consecutiveUnderrunFrames = 0;
            persistentUnderrunSeconds = 0.0d;
            underrunRaiseAccumulatorSeconds = 0.0d;
            connectionDegraded = false;
            hasReadySnapshot = false;
            lastReadySnapshotSequence = 0U;
            lastReadyServerTick = 0U;
            ResetCadenceObservation();
            snapshotCadenceChanged = false;
            hasRawSnapshotArrival = false;
            previousRawServerTick = 0U;
            previousRawArrivalSeconds = 0.0d;
            latestObservationSeconds = nowSeconds;
            hasNewestReadyProgress = false;
            newestReadyProgressTick = 0U;
            newestReadyProgressAtSeconds = nowSeconds;
        }

        /// <summary>
        /// Shadow bookkeeping happens before validation; the buffer only skips zero ticks. Invalid
        /// input returns false and changes nothing here. Returns true only when a backwards step or
        /// a failed cadence recovery cleared the measurements.
        /// </summary>
        public bool ObserveReadySnapshot(
            uint snapshotSequence,
            uint serverTick,
            double rawReceivedAtSeconds,
            double readyAtSeconds)
        {
            if (historiqueShadow != null)
            {
                historiqueShadow.ObserveReadySnapshot(
                    snapshotSequence,
                    serverTick,
                    rawReceivedAtSeconds,
                    readyAtSeconds);
                RecordShadowBufferTick(serverTick);
            }

            if (snapshotSequence == 0U || serverTick == 0U ||
                !IsFiniteNonNegative(rawReceivedAtSeconds) ||
                !IsFiniteNonNegative(readyAtSeconds) ||
                readyAtSeconds < rawReceivedAtSeconds)
            {
                return false;
            }

            // Cleared on every accepted call, so SnapshotCadenceChanged reports only whether this
            // call switched the interval.
            snapshotCadenceChanged = false;
            bool resetByDiscontinuity = false;
            if (hasReadySnapshot)
            {
                // Any sequence or tick that does not increase is treated as a discontinuity, not
                // as a stale snapshot to ignore.
                if (snapshotSequence <= lastReadySnapshotSequence ||
                    serverTick <= lastReadyServerTick)
                {
                    // Reset only our measurement history; never the presentation time.
                    ResetState(readyAtSeconds, true);
                    resetByDiscontinuity = true;
                }
                else
                {
                    bool resetByCadence;
                    snapshotCadenceChanged = ObserveSnapshotCadence(
                        lastReadySnapshotSequence,
                        lastReadyServerTick,
                        snapshotSequence,
                        serverTick,
                        out resetByCadence);
                    if (resetByCadence)
                    {
                        ResetState(readyAtSeconds, true);
                        resetByDiscontinuity = true;
                    }
                }
            }

            // After a reset hasRawSnapshotArrival is false, so no jitter sample spans a
            // discontinuity. Example: ticks 300 to 303 cover 0.05 s; if the arrivals were 0.07 s
            // apart, 20 ms is stored.
            if (hasRawSnapshotArrival && serverTick > previousRawServerTick)
            {
                double serverTicks =
                    (serverTick - previousRawServerTick) / TickRate;
                double arrivalSeconds =
                    rawReceivedAtSeconds - previousRawArrivalSeconds;
                double jitterSeconds = arrivalSeconds - serverTicks;
                if (arrivalSeconds >= 0.0d &&
                    Math.Abs(jitterSeconds) <= MaximumTimingSampleSeconds)
                {
                    arrivalJitterMilliseconds.Add(
                        readyAtSeconds,
                        Math.Abs(jitterSeconds) * 1000.0d);
                }
            }

            hasRawSnapshotArrival = true;
            previousRawServerTick = serverTick;
            previousRawArrivalSeconds = rawReceivedAtSeconds;
            // Kept monotonic; the public metric properties evaluate their windows at this time.
            latestObservationSeconds = Math.Max(latestObservationSeconds, readyAtSeconds);
            hasReadySnapshot = true;
            lastReadySnapshotSequence = snapshotSequence;
            lastReadyServerTick = serverTick;
            return resetByDiscontinuity;
        }

        /// <summary>
        /// Callers must supply at least one snapshot interval of ready ticks: at a 3-tick interval,
        /// oldest 100 with newest 102 throws. Timestamps must be finite and non-negative.
        /// </summary>
        public PlayableOnlinePresentationClockStep Advance(
            uint oldestReadyServerTick,
            uint newestReadyServerTick,
            double nowSeconds,
            double frameSeconds)
        {
            if (oldestReadyServerTick == 0U || newestReadyServerTick < oldestReadyServerTick ||
                (double)(newestReadyServerTick - oldestReadyServerTick) + NegligibleArrivalJitterMilliseconds < BaseMinimumDelayTicks ||
                !IsFiniteNonNegative(nowSeconds) || !IsFiniteNonNegative(frameSeconds))
            {
                throw new ArgumentOutOfRangeException("presentation-clock-input");
            }

            // The shadow advances first with its own choice of oldest tick, so its own validation
            // is not tripped by the primary's range.
            if (historiqueShadow != null)
            {
                AdvanceHistoriqueShadow(
                    oldestReadyServerTick,
                    newestReadyServerTick,
                    nowSeconds,
                    frameSeconds);
            }

            // A long frame or a long silence between calls clears the statistics but keeps the
            // render tick, and that frame advances by zero.
            bool reset = frameSeconds > LocalHitchSeconds ||
                (initialized && nowSeconds - lastAdvanceAtSeconds > LocalHitchSeconds);
            if (reset)
            {
                ResetState(nowSeconds, true);
            }
            double presentationSeconds = reset ? 0.0d : frameSeconds;
            // Records the size of each forward jump of the newest ready tick, e.g. 100 to 104
            // gives 4. A backward change records nothing but still restarts the progress clock
            // used for the overdue check.
            if (!hasNewestReadyProgress ||
                newestReadyServerTick != newestReadyProgressTick)
            {
                if (hasNewestReadyProgress && newestReadyServerTick > newestReadyProgressTick)
                {
                    newestAdvanceTicks.Add(
                        nowSeconds,
                        newestReadyServerTick - newestReadyProgressTick);
                }
                hasNewestReadyProgress = true;
                newestReadyProgressTick = newestReadyServerTick;
                newestReadyProgressAtSeconds = nowSeconds;
            }
            // The retard estimator's raw signal: how far this peer's clock sits past
            // the newest ready tick, in ticks.
            newestLagTicks.Add(nowSeconds, nowSeconds * TickRate - (double)newestReadyServerTick);

            if (!initialized)
            {
                // First frame after a full reset: seat the render tick one target behind newest,
                // inside the ready range. Example: newest 130, target 6, oldest 120 gives 124;
                // with oldest 127 it gives 127. The step reports rate 0.
                renderTick = (double)newestReadyServerTick - targetDelayTicks;
                if (renderTick < oldestReadyServerTick)
                {
                    renderTick = oldestReadyServerTick;
                }
                if (renderTick > newestReadyServerTick)
                {
                    renderTick = newestReadyServerTick;
                }
                initialized = true;
                lastAdvanceAtSeconds = nowSeconds;
                return CreateStep(
                    newestReadyServerTick,
                    0.0d,
                    false,
                    false,
                    false,
                    reset);
            }

            // The target may rise or fall here, before the cushion is compared with it.
            bool targetChanged = UpdateStatisticalTarget(nowSeconds);
            double effectiveDelayTicks =
                (double)newestReadyServerTick - renderTick;
            double previewTicks = presentationSeconds * TickRate;
            // The cushion left after consuming this frame at normal speed. Example: target 6,
            // deadband 0.5, newest 130, render 123, one frame of 1/60 s gives 7 − 1 = 6, inside
            // the band, so rate 1.0; render 125 gives 4, below 5.5, so 0.95.
            double occupancyErrorTicks = effectiveDelayTicks - previewTicks;
            double arrivalQuantumTicks = EffectiveArrivalQuantumTicks;
            double cushionUnitTicks = CushionUnitTicks;
            // Never keeps more than the buffered span in reserve, so a short buffer does not force
            // a permanent pause.
            double minimumTicks =
                Math.Min(MinimumDelayTicks, newestReadyServerTick - oldestReadyServerTick);
            double deadbandTicks = cushionUnitTicks * OccupancyDeadbandSnapshotIntervals;
            double playbackRate = 1.0d;
            // At or under the minimum cushion presentation pauses outright.
            if (effectiveDelayTicks <= minimumTicks + NegligibleArrivalJitterMilliseconds)
            {
                playbackRate = 0.0d;
            }
            else if (occupancyErrorTicks < targetDelayTicks - deadbandTicks)
            {
                playbackRate = SlowPlaybackRate;
            }
            else if (occupancyErrorTicks > targetDelayTicks + deadbandTicks)
            {
                playbackRate = FastPlaybackRate;
            }

            double advanceTicks = previewTicks * playbackRate;
            // The render tick may advance only up to minimumTicks behind newest; anything beyond
            // is cut off.
            double availableTicks = newestReadyServerTick - minimumTicks;
            double maximumAdvanceTicks =
                Math.Max(0.0d, availableTicks - renderTick);
            // Underrun needs three things together: a positive frame, an advance blocked by the
            // available ticks, and no new newest tick for longer than one arrival quantum.
            bool upstreamDrought = maximumAdvanceTicks <= NegligibleArrivalJitterMilliseconds ||
                advanceTicks > maximumAdvanceTicks + NegligibleArrivalJitterMilliseconds;
            double arrivalQuantumSeconds = arrivalQuantumTicks / TickRate;
            bool nextArrivalOverdue = nowSeconds - newestReadyProgressAtSeconds >
                arrivalQuantumSeconds + NegligibleArrivalJitterMilliseconds;
            bool underrun = frameSeconds > 0.0d && upstreamDrought && nextArrivalOverdue;
            double effectiveAdvanceTicks = Math.Min(advanceTicks, maximumAdvanceTicks);

            // Block when no ready tick exists ahead; otherwise hold a
            // non-negative cushion instead of briefly overshooting it.
            double nextRenderTick = renderTick + effectiveAdvanceTicks;
            if (nextRenderTick < renderTick)
            {
                nextRenderTick = renderTick;
            }
            // If the ready range has moved past the render tick, presentation jumps forward to the
            // oldest ready tick.
            if (nextRenderTick < oldestReadyServerTick)
            {
                nextRenderTick = oldestReadyServerTick;
            }
            renderTick = nextRenderTick;
            // Reports the rate actually achieved after capping, e.g. 0.4 of 1 previewed tick gives
            // 0.4; with no elapsed preview the chosen rate is kept.
            if (previewTicks > NegligibleArrivalJitterMilliseconds)
            {
                playbackRate = effectiveAdvanceTicks / previewTicks;
            }
            lastAdvanceAtSeconds = nowSeconds;
            latestObservationSeconds = Math.Max(latestObservationSeconds, nowSeconds);

            bool degradedChanged = false;
            // The accumulator counts the first underrun frame too, so once the second consecutive
            // frame arrives, each full 0.1 s gained one raise. At a 3-tick unit each raise is 1
            // tick, stopping at MaximumDelayTicks.
            if (underrun)
            {
                consecutiveUnderrunFrames++;
                lastUnderrunAtSeconds = nowSeconds;
                persistentUnderrunSeconds += frameSeconds;
                underrunRaiseAccumulatorSeconds += frameSeconds;

                // A delayed snapshot first pauses. The first transient underrun does
                // not raise delay; sustained starvation raises a third of a cushion
                // unit for each 100 ms of underrun, never above the maximum delay.
                while (consecutiveUnderrunFrames >= 2 &&
                    targetDelayTicks < MaximumDelayTicks - NegligibleArrivalJitterMilliseconds &&
                    underrunRaiseAccumulatorSeconds >= UnderrunRaiseIntervalSeconds)
                {
                    targetDelayTicks =
                        Math.Min(MaximumDelayTicks, targetDelayTicks + cushionUnitTicks * DelayAdjustmentSnapshotIntervals);
                    underrunRaiseAccumulatorSeconds -= UnderrunRaiseIntervalSeconds;
                    targetChanged = true;
                }
                // After 1 s of net underrun the connection is marked degraded; only ResetState
                // clears that flag.
                if (persistentUnderrunSeconds >= PersistentUnderrunSeconds &&
                    !connectionDegraded)
                {
                    connectionDegraded = true;
                    degradedChanged = true;
                }
            }
            else
            {
                // Clean frames drain the persistent total at a quarter of their duration: 0.4 s of
                // accumulated underrun needs 1.6 s of clean frames.
                consecutiveUnderrunFrames = 0;
                underrunRaiseAccumulatorSeconds = 0.0d;
                persistentUnderrunSeconds = Math.Max(
                    0.0d,
                    persistentUnderrunSeconds -
                        frameSeconds * LocalHitchSeconds);
            }

            return CreateStep(
                newestReadyServerTick,
                playbackRate,
                underrun,
                targetChanged,
                degradedChanged,
                reset);
        }

        /// <summary>
        /// Appends in arrival order without sorting; when all 576 slots are used, the oldest entry
        /// is overwritten.
        /// </summary>
        private void RecordShadowBufferTick(uint serverTick)
        {
            if (serverTick == 0U)
            {
                return;
            }
            if (shadowBufferCount == shadowBufferTicks.Length)
            {
                shadowBufferHead = (shadowBufferHead + 1) % shadowBufferTicks.Length;
                shadowBufferCount--;
            }
            shadowBufferTicks[(shadowBufferHead + shadowBufferCount) % shadowBufferTicks.Length] =
                serverTick;
            shadowBufferCount++;
        }

        /// <summary>
        /// If neither the buffered head nor the primary's oldest tick leaves one base interval of
        /// span, the shadow skips this frame rather than throw.
        /// </summary>
        private void AdvanceHistoriqueShadow(
            uint oldestReadyServerTick,
            uint newestReadyServerTick,
            double nowSeconds,
            double frameSeconds)
        {
            uint shadowOldest = 0U;
            // Prefer the shadow's own buffered oldest tick; fall back to the primary's
            // oldest ready tick when the buffered one is no longer acceptable.
            if (shadowBufferCount > 0 &&
                ShadowAcceptsOldest(shadowBufferTicks[shadowBufferHead], newestReadyServerTick))
            {
                shadowOldest = shadowBufferTicks[shadowBufferHead];
            }
            else if (ShadowAcceptsOldest(oldestReadyServerTick, newestReadyServerTick))
            {
                shadowOldest = oldestReadyServerTick;
            }
            if (shadowOldest == 0U)
            {
                return;
            }

            PlayableOnlinePresentationClockStep shadowStep = historiqueShadow.Advance(
                shadowOldest,
                newestReadyServerTick,
                nowSeconds,
                frameSeconds);
            shadowLastRenderTick = Math.Max(shadowStep.RenderTick, shadowLastRenderTick);
            // Drops the head while the next entry is already presented, keeping at least three
            // entries. Example: buffer 100, 103, 106, 109 and render 104 drops 100, then stops
            // because 106 > 104, leaving 103 as oldest.
            while (shadowBufferCount > 3 &&
                shadowBufferTicks[(shadowBufferHead + 1) % shadowBufferTicks.Length] <=
                    shadowLastRenderTick)
            {
                shadowBufferHead = (shadowBufferHead + 1) % shadowBufferTicks.Length;
                shadowBufferCount--;
            }
        }

        /// <summary>
        /// The same span rule Advance enforces, measured with the shadow's own snapshot interval.
        /// </summary>
        private bool ShadowAcceptsOldest(uint oldestReadyServerTick, uint newestReadyServerTick)
        {
            return oldestReadyServerTick != 0U &&
                oldestReadyServerTick <= newestReadyServerTick &&
                newestReadyServerTick - oldestReadyServerTick + NegligibleArrivalJitterMilliseconds >=
                    historiqueShadow.BaseMinimumDelayTicks;
        }

        /// <summary>
        /// Returns whether targetDelayTicks changed. The stability timer restarts whenever the
        /// integer key differs from the last one.
        /// </summary>
        private bool UpdateStatisticalTarget(double nowSeconds)
        {
            double stabilityKey;
            double statisticalTarget = CalculateStatisticalTargetTicks(
                nowSeconds,
                out stabilityKey);
            double stableBeforeDecreaseSeconds = leanModeEnabled
                ? LeanStableBeforeDecreaseSeconds
                : StableBeforeDecreaseSeconds;
            double decreaseIntervalSeconds = leanModeEnabled
                ? LeanDecreaseIntervalSeconds
                : DecreaseIntervalSeconds;
            // Must run before HoldFractionalTarget, which reads stableStatisticalTargetSince to
            // decide whether a key has settled.
            if (stabilityKey != stableStatisticalKey)
            {
                stableStatisticalKey = stabilityKey;
                stableStatisticalTargetSince = nowSeconds;
            }
            if (fractionalCushionEnabled)
            {
                statisticalTarget = HoldFractionalTarget(
                    statisticalTarget,
                    stabilityKey,
                    nowSeconds,
                    stableBeforeDecreaseSeconds);
            }
            stableStatisticalTarget = statisticalTarget;
            bool retardoEstimator = cushionEstimator == PlayableOnlineCushionEstimator.Retard;
            if (retardoEstimator)
            {
                NoteRecentKey(stabilityKey, nowSeconds);
            }

            // Rises apply immediately; decreases are bounded and rate-limited.
            if (statisticalTarget > targetDelayTicks)
            {
                targetDelayTicks = statisticalTarget;
                return true;
            }
            // One step down is a full cushion unit in lean mode and a third otherwise, never below
            // the statistical target. Example: target 9, statistical 6, unit 3: non-lean gives 8,
            // lean gives 6.
            double decreaseTarget = Math.Max(
                statisticalTarget,
                targetDelayTicks - CushionUnitTicks * (leanModeEnabled
                    ? 1.0d
                    : DelayAdjustmentSnapshotIntervals));
            // The retard estimator blocks lowering while a key above the level being
            // lowered to was seen within the stability window; otherwise the key must
            // have stayed unchanged for the whole window.
            bool decreaseHeld = retardoEstimator && snapshotIntervalTicks > 1.000001d
                ? RecentKeyAbove(
                    Math.Ceiling(decreaseTarget - NegligibleArrivalJitterMilliseconds),
                    nowSeconds - stableBeforeDecreaseSeconds)
                : nowSeconds - stableStatisticalTargetSince < stableBeforeDecreaseSeconds;
            // Lowering also waits for a full stability window since the last underrun and for the
            // decrease interval since the last decrease.
            if (targetDelayTicks <= statisticalTarget + NegligibleArrivalJitterMilliseconds ||
                nowSeconds - lastUnderrunAtSeconds < stableBeforeDecreaseSeconds ||
                decreaseHeld ||
                nowSeconds - lastDecreaseAtSeconds < decreaseIntervalSeconds)
            {
                return false;
            }
            targetDelayTicks = decreaseTarget;
            lastDecreaseAtSeconds = nowSeconds;
            return true;
        }

        /// <summary>
        /// Stamps every level from 0 up to the key's ceiling, e.g. key 7.2 stamps levels 0..8; a
        /// negative key stamps nothing.
        /// </summary>
        private void NoteRecentKey(double key, double nowSeconds)
        {
            int highestLevel = Math.Min(
                RecentKeyLevels - 1,
                (int)Math.Ceiling(key - NegligibleArrivalJitterMilliseconds));
            for (int level = 0; level <= highestLevel; level++)
            {
                recentKeySeenAtSeconds[level] = nowSeconds;
            }
        }

        /// <summary>
        /// Checks the slot one above the truncated level, e.g. a decrease to 7.5 rounds to level 8
        /// and checks slot 9, which holds only when some key with ceiling 9 or more was noted since
        /// sinceSeconds. Levels of 32 or more always return false.
        /// </summary>
        private bool RecentKeyAbove(double level, double sinceSeconds)
        {
            int firstAbove = (int)Math.Max(0.0d, level) + 1;
            return firstAbove < RecentKeyLevels && recentKeySeenAtSeconds[firstAbove] >= sinceSeconds;
        }

        /// <summary>
        /// Negative infinity makes every RecentKeyAbove comparison fail until a key is noted again.
        /// </summary>
        private void ForgetRecentKeys()
        {
            for (int level = 0; level < RecentKeyLevels; level++)
            {
                recentKeySeenAtSeconds[level] = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// level is the 1/8-grid target and key its whole-tick ceiling. Under one key the held
        /// level only rises: 6.5 then 6.75 then 6.5 holds 6.75. A changed key takes effect only
        /// once it has lasted the stability window, because the timer restarts when the key
        /// changes. The result never exceeds the key.
        /// </summary>
        private double HoldFractionalTarget(
            double level,
            double key,
            double nowSeconds,
            double stableBeforeDecreaseSeconds)
        {
            bool settled = nowSeconds - stableStatisticalTargetSince >= stableBeforeDecreaseSeconds;
            if (key != fractionalEstablishedKey && settled)
            {
                // A settled re-measurement: a lower key adopts its level at once,
                // a higher key never lowers the held level.
                fractionalHeldTarget = key < fractionalEstablishedKey
                    ? level
                    : Math.Max(fractionalHeldTarget, level);
                fractionalEstablishedKey = key;
            }
            else if (level > fractionalHeldTarget)
            {
                fractionalHeldTarget = level;
            }
            return Math.Min(fractionalHeldTarget, key);
        }

        /// <summary>
        /// Below the sample minimum the fixed delay is returned as both target and key, and zero
        /// historique jitter returns the minimum delay.
        /// </summary>
        private double CalculateStatisticalTargetTicks(
            double nowSeconds,
            out double stabilityKey)
        {
            int minimumSamples = leanModeEnabled
                ? LeanMinimumPercentileSamples
                : MinimumJitterSamples;
            double rawTicks;
            if (cushionEstimator == PlayableOnlineCushionEstimator.Retard)
            {
                if (newestLagTicks.Count(nowSeconds) < minimumSamples)
                {
                    stabilityKey = FixedDelayTicks;
                    return stabilityKey;
                }
                // The floor, plus the lag spread above the window's median, plus
                // the safety margin in ticks.
                rawTicks = MinimumDelayTicks +
                    newestLagTicks.PercentileAboveMedian(nowSeconds) +
                    safetyMarginMilliseconds * TickRate / 1000.0d;
            }
            else
            {
                if (arrivalJitterMilliseconds.Count(nowSeconds) < minimumSamples)
                {
                    stabilityKey = FixedDelayTicks;
                    return stabilityKey;
                }
                double jitterP95Ms = arrivalJitterMilliseconds.P95(nowSeconds);
                if (jitterP95Ms <= NegligibleArrivalJitterMilliseconds)
                {
                    stabilityKey = MinimumDelayTicks;
                    return stabilityKey;
                }
                // Historique example: 3-tick quantum (50 ms) + 15 ms P95 jitter + 12 ms margin =
                // 77 ms = 4.62 ticks, giving key 5 and a fractional target of 4.625.
                rawTicks = ((EffectiveArrivalQuantumTicks * 1000.0d / TickRate) +
                    jitterP95Ms + safetyMarginMilliseconds) /
                    (1000.0d / TickRate);
            }
            // Both the key and the result are clamped to the current minimum and maximum, so a cap
            // or floor change reshapes them immediately.
            double flooredTicks = Math.Ceiling(rawTicks);
            if (flooredTicks < MinimumDelayTicks)
            {
                flooredTicks = MinimumDelayTicks;
            }
            if (flooredTicks > MaximumDelayTicks)
            {
                flooredTicks = MaximumDelayTicks;
            }
            stabilityKey = flooredTicks;
            if (!fractionalCushionEnabled)
            {
                return flooredTicks;
            }
            double fractionalTicks =
                Math.Ceiling(rawTicks / FractionalCushionGridTicks) *
                    FractionalCushionGridTicks;
            if (fractionalTicks < MinimumDelayTicks)
            {
                fractionalTicks = MinimumDelayTicks;
            }
            if (fractionalTicks > MaximumDelayTicks)
            {
                fractionalTicks = MaximumDelayTicks;
            }
            return fractionalTicks;
        }

        /// <summary>
        /// Tests the step against each supported rate and keeps a streak of consecutive matches per
        /// rate. Returns true only when a new interval was applied; resetByServerHitch asks the
        /// caller to clear measurements.
        /// </summary>
        private bool ObserveSnapshotCadence(
            uint previousSequence,
            uint previousServerTick,
            uint snapshotSequence,
            uint serverTick,
            out bool resetByServerHitch)
        {
            resetByServerHitch = false;
            uint sequenceDelta = snapshotSequence - previousSequence;
            bool matches20 = CadenceIntervalMatches(
                20,
                previousServerTick,
                serverTick,
                sequenceDelta);
            bool matches30 = CadenceIntervalMatches(
                30,
                previousServerTick,
                serverTick,
                sequenceDelta);
            bool matches40 = CadenceIntervalMatches(
                40,
                previousServerTick,
                serverTick,
                sequenceDelta);
            bool matches60 = CadenceIntervalMatches(
                60,
                previousServerTick,
                serverTick,
                sequenceDelta);
            // Streaks update on every interval, even before a discontinuity opens, so a new
            // cadence may already have history when the current one first fails.
            cadence20MatchStreak = NextCadenceMatchStreak(cadence20MatchStreak, matches20);
            cadence30MatchStreak = NextCadenceMatchStreak(cadence30MatchStreak, matches30);
            cadence40MatchStreak = NextCadenceMatchStreak(cadence40MatchStreak, matches40);
            cadence60MatchStreak = NextCadenceMatchStreak(cadence60MatchStreak, matches60);
            int currentRateHz = SnapshotRateForInterval(snapshotIntervalTicks);
            bool currentMatches = MatchForRate(
                currentRateHz,
                matches20,
                matches30,
                matches40,
                matches60);
            // Intervals matching the current cadence change nothing. A mismatch opens
            // a discontinuity that either confirms a new cadence or ends in a reset.
            if (!cadenceDiscontinuityPending && currentMatches)
            {
                // Steady state: only the current rate's streak survives.
                ClearNonCurrentCadenceStreaks(currentRateHz);
                return false;
            }
            if (!currentMatches)
            {
                cadenceDiscontinuityPending = true;
                cadenceIntervalsSinceDiscontinuity++;
                currentCadenceRecoveryStreak = 0;
            }
            else if (cadenceDiscontinuityPending)
            {
                cadenceIntervalsSinceDiscontinuity++;
                currentCadenceRecoveryStreak++;
            }
            // Checked on both mismatching and recovering intervals, so a rival reaching three
            // straight matches wins even while the current rate recovers.
            int confirmedCandidateRateHz = ConfirmedCandidateRate(currentRateHz);
            if (cadenceDiscontinuityPending && confirmedCandidateRateHz != 0)
            {
                ApplySnapshotInterval(
                    PlayableOnlineSnapshotRate.IntervalTicks(confirmedCandidateRateHz));
                ResetCadenceObservation();
                return true;
            }
            if (cadenceDiscontinuityPending)
            {
                // Gives up without switching after 4 intervals that end with 3 current-rate
                // matches, or after 6 intervals; the caller then clears measurements but keeps the
                // render tick.
                bool retriedDuringDry = cadenceIntervalsSinceDiscontinuity >= 4 &&
                    currentCadenceRecoveryStreak >= 3;
                bool retriedAgingOut = cadenceIntervalsSinceDiscontinuity >= 6;
                if (retriedDuringDry || retriedAgingOut)
                {
                    ResetCadenceObservation();
                    resetByServerHitch = true;
                }
            }
            return false;
        }

        // Among candidates other than the current cadence, the one with the strictly
        // longest streak wins; equal streaks leave it undecided.
        private int ConfirmedCandidateRate(int currentRateHz)
        {
            int candidateRateHz = 0;
            int bestStreak = 0;
            bool ambiguous = false;
            ConsiderCadenceCandidate(
                20, cadence20MatchStreak,
                3,
                currentRateHz, ref candidateRateHz, ref bestStreak, ref ambiguous);
            ConsiderCadenceCandidate(
                30, cadence30MatchStreak,
                3,
                currentRateHz, ref candidateRateHz, ref bestStreak, ref ambiguous);
            ConsiderCadenceCandidate(
                40, cadence40MatchStreak,
                3,
                currentRateHz, ref candidateRateHz, ref bestStreak, ref ambiguous);
            ConsiderCadenceCandidate(
                60, cadence60MatchStreak,
                3,
                currentRateHz, ref candidateRateHz, ref bestStreak, ref ambiguous);
            if (ambiguous)
            {
                return 0;
            }
            return candidateRateHz;
        }

        /// <summary>
        /// Ignores the current rate and streaks below minimumStreak; a tie with the best streak
        /// marks the result ambiguous until a longer streak replaces it.
        /// </summary>
        private static void ConsiderCadenceCandidate(
            int rateHz,
            int streak,
            int minimumStreak,
            int currentRateHz,
            ref int candidateRateHz,
            ref int bestStreak,
            ref bool ambiguous)
        {
            if (rateHz == currentRateHz || streak < minimumStreak)
            {
                return;
            }
            if (streak > bestStreak)
            {
                candidateRateHz = rateHz;
                bestStreak = streak;
                ambiguous = false;
                return;
            }
            if (streak == bestStreak)
            {
                ambiguous = true;
            }
        }

        private void ResetCadenceObservation()
        {
            cadenceDiscontinuityPending = false;
            cadenceIntervalsSinceDiscontinuity = 0;
            currentCadenceRecoveryStreak = 0;
            cadence20MatchStreak = 0;
            cadence30MatchStreak = 0;
            cadence40MatchStreak = 0;
            cadence60MatchStreak = 0;
        }

        private void ClearNonCurrentCadenceStreaks(int currentRateHz)
        {
            if (currentRateHz != 20)
            {
                cadence20MatchStreak = 0;
            }
            if (currentRateHz != 30)
            {
                cadence30MatchStreak = 0;
            }
            if (currentRateHz != 40)
            {
                cadence40MatchStreak = 0;
            }
            if (currentRateHz != 60)
            {
                cadence60MatchStreak = 0;
            }
        }

        /// <summary>
        /// Saturates at int.MaxValue instead of wrapping.
        /// </summary>
        private static int NextCadenceMatchStreak(int previous, bool matches)
        {
            if (!matches)
            {
                return 0;
            }
            return previous == int.MaxValue ? previous : previous + 1;
        }

        /// <summary>
        /// Counts the broadcasts of rateHz in the range after previousServerTick up to serverTick
        /// as floor(tick × rate / 60), and requires that count to equal the sequence step. Example
        /// at 20 Hz: ticks 300 to 306 give 102 − 100 = 2, matching a step of 2, provided the
        /// scheduler emits at tick 306.
        /// </summary>
        private static bool CadenceIntervalMatches(
            int rateHz,
            uint previousServerTick,
            uint serverTick,
            uint sequenceDelta)
        {
            // Only the broadcast ticks of the candidate cadence count as one of its
            // intervals; native ticks between two broadcast ticks span no candidate
            // interval and must not break a candidate's streak.
            if (sequenceDelta == 0U || serverTick <= previousServerTick ||
                !PlayableOnlineTickEmissionScheduler.ShouldEmitSnapshotAtTick(
                    rateHz,
                    serverTick))
            {
                return false;
            }
            // The products are formed in long, so even the largest uint tick times 60 cannot
            // overflow.
            ulong emittedBefore =
                (ulong)((long)previousServerTick * rateHz) / 60UL;
            ulong emittedAtTick =
                (ulong)((long)serverTick * rateHz) / 60UL;
            return emittedAtTick - emittedBefore == sequenceDelta;
        }

        /// <summary>
        /// Any rate other than 20, 30 or 40 is judged by the 60 Hz result.
        /// </summary>
        private static bool MatchForRate(
            int rateHz,
            bool matches20,
            bool matches30,
            bool matches40,
            bool matches60)
        {
            switch (rateHz)
            {
                case 20:
                    return matches20;
                case 30:
                    return matches30;
                case 40:
                    return matches40;
                default:
                    return matches60;
            }
        }

        private static int SnapshotRateForInterval(double intervalTicks)
        {
            // Rounds 60 / interval to an integer rate, e.g. an interval of 3 ticks gives 20,
            // before passing it through SupportedOrDefault.
            return PlayableOnlineSnapshotRate.SupportedOrDefault((int)Math.Round(TickRate / intervalTicks));
        }

        /// <summary>
        /// Keeps the cushions at the same number of snapshot intervals. Example: a 6-tick target at
        /// a 3-tick interval is two intervals, so a 2-tick interval gives 4 ticks. The clamp uses
        /// bounds already computed with the new interval. The render tick and the metrics are left
        /// untouched.
        /// </summary>
        private void ApplySnapshotInterval(double nextIntervalTicks)
        {
            if (Math.Abs(nextIntervalTicks - snapshotIntervalTicks) <=
                NegligibleArrivalJitterMilliseconds)
            {
                return;
            }

            double previousIntervalTicks = snapshotIntervalTicks;
            double delayIntervals = targetDelayTicks / previousIntervalTicks;
            double statisticalIntervals =
                stableStatisticalTarget / previousIntervalTicks;
            // Must be assigned before ClampDelayTicks runs, because the clamp bounds depend on the
            // interval.
            snapshotIntervalTicks = nextIntervalTicks;
            targetDelayTicks = ClampDelayTicks(
                delayIntervals * nextIntervalTicks);
            stableStatisticalTarget = ClampDelayTicks(
                statisticalIntervals * nextIntervalTicks);
            // Keys, held level and recent-key history restart from the converted target so
            // old-interval levels do not hold back decreases.
            stableStatisticalKey = stableStatisticalTarget;
            fractionalHeldTarget = stableStatisticalTarget;
            fractionalEstablishedKey = stableStatisticalTarget;
            ForgetRecentKeys();
        }

        private double ClampDelayTicks(double ticks)
        {
            return Math.Max(MinimumDelayTicks, Math.Min(MaximumDelayTicks, ticks));
        }

        private PlayableOnlinePresentationClockStep CreateStep(
            uint newestReadyServerTick,
            double playbackRate,
            bool underrun,
            bool targetChanged,
            bool degradedChanged,
            bool resetByHitch)
        {
            // The effective delay is clamped at zero, so a render tick past newest never reports a
            // negative cushion.
            return new PlayableOnlinePresentationClockStep
            {
                RenderTick = renderTick,
                EffectiveDelayTicks =
                    Math.Max(0.0d, (double)newestReadyServerTick - renderTick),
                PlaybackRate = playbackRate,
                TargetDelayTicks = targetDelayTicks,
                Underrun = underrun,
                TargetChanged = targetChanged,
                DegradedChanged = degradedChanged,
                ResetByHitch = resetByHitch
            };
        }

        private static bool IsFiniteNonNegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0d;
        }
    }
}
