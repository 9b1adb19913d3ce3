/*
 * Declares the rejoin contract. An effects interface lets rejoin logic read the clock, create join
 * keys, request tickets, resolve endpoints, begin or cancel attempts and end sessions. Alongside
 * it are an attempt record and enums for client phase, loss verdict, outcome, stage and retry
 * verdict. Ticket and endpoint requests take completion callbacks and return nothing, so their
 * results arrive later through Action delegates.
 */
using System;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    public interface IOnlineRejoinEffects
    {
        double NowSeconds { get; }
        JoinEphemeralKey CreateJoinKey();
        /// <summary>
        /// backgroundRequested is passed by ref, so the call can return a bool and also update the
        /// caller's flag.
        /// </summary>
        bool JoinKeyPending(ref bool backgroundRequested);
        void RequestTicket(string matchId, string joinPublicKey, Action<OnlineRejoinTicketReply> completed);
        void ResolveEndpoint(string host, Action<string> completed);
        bool BeginAttempt(OnlineRejoinAttempt attempt);
        void CancelAttempt();
        void TearDownLostSession(string reason);
        void EndSession(OnlineRejoinOutcome outcome, OnlineRejoinDecision decision);
    }

    public struct OnlineRejoinAttempt
    {
        public string Address;
        public ushort Port;
        public string Ticket;
        public JoinEphemeralKey KeyLease;
        public int ExpectedSlot;
        public int ExpectedActorCount;
    }

    public enum OnlineRejoinClientPhase : byte
    {
        None = 0,
        Waiting = 1,
        Invited = 2,
        Loading = 3,
        Loaded = 4,
        Seated = 5
    }

    public struct OnlineRejoinHandshakeView
    {
        public OnlineRejoinAddressKey Key;
        public bool Engaged;
        public double AcceptedAtSeconds;
    }

    public enum OnlineRejoinLossVerdict : byte
    {
        NotHandled = 0,
        Reconnect = 1,
        Ended = 2
    }

    public enum OnlineRejoinOutcome : byte
    {
        None = 0,
        Resumed = 1,
        Terminal = 2,
        TerminalUpdate = 3,
        Abandoned = 4,
        Departed = 5
    }

    /// <summary>
    /// Idle is zero, so a defaulted stage is Idle.
    /// </summary>
    public enum OnlineRejoinStage : byte
    {
        Idle = 0,
        Scheduled = 1,
        RequestingTicket = 2,
        ResolvingEndpoint = 3,
        Connecting = 4,
        Waiting = 5
    }

    public enum OnlineRejoinVerdict : byte
    {
        Retry = 0,
        RetryWithNewTicket = 1,
        Terminal = 2,
        TerminalUpdate = 3
    }
}
