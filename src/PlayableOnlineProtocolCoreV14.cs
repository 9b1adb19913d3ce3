/*
 * Defines the wire shapes of server snapshots in three generations, V13, V14 and V28, as actor,
 * disc, match and whole-frame structs. Alongside them are powerup and decoy records, an emission
 * plan, a match block, reception verdicts, reject codes, escalation levels and a
 * throughput-ceiling record. In a frame, each variable-length part pairs an array with an int
 * count field, so the array's length and its count are separate values. V28 actors carry no Slot
 * or AckedInputTick; the V28 frame instead holds SelfExact and SelfAckedInputTick and keeps match
 * data inline.
 */
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

public struct PlayableOnlineSnapshotActorWireV13
{
    public int Slot;
    public Vector2 Position;
    public float RotationDegrees;
    public Vector2 Velocity;
    public byte ActorState;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public float AimPower;
    public bool CharacterVisible;
    public int HeldDiscCount;
    public uint AckedInputTick;
    public byte RetrieveCharge;
    public byte StatusFlags;
}

/// <summary>
/// Same fields in the same order as the V13 actor, followed by ActivePowerup and PowerupMetadata.
/// </summary>
public struct PlayableOnlineSnapshotActorWireV14
{
    public int Slot;
    public Vector2 Position;
    public float RotationDegrees;
    public Vector2 Velocity;
    public byte ActorState;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public float AimPower;
    public bool CharacterVisible;
    public int HeldDiscCount;
    public uint AckedInputTick;
    public byte RetrieveCharge;
    public byte StatusFlags;
    public int ActivePowerup;
    public uint PowerupMetadata;
}

/// <summary>
/// Compared with V14 there is no Slot or AckedInputTick field, and IsInvulnerable and IsSlimeTiming
/// are added.
/// </summary>
public struct PlayableOnlineSnapshotActorWireV28
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public byte ActorState;
    public int HeldDiscCount;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public bool CharacterVisible;
    public bool IsInvulnerable;
    public bool IsSlimeTiming;
    public float AimPower;
    public byte RetrieveCharge;
    public byte StatusFlags;
    public int ActivePowerup;
    public uint PowerupMetadata;
}

/// <summary>
/// HeldDiscCount is a byte here, capping it at 255, while actor records store it as an int.
/// </summary>
public struct PlayableOnlineSnapshotDecoyWireV14
{
    public uint EntityId;
    public int OwnerSlot;
    public byte ActorState;
    public byte Flags;
    public byte HeldDiscCount;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public int ActivePowerup;
}

public struct PlayableOnlineSnapshotDiscWireV13
{
    public uint EntityId;
    public int OwnerSlot;
    public byte Movement;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public bool CanBePickedUp;
    public bool IsGolden;
}

/// <summary>
/// The V13 disc fields followed by DiscPowerup, PowerupStateFlags and IsMiniDisc;
/// PlayableOnlineDiscPowerupStateFlagsV14 declares bit constants and a KnownMask for a byte of this
/// kind.
/// </summary>
public struct PlayableOnlineSnapshotDiscWireV14
{
    public uint EntityId;
    public int OwnerSlot;
    public byte Movement;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public bool CanBePickedUp;
    public bool IsGolden;
    public int DiscPowerup;
    public byte PowerupStateFlags;
    public bool IsMiniDisc;
}

/// <summary>
/// EventStart and EventCount give a start and a length over events, and IncludeMatchBlock stands
/// beside HasMatchBlock on the V28 frame.
/// </summary>
public struct PlayableOnlineSnapshotEmissionPlanV28
{
    public int EventStart;
    public int EventCount;
    public bool IncludeMatchBlock;
}

public struct PlayableOnlineMatchBlockV28
{
    public int RoundNumber;
    public int WinnerSlot;
}

public struct PlayableOnlineSnapshotMatchWireV13
{
    public byte GameState;
    public int RoundNumber;
    public int Score0;
    public int Score1;
    public int WinnerSlot;
    public uint LatestEventId;
    public uint LatestCriticalEventId;
}

/// <summary>
/// Scores, suicides and team kills become arrays, so their length is not fixed at two; Suicides and
/// TeamKills hold bytes, so each entry tops out at 255.
/// </summary>
public struct PlayableOnlineSnapshotMatchWireV14
{
    public byte GameState;
    public int RoundNumber;
    public int[] Scores;
    public byte[] Suicides;
    public byte[] TeamKills;
    public int WinnerSlot;
    public uint LatestEventId;
    public uint LatestCriticalEventId;
}

public struct PlayableOnlineSnapshotPowerupWireV14
{
    public uint EntityId;
    public int Power;
    public Vector2 Position;
    public byte State;
    public byte Flags;
}

/// <summary>
/// Accept is zero, so a defaulted verdict accepts; each of the other four pairs discard or fail
/// with waiting either for a match block or for an exact self record.
/// </summary>
public enum PlayableOnlineSnapshotReceptionVerdictV28 : byte
{
    Accept = 0,
    DiscardAwaitingMatchBlock = 1,
    DiscardAwaitingExactSelf = 2,
    FailAwaitingMatchBlock = 3,
    FailAwaitingExactSelf = 4
}

