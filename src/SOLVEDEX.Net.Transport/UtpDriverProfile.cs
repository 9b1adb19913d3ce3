/*
 * Holds the fixed UTP driver settings as read-only properties of one shared instance, Canonical,
 * because the constructor is private. DerivedDisconnectTimeoutMs exposes that instance's
 * disconnect timeout statically, and Validate throws InvalidOperationException when the values do
 * not agree with each other.
 */
using System;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// The one set of UTP driver values that every SOLVEDEX driver is built with.
    /// </summary>
    public sealed class UtpDriverProfile
    {
        /// <summary>
        /// Created once when the type is first used. No other instance can exist.
        /// </summary>
        public static UtpDriverProfile Canonical { get; } = new UtpDriverProfile();

        /// <summary>
        /// Liveness of the active driver, read by the bench ceilings.
        /// </summary>
        public static int DerivedDisconnectTimeoutMs
        {
            get { return Canonical.DisconnectTimeoutMs; }
        }

        public int ConnectTimeoutMs { get; } = 1000;
        public int MaxConnectAttempts { get; } = 60;
        public int DisconnectTimeoutMs { get; } = 30000;
        public int HeartbeatTimeoutMs { get; } = 500;
        public int ReconnectionTimeoutMs { get; } = 2000;
        public int MaxFrameTimeMs { get; } = 0;
        public int FixedFrameTimeMs { get; } = 0;
        public int ReceiveQueueCapacity { get; } = 512;
        public int SendQueueCapacity { get; } = 512;
        public int MaxMessageSize { get; } = 1400;
        public bool PerformPathMtuDiscovery { get; } = false;

        /// <summary>
        /// UTP's largest reliable window: the lobby budget reserves 39 packets of it.
        /// </summary>
        public int ReliableWindowSize { get; } = 64;
        public int ReliableMinimumResendTimeMs { get; } = 64;
        public int ReliableMaximumResendTimeMs { get; } = 200;

        /// <summary>
        /// Largest SOLVEDEX message: the 1200-byte snapshot payload.
        /// </summary>
        public int ApplicationPayloadCeiling { get; } = 1200;

        private UtpDriverProfile()
        {
        }

        /// <summary>
        /// With the values above every check passes: 500 is below 30000, a window of 64 lies within
        /// 1 to 64, 64 is at most 200, and 1200 leaves 200 bytes under 1400.
        /// </summary>
        public void Validate()
        {
            // The heartbeat must be strictly shorter than the disconnect timeout, so equal values
            // throw.
            if (ConnectTimeoutMs <= 0 ||
                MaxConnectAttempts <= 0 ||
                HeartbeatTimeoutMs <= 0 ||
                HeartbeatTimeoutMs >= DisconnectTimeoutMs)
            {
                throw new InvalidOperationException(
                    "UTP connection timeouts are inconsistent.");
            }

            // The bound of 64 is the largest window the summary above names for UTP.
            if (ReliableWindowSize < 1 ||
                ReliableWindowSize > 64 ||
                ReliableMinimumResendTimeMs <= 0 ||
                ReliableMinimumResendTimeMs > ReliableMaximumResendTimeMs)
            {
                throw new InvalidOperationException(
                    "UTP reliable stage parameters are inconsistent.");
            }

            // The comparison is strict: a ceiling of 1400 against a message size of 1400 throws.
            if (ApplicationPayloadCeiling <= 0 ||
                ApplicationPayloadCeiling >= MaxMessageSize)
            {
                throw new InvalidOperationException(
                    "SOLVEDEX payload ceiling " + ApplicationPayloadCeiling +
                    " does not fit UTP message size " + MaxMessageSize + ".");
            }
        }
    }
}
