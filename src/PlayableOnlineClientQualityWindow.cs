/*
 * Keeps a two-second sliding window of client receive quality and packs it into a feedback struct.
 * Each accepted snapshot sequence stores its arrival time, expected count and lost count in three
 * parallel ring buffers, with running totals kept in step, and also feeds a per-arrival burst-loss
 * percentile metric. Presentation observations store the latest cushion and jitter values and
 * append an underrun timestamp while the client is holding at the right edge. Capture first
 * expires entries older than the window, then derives the loss ratio, underrun count, burst P95
 * and presentation fields. The presentation fields are zeroed when the last observation is older
 * than half a second.
 */
using System;

/// <summary>
/// Threadless client quality aggregation. Snapshot sequence gaps are counted; gaps are never
/// interpolated or invented as application batches.
/// </summary>
public sealed class PlayableOnlineClientQualityWindow
{
    public const double WindowSeconds = 2d;
    /// <summary>
    /// Presentation jitter and the cushion flag count as current only if observed within this many
    /// seconds before Capture.
    /// </summary>
    private const double PresentationStateMaximumAgeSeconds = 0.5d;
    /// <summary>
    /// When the ring is full, the oldest sample is evicted even if it is still inside the window,
    /// so loss reflects at most this many recent arrivals.
    /// </summary>
    private const int SequenceWindowCapacity = 2048;
    private const int UnderrunWindowCapacity = 512;

    private readonly double[] sequenceTimestamps = new double[SequenceWindowCapacity];
    private readonly uint[] sequenceExpected = new uint[SequenceWindowCapacity];
    private readonly uint[] sequenceLost = new uint[SequenceWindowCapacity];
    private readonly double[] underrunTimestamps = new double[UnderrunWindowCapacity];
    private readonly PlayableOnlineRecentPercentileMetric burstLoss =
        new PlayableOnlineRecentPercentileMetric(SequenceWindowCapacity, WindowSeconds);
    private int sequenceHead;
    private int sequenceCount;
    /// <summary>
    /// expectedTotal and lostTotal always equal the sums of the entries currently in the sequence
    /// ring; only AddSequenceSample and RemoveOldestSequence change them, and they do so together.
    /// </summary>
    private ulong expectedTotal;
    private ulong lostTotal;
    private int underrunHead;
    private int underrunCount;
    private bool hasSnapshotSequence;
    private uint lastSnapshotSequence;
    private bool presentationCushionAtFloor;
    private double arrivalJitterP95Milliseconds;
    /// <summary>
    /// A value of -1 means no presentation state has been observed yet, and Capture treats that as
    /// stale.
    /// </summary>
    private double presentationStateObservedAtSeconds = -1d;

    public void ObserveSnapshotSequence(uint sequence, double nowSeconds)
    {
        // Sequence 0 is never counted, and NaN, infinite or negative times are dropped without
        // touching state.
        if (sequence == 0u || !IsFiniteNonNegative(nowSeconds))
        {
            return;
        }

        // Old samples are expired before the new one is added, so the totals only cover the window
        // ending at nowSeconds.
        ExpireSequences(nowSeconds);
        if (!hasSnapshotSequence)
        {
            hasSnapshotSequence = true;
            lastSnapshotSequence = sequence;
            // The first sequence has no predecessor to measure a gap against, so it counts as one
            // expected and none lost.
            AddSequenceSample(nowSeconds, expected: 1u, lost: 0u);
            burstLoss.Add(nowSeconds, 0d);
            return;
        }

        // Duplicates and reordered older sequences are ignored, so a late packet never reduces the
        // measured loss.
        if (!IsSequenceAfter(sequence, lastSnapshotSequence))
        {
            return;
        }

        // Unsigned subtraction wraps correctly across the 32-bit boundary; for example, last 10
        // and new 13 gives gap 3, so 2 are counted lost.
        var gap = unchecked(sequence - lastSnapshotSequence);
        var lost = gap - 1u;
        lastSnapshotSequence = sequence;
        AddSequenceSample(nowSeconds, expected: gap, lost);
        // Burst size is capped at 255 so its percentile always fits the byte-wide wire field.
        burstLoss.Add(nowSeconds, Math.Min(255d, lost));
    }

    public void ObservePresentationState(
        bool holdingAtRightEdge,
        double nowSeconds,
        bool cushionAtFloor,
        double jitterP95Milliseconds)
    {
        if (!IsFiniteNonNegative(nowSeconds) || !IsFiniteNonNegative(jitterP95Milliseconds))
        {
            return;
        }

        presentationCushionAtFloor = cushionAtFloor;
        arrivalJitterP95Milliseconds = Math.Min(
            PlayableOnlineQualityFeedbackWireV15.MaximumJitterMilliseconds,
            jitterP95Milliseconds);
        presentationStateObservedAtSeconds = nowSeconds;
        ExpireUnderruns(nowSeconds);
        if (!holdingAtRightEdge)
        {
            return;
        }

        // When the underrun ring is full, the oldest timestamp is dropped to make room for the
        // newest.
        if (underrunCount == underrunTimestamps.Length)
        {
            underrunHead = (underrunHead + 1) % underrunTimestamps.Length;
            --underrunCount;
        }

        var tail = (underrunHead + underrunCount) % underrunTimestamps.Length;
        underrunTimestamps[tail] = nowSeconds;
        ++underrunCount;
    }

