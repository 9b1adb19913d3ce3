/*
 * Declares the data used for per-peer send-rate control and telemetry: a three-state probe
 * direction, an eight-value reason code, and a snapshot struct of counters and metric summaries.
 * The snapshot reuses PlayableOnlineMetricSummary for every distribution, so each latency,
 * magnitude and allocation figure carries a count, mean, maximum and three percentiles.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Transport;

/// <summary>
/// Byte-backed, and None is zero, so a defaulted field means no probe.
/// </summary>
public enum PlayableOnlinePeerRateProbe : byte
{
    None = 0,
    Down = 1,
    Up = 2
}

/// <summary>
/// Initial is zero, so a defaulted reason reads as Initial.
/// </summary>
public enum PlayableOnlinePeerRateReason : byte
{
    Initial = 0,
    Capacity = 1,
    Loss = 2,
    Backpressure = 3,
    Stable = 4,
    ProbeRevert = 5,
    UpProbe = 6,
    Queue = 7
}

/// <summary>
/// For each of the Retained, Adopted and Teleport correction bands it keeps one count and one
/// magnitude summary.
/// </summary>
public struct PlayableOnlinePeerTelemetrySnapshot
{
    public double DurationSeconds;
    public long RttSamples;
    public double SmoothedRttMilliseconds;
    public double RttVariationMilliseconds;
    public double ArrivalJitterMilliseconds;
    public long SnapshotsObserved;
    public long SnapshotsLost;
    public long SnapshotsReordered;
    public long CommandBackpressureDrops;
    public long SnapshotBackpressureDrops;
    public long UnderrunFrames;
    public long UnderrunEpisodes;
    public double UnderrunTotalMilliseconds;
    public long RetainedCorrections;
    public long AdoptedCorrections;
    public long TeleportCorrections;
    public PlayableOnlineMetricSummary RawLatenessMilliseconds;
    public PlayableOnlineMetricSummary ReadyLatenessMilliseconds;
    public PlayableOnlineMetricSummary ReadyDelayMilliseconds;
    public PlayableOnlineMetricSummary UnderrunDurationMilliseconds;
    public PlayableOnlineMetricSummary CriticalWatermarkStallMilliseconds;
    public PlayableOnlineMetricSummary AckAgeTicks;
    public PlayableOnlineMetricSummary ReplayLengthTicks;
    public PlayableOnlineMetricSummary RetainedMagnitude;
    public PlayableOnlineMetricSummary AdoptedMagnitude;
    public PlayableOnlineMetricSummary TeleportMagnitude;
    public PlayableOnlineMetricSummary RuntimeAllocatedBytes;
    public PlayableOnlineMetricSummary PresentationAllocatedBytes;
    public PlayableOnlineMetricSummary RttMilliseconds;
}
