/*
 * Hands out strictly increasing server ticks from one of two sources, fixed-step calls or
 * accumulated wall-clock time, and tags each tick with whether it emits a snapshot. In wall-clock
 * mode, ScheduleWallClockFrame turns unscaled delta into whole 1/60 s ticks, capped per frame, and
 * the caller must drain them with TryTakeWallClockTick until it returns false before scheduling
 * the next frame. Any change of source clears the accumulator and pending ticks. Each reservation
 * advances the snapshot emission phase.
 */
using System;

public struct PlayableOnlineServerTickReservation
{
    public uint ServerTick;
    public bool EmitSnapshot;
    public PlayableOnlineServerTickMode Mode;

    /// <summary>
    /// Tick 0 is never issued because reservations pre-increment from 0, so 0 marks an empty
    /// reservation.
    /// </summary>
    public bool IsValid => ServerTick != 0u;
}

public sealed class PlayableOnlineServerTickClock
{
    private const double TickIntervalSeconds = 1d / 60d;
    private int snapshotRateHz;
    /// <summary>
    /// The phase is carried between ShouldEmitSnapshot calls, so emission cadence continues across
    /// both tick sources.
    /// </summary>
    private int snapshotEmissionPhase;
    private double wallClockAccumulatorSeconds;
    /// <summary>
    /// Ticks that have been scheduled but not yet taken; a new schedule throws until this reaches
    /// 0.
    /// </summary>
    private int pendingWallClockTicks;
    private uint serverTick;
    private PlayableOnlineServerTickMode mode;

    public PlayableOnlineServerTickClock(int snapshotRateHz)
    {
        Reset(snapshotRateHz);
    }

    public uint ServerTick => serverTick;
    public PlayableOnlineServerTickMode Mode => mode;
    public double WallClockAccumulatorSeconds => wallClockAccumulatorSeconds;

    public void Reset(int configuredSnapshotRateHz)
    {
        snapshotRateHz = PlayableOnlineSnapshotRate.SupportedOrDefault(configuredSnapshotRateHz);
        snapshotEmissionPhase = 0;
        wallClockAccumulatorSeconds = 0d;
        pendingWallClockTicks = 0;
        serverTick = 0u;
        mode = PlayableOnlineServerTickMode.None;
    }

    public bool TryReserveFixedStep(bool fixedStepDriven, out PlayableOnlineServerTickReservation reservation)
    {
        reservation = default;
        if (!fixedStepDriven)
        {
            // Without fixed-step driving, nothing is reserved and the mode is left unchanged.
            return false;
        }

        // Entering fixed-step mode discards any wall-clock accumulator and pending ticks.
        SwitchMode(PlayableOnlineServerTickMode.FixedStep);
        reservation = ReserveNext(PlayableOnlineServerTickMode.FixedStep);
        return true;
    }

    /// <summary>
    /// Adds at most <paramref name="maximumTicksPerFrame"/> ticks per variable frame. Wall time
    /// beyond a full batch is discarded and reported so a transient OS, GC or physics stall cannot
    /// manufacture an unbounded Update-loop/server hitch.
    /// </summary>
    public PlayableOnlineWallClockSchedule ScheduleWallClockFrame(
        bool fixedStepDriven,
        double unscaledDeltaSeconds,
        int maximumTicksPerFrame)
    {
        if (double.IsNaN(unscaledDeltaSeconds) ||
            double.IsInfinity(unscaledDeltaSeconds) ||
            unscaledDeltaSeconds < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(unscaledDeltaSeconds));
        }

        if (maximumTicksPerFrame <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumTicksPerFrame));
        }

        if (pendingWallClockTicks != 0)
        {
            throw new InvalidOperationException("wall-clock-ticks-not-drained");
        }

        var requestedMode = fixedStepDriven ? PlayableOnlineServerTickMode.FixedStep : PlayableOnlineServerTickMode.WallClock;
        var modeChanged = SwitchMode(requestedMode);
        // Fixed-step frames yield no wall ticks, and the first wall frame after a switch drops its
        // delta rather than counting it.
        if (fixedStepDriven || modeChanged)
        {
            // Fixed-step frames and the first frame after a mode switch must never inherit elapsed
            // wall-clock time accumulated while another tick source owned the monotonic reservation.
            return new PlayableOnlineWallClockSchedule { ModeChanged = modeChanged };
        }

        wallClockAccumulatorSeconds += unscaledDeltaSeconds;
        // The tiny tolerance absorbs floating-point shortfall so accumulated 1/60 s deltas do not
        // lose a tick.
        while (wallClockAccumulatorSeconds + 0.000000000001d >= TickIntervalSeconds &&
               pendingWallClockTicks < maximumTicksPerFrame)
        {
            wallClockAccumulatorSeconds -= TickIntervalSeconds;
            ++pendingWallClockTicks;
        }

        var droppedTicks = 0;
        var droppedSeconds = 0d;
        // For example, a delta of 0.125 s with a maximum of 4 takes 4 ticks and leaves about
        // 0.0583 s, which is reported as 3 dropped ticks and then discarded; Math.Max reports at
        // least 1 when the leftover only passed through the tolerance.
        if (pendingWallClockTicks >= maximumTicksPerFrame &&
            wallClockAccumulatorSeconds + 0.000000000001d >= TickIntervalSeconds)
        {
            droppedSeconds = wallClockAccumulatorSeconds;
            droppedTicks = Math.Max(1, (int)Math.Floor(wallClockAccumulatorSeconds / TickIntervalSeconds));
            wallClockAccumulatorSeconds = 0d;
        }

        return new PlayableOnlineWallClockSchedule
        {
            TickCount = pendingWallClockTicks,
            DroppedTicks = droppedTicks,
            DroppedPendingSeconds = droppedSeconds,
            ModeChanged = false
        };
    }

    public bool TryTakeWallClockTick(out PlayableOnlineServerTickReservation reservation)
    {
        reservation = default;
        if (pendingWallClockTicks == 0)
        {
            return false;
        }

        --pendingWallClockTicks;
        reservation = ReserveNext(PlayableOnlineServerTickMode.WallClock);
        return true;
    }

    private PlayableOnlineServerTickReservation ReserveNext(PlayableOnlineServerTickMode reservationMode)
    {
        // Stops before the pre-increment would wrap to 0, which would collide with the
        // invalid-tick value.
        if (serverTick == uint.MaxValue)
        {
            throw new InvalidOperationException("server-tick-exhausted");
        }

        var emitSnapshot = PlayableOnlineTickEmissionScheduler.ShouldEmitSnapshot(
            snapshotRateHz,
            snapshotEmissionPhase,
            out snapshotEmissionPhase);

        return new PlayableOnlineServerTickReservation
        {
            ServerTick = ++serverTick,
            EmitSnapshot = emitSnapshot,
            Mode = reservationMode
        };
    }

    private bool SwitchMode(PlayableOnlineServerTickMode requestedMode)
    {
        if (mode == requestedMode)
        {
            return false;
        }

        // A mode change resets wall-clock state, and the true result lets the scheduler skip that
        // frame's delta.
        mode = requestedMode;
        wallClockAccumulatorSeconds = 0d;
        pendingWallClockTicks = 0;
        return true;
    }
}
