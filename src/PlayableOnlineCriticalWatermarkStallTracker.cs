/*
 * Times how long a receiver stays blocked on a critical event watermark. Observe opens a stall
 * when a blocked watermark is ahead of the last reliable critical event id, and closes it with the
 * elapsed milliseconds once that id catches up. Fail ends an open stall without completion, and
 * Reset clears it.
 */
using System;

/// <summary>
/// Mesure du temps exact pendant lequel des événements critiques distants ont
/// une séquence supérieure à la frontière contiguë du récepteur.
/// </summary>
public sealed class PlayableOnlineCriticalWatermarkStallTracker
{
    bool active;
    uint watermark;
    double startedAtSeconds;

    public bool Active { get { return active; } }

    public bool Observe(uint firstBlockedWatermark,
                        uint lastReliableCriticalEventId,
                        double nowSeconds,
                        out uint completedWatermark,
                        out double elapsedMilliseconds)
    {
        completedWatermark = 0U;
        elapsedMilliseconds = 0.0;
        bool completed = false;
        // Closing runs before opening, so one call can report a finished stall and also start the
        // next one. A stall started at 10.0 s and closed at 10.25 s reports 250 ms, and a clock
        // that steps backward reports 0.
        if (active
            && lastReliableCriticalEventId >= watermark)
        {
            completedWatermark = watermark;
            elapsedMilliseconds =
                Math.Max(0.0, nowSeconds - startedAtSeconds) * 1000.0;
            active = false;
            completed = true;
        }
        // While a stall is active, newer blocked watermarks are ignored, so the stall keeps its
        // first watermark and start time.
        if (!active
            && firstBlockedWatermark != 0U
            && firstBlockedWatermark > lastReliableCriticalEventId)
        {
            active = true;
            watermark = firstBlockedWatermark;
            startedAtSeconds = nowSeconds;
        }
        return completed;
    }

    public bool Fail(double nowSeconds,
                     out uint failedWatermark,
                     out double elapsedMilliseconds)
    {
        failedWatermark = 0U;
        elapsedMilliseconds = 0.0;
        if (!active) return false;
        failedWatermark = watermark;
        elapsedMilliseconds =
            Math.Max(0.0, nowSeconds - startedAtSeconds) * 1000.0;
        active = false;
        return true;
    }

    public void Reset()
    {
        active = false;
        watermark = 0U;
        startedAtSeconds = 0.0;
    }
}
