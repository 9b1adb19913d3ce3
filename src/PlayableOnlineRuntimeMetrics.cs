/*
 * Runtime helpers for the online mode: time-windowed sample buffers that report a percentile
 * spread or a 95th percentile, fixed-capacity rings, exact-length array pools and caches, a
 * mapping from UTP send status codes to send dispositions, and the causal edge wire protocol with
 * its client ledger and server admission. Both metrics expire samples older than their window on
 * each add or query, and they cache their sorted result until the sample set changes. The
 * transition outbox keeps a pair armed until ResolveEnd reports Sent. The ledger keeps captured
 * edge records until an ack at or after their tick removes them or they age past MaximumAgeTicks.
 * Write and TryRead run the same IsValidAtCommand check on both ends.
 */
using System.Globalization;
using UnityEngine;
using Unity.Collections;

/// <summary>
/// Keeps timestamped positions in a ring buffer over a sliding window and reports how far the
/// configured upper percentile sits above the median. Samples that arrive closer together than
/// minimumSpacingSeconds are dropped, and the constructor requires capacity times spacing to span
/// at least the window.
/// </summary>
internal sealed class PlayableOnlineRecentLagMetric
{
    /// <summary>
    /// Minimum age of a cached spread before a dirty metric sorts again, so it recomputes at most
    /// 30 times per second of advancing time.
    /// </summary>
    public const double RecomputeIntervalSeconds = 1d / 30d;

    readonly double[] timestamps;
    readonly double[] values;
    readonly double[] sortedScratch;
    readonly double windowSeconds;
    readonly double minimumSpacingSeconds;
    int head;
    int count;
    /// <summary>
    /// Set whenever samples are added or expired; while clear, cachedSpread matches the current
    /// samples exactly.
    /// </summary>
    bool dirty;
    double cachedSpread;
    bool hasCachedSpread;
    /// <summary>
    /// Time of the last recompute, which drives the throttle; a dirty metric can return a spread
    /// that is up to RecomputeIntervalSeconds stale.
    /// </summary>
    double cachedAtSeconds;
    readonly double percentile;
    /// <summary>
    /// Reference point for the spacing filter. Reset sets it to NegativeInfinity so the first
    /// sample always passes.
    /// </summary>
    double lastSampleAtSeconds;

    public PlayableOnlineRecentLagMetric(
        int capacity,
        double windowSeconds,
        double percentile,
        double minimumSpacingSeconds)
    {
        // Percentile must be above 0.5 so it lies above the median. Spacing times capacity must
        // reach the window, within a microsecond tolerance: capacity 60, window 2 s and spacing
        // 1/30 give exactly 2.0 and pass.
        if (capacity <= 0 ||
            double.IsNaN(windowSeconds) || double.IsInfinity(windowSeconds) || windowSeconds <= 0 ||
            double.IsNaN(percentile) || percentile <= 0.5 || percentile > 1 ||
            double.IsNaN(minimumSpacingSeconds) ||
            minimumSpacingSeconds < 0 || minimumSpacingSeconds * capacity < windowSeconds - 0.000001)
        {
            throw new System.ArgumentOutOfRangeException("recent-lag-config");
        }

        timestamps = new double[capacity];
        values = new double[capacity];
        sortedScratch = new double[capacity];
        this.windowSeconds = windowSeconds;
        this.percentile = percentile;
        this.minimumSpacingSeconds = minimumSpacingSeconds;
        Reset();
    }

    public void Reset()
    {
        head = 0;
        count = 0;
        dirty = true;
        cachedSpread = 0d;
        hasCachedSpread = false;
        cachedAtSeconds = 0d;
        lastSampleAtSeconds = double.NegativeInfinity;
    }