/// <summary>
/// Values 1 to 37 are contiguous, 38 to 63 are unassigned, and 64 to 68 form a second group, so a
/// byte cast to this type can land on an unnamed value.
/// </summary>
public enum PlayableOnlineSnapshotRejectV28 : byte
{
    None = 0,
    ActorCount = 1,
    Length = 2,
    Type = 3,
    SnapshotTick = 4,
    Sequence = 5,
    GameState = 6,
    HeaderFlags = 7,
    MatchRound = 8,
    MatchWinner = 9,
    MatchScore = 10,
    ActorState = 11,
    ActorFlags = 12,
    ActorPosition = 13,
    ActorPowerup = 14,
    DiscPage = 15,
    DiscId = 16,
    DiscOwner = 17,
    DiscFlags = 18,
    DiscPosition = 19,
    DiscPowerup = 20,
    PowerupCount = 21,
    PowerupId = 22,
    PowerupInvalid = 23,
    DecoyCount = 24,
    DecoyId = 25,
    DecoyInvalid = 26,

    EventCount = 27,
    EventInvalid = 28,

    EventWatermark = 29,
    DynamicCount = 30,
    DynamicState = 31,
    SelfMotor = 32,
    SelfAction = 33,
    SelfCoherence = 34,
    TrailingBytes = 35,
    WriterCapacity = 36,
    WriterArguments = 37,
    AckAfterClientTick = 64,
    InboxNotCausal = 65,
    DynamicCountPolicy = 66,
    WatermarksDiverge = 67,
    SelfCaptureMissing = 68
}

public enum PlayableOnlineSnapshotWireEscalationV28 : byte
{
    None = 0,
    SeatFailClose = 1,
    MatchFailure = 2
}

public struct PlayableOnlineSnapshotWireFrameV13
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public PlayableOnlineSnapshotMatchWireV13 Match;
    public PlayableOnlineSnapshotActorWireV13[] Actors;
    public PlayableOnlineSnapshotDiscWireV13[] Discs;
    public int DiscCount;
    public PlayableOnlineEventFrame[] Events;
    public int EventCount;
    public PlayerMotorState SelfMotorState;
    public PlayableOnlineActionState SelfActionState;
}

/// <summary>
/// Discs can be described as a page: DiscTotalCount, DiscPageStart and DiscCount sit together, and
/// DiscPage is among the V28 reject codes. DynamicTotalCount is a byte, so it cannot exceed 255.
/// </summary>
public struct PlayableOnlineSnapshotWireFrameV14
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public PlayableOnlineSnapshotMatchWireV14 Match;
    public PlayableOnlineSnapshotActorWireV14[] Actors;
    public PlayableOnlineSnapshotDiscWireV14[] Discs;
    public int DiscTotalCount;
    public int DiscPageStart;
    public int DiscCount;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public int PowerupCount;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public int DecoyCount;
    public PlayableOnlineEventFrame[] Events;
    public int EventCount;
    public byte DynamicTotalCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    public int DynamicStateCount;
    public PlayerMotorState SelfMotorState;
    public PlayableOnlineActionState SelfActionState;
    public uint SelfTeleportTargetDiscId;
}

/// <summary>
/// Match data sits directly in the frame beside HasMatchBlock instead of in a nested match struct,
/// and DynamicTotalCount is an int rather than the V14 byte.
/// </summary>
public struct PlayableOnlineSnapshotWireFrameV28
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public byte GameState;
    /// <summary>
    /// The V13 and V14 match structs carry LatestEventId and LatestCriticalEventId; this frame has
    /// this single watermark instead.
    /// </summary>
    public uint CriticalWatermark;
    public bool HasMatchBlock;
    public int RoundNumber;
    public int WinnerSlot;
    public int[] PackedScores;
    public PlayableOnlineSnapshotActorWireV28[] Actors;
    public PlayableOnlineSnapshotDiscWireV14[] Discs;
    public int DiscTotalCount;
    public int DiscPageStart;
    public int DiscCount;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public int PowerupCount;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public int DecoyCount;
    public PlayableOnlineEventFrame[] Events;
    public int EventStart;
    public int EventCount;
    public int DynamicTotalCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    public int DynamicStateCount;
    public bool SelfExact;
    public uint SelfAckedInputTick;
    public uint SelfTeleportTargetDiscId;
    public PlayerMotorState SelfMotorState;
    public PlayableOnlineActionState SelfActionState;
}

/// <summary>
/// Groups player count, disc maximum, page capacity and page count, pair count, rate, packet size
/// and packet rate; PayloadBitsPerSecond alone is a long, which gives it range beyond int.
/// </summary>
public struct PlayableOnlineSessionThroughputCeiling
{
    public int PlayerCount;
    public int MaximumDiscCount;
    public int PageCapacity;
    public int PageCount;
    public int PairCount;
    public int RateHz;
    public int PacketBytes;
    public int PacketsPerSecond;
    public long PayloadBitsPerSecond;
}
