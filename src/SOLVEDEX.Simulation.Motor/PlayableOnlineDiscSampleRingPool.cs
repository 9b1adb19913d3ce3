/*
 * Hands out sample rings from a stack of idle instances while tracking rented ones in a set, so
 * each ring is in at most one of them. Rent pops an idle ring or creates a new one until
 * maximumCreated rings exist in total, then throws. Return accepts only a currently rented ring,
 * clears it and makes it idle again. The created count never decreases, so the number of rings
 * ever built stays within the cap.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Simulation.Motor
{
    // Prewarmed, bounded pool of PlayableOnlineDiscSampleRing instances.
    //
    // An empty free list creates a new ring below the cap; exhaustion past the
    // cap throws explicitly; returning or renting can never double-free or
    // alias the same instance.
    public sealed class PlayableOnlineDiscSampleRingPool
    {
        private readonly Stack<PlayableOnlineDiscSampleRing> available;
        private readonly HashSet<PlayableOnlineDiscSampleRing> leased;
        private readonly int maximumCreated;
        private int createdCount;

        public PlayableOnlineDiscSampleRingPool(int prewarmCount, int maximumCreated)
        {
            // Prewarming more rings than the cap, or a non-positive cap, is rejected up front.
            if (prewarmCount < 0 || maximumCreated <= 0 || prewarmCount > maximumCreated)
            {
                throw new ArgumentOutOfRangeException("disc-sample-ring-pool-capacity");
            }
            this.maximumCreated = maximumCreated;
            available = new Stack<PlayableOnlineDiscSampleRing>(maximumCreated);
            leased = new HashSet<PlayableOnlineDiscSampleRing>();
            for (int index = 0; index < prewarmCount; index++)
            {
                available.Push(new PlayableOnlineDiscSampleRing());
                createdCount++;
            }
        }

        public int CreatedCount => createdCount;

        public int AvailableCount => available.Count;

        public int LeasedCount => leased.Count;

        public PlayableOnlineDiscSampleRing Rent()
        {
            PlayableOnlineDiscSampleRing ring;
            if (available.Count > 0)
            {
                ring = available.Pop();
            }
            else
            {
                // The cap counts every ring ever created, including those currently rented.
                if (createdCount >= maximumCreated)
                {
                    throw new InvalidOperationException("disc-sample-ring-pool-exhausted");
                }
                ring = new PlayableOnlineDiscSampleRing();
                createdCount++;
            }
            // Rejects a ring that is already in the rented set, so one ring cannot go to two
            // holders.
            if (!leased.Add(ring))
            {
                throw new InvalidOperationException("disc-sample-ring-double-rent");
            }
            return ring;
        }

        public void Return(PlayableOnlineDiscSampleRing ring)
        {
            // Null, a ring from elsewhere, or a second return of the same ring all fail here,
            // before any state changes.
            if (ring == null || !leased.Remove(ring))
            {
                throw new InvalidOperationException("disc-sample-ring-invalid-return");
            }
            // Cleared before reuse so the next renter sees no samples or fallback counts.
            ring.Clear();
            available.Push(ring);
        }
    }
}
