/*
 * Handles the server side of lobby peers. During the grace period it drains each served peer's
 * transport events, answers pings and heartbeats under a budget, and turns a close, a disconnect
 * or an unreachable send into a release request. Leaving happens in three calls in this order:
 * RequestRelease only sets flags on the peer, ScheduleRequestedDisconnects asks the driver to
 * disconnect, and FinalizeScheduledDisconnects drains the connection and frees the slot, the
 * admission and the counters. Capacity rejections use a fixed array as a pending queue. The
 * custom-game roster snapshot is written to and read from the wire here, send failures are mapped
 * into LobbySendResult categories, and the small selection and ready messages are sent from here
 * too.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Pops every pending event for this one served peer's connection until the queue reports
        /// Empty. Only a few control-reliable messages are honoured: a sequenced Ping, a bare
        /// Close, and a sequenced Heartbeat, which is accepted only for a matchmade lobby or after
        /// a custom match start. A disconnect or an unreachable reply frees the seat and requests a
        /// release, then returns at once, which also skips the trailing pong retry and the log.
        /// Every other data message is counted and dropped.
        /// </summary>
        private static void TraiterLesEvenementsDUnPairServi(UtpDriverOwner owner, ServerPeer peer, MatchmadeLobbyState matchmadeLobby)
        {
            DataStreamReader reader;
            NetworkPipeline pipeline;
            NetworkEvent.Type value;
            // Counts data messages that matched none of the grace-period checks below; it is
            // reported at most once per peer at the end.
            int graceMessagesIgnored = 0;
            while ((value = owner.PopEventForConnection(peer.Connection, out reader, out pipeline)) !=
                NetworkEvent.Type.Empty)
            {
                switch (value)
                {
                    case NetworkEvent.Type.Data:
                        // Anything on another pipeline, or with an empty payload, falls through to
                        // the ignored counter.
                        if (pipeline == owner.ControlReliable && reader.Length >= 1)
                        {
                            byte qualifiedCode = reader.ReadByte();
                            // reader.Length is the whole payload, so 5 means the code byte plus a
                            // 4-byte uint sequence; the code byte has already been consumed by
                            // ReadByte.
                            if (qualifiedCode == (byte)LobbyMessage.Ping && reader.Length == 5)
                            {
                                uint pingSequence = reader.ReadUInt();
                                // Pings must arrive in exact order: a repeated, skipped or stale
                                // sequence is dropped without advancing ExpectedSequence and
                                // without counting as ignored.
                                if (pingSequence != peer.ExpectedSequence)
                                {
                                    continue;
                                }
                                // The expected sequence advances even when the budget below
                                // refuses to serve, so a throttled ping is consumed and never
                                // replayed. Example: ExpectedSequence 7, ping 7 arrives, it
                                // becomes 8 and only a ping of 8 is accepted next.
                                peer.ExpectedSequence += 1U;
                                // When the heartbeat budget allows a reply, the newest accepted
                                // sequence replaces any older pending one; otherwise the previous
                                // pending pong, if any, is kept for a later retry.
                                if (OnlineLobbyProducerBudget.ClassifyHeartbeat(peer.ProducerNowSeconds,
                                        peer.HeartbeatLastServedSeconds) ==
                                    LobbyProducerDisposition.Serve)
                                {
                                    peer.PendingPongSequence = pingSequence;
                                }
                                // The send itself goes through RetenterLePong, which re-checks the
                                // budget and the release flags before putting anything on the
                                // wire.
                                RetenterLePong(owner, peer);
                                continue;
                            }
                            // Close is a single code byte with no payload, and it is the only path
                            // here that requests a clean release (clean = true).
                            if (qualifiedCode == (byte)LobbyMessage.Close && reader.Length == 1)
                            {
                                if (matchmadeLobby != null)
                                {
                                    matchmadeLobby.OublierSiegeServi(peer.Slot);
                                }
                                // Clearing this flag stops later heartbeats from this peer being
                                // accepted when no matchmade lobby is present.
                                peer.CustomMatchStartDelivered = false;
                                RequestRelease(peer, "close-pendant-la-grace", true);
                                return;
                            }
                            if (qualifiedCode == (byte)LobbyMessage.Heartbeat && reader.Length == 5 &&
                                (matchmadeLobby != null || peer.CustomMatchStartDelivered))
                            {
                                uint heartbeatSequence = reader.ReadUInt();
                                // Heartbeat sequences must strictly increase, so replays and older
                                // ones are dropped. The budget check uses its own timestamp,
                                // GraceHeartbeatLastReplySeconds, separate from the one used for
                                // pongs.
                                if (heartbeatSequence <= peer.GraceHeartbeatLastSequence ||
                                    OnlineLobbyProducerBudget.ClassifyHeartbeat(peer.ProducerNowSeconds,
                                        peer.GraceHeartbeatLastReplySeconds) !=
                                    LobbyProducerDisposition.Serve)
                                {
                                    continue;
                                }
                                // Sequence and timestamp are recorded before sending, so a send
                                // that fails with backpressure is not retried for this sequence.
                                peer.GraceHeartbeatLastSequence = heartbeatSequence;
                                peer.GraceHeartbeatLastReplySeconds = peer.ProducerNowSeconds;
                                LobbySendResult ackResult = AcquitterLeHeartbeatPendantLaGrace(
                                    owner,
                                    peer,
                                    heartbeatSequence);
                                // Only a successful send is flushed; PayloadRefused, Backpressure
                                // and TransportFault leave the peer in place.
                                if (ackResult == LobbySendResult.Sent)
                                {
                                    owner.FlushSend();
                                }
                                // An unreachable peer loses its seat and gets an unclean release,
                                // and no further events are read for it in this call.
                                if (ackResult == LobbySendResult.PeerUnreachable)
                                {
                                    if (matchmadeLobby != null)
                                    {
                                        matchmadeLobby.OublierSiegeServi(peer.Slot);
                                    }
                                    peer.CustomMatchStartDelivered = false;
                                    RequestRelease(peer, "heartbeat-grace-injoignable", false);
                                    return;
                                }
                                continue;
                            }
                        }
                        // Reached by wrong pipeline, empty payload, unknown code, wrong length, or
                        // a heartbeat that arrives without a matchmade lobby and before a custom
                        // match start.
                        graceMessagesIgnored++;
                        continue;
                    // A transport disconnect frees the seat and requests an unclean release; the
                    // warning reports how many seats the lobby has already served, or 0 without a
                    // lobby.
                    case NetworkEvent.Type.Disconnect:
                        if (matchmadeLobby != null)
                        {
                            matchmadeLobby.OublierSiegeServi(peer.Slot);
                        }
                        peer.CustomMatchStartDelivered = false;
                        LogDisconnect("server", peer.Slot, "servi-deconnecte-pendant-la-grace");
                        RequestRelease(peer, "servi-deconnecte-pendant-la-grace", false);
                        Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_SERVED_PEER_LOST slot=" +
                            peer.Slot + " servis=" +
                            (matchmadeLobby != null ? matchmadeLobby.SiegesDejaServis : 0) +
                            " action=siege-rendu-a-l-ia");
                        return;
                }
            }
            // Retries a pong left pending by an earlier call, which was throttled or hit
            // backpressure, once the queue is empty.
            RetenterLePong(owner, peer);
            // RetenterLePong can itself request a release through ReleaseUnreachablePeer, so the
            // seat is forgotten here as well.
            if (peer.ReleaseRequested)
            {
                if (matchmadeLobby != null)
                {
                    matchmadeLobby.OublierSiegeServi(peer.Slot);
                }
                peer.CustomMatchStartDelivered = false;
            }
            // GraceRuntimeBytesLogged limits this diagnostic to one log line per peer.
            if (graceMessagesIgnored > 0 && !peer.GraceRuntimeBytesLogged)
            {
                peer.GraceRuntimeBytesLogged = true;
                Debug.Log("[SOLVEDEXNet] MATCHMADE_GRACE_RUNTIME_BYTES_DROPPED slot=" + peer.Slot +
                    " messages=" + graceMessagesIgnored +
                    " cause=message-hors-des-controles-de-grace action=ignore-configuration-gelee");
            }
        }

        /// <summary>
        /// Sends a 5-byte HeartbeatAck (code byte plus the echoed sequence) on the control-reliable
        /// pipeline. Failures to begin or end the send are classified without logging backpressure.
        /// A failed write is aborted and reported as PayloadRefused instead of throwing, unlike the
        /// other senders in this file.
        /// </summary>
        private static LobbySendResult AcquitterLeHeartbeatPendantLaGrace(
            UtpDriverOwner owner,
            ServerPeer peer,
            uint sequence)
        {
            DataStreamWriter heartbeatAck;
            int beginStatus = owner.BeginSendControlReliable(peer.Connection, out heartbeatAck);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.HeartbeatAck, beginStatus, false);
            }
            heartbeatAck.WriteByte((byte)LobbyMessage.HeartbeatAck);
            heartbeatAck.WriteUInt(sequence);
            if (heartbeatAck.HasFailedWrites)
            {
                owner.AbortSend(heartbeatAck);
                return LobbySendResult.PayloadRefused;
            }
            int endStatus = owner.EndSend(heartbeatAck);
            // EndSend returns a non-negative value on success; only negative statuses are
            // classified as failures.
            return endStatus < 0
                ? ObserveLobbySendFailure(LobbyMessage.HeartbeatAck, endStatus, false)
                : LobbySendResult.Sent;
        }

        /// <summary>
        /// Sends the pending pong if one exists and the heartbeat budget allows it. Zero in
        /// PendingPongSequence means nothing is pending. Peers already released or closing are
        /// skipped.
        /// </summary>
        private static void RetenterLePong(UtpDriverOwner owner, ServerPeer peer)
        {
            if (peer.PendingPongSequence == 0U || peer.ReleaseRequested || peer.CloseRequested ||
                OnlineLobbyProducerBudget.ClassifyHeartbeat(peer.ProducerNowSeconds,
                    peer.HeartbeatLastServedSeconds) !=
                LobbyProducerDisposition.Serve)
            {
                return;
            }
            // The budget timestamp moves on every attempt, not just on success, so a failed try
            // still uses the budget. On backpressure PendingPongSequence stays set and a later
            // call retries it.
            peer.HeartbeatLastServedSeconds = peer.ProducerNowSeconds;
            LobbySendResult pongResult = SendMessage(
                owner, peer.Connection, LobbyMessage.Pong, 0, 0, peer.PendingPongSequence);
            if (pongResult == LobbySendResult.Sent)
            {
                // Clearing the pending sequence only after a successful send is what makes retries
                // possible.
                peer.PendingPongSequence = 0U;
                owner.FlushSend();
            }
            else if (pongResult == LobbySendResult.PeerUnreachable)
            {
                ReleaseUnreachablePeer(peer, LobbyMessage.Pong);
            }
        }

        /// <summary>
        /// Only marks the peer; the driver disconnect happens later in
        /// ScheduleRequestedDisconnects. The first reason and clean flag win: later calls, a null
        /// peer, or an already scheduled peer are ignored.
        /// </summary>
        private static void RequestRelease(ServerPeer peer, string reason, bool clean)
        {
            if (peer == null || peer.ReleaseRequested || peer.DisconnectScheduled)
            {
                return;
            }
            peer.ReleaseRequested = true;
            peer.ReleaseReason = reason;
            peer.ReleaseClean = clean;
        }

        /// <summary>
        /// Second step of a release: asks the driver to disconnect each peer that has a release
        /// requested and is not yet scheduled. A nonzero result throws; peers handled before the
        /// throw stay marked as scheduled.
        /// </summary>
        private static void ScheduleRequestedDisconnects(
            UtpDriverOwner owner,
            ServerPeer[] peers)
        {
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                ServerPeer peer = peers[peerIndex];
                if (peer == null || !peer.ReleaseRequested || peer.DisconnectScheduled)
                {
                    continue;
                }
                // The result is kept on the peer so the close log in FinalizeScheduledDisconnects
                // can report it.
                peer.DisconnectResult = owner.Disconnect(peer.Connection);
                if (peer.DisconnectResult != 0)
                {
                    throw new InvalidOperationException("UTP Disconnect failed with result " +
                        peer.DisconnectResult + ".");
                }
                peer.DisconnectScheduled = true;
            }
        }

        /// <summary>
        /// Last step of a release. For each scheduled peer it drains leftover events, returns the
        /// admission to the registry, clears the array entry and tells the empty-shutdown policy.
        /// It returns a bitmask of the seated slots that left. Example: peers in slots 0 and 2
        /// leave, so the mask is 1 | 4 = 5. cleanCloseCount counts clean leaves, and
        /// uncleanLeaveSlot ends up holding the last unclean slot in array order.
        /// </summary>
        private static int FinalizeScheduledDisconnects(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ref int cleanCloseCount,
            ref int uncleanLeaveSlot,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry)
        {
            int removedMask = 0;
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                ServerPeer peer = peers[peerIndex];
                if (peer == null || !peer.DisconnectScheduled)
                {
                    continue;
                }
                DrainConnection(owner, peer.Connection);
                if (admissionRegistry != null)
                {
                    admissionRegistry.Release(peer.Admission);
                }
                // Clearing the entry before calling CountRoster means the logged count already
                // excludes the leaving peer.
                peers[peerIndex] = null;
                if (emptyShutdownPolicy != null)
                {
                    emptyShutdownPolicy.PeerLeft();
                }
                int leftSlot = peer.Slot;
                Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=server slot=" + leftSlot +
                    " result=" + peer.DisconnectResult);
                // A peer with a negative slot is closed and unregistered, but it adds nothing to
                // the mask or the counters.
                if (leftSlot >= 0)
                {
                    removedMask |= 1 << leftSlot;
                    if (peer.ReleaseClean)
                    {
                        cleanCloseCount++;
                    }
                    else
                    {
                        uncleanLeaveSlot = leftSlot;
                    }
                    Debug.Log("[SOLVEDEXNet] SKELETON_ROSTER_LEAVE slot=" + leftSlot +
                        " count=" + CountRoster(peers) + " reason=" + peer.ReleaseReason);
                }
            }
            return removedMask;
        }

        /// <summary>
        /// Disconnects a connection refused for capacity and parks it in the first free entry of
        /// rejectedConnections (a not-created handle marks a free entry), so
        /// FinalizeRejectedConnections can drain it later. A disconnect error here throws. When
        /// every entry is taken, the connection is disconnected and drained on the spot, and the
        /// status is logged and returned without throwing.
        /// </summary>
        private static int ScheduleRejectedConnection(
            UtpDriverOwner owner,
            NetworkConnection[] rejectedConnections,
            NetworkConnection connection)
        {
            for (int rejectionIndex = 0; rejectionIndex < rejectedConnections.Length; rejectionIndex++)
            {
                if (rejectedConnections[rejectionIndex].IsCreated)
                {
                    continue;
                }
                int disconnectStatus = owner.Disconnect(connection);
                if (disconnectStatus != 0)
                {
                    throw new InvalidOperationException("UTP capacity rejection failed with result " +
                        disconnectStatus + ".");
                }
                rejectedConnections[rejectionIndex] = connection;
                return disconnectStatus;
            }
            int overflowStatus = owner.Disconnect(connection);
            DrainConnection(owner, connection);
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_CAPACITY_REJECTION_OVERFLOW side=server cause=file-de-rejets-pleine capacity=" +
                Convert.ToString(RejectedConnectionCapacity, CultureInfo.InvariantCulture) + " action=rejet-en-place result=" +
                Convert.ToString(overflowStatus, CultureInfo.InvariantCulture));
            return overflowStatus;
        }

        /// <summary>
        /// Drains each parked rejected connection and resets its entry to the default handle, which
        /// frees it for ScheduleRejectedConnection. Rejected connections never had a slot, so the
        /// log reports slot -1.
        /// </summary>
        private static void FinalizeRejectedConnections(
            UtpDriverOwner owner,
            NetworkConnection[] rejectedConnections)
        {
            for (int rejectionIndex = 0; rejectionIndex < rejectedConnections.Length; rejectionIndex++)
            {
                NetworkConnection connection = rejectedConnections[rejectionIndex];
                if (!connection.IsCreated)
                {
                    continue;
                }
                DrainConnection(owner, connection);
                rejectedConnections[rejectionIndex] = default(NetworkConnection);
                Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=server slot=-1 result=" +
                    Convert.ToString(0, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// After a handoff, keeps peers that are moving into the match and closes the rest. A peer
        /// counts as transferred when its slot lies in [0, actorCount) and its bit is clear in
        /// aiSeatMask. Example: actorCount 4 and aiSeatMask 0b0100, so slot 1 is kept while slot 2
        /// (taken over by AI) and a peer with slot -1 are released. The schedule and finalize pass
        /// then also closes any peer already waiting on a release, but it runs only when at least
        /// one peer was finalized here.
        /// </summary>
        private static void FinaliserLesConnexionsNonTransferees(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            NetworkConnection[] rejectedConnections,
            int actorCount,
            byte aiSeatMask,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry,
            ref int cleanCloseCount,
            ref int uncleanLeaveSlot,
            string mode)
        {
            int finalizedCount = 0;
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                ServerPeer peer = peers[peerIndex];
                if (peer == null)
                {
                    continue;
                }
                // Peers with a negative slot are still being admitted and are never treated as
                // transferred.
                bool transferred = peer.Slot >= 0 && peer.Slot < actorCount &&
                    (aiSeatMask & (1 << peer.Slot)) == 0;
                if (transferred)
                {
                    continue;
                }
                finalizedCount++;
                Debug.Log("[SOLVEDEXNet] HANDOFF_CONNECTION_FINALIZED side=server slot=" + peer.Slot +
                    " mode=" + mode +
                    " cause=" + (peer.Slot < 0 ? "admission-en-cours" : "siege-repris-en-ia") +
                    " action=disconnect+registre+compteur");
                RequestRelease(peer, "handoff-non-transfere", false);
            }
            if (finalizedCount == 0)
            {
                return;
            }
            ScheduleRequestedDisconnects(owner, peers);
            FinalizeScheduledDisconnects(
                owner,
                peers,
                ref cleanCloseCount,
                ref uncleanLeaveSlot,
                emptyShutdownPolicy,
                admissionRegistry);
            FinalizeRejectedConnections(owner, rejectedConnections);
        }

        /// <summary>
        /// Closes every remaining peer and parked rejection at shutdown. Each connection is drained
        /// first, and peers not yet scheduled get an unclean "server-shutdown" release. Then comes
        /// one schedule step, a driver Pump so the disconnects are processed, and the finalize
        /// steps. The clean and unclean counters are thrown away, and no empty-shutdown policy is
        /// notified.
        /// </summary>
        private static void ShutdownServer(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            NetworkConnection[] rejectedConnections,
            JoinAdmissionRegistry admissionRegistry)
        {
            bool hasConnections = false;
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                ServerPeer peer = peers[peerIndex];
                if (peer == null)
                {
                    continue;
                }
                DrainConnection(owner, peer.Connection);
                // Already scheduled peers keep their original reason; RequestRelease would ignore
                // them anyway.
                if (!peer.DisconnectScheduled)
                {
                    RequestRelease(peer, "server-shutdown", false);
                }
                hasConnections = true;
            }
            for (int rejectionIndex = 0; rejectionIndex < rejectedConnections.Length; rejectionIndex++)
            {
                if (!rejectedConnections[rejectionIndex].IsCreated)
                {
                    continue;
                }
                DrainConnection(owner, rejectedConnections[rejectionIndex]);
                hasConnections = true;
            }
            // With nothing open, the Pump and both finalize passes are skipped.
            if (!hasConnections)
            {
                return;
            }
            ScheduleRequestedDisconnects(owner, peers);
            owner.Pump();
            int ignoredCleanCloses = 0;
            int ignoredUncleanSlot = -1;
            FinalizeScheduledDisconnects(
                owner,
                peers,
                ref ignoredCleanCloses,
                ref ignoredUncleanSlot,
                null,
                admissionRegistry);
            FinalizeRejectedConnections(owner, rejectedConnections);
        }

        /// <summary>
        /// Validates the pipeline and that the payload is non-empty, then consumes the first byte
        /// as the message code. Any mismatch is a protocol violation by the peer, not a transport
        /// error.
        /// </summary>
        private static LobbyMessage ReadMessageType(ref DataStreamReader reader,
            NetworkPipeline actualPipeline,
            NetworkPipeline expectedPipeline)
        {
            if (actualPipeline != expectedPipeline || reader.Length < 1)
            {
                throw new PeerProtocolException("Unexpected lobby pipeline or empty payload.");
            }
            return (LobbyMessage)reader.ReadByte();
        }

        /// <summary>
        /// expectedLength counts the whole payload, including the code byte already read.
        /// </summary>
        private static void RequireLength(DataStreamReader reader, int expectedLength, LobbyMessage message)
        {
            if (reader.Length != expectedLength)
            {
                throw new PeerProtocolException("Lobby message " + message + " has length " +
                    reader.Length + " instead of " + expectedLength + ".");
            }
        }

        /// <summary>
        /// While the playable online handoff is armed, the configured version is overridden by
        /// CurrentProtocolVersion (logged when they differ); otherwise it is used as given.
        /// </summary>
        private static byte ResolveLobbyProtocolVersion(byte configuredVersion)
        {
            if (!PlayableOnlineHandoff.IsArmed)
            {
                return configuredVersion;
            }
            if (configuredVersion != CurrentProtocolVersion)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PROTOCOL_PINNED configured=" + configuredVersion +
                    " effective=" + CurrentProtocolVersion);
            }
            return CurrentProtocolVersion;
        }

        /// <summary>
        /// Clears Ready on every peer present, seated or not.
        /// </summary>
        private static void InvalidateReady(ServerPeer[] peers)
        {
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                if (peers[peerIndex] != null)
                {
                    peers[peerIndex].Ready = false;
                }
            }
        }

        /// <summary>
        /// Closes gaps in slot numbers so the occupied slots become 0..count-1. For each target it
        /// takes the peer from FindPeerWithLowestSlotAtOrAbove, and a null result throws. When that
        /// peer sits above the target it is moved down, its old slot is added to
        /// UnacknowledgedFormerSlotMask, Ready is cleared, and SlotAssigned is sent. Example, if
        /// the lowest slot is returned: slots {0,2,5} become {0,1,2}.
        /// </summary>
        private static void CompactLobbySlots(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerCustomGameState customGame)
        {
            int occupiedCount = CountRoster(peers);
            for (int targetSlot = 0; targetSlot < occupiedCount; targetSlot++)
            {
                ServerPeer movingPeer = FindPeerWithLowestSlotAtOrAbove(peers, targetSlot);
                if (movingPeer == null)
                {
                    throw new InvalidOperationException("Lobby roster cannot be compacted.");
                }
                if (movingPeer.Slot == targetSlot)
                {
                    continue;
                }
                int previousSlot = movingPeer.Slot;
                // The custom-game state is moved before the peer's own slot, so both keep the same
                // numbering.
                customGame.MoveSlot(previousSlot, targetSlot);
                movingPeer.UnacknowledgedFormerSlotMask |= 1 << previousSlot;
                movingPeer.Slot = targetSlot;
                movingPeer.Ready = false;
                // Only an unreachable peer is acted on; other send failures leave the reassignment
                // in place without notification.
                if (SendMessage(owner, movingPeer.Connection, LobbyMessage.SlotAssigned,
                        (byte)targetSlot, 0, 0U) == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(movingPeer, LobbyMessage.SlotAssigned);
                }
                Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_REASSIGNED side=server previous=" + previousSlot +
                    " slot=" + targetSlot);
            }
        }

        /// <summary>
        /// Diffuse le snapshot du roster a chaque pair assis (ou au seul pair seulementVers).
        /// Un pair injoignable est release ; les autres echecs sautent l'envoi.
        /// Retourne le masque des slots reellement atteints.
        /// </summary>
        private static byte BroadcastRoster(UtpDriverOwner owner,
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot snapshot,
            string cause,
            ServerPeer seulementVers = null)
        {
            int recipients = 0;
            byte destinataires = 0;
            for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++)
            {
                ServerPeer peer = peers[peerIndex];
                // Peers without a seat, being rejected, or on their way out get no snapshot.
                if (peer == null || peer.Slot < 0 || peer.Rejecting || peer.ReleaseRequested ||
                    peer.DisconnectScheduled)
                {
                    continue;
                }
                if (seulementVers != null && !ReferenceEquals(peer, seulementVers))
                {
                    continue;
                }
                int sendStatus;
                string sendStage;
                LobbySendResult sent = SendCustomGameMessage(
                    owner,
                    peer.Connection,
                    LobbyMessage.RosterSnapshot,
                    snapshot,
                    true,
                    out sendStatus,
                    out sendStage);
                if (sent == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.RosterSnapshot);
                    continue;
                }
                if (sent != LobbySendResult.Sent)
                {
                    continue;
                }
                recipients++;
                // The returned mask records only peers whose send succeeded, so callers can tell
                // who actually holds this revision.
                destinataires |= (byte)(1 << peer.Slot);
            }
            // A single flush is done for all queued sends, and only when at least one succeeded.
            if (recipients > 0 && owner != null)
            {
                owner.FlushSend();
            }
            Debug.Log("[SOLVEDEXNet] ROSTER_BROADCAST revision=" + snapshot.Revision + " readyMask=" + snapshot.ReadyMask +
                " occupiedMask=" + snapshot.OccupiedMask + " recipients=" + recipients +
                " destinataires=" + destinataires +
                " portee=" + (seulementVers == null ? "tous" : "admis-seul") +
                " cause=" + cause);
            return destinataires;
        }

        /// <summary>
        /// Sends the roster after an admission. In matchmade mode only the admitted peer receives
        /// it; in custom mode every seated peer does. The two cases log different causes.
        /// </summary>
        private static byte DiffuserLeRosterApresAdmission(UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerPeer admis,
            PlayableOnlineCustomGameSnapshot snapshot,
            bool matchmade)
        {
            return BroadcastRoster(
                owner,
                peers,
                snapshot,
                matchmade ? "peer-joined-matchmade" : "peer-joined",
                matchmade ? admis : null);
        }

        /// <summary>
        /// Maps a negative UTP status to a send result: -5 is Backpressure; -1, -2 and -3 are
        /// PeerUnreachable; every other value, for example -4, is a TransportFault.
        /// </summary>
        private static LobbySendResult ClassifyLobbySendFailure(int status)
        {
            if (status == -5)
            {
                return LobbySendResult.Backpressure;
            }
            if (status == -1
                || status == -2
                || status == -3)
            {
                return LobbySendResult.PeerUnreachable;
            }
            return LobbySendResult.TransportFault;
        }

        /// <summary>
        /// Turns any result other than Sent into an exception, for callers where a failed send
        /// cannot be tolerated.
        /// </summary>
        private static void RequireSent(LobbySendResult result, LobbyMessage message)
        {
            if (result != LobbySendResult.Sent)
            {
                throw new InvalidOperationException("UTP send failed for " + message + " : cause=" +
                    result + ".");
            }
        }

        /// <summary>
        /// Classifies the status and logs a warning with its cause and intended action.
        /// Backpressure is logged only when crierChaqueEchec is set; the other categories are
        /// always logged. The classification is returned unchanged.
        /// </summary>
        private static LobbySendResult ObserveLobbySendFailure(LobbyMessage message,
            int status,
            bool crierChaqueEchec)
        {
            LobbySendResult result = ClassifyLobbySendFailure(status);
            string cause;
            string action;
            if (result == LobbySendResult.Backpressure)
            {
                cause = "file-envoi-pleine";
                action = "retry-au-poll-suivant";
            }
            else if (result == LobbySendResult.PeerUnreachable)
            {
                cause = "etat-connexion-utp";
                action = "release-du-pair";
            }
            else
            {
                cause = "faute-de-transport-non-imputable-au-pair";
                action = "envoi-saute-roster-intact";
            }
            if (crierChaqueEchec || result != LobbySendResult.Backpressure)
            {
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_SEND_FAILED side=server message=" + message +
                    " cause=" + cause + " status=" + status + " action=" + action);
            }
            return result;
        }

        /// <summary>
        /// Requests an unclean release for a peer whose send showed it unreachable. A peer whose
        /// connection handle was never created is only logged and kept, since its unreachability
        /// says nothing about a departure.
        /// </summary>
        private static void ReleaseUnreachablePeer(ServerPeer peer, LobbyMessage message)
        {
            if (!peer.Connection.IsCreated)
            {
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_SEND_FAILED_NO_HANDLE side=server slot=" + peer.Slot +
                    " message=" + message + " cause=connexion-jamais-creee" +
                    " action=aucun-release (un depart ne s'infere pas d'un pair sans handle)");
                return;
            }
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_PEER_UNREACHABLE side=server slot=" + peer.Slot +
                            " message=" + message + " action=release");
            RequestRelease(peer, "transport-send-unavailable", false);
        }

        /// <summary>
        /// Sends a RosterSnapshot or MatchStart on the control-reliable pipeline and reports the
        /// UTP status and the stage reached through the out parameters. When customGameSendForTests
        /// is set, it replaces the transport entirely: its int result is cast straight to
        /// LobbySendResult and nothing is written. A rejected write aborts the send and throws,
        /// while begin and end failures are classified and returned.
        /// </summary>
        private static LobbySendResult SendCustomGameMessage(UtpDriverOwner owner,
            NetworkConnection connection,
            LobbyMessage message,
            PlayableOnlineCustomGameSnapshot snapshot,
            bool crierChaqueEchec,
            out int utpStatus,
            out string sendStage)
        {
            utpStatus = 0;
            sendStage = "sent";
            Func<int, int> sendForTests = customGameSendForTests;
            if (sendForTests != null)
            {
                sendStage = "banc";
                return (LobbySendResult)sendForTests((int)message);
            }
            if (message != LobbyMessage.RosterSnapshot && message != LobbyMessage.MatchStart)
            {
                throw new InvalidOperationException("Custom-game payload is invalid for " + message + ".");
            }
            DataStreamWriter writer;
            int beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                utpStatus = beginStatus;
                sendStage = "begin";
                return ObserveLobbySendFailure(message, beginStatus, crierChaqueEchec);
            }
            WriteCustomGameMessagePayload(ref writer, message, snapshot);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected " + message + ".");
            }
            int sendStatus = owner.EndSend(writer);
            if (sendStatus < 0)
            {
                utpStatus = sendStatus;
                sendStage = "end";
                return ObserveLobbySendFailure(message, sendStatus, crierChaqueEchec);
            }
            // On success utpStatus carries EndSend's non-negative return value, and sendStage
            // stays "sent".
            utpStatus = sendStatus;
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Wire layout: code, uint revision, map, score goal, then six (cast, hat) byte pairs,
        /// ready mask, occupied mask, time effects, and roster regime. That base form is 23 bytes.
        /// A non-zero TeamCount appends the count and six team bytes, for 30 bytes in total.
        /// </summary>
        private static void WriteCustomGameMessagePayload(ref DataStreamWriter writer,
            LobbyMessage message,
            PlayableOnlineCustomGameSnapshot snapshot)
        {
            if ((message != LobbyMessage.RosterSnapshot && message != LobbyMessage.MatchStart) ||
                snapshot == null)
            {
                throw new InvalidOperationException("Custom-game payload is invalid for " + message + ".");
            }
            writer.WriteByte((byte)message);
            writer.WriteUInt(snapshot.Revision);
            writer.WriteByte((byte)snapshot.MapId);
            writer.WriteByte((byte)snapshot.ScoreGoal);
            for (int slot = 0; slot < 6; slot++)
            {
                // -1 = aucun cast choisi.
                writer.WriteByte(ToWireCastIndex(snapshot.GetCastIndex(slot), snapshot.MaximumCastIndex));
                writer.WriteByte((byte)snapshot.GetHatIndex(slot));
            }
            writer.WriteByte(snapshot.ReadyMask);
            writer.WriteByte(snapshot.OccupiedMask);
            writer.WriteByte((byte)snapshot.TimeEffectsWireValue);
            writer.WriteByte(snapshot.Matchmade ? MatchmadeWireValue : CustomWireValue);
            // A TeamCount of 0 is expressed by leaving the extension out, which is why the reader
            // rejects an encoded 0.
            if (snapshot.TeamCount != 0)
            {
                writer.WriteByte((byte)snapshot.TeamCount);
                for (int slot = 0; slot < 6; slot++)
                {
                    writer.WriteByte((byte)snapshot.GetTeamAssignment(slot));
                }
            }
        }

        /// <summary>
        /// Decodes a snapshot whose code byte has already been consumed; the length check is on the
        /// whole payload. The total length alone decides whether the team extension is present, and
        /// any other length is a protocol error. The regime byte must be the custom or the
        /// matchmade value. With requireFrozen set, a snapshot that OnlineLobbyLaunchPolicy does
        /// not consider launchable is rejected.
        /// </summary>
        internal static PlayableOnlineCustomGameSnapshot ReadCustomGameSnapshot(
            ref DataStreamReader reader,
            LobbyMessage message,
            bool requireFrozen,
            int maximumCastIndex)
        {
            bool hasTeamExtension = reader.Length == CustomGameTeamMessageLength;
            if (reader.Length != CustomGameMessageLength && !hasTeamExtension)
            {
                throw new PeerProtocolException("Lobby message " + message + " has length " +
                    reader.Length + " instead of " + CustomGameMessageLength + " or " +
                    CustomGameTeamMessageLength + ".");
            }
            uint revision = reader.ReadUInt();
            int mapId = reader.ReadByte();
            int scoreGoal = reader.ReadByte();
            int[] castIndices = new int[6];
            int[] hatIndices = new int[6];
            for (int slot = 0; slot < 6; slot++)
            {
                // FromWireCastIndex turns the unselected sentinel back into -1; other bytes are
                // passed on unchecked, with maximumCastIndex going to the snapshot constructor.
                castIndices[slot] = FromWireCastIndex(reader.ReadByte());
                hatIndices[slot] = reader.ReadByte();
            }
            byte readyMask = reader.ReadByte();
            byte occupiedMask = reader.ReadByte();
            int timeEffects = reader.ReadByte();
            int rosterRegime = reader.ReadByte();
            if (rosterRegime != CustomWireValue && rosterRegime != MatchmadeWireValue)
            {
                throw new PeerProtocolException("Lobby message " + message +
                    " carries an unknown roster regime " + rosterRegime + " (expected 0 or 1).");
            }
            bool matchmade = rosterRegime == MatchmadeWireValue;
            int teamCount = 0;
            // Without the extension, TeamCount stays 0 and all assignments stay 0.
            int[] teamAssignments = new int[6];
            if (hasTeamExtension)
            {
                teamCount = reader.ReadByte();
                if (teamCount == 0)
                {
                    throw new PeerProtocolException(
                        "Custom-game team extension cannot encode TeamCount=0.");
                }
                for (int slot = 0; slot < 6; slot++)
                {
                    teamAssignments[slot] = reader.ReadByte();
                }
            }
            PlayableOnlineCustomGameSnapshot snapshot = new PlayableOnlineCustomGameSnapshot(
                revision,
                mapId,
                scoreGoal,
                castIndices,
                hatIndices,
                readyMask,
                occupiedMask,
                timeEffects,
                teamCount,
                teamAssignments,
                maximumCastIndex,
                matchmade);
            if (requireFrozen && !OnlineLobbyLaunchPolicy.IsLaunchable(snapshot))
            {
                throw new PeerProtocolException("MATCH_START custom-game is not launchable.");
            }
            return snapshot;
        }

        /// <summary>
        /// Replaces current with received only if the revision does not go backwards and an equal
        /// revision carries identical content. When current is null, any received snapshot is
        /// accepted. Example: current revision 4, so 3 throws, 4 with different content throws, and
        /// 5 is accepted.
        /// </summary>
        internal static void AcceptCustomGameSnapshot(ref PlayableOnlineCustomGameSnapshot current,
            PlayableOnlineCustomGameSnapshot received)
        {
            if (received == null)
            {
                throw new ArgumentNullException("received");
            }
            if (current != null)
            {
                if (received.Revision < current.Revision)
                {
                    throw new PeerProtocolException("RosterSnapshot revision moved backwards.");
                }
                if (received.Revision == current.Revision && !current.HasSameContent(received))
                {
                    throw new PeerProtocolException("RosterSnapshot changed without a new revision.");
                }
            }
            current = received;
        }

        /// <summary>
        /// A selection is accepted only for the sender's own slot, before the match starts, with a
        /// cast index that counts as selected and a valid hat index.
        /// </summary>
        private static bool IsSelectionUpdateValid(int selectionSlot,
            int peerSlot,
            bool matchStarted,
            int castIndex,
            int hatIndex,
            int maximumCastIndex)
        {
            return selectionSlot == peerSlot && !matchStarted &&
                   PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(castIndex, maximumCastIndex) &&
                   PlayableOnlineCustomGameSnapshot.IsHatIndexValid(hatIndex);
        }

        /// <summary>
        /// -1 (no cast) becomes UnselectedCastWireValue; any other index must pass the snapshot
        /// allowlist or the send throws, so an invalid value is never written.
        /// </summary>
        private static byte ToWireCastIndex(int castIndex, int maximumCastIndex)
        {
            if (castIndex == -1)
            {
                return UnselectedCastWireValue;
            }
            if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(castIndex, maximumCastIndex))
            {
                throw new InvalidOperationException("Server cast index is outside the wire allowlist.");
            }
            return (byte)castIndex;
        }

        private static int FromWireCastIndex(byte castIndex)
        {
            return castIndex == UnselectedCastWireValue ? -1 : castIndex;
        }

        /// <summary>
        /// Sends a 4-byte SelectionUpdate: code, slot, cast index and hat index, each cast to a
        /// byte. Begin and end failures log every category, including backpressure. A rejected
        /// write aborts the send and throws.
        /// </summary>
        private static LobbySendResult SendSelectionUpdate(UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            int castIndex,
            int hatIndex)
        {
            DataStreamWriter writer;
            int beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.SelectionUpdate, beginStatus, true);
            }
            writer.WriteByte((byte)LobbyMessage.SelectionUpdate);
            writer.WriteByte((byte)slot);
            writer.WriteByte((byte)castIndex);
            writer.WriteByte((byte)hatIndex);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected SelectionUpdate.");
            }
            int sendStatus = owner.EndSend(writer);
            if (sendStatus < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.SelectionUpdate, sendStatus, true);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Sends a 3-byte Ready message: code, slot, and 1 or 0 for the ready flag. Failure
        /// handling matches SendSelectionUpdate.
        /// </summary>
        private static LobbySendResult SendReadyUpdate(UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            bool ready)
        {
            DataStreamWriter writer;
            int beginStatus = owner.BeginSendControlReliable(connection, out writer);
            if (beginStatus != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.Ready, beginStatus, true);
            }
            writer.WriteByte((byte)LobbyMessage.Ready);
            writer.WriteByte((byte)slot);
            writer.WriteByte(ready ? (byte)1 : (byte)0);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected Ready.");
            }
            int sendStatus = owner.EndSend(writer);
            if (sendStatus < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.Ready, sendStatus, true);
            }
            return LobbySendResult.Sent;
        }
    }
}
