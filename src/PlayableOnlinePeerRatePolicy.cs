/*
 * Supplies the tuning constants and pure helper functions that per-subscriber snapshot-rate
 * decisions rely on. A small set of steps orders the supported rates, each normalized with
 * PlayableOnlineSnapshotRate.SupportedOrDefault: StepDown moves from the default rate to 40, then
 * 30, then 20, and StepUp climbs the other way and clamps to a ceiling. Other helpers size sample
 * windows and noise thresholds from measured loss. The load functions multiply pages, pairs and
 * rate into packet and bit rates, and SessionThroughputCeiling combines them with the disc and
 * decoy limits to give a worst-case session figure.
 */
using System;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Pure per-subscriber authoritative snapshot-rate policy.
/// </summary>
public static class PlayableOnlinePeerRatePolicy {
    /// <summary>
    /// Loss thresholds below are in basis points of loss (10000 = 100 %) and durations are in
    /// seconds; SessionThroughputCeiling passes ThroughputReservedEventCount as its reserved-event
    /// count.
    /// </summary>
    public const int ThroughputReservedEventCount = 1;
    public const ushort DownshiftLossBasisPoints = 200; // 2 %
    public const ushort UpshiftLossBasisPoints = 50;    // 0.5 %
    public const double DownshiftSustainSeconds = 2.0;
    public const double UpshiftStableSeconds = 10.0;
    public const double MinimumChangeIntervalSeconds = 10.0;
    public const double ProbeSettleSeconds = 2.25;
    public const double DownProbeMeasureSeconds = 5.0;
    public const int ProbeMinimumSamples = 6;
    public const double ProbeMeasureGapSeconds = 0.5;
    public const double ProbeBeforeMaximumSeconds = 8.0;
    public const int ProbeBeforeMinimumSamples = 4;
    public const double ProbeBeforeRampSeconds = 1.0;
    public const double LossNoiseVarianceFactor = 2.0;
    public const double LossNoiseMinimumFraction = 0.005;
    public const ushort ProbeSignificantLossBasisPoints = 200;
    public const double DownKeepNoiseZ = 1.75;
    public const double DownKeepNoiseZHighLoss = 0.75;
    public const ushort DownKeepHighLossStartBasisPoints = 2000;
    public const ushort DownKeepHighLossEndBasisPoints = 5000;
    public const double DownKeepVanishFraction = 1.0 / 3.0;
    public const double SaturationRatio = 0.75;
    public const double DescentContinuationWindowSeconds = 20.0;
    public const double FloorConditionWindowSeconds = 2.5;
    public const int FloorConditionMinimumSamples = 6;
    public const double FloorConditionSustainSeconds = 1.0;
    public const double BypassNoiseZ = 3.0;
    public const double BypassConfirmSeconds = 2.5;
    public const double BypassConfirmNoiseZ = 2.0;
    public const double BypassBackoffBaseSeconds = 20.0;
    public const double BypassBackoffMaximumSeconds = 160.0;
    public const double BypassDecaySeconds = 60.0;
    public const double FallbackReprobeBaseSeconds = 240.0;
    public const double FallbackReprobeMaximumSeconds = 960.0;
    public const double FallbackDecaySeconds = 480.0;
    public const double FloorDriftTimeConstantSeconds = 30.0;
    public const double FloorDriftMinimumAgeSeconds = 15.0;
    public const double FloorDriftNoiseZ = 2.0;
    public const double UpProbeBackoffBaseSeconds = 45.0;
    public const double UpProbeBackoffFactor = 4.0;
    public const double UpProbeBackoffMaximumSeconds = 960.0;
    public const double UpProbeMeasureSeconds = 2.5;
    public const double UpProbeConfirmSeconds = 7.5;
    public const double UpProbeBaselineMaximumSeconds = 15.0;
    public const double UpProbeClimbSeconds = 10.0;
    public const double UpRevertNoiseZ = 2.0;
    public const double UpKeepNoiseZ = 0.5;
    public const ushort UpKeepMinimumBasisPoints = 100;
    public const double UpFastFailNoiseZ = 3.0;
    public const ushort UpFastFailMinimumBasisPoints = 500;
    public const double UpProbeFailureWindowSeconds = 300.0;
    public const double QueueBaseBucketSeconds = 10.0;
    public const int QueueBaseBucketCount = 60;
    public const double QueueRebaseSeconds = 20.0;
    public const double QueueNoiseShortWindowSeconds = 1.0;
    public const int QueueNoiseShortMinimumSamples = 2;
    public const double QueueNoiseLongWindowSeconds = 8.0;
    public const int QueueNoiseLongMinimumSamples = 6;
    public const double QueueNoiseInitialSeconds = 0.0;
    public const double QueueNoiseTimeConstantSeconds = 20.0;
    public const double QueueMinimumSeconds = 0.06;
    public const double QueueNoiseFactor = 4.0;
    public const double QueueJitterFloorFactor = 3.0;
    public const double QueueJitterFloorMaximumSeconds = 1.0;
    public const double QueueDescentIntervalSeconds = 3.0;
    public const double QueueBigFactor = 4.0;
    public const double QueueBigMinimumSeconds = 0.30;
    public const double QueueBigWindowSeconds = 2.0;
    public const int QueueBigWindowMinimumSamples = 4;
    public const double QueueBigIntervalSeconds = 2.0;
    public const double QueueUpProbeBackoffBaseSeconds = 300.0;
    public const double QueueProvenHoldSeconds = 30.0;
    public const double QueueUpGateMinimumSeconds = 0.01;
    public const double QueueUpGateNoiseFactor = 2.0;
    public const double QueueCleanExponent = 4.0;
    public const double QueueDescentFalseAlarm = 0.001;
    public const int QueueDescentMinimumWindowSamples = 8;
    public const int QueueDescentMaximumWindowSamples = 24;
    public const double QueueUpCutFalseAlarm = 0.01;
    public const int QueueUpCutMinimumWindowSamples = 3;
    public const int QueueUpCutMaximumWindowSamples = 16;
    public const double QueueLossTimeConstantSeconds = 5.0;
    public const double QueueMaximumRttSeconds = 60.0;
    public const double QueueBurstSilenceSeconds = 0.6;
    public const double QueueGrowthWindowSeconds = 1.0;
    public const int QueueGrowthWindowMinimumSamples = 2;
    public const int QueueGrowthWindows = 2;
    public const double QueueGrowthRisePerSecond = 0.10;
    public const double QueueFallThresholdFraction = 0.5;

