/*
 * Groups fixed-size arrays that are allocated once per instance; readonly pins each array
 * reference, but the elements stay writable so the same storage can be refilled.
 */
using UnityEngine;

public sealed class PlayableOnlineSnapshotReadBuffersV28
{
    public readonly PlayableOnlineSnapshotActorWireV28[] Actors = new PlayableOnlineSnapshotActorWireV28[6];
    public readonly int[] PackedScores = new int[6];
    public readonly PlayableOnlineSnapshotDiscWireV14[] Discs = new PlayableOnlineSnapshotDiscWireV14[15];
    /// <summary>
    /// Holds a single element, so index 0 is the only valid slot.
    /// </summary>
    public readonly PlayableOnlineSnapshotPowerupWireV14[] Powerups = new PlayableOnlineSnapshotPowerupWireV14[1];
    public readonly PlayableOnlineSnapshotDecoyWireV14[] Decoys = new PlayableOnlineSnapshotDecoyWireV14[6];
    public readonly PlayableOnlineEventFrame[] Events = new PlayableOnlineEventFrame[12];
    public readonly PlayableOnlineDynamicStateWireV14[] DynamicStates = new PlayableOnlineDynamicStateWireV14[8];
}
