/*
 * Declares the disc-page assembly and publication enums, message-id and rejoin-reason constants,
 * client intent and server notice codes, and records for rejoin acceptance, rejoin invitation and
 * seat handback. The eight message ids in OnlineProtocolV28 are all different, and none of them
 * equals the liveness ids 92 and 93.
 */
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineDiscPageAssemblyDisposition : byte
    {
        Discarded  = 0,
        Incomplete = 1,
        Complete   = 2
    }

    public enum OnlineDiscPagePublication : byte
    {
        WaitForMorePages = 0,
        PublishAssembled = 1,
        CarryOverLastComplete = 2,
        DropTick = 3
    }

    public static class OnlineProtocolV28
    {
        public const byte MatchTuningMessage = 25;
        public const byte RejoinAcceptedMessage = 26;
        public const byte SeatHandbackMessage = 94;
        public const byte ClientCapabilitiesMessage = 96;
        public const byte ClientIntentMessage = 97;
        public const byte ServerNoticeMessage = 98;
        public const byte RejoinInviteMessage = 99;
        public const byte SnapshotMessage = 95;

        /// <summary>
        /// The two constants span reason values 21 to 25, five values in all.
        /// </summary>
        public const byte FirstRejoinReason = 21;
        public const byte LastRejoinReason = 25;
    }

    public enum ClientIntentCode : byte
    {
        None = 0,
        Background = 1,
        Foreground = 2,
        Quit = 3,
        ClaimVictory = 4
    }

    /// <summary>
    /// Starts at 1, so zero is not a named notice.
    /// </summary>
    public enum ServerNoticeCode : byte
    {
        VictoryOffered = 1,
        VictoryOfferWithdrawn = 2,
        ReturnDeferred = 3,
        WaitingClosed = 4,
        AbsencePronounced = 5
    }

    public struct RejoinAcceptedV28
    {
        public int Seat;
        public int ActorCount;
        public bool Matchmade;
    }

    /// <summary>
    /// WinnerSlot and PackedScores match the fields of the same names on the V28 snapshot frame.
    /// </summary>
    public struct RejoinInviteV28
    {
        public int RoundNumber;
        public uint Epoch;
        public uint RematchEpoch;
        public byte BotMask;
        public int WinnerSlot;
        public int[] PackedScores;
    }

    public struct SeatHandbackV28
    {
        public int Seat;
        public uint AckTick;
        public uint Anchor;
        public byte BotMask;
    }
}
