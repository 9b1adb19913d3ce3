/*
 * Per-connection record that the lobby loop reads and writes between polls. Its public mutable
 * fields are grouped by concern: connection lifecycle and release, sequence and heartbeat or
 * hello-replay throttling, launch and tuning delivery, presentation and loadout progress, and the
 * seat names last delivered. Apart from the constructor and one clock property, the class has no
 * methods, so keeping the fields consistent falls to the loop that owns the peer. Two stopwatches
 * start at construction: Activity is exposed directly, and the producer clock is read only through
 * ProducerNowSeconds.
 */
using System.Diagnostics;
using SOLVEDEX.Net.Attestation;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// One accepted connection of the lobby server: its seat, its admission and the
    /// per-peer state the lobby loop keeps between polls.
    /// </summary>
    internal sealed class ServerPeer
    {
        public readonly NetworkConnection Connection;
        public readonly Stopwatch Activity = Stopwatch.StartNew();
        private readonly Stopwatch producerClock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means the peer holds no seat yet.
        /// </summary>
        public int Slot = -1;
        public JoinAdmissionAttempt Admission;

        public bool Ready;
        public bool Rejecting;
        public bool CloseRequested;
        public bool ClosedByRemote;
        public bool ReleaseRequested;
        public bool ReleaseClean;
        public string ReleaseReason;
        public bool DisconnectScheduled;
        public int DisconnectResult;
        public bool ArrivalCounted;
        public bool DepartureCounted;
        public int UnacknowledgedFormerSlotMask;
        public int IgnoredCustomCommandMask;

        /// <summary>
        /// Starts at 1.
        /// </summary>
        public uint ExpectedSequence = 1u;
        public uint PendingPongSequence;
        /// <summary>
        /// Negative infinity stands for "never served": the current time minus it is positive
        /// infinity, which is larger than any finite interval. The other LastAttempt and LastServed
        /// fields use the same start value.
        /// </summary>
        public double HeartbeatLastServedSeconds = double.NegativeInfinity;
        public int HeartbeatsIgnored;
        public bool HeartbeatThrottleLogged;
        public int HelloReplaysServed;
        public int HelloReplaysIgnored;
        public double HelloReplayLastServedSeconds = double.NegativeInfinity;
        public bool HelloReplayThrottleLogged;
        public uint GraceHeartbeatLastSequence;
        public double GraceHeartbeatLastReplySeconds = double.NegativeInfinity;
        public bool GraceRuntimeBytesLogged;

        public bool CustomMatchStartAttempted;
        public bool CustomMatchStartDelivered;
        public double CustomMatchStartDeadlineSeconds;
        public double LaunchRetryLastAttemptSeconds = double.NegativeInfinity;
        public int LaunchRetryAttempts;
        public string LaunchRetryLastCause;
        public bool LaunchRetryOpenedLogged;
        public bool MatchTuningDelivered;

        public bool PresentationAcknowledged;
        public double PresentationLastAttemptSeconds = double.NegativeInfinity;
        public int PresentationsSent;
        public byte LoadoutSeatsDelivered;
        public double LoadoutLastAttemptSeconds = double.NegativeInfinity;
        public byte AppearanceSeatsSent;
        public byte RewardsSeatsSent;

        /// <summary>
        /// Six entries each, one per lobby seat, allocated once with the peer and only overwritten
        /// in place, since the fields are readonly.
        /// </summary>
        public readonly string[] NomsLivres = new string[6];
        public readonly string[] ComptesLivres = new string[6];
        public byte NomsOccupationLivree;
        public bool NomsLivresNonVides;
        public double NomsProchaineTentativeSecondes = double.NegativeInfinity;
        public bool NomsContrePressionJournalisee;

        public ServerPeer(NetworkConnection connection)
        {
            Connection = connection;
        }

        /// <summary>Seconds on this peer's own clock, the time base of its reply budgets.</summary>
        public double ProducerNowSeconds
        {
            get { return producerClock.Elapsed.TotalSeconds; }
        }
    }
}