    public void Add(double timestampSeconds, double position)
    {
        // Negative or non-finite timestamps and non-finite positions are ignored without any
        // signal to the caller.
        if (!IsFiniteNonNegative(timestampSeconds) ||
            double.IsNaN(position) || double.IsInfinity(position))
        {
            return;
        }

        // Only a sample that arrives too soon after the last one is dropped; with spacing 1/30, a
        // sample at 1.02 after one at 1.0 is rejected. An earlier timestamp is accepted and
        // becomes the new reference. The 1e-9 tolerance lets samples spaced exactly at the limit
        // through despite rounding.
        if (timestampSeconds >= lastSampleAtSeconds &&
            timestampSeconds - lastSampleAtSeconds < minimumSpacingSeconds - 0.000000001)
        {
            return;
        }

        lastSampleAtSeconds = timestampSeconds;
        // Expiry runs before the capacity check so stale samples free room instead of pushing out
        // a recent one.
        Expire(timestampSeconds);
        // The buffer is still full of in-window samples, so the oldest is overwritten to make
        // room.
        if (count == values.Length)
        {
            head = (head + 1) % values.Length;
            --count;
        }

        // Next free slot after the logical tail, wrapping around the shared timestamp and value
        // arrays.
        int index = (head + count) % values.Length;
        timestamps[index] = timestampSeconds;
        values[index] = position;
        ++count;
        dirty = true;
    }

    /// <summary>
    /// Count expires samples first, so it reflects the window ending at nowSeconds and can change
    /// the buffer.
    /// </summary>
    public int Count(double nowSeconds)
    {
        Expire(nowSeconds);
        return count;
    }

    /// <summary>
    /// Returns the value at the percentile rank minus the value at the median rank, floored at 0,
    /// over in-window samples; an empty window gives 0. Ranks use ceil(count * p) - 1: for 10
    /// samples and p 0.95 that is index 9 against median index 4, so values 1 to 10 give 10 - 5 =
    /// 5.
    /// </summary>
    public double PercentileAboveMedian(double nowSeconds)
    {
        Expire(nowSeconds);
        if (count == 0) return 0d;
        if (!dirty)
        {
            return cachedSpread;
        }

        // Throttle: even when samples changed, a spread computed less than
        // RecomputeIntervalSeconds ago is reused. A nowSeconds earlier than the cache time
        // bypasses this and recomputes.
        if (hasCachedSpread &&
            nowSeconds >= cachedAtSeconds &&
            nowSeconds - cachedAtSeconds < RecomputeIntervalSeconds)
        {
            return cachedSpread;
        }

        // Values are copied in logical order into scratch so sorting never reorders the ring
        // itself.
        for (int index = 0; index < count; ++index)
        {
            sortedScratch[index] = values[(head + index) % values.Length];
        }

        System.Array.Sort(sortedScratch, 0, count);
        int selectedIndex = (int)System.Math.Ceiling(count * percentile) - 1;
        if (selectedIndex < 0) selectedIndex = 0;
        if (selectedIndex > count - 1) selectedIndex = count - 1;
        int medianIndex = (int)System.Math.Ceiling(count * 0.5) - 1;
        if (medianIndex < 0) medianIndex = 0;

        cachedSpread = System.Math.Max(0d, sortedScratch[selectedIndex] - sortedScratch[medianIndex]);
        dirty = false;
        hasCachedSpread = true;
        // A negative or non-finite now keeps the previous cache time, so the throttle keeps
        // measuring from the last valid time.
        cachedAtSeconds = IsFiniteNonNegative(nowSeconds) ? nowSeconds : cachedAtSeconds;
        return cachedSpread;
    }

    /// <summary>
    /// Drops head samples whose timestamp is older than nowSeconds - windowSeconds; a sample
    /// exactly at the cutoff stays. The loop stops at the first in-window sample, so an older
    /// sample stored after a newer one waits until it reaches the head. An invalid now expires
    /// nothing.
    /// </summary>
    void Expire(double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds)) return;
        double cutoff = nowSeconds - windowSeconds;
        bool removed = false;
        while (count > 0 && timestamps[head] < cutoff)
        {
            head = (head + 1) % values.Length;
            --count;
            removed = true;
        }
        if (removed) dirty = true;
    }

    static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}

