using System;

/// <summary>
/// Server-owned pickup deadlines expressed in simulation ticks. Clients convert the deadline
/// with their local server-frame offset; they do not invent independent collection authority.
/// </summary>
public static class PlayableOnlinePickupPresentationPolicy
{
    public const double TickRate = 60d;
    public const double MinimumDeadlineSeconds = 2d / TickRate;
    public const double MaximumDeadlineSeconds = 2d;

    public static double CalculateDeadlineDelaySeconds(
        uint terminalServerTick,
        double renderTick,
        double arrivalQuantumSeconds)
    {
        // A negative or non-finite render tick falls back to the terminal tick, leaving only the
        // arrival allowance.
        var normalizedRenderTick = IsNonNegativeFinite(renderTick) ? renderTick : terminalServerTick;
        var futureTicks = Math.Max(0d, terminalServerTick - normalizedRenderTick);
        // For example, terminal 120, render 90 and quantum 0.05 s give 30/60 + 0.1 = 0.6 s. The
        // result is clamped between two ticks and 2 s.
        var delaySeconds =
            futureTicks / TickRate +
            2d * NonNegativeFinite(arrivalQuantumSeconds);
        return Math.Min(
            MaximumDeadlineSeconds,
            Math.Max(MinimumDeadlineSeconds, delaySeconds));
    }

    private static double NonNegativeFinite(double value)
    {
        return IsNonNegativeFinite(value) ? value : 0d;
    }

    private static bool IsNonNegativeFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
