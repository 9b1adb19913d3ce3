/*
 * Picks the snapshot send rate from an environment variable, accepting only 20, 30, 40 or 60 Hz,
 * and turns a rate into intervals in seconds, milliseconds and 60 Hz simulation ticks. Every
 * conversion first passes the rate through SupportedOrDefault, so any unsupported value behaves as
 * 60 Hz. Client queue sizes are scaled up from defaults that are counted at the 20 Hz calibration
 * rate.
 */
using System;

public static class PlayableOnlineSnapshotRate
{
    public const string EnvironmentVariable = "SOLVEDEX_NET_SNAPSHOT_HZ";
    public const int TickRateHz = 60;
    public const int CalibrationRateHz = 20;
    public const int DefaultRateHz = 60;
    public const int TargetRateHz = 60;

    public const int DefaultClientSnapshotQueueCapacity = 32;
    public const int DefaultClientSnapshotDrainGuard = 64;

    public static bool TryParse(string rawValue, out int rateHz)
    {
        // An unset variable (null) is accepted and yields the 60 Hz default, while an empty or
        // unlisted string is rejected.
        rateHz = DefaultRateHz;
        if (rawValue == null)
            return true;

        switch (rawValue)
        {
            case "20":
                rateHz = CalibrationRateHz;
                return true;
            case "30":
                rateHz = 30;
                return true;
            case "40":
                rateHz = 40;
                return true;
            case "60":
                rateHz = DefaultRateHz;
                return true;
            default:
                return false;
        }
    }

    public static int ReadEnvironment(
        out string rawValue,
        out bool accepted)
    {
        rawValue = Environment.GetEnvironmentVariable(EnvironmentVariable);
        accepted = TryParse(rawValue, out var rateHz);
        // A rejected value falls back to 60 Hz; rawValue and accepted let the caller report the
        // refused text.
        return accepted ? rateHz : DefaultRateHz;
    }

    public static int SupportedOrDefault(int rateHz)
    {
        switch (rateHz)
        {
            case 20:
            case 30:
            case 40:
            case DefaultRateHz:
                return rateHz;
            default:
                return DefaultRateHz;
        }
    }

    public static double IntervalSeconds(int rateHz)
    {
        return 1.0 / SupportedOrDefault(rateHz);
    }

    public static double IntervalMilliseconds(int rateHz)
    {
        return 1000.0 / SupportedOrDefault(rateHz);
    }

    public static double IntervalTicks(int rateHz)
    {
        return TickRateHz / (double)SupportedOrDefault(rateHz);
    }

    public static double DelayTicks(
        int rateHz,
        double snapshotIntervals)
    {
        if (double.IsNaN(snapshotIntervals) ||
            double.IsInfinity(snapshotIntervals) ||
            snapshotIntervals < 0.0)
            throw new ArgumentOutOfRangeException("snapshotIntervals");

        // Example: at 30 Hz one interval is 60 / 30 = 2 ticks, so 1.5 intervals is 3 ticks.
        return IntervalTicks(rateHz) * snapshotIntervals;
    }

    public static int ScaleSnapshotCountFromDefault(
        int defaultCount,
        int rateHz)
    {
        if (defaultCount <= 0)
            throw new ArgumentOutOfRangeException("defaultCount");

        // This is the ceiling of defaultCount * rate / 20, worked out in long. For example, 32 at
        // 60 Hz gives (1920 + 19) / 20 = 96, and 64 at 30 Hz also gives 96. The checked cast
        // throws OverflowException when the result does not fit in an int.
        return checked((int)((((long)defaultCount *
            SupportedOrDefault(rateHz)) +
            CalibrationRateHz - 1L) / CalibrationRateHz));
    }

    public static int ClientSnapshotQueueCapacity(int rateHz)
    {
        return ScaleSnapshotCountFromDefault(
            DefaultClientSnapshotQueueCapacity,
            rateHz);
    }

    public static int ClientSnapshotDrainGuard(int rateHz)
    {
        return ScaleSnapshotCountFromDefault(
            DefaultClientSnapshotDrainGuard,
            rateHz);
    }
}
