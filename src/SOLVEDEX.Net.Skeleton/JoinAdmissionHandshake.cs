/*
 * Runs the server side of join admission for one connection. Process routes a proof to
 * CompleteProof, or parses a hello through ReadHello into a verdict. The verdict leads to a
 * version or catalog rejection, an admission without a ticket when no registry is given, or
 * BeginOrReplay. BeginOrReplay reserves an attempt in the registry, stores it on the connection
 * and sends its nonce as a challenge. That stored attempt is the shared state that CompleteProof
 * later checks a signature against and that ExpireIfNeeded can time out. Every refusal sends a
 * one-message reply and then lingers, or releases the connection at once when the peer is
 * unreachable. The Write methods produce those replies on the wire.
 */
using System;
using System.Text;
using SOLVEDEX.Net.Attestation;
using Unity.Collections;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Deterministic state machine for the join-admission handshake.
    /// </summary>
    public static partial class JoinAdmissionHandshake
    {
        /// <summary>
        /// Type bytes that open each admission message. Process accepts only ClientHello and
        /// ClientProof as input, and the Write methods emit the other four as their first byte.
        /// </summary>
        public const byte ClientHelloMessage = 1;
        public const byte VersionRejectedMessage = 3;
        public const byte ServerChallengeMessage = 16;
        public const byte ClientProofMessage = 17;
        public const byte AdmissionRejectedMessage = 18;
        public const byte CatalogRejectedMessage = 19;

        /// <summary>
        /// Total sizes of the outgoing replies, type byte included. They match what the Write
        /// methods emit. The 33 counts a type byte plus a 32-byte nonce, so it only holds while
        /// JoinAdmissionRegistry.NonceLength is 32.
        /// </summary>
        public const int VersionRejectedBytes = 3;        // type, expected, received
        public const int CatalogRejectedBytes = 1;        // type
        public const int ServerChallengeBytes = 33;       // type + 32-byte nonce
        public const int AdmissionRejectedBytes = 2;      // type + reason

        /// <summary>
        /// One client hello arrived on <paramref name="connection"/>. Grants the
        /// admission gate, replays a cached verdict, issues a challenge, or
        /// refuses. All failures are total.
        /// </summary>
        public static void Process<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            byte protocolVersion,
            byte[] catalogFingerprint,
            byte message,
            ref DataStreamReader reader)
            where TConnection : IJoinAdmissionConnection
        {
            // Any exception from parsing, the registry or a send becomes an
            // AdmissionInternalFailure rejection, so a hello never escapes to the caller as an
            // exception.
            try
            {
                // A proof comes in through this same entry point and is routed before the hello
                // checks, because its body has a different layout.
                if (message == JoinAdmissionHandshake.ClientProofMessage)
                {
                    CompleteProof(ref connection, registry, ref reader);
                    return;
                }
                // Any other type byte at this point is refused as AdmissionStateInvalid.
                if (message != JoinAdmissionHandshake.ClientHelloMessage)
                {
                    Reject(ref connection, JoinAdmissionReason.AdmissionStateInvalid);
                    return;
                }

                // registry != null selects the mode. Without a registry, only hellos with an empty
                // ticket and an empty key are admitted. With a registry, every hello must carry a
                // ticket.
                JoinAdmissionHello hello = ReadHello(
                    ref reader, protocolVersion, catalogFingerprint, registry != null);
                if (hello.Verdict == JoinAdmissionHelloVerdict.VersionRejected)
                {
                    RejectVersion(ref connection, protocolVersion, hello.ReceivedVersion);
                    return;
                }
                if (hello.Verdict == JoinAdmissionHelloVerdict.CatalogRejected)
                {
                    RejectCatalog(ref connection);
                    return;
                }
                // ReadHello returns this verdict only when the registry is null, so the gate opens
                // with no challenge.
                if (hello.Verdict == JoinAdmissionHelloVerdict.AdmitWithoutTicket)
                {
                    connection.Admit();
                    return;
                }
                if (hello.Verdict == JoinAdmissionHelloVerdict.TicketPresented)
                {
                    BeginOrReplay(ref connection, registry, hello.Ticket, hello.ClientSpki);
                    return;
                }
                // The only verdict left is Refused, and ReadHello has already filled in its
                // reason.
                Reject(ref connection, hello.Refusal);
            }
            catch (Exception)
            {
                // Reject catches its own send exceptions and falls back to RequestRelease, so this
                // handler does not go through the same send failure twice.
                Reject(ref connection, JoinAdmissionReason.AdmissionInternalFailure);
            }
        }

        /// <summary>
        /// Codec only: validates the hello fields. An unknown protocol version
        /// is rejected before the catalog belt is parsed.
        /// </summary>
        public static JoinAdmissionHello ReadHello(
            ref DataStreamReader reader,
            byte protocolVersion,
            byte[] catalogFingerprint,
            bool registryArmed)
        {
            // Starts from default, so on every refusal Ticket and ClientSpki stay unset. Only
            // ReceivedVersion may already be filled.
            JoinAdmissionHello hello = default;
            // An empty body is refused as a length error before ReadByte runs past the end.
            if (reader.Length - reader.GetBytesRead() < 1)
            {
                return Refusal(hello, JoinAdmissionReason.MessageLengthInvalid);
            }
            byte received = reader.ReadByte();
            hello.ReceivedVersion = received;
            // The version must pass both the general compatibility check and equal this server's
            // exact version. The method returns before anything else is read, so the reply can
            // echo the received byte.
            if (!NetProtocolVersion.IsCompatible(received) ||
                received != protocolVersion)
            {
                hello.Verdict = JoinAdmissionHelloVerdict.VersionRejected;
                return hello;
            }
            // catalog-belt(8) + ticket-length(2) + spki-length(2):
            // catalog compatibility is proven before any attacker-sized field
            // is allocated or retained.
            if (reader.Length - reader.GetBytesRead() < 12)
            {
                return Refusal(hello, JoinAdmissionReason.MessageLengthInvalid);
            }
            byte[] belt = new byte[OnlineCastCatalogFingerprint.Length];
            for (int i = 0; i < belt.Length; i++) { belt[i] = reader.ReadByte(); }
            // A mismatch gets its own CatalogRejected verdict, separate from a length refusal.
            if (!OnlineCastCatalogFingerprint.Matches(belt, catalogFingerprint))
            {
                hello.Verdict = JoinAdmissionHelloVerdict.CatalogRejected;
                return hello;
            }
            int ticketLength = reader.ReadUShort();
            int remaining = reader.Length - reader.GetBytesRead();
            // After the ticket, the two-byte key length must still fit. For example, ticketLength
            // 40 with 41 bytes left fails because 41 < 42.
            if (ticketLength > JoinTicketValidator.MaximumTicketAsciiLength ||
                remaining < ticketLength + 2)
            {
                return Refusal(hello, JoinAdmissionReason.MessageLengthInvalid);
            }
            byte[] ticketBytes = new byte[ticketLength];
            for (int i = 0; i < ticketBytes.Length; i++) { ticketBytes[i] = reader.ReadByte(); }
            int spkiRemaining = reader.ReadUShort();
            // The test is equality, not >=, so the key must end the message exactly. One trailing
            // byte is refused as MessageLengthInvalid.
            if (spkiRemaining > JoinTicketValidator.MaximumClientSpkiLength ||
                reader.Length - reader.GetBytesRead() != spkiRemaining)
            {
                return Refusal(hello, JoinAdmissionReason.MessageLengthInvalid);
            }
            byte[] spki = new byte[spkiRemaining];
            for (int i = 0; i < spki.Length; i++) { spki[i] = reader.ReadByte(); }

            // With no registry, a ticket or key that is present is refused, not ignored.
            if (!registryArmed)
            {
                if (ticketLength != 0 || spkiRemaining != 0)
                {
                    return Refusal(hello, JoinAdmissionReason.TicketUnexpectedForInertServer);
                }
                hello.Verdict = JoinAdmissionHelloVerdict.AdmitWithoutTicket;
                return hello;
            }
            // With a registry, an empty ticket is refused even when a key is present.
            if (ticketLength == 0)
            {
                return Refusal(hello, JoinAdmissionReason.TicketRequired);
            }
            string ticket;
            // A decoding exception maps to TicketFormatInvalid instead of surfacing as an internal
            // failure in Process.
            try
            {
                ticket = Encoding.ASCII.GetString(ticketBytes);
            }
            catch (Exception)
            {
                return Refusal(hello, JoinAdmissionReason.TicketFormatInvalid);
            }
            hello.Verdict = JoinAdmissionHelloVerdict.TicketPresented;
            hello.Ticket = ticket;
            hello.ClientSpki = spki;
            return hello;
        }

        /// <summary>
        /// A ticket hello: a connection that already holds an attempt replays
        /// its challenge (within the registry's replay budget); otherwise the
        /// ticket is validated and reserved and a fresh challenge goes out.
        /// Any refusal rejects the connection.
        /// </summary>
        public static void BeginOrReplay<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            string ticket,
            byte[] clientSpki)
            where TConnection : IJoinAdmissionConnection
        {
            JoinAdmissionReason refusal;
            // A non-null Attempt means an earlier hello already began an attempt. A repeated hello
            // then goes through the registry's replay check and resends the stored nonce, instead
            // of reserving the ticket a second time.
            JoinAdmissionAttempt attempt = connection.Attempt;
            if (attempt != null
                ? !registry.TryAcceptHelloReplay(attempt, out refusal)
                : !registry.TryBegin(ticket, clientSpki,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out attempt, out refusal))
            {
                Reject(ref connection, refusal);
                return;
            }
            // The attempt is stored before the send, so a later proof or a watchdog expiry finds
            // it on the connection.
            connection.Attempt = attempt;
            if (connection.SendServerChallenge(attempt.Nonce)
                == JoinAdmissionSendResult.PeerUnreachable)
            {
                // When the challenge cannot be routed, the attempt goes back to the registry and
                // the connection is released without sending any rejection.
                registry.Release(attempt);
                connection.ReleaseUnreachable(ServerChallengeMessage);
                return;
            }
            // The send is flushed only when the peer was reachable, and the log reports how many
            // replays this attempt has used.
            connection.FlushSend();
            Debug.Log("[SOLVEDEXNet] " + connection.LogTag + "_ADMISSION_CHALLENGE_SENT replay="
                + attempt.HelloReplayCount);
        }

        /// <summary>
        /// The client answered the challenge: validate the proof and grant or
        /// refuse the gate. Total.
        /// </summary>
        public static void CompleteProof<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            ref DataStreamReader reader)
            where TConnection : IJoinAdmissionConnection
        {
            // A proof is accepted only after BeginOrReplay stored an attempt, and the message must
            // hold at least its two-byte length prefix.
            if (registry == null || connection.Attempt == null ||
                reader.Length - reader.GetBytesRead() < 2)
            {
                Reject(ref connection, JoinAdmissionReason.AdmissionStateInvalid);
                return;
            }
            int length = reader.ReadUShort();
            // The declared length must equal the fixed signature length and fill the rest of the
            // message exactly. On a mismatch the attempt is released before the rejection is sent.
            if (length != JoinTicketValidator.ProofSignatureLength ||
                reader.Length - reader.GetBytesRead() != length)
            {
                registry.Release(connection.Attempt);
                Reject(ref connection, JoinAdmissionReason.ProofLengthInvalid);
                return;
            }
            byte[] signature = new byte[length];
            for (int i = 0; i < signature.Length; i++) { signature[i] = reader.ReadByte(); }
            JoinAdmissionReason refusal = default(JoinAdmissionReason);
            // The registry decides whether the signature completes the attempt and supplies the
            // refusal reason when it does not.
            if (!registry.TryComplete(connection.Attempt, signature, out refusal))
            {
                Reject(ref connection, refusal);
                return;
            }
            connection.Admit();
            Debug.Log("[SOLVEDEXNet] " + connection.LogTag + "_ADMISSION_PROOF_OK");
        }

        /// <summary>
        /// Watchdog hook: expire an unfinished attempt and refuse the
        /// connection exactly once. Returns true when this call did the
        /// refusal (the caller may then stop watching this connection).
        /// Connections already granted by an earlier call answer false.
        /// </summary>
        public static bool ExpireIfNeeded<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry)
            where TConnection : IJoinAdmissionConnection
        {
            // The watchdog never sees an exception. An internal failure still counts as a refusal
            // done by this call, so the method returns true.
            try
            {
                // The method returns false without touching the connection when there is no
                // registry, no attempt, or TryExpire declines to expire this attempt.
                if (registry == null || connection.Attempt == null ||
                    !registry.TryExpire(connection.Attempt))
                {
                    return false;
                }
                Reject(ref connection, JoinAdmissionReason.AdmissionExpired);
                return true;
            }
            catch (Exception)
            {
                Reject(ref connection, JoinAdmissionReason.AdmissionInternalFailure);
                return true;
            }
        }

        /// <summary>
        /// Sends the reason, flushes it, then starts a linger so the reply can still go out before
        /// teardown. If the peer is unreachable, the connection is released at once and no warning
        /// is logged. If the send throws, a release is requested instead and the warning is still
        /// logged.
        /// </summary>
        public static void Reject<TConnection>(
            ref TConnection connection,
            JoinAdmissionReason reason)
            where TConnection : IJoinAdmissionConnection
        {
            try
            {
                JoinAdmissionSendResult sendResult =
                    connection.SendAdmissionRejected(reason);
                if (sendResult == JoinAdmissionSendResult.PeerUnreachable)
                {
                    // No routable path: release at once.
                    connection.ReleaseUnreachable(AdmissionRejectedMessage);
                    return;
                }
                connection.FlushSend();
                connection.BeginRejectionLinger();
            }
            catch (Exception)
            {
                connection.RequestRelease("admission-rejection-send-failed");
            }
            Debug.LogWarning(
                "[SOLVEDEXNet] " + connection.LogTag + "_ADMISSION_REJECTED reason=" +
                JoinAdmissionReasonCode.Describe(reason));
        }

        /// <summary>
        /// Logs before sending. Unlike Reject it catches nothing, so a send exception goes up to
        /// the caller, and Process turns it into an internal-failure rejection.
        /// </summary>
        public static void RejectVersion<TConnection>(
            ref TConnection connection,
            byte expectedVersion,
            byte receivedVersion)
            where TConnection : IJoinAdmissionConnection
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] " + connection.LogTag + "_VERSION_REJECTED side=server expected=" +
                expectedVersion + " received=" + receivedVersion + " action=reject");
            JoinAdmissionSendResult sendResult =
                connection.SendVersionRejected(expectedVersion, receivedVersion);
            if (sendResult == JoinAdmissionSendResult.PeerUnreachable)
            {
                connection.ReleaseUnreachable(VersionRejectedMessage);
                return;
            }
            connection.FlushSend();
            connection.BeginRejectionLinger();
        }

        /// <summary>
        /// The peer's catalog belt differs from the server build: refuse the
        /// connection.
        /// </summary>
        public static void RejectCatalog<TConnection>(ref TConnection connection)
            where TConnection : IJoinAdmissionConnection
        {
            // Follows the same reply pattern as RejectVersion: log, send, then either an immediate
            // release on an unreachable peer or a flush followed by a linger.
            Debug.LogWarning(
                "[SOLVEDEXNet] " + connection.LogTag + "_CATALOG_REJECTED side=server action=reject");
            JoinAdmissionSendResult sendResult = connection.SendCatalogRejected();
            if (sendResult == JoinAdmissionSendResult.PeerUnreachable)
            {
                connection.ReleaseUnreachable(CatalogRejectedMessage);
                return;
            }
            connection.FlushSend();
            connection.BeginRejectionLinger();
        }

        /// <summary>
        /// Three bytes: type, this server's version, then the client's version. This matches
        /// VersionRejectedBytes.
        /// </summary>
        public static void WriteVersionRejected(
            ref DataStreamWriter writer,
            byte expectedVersion,
            byte receivedVersion)
        {
            writer.WriteByte(VersionRejectedMessage);
            writer.WriteByte(expectedVersion);
            writer.WriteByte(receivedVersion);
        }

        public static void WriteCatalogRejected(ref DataStreamWriter writer)
        {
            writer.WriteByte(CatalogRejectedMessage);
        }

        /// <summary>
        /// A null nonce or one of the wrong length returns false before any byte is written, so the
        /// writer is unchanged on failure.
        /// </summary>
        public static bool TryWriteServerChallenge(
            ref DataStreamWriter writer,
            byte[] nonce)
        {
            if (nonce == null || nonce.Length != JoinAdmissionRegistry.NonceLength)
            {
                return false;
            }
            writer.WriteByte(ServerChallengeMessage);
            for (int i = 0; i < nonce.Length; i++) { writer.WriteByte(nonce[i]); }
            return true;
        }

        /// <summary>
        /// The reason is cast to one byte, which gives the two-byte form counted by
        /// AdmissionRejectedBytes.
        /// </summary>
        public static void WriteAdmissionRejected(
            ref DataStreamWriter writer,
            JoinAdmissionReason reason)
        {
            writer.WriteByte(AdmissionRejectedMessage);
            writer.WriteByte((byte)reason);
        }

        /// <summary>
        /// The hello is a value passed by copy, so this returns a changed copy. Fields already set
        /// on it, such as ReceivedVersion, are kept.
        /// </summary>
        private static JoinAdmissionHello Refusal(
            JoinAdmissionHello hello,
            JoinAdmissionReason reason)
        {
            hello.Verdict = JoinAdmissionHelloVerdict.Refused;
            hello.Refusal = reason;
            return hello;
        }
    }
}
