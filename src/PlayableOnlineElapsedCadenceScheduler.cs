/*
 * Converts accumulated plus newly elapsed time into a count of fixed-interval emissions. Any count
 * above maximumEmissions is reported as dropped rather than carried over as backlog. The
 * sub-interval remainder is returned for the caller to pass back on the next call. The tracker
 * validates window events through the V11 event protocol and keeps the highest event id it has
 * seen.
 */
using System;
using UnityEngine;

/// <summary>
///     Schedules network emissions from a monotonically accumulated equality at
///     an exact interval boundary, including accumulation of fractional elapsed
///     time. Overload is deliberately accounted as an intentional tick drop
///     rather than a backlog or a local simulation acceleration.
/// </summary>
public static class PlayableOnlineElapsedCadenceScheduler
{
    const double TickComparisonEpsilon = 0.000001;

    public static PlayableOnlineElapsedCadenceStep Schedule(
        double accumulatedSeconds,
        double elapsedSeconds,
        double intervalSeconds,
        int maximumEmissions)
    {
        // By operator precedence, this rejects NaN, positive infinity, and any negative value
        // including negative infinity.
        if (double.IsNaN(accumulatedSeconds) ||
            double.IsInfinity(accumulatedSeconds) &&
            accumulatedSeconds >= 0.0 || accumulatedSeconds < 0.0)
            throw new ArgumentOutOfRangeException(
                nameof(accumulatedSeconds));
        if (double.IsNaN(elapsedSeconds) ||
            double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0.0)
            throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        if (double.IsNaN(intervalSeconds) ||
            double.IsInfinity(intervalSeconds) || intervalSeconds <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
        if (maximumEmissions <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumEmissions));

        var candidateAccumulated = accumulatedSeconds + elapsedSeconds;
        var dueQuotient = candidateAccumulated / intervalSeconds;
        // Guards the int conversion of the due count.
        if (dueQuotient > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        // The small epsilon stops a sum that rounds just below a multiple from losing a tick. For
        // example, (0.1+0.2)/0.1 gives 2.9999999999999996, which still yields 3.
        var due = (int)Math.Floor(dueQuotient + TickComparisonEpsilon);
        var emitted = Math.Min(due, maximumEmissions);
        var dropped = due - emitted;
        // Non-zero only when emissions were dropped. With interval 0.1, a total of 0.55 and a cap
        // of 2, due is 5, emitted 2, dropped 3, StarvationSeconds 0.35 and RemainingSeconds 0.05.
        var remaining = dropped > 0
            ? candidateAccumulated - emitted * intervalSeconds
            : 0.0;
        var exactRemaining = candidateAccumulated - due * intervalSeconds;
        var boundaryTolerance = intervalSeconds * TickComparisonEpsilon;
        // Epsilon rounding can leave a remainder slightly below zero; anything within one
        // millionth of an interval snaps to zero.
        if (exactRemaining < 0.0 && exactRemaining >= -boundaryTolerance)
            exactRemaining = 0.0;
        if (exactRemaining < 0.0 || exactRemaining >= intervalSeconds)
            throw new InvalidOperationException(
                "cadence-remainder-out-of-range");

        return new PlayableOnlineElapsedCadenceStep
        {
            EmissionCount = emitted,
            DroppedEmissionCount = dropped,
            RemainingSeconds = exactRemaining,
            StarvationSeconds = remaining
        };
    }
}

/// <summary>
///     Enforces monotonicity over all retransmitted non-critical windows and
///     remembers the high watermark from retained critical events.
/// </summary>
public sealed class PlayableOnlineSnapshotEventWindowTracker
{
    uint observedHighWatermark;

    public uint ObservedHighWatermark => observedHighWatermark;

    /// <summary>
    /// The first event of a window is checked as a critical event, and later ones against the
    /// previous id in the window. Invalid events return false and leave the watermark untouched. A
    /// valid id that is not above the watermark still returns true but with newlyObserved false, so
    /// retransmissions are accepted without being reported as new.
    /// </summary>
    public bool TryObserve(
        in PlayableOnlineEventFrame evt,
        uint previousEventIdInWindow,
        bool firstInWindow,
        int actorCount,
        out bool newlyObserved)
    {
        newlyObserved = false;
        var ordinaryValid = firstInWindow
            ? PlayableOnlineEventProtocolV11.IsValidCriticalEvent(
                evt,
                actorCount)
            : PlayableOnlineEventProtocolV11.IsValidAfter(
                evt,
                previousEventIdInWindow,
                actorCount);
        if (!ordinaryValid)
            return false;
        if (evt.EventId > observedHighWatermark)
        {
            observedHighWatermark = evt.EventId;
            newlyObserved = true;
        }
        return true;
    }

    /// <summary>
    /// Afterwards, any valid event with an id above zero is reported as newly observed again.
    /// </summary>
    public void Reset()
    {
        observedHighWatermark = 0;
    }
}
