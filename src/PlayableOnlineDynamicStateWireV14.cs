/*
 * Types for V14 dynamic-object state on the wire: registry slots that pair a kind with a source
 * index, collider kinds, a penetration result with correction, normal and contact midpoint, and a
 * per-object state record with its flag bits.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayableOnlineDynamicRegistryKindV14 : byte
{
    MovingObstacle = 1,
    MovingFloor = 2,
    MovingDoor = 3
}
public struct PlayableOnlineDynamicRegistrySlotV14
{
    public PlayableOnlineDynamicRegistryKindV14 Kind;
    public int SourceIndex;
}

public enum PlayableOnlineDynamicColliderKindV14 : byte
{
    Polygon = 1,
    Circle = 2
}
public struct PlayableOnlineDynamicPenetrationV14
{
    public Vector2 Correction;
    public Vector2 Normal;
    public Vector2 ContactMidpoint;
}
public static class PlayableOnlineDynamicStateFlagsV14
{
    public const byte Active = 1 << 0;
    public const byte ColliderEnabled = 1 << 1;
    public const byte Moving = 1 << 2;
    public const byte MovingObstacle = 1 << 3;
    public const byte MovingFloor = 1 << 4;
    public const byte MovingFloorReactive = 1 << 5;
    public const byte MovingDoor = 1 << 6;
    /// <summary>
    /// Rotating and DoorClosed below both use bit 7, so the bit reads as either one and the flag
    /// value alone does not say which.
    /// </summary>
    public const byte Rotating = 1 << 7;
    public const byte DoorClosed = 1 << 7;
    /// <summary>
    /// Bits 3–6, the four kind flags: 8 + 16 + 32 + 64 = 120.
    /// </summary>
    public const byte KindMask =
        MovingObstacle | MovingFloor | MovingFloorReactive | MovingDoor;
}
public struct PlayableOnlineDynamicStateWireV14
{
    public byte Index;
    public byte Flags;
    public Vector3 Position;
    public float RotationDegrees;
    public Vector2 LinearVelocity;
    public float AngularVelocityDegrees;
}