/// <summary>
/// Uses the same windowed ring as the lag metric but reports the plain 95th percentile of
/// non-negative values, with no spacing filter and no recompute throttle: any change sorts again on
/// the next P95 call.
/// </summary>
internal sealed class PlayableOnlineRecentPercentileMetric
{
    readonly double[] timestamps;
    readonly double[] values;
    readonly double[] sortedScratch;
    readonly double windowSeconds;
    int head;
    int count;
    bool percentileDirty;
    double cachedP95;

    public PlayableOnlineRecentPercentileMetric(int capacity, double windowSeconds)
    {
        if (capacity <= 0 || !IsFinitePositive(windowSeconds))
        {
            throw new System.ArgumentOutOfRangeException("recent-percentile-config");
        }

        timestamps = new double[capacity];
        values = new double[capacity];
        sortedScratch = new double[capacity];
        this.windowSeconds = windowSeconds;
        Reset();
    }

    public void Reset()
    {
        head = 0;
        count = 0;
        percentileDirty = true;
        cachedP95 = 0d;
    }

    public void Add(double timestampSeconds, double value)
    {
        if (!IsFiniteNonNegative(timestampSeconds) || !IsFiniteNonNegative(value))
        {
            return;
        }

        Expire(timestampSeconds);
        if (count == values.Length)
        {
            head = (head + 1) % values.Length;
            --count;
        }

        int index = (head + count) % values.Length;
        timestamps[index] = timestampSeconds;
        values[index] = value;
        ++count;
        percentileDirty = true;
    }

    public int Count(double nowSeconds)
    {
        Expire(nowSeconds);
        return count;
    }

    public double P95(double nowSeconds)
    {
        Expire(nowSeconds);
        if (count == 0) return 0d;
        if (!percentileDirty)
        {
            return cachedP95;
        }

        for (int index = 0; index < count; ++index)
        {
            sortedScratch[index] = values[(head + index) % values.Length];
        }
        System.Array.Sort(sortedScratch, 0, count);
        // With 10 samples ceil(9.5) - 1 gives index 9, the largest; with 100 samples it gives
        // index 94; one sample gives index 0.
        int selectedIndex = (int)System.Math.Ceiling(count * 0.95) - 1;
        if (selectedIndex < 0) selectedIndex = 0;
        cachedP95 = sortedScratch[selectedIndex];
        percentileDirty = false;
        return cachedP95;
    }

    void Expire(double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds)) return;
        double cutoff = nowSeconds - windowSeconds;
        bool removed = false;
        while (count > 0 && timestamps[head] < cutoff)
        {
            head = (head + 1) % values.Length;
            --count;
            removed = true;
        }
        if (removed) percentileDirty = true;
    }

    static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }

    static bool IsFinitePositive(double value)
    {
        return IsFiniteNonNegative(value) && value > 0d;
    }
}

/// <summary>
/// FIFO ring with a hard capacity: Add throws when full instead of overwriting, RemoveFirst throws
/// when empty, and the indexer runs from the oldest item (0) to the newest (Count - 1).
/// </summary>
public sealed class PlayableOnlineFixedRing<T>
{
    readonly T[] items;
    int head;
    int count;

    public PlayableOnlineFixedRing(int capacity)
    {
        if (capacity <= 0)
        {
            throw new System.ArgumentOutOfRangeException("capacity");
        }
        items = new T[capacity];
    }

    public int Capacity { get { return items.Length; } }
    public int Count { get { return count; } }

    public T this[int index]
    {
        get
        {
            if (index < 0 || index >= count)
            {
                throw new System.ArgumentOutOfRangeException("index");
            }
            return items[(head + index) % items.Length];
        }
        set
        {
            if (index < 0 || index >= count)
            {
                throw new System.ArgumentOutOfRangeException("index");
            }
            items[(head + index) % items.Length] = value;
        }
    }

