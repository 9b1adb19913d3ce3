namespace SOLVEDEX.Simulation.Motor
{
    // Pure, engine-free retirement policy for a PlayableOnlineDiscSampleRing.
    public static class PlayableOnlineDiscRingRetirementPolicy
    {
        // True once this specific disc's own terminal event has been applied.
        public static bool HasAppliedTerminalEvent(
            uint terminalEventId,
            uint lastAppliedCriticalEventId)
        {
            // Zero means no terminal event has been assigned, so the disc never counts as applied.
            // Example: terminal 7 counts once the last applied id reaches 7 or more.
            return terminalEventId != 0 && terminalEventId <= lastAppliedCriticalEventId;
        }

        // True only when both retirement conditions hold at once: this
        // specific disc's own terminal has applied AND nothing still
        // references the ring (no live puppet currently driving it, nothing
        // buffered awaiting presentation).
        public static bool CanRetire(
            uint terminalEventId,
            uint lastAppliedCriticalEventId,
            bool hasLivePuppet,
            bool referencedByBufferedPresentation)
        {
            return HasAppliedTerminalEvent(terminalEventId, lastAppliedCriticalEventId) &&
                   !hasLivePuppet &&
                   !referencedByBufferedPresentation;
        }

        // True when the disc has been absent from authority for at least
        // absenceTicks render ticks; negative ticks mean "unknown".
        public static bool HasVanishedFromAuthority(
            double lastSeenServerTick,
            double lastRenderServerTick,
            double absenceTicks)
        {
            // A zero or negative absence window never reports the disc as vanished.
            if (absenceTicks <= 0d)
            {
                return false;
            }
            // A negative tick marks an unknown time, so no absence can be measured.
            if (lastRenderServerTick < 0d || lastSeenServerTick < 0d)
            {
                return false;
            }
            // Example: last seen at 100, rendering at 130, window 30 gives 130 - 100 = 30 >= 30,
            // so the disc has vanished.
            return lastRenderServerTick - lastSeenServerTick >= absenceTicks;
        }
    }
}