    /// <summary>
    /// Infer a peak-window size from a clean-packet estimate and a false-alarm
    /// budget: ceil(log(falseAlarm)/log(1-clean)) with clean = (1-loss)^4,
    /// clamped to [minimum, maximum]. A nearly clean link uses the minimum.
    /// </summary>
    public static int QueueWindowSamples(double lossBasisPoints, double falseAlarm,
        int minimum, int maximum) {
        // Capping the loss at 0.99 keeps clean above zero, so 1 - clean stays below 1 and its log
        // is a nonzero divisor.
        double lossFraction = Math.Max(0.0,
            Math.Min(0.99, lossBasisPoints / 10000.0));
        double clean = Math.Pow(1.0 - lossFraction, PlayableOnlinePeerRatePolicy.QueueCleanExponent);
        // A clean fraction of 0.999 or more needs loss below about 2.5 basis points; such a link
        // goes straight to the minimum window.
        if (clean >= 0.999)
            return minimum;
        // This is the smallest n with (1 - clean)^n <= falseAlarm. For example, with the
        // queue-descent settings (falseAlarm 0.001, minimum 8, maximum 24) and 1000 bp of loss,
        // clean = 0.9^4 = 0.656 and ln(0.001)/ln(0.344) = 6.47, which rounds up to 7 and clamps to
        // 8. At 3000 bp, clean = 0.24 and the ratio is 25.2, which rounds up to 26 and clamps to
        // 24.
        double samples = Math.Ceiling(Math.Log(falseAlarm) / Math.Log(1.0 - clean));
        return (int)Math.Max(minimum, Math.Min(maximum, samples));
    }

    /// <summary>
    /// The z-score the downshift delivery mean must sit below to distrust its
    /// peaks. Tapering from DownKeepNoiseZ at 20 % loss to
    /// DownKeepNoiseZHighLoss at 50 %, constant beyond.
    /// </summary>
    public static double DownKeepNoiseZFor(double lossBeforeBasisPoints) {
        // The result is a linear blend between the two z-scores. For example, 3500 bp gives
        // fraction (3500 - 2000) / 3000 = 0.5, so z = 1.75 - 1.0 * 0.5 = 1.25. Anything at or
        // below 2000 bp gives 1.75, and anything at or above 5000 bp gives 0.75.
        double high = (double)DownKeepHighLossStartBasisPoints;
        double span = DownKeepHighLossEndBasisPoints - high;
        double fraction = Math.Max(0.0, Math.Min(1.0,
            (lossBeforeBasisPoints - high) / span));
        return DownKeepNoiseZ + (DownKeepNoiseZHighLoss - DownKeepNoiseZ) * fraction;
    }