    public void Add(T item)
    {
        if (count == items.Length)
        {
            throw new System.InvalidOperationException("fixed-ring-capacity");
        }
        items[(head + count) % items.Length] = item;
        ++count;
    }

    public T RemoveFirst()
    {
        if (count == 0)
        {
            throw new System.InvalidOperationException("fixed-ring-empty");
        }
        T item = items[head];
        // Clears the vacated slot so the ring stops holding a reference to the removed item.
        items[head] = default(T);
        head = (head + 1) % items.Length;
        --count;
        // Once empty, head rewinds so the next items start at slot 0.
        if (count == 0) head = 0;
        return item;
    }

    public void Clear()
    {
        System.Array.Clear(items, 0, items.Length);
        head = 0;
        count = 0;
    }
}

/// <summary>
/// Pools arrays by exact length from 1 to maximumLength, with one stack per length that retains at
/// most maximumRetainedPerLength arrays; length 0 always gets one shared static empty array. Rent
/// pops a retained array or allocates a new one. Return clears the array and keeps it unless that
/// length's stack is already full.
/// </summary>
public sealed class PlayableOnlineExactArrayPool<T>
{
    static readonly T[] Empty = new T[0];
    readonly System.Collections.Generic.Stack<T[]>[] buckets;
    readonly int maximumRetainedPerLength;

    public PlayableOnlineExactArrayPool(int maximumLength, int maximumRetainedPerLength)
    {
        if (maximumLength < 0)
        {
            throw new System.ArgumentOutOfRangeException("maximumLength");
        }
        if (maximumRetainedPerLength <= 0)
        {
            throw new System.ArgumentOutOfRangeException("maximumRetainedPerLength");
        }

        // Buckets are indexed by array length; slot 0 stays null because length 0 never reaches a
        // bucket.
        buckets = new System.Collections.Generic.Stack<T[]>[maximumLength + 1];
        for (int length = 1; length < buckets.Length; ++length)
        {
            buckets[length] = new System.Collections.Generic.Stack<T[]>(
                System.Math.Min(maximumRetainedPerLength, 16));
        }
        this.maximumRetainedPerLength = maximumRetainedPerLength;
    }

    public T[] Rent(int length)
    {
        if (length < 0 || length >= buckets.Length)
        {
            throw new System.ArgumentOutOfRangeException("length");
        }
        if (length == 0)
        {
            return Empty;
        }

        var bucket = buckets[length];
        return bucket.Count > 0 ? bucket.Pop() : new T[length];
    }

    public void Return(T[] array)
    {
        // Null and empty arrays are ignored, so returning the shared empty array does nothing.
        if (array == null || array.Length == 0) return;
        if (array.Length >= buckets.Length)
        {
            throw new System.ArgumentOutOfRangeException("array");
        }
        // Cleared before it is kept so the next renter sees default values and old references are
        // released.
        System.Array.Clear(array, 0, array.Length);
        var bucket = buckets[array.Length];
        if (bucket.Count < maximumRetainedPerLength)
        {
            bucket.Push(array);
        }
    }
}

/// <summary>
/// Returns stable exact-length arrays for every length in range. This is
/// lookup storage, never per-packet retention.
/// </summary>
public sealed class PlayableOnlineExactArrayCache<T>
{
    readonly T[][] arrays;

    public PlayableOnlineExactArrayCache(int maximumLength)
    {
        if (maximumLength < 0)
        {
            throw new System.ArgumentOutOfRangeException("maximumLength");
        }

        arrays = new T[maximumLength + 1][];
        for (int length = 0; length < arrays.Length; ++length)
        {
            arrays[length] = new T[length];
        }
    }

    /// <summary>
    /// The same instance comes back for a given length on every call, so anything written into it
    /// is seen by the next caller of that length.
    /// </summary>
    public T[] Get(int length)
    {
        if (length < 0 || length >= arrays.Length)
        {
            throw new System.ArgumentOutOfRangeException("length");
        }
        return arrays[length];
    }
}

