using System;

/// <summary>
/// Decides whether an endpoint may measure a higher authoritative rate. The
/// value is read locally on each host.
/// </summary>
public static class PlayableOnlinePeerRateProbePolicy {
    public const string EnvironmentVariable = "SOLVEDEX_NET_RATE_PROBE";
    public const bool DefaultEnabled = false;

    /// <summary>
    /// Only the exact strings "1" and "0" are accepted. Null means unset and yields the default.
    /// Anything else returns false with enabled set to false.
    /// </summary>
    public static bool TryResolve(string rawValue, out bool enabled) {
        if (rawValue == null) {
            enabled = DefaultEnabled;
            return true;
        }
        if (string.Equals(rawValue, "1", StringComparison.Ordinal)) {
            enabled = true;
            return true;
        }
        if (string.Equals(rawValue, "0", StringComparison.Ordinal)) {
            enabled = false;
            return true;
        }
        enabled = false;
        return false;
    }
}
