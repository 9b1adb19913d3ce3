/*
 * Adapts one peer's snapshot send rate from periodic quality feedback. Each Observe call first
 * updates the shared backpressure, high-loss and healthy-presentation timers. Without loss
 * probing, a timer path steps down on backpressure or on 2s of loss above 200 basis points, and
 * steps up after 10s of health. With probing, a 64-slot ring of recent loss samples drives down
 * probes (drop a step, keep it or revert and learn a loss floor) and up probes (raise a step, keep
 * it or revert), and a queue-delay detector can step down on its own. Round start and end calls
 * open and close measurement. Every rate change goes through ChangeTo, which resets the timers and
 * starts the 10s hold that CanChange enforces.
 */
using System;
using SOLVEDEX.Simulation;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Adapts one playable peer's state snapshot rate from receiver-owned feedback.
/// This is not an event stream: reliable spawn snapshots and the current-snapshot
/// input acknowledgement are deliberately independent of this rate.
/// </summary>
public sealed class PlayableOnlinePeerRateController
{
    /// <summary>
    /// Upper bound for stable steps and up probes. It is fixed at construction from the policy's
    /// initial rate for the supported ceiling and the player count.
    /// </summary>
    private readonly int ceilingRateHz;
    /// <summary>
    /// Selects between ObserveWithoutProbe and the probe path. Only when it is true does queueDelay
    /// exist, so the queue and probe helpers must never run otherwise.
    /// </summary>
    private readonly bool lossProbing;

    private int currentRateHz;
    /// <summary>
    /// False until the first ChangeTo. While false, CanChange always allows a change,
    /// StableWindowStart ignores lastChangedAtSeconds, and queue queries use negative infinity as
    /// their "sent after" bound.
    /// </summary>
    private bool hasChanged;
    private double lastChangedAtSeconds;
    /// <summary>
    /// -1 means loss is not currently high. It is set at the first feedback above 200 basis points,
    /// kept across consecutive high samples, and cleared by any lower sample or by a rate change.
    /// </summary>
    private double lossHighSinceSeconds = -1.0;
    private double stableSinceSeconds = -1.0;
    /// <summary>
    /// Last cumulative drop counter seen. backpressurePending is set when the counter grows and
    /// stays set until a step-down acts on it or the rate already sits at 20 Hz.
    /// </summary>
    private long lastSnapshotBackpressureDrops;
    private bool backpressurePending;
    private PlayableOnlinePeerRateReason reason;

    /// <summary>
    /// Ring of recent samples stored as four parallel arrays sharing one slot index. recentLossHead
    /// is the oldest slot; recentLossCount grows to 64, after which each new sample overwrites the
    /// oldest.
    /// </summary>
    private const int RecentLossCapacity = 64;
    private readonly double[] recentLossAtSeconds = new double[RecentLossCapacity];
    private readonly ushort[] recentLossBasisPoints = new ushort[RecentLossCapacity];
    private readonly int[] recentLossRateHz = new int[RecentLossCapacity];
    private readonly bool[] recentLossInRound = new bool[RecentLossCapacity];
    private int recentLossHead;
    private int recentLossCount;

    /// <summary>
    /// Starts in a round with a start at negative infinity. Before any ObserveRoundStarted, the
    /// measurement window depends only on the last rate change.
    /// </summary>
    private bool inRound = true;
    private double roundStartedAtSeconds = double.NegativeInfinity;

    /// <summary>
    /// State of the single running probe. probePreviousRateHz is the rate a revert returns to;
    /// probeLossBefore and probeBeforeSpanSeconds describe the baseline mean; the sum, count and
    /// measured-seconds fields accumulate samples taken after the change.
    /// </summary>
    private PlayableOnlinePeerRateProbe probe;
    private DownTrigger probeTrigger;
    private int probePreviousRateHz;
    private int probeBeforeRateHz;
    private double probeStartedAtSeconds;
    private double probeLossBefore;
    private double probeBeforeSpanSeconds;
    private double probeLossSum;
    private int probeLossSamples;
    private double probeMeasuredSeconds;
    private double probeLastSampleAtSeconds;

    /// <summary>
    /// After a down probe is kept with a drop of at least 75% of the ideal drop, the next down
    /// probe uses the Continuation trigger. That trigger is always kept, and this window expires
    /// 20s after the keep.
    /// </summary>
    private bool continueDescent;
    private double continueDescentUntilSeconds;

    /// <summary>
    /// -1 means no loss floor is known. A reverted down probe sets the floor to the midpoint of its
    /// before and after means; drift can only lower it; any kept descent clears it. The two "since"
    /// fields time the floor-pressure condition and the 2.5s bypass confirmation.
    /// </summary>
    private double radioFloorBasisPoints = -1.0;
    private double floorConditionSinceSeconds = -1.0;
    private double bypassConfirmStartedAtSeconds = -1.0;
    private double floorDriftMean;
    private double floorDriftLastAtSeconds = -1.0;
    private double floorDriftAgeSeconds;
    private int floorDriftRateHz;

    /// <summary>
    /// Bypass down probes are allowed at once, with a 20s backoff that doubles to 160s on each
    /// failure and halves per quiet 60s. Fallback is never allowed until a down probe reverts; its
    /// backoff starts at 240s, doubles to 960s and halves per quiet 480s.
    /// </summary>
    private double bypassAllowedAtSeconds = double.NegativeInfinity;
    private double bypassBackoffSeconds = 20.0;
    private double bypassDecayMarkSeconds;
    private double fallbackAllowedAtSeconds = double.PositiveInfinity;
    private double fallbackBackoffSeconds = 240.0;
    private double fallbackDecayMarkSeconds;

    /// <summary>
    /// Queue-delay meter, created only with loss probing. The queue fields hold the smoothed loss
    /// and jitter fed to it, the suspect and stuck timers, the last congestion proof, and snapshots
    /// taken when a probe starts.
    /// </summary>
    private readonly PlayableOnlinePeerQueueDelay queueDelay;
    private double queueLossAtSeconds = -1.0;
    private double queueLossBasisPoints;
    private double queueJitterAtSeconds = -1.0;
    private double queueJitterSeconds;
    private double queueSuspectSinceSeconds = -1.0;
    private double queueStuckSinceSeconds = -1.0;
    private double queueProvenAtSeconds = double.NegativeInfinity;
    private double probeQueueBeforeSeconds = double.NaN;
    private double probeQueueExcessBeforeSeconds = double.NaN;
    private double probeQueueThresholdSeconds = double.NaN;
    private bool probeQueueOursAtStart;
    private bool upCutJudgePending;
    private double upCutBackoffBeforeSeconds;

    /// <summary>
    /// Up probes wait until upProbeAllowedAtSeconds. The backoff starts at 45s, is quadrupled up to
    /// 960s on failure, and is raised to at least 300s on proven congestion. upProbeRaisedToHz is
    /// nonzero while a kept up probe is still provisional.
    /// </summary>
    private double upProbeAllowedAtSeconds = double.NegativeInfinity;
    private double upProbeBackoffSeconds = 45.0;
    private int upProbeRaisedToHz;
    private double upProbeRaisedAtSeconds = double.NegativeInfinity;

    public PlayableOnlinePeerRateController(
        int configuredCeilingHz,
        int playerCount,
        double nowSeconds = 0.0)
        : this(configuredCeilingHz, playerCount, nowSeconds, lossProbing: false)
    {
    }

