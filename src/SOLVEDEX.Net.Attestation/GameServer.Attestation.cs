/*
 * Declares the contracts for three server-side delivery channels: match logs, match results and
 * match seat events. Each channel has a transport whose Begin takes an already-encoded UTF-8 body
 * and returns one disposable attempt object, which the caller polls for completion, transport
 * failure and status code. Match results also get a queue contract, IMatchResultDeliveryState,
 * which maps a finished attempt's outcome to a decision and can expire or discard the head item.
 * The enums name the outcomes and reasons that pass between these pieces.
 */
using System;

namespace SOLVEDEX.Net.Attestation
{
    public interface IMatchLogAttemptTransport
    {
        /// <summary>
        /// The returned attempt is IDisposable, so the caller that begins it also owns disposing
        /// it.
        /// </summary>
        IMatchLogTransportAttempt Begin(byte[] bodyUtf8);
    }
    public interface IMatchLogDeliveryClock { double RealtimeSeconds { get; } }

    /// <summary>
    /// The values are explicit, so reordering the members keeps their numeric meaning.
    /// </summary>
    public enum MatchLogCheckpointKind
    {
        Round = 0,
        Result = 1,
        Fatal = 2
    }

    public enum MatchLogDeliveryEventKind
    {
        AttemptStarted = 0,
        Acknowledged,
        Retry,
        Terminal,
        Superseded
    }

    /// <summary>
    /// Server-owned match log HTTP attempt abstraction over exactly one attempt.
    /// </summary>
    public interface IMatchLogTransportAttempt : IDisposable
    {
        /// <summary>
        /// No task or callback is exposed, so a caller finds out about completion by reading
        /// IsCompleted repeatedly.
        /// </summary>
        bool IsCompleted { get; }
        bool TransportFailure { get; }
        long StatusCode { get; }
    }

    /// <summary>
    /// Only None is numbered explicitly, so every later member takes its byte value from
    /// declaration order, and inserting a member shifts all values after it.
    /// </summary>
    public enum JoinAdmissionReason : byte
    {
        None = 0,
        TicketRequired,
        TicketFormatInvalid,
        TicketHeaderInvalid,
        TicketKeyUnknown,
        TicketSignatureInvalid,
        TicketPayloadInvalid,
        TicketMatchMismatch,
        TicketExpired,
        TicketReplay,
        AccountDuplicate,
        ClientPublicKeyInvalid,
        ConfirmationMismatch,
        ProofLengthInvalid,
        ProofInvalid,
        MessageLengthInvalid,
        AdmissionStateInvalid,
        AdmissionInternalFailure,
        TicketUnexpectedForInertServer,
        AdmissionExpired,
        HelloReplayLimitExceeded,
        RejoinMatchOver,
        RejoinNotParticipant,
        RejoinSeatBusy,
        RejoinCapacity,
        RejoinSeatLeft
    }

    public enum HostedAttestationArmamentState
    {
        Inert = 0,
        Armed,
        Invalid
    }

    public enum AttestedMatchMode
    {
        Party = 0,
        PartyNoHuman
    }

    public enum AttestedParticipantType
    {
        Account = 0,
        Bot
    }

    public enum MatchResultAttemptDecision
    {
        Acknowledged = 0,
        Retry,
        Terminal
    }

    public enum MatchResultExpirationReason
    {
        None = 0,
        ItemLifetime,
        FreshnessWindow
    }

    public enum MatchResultDeliveryEventKind
    {
        AttemptStarted = 0,
        Acknowledged,
        Retry,
        Terminal,
        Expired,
        DeliveryStateFailure
    }

    /// <summary>
    /// Time comes as elapsed seconds and as a wall-clock instant, and ExpireHead takes both
    /// readings.
    /// </summary>
    public interface IMatchResultDeliveryClock
    {
        double RealtimeSeconds { get; }
        DateTimeOffset UtcNow { get; }
    }

    /// <summary>
    /// The match result delivery queue handoff.
    /// </summary>
    public interface IMatchResultDeliveryState
    {
        int Count { get; }
        bool TryEnqueue(MatchResultDeliveryItem item);
        MatchResultDeliveryItem Peek();
        /// <summary>
        /// Takes the failure flag and status code read from a finished attempt, plus the current
        /// seconds, and turns them into Acknowledged, Retry or Terminal.
        /// </summary>
        MatchResultAttemptDecision CompleteAttempt(MatchResultDeliveryItem item, bool transportFailure, long statusCode, double nowSeconds);
        /// <summary>
        /// Returns an item and reports why it expired through the out parameter, with None
        /// available for the no-expiry case.
        /// </summary>
        MatchResultDeliveryItem ExpireHead(double nowSeconds, DateTimeOffset utcNow, out MatchResultExpirationReason reason);
        /// <summary>
        /// Takes the specific item, so the caller names which head it means, and reports the result
        /// as a bool rather than by throwing.
        /// </summary>
        bool TryDiscardHead(MatchResultDeliveryItem item);
    }

    /// <summary>
    /// Server-owned match result HTTP attempt abstraction over exactly one attempt.
    /// </summary>
    public interface IMatchResultTransportAttempt : IDisposable
    {
        bool IsCompleted { get; }
        bool TransportFailure { get; }
        long StatusCode { get; }
    }

    /// <summary>
    /// Server-owned transport abstraction that starts match result HTTP attempts.
    /// </summary>
    public interface IMatchResultAttemptTransport
    {
        IMatchResultTransportAttempt Begin(byte[] bodyUtf8);
    }
    public enum MatchSeatEventAttemptDecision
    {
        Acknowledged = 0,
        Retry,
        Terminal
    }

    public enum MatchSeatEventDeliveryEventKind
    {
        AttemptStarted = 0,
        Acknowledged,
        Retry,
        Terminal,
        BodyRefused
    }

    /// <summary>
    /// Server-owned match seat event HTTP attempt abstraction over exactly one attempt.
    /// </summary>
    public interface IMatchSeatEventAttempt : IDisposable
    {
        bool IsCompleted { get; }
        bool TransportFailure { get; }
        long StatusCode { get; }
        /// <summary>
        /// Unlike the log and result attempts, this attempt also exposes the response text.
        /// </summary>
        string ResponseBody { get; }
    }
    public interface IMatchSeatEventTransport
    {
        IMatchSeatEventAttempt Begin(byte[] bodyUtf8);
    }

    /// <summary>
    /// Numbering starts at 1, so a default value of 0 is not a defined kind.
    /// </summary>
    public enum MatchSeatEventKind : byte
    {
        RosterFrozen = 1,
        SeatLeft = 2
    }
}