public static class PlayableOnlineBackpressurePolicy
{
    const int StatusSuccess = 0;
    const int StatusNetworkIdMismatch = -1;
    const int StatusNetworkVersionMismatch = -2;
    const int StatusNetworkStateMismatch = -3;
    const int StatusNetworkPacketOverflow = -4;
    const int StatusNetworkSendQueueFull = -5;
    const int StatusNetworkDriverParallelForErr = -7;
    const int StatusNetworkSendHandleInvalid = -8;

    public static PlayableOnlineSendDisposition ResolveBegin(
        PlayableOnlineSendLane lane,
        int status)
    {
        // Begin counts as success only on exactly 0. ResolveEnd accepts any non-negative status,
        // because the transport's end-send reports the number of bytes sent on success.
        return status == StatusSuccess
            ? PlayableOnlineSendDisposition.Sent
            : ResolveFailure(lane, status);
    }

    public static PlayableOnlineSendDisposition ResolveEnd(
        PlayableOnlineSendLane lane,
        int status)
    {
        return status >= StatusSuccess
            ? PlayableOnlineSendDisposition.Sent
            : ResolveFailure(lane, status);
    }

    static PlayableOnlineSendDisposition ResolveFailure(
        PlayableOnlineSendLane lane,
        int status)
    {
        // A full send queue is retried only on the two reliable lanes and dropped on every other
        // lane; -5 on TransitionReliable gives RetainAndRetry.
        if (status == StatusNetworkSendQueueFull)
        {
            switch (lane)
            {
                case PlayableOnlineSendLane.CriticalReliable:
                case PlayableOnlineSendLane.TransitionReliable:
                    return PlayableOnlineSendDisposition.RetainAndRetry;
                default:
                    return PlayableOnlineSendDisposition.DropBestEffort;
            }
        }

        // An id, version or state mismatch fails just that peer. Packet overflow, parallel-for
        // errors, invalid handles and any unlisted negative code are Fatal.
        if (status == StatusNetworkIdMismatch ||
            status == StatusNetworkVersionMismatch ||
            status == StatusNetworkStateMismatch)
        {
            return PlayableOnlineSendDisposition.FailPeer;
        }

        return PlayableOnlineSendDisposition.Fatal;
    }

    public static string DescribeUtpStatus(int status)
    {
        // Formats as name(code) with invariant digits: -5 gives NetworkSendQueueFull(-5).
        // Non-negative codes other than 0 share one label, and unknown negative codes share
        // another.
        string name =
            status == StatusSuccess ? "Success" :
            status == StatusNetworkIdMismatch ? "NetworkIdMismatch" :
            status == StatusNetworkVersionMismatch ? "NetworkVersionMismatch" :
            status == StatusNetworkStateMismatch ? "NetworkStateMismatch" :
            status == StatusNetworkPacketOverflow ? "NetworkPacketOverflow" :
            status == StatusNetworkSendQueueFull ? "NetworkSendQueueFull" :
            status == StatusNetworkDriverParallelForErr ? "NetworkDriverParallelForErr" :
            status == StatusNetworkSendHandleInvalid ? "NetworkSendHandleInvalid" :
            status >= 0 ? "OctetsEcrits" :
            "CodeInconnu";
        return name + "(" + status.ToString(CultureInfo.InvariantCulture) + ")";
    }
}

/// <summary>
/// Durable client-side authority accepted by UTP for a selection/removal
/// assimilation. The pair remains armed across DataStreamWriter back-pressure
/// and expires only after UTP accepts its complete payload.
/// </summary>
public sealed class PlayableOnlineReliableTransitionOutbox
{
    /// <summary>
    /// Bit i set means transition pair i still awaits a complete send, which allows pairs 0 to 31.
    /// </summary>
    uint pendingPairMask;

    public bool HasPending { get { return pendingPairMask != 0U; } }
    public uint PendingPairMask { get { return pendingPairMask; } }

    public void Arm(uint pairMask)
    {
        // OR keeps any pairs already pending, so arming a pending pair again changes nothing.
        pendingPairMask |= pairMask;
    }