    public PlayableOnlinePeerRateController(
        int configuredCeilingHz,
        int playerCount,
        double nowSeconds,
        bool lossProbing)
    {
        // Rejects NaN, infinite or negative times before any state is set.
        if (!IsFiniteNonNegative(nowSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(nowSeconds));
        }

        int requestedCeilingHz = PlayableOnlineSnapshotRate.SupportedOrDefault(
            configuredCeilingHz);
        ceilingRateHz = PlayableOnlinePeerRatePolicy.InitialRateHz(
            requestedCeilingHz,
            playerCount);
        currentRateHz = ceilingRateHz;
        // Capacity marks the case where the player-count policy lowered the initial rate below the
        // supported ceiling.
        reason = currentRateHz < requestedCeilingHz
            ? PlayableOnlinePeerRateReason.Capacity
            : PlayableOnlinePeerRateReason.Initial;
        // hasChanged stays false, so this timestamp does not hold off the first change.
        lastChangedAtSeconds = nowSeconds;
        this.lossProbing = lossProbing;
        if (lossProbing)
        {
            queueDelay = new PlayableOnlinePeerQueueDelay();
        }
    }

    public int CurrentRateHz => currentRateHz;
    public int CeilingRateHz => ceilingRateHz;
    public PlayableOnlinePeerRateReason Reason => reason;
    public double LastChangedAtSeconds => lastChangedAtSeconds;
    public bool LossProbing => lossProbing;
    public PlayableOnlinePeerRateProbe Probe => probe;
    /// <summary>
    /// ProbesKept counts kept down probes, kept up probes and queue descents. ProbesReverted counts
    /// reverts made through RevertDownProbe and RevertUpProbe.
    /// </summary>
    public long ProbesKept { get; private set; }
    public long ProbesReverted { get; private set; }
    public double RadioFloorBasisPoints => radioFloorBasisPoints;
    public double UpProbeAllowedAtSeconds => upProbeAllowedAtSeconds;
    public bool DescentContinues => continueDescent;
    public PlayableOnlinePeerQueueDelay QueueDelay => queueDelay;

    /// <summary>
    /// Observe player-input feedback. Returns true only when the writer rate changes.
    /// </summary>
    public bool Observe(
        in PlayableOnlineQualityFeedbackV15 feedback,
        long snapshotBackpressureDrops,
        double nowSeconds)
    {
        // NaN marks the absence of an RTT sample for this packet.
        return Observe(in feedback, snapshotBackpressureDrops, nowSeconds, rttSampleSeconds: double.NaN);
    }

    /// <summary>
    /// Observes one quality packet with an optional RTT sample.
    /// </summary>
    public bool Observe(
        in PlayableOnlineQualityFeedbackV15 feedback,
        long snapshotBackpressureDrops,
        double nowSeconds,
        double rttSampleSeconds)
    {
        // Validation runs before any field is touched, so a rejected observation leaves the
        // controller unchanged.
        if (!PlayableOnlineQualityFeedbackWireV15.IsValid(in feedback)
            || snapshotBackpressureDrops < 0
            || !IsFiniteNonNegative(nowSeconds))
        {
            throw new ArgumentOutOfRangeException("peer-rate-observation");
        }

        // A counter that went backwards re-bases without raising pressure. An equal counter leaves
        // any earlier pending flag in place, so pressure survives until it is acted on.
        if (snapshotBackpressureDrops < lastSnapshotBackpressureDrops)
        {
            lastSnapshotBackpressureDrops = snapshotBackpressureDrops;
            backpressurePending = false;
        }
        else if (snapshotBackpressureDrops > lastSnapshotBackpressureDrops)
        {
            lastSnapshotBackpressureDrops = snapshotBackpressureDrops;
            backpressurePending = true;
        }

        // 200 basis points is 2%. If loss is high at 10.0s and stays high on every sample, the 2s
        // loss condition first holds at 12.0s.
        if (feedback.SnapshotLossBasisPoints > 200)
        {
            if (lossHighSinceSeconds < 0.0)
            {
                lossHighSinceSeconds = nowSeconds;
            }
        }
        else
        {
            lossHighSinceSeconds = -1.0;
        }

        // Health needs all four at once. One failing packet restarts the 10s stable count.
        bool presentationHealthy = feedback.SnapshotLossBasisPoints < 50
            && !backpressurePending
            && feedback.UnderrunFrames == 0
            && feedback.PresentationCushionAtFloor;
        if (presentationHealthy)
        {
            if (stableSinceSeconds < 0.0)
            {
                stableSinceSeconds = nowSeconds;
            }
        }
        else
        {
            stableSinceSeconds = -1.0;
        }

        // Queue loss, jitter and delay are updated before the probe logic, so this packet's
        // evidence is seen by the queue decisions below.
        if (!lossProbing)
        {
            return ObserveWithoutProbe(nowSeconds);
        }
        ObserveQueueLoss(feedback.SnapshotLossBasisPoints, nowSeconds);
        // Control-plane label only: arrival jitter is never a probe sample input,
        // never a keep/revert average. It feeds queue absorption capacity only.
        ObserveQueueJitter(feedback.ArrivalJitterP95Milliseconds, nowSeconds);
        queueDelay.Observe(nowSeconds, rttSampleSeconds);
        return ObserveWithProbe(feedback.SnapshotLossBasisPoints, nowSeconds);
    }

    /// <summary>
    /// The queue detector's loss evidence is snapshot loss, smoothed on its own
    /// clock with a 5s time constant and sampled only inside the measurement window.
    /// </summary>
    private void ObserveQueueLoss(ushort lossBasisPoints, double nowSeconds)
    {
        // Outside a round, or within 2.25s of a round start or rate change, the queue loss mean is
        // frozen.
        if (!SampleIsMeasure(nowSeconds))
        {
            return;
        }
        if (queueLossAtSeconds < 0.0)
        {
            queueLossBasisPoints = lossBasisPoints;
        }
        else
        {
            // The new sample's weight is 1-exp(-age/5). Samples 0.25s apart give about 0.049; a 5s
            // gap gives about 0.63. The first sample seeds the mean directly.
            double age = Math.Max(0.0, nowSeconds - queueLossAtSeconds);
            queueLossBasisPoints += (lossBasisPoints - queueLossBasisPoints)
                * (1.0 - Math.Exp(-age / 5.0));
        }
        queueLossAtSeconds = nowSeconds;
    }

    /// <summary>
    /// Arrival jitter p95 enters the absorption threshold as a floor (3x its 5s
    /// mean, capped at 1s), never as a subtraction.
    /// </summary>
    private void ObserveQueueJitter(ushort jitterMilliseconds, double nowSeconds)
    {
        // Zero jitter samples are skipped rather than averaged, so they never pull the floor down.
        // Unlike loss, jitter is smoothed even outside the measurement window.
        if (jitterMilliseconds == 0)
        {
            return;
        }
        double sampleSeconds = jitterMilliseconds / 1000.0;
        if (queueJitterAtSeconds < 0.0)
        {
            queueJitterSeconds = sampleSeconds;
        }
        else
        {
            double age = Math.Max(0.0, nowSeconds - queueJitterAtSeconds);
            queueJitterSeconds += (sampleSeconds - queueJitterSeconds)
                * (1.0 - Math.Exp(-age / 5.0));
        }
        queueJitterAtSeconds = nowSeconds;
        // A 40ms mean gives a 0.12s floor; a 400ms mean is capped at 1.0s.
        queueDelay.JitterFloorSeconds = Math.Min(1.0, 3.0 * queueJitterSeconds);
    }

    /// <summary>
    /// The queue detector's own window: 8 to 24 samples, widening with a lossier
    /// queue (2000ms when clean, at most 6000ms).
    /// </summary>
    private int QueueDescentWindowSamples()
    {
        return PlayableOnlinePeerRatePolicy.QueueWindowSamples(
            queueLossBasisPoints, 0.001, 8, 24);
    }

    private double QueueDescentWindowSeconds()
    {
        // Samples convert to seconds at 0.25s each, so 8 to 24 samples gives 2s to 6s.
        return QueueDescentWindowSamples() * 0.25;
    }