    /// <summary>
    /// Sampling standard deviation (in basis points of loss) of a
    /// packet-derived loss estimate, treating the packets in the span as
    /// independent.
    /// </summary>
    public static double LossNoiseSigmaBasisPoints(double lossBasisPoints,
        int rateHz, double spanSeconds) {
        // The loss fraction is held to at least LossNoiseMinimumFraction, so a zero measured loss
        // still gives a nonzero sigma. The 0.995 cap keeps the binomial variance term positive.
        double lossFraction = Math.Max(LossNoiseMinimumFraction, Math.Min(0.995,
            lossBasisPoints / 10000.0));
        // The packet count assumes at least 1 Hz and adds two seconds to the span, so short or
        // zero spans still count some packets. For example, 100 bp at 30 Hz over 5 s gives 210
        // packets, and sqrt(0.01 * 0.99 * 2 / 210) * 10000 is about 97 bp.
        double packets = Math.Max(1.0, (double)rateHz) *
            (Math.Max(0.0, spanSeconds) + 2.0);
        return 10000.0 *
            Math.Sqrt(lossFraction * (1.0 - lossFraction) * LossNoiseVarianceFactor / packets);
    }

    /// <summary>
    /// Player counts outside 2..6 throw. Every count inside that range gets the same default rate.
    /// </summary>
    public static int CapacityRateHz(int playerCount) {
        if (playerCount < 2 || playerCount > 6)
            throw new ArgumentOutOfRangeException("playerCount");
        return PlayableOnlineSnapshotRate.DefaultRateHz;
    }

    /// <summary>
    /// The starting rate is the capacity rate, capped at the configured ceiling after that ceiling
    /// is normalized to a supported value.
    /// </summary>
    public static int InitialRateHz(int configuredCeilingHz, int playerCount) {
        return ClampToCeiling(PlayableOnlineSnapshotRate.SupportedOrDefault(configuredCeilingHz),
            CapacityRateHz(playerCount));
    }

    /// <summary>
    /// Any normalized rate other than the default or 40 maps to 20, so 20 is the floor and repeated
    /// calls settle there.
    /// </summary>
    public static int StepDown(int rateHz) {
        switch (PlayableOnlineSnapshotRate.SupportedOrDefault(rateHz)) {
            case PlayableOnlineSnapshotRate.DefaultRateHz: return 40;
            case 40: return 30;
            default: return 20;
        }
    }

    /// <summary>
    /// StepUp clamps after stepping. When rateHz is already above ceilingHz, the result can
    /// therefore be lower than rateHz. For example, a rate of 40 with a ceiling of 30 steps to the
    /// default rate and then clamps back to 30.
    /// </summary>
    public static int StepUp(int rateHz, int ceilingHz) {
        int next;
        switch (PlayableOnlineSnapshotRate.SupportedOrDefault(rateHz)) {
            case 20: next = 30; break;
            case 30: next = 40; break;
            default: next = PlayableOnlineSnapshotRate.DefaultRateHz; break;
        }
        return ClampToCeiling(next, ceilingHz);
    }

    /// <summary>
    /// Each reason maps to a fixed lowercase token. A value outside the listed cases throws instead
    /// of producing an empty token.
    /// </summary>
    public static string ReasonToken(PlayableOnlinePeerRateReason reason) {
        switch (reason) {
            case PlayableOnlinePeerRateReason.Initial: return "initial";
            case PlayableOnlinePeerRateReason.Capacity: return "capacity";
            case PlayableOnlinePeerRateReason.Loss: return "loss";
            case PlayableOnlinePeerRateReason.Backpressure: return "backpressure";
            case PlayableOnlinePeerRateReason.Stable: return "stable";
            case PlayableOnlinePeerRateReason.ProbeRevert: return "probe-revert";
            case PlayableOnlinePeerRateReason.UpProbe: return "up-probe";
            case PlayableOnlinePeerRateReason.Queue: return "queue";
            default: throw new ArgumentOutOfRangeException("reason");
        }
    }

    /// <summary>
    /// Deterministic upper bound of the connected subscriber mesh, not a
    /// guaranteed packet count or measured utilisation of radio airtime.
    /// </summary>
    public static int PacketsPerSecond(int pageCount, int pairCount, int rateHz) {
        // The result is pages times pairs times rate, and the checked multiply throws
        // OverflowException instead of wrapping. For example, 2 pages, 4 pairs and 30 Hz give 240
        // packets per second.
        ValidateLoadInputs(pageCount, pairCount);
        return checked(pageCount * pairCount * PlayableOnlineSnapshotRate.SupportedOrDefault(rateHz));
    }

    /// <summary>
    /// Packet sizes must be between 1 and 1200 bytes. The product is widened to long before
    /// multiplying by bytes and bits, so 240 packets of 1200 bytes give 2,304,000 bits per second.
    /// </summary>
    public static long BitsPerSecond(int pageCount, int pairCount, int rateHz, int packetBytes) {
        if (packetBytes <= 0 || packetBytes > 1200)
            throw new ArgumentOutOfRangeException("packetBytes");
        return checked((long)PacketsPerSecond(pageCount, pairCount, rateHz) * packetBytes * 8L);
    }

