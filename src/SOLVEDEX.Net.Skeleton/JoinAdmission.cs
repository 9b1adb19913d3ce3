/*
 * Declares the boundary between join-admission logic and a connection: an interface of send,
 * flush, linger, release and admit operations, a parsed hello record with its verdict, and the
 * send result codes. Each Send method returns a JoinAdmissionSendResult, so a caller can tell
 * success from backpressure, an unreachable peer or a transport fault.
 */
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    public interface IJoinAdmissionConnection
    {
        string LogTag { get; }
        JoinAdmissionAttempt Attempt { get; set; }
        JoinAdmissionSendResult SendVersionRejected(byte expectedVersion, byte receivedVersion);
        JoinAdmissionSendResult SendCatalogRejected();
        JoinAdmissionSendResult SendServerChallenge(byte[] nonce);
        JoinAdmissionSendResult SendAdmissionRejected(JoinAdmissionReason reason);
        void FlushSend();
        void BeginRejectionLinger();
        void ReleaseUnreachable(byte message);
        void RequestRelease(string reason);
        void Admit();
    }

    public struct JoinAdmissionHello
    {
        public JoinAdmissionHelloVerdict Verdict;
        public JoinAdmissionReason Refusal;
        public byte ReceivedVersion;
        public string Ticket;
        public byte[] ClientSpki;
    }

    /// <summary>
    /// Values start at 1, leaving zero unnamed.
    /// </summary>
    public enum JoinAdmissionHelloVerdict : byte
    {
        VersionRejected = 1,
        CatalogRejected = 2,
        Refused = 3,
        AdmitWithoutTicket = 4,
        TicketPresented = 5
    }

    public enum JoinAdmissionSendResult : byte
    {
        Sent = 0,
        Backpressure = 1,
        PeerUnreachable = 2,
        TransportFault = 3
    }
}
