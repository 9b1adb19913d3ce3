/// <summary>
/// Declares floor-hazard wire types: two floor families, six phases and three presentation action
/// kinds, plus structs for a presentation action, a presentation sample, a registry slot and a
/// transition record. The family and action-kind enums start at 1, so their default zero is
/// unnamed.
/// </summary>
public enum PlayableOnlineFloorFamilyV15 : byte
{
    TrapFloor = 1,
    FallingFloor = 2
}

/// <summary>
/// Idle is zero, so a defaulted phase reads as Idle; Fallen is 5 even though it is listed after
/// Rising.
/// </summary>
public enum PlayableOnlineFloorPhaseV15 : byte
{
    Idle = 0,
    Warning = 1,
    Falling = 2,
    Respawning = 3,
    Rising = 4,
    Fallen = 5
}

public enum PlayableOnlineFloorPresentationActionKindV15 : byte
{
    FloorState = 1,
    ActorFalling = 2,
    PlayerDied = 3
}

public struct PlayableOnlineFloorPresentationActionV15
{
    public PlayableOnlineFloorPresentationActionKindV15 Kind;
    public uint EventId;
    public uint EntityId;
    public uint ServerTick;
    public int ActorSlot;
    public PlayableOnlineFloorPhaseV15 Phase;
}

public struct PlayableOnlineFloorPresentationSampleV15
{
    public uint EntityId;
    public uint EventId;
    public uint PhaseStartTick;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public float ElapsedSeconds;
    public float NormalizedProgress;
}

public struct PlayableOnlineFloorRegistrySlotV15
{
    public PlayableOnlineFloorFamilyV15 Family;
    public int SourceIndex;
    public uint EntityId;
}

/// <summary>
/// CausalActorMask is a byte, so as a mask it has exactly eight bits.
/// </summary>
public struct PlayableOnlineFloorTransitionV15
{
    public uint EventId;
    public uint EntityId;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public uint ServerTick;
    public byte CausalActorMask;
}
