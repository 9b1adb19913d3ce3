/// <summary>
/// Declares one presentation-clock step, holding a render tick, delays, a playback rate and change
/// flags, plus enums for attack-animator probe outcomes and sources.
/// </summary>
public struct PlayableOnlinePresentationClockStep
{
    public double RenderTick;
    public double EffectiveDelayTicks;
    public double PlaybackRate;
    public double TargetDelayTicks;
    public bool Underrun;
    public bool TargetChanged;
    public bool DegradedChanged;
    public bool ResetByHitch;
}

namespace SOLVEDEX.Net.Skeleton
{
    public enum PlayableOnlineAttackAnimatorProbeOutcome : byte
    {
        Pending = 0,
        CommittedNextFrame = 1,
        CommittedDelayed = 2,
        Missed = 3
    }

    /// <summary>
    /// Starts at 1, so zero is unnamed.
    /// </summary>
    public enum PlayableOnlineAttackAnimatorProbeSource : byte
    {
        Predicted = 1,
        EarlyReliable = 2,
        AuthoritativeDeferred = 3
    }
}
