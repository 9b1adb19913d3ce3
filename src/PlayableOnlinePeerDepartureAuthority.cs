/// <summary>
/// Carries a peer-departure result: a finalize flag, the applied tick, the covered event id and a
/// suffix flag.
/// </summary>
public struct PlayableOnlinePeerDepartureCausalDecision
{
    public bool ShouldFinalizeImmediately;
    public uint AppliedSnapshotServerTick;
    public uint CoveredCriticalEventId;
    public bool HasUncoveredTerminalSuffix;
}