    public bool IsPending(int pairIndex)
    {
        ValidatePairIndex(pairIndex);
        return (pendingPairMask & (1U << pairIndex)) != 0U;
    }

    public void RemovePair(int pairIndex)
    {
        ValidatePairIndex(pairIndex);
        pendingPairMask &= ~(1U << pairIndex);
    }

    public PlayableOnlineSendDisposition ObserveBegin(int pairIndex, int status)
    {
        // Observing a pair that is not armed throws, so a pair must be armed before its send is
        // observed.
        RequirePending(pairIndex);
        return PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.TransitionReliable,
            status);
    }

    public PlayableOnlineSendDisposition ObserveEnd(int pairIndex, int status)
    {
        RequirePending(pairIndex);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveEnd(
            PlayableOnlineSendLane.TransitionReliable,
            status);
        // Only a Sent end result clears the bit. ObserveBegin never clears it, and retries or
        // failures leave the pair armed for the caller to handle.
        if (disposition == PlayableOnlineSendDisposition.Sent) RemovePair(pairIndex);
        return disposition;
    }

    void RequirePending(int pairIndex)
    {
        if (!IsPending(pairIndex))
        {
            throw new System.InvalidOperationException("transition-pair-not-pending");
        }
    }

    static void ValidatePairIndex(int pairIndex)
    {
        // The 0 to 31 bound keeps 1U << pairIndex inside the mask; C# masks the shift count for
        // uint, so 32 would otherwise alias bit 0.
        if (pairIndex < 0 || pairIndex >= 32)
        {
            throw new System.ArgumentOutOfRangeException("pairIndex");
        }
    }
}

public static class PlayableOnlineCausalEdgeProtocol
{
    public const int MaximumRecords = 64;
    public const uint MaximumAgeTicks = 128U;
    /// <summary>
    /// A record is a 4-byte tick plus five single bytes, 9 bytes in all, so MaximumWireBytes is 1 +
    /// 64 × 9 = 577.
    /// </summary>
    public const int RecordBytes = sizeof(uint) + 1 + 1 + 1 + 1 + 1;
    public const int MaximumWireBytes = 1 + MaximumRecords * RecordBytes;
    public const int MaximumCommandPacketBytes = 597;
    /// <summary>
    /// Buttons must set at least one of the low three bits and no bit above the low seven.
    /// </summary>
    public const byte GameplayEdgeMask = 7;
    public const byte AllowedButtonsMask = 127;

    public static void Write(
        ref DataStreamWriter writer,
        PlayableOnlineCausalEdgeRecord[] records,
        int count,
        uint commandTick)
    {
        // Every record is validated before anything is written, so a bad record throws without
        // leaving a partial payload in the writer.
        if (count < 0 || count > MaximumRecords || (count > 0 && (records == null || records.Length < count)))
        {
            throw new System.ArgumentOutOfRangeException("causal-edge-count");
        }

        uint previous = 0U;
        for (int index = 0; index < count; ++index)
        {
            if (!IsValidAtCommand(records[index], commandTick, previous))
            {
                throw new System.ArgumentOutOfRangeException("causal-edge-record");
            }
            previous = records[index].Tick;
        }

        // The count fits in one byte because it is at most 64. Each record is then written as
        // tick, MoveX, MoveY, AimX, AimY and Buttons, with each signed axis stored as its
        // two's-complement byte.
        writer.WriteByte((byte)count);
        for (int index = 0; index < count; ++index)
        {
            var record = records[index];
            writer.WriteUInt(record.Tick);
            writer.WriteByte(unchecked((byte)record.MoveX));
            writer.WriteByte(unchecked((byte)record.MoveY));
            writer.WriteByte(unchecked((byte)record.AimX));
            writer.WriteByte(unchecked((byte)record.AimY));
            writer.WriteByte(record.Buttons);
        }
    }