    private int QueueDescentWindowMinimum()
    {
        // Half the window with at least 3 samples: 8 gives 4, 24 gives 12.
        return Math.Max(3, QueueDescentWindowSamples() / 2);
    }

    /// <summary>
    /// The up-probe cut judgment window: 3 to 16 samples, widening with a lossier
    /// queue.
    /// </summary>
    private int QueueUpCutWindowSamples()
    {
        return PlayableOnlinePeerRatePolicy.QueueWindowSamples(
            queueLossBasisPoints, 0.01, 3, 16);
    }

    /// <summary>
    /// Checks run in priority order (backpressure, then loss, then stability) and the first one
    /// that acts returns. 20 Hz is the floor for step-downs.
    /// </summary>
    private bool ObserveWithoutProbe(double nowSeconds)
    {
        if (currentRateHz > 20
            && CanChange(nowSeconds)
            && backpressurePending)
        {
            // Pending pressure is consumed only when it acts. While the 10s hold blocks the
            // change, it stays pending.
            backpressurePending = false;
            return ChangeTo(
                PlayableOnlinePeerRatePolicy.StepDown(currentRateHz),
                PlayableOnlinePeerRateReason.Backpressure,
                nowSeconds);
        }

        if (currentRateHz > 20
            && CanChange(nowSeconds)
            && lossHighSinceSeconds >= 0.0
            && nowSeconds - lossHighSinceSeconds >= 2.0)
        {
            return ChangeTo(
                PlayableOnlinePeerRatePolicy.StepDown(currentRateHz),
                PlayableOnlinePeerRateReason.Loss,
                nowSeconds);
        }

        // ChangeTo clears stableSinceSeconds, so each further step up needs another full 10s of
        // health.
        if (currentRateHz < ceilingRateHz
            && stableSinceSeconds >= 0.0
            && nowSeconds - stableSinceSeconds >= 10.0
            && CanChange(nowSeconds))
        {
            return ChangeTo(
                PlayableOnlinePeerRatePolicy.StepUp(currentRateHz, ceilingRateHz),
                PlayableOnlinePeerRateReason.Stable,
                nowSeconds);
        }

        // No step-down is possible at 20 Hz, so pending pressure is dropped; otherwise it would
        // block the health test forever.
        if (currentRateHz == 20)
        {
            backpressurePending = false;
        }
        return false;
    }

