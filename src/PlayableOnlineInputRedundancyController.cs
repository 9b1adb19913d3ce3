/*
 * Picks how many past inputs the client resends from measured growth in outstanding inputs,
 * meaning clientTick minus the acknowledged tick. Each accepted observation compares its
 * outstanding count with the previous one. Growth adds to a running burst counter capped at 255,
 * and each grown value is recorded into a two-second percentile metric. A new acknowledgement or a
 * shrinking outstanding count resets the burst. Redundancy is 1 plus the burst P95, capped at 3,
 * and ResolveInputCount further limits it to clientTick.
 */
using System;

/// <summary>
/// Client-side input-history redundancy controller.
///
/// Only a measured growth in clientTick minus lastAckedInputTick — genuine
/// command/acknowledgement-path loss — may raise input redundancy.
/// </summary>
public sealed class PlayableOnlineInputRedundancyController
{
    public const double WindowSeconds = 2d;
    public const int MinimumRedundancy = 1;
    public const int MaximumRedundancy = 3;

    private const int SampleCapacity = 256;
    private readonly PlayableOnlineRecentPercentileMetric burstGrowth =
        new PlayableOnlineRecentPercentileMetric(SampleCapacity, WindowSeconds);
    private bool hasAcknowledgement;
    private uint lastClientTick;
    private uint lastAcknowledgedInputTick;
    /// <summary>
    /// Holds the outstanding count from the last accepted observation and serves as the baseline
    /// that growth is measured against.
    /// </summary>
    private uint lastOutstandingInputs;
    private uint currentBurstGrowth;

    public bool Observe(uint clientTick, uint acknowledgedInputTick, double nowSeconds)
    {
        if (!IsFiniteNonNegative(nowSeconds))
        {
            return false;
        }

        // An acknowledged tick of 0 means nothing has been acknowledged yet; this returns true
        // only while no acknowledgement has been recorded, and changes no state either way.
        if (acknowledgedInputTick == 0u)
        {
            return !hasAcknowledgement;
        }

        // An acknowledgement ahead of the client's own tick is inconsistent and rejected.
        if (clientTick == 0u ||
            IsStrictlyAfter(acknowledgedInputTick, clientTick))
        {
            return false;
        }

        if (hasAcknowledgement &&
            (IsStrictlyAfter(lastAcknowledgedInputTick, acknowledgedInputTick) ||
             IsStrictlyAfter(lastClientTick, clientTick)))
        {
            // Presentation responses may be reordered. A stale snapshot never referenced may not
            // lower input resilience decided by a more advanced client/server input frame.
            return false;
        }

        // For example, clientTick 100 with acknowledged tick 96 gives 4 outstanding.
        var outstanding = unchecked(clientTick - acknowledgedInputTick);
        if (hasAcknowledgement)
        {
            var acknowledgedAdvanced = IsStrictlyAfter(acknowledgedInputTick, lastAcknowledgedInputTick);
            if (acknowledgedAdvanced)
            {
                // A newly acknowledged input starts a fresh loss-burst estimate.  The matching
                // outstanding-input reduction is the path's positive evidence of delivery.
                currentBurstGrowth = 0u;
            }

            // If the previous outstanding count was 4 and is now 6, 2 inputs are added to the
            // current burst and the new burst value is sampled.
            if (outstanding > lastOutstandingInputs)
            {
                var lost = outstanding - lastOutstandingInputs;
                // Adds at most the remaining headroom, so the burst counter saturates at 255
                // instead of exceeding byte range.
                var remainingCapacity = byte.MaxValue - currentBurstGrowth;
                currentBurstGrowth += lost > remainingCapacity
                    ? remainingCapacity
                    : lost;
                burstGrowth.Add(nowSeconds, currentBurstGrowth);
            }
            else if (outstanding < lastOutstandingInputs || acknowledgedAdvanced)
            {
                // A shrinking outstanding count, or an acknowledgement advancing with no growth,
                // ends the burst.
                currentBurstGrowth = 0u;
            }
        }

        // The first accepted observation only seeds the baseline; no burst sample is recorded for
        // it.
        hasAcknowledgement = true;
        lastClientTick = clientTick;
        lastAcknowledgedInputTick = acknowledgedInputTick;
        lastOutstandingInputs = outstanding;
        return true;
    }

    public byte BurstLossP95(double nowSeconds)
    {
        return (byte)Math.Min(255d, Math.Ceiling(burstGrowth.P95(nowSeconds)));
    }

    public byte CurrentRedundancy(double nowSeconds)
    {
        // For example, a P95 of 0 gives redundancy 1, a P95 of 1 gives 2, and any P95 of 2 or more
        // gives 3.
        return (byte)Math.Min(MaximumRedundancy, MinimumRedundancy + BurstLossP95(nowSeconds));
    }

    public byte ResolveInputCount(uint clientTick, double nowSeconds)
    {
        if (clientTick == 0u)
        {
            return 0;
        }

        var redundancy = (uint)CurrentRedundancy(nowSeconds);
        // Never exceeds clientTick; for example, tick 2 with redundancy 3 resolves to 2.
        return (byte)(clientTick < redundancy ? clientTick : redundancy);
    }

    private static bool IsStrictlyAfter(uint candidate, uint previous)
    {
        return candidate != previous && unchecked((int)(candidate - previous)) > 0;
    }

    private static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