    public static bool TryRead(
        ref DataStreamReader reader,
        uint commandTick,
        PlayableOnlineCausalEdgeRecord[] scratch,
        out int count)
    {
        count = 0;
        // Every failure returns false with count 0, but records decoded before the failing one may
        // already be in scratch.
        if (reader.Length - reader.GetBytesRead() < 1)
        {
            return false;
        }

        int declared = reader.ReadByte();
        // The declared count is checked against the remaining bytes before any record is read; 3
        // records need 27 more bytes.
        if (declared > MaximumRecords ||
            (declared > 0 && (scratch == null || scratch.Length < declared)) ||
            reader.Length - reader.GetBytesRead() < declared * RecordBytes)
        {
            return false;
        }

        uint previous = 0U;
        for (int index = 0; index < declared; ++index)
        {
            PlayableOnlineCausalEdgeRecord record = new PlayableOnlineCausalEdgeRecord();
            record.Tick = reader.ReadUInt();
            record.MoveX = unchecked((sbyte)reader.ReadByte());
            record.MoveY = unchecked((sbyte)reader.ReadByte());
            record.AimX = unchecked((sbyte)reader.ReadByte());
            record.AimY = unchecked((sbyte)reader.ReadByte());
            record.Buttons = reader.ReadByte();
            if (!IsValidAtCommand(record, commandTick, previous))
            {
                return false;
            }
            scratch[index] = record;
            previous = record.Tick;
        }

        count = declared;
        return true;
    }

    public static bool IsValidAtCommand(
        in PlayableOnlineCausalEdgeRecord record,
        uint commandTick,
        uint previousTick)
    {
        // Rejects zero ticks, records after the command tick, ticks not strictly after the
        // previous record (0 means there is none), buttons with no gameplay edge, and buttons with
        // bits outside 0 to 6. The age limit comes last: for command 200, tick 72 (age 128) passes
        // and tick 71 (age 129) fails.
        if (record.Tick == 0U || commandTick == 0U ||
            IsStrictlyAfter(record.Tick, commandTick) ||
            (previousTick != 0U && !IsStrictlyAfter(record.Tick, previousTick)) ||
            (record.Buttons & GameplayEdgeMask) == 0 ||
            (record.Buttons & unchecked((byte)~AllowedButtonsMask)) != 0)
        {
            return false;
        }

        return commandTick - record.Tick <= MaximumAgeTicks;
    }

    /// <summary>
    /// Wraparound-aware ordering: candidate is after previous when their unsigned difference read
    /// as signed is positive. So 1 is after 0xFFFFFFFF (difference 2), while 5 is not after 10
    /// (difference -5).
    /// </summary>
    public static bool IsStrictlyAfter(uint candidate, uint previous)
    {
        return candidate != previous && unchecked((int)(candidate - previous)) > 0;
    }
}

/// <summary>
/// Server-side strict-increase admission for packet history. Duplicate,
/// older, and zero ticks do not mutate the accepted edge.
/// </summary>
public sealed class PlayableOnlineCausalEdgeAdmission
{
    bool hasAccepted;
    uint lastAcceptedTick;

    /// <summary>
    /// 0 doubles as the "nothing accepted" value, since a zero tick is never accepted.
    /// </summary>
    public uint LastAcceptedTick { get { return hasAccepted ? lastAcceptedTick : 0U; } }

    public bool IsDuplicateOrOlder(uint tick)
    {
        // Zero is always rejected; before the first accept every nonzero tick is taken.
        return tick == 0U || (hasAccepted && !PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(tick, lastAcceptedTick));
    }

    public bool TryAccept(uint tick)
    {
        if (IsDuplicateOrOlder(tick))
        {
            return false;
        }

        hasAccepted = true;
        lastAcceptedTick = tick;
        return true;
    }

    public void Reset()
    {
        hasAccepted = false;
        lastAcceptedTick = 0U;
    }

    public void Seed(uint acceptedTick)
    {
        // Seeding with 0 leaves the same state as Reset.
        hasAccepted = acceptedTick != 0U;
        lastAcceptedTick = acceptedTick;
    }
}