    /// <summary>
    /// Leave measurement at a round boundary: samples after the round ends are never
    /// credited to a judgment, and pending floor and bypass conditions are dropped.
    /// </summary>
    public void ObserveRoundEnded(double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(nowSeconds));
        }
        // Round events only affect the probe path.
        if (!lossProbing)
        {
            return;
        }
        // Closing the round stops sampling for probes, queue loss and floor drift, and drops
        // conditions that were still being timed.
        inRound = false;
        floorConditionSinceSeconds = -1.0;
        bypassConfirmStartedAtSeconds = -1.0;
    }

    /// <summary>
    /// Re-enter measurement at a round start: the measurement window restarts after
    /// the round's opening, pending conditions are dropped and the floor drift restarts.
    /// </summary>
    public void ObserveRoundStarted(double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(nowSeconds));
        }
        if (!lossProbing)
        {
            return;
        }
        inRound = true;
        // Measurement reopens 2.25s after this time, per StableWindowStart and QueueRoundMeasure.
        roundStartedAtSeconds = nowSeconds;
        floorConditionSinceSeconds = -1.0;
        bypassConfirmStartedAtSeconds = -1.0;
        ResetFloorDrift();
    }

    private bool ObserveWithProbe(ushort lossBasisPoints, double nowSeconds)
    {
        // The sample is recorded first so that every mean taken below includes it. Samples outside
        // a round are stored with a false flag.
        RecordRecentLoss(nowSeconds, lossBasisPoints);
        ConfirmProvisionalUpProbe(nowSeconds);
        UpdateFloor(lossBasisPoints, nowSeconds);

        // Backpressure overrides every other decision on this packet.
        if (backpressurePending)
        {
            bypassConfirmStartedAtSeconds = -1.0;
            // A running up probe is undone immediately to its previous rate, and the up-probe
            // backoff is quadrupled.
            if (probe == PlayableOnlinePeerRateProbe.Up)
            {
                probe = PlayableOnlinePeerRateProbe.None;
                FailUpProbe(nowSeconds);
                backpressurePending = false;
                return ChangeTo(
                    probePreviousRateHz,
                    PlayableOnlinePeerRateReason.Backpressure,
                    nowSeconds);
            }
            // A running down probe ends as kept without judgment, which clears floor and bypass
            // state.
            if (probe == PlayableOnlinePeerRateProbe.Down)
            {
                MarkDescentKept(nowSeconds);
            }
            // A further step down only happens once the hold has passed. The rate is lowered
            // before MarkDescentKept, so UndoProvisionalUpProbe compares against the new rate.
            if (currentRateHz > 20
                && CanChange(nowSeconds))
            {
                backpressurePending = false;
                ChangeTo(
                    PlayableOnlinePeerRatePolicy.StepDown(currentRateHz),
                    PlayableOnlinePeerRateReason.Backpressure,
                    nowSeconds);
                MarkDescentKept(nowSeconds);
                return true;
            }
            if (currentRateHz == 20)
            {
                backpressurePending = false;
            }
            return false;
        }

        // The up-cut judgment waits for no probe to be running, and runs before queue descent on
        // each packet.
        JudgeUpProbeCut(lossBasisPoints, nowSeconds);
        // Up probes have their own queue cut. A queue descent can, however, supersede a running
        // down probe, because MarkDescentKept clears the probe.
        if (probe != PlayableOnlinePeerRateProbe.Up && TryQueueDescent(lossBasisPoints, nowSeconds))
        {
            return true;
        }

        // Only one probe runs at a time, and while it runs it consumes the packet.
        if (probe != PlayableOnlinePeerRateProbe.None)
        {
            return probe == PlayableOnlinePeerRateProbe.Up
                ? AdvanceUpProbe(lossBasisPoints, nowSeconds)
                : AdvanceDownProbe(lossBasisPoints, nowSeconds);
        }

        if (currentRateHz > 20
            && CanChange(nowSeconds)
            && TryDownProbe(nowSeconds))
        {
            return true;
        }
        // At 20 Hz no down probe can start, so a pending bypass confirmation is dropped.
        if (currentRateHz <= 20)
        {
            bypassConfirmStartedAtSeconds = -1.0;
        }

        // An up probe also needs at least 6 same-rate, in-round samples from the last 15s of the
        // stable window spanning at least 2.5s. That mean becomes its baseline.
        if (currentRateHz < ceilingRateHz
            && inRound
            && nowSeconds >= upProbeAllowedAtSeconds
            && bypassConfirmStartedAtSeconds < 0.0
            && CanChange(nowSeconds)
            && QueueAllowsUpProbe(nowSeconds)
            && TryRecentMean(nowSeconds, StableWindowStart(), 15.0, 6, out double before, out double span)
            && span >= 2.5)
        {
            return StartUpProbe(before, span, nowSeconds);
        }
        return false;
    }

    /// <summary>
    /// Picks the down-probe trigger. It is Continuation or Initial when continuing or when no floor
    /// is known; otherwise it is Bypass after floor pressure, or Fallback after sustained loss.
    /// </summary>
    private bool TryDownProbe(double nowSeconds)
    {
        bool lossConditionMet = lossHighSinceSeconds >= 0.0 && nowSeconds - lossHighSinceSeconds >= 2.0;
        // The continuation right expires 20s after the keep that granted it.
        if (continueDescent && nowSeconds >= continueDescentUntilSeconds)
        {
            continueDescent = false;
        }
        // Without a floor, or while continuing, only 2s of loss above 200 basis points starts a
        // probe.
        if (continueDescent || radioFloorBasisPoints < 0.0)
        {
            return lossConditionMet
                && StartDownProbeFromWindow(
                    continueDescent ? DownTrigger.Continuation : DownTrigger.Initial,
                    lossHighSinceSeconds,
                    nowSeconds);
        }
        if (bypassConfirmStartedAtSeconds >= 0.0)
        {
            // The confirmation collects at least 2.5s of samples before it judges.
            if (nowSeconds - bypassConfirmStartedAtSeconds < 2.5)
            {
                return false;
            }
            // The mean uses up to 3s of samples since the confirmation began, with at least 4
            // samples. It must clear the floor by the larger of 200 basis points and two noise
            // sigmas.
            bool confirmed = TryRecentMean(
                    nowSeconds,
                    Math.Max(StableWindowStart(), bypassConfirmStartedAtSeconds),
                    3.0,
                    4,
                    out double conditionMean,
                    out double conditionSpan)
                && conditionMean > radioFloorBasisPoints
                    + Math.Max(
                        200.0,
                        2.0 * PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
                            radioFloorBasisPoints,
                            currentRateHz,
                            conditionSpan));
            // Both timers clear whatever the outcome, so a failed confirmation needs a fresh 1s
            // floor condition before it is tried again.
            bypassConfirmStartedAtSeconds = -1.0;
            floorConditionSinceSeconds = -1.0;
            if (!confirmed)
            {
                return false;
            }
            StartDownProbe(
                DownTrigger.Bypass,
                conditionMean,
                conditionSpan,
                nowSeconds);
            return true;
        }
        // Floor pressure held for 1s starts a confirmation, if the decayed bypass backoff allows
        // it. This packet starts no probe.
        if (floorConditionSinceSeconds >= 0.0 && nowSeconds - floorConditionSinceSeconds >= 1.0)
        {
            DecayBypassBackoff(nowSeconds);
            if (nowSeconds >= bypassAllowedAtSeconds)
            {
                bypassConfirmStartedAtSeconds = nowSeconds;
                return false;
            }
        }

        // Fallback is reachable only after some down probe has reverted, since that is what makes
        // fallbackAllowedAtSeconds finite.
        return lossConditionMet
            && nowSeconds >= fallbackAllowedAtSeconds
            && StartDownProbeFromWindow(
                DownTrigger.Fallback,
                lossHighSinceSeconds,
                nowSeconds);
    }

    private bool StartDownProbeFromWindow(
        DownTrigger trigger,
        double conditionSince,
        double nowSeconds)
    {
        // The baseline takes samples at the current rate, from 1s after loss turned high but not
        // before the stable window, up to 8s old, with at least 4 samples. If too few samples
        // exist, nothing starts and the next packet retries.
        if (!TryRecentMean(
            nowSeconds,
            Math.Max(StableWindowStart(), conditionSince + 1.0),
            8.0,
            4,
            out double before,
            out double span))
        {
            return false;
        }
        StartDownProbe(trigger, before, span, nowSeconds);
        return true;
    }

    private void StartDownProbe(DownTrigger trigger, double before, double span, double nowSeconds)
    {
        // Queue snapshots are taken before the change. Each is NaN when the window holds too few
        // samples, and a NaN snapshot later disables the matching relief test.
        probeQueueBeforeSeconds = queueDelay.TryWindowMinimum(
            nowSeconds,
            QueueDescentWindowSeconds(),
            double.NegativeInfinity,
            QueueDescentWindowMinimum(),
            out double queueMinimum)
            ? queueMinimum
            : double.NaN;
        probeQueueExcessBeforeSeconds = queueDelay.TryExcess(
            nowSeconds,
            QueueDescentWindowSeconds(),
            double.NegativeInfinity,
            QueueDescentWindowMinimum(),
            out var excess)
            ? excess
            : double.NaN;
        probeQueueThresholdSeconds = queueDelay.ThresholdSeconds;
        // The baseline is clamped to 0..10000 and rounded for the ushort overflow test, so 412.6
        // becomes 413.
        int queueBeforePermille = (int)Math.Max(0.0, Math.Min(10000.0, Math.Round(before)));
        // Records whether the queue looked like this stream's own at the start: overflowing loss,
        // or delay growing over 1s since the last change.
        probeQueueOursAtStart = QueueOverflows((ushort)queueBeforePermille, nowSeconds)
            || queueDelay.IsGrowing(
                nowSeconds,
                1.0,
                2,
                2,
                hasChanged ? lastChangedAtSeconds : double.NegativeInfinity,
                riseSeconds: 0.1);
        // The previous rate is captured before ChangeTo, because a revert returns to it.
        int previous = currentRateHz;
        ChangeTo(
            PlayableOnlinePeerRatePolicy.StepDown(currentRateHz),
            PlayableOnlinePeerRateReason.Loss,
            nowSeconds);
        probe = PlayableOnlinePeerRateProbe.Down;
        probeTrigger = trigger;
        probePreviousRateHz = previous;
        probeBeforeRateHz = previous;
        probeLossBefore = before;
        probeBeforeSpanSeconds = span;
        continueDescent = false;
        RestartProbeMeasurement(nowSeconds);
    }

    private bool AdvanceDownProbe(ushort lossBasisPoints, double nowSeconds)
    {
        // The probe is judged only after 5 measured seconds and 6 samples. Earlier packets return
        // false with the rate unchanged.
        if (!AccumulateProbeSample(
            lossBasisPoints,
            nowSeconds,
            5.0,
            out double after,
            out double sigma,
            out _))
        {
            return false;
        }

        // A positive drop means loss fell after stepping down.
        double drop = probeLossBefore - after;
        // Relief means the queue window minimum fell by at least the threshold captured when the
        // probe started.
        bool queueRelieved = !double.IsNaN(probeQueueBeforeSeconds)
            && queueDelay.TryWindowMinimum(
            nowSeconds,
            QueueDescentWindowSeconds(),
            double.NegativeInfinity,
            QueueDescentWindowMinimum(),
            out double queueAfter)
            && probeQueueBeforeSeconds - queueAfter >= probeQueueThresholdSeconds;
        bool queueOursFixedByProbe = probeQueueOursAtStart
            && !double.IsNaN(probeQueueExcessBeforeSeconds)
            && probeQueueExcessBeforeSeconds >= probeQueueThresholdSeconds;
        double lossActivity = 200.0;
        // Keep rules, for example: baseline 1500 and after 1100 gives a drop of 400. That keeps
        // the probe if 400 is at least the noise-scaled sigma, or if after is at most 500.
        // Continuation probes are kept without a test.
        if (probeTrigger == DownTrigger.Continuation || queueRelieved || queueOursFixedByProbe
            || drop >= Math.Max(
                lossActivity,
                PlayableOnlinePeerRatePolicy.DownKeepNoiseZFor(probeLossBefore) * sigma)
            || (drop >= lossActivity && after <= probeLossBefore * (1.0 / 3.0)))
        {
            // Keeping changes no rate, so the method reports false.
            KeepDownProbe(after, drop, nowSeconds);
            if (queueRelieved || queueOursFixedByProbe)
            {
                QueueCongestionProven(nowSeconds);
            }
            return false;
        }
        return RevertDownProbe(after, nowSeconds);
    }

    private bool KeepDownProbe(double after, double drop, double nowSeconds)
    {
        ProbesKept++;
        MarkDescentKept(nowSeconds);
        // The ideal drop scales the delivered share by the rate ratio. A baseline of 2000 going
        // from 30 to 20 Hz gives 8000 x 0.5 = 4000, so a drop of 3000 or more earns a
        // continuation.
        double ideal = (10000.0 - probeLossBefore)
            * ((double)probePreviousRateHz / currentRateHz - 1.0);
        continueDescent = currentRateHz > 20
            && drop >= 0.75 * ideal;
        continueDescentUntilSeconds = nowSeconds + 20.0;
        return false;
    }

    /// <summary>
    /// Shared end of every kept descent (kept probe, backpressure step or queue descent). It clears
    /// the floor so the next down probe takes the Initial path.
    /// </summary>
    private void MarkDescentKept(double nowSeconds)
    {
        probe = PlayableOnlinePeerRateProbe.None;
        continueDescent = false;
        radioFloorBasisPoints = -1.0;
        floorConditionSinceSeconds = -1.0;
        bypassConfirmStartedAtSeconds = -1.0;
        AfterDescentKept(nowSeconds);
        ResetFloorDrift();
    }

    private bool RevertDownProbe(double after, double nowSeconds)
    {
        ProbesReverted++;
        probe = PlayableOnlinePeerRateProbe.None;
        continueDescent = false;
        // The floor is the midpoint of the two means: a baseline of 1200 and an after of 1000 give
        // 1100.
        radioFloorBasisPoints = 0.5 * (probeLossBefore + after);
        // Bypass: the backoff is decayed, the wait is set from the current backoff, and then the
        // backoff is doubled (capped at 160s). Successive failures therefore wait 20s, then 40s.
        if (probeTrigger == DownTrigger.Bypass)
        {
            DecayBypassBackoff(nowSeconds);
            bypassAllowedAtSeconds = nowSeconds + bypassBackoffSeconds;
            bypassBackoffSeconds = Math.Min(bypassBackoffSeconds * 2.0, 160.0);
            bypassDecayMarkSeconds = nowSeconds;
        }
        else if (probeTrigger == DownTrigger.Fallback)
        {
            // Fallback doubles before the wait is set below, so the first fallback failure waits
            // 480s. Other triggers wait the current, decayed fallback backoff.
            DecayFallbackBackoff(nowSeconds);
            fallbackBackoffSeconds = Math.Min(fallbackBackoffSeconds * 2.0, 960.0);
            fallbackDecayMarkSeconds = nowSeconds;
        }
        else
        {
            DecayFallbackBackoff(nowSeconds);
        }
        fallbackAllowedAtSeconds = nowSeconds + fallbackBackoffSeconds;
        ChangeTo(
            probePreviousRateHz,
            PlayableOnlinePeerRateReason.ProbeRevert,
            nowSeconds);
        // The floor just changed, so drift tracking restarts from the next sample.
        ResetFloorDrift();
        return true;
    }

    /// <summary>
    /// A kept descent undoes a provisional up probe and holds the next up probe off
    /// for at least the current backoff.
    /// </summary>
    private void AfterDescentKept(double nowSeconds)
    {
        UndoProvisionalUpProbe(nowSeconds);
        // The allowed time only moves later, never earlier.
        upProbeAllowedAtSeconds = Math.Max(
            upProbeAllowedAtSeconds,
            nowSeconds + upProbeBackoffSeconds);
    }

    /// <summary>
    /// Slow decay of the fallback backoff: every 480s without a failure halves it,
    /// down to 240s.
    /// </summary>
    private void DecayFallbackBackoff(double nowSeconds)
    {
        // The mark starts at 0. A backoff of 960 with the mark 1000s old halves to 480 and then to
        // 240, and the mark advances 480s per halving.
        while (fallbackBackoffSeconds > 240.0
            && nowSeconds - fallbackDecayMarkSeconds >= 480.0)
        {
            fallbackBackoffSeconds = Math.Max(
                240.0,
                fallbackBackoffSeconds / 2.0);
            fallbackDecayMarkSeconds += 480.0;
        }
    }

    private void DecayBypassBackoff(double nowSeconds)
    {
        // For example, 160 with the mark 130s old halves twice, to 40.
        while (bypassBackoffSeconds > 20.0
            && nowSeconds - bypassDecayMarkSeconds >= 60.0)
        {
            bypassBackoffSeconds = Math.Max(20.0, bypassBackoffSeconds / 2.0);
            bypassDecayMarkSeconds += 60.0;
        }
    }

    private bool TryQueueDescent(ushort lossBasisPoints, double nowSeconds)
    {
        // Outside the queue measurement window, both queue timers are cleared.
        bool roundMeasure = QueueRoundMeasure(nowSeconds);
        if (!roundMeasure)
        {
            queueSuspectSinceSeconds = -1.0;
            queueStuckSinceSeconds = -1.0;
            return false;
        }
        double secondsSinceChange = hasChanged
            ? nowSeconds - lastChangedAtSeconds
            : double.PositiveInfinity;
        // The stuck-queue check runs before the rate gates, so it still works at 20 Hz and inside
        // the change gate.
        RebaseWhenQueueIsNotOurs(lossBasisPoints, nowSeconds);
        if (currentRateHz <= 20)
        {
            queueSuspectSinceSeconds = -1.0;
            return false;
        }
        // Below the 2s gate after a change nothing judges, not even a big queue.
        if (secondsSinceChange < 2.0)
        {
            queueSuspectSinceSeconds = -1.0;
            return false;
        }
        // Only delay samples sent after the last change are considered, so the old cadence cannot
        // justify a cut.
        double sentAfter = hasChanged ? lastChangedAtSeconds : double.NegativeInfinity;
        double thresholdSeconds = queueDelay.ThresholdSeconds;
        bool bigQueue = IsBigQueue(nowSeconds, sentAfter, thresholdSeconds);
        if (!bigQueue && secondsSinceChange < 3.0)
        {
            // The 2s relaxation serves the big-queue exception only; a normal
            // verdict waits 3s after a change.
            queueSuspectSinceSeconds = -1.0;
            return false;
        }
        double window = QueueDescentWindowSeconds();
        int minimum = QueueDescentWindowMinimum();
        bool thresholdExceeded = bigQueue
            || (queueDelay.TryExcess(
                    nowSeconds,
                    window,
                    sentAfter,
                    minimum,
                    out double excess)
                && excess >= thresholdSeconds);
        // Without a threshold excess, a rising minimum over the window still counts as growth.
        bool growing = thresholdExceeded
            || queueDelay.IsRising(nowSeconds, window, minimum, sentAfter, thresholdSeconds);
        if (!growing)
        {
            queueSuspectSinceSeconds = -1.0;
            return false;
        }
        // A congestion proof younger than 30s, or a big queue, skips the wait that requires
        // suspicion to last one full window (2s to 6s).
        bool provenRecently = nowSeconds - queueProvenAtSeconds < 30.0;
        if (!bigQueue && !provenRecently)
        {
            if (queueSuspectSinceSeconds < 0.0)
            {
                queueSuspectSinceSeconds = nowSeconds;
            }
            if (nowSeconds - queueSuspectSinceSeconds < window)
            {
                return false;
            }
        }
        const double trendWindowSeconds = 1.0;
        bool trendAvailable = queueDelay.TrySentTrend(
            nowSeconds,
            trendWindowSeconds,
            2,
            sentAfter,
            out double trendChange,
            out double trendSpan);
        // After any change, a send-interval trend is required before cutting.
        if (hasChanged && !trendAvailable)
        {
            return false;
        }
        // A trend falling by half the threshold or more means the queue is draining, so there is
        // no cut.
        if (trendAvailable && trendChange <= -0.5 * thresholdSeconds)
        {
            return false;
        }
        // Unless congestion was proven recently and loss is above 200 basis points, the cut also
        // needs overflowing loss or delay growth of 0.1s over 1s.
        if (!provenRecently || lossBasisPoints <= 200)
        {
            bool overflow = QueueOverflows(lossBasisPoints, nowSeconds);
            if (!overflow && !queueDelay.IsGrowing(
                nowSeconds,
                trendWindowSeconds,
                2,
                2,
                sentAfter,
                riseSeconds: 0.1 * trendWindowSeconds))
            {
                return false;
            }
        }
        queueSuspectSinceSeconds = -1.0;
        ChangeTo(
            PlayableOnlinePeerRatePolicy.StepDown(currentRateHz),
            PlayableOnlinePeerRateReason.Queue,
            nowSeconds);
        // A queue descent counts as a kept probe and renews the congestion proof.
        ProbesKept++;
        MarkDescentKept(nowSeconds);
        QueueCongestionProven(nowSeconds);
        return true;
    }

    /// <summary>
    /// Queue-overflow test. With a floor: snapshot loss above the floor by the larger
    /// of 2pt and 3 sigma, or a recent 2.5s mean more than 2pt over the floor.
    /// Without one: any snapshot loss over 2pt.
    /// </summary>
    private bool QueueOverflows(ushort lossBasisPoints, double nowSeconds)
    {
        // 200 basis points is the fixed bar when no floor is known.
        if (radioFloorBasisPoints < 0.0)
        {
            return lossBasisPoints > 200;
        }
        // With a floor of 300 and a sigma of 100, a single sample above 600 overflows.
        if (lossBasisPoints > radioFloorBasisPoints
            + Math.Max(
                200.0,
                3.0 * PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
                    radioFloorBasisPoints,
                    currentRateHz,
                    2.5)))
        {
            return true;
        }
        return TryRecentMean(nowSeconds, StableWindowStart(), 2.5, 6, out double mean, out _)
            && mean > radioFloorBasisPoints + 200.0;
    }

    /// <summary>
    /// A standing delay excess with a flat send-interval trend and no overflow is not
    /// this stream's queue: after 20s the meter rebases, the congestion proof is
    /// dropped and the up-probe backoff restarts at 45s.
    /// </summary>
    private void RebaseWhenQueueIsNotOurs(ushort lossBasisPoints, double nowSeconds)
    {
        double thresholdSeconds = queueDelay.ThresholdSeconds;
        double sentAfter = hasChanged ? lastChangedAtSeconds : double.NegativeInfinity;
        bool excessPresent = queueDelay.TryExcess(
            nowSeconds,
            QueueDescentWindowSeconds(),
            double.NegativeInfinity,
            QueueDescentWindowMinimum(),
            out double excess)
            && excess >= thresholdSeconds;
        bool trendSampled = queueDelay.TrySentTrend(
            nowSeconds,
            1.0,
            2,
            sentAfter,
            out double trendChange,
            out double trendSpan);
        // Stuck means: the excess holds, the trend neither falls by half the threshold nor rises
        // by 5% of its span, and loss does not overflow (ignored at 20 Hz, where no cut is
        // possible).
        bool stuck = excessPresent
            && trendSampled
            && trendChange > -0.5 * thresholdSeconds
            && trendChange < 0.05 * trendSpan
            && (currentRateHz <= 20
                || !QueueOverflows(lossBasisPoints, nowSeconds));
        if (!stuck)
        {
            queueStuckSinceSeconds = -1.0;
            return;
        }
        if (queueStuckSinceSeconds < 0.0)
        {
            queueStuckSinceSeconds = nowSeconds;
        }
        // The condition must hold continuously for 20s. Any break resets the timer above.
        if (nowSeconds - queueStuckSinceSeconds < 20.0)
        {
            return;
        }
        queueDelay.Rebase(
            nowSeconds,
            QueueDescentWindowSeconds(),
            QueueDescentWindowMinimum());
        queueStuckSinceSeconds = -1.0;
        queueProvenAtSeconds = double.NegativeInfinity;
        upProbeBackoffSeconds = 45.0;
        upProbeAllowedAtSeconds = nowSeconds + upProbeBackoffSeconds;
    }

    /// <summary>
    /// A threshold of 0.05s gives a 0.3s bar; 0.1s gives 0.4s. At least 4 samples are needed.
    /// </summary>
    private bool IsBigQueue(double nowSeconds, double sentAfter, double thresholdSeconds)
    {
        // A big queue is a 2s excess of at least four thresholds, never under 0.3s.
        return queueDelay.TryExcess(
                nowSeconds,
                2.0,
                sentAfter,
                4,
                out double bigExcess)
            && bigExcess >= Math.Max(
                4.0 * thresholdSeconds,
                0.3);
    }

    private bool QueueRoundMeasure(double nowSeconds)
    {
        // Queue measurement runs only inside a round, from 2.25s after its start.
        return inRound
            && nowSeconds >= roundStartedAtSeconds + 2.25;
    }

    /// <summary>
    /// Judges a queue-relief up cut from the send-interval trend over 1s since the
    /// cut. A plummeting or rising trend, or loss over 2pt, keeps the congestion
    /// proof; a flat, clean trend withdraws it, restores the pre-cut backoff and
    /// rebases the meter. A window too thin to judge waits; after 30s the judgment
    /// is dropped.
    /// </summary>
    private void JudgeUpProbeCut(ushort lossBasisPoints, double nowSeconds)
    {
        // Only armed by a queue cut of an up probe. It waits until no probe is running.
        if (!upCutJudgePending || probe != PlayableOnlinePeerRateProbe.None)
        {
            return;
        }
        // The trend is taken since the revert's change time.
        if (!queueDelay.TrySentTrend(
            nowSeconds,
            1.0,
            2,
            lastChangedAtSeconds,
            out double change,
            out double span))
        {
            // A trend that stays unavailable for 30s after the change drops the judgment, which
            // leaves the proof in place.
            if (nowSeconds - lastChangedAtSeconds >= 30.0)
            {
                upCutJudgePending = false;
            }
            return;
        }
        upCutJudgePending = false;
        double threshold = queueDelay.ThresholdSeconds;
        bool plummeted = change <= -0.5 * threshold;
        // Over a 1s span, a rise of 0.05s counts as activity.
        bool activity = change >= 0.05 * span;
        if (plummeted || activity || lossBasisPoints > 200)
        {
            return;
        }
        // A flat, clean trend withdraws the proof. The backoff saved before the cut replaces the
        // quadrupled one.
        queueProvenAtSeconds = double.NegativeInfinity;
        upProbeBackoffSeconds = upCutBackoffBeforeSeconds;
        upProbeAllowedAtSeconds = nowSeconds + upCutBackoffBeforeSeconds;
        queueDelay.Rebase(
            nowSeconds,
            QueueDescentWindowSeconds(),
            QueueDescentWindowMinimum());
    }

    /// <summary>Records proven congestion: the up-probe backoff rises to at least 300s.</summary>
    private void QueueCongestionProven(double nowSeconds)
    {
        queueProvenAtSeconds = nowSeconds;
        // Both values only move up.
        upProbeBackoffSeconds = Math.Max(upProbeBackoffSeconds, 300.0);
        upProbeAllowedAtSeconds = Math.Max(
            upProbeAllowedAtSeconds,
            nowSeconds + upProbeBackoffSeconds);
    }

    /// <summary>
    /// Up probes wait while the queue is filling: a standing excess of at least twice
    /// the noise (10ms minimum), or a rise above half the threshold, blocks them.
    /// </summary>
    private bool QueueAllowsUpProbe(double nowSeconds)
    {
        double thresholdSeconds = queueDelay.ThresholdSeconds;
        double excessWindow = QueueDescentWindowSeconds();
        int excessMinimum = QueueDescentWindowMinimum();
        // Noise of 3ms gives the 10ms minimum; 20ms of noise gives 40ms.
        double standingFloor = Math.Max(0.01, 2.0 * queueDelay.NoiseSeconds);
        if (queueDelay.TryExcess(
            nowSeconds,
            excessWindow,
            double.NegativeInfinity,
            excessMinimum,
            out double excess)
            && excess >= standingFloor)
        {
            return false;
        }
        return !queueDelay.IsRising(
            nowSeconds,
            excessWindow,
            excessMinimum,
            double.NegativeInfinity,
            0.5 * thresholdSeconds);
    }

    private bool StartUpProbe(double baseline, double span, double nowSeconds)
    {
        probeQueueBeforeSeconds = queueDelay.TryWindowMinimum(
            nowSeconds,
            QueueDescentWindowSeconds(),
            double.NegativeInfinity,
            QueueDescentWindowMinimum(),
            out double queueMinimum)
            ? queueMinimum
            : double.NaN;
        // The excess snapshot belongs to down probes only.
        probeQueueExcessBeforeSeconds = double.NaN;
        // The cut threshold adds the meter's noise to its threshold.
        probeQueueThresholdSeconds = queueDelay.ThresholdSeconds + queueDelay.NoiseSeconds;
        int previous = currentRateHz;
        ChangeTo(
            PlayableOnlinePeerRatePolicy.StepUp(currentRateHz, ceilingRateHz),
            PlayableOnlinePeerRateReason.UpProbe,
            nowSeconds);
        probe = PlayableOnlinePeerRateProbe.Up;
        probeTrigger = DownTrigger.None;
        probePreviousRateHz = previous;
        probeBeforeRateHz = previous;
        probeLossBefore = baseline;
        probeBeforeSpanSeconds = span;
        continueDescent = false;
        RestartProbeMeasurement(nowSeconds);
        return true;
    }

    private bool AdvanceUpProbe(ushort lossBasisPoints, double nowSeconds)
    {
        // A probe may cut only on its own stream's queue: the window minimum since
        // the probe started rising by the probe threshold reverts it.
        int probeTrendWindow = QueueUpCutWindowSamples();
        // The window holds 3 to 16 samples (0.75s to 4s), counts only samples since the probe
        // started, and needs at least half of them with a minimum of 3. It is judged only inside
        // the queue measurement window.
        if (!double.IsNaN(probeQueueBeforeSeconds)
            && QueueRoundMeasure(nowSeconds)
            && queueDelay.TryWindowMinimum(
                nowSeconds,
                probeTrendWindow * 0.25,
                probeStartedAtSeconds,
                Math.Max(3, probeTrendWindow / 2),
                out double queueAfter)
            && queueAfter - probeQueueBeforeSeconds >= probeQueueThresholdSeconds)
        {
            // The backoff is saved before RevertUpProbe quadruples it, so JudgeUpProbeCut can
            // restore it.
            double backoffBeforeCut = upProbeBackoffSeconds;
            RevertUpProbe(nowSeconds);
            QueueCongestionProven(nowSeconds);
            upCutJudgePending = true;
            upCutBackoffBeforeSeconds = backoffBeforeCut;
            return true;
        }

        // The jump must exceed the baseline by the larger of 500 basis points and three sigmas
        // computed with a zero span.
        double lossCatastrophe = probeLossBefore
            + Math.Max(
                500.0,
                3.0 * PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
                    probeLossBefore,
                    currentRateHz,
                    0.0));
        // A catastrophic loss jump inside a round reverts at once.
        if (inRound && lossBasisPoints >= lossCatastrophe)
        {
            return RevertUpProbe(nowSeconds);
        }
        // A first verdict comes after 2.5 measured seconds and 6 samples.
        if (!AccumulateProbeSample(
            lossBasisPoints,
            nowSeconds,
            2.5,
            out double after,
            out double sigma,
            out double measured))
        {
            return false;
        }
        double delta = after - probeLossBefore;
        // Early revert: with a baseline of 100 and a sigma of 150, the bar is an after of 400 or
        // more.
        if (delta >= Math.Max(200.0, 2.0 * sigma))
        {
            return RevertUpProbe(nowSeconds);
        }
        // The stricter late test waits for 7.5 measured seconds. Until then the probe keeps
        // running.
        if (measured < 7.5)
        {
            return false;
        }
        // Late revert, with the same numbers: the bar is max(100, 75), so an after of 200 or more
        // reverts.
        if (delta >= Math.Max(100.0, 0.5 * sigma))
        {
            return RevertUpProbe(nowSeconds);
        }

        // A kept up probe stays provisional for 300s from the probe start. The next up probe may
        // come 10s later, and the backoff stays unchanged until confirmation.
        ProbesKept++;
        probe = PlayableOnlinePeerRateProbe.None;
        upProbeRaisedToHz = currentRateHz;
        upProbeRaisedAtSeconds = probeStartedAtSeconds;
        upProbeAllowedAtSeconds = nowSeconds + 10.0;
        ResetFloorDrift();
        return false;
    }

    private bool RevertUpProbe(double nowSeconds)
    {
        ProbesReverted++;
        probe = PlayableOnlinePeerRateProbe.None;
        FailUpProbe(nowSeconds);
        return ChangeTo(
            probePreviousRateHz,
            PlayableOnlinePeerRateReason.ProbeRevert,
            nowSeconds);
    }

    /// <summary>
    /// A failed up probe quadruples the up-probe backoff, up to 960s.
    /// </summary>
    private void FailUpProbe(double nowSeconds)
    {
        // From 45s, successive failures give 180s, 720s, then 960s.
        upProbeBackoffSeconds = Math.Min(upProbeBackoffSeconds * 4.0, 960.0);
        upProbeAllowedAtSeconds = nowSeconds + upProbeBackoffSeconds;
    }

    /// <summary>
    /// A raised rate held for 300s confirms the up probe and restores the base
    /// backoff of 45s.
    /// </summary>
    private void ConfirmProvisionalUpProbe(double nowSeconds)
    {
        // Confirmation needs the rate to still be at or above the raised rate.
        if (upProbeRaisedToHz == 0 || currentRateHz < upProbeRaisedToHz)
        {
            return;
        }
        if (nowSeconds - upProbeRaisedAtSeconds < 300.0)
        {
            return;
        }
        upProbeBackoffSeconds = 45.0;
        upProbeRaisedToHz = 0;
    }

    /// <summary>
    /// A descent below a provisionally raised rate within 300s of the raise
    /// quadruples the up-probe backoff, up to 960s.
    /// </summary>
    private void UndoProvisionalUpProbe(double nowSeconds)
    {
        if (upProbeRaisedToHz == 0 || currentRateHz >= upProbeRaisedToHz)
        {
            return;
        }
        // A descent 300s or more after the raise only clears the provisional state, with no
        // penalty.
        bool realized = nowSeconds - upProbeRaisedAtSeconds < 300.0;
        upProbeRaisedToHz = 0;
        if (realized)
        {
            upProbeBackoffSeconds = Math.Min(upProbeBackoffSeconds * 4.0, 960.0);
        }
    }

    private void RestartProbeMeasurement(double nowSeconds)
    {
        probeStartedAtSeconds = nowSeconds;
        probeMeasuredSeconds = 0.0;
        probeLossSum = 0.0;
        probeLossSamples = 0;
        // NaN makes the first sample add no measured time.
        probeLastSampleAtSeconds = double.NaN;
    }

    private bool AccumulateProbeSample(
        ushort lossBasisPoints,
        double nowSeconds,
        double measureSeconds,
        out double after,
        out double sigma,
        out double measured)
    {
        after = 0.0;
        sigma = 0.0;
        measured = probeMeasuredSeconds;
        // Samples outside measurement are ignored and the last-sample time is not moved, so the
        // following gap is still capped below.
        if (!SampleIsMeasure(nowSeconds))
        {
            return false;
        }

        if (!double.IsNaN(probeLastSampleAtSeconds))
        {
            // Each gap is credited at most 0.5s. At 0.25s spacing, 5 measured seconds takes 21
            // samples; a 3s silence adds only 0.5s.
            probeMeasuredSeconds += Math.Min(0.5, Math.Max(0.0, nowSeconds - probeLastSampleAtSeconds));
        }
        probeLastSampleAtSeconds = nowSeconds;
        probeLossSum += lossBasisPoints;
        probeLossSamples++;
        measured = probeMeasuredSeconds;
        if (measured < measureSeconds || probeLossSamples < 6)
        {
            return false;
        }

        after = probeLossSum / probeLossSamples;
        double beforeSigma = PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
            probeLossBefore,
            probeBeforeRateHz,
            probeBeforeSpanSeconds);
        double afterSigma = PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
            after,
            currentRateHz,
            measured);
        // The two sigmas combine in quadrature: 3 and 4 give 5.
        sigma = Math.Sqrt(beforeSigma * beforeSigma + afterSigma * afterSigma);
        return true;
    }

    private void UpdateFloor(ushort lossBasisPoints, double nowSeconds)
    {
        // Floor pressure and drift apply only while a floor is known.
        if (radioFloorBasisPoints >= 0.0)
        {
            if (probe == PlayableOnlinePeerRateProbe.None && SampleIsMeasure(nowSeconds))
            {
                // A rate change or a reset reseeds the drift mean from this sample.
                if (floorDriftLastAtSeconds < 0.0 || floorDriftRateHz != currentRateHz)
                {
                    floorDriftRateHz = currentRateHz;
                    floorDriftMean = lossBasisPoints;
                    floorDriftAgeSeconds = 0.0;
                }
                else
                {
                    double age = Math.Max(0.0, nowSeconds - floorDriftLastAtSeconds);
                    // Smoothing with a 30s time constant, weighted by the gap since the last drift
                    // sample.
                    floorDriftMean += (lossBasisPoints - floorDriftMean)
                        * (1.0 - Math.Exp(-age / 30.0));
                    floorDriftAgeSeconds += age;
                }
                floorDriftLastAtSeconds = nowSeconds;
                // After 15s of tracked time, the floor may drop to the drift mean plus two sigmas.
                // It is never raised here.
                if (floorDriftAgeSeconds >= 15.0)
                {
                    double drifted = floorDriftMean
                        + 2.0 * PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
                            floorDriftMean,
                            currentRateHz,
                            30.0);
                    if (drifted < radioFloorBasisPoints)
                    {
                        radioFloorBasisPoints = drifted;
                    }
                }
            }

            double pressure = radioFloorBasisPoints
                + Math.Max(
                    200.0,
                    3.0 * PlayableOnlinePeerRatePolicy.LossNoiseSigmaBasisPoints(
                        radioFloorBasisPoints,
                        currentRateHz,
                        2.5));
            // A 2.5s recent mean above the pressure bar starts the 1s floor condition that
            // TryDownProbe times.
            if (TryRecentMean(nowSeconds, StableWindowStart(), 2.5, 6, out double recent, out _)
                && recent > pressure)
            {
                if (floorConditionSinceSeconds < 0.0)
                {
                    floorConditionSinceSeconds = nowSeconds;
                }
            }
            else
            {
                floorConditionSinceSeconds = -1.0;
            }
        }
    }

    private void ResetFloorDrift()
    {
        floorDriftLastAtSeconds = -1.0;
        floorDriftAgeSeconds = 0.0;
    }

    private bool SampleIsMeasure(double nowSeconds)
    {
        return inRound && nowSeconds >= StableWindowStart();
    }

    /// <summary>
    /// Samples count from 2.25s after the round start or the last rate change,
    /// whichever is later.
    /// </summary>
    private double StableWindowStart()
    {
        // With a round started at 100s and a last change at 105s, sampling counts from 107.25s.
        double start = roundStartedAtSeconds + 2.25;
        if (hasChanged)
        {
            start = Math.Max(start, lastChangedAtSeconds + 2.25);
        }
        return start;
    }

    private void RecordRecentLoss(double nowSeconds, ushort lossBasisPoints)
    {
        // When the ring is full the slot equals the head: with head 5 and count 64, slot 5 is
        // overwritten and the head moves to 6.
        int slot = (recentLossHead + recentLossCount) % RecentLossCapacity;
        if (recentLossCount == RecentLossCapacity)
        {
            recentLossHead = (recentLossHead + 1) % RecentLossCapacity;
        }
        else
        {
            recentLossCount++;
        }
        recentLossAtSeconds[slot] = nowSeconds;
        recentLossBasisPoints[slot] = lossBasisPoints;
        // The rate is stored so that means only use samples taken at the current rate.
        recentLossRateHz[slot] = currentRateHz;
        // Samples taken outside a round carry a false flag and are never averaged.
        recentLossInRound[slot] = inRound;
    }

    private bool TryRecentMean(
        double nowSeconds,
        double fromSeconds,
        double maximumAgeSeconds,
        int minimumSamples,
        out double mean,
        out double spanSeconds)
    {
        // The lower bound is the later of the caller's start and the age limit.
        double oldestAllowed = Math.Max(fromSeconds, nowSeconds - maximumAgeSeconds);
        double sum = 0.0;
        int count = 0;
        double minSeconds = double.PositiveInfinity;
        double maxSeconds = double.NegativeInfinity;
        for (int index = 0; index < recentLossCount; index++)
        {
            int slot = (recentLossHead + index) % RecentLossCapacity;
            double at = recentLossAtSeconds[slot];
            // Future, out-of-round and other-rate samples are skipped.
            if (at < oldestAllowed || at > nowSeconds
                || !recentLossInRound[slot]
                || recentLossRateHz[slot] != currentRateHz)
            {
                continue;
            }
            sum += recentLossBasisPoints[slot];
            count++;
            minSeconds = Math.Min(minSeconds, at);
            maxSeconds = Math.Max(maxSeconds, at);
        }
        // At least one sample is always required, even when zero is asked for.
        if (count < Math.Max(1, minimumSamples))
        {
            mean = 0.0;
            spanSeconds = 0.0;
            return false;
        }
        mean = sum / count;
        // The span is the time between the oldest and newest samples used; a single sample gives
        // 0.
        spanSeconds = Math.Max(0.0, maxSeconds - minSeconds);
        return true;
    }

    private bool CanChange(double nowSeconds)
    {
        // Any change blocks another for 10s, except the first change.
        return !hasChanged || nowSeconds - lastChangedAtSeconds >= 10.0;
    }

    private bool ChangeTo(
        int nextRateHz,
        PlayableOnlinePeerRateReason nextReason,
        double nowSeconds)
    {
        // A request for the same rate changes nothing: the timers and hold stay as they were and
        // the result is false.
        if (nextRateHz == currentRateHz)
        {
            return false;
        }

        currentRateHz = nextRateHz;
        reason = nextReason;
        hasChanged = true;
        lastChangedAtSeconds = nowSeconds;
        // A change isolates recent pressure and reflects only in arrivals sent on
        // the new cadence; no sample from the old period may justify either move.
        lossHighSinceSeconds = -1.0;
        stableSinceSeconds = -1.0;
        return true;
    }

    private static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
    }

    /// <summary>
    /// Recorded when a down probe starts. Continuation is kept unconditionally; Bypass and Fallback
    /// choose which backoff a revert grows; None marks up probes.
    /// </summary>
    private enum DownTrigger : byte
    {
        None = 0,
        Initial = 1,
        Continuation = 2,
        Bypass = 3,
        Fallback = 4,
    }
}
