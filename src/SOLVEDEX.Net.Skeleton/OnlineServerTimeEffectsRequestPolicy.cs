using System;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineServerTimeEffectsRequestPolicy
    {
        public static bool IsEnabledRequest(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return false;

            string normalized = raw.Trim();
            if (normalized.Length == 0)
                return false;

            // Only "1" or "true" in any case after trimming. Every other value, such as "yes",
            // means disabled.
            return string.Equals(normalized, "1", StringComparison.Ordinal)
                || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    // This code owns only the presentation latch that turns the server's authoritative
    // hit mask into a total Unity-clock freeze. FreezeFrames itself is not a server
    // latch: the authoritative MotorSimulationController sends explicit transitions.
    // This ledger retains just that edge fact, while gameplay/message observation
    // remains untouched for input-epoch rejection and round teardown.
    public sealed class OnlineServerFreezeLedger
    {
        public static readonly OnlineServerFreezeLedger Shared = new OnlineServerFreezeLedger();

        private bool freezeActive;
        private uint releaseGeneration;
        private int lastFreezePurgedMoves;

        public bool FreezeActive { get { return freezeActive; } }
        public uint ReleaseGeneration { get { return releaseGeneration; } }
        public int LastFreezePurgedMoves { get { return lastFreezePurgedMoves; } }

        public bool ObserveFreezeActive(bool active)
        {
            // Repeating the current state changes nothing and returns false.
            if (active == freezeActive)
                return false;

            freezeActive = active;
            if (active)
            {
                // The purge counter restarts at each freeze start and adds up until the next one.
                lastFreezePurgedMoves = 0;
                return false;
            }

            // Only a release advances the generation and returns true. The unchecked increment
            // wraps on overflow.
            unchecked { ++releaseGeneration; }
            return true;
        }

        /// <summary>
        /// Each consumer keeps its own seen value. Several releases between two polls collapse into
        /// one take.
        /// </summary>
        public bool TryTakeRelease(ref uint seenGeneration)
        {
            if (seenGeneration == releaseGeneration)
                return false;

            seenGeneration = releaseGeneration;
            return true;
        }

        public void NotePurgedMoves(int purgedMoves)
        {
            if (purgedMoves <= 0)
                return;

            unchecked { lastFreezePurgedMoves += purgedMoves; }
        }

        public void Reset()
        {
            freezeActive = false;
            // After a reset, a consumer holding a non-zero seen value sees a mismatch and takes
            // one release.
            releaseGeneration = 0;
            lastFreezePurgedMoves = 0;
        }
    }
}