    /// <summary>
    /// The worst-case figure uses one reserved event, the largest live-decoy count for the player
    /// count and two tentacle lanes to size a page. The page count comes from the maximum disc
    /// count. The rate, packet count and bit rate then follow at full 1200-byte packets, with one
    /// pair per player.
    /// </summary>
    public static PlayableOnlineSessionThroughputCeiling SessionThroughputCeiling(
        int configuredCeilingHz, int playerCount) {
        int reservedEvents = ThroughputReservedEventCount;
        int liveDecoys = OnlinePowerupReplicationPolicy.MaximumLiveDecoyCountForPlayers(playerCount);
        int tentacleLaneCount = 2;
        int pageCapacity = OnlineDiscPaginationPolicy.PageCapacityForSnapshot(playerCount, reservedEvents,
            liveDecoys, tentacleLaneCount, 1);
        int maximumDiscCount = OnlinePowerupReplicationPolicy.MaximumDiscCountForPlayers(playerCount);
        int pageCount = OnlineDiscPaginationPolicy.PageCount(maximumDiscCount, pageCapacity);
        int rateHz = InitialRateHz(configuredCeilingHz, playerCount);
        int packetsPerSecond = PacketsPerSecond(pageCount, playerCount, rateHz);
        long bitsPerSecond = BitsPerSecond(pageCount, playerCount, rateHz, 1200);
        return new PlayableOnlineSessionThroughputCeiling {
            PlayerCount = playerCount,
            MaximumDiscCount = maximumDiscCount,
            PageCapacity = pageCapacity,
            PageCount = pageCount,
            PairCount = playerCount,
            RateHz = rateHz,
            PacketBytes = 1200,
            PacketsPerSecond = packetsPerSecond,
            PayloadBitsPerSecond = bitsPerSecond,
        };
    }

    /// <summary>
    /// Local worst case for an app pause-and-resume: the replay must cover the
    /// ticks elapsed during the pause, so it scales with the rate.
    /// </summary>
    public static int MaximumHitchPackets(int pageCount, int pairCount, int rateHz,
        int hitchTicks) {
        // Adding TickRateHz - 1 before dividing rounds the packets per pair up, so a hitch that
        // covers only part of a snapshot interval still counts one whole packet. The checked
        // operations throw on overflow.
        ValidateLoadInputs(pageCount, pairCount);
        if (hitchTicks <= 0)
            throw new ArgumentOutOfRangeException("hitchTicks");
        int supportedRate = PlayableOnlineSnapshotRate.SupportedOrDefault(rateHz);
        int hitchPackets = checked(hitchTicks * supportedRate + PlayableOnlineSnapshotRate.TickRateHz - 1)
            / PlayableOnlineSnapshotRate.TickRateHz;
        return checked(pageCount * pairCount * hitchPackets);
    }

    /// <summary>
    /// This uses the same product as MaximumHitchPackets but divides as a double without rounding
    /// up, so it never exceeds that worst case.
    /// </summary>
    public static double AverageHitchPackets(int pageCount, int pairCount, int rateHz,
        int hitchTicks) {
        ValidateLoadInputs(pageCount, pairCount);
        if (hitchTicks <= 0)
            throw new ArgumentOutOfRangeException("hitchTicks");
        return pageCount * pairCount * (double)hitchTicks *
            PlayableOnlineSnapshotRate.SupportedOrDefault(rateHz) / PlayableOnlineSnapshotRate.TickRateHz;
    }

    /// <summary>
    /// Both inputs are normalized first. A request above the ceiling falls to the highest rate step
    /// that does not exceed the ceiling, checked from the default rate down through 40, 30 and 20;
    /// for example, the default rate with a ceiling of 30 returns 30.
    /// </summary>
    private static int ClampToCeiling(int requestedRateHz, int ceilingHz) {
        int requested = PlayableOnlineSnapshotRate.SupportedOrDefault(requestedRateHz);
        int ceiling = PlayableOnlineSnapshotRate.SupportedOrDefault(ceilingHz);
        if (requested <= ceiling)
            return requested;
        if (ceiling >= PlayableOnlineSnapshotRate.DefaultRateHz)
            return PlayableOnlineSnapshotRate.DefaultRateHz;
        if (ceiling >= 40)
            return 40;
        if (ceiling >= 30)
            return 30;
        return 20;
    }

    /// <summary>
    /// The pair range of 2..6 matches the player range that CapacityRateHz accepts.
    /// </summary>
    private static void ValidateLoadInputs(int pageCount, int pairCount) {
        if (pageCount <= 0)
            throw new ArgumentOutOfRangeException("pageCount");
        if (pairCount < 2 || pairCount > 6)
            throw new ArgumentOutOfRangeException("pairCount");
    }
}
