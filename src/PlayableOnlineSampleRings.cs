using UnityEngine;

/// <summary>
/// Exact retention span and static allocation ceiling for Disc frames.
/// </summary>
public static class PlayableOnlineDiscSampleRingPoolPolicy
{
    public const int RetentionHeadroom = 16;
    public const int MaximumCount = 81;
    /// <summary>
    /// Smaller than MaximumCount, so only part of the 81 ceiling is covered by this count.
    /// </summary>
    public const int PrewarmCount = 24;
}
