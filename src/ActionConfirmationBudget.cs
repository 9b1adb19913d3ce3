/*
 * Computes the wait for an action confirmation in seconds; the telemetry overload takes its three
 * millisecond inputs from a snapshot and defers to the scalar overload.
 */
using System;

// Delai d'attente d'une confirmation d'action : RTT lisse, quatre fois sa
// variation, P95 du delai de disponibilite et quantum d'arrivee, borne entre
// le minimum et le maximum.
public static class ActionConfirmationBudget
{
    public const double MinimumSeconds = 0.35;
    public const double MaximumSeconds = 2d;

    public static double CalculateSeconds(
        double smoothedRttMilliseconds,
        double rttVariationMilliseconds,
        double readyDelayP95Milliseconds,
        double arrivalQuantumSeconds)
    {
        // Each term is sanitised on its own, so a NaN, infinite or negative input just drops out.
        // Example: 40 ms RTT, 10 ms variation, 60 ms P95 and a 0.05 s quantum give 0.04 + 0.04 +
        // 0.06 + 0.05 = 0.19 s, which the clamp raises to 0.35.
        double budget =
            NonNegativeFinite(smoothedRttMilliseconds) / 1000d +
            4d * NonNegativeFinite(rttVariationMilliseconds) / 1000d +
            NonNegativeFinite(readyDelayP95Milliseconds) / 1000d +
            NonNegativeFinite(arrivalQuantumSeconds);
        return Math.Max(MinimumSeconds, Math.Min(MaximumSeconds, budget));
    }

    public static double CalculateSeconds(
        in PlayableOnlinePeerTelemetrySnapshot telemetry,
        double arrivalQuantumSeconds)
    {
        return CalculateSeconds(
            telemetry.SmoothedRttMilliseconds,
            telemetry.RttVariationMilliseconds,
            telemetry.ReadyDelayMilliseconds.P95,
            arrivalQuantumSeconds);
    }

    private static double NonNegativeFinite(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d)
            return 0d;
        return value;
    }
}
