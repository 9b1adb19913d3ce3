using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A dedicated room left empty by its players gives its allocation back.
    /// Until a first connection, a room waits 180 s for somebody. After its
    /// last peer leaves, it ends after a 60 s grace, unless somebody rejoins
    /// first, which also ends the grace.
    /// </summary>
    public sealed class DedicatedServerEmptyShutdownPolicy
    {
        public const double NeverJoinedTimeoutSeconds = 180.0;
        public const double AllLeftTimeoutSeconds = 60.0;

        private readonly Func<double> clock;
        private readonly double allLeftTimeout;
        private readonly double listeningAt;
        private double lastObservedAt;
        private int connectedPeerCount;
        private bool anyPeerJoined;
        private bool shutdownRequested;
        private double emptySince = double.NaN;
        public int ConnectedPeerCount { get { return connectedPeerCount; } }
        public double AllLeftTimeout { get { return allLeftTimeout; } }

        public DedicatedServerEmptyShutdownPolicy(Func<double> clock)
            : this(clock, AllLeftTimeoutSeconds)
        {
        }

        public DedicatedServerEmptyShutdownPolicy(Func<double> clock, double allLeftTimeoutSeconds)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // The grace must be finite and above zero. An immediate end is obtained by closing the
            // rejoin window instead.
            if (double.IsNaN(allLeftTimeoutSeconds) || double.IsInfinity(allLeftTimeoutSeconds)
                || allLeftTimeoutSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(allLeftTimeoutSeconds));
            }
            allLeftTimeout = allLeftTimeoutSeconds;
            listeningAt = ReadClock();
            lastObservedAt = listeningAt;
        }

        public void PeerJoined()
        {
            // This read only enforces the backwards-clock check and advances its floor.
            ReadMonotonicClock();
            connectedPeerCount++;
            anyPeerJoined = true;
            emptySince = double.NaN;   // someone came back: the grace is over
        }

        /// <summary>
        /// Returns false when no peer was connected.
        /// </summary>
        public bool PeerLeft()
        {
            double now = ReadMonotonicClock();
            // An unmatched leave clamps the count at zero and does not start the grace.
            if (connectedPeerCount <= 0)
            {
                connectedPeerCount = 0;
                return false;
            }

            connectedPeerCount--;
            // The grace starts only when the count reaches zero, not at every leave.
            if (connectedPeerCount == 0)
            {
                emptySince = now;
            }
            return true;
        }

        public bool TryRequestShutdown(out DedicatedServerEmptyShutdownReason reason, out double uptimeSeconds)
        {
            return TryRequestShutdown(out reason, out uptimeSeconds, true);
        }

        /// <summary>
        /// Requests the shutdown at most once. With the rejoin window closed,
        /// an emptied room ends at once instead of after the grace.
        /// </summary>
        public bool TryRequestShutdown(out DedicatedServerEmptyShutdownReason reason, out double uptimeSeconds, bool rejoinWindowOpen)
        {
            double now = ReadMonotonicClock();
            // Uptime is reported even when no shutdown is requested.
            uptimeSeconds = now - listeningAt;
            reason = DedicatedServerEmptyShutdownReason.None;

            // After one successful request, every later call returns false.
            if (shutdownRequested || connectedPeerCount != 0)
            {
                return false;
            }
            if (!anyPeerJoined)
            {
                // Example: listening from 0 s with nobody ever joining, the first true comes at
                // 180 s or later.
                if (uptimeSeconds < NeverJoinedTimeoutSeconds)
                {
                    return false;
                }
                reason = DedicatedServerEmptyShutdownReason.NeverJoined;
            }
            else
            {
                // With the window closed, any emptied room qualifies at once, since the clock
                // never runs back. Example: with the default grace, if the last peer leaves at 500
                // s, shutdown comes from 560 s.
                double window = rejoinWindowOpen ? allLeftTimeout : 0.0;
                if (double.IsNaN(emptySince) || now - emptySince < window)
                {
                    return false;
                }
                reason = DedicatedServerEmptyShutdownReason.AllLeft;
            }

            shutdownRequested = true;
            return true;
        }

        private double ReadMonotonicClock()
        {
            double now = ReadClock();
            if (now < lastObservedAt)
            {
                throw new InvalidOperationException("The empty-shutdown clock moved backwards.");
            }
            lastObservedAt = now;
            return now;
        }

        private double ReadClock()
        {
            double now = clock();
            if (double.IsNaN(now) || double.IsInfinity(now))
            {
                throw new InvalidOperationException("The empty-shutdown clock is not finite.");
            }
            return now;
        }
    }
}
