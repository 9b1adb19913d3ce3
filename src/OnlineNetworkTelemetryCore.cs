/// <summary>
/// Declares plain telemetry data: a byte enum of three correction bands, a metric summary of count,
/// mean, maximum and P50, P95 and P99 percentiles, and a per-window network health sample of
/// round-trip, loss, jitter, cushion, frame-rate, underrun and stall figures.
/// </summary>
public enum PlayableOnlineTelemetryCorrectionBand : byte
{
    Retained = 0,
    Adopted = 1,
    Teleport = 2
}

public struct PlayableOnlineMetricSummary
{
    public long Count;
    public double Mean;
    public double Maximum;
    public double P50;
    public double P95;
    public double P99;
}

public struct PlayableOnlineNetworkHealthSample
{
    public double WindowSeconds;
    public double RttMilliseconds;
    public double RttVariationMilliseconds;
    public double RttP95Milliseconds;
    public long RttSamples;
    public double LossPercent;
    public long SnapshotsReceived;
    public double JitterP95Milliseconds;
    public double SnapshotRateHz;
    public double CushionMilliseconds;
    public double FramesPerSecond;
    public long UnderrunFrames;
    public long CriticalStalls;
    public double CriticalStallP95Milliseconds;
    public int InputRedundancy;
    public bool PredictionEnabled;
}
