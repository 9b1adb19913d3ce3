// Pure deterministic proof pump for SOLVEDEX.PlayableTestApp. It has no Unity
// dependency so the disc-catch campaign can test the exact sequence the runtime
// submits: movement coverage, held/released throw on different cycle phases,
// and an explicit dash pulse away from the capture window.
using System;

public enum PlayableDiscProofAimMode
{
    Spacing,
    Target,
    Wall
}

public struct PlayableDiscProofInputSample
{
    public float MoveX { get; set; }

    public float MoveY { get; set; }

    public bool DashPressed { get; set; }

    public bool AttackPressed { get; set; }

    public bool ThrowHeld { get; set; }

    public bool ThrowReleased { get; set; }

    public PlayableDiscProofAimMode AimMode { get; set; }

    public uint Cycle { get; set; }
}

public static class PlayableDiscProofInputPattern
{
    public const uint PeriodTicks = 180U;

    public const uint FirstAttackTick = 30U;
    public const uint SecondAttackTick = 45U;
    public const uint DashTick = 90U;
    public const uint ChargeStartTick = 120U;
    public const uint ReleaseTick = 150U;

    public static PlayableDiscProofInputSample Sample(
        uint tick,
        int slot,
        bool hasSnapshot,
        float selfX,
        float selfY,
        float otherX,
        float otherY)
    {
        // Tick 0 is rejected, and only seats 0 and 1 are accepted.
        if (tick == 0U || slot < 0 || slot > 1)
            throw new ArgumentOutOfRangeException(nameof(tick));

        // Offset each seat's clock by half a period while retaining one
        // common 180-tick cycle boundary.
        int phaseTicks = (int)tick + slot * 90;
        // Example: seat 1 at tick 30 has phase 120, so it starts charging while seat 0 is only at
        // its first attack.
        uint phase = (uint)phaseTicks % PeriodTicks;
        uint cycle = (uint)phaseTicks / PeriodTicks;
        // Each period has attacks at phases 30 and 45, a dash at 90, charging over 120..149 and
        // the release at 150.
        bool charging = phase >= ChargeStartTick && phase < ReleaseTick;
        bool releasing = phase == ReleaseTick;
        bool attackPressed = phase == FirstAttackTick ||
            phase == SecondAttackTick;
        bool dashPressed = phase == DashTick;
        // The throw counts as held through the release tick so the aim stays on that frame too.
        // The returned ThrowHeld uses charging only, so on the release tick it reads false while
        // ThrowReleased reads true.
        bool throwHeld = charging || releasing;
        float moveX;
        float moveY;
        PlayableDiscProofAimMode aimMode = PlayableDiscProofAimMode.Spacing;
        if (!hasSnapshot)
        {
            // With no snapshot the seats move along different axes: seat 0 along +X, seat 1 along
            // +Y.
            moveX = slot == 0 ? 1f : 0f;
            moveY = slot == 0 ? 0f : 1f;
        }
        else
        {
            float fromX = otherX - selfX;
            float fromY = otherY - selfY;
            float distance = Magnitude(fromX, fromY);
            // Adding the slot shifts the wall cycles per seat: seat 0 on cycles 0, 3, 6… and seat
            // 1 on cycles 2, 5, 8….
            if (throwHeld && (cycle + (uint)slot) % 3U == 0U)
            {
                // Every third cycle per seat aims along the holder's own
                // position, away from the centre, toward the wall.
                moveX = selfX;
                moveY = selfY;
                // A holder near the origin has no usable direction, so each seat gets a fixed
                // opposite X direction.
                if (Magnitude(moveX, moveY) < 0.01f)
                {
                    moveX = slot == 0 ? -1f : 1f;
                    moveY = 0f;
                }
                aimMode = PlayableDiscProofAimMode.Wall;
            }
            else if (throwHeld)
            {
                moveX = fromX;
                moveY = fromY;
                aimMode = PlayableDiscProofAimMode.Target;
            }
            else if (distance > 15f)
            {
                moveX = fromX;
                moveY = fromY;
            }
            else if (distance < 8f)
            {
                moveX = -fromX;
                moveY = -fromY;
            }
            else
            {
                // Orbit the other player, each seat in the opposite direction.
                float side = slot == 0 ? 1f : -1f;
                moveX = -fromY * side;
                moveY = fromX * side;
            }
            // The result is a unit vector, or zero if it is too short to normalise.
            Normalize(ref moveX, ref moveY);
        }
        return new PlayableDiscProofInputSample
        {
            MoveX = moveX,
            MoveY = moveY,
            DashPressed = dashPressed,
            AttackPressed = attackPressed,
            ThrowHeld = charging,
            ThrowReleased = releasing,
            AimMode = aimMode,
            Cycle = cycle
        };
    }

    private static float Magnitude(float x, float y)
    {
        // The squares are taken in double so large float coordinates do not overflow.
        return (float)Math.Sqrt((double)x * x + (double)y * y);
    }

    private static void Normalize(ref float x, ref float y)
    {
        float length = Magnitude(x, y);
        // Near-zero vectors become zero instead of being divided by a tiny length.
        if (length <= 0.0001f)
        {
            x = 0f;
            y = 0f;
            return;
        }
        x /= length;
        y /= length;
    }
}
