/*
 * Plain value structs: one tick's signed-byte move and aim axes with a button byte, and one
 * cadence step's emission counts and second totals.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PlayableOnlineCausalEdgeRecord
{
    public uint Tick;
    public sbyte MoveX;
    public sbyte MoveY;
    public sbyte AimX;
    public sbyte AimY;
    public byte Buttons;
}

public struct PlayableOnlineElapsedCadenceStep
{
    public int EmissionCount;
    public int DroppedEmissionCount;
    public double RemainingSeconds;
    public double StarvationSeconds;
}
