using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Pure leave-detection for the private lobby. The lifecycle calls
    /// <see cref="ObserveOccupancy"/> whenever the server's seat-occupancy mask
    /// changes; the watcher reports a human departure exactly once, and only
    /// after at least two humans have been seated together (so the host opening
    /// its own lobby is never mistaken for a departure).
    /// </summary>
    public sealed class LobbyOccupancyWatcher
    {
        private int peakOccupiedSlots;
        private byte lastObservedMask;
        private bool departureReported;

        /// <summary>Highest number of occupied seats seen since the last reset.</summary>
        public int PeakOccupiedSlots
        {
            get { return this.peakOccupiedSlots; }
        }

        public byte LastObservedMask
        {
            get { return this.lastObservedMask; }
        }

        public bool DepartureReported
        {
            get { return this.departureReported; }
        }

        /// <summary>
        /// The peer that did not create the online match must close its own
        /// lobby once an observed transition has just emptied it.
        /// </summary>
        public static bool ShouldEndOrphanedLobby(
            bool createdTheMatch,
            bool lobbyJustEmptied)
        {
            return lobbyJustEmptied && !createdTheMatch;
        }

        /// <summary>
        /// Clears the one-shot report along with the peak, so a reused watcher needs two seated
        /// humans again before it reports.
        /// </summary>
        public void Reset()
        {
            this.peakOccupiedSlots = 0;
            this.lastObservedMask = 0;
            this.departureReported = false;
        }

        /// <returns>true exactly once, on the transition that leaves a seated match alone.</returns>
        public bool ObserveOccupancy(byte occupiedMask)
        {
            // A mask with a bit outside the allowed seats throws before any state changes, so the
            // peak and the last mask keep their previous values.
            if ((occupiedMask & ~OnlineSessionPolicy.MaximumOccupiedMask) != 0)
            {
                throw new ArgumentOutOfRangeException("occupiedMask");
            }
            this.lastObservedMask = occupiedMask;
            int occupied = OnlineSessionPolicy.CountOccupiedSlots(occupiedMask);
            if (occupied > this.peakOccupiedSlots)
            {
                this.peakOccupiedSlots = occupied;
            }

            // The peak is raised before this test. So masks 0b011 then 0b001 report on the second
            // call, a later 0b000 stays silent, and only Reset re-arms the report.
            if (this.departureReported || this.peakOccupiedSlots < 2 || occupied >= 2)
            {
                return false;
            }

            this.departureReported = true;
            return true;
        }
    }
}
