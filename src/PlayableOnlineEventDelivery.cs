/// <summary>
/// Decides which event types are critical and whether a critical frame may be released against a
/// snapshot. IsCritical is a fixed allow-list of twenty-three types, and any other value is
/// non-critical. IsVisibleAtSnapshot requires a critical type and a snapshot that has reached both
/// the frame's server tick and its event id, with both comparisons inclusive. Example: a frame at
/// tick 120 with id 9 is visible at snapshot tick 120 and latest id 9, but not at tick 119 or
/// latest id 8.
/// </summary>
public static class PlayableOnlineEventDelivery
{
    public static bool IsCritical(PlayableOnlineEventType type)
    {
        return type == PlayableOnlineEventType.RoundStarted ||
            type == PlayableOnlineEventType.DiscThrown ||
            type == PlayableOnlineEventType.DiscPickedUp ||
            type == PlayableOnlineEventType.PlayerDied ||
            type == PlayableOnlineEventType.PlayerRespawned ||
            type == PlayableOnlineEventType.RoundEnded ||
            type == PlayableOnlineEventType.MatchEnded ||
            type == PlayableOnlineEventType.PlayerAttacked ||
            type == PlayableOnlineEventType.DiscRicochet ||
            type == PlayableOnlineEventType.ObstacleStateChanged ||
            type == PlayableOnlineEventType.LevelBoundaryShrinkStarted ||
            type == PlayableOnlineEventType.LevelBoundaryShrinkStopped ||
            type == PlayableOnlineEventType.MeleeClash ||
            type == PlayableOnlineEventType.DiscTeleported ||
            type == PlayableOnlineEventType.PowerupSpawned ||
            type == PlayableOnlineEventType.PowerupCollected ||
            type == PlayableOnlineEventType.PowerupDestroyed ||
            type == PlayableOnlineEventType.DiscExploded ||
            type == PlayableOnlineEventType.DiscMultiBurst ||
            type == PlayableOnlineEventType.PlayerTeleported ||
            type == PlayableOnlineEventType.FloorStateChanged ||
            type == PlayableOnlineEventType.BotControlled ||
            type == PlayableOnlineEventType.SeatRestored;
    }

    public static bool IsVisibleAtSnapshot(
        PlayableOnlineEventFrame frame,
        uint snapshotServerTick,
        uint snapshotLatestEventId)
    {
        return IsCritical(frame.Type) &&
            snapshotServerTick >= frame.ServerTick &&
            snapshotLatestEventId >= frame.EventId;
    }
}
