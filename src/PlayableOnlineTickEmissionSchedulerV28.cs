using System;

/// <summary>
/// Maintains the exact 60 Hz simulation tick cadence while choosing which ticks emit snapshots.
/// A 30 Hz snapshot cadence emits on alternating ticks; 15 Hz emits every fourth tick
/// and 60 Hz emits on every tick.
/// </summary>
public static class PlayableOnlineTickEmissionScheduler
{
    public static bool ShouldEmitSnapshot(int snapshotRateHz, int phaseBeforeTick, out int phaseAfterTick)
    {
        // The phase must stay in [0, 60) so that one subtraction of 60 brings it back into range.
        if (phaseBeforeTick < 0 || phaseBeforeTick >= 60)
            throw new ArgumentOutOfRangeException(nameof(phaseBeforeTick));
        int rate = PlayableOnlineSnapshotRate.SupportedOrDefault(snapshotRateHz);
        // At 30 Hz the phase goes 0→30 (no emit), then 30→60, which wraps to 0 and emits.
        phaseAfterTick = phaseBeforeTick + rate;
        if (phaseAfterTick < 60)
            return false;
        phaseAfterTick -= 60;
        return true;
    }

    /// <summary>Evaluates the same deterministic fixed-point bucket without per-room phase storage.</summary>
    public static bool ShouldEmitSnapshotAtTick(int snapshotRateHz, uint serverTick)
    {
        // Tick 0 is rejected because serverTick - 1u is computed in uint and would wrap.
        if (serverTick == 0)
            throw new ArgumentOutOfRangeException(nameof(serverTick));
        ulong rate = (ulong)PlayableOnlineSnapshotRate.SupportedOrDefault(snapshotRateHz);
        ulong denominator = 60ul;
        // At 15 Hz and tick 4, 60/60=1 > 45/60=0, so it emits.
        return serverTick * rate / denominator > (serverTick - 1u) * rate / denominator;
    }
}
