using UnityEngine;

public enum PlayableOnlineCushionEstimator : byte
{
    Historique = 0,
    Retard = 1
}

public enum PlayableDiscProofAimMode : byte
{
    Spacing = 0,
    Target = 1,
    Wall = 2
}

public struct PlayableDiscProofInputSample
{
    public float MoveX;
    public float MoveY;
    public bool DashPressed;
    public bool AttackPressed;
    public bool ThrowHeld;
    public bool ThrowReleased;
    public PlayableDiscProofAimMode AimMode;
    public uint Cycle;
}
