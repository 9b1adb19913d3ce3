/*
 * Declares the server tick mode, a wall-clock schedule result with tick and dropped-tick counts,
 * and the kind of seat loss.
 */
using SOLVEDEX.Simulation.Motor;

public enum PlayableOnlineServerTickMode : byte
{
    None = 0,
    FixedStep = 1,
    WallClock = 2
}

public struct PlayableOnlineWallClockSchedule
{
    public int TickCount;
    public int DroppedTicks;
    public double DroppedPendingSeconds;
    public bool ModeChanged;
}

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineSeatLossKind : byte
    {
        Absence = 0,
        Departure = 1
    }
}