/// <summary>
/// Client-owned retention for gameplay edge buttons pressed but not yet named
/// by an accepted server input ack.
/// </summary>
public sealed class PlayableOnlineCausalEdgeLedger
{
    /// <summary>
    /// Pending edge records in capture order with the oldest at head, capped at the wire maximum so
    /// the whole ledger fits one command.
    /// </summary>
    readonly PlayableOnlineCausalEdgeRecord[] records =
        new PlayableOnlineCausalEdgeRecord[PlayableOnlineCausalEdgeProtocol.MaximumRecords];
    int head;
    int count;
    /// <summary>
    /// Capture ticks must keep strictly increasing. The value survives Acknowledge, so a new
    /// capture must still come after the last one captured.
    /// </summary>
    uint lastCapturedTick;
    /// <summary>
    /// Counts only records dropped for age, not those removed by an ack; only Reset clears it.
    /// </summary>
    long expiredCount;

    public int PendingCount { get { return count; } }
    public long ExpiredCount { get { return expiredCount; } }

    public bool TryCapture(in PlayableOnlineCausalEdgeRecord record, out bool captured)
    {
        captured = false;
        // A record with no gameplay edge bit is a no-op that returns true with captured false.
        if ((record.Buttons & PlayableOnlineCausalEdgeProtocol.GameplayEdgeMask) == 0)
        {
            return true;
        }
        // Aged records are pruned first so they free room before the capacity check.
        PruneExpired(record.Tick);
        // The record is checked against its own tick as the command tick. False means it was
        // rejected (zero, duplicate or older tick, or bad buttons) or the ledger is full, and
        // nothing is stored.
        if (!PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(
                record,
                record.Tick,
                lastCapturedTick) ||
            count >= records.Length)
        {
            return false;
        }

        int index = (head + count) % records.Length;
        records[index] = record;
        ++count;
        lastCapturedTick = record.Tick;
        captured = true;
        return true;
    }

    public int CopyForCommand(uint commandTick, PlayableOnlineCausalEdgeRecord[] destination)
    {
        if (destination == null || destination.Length <
            PlayableOnlineCausalEdgeProtocol.MaximumRecords)
        {
            throw new System.ArgumentException("causal-edge-destination");
        }
        // Pruning against commandTick means no copied record is more than MaximumAgeTicks older
        // than that command.
        PruneExpired(commandTick);
        for (int index = 0; index < count; ++index)
        {
            destination[index] = records[(head + index) % records.Length];
        }
        return count;
    }

    public int Acknowledge(uint acknowledgedInputTick)
    {
        if (acknowledgedInputTick == 0U)
        {
            return 0;
        }
        int removed = 0;
        // Removes every head record whose tick is at or before the ack. Ticks 10, 12 and 15 with
        // ack 12 remove two and leave 15; an ack of 0 removes nothing.
        while (count > 0 &&
               !PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(
                   records[head].Tick,
                   acknowledgedInputTick))
        {
            records[head] = default(PlayableOnlineCausalEdgeRecord);
            head = (head + 1) % records.Length;
            --count;
            ++removed;
        }
        return removed;
    }

    public void Reset()
    {
        System.Array.Clear(records, 0, records.Length);
        head = 0;
        count = 0;
        lastCapturedTick = 0U;
        expiredCount = 0L;
    }

    void PruneExpired(uint commandTick)
    {
        // Stops at the first record within MaximumAgeTicks of commandTick; because capture ticks
        // strictly increase, every later record is newer and stays too. A commandTick that is not
        // after the head tick removes nothing.
        while (count > 0 &&
               PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(
                   commandTick,
                   records[head].Tick) &&
               commandTick - records[head].Tick >
                   PlayableOnlineCausalEdgeProtocol.MaximumAgeTicks)
        {
            records[head] = default(PlayableOnlineCausalEdgeRecord);
            head = (head + 1) % records.Length;
            --count;
            ++expiredCount;
        }
    }
}
