/// <summary>
/// Declares byte-sized protocol enums for match events, world-object states, teleport sources,
/// powerup destruction, death cause, melee feedback, telemetry hot paths, server liveness windows,
/// send dispositions and send lanes, plus constants for the liveness heartbeat wire. Event types
/// start at 1, so zero is not a named event.
/// </summary>
public enum PlayableOnlineEventType : byte
{
    RoundStarted = 1,
    DiscThrown = 2,
    DiscRicochet = 3,
    DiscPickedUp = 4,
    PlayerDied = 5,
    PlayerRespawned = 6,
    RoundEnded = 7,
    MatchEnded = 8,
    PlayerAttacked = 9,
    ObstacleStateChanged = 10,
    LevelBoundaryShrinkStarted = 11,
    LevelBoundaryShrinkStopped = 12,
    MeleeClash = 13,
    DiscTeleported = 14,
    PowerupSpawned = 15,
    PowerupCollected = 16,
    PowerupDestroyed = 17,
    DiscExploded = 18,
    DiscMultiBurst = 19,
    PlayerTeleported = 20,
    FloorStateChanged = 21,
    BotControlled = 22,
    SeatRestored = 23
}

public enum PlayableOnlineWorldState : byte
{
    None = 0,
    Interacted = 1,
    Destroyed = 2,
    Sunk = 3,
    PlantDisturbed = 4,
    PlantCut = 5,
    SwitchActivated = 6,
    PlantBurned = 7
}

public enum PlayableOnlinePlayerTeleportState : byte
{
    Powerup = 0,
    Teleportal = 1
}

/// <summary>
/// Values start at 1, so a defaulted field holds 0, which is not a named reason.
/// </summary>
public enum PlayableOnlinePowerupDestroyReason : byte
{
    Collected = 1,
    Hazard = 2,
    Explosion = 3,
    MovingObstacle = 4,
    RoundCleanup = 5
}

/// <summary>
/// Only one member is declared, with value 6; any other byte cast to this type still compiles but
/// matches no name.
/// </summary>
public enum OnlineDeathCause : byte
{
    BotFriendlyFire = 6
}

public enum PlayableOnlineMeleeFeedbackState : byte
{
    MeleeClash = 0,
    DiscBlocked = 1,
    MeleeBlocked = 2,
    ShieldHit = 3,
    DashSlam = 4,
    Disarmed = 5
}

public enum PlayableOnlineTelemetryHotPath : byte
{
    RuntimeFrame = 0,
    PresentationFrame = 1
}

/// <summary>
/// Heartbeat and acknowledgement use message ids 92 and 93, and PacketBytes is NonceBytes plus one.
/// </summary>
public static class PlayableOnlineLivenessWireV15
{
    public const byte ServerHeartbeatMessage = 92;
    public const byte ServerHeartbeatAcknowledgedMessage = 93;
    public const int NonceBytes = 4;
    public const int PacketBytes = 5;
}

public enum PlayableOnlineServerLivenessWindow : byte
{
    None = 0,
    RoundTransition = 1,
    LevelTransition = 2
}

/// <summary>
/// Sent is 0, so default(PlayableOnlineSendDisposition) reads as Sent, not as a failure.
/// </summary>
public enum PlayableOnlineSendDisposition : byte
{
    Sent = 0,
    DropBestEffort = 1,
    RetainAndRetry = 2,
    Fatal = 3,
    FailPeer = 4
}

public enum PlayableOnlineSendLane : byte
{
    Command = 0,
    Snapshot = 1,
    CriticalReliable = 2,
    HeartbeatBestEffort = 3,
    TransitionReliable = 4
}
