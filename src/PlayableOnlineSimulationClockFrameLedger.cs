/// <summary>
/// One immutable passive account of a client render frame's unscaled timing interval.  Physics time,
/// unaccepted snapshot bookkeeping and gameplay semantics are intentionally outside this struct.
/// </summary>
public struct PlayableOnlineSimulationClockFrameLedger
{
    public uint Sequence;
    public int ExpectedUnscaledSteps;
    public int ExpectedExecutableSteps;
    public int FixedSteps;
    public int ClampedSteps;
    public int SnapshotSamplesDropped;
    /// <summary>Exact integer residual: pre-deduction execution credit minus actual fixed motor steps.</summary>
    public long DriftTicks;
    /// <summary>Unaccounted integer timing that passive diagnostics must surface for owner adjudication.</summary>
    public long ResidualExecutionDriftTicks;
    public long MaximumAbsoluteDriftTicks;

    /// <summary>
    /// A default ledger has Sequence 0 and counts as absent.
    /// </summary>
    public bool IsValid => Sequence != 0u;
    /// <summary>
    /// Clamping, dropped samples or residual drift mark a discontinuity. DriftTicks alone does not.
    /// </summary>
    public bool HasDiscontinuity =>
        ClampedSteps != 0 ||
        SnapshotSamplesDropped != 0 ||
        ResidualExecutionDriftTicks != 0L;
}