    public PlayableOnlineQualityFeedbackV15 Capture(double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds))
        {
            // Invalid time is treated as 0, which gives a cutoff of -2 so nothing expires.
            nowSeconds = 0d;
        }

        ExpireSequences(nowSeconds);
        ExpireUnderruns(nowSeconds);

        // Integer nearest rounding: D.dd% encoded as D.dd * 100 transmit basis points.
        var lossBasisPoints = expectedTotal == 0u
            ? 0u
            : (lostTotal * 10000u + expectedTotal / 2u) / expectedTotal;
        var burstP95 = burstLoss.P95(nowSeconds);
        // Stale or never-seen presentation state zeroes jitter and the cushion flag, but
        // UnderrunFrames still reports the windowed count.
        var hasCurrentPresentationState =
            presentationStateObservedAtSeconds >= 0d &&
            nowSeconds - presentationStateObservedAtSeconds <= PresentationStateMaximumAgeSeconds;

        // Loss is rounded to basis points from the window totals; for example, 3 lost of 40
        // expected gives (30000 + 20) / 40 = 750, which is 7.50%, clamped to the wire maximum.
        return new PlayableOnlineQualityFeedbackV15
        {
            SnapshotLossBasisPoints = (ushort)Math.Min(PlayableOnlineQualityFeedbackWireV15.MaximumLossBasisPoints, lossBasisPoints),
            UnderrunFrames = (ushort)Math.Min(
                ushort.MaxValue,
                underrunCount),
            ArrivalJitterP95Milliseconds = hasCurrentPresentationState
                ? Quantize(arrivalJitterP95Milliseconds, PlayableOnlineQualityFeedbackWireV15.MaximumJitterMilliseconds)
                : (ushort)0,
            BurstLossP95 = (byte)Math.Min(255d, Math.Ceiling(burstP95)),
            Flags = hasCurrentPresentationState && presentationCushionAtFloor
                ? PlayableOnlineQualityFeedbackWireV15.CushionAtFloorFlag
                : (byte)0
        };
    }

    private void AddSequenceSample(double nowSeconds, uint expected, uint lost)
    {
        // Evicting through RemoveOldestSequence subtracts the evicted sample from the totals, so
        // they stay consistent.
        if (sequenceCount == sequenceTimestamps.Length)
        {
            RemoveOldestSequence();
        }

        var index = (sequenceHead + sequenceCount) % sequenceTimestamps.Length;
        sequenceTimestamps[index] = nowSeconds;
        sequenceExpected[index] = expected;
        sequenceLost[index] = lost;
        ++sequenceCount;
        expectedTotal += expected;
        lostTotal += lost;
    }

    private void ExpireSequences(double nowSeconds)
    {
        var cutoff = nowSeconds - WindowSeconds;
        // The comparison is strict, so a sample exactly two seconds old is still counted.
        while (sequenceCount > 0 && sequenceTimestamps[sequenceHead] < cutoff)
        {
            RemoveOldestSequence();
        }
    }

    private void RemoveOldestSequence()
    {
        expectedTotal -= sequenceExpected[sequenceHead];
        lostTotal -= sequenceLost[sequenceHead];
        sequenceHead = (sequenceHead + 1) % sequenceTimestamps.Length;
        --sequenceCount;
    }

    private void ExpireUnderruns(double nowSeconds)
    {
        var cutoff = nowSeconds - WindowSeconds;
        while (underrunCount > 0 && underrunTimestamps[underrunHead] < cutoff)
        {
            underrunHead = (underrunHead + 1) % underrunTimestamps.Length;
            --underrunCount;
        }
    }

    private static ushort Quantize(double value, ushort maximum)
    {
        // Math.Round defaults to round-half-to-even, so 12.5 becomes 12; the result is then
        // clamped to the range 0 to maximum.
        return (ushort)Math.Min(maximum, Math.Max(0d, Math.Round(value)));
    }

    private static bool IsSequenceAfter(uint candidate, uint previous)
    {
        // Treats the candidate as newer when the wrapped difference, read as signed, is positive;
        // for example, previous 0xFFFFFFF0 and candidate 5 differ by 21, so the candidate counts
        // as after.
        return candidate != previous && unchecked((int)(candidate - previous)) > 0;
    }

    private static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
