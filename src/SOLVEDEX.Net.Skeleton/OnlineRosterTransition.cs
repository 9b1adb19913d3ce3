/*
 * Declares five seat-presence states and OnlinePromotionFacts, a record of thirteen boolean
 * fields.
 */
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineSeatPresence : byte
    {
        Present = 0,
        Paused  = 1,
        Absent  = 2,
        Left    = 3,
        Ai      = 4
    }

    /// <summary>
    /// Every field defaults to false, and for NoFailClosePending and NoHandbackPending that default
    /// reads as something still pending.
    /// </summary>
    public struct OnlinePromotionFacts
    {
        public bool RejoinPossible;
        public bool ConnectionReady;
        public bool LoadedThisEpoch;
        public bool HeardWithinLiveness;
        public bool SeatAbsent;
        public bool SeatBotControlled;
        public bool SeatBotAnnounced;
        public bool SeatTakeoverSettled;
        public bool NoFailClosePending;
        public bool AckPublished;
        public bool WorldReady;
        public bool SeatRestoredValid;
        public bool NoHandbackPending;
    }
}
