/*
 * Server-side and client-side helpers for a lobby of up to six seats over Unity Transport. They
 * cover building the lobby's reliable control messages, closing and draining connections, evicting
 * an unproven peer, and querying the shared peer array to decide whether the frozen game can
 * launch. In that array a null entry is a free index, and a negative Slot is a connected but
 * unseated peer. Every send follows the same order: BeginSendControlReliable, write, check
 * HasFailedWrites (aborting on failure), then EndSend. For matchmade games,
 * DiffuserMatchStartMatchmade marks seats served until it reports the broadcast finished, and
 * TrancherLeLancementMatchmade then turns that served mask into human and AI seat masks.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Resolved lazily from the environment on first read and cached afterwards; the flag is
        /// set before resolution runs, so resolution runs at most once per process.
        /// </summary>
        internal static int ExpectedLobbySeats
        {
            get
            {
                if (!expectedLobbySeatsResolved)
                {
                    expectedLobbySeatsResolved = true;
                    expectedLobbySeats = ResolveExpectedLobbySeats();
                }

                return expectedLobbySeats;
            }
        }

        /// <summary>
        /// Writes a one-byte message type followed by a payload chosen by message type; types
        /// without a case carry only the type byte. Begin and end failures go through
        /// ObserveLobbySendFailure, while a bad fingerprint or a failed write throws after
        /// aborting. With an 8-byte fingerprint, as the exception text expects, a ClientHello is
        /// 1+1+8+2+2 = 14 bytes.
        /// </summary>
        private static LobbySendResult SendMessage(
            UtpDriverOwner owner,
            NetworkConnection connection,
            LobbyMessage message,
            byte firstByte = 0,
            byte secondByte = 0,
            uint sequence = 0,
            byte[] catalogFingerprint = null)
        {
            DataStreamWriter writer;
            // Any nonzero status ends the send here; the message type and status are passed to
            // ObserveLobbySendFailure, whose result is returned.
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != 0)
                return ObserveLobbySendFailure(message, sendResult, true);

            writer.WriteByte((byte)message);
            switch (message)
            {
                case LobbyMessage.ClientHello:
                    // The fingerprint is checked after the send was begun, so the begun writer is
                    // aborted before throwing rather than left pending on the driver.
                    if (!OnlineCastCatalogFingerprint.IsValid(catalogFingerprint))
                    {
                        owner.AbortSend(writer);
                        throw new InvalidOperationException("ClientHello requires an 8-byte cast catalog fingerprint.");
                    }

                    writer.WriteByte(firstByte);
                    for (int i = 0; i < catalogFingerprint.Length; i++)
                        writer.WriteByte(catalogFingerprint[i]);
                    // Two zero ushorts close the ClientHello layout after the fingerprint bytes.
                    writer.WriteUShort(0);
                    writer.WriteUShort(0);
                    break;
                // ServerHello and SlotAssigned carry one byte, VersionRejected two, and Ping and
                // Pong a 32-bit sequence.
                case LobbyMessage.ServerHello:
                case LobbyMessage.SlotAssigned:
                    writer.WriteByte(firstByte);
                    break;
                case LobbyMessage.VersionRejected:
                    writer.WriteByte(firstByte);
                    writer.WriteByte(secondByte);
                    break;
                case LobbyMessage.Ping:
                case LobbyMessage.Pong:
                    writer.WriteUInt(sequence);
                    break;
            }

            // HasFailedWrites is set when a write did not fit the writer; this is treated as an
            // error that throws, unlike transport status codes, which are returned as results.
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected " + message + ".");
            }

            // EndSend returns the number of bytes sent or a negative status, so only a negative
            // value counts as a failure.
            var utpCount = owner.EndSend(writer);
            if (utpCount < 0)
                return ObserveLobbySendFailure(message, utpCount, true);
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Unlike SendMessage, this method never throws: a nonce that is not exactly 32 bytes, or a
        /// failed write, yields TransportFault. The invalid-nonce case returns before the transport
        /// is touched.
        /// </summary>
        private static LobbySendResult SendServerChallenge(
            UtpDriverOwner owner,
            NetworkConnection connection,
            byte[] nonce)
        {
            if (nonce == null || nonce.Length != 32)
                return LobbySendResult.TransportFault;

            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != (int)Unity.Networking.Transport.Error.StatusCode.Success)
                return ObserveLobbySendFailure(LobbyMessage.ServerChallenge, sendResult, true);

            // The return value of TryWriteServerChallenge is not consulted; HasFailedWrites is the
            // only check on the write.
            JoinAdmissionHandshake.TryWriteServerChallenge(ref writer, nonce);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                return LobbySendResult.TransportFault;
            }

            var utpCount = owner.EndSend(writer);
            // Success is status zero, so any non-negative byte count from EndSend means the
            // message went out.
            if (utpCount >= (int)Unity.Networking.Transport.Error.StatusCode.Success)
                return LobbySendResult.Sent;
            return ObserveLobbySendFailure(LobbyMessage.ServerChallenge, utpCount, true);
        }

        /// <summary>
        /// Same begin, write, check and end sequence as SendServerChallenge, carrying the rejection
        /// reason written by JoinAdmissionHandshake.
        /// </summary>
        private static LobbySendResult SendAdmissionRejected(
            UtpDriverOwner owner,
            NetworkConnection connection,
            JoinAdmissionReason reason)
        {
            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != (int)Unity.Networking.Transport.Error.StatusCode.Success)
                return ObserveLobbySendFailure(LobbyMessage.AdmissionRejected, sendResult, true);

            JoinAdmissionHandshake.WriteAdmissionRejected(ref writer, reason);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                return LobbySendResult.TransportFault;
            }

            var utpCount = owner.EndSend(writer);
            if (utpCount >= (int)Unity.Networking.Transport.Error.StatusCode.Success)
                return LobbySendResult.Sent;
            return ObserveLobbySendFailure(LobbyMessage.AdmissionRejected, utpCount, true);
        }

        /// <summary>
        /// Does nothing when the owner is missing or not created, or when the connection is not
        /// created. A failed Disconnect throws before anything is logged.
        /// </summary>
        private static void CloseConnection(
            UtpDriverOwner owner,
            NetworkConnection connection,
            string side,
            int slot)
        {
            if (owner == null || !owner.IsCreated || !connection.IsCreated)
                return;

            // The first drain discards events already queued for this connection. The Pump after
            // Disconnect lets the driver process the close, and the second drain removes whatever
            // that produced, so the main loop never pops events for a connection it has closed.
            DrainConnection(owner, connection);
            int result = owner.Disconnect(connection);
            if (result != (int)Unity.Networking.Transport.Error.StatusCode.Success)
                throw new InvalidOperationException("UTP Disconnect failed with result " + result + ".");
            owner.Pump();
            DrainConnection(owner, connection);
            Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=" + side +
                " slot=" + slot + " result=" + result);
        }

        /// <summary>
        /// Pops and discards every queued event for the connection until the queue reports Empty;
        /// data payloads are dropped unread.
        /// </summary>
        private static void DrainConnection(
            UtpDriverOwner owner,
            NetworkConnection connection)
        {
            DataStreamReader ignored;
            NetworkPipeline pipeline;
            while (owner.PopEventForConnection(connection, out ignored, out pipeline) !=
                NetworkEvent.Type.Empty)
            {
            }
        }

        // Plafond dur : une place reservee a un apparie (handoff matchmade).
        // Le plus ancien pair non prouve est evince : le prochain arrivant peut
        // ainsi combler la place au lieu de trouver un salon plein.
        private static int EvincerLePlusAncienNonProuve(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry)
        {
            // Two parallel arrays are built per peer index: an eligibility flag from four facts
            // (seated, rejecting, release requested, has an admission) and the seconds since the
            // peer's Activity timer started. Null entries keep false and zero. Returns -1 when the
            // policy picks no peer; otherwise returns the freed index.
            var nonProuves = new bool[peers.Length];
            var admission = new double[peers.Length];
            for (int i = 0; i < peers.Length; i++)
            {
                var peer = peers[i];
                if (peer == null)
                    continue;
                nonProuves[i] = MatchmadeLobbyPolicy.EstEvincable(
                    peer.Slot >= 0, peer.Rejecting, peer.ReleaseRequested, peer.Admission != null);
                // The comparison is based on the Activity timer, so the oldest peer is the one
                // whose timer has run longest.
                admission[i] = peer.Activity.Elapsed.TotalSeconds;
            }

            int victim = MatchmadeLobbyPolicy.ChoisirLePlusAncienEvincable(nonProuves, admission);
            if (victim < 0)
                return -1;

            var age = admission[victim];
            Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_UNPROVEN_EVICTED peer=" + victim +
                " ageSeconds=" + age.ToString("F1", CultureInfo.InvariantCulture) +
                " cause=place-reservee-a-un-apparie");

            // After the disconnect and drain, the admission is released and the entry is set to
            // null, so FindFreePeerIndex can hand out this index again. PeerLeft keeps the
            // empty-lobby accounting in step with the removal.
            var victime = peers[victim];
            owner.Disconnect(victime.Connection);
            DrainConnection(owner, victime.Connection);
            if (admissionRegistry != null)
                admissionRegistry.Release(victime.Admission);
            peers[victim] = null;
            if (emptyShutdownPolicy != null)
                emptyShutdownPolicy.PeerLeft();
            return victim;
        }

        /// <summary>
        /// Returns the first null entry, or -1 when every index holds a peer.
        /// </summary>
        private static int FindFreePeerIndex(ServerPeer[] peers)
        {
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] == null)
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Returns the lowest seat from 0 to 5 that no peer holds, or -1 when all six are taken.
        /// Unseated peers have a negative Slot and never block a seat; for example, peers on seats
        /// 0 and 2 give 1.
        /// </summary>
        private static int FindFreeSlot(ServerPeer[] peers)
        {
            for (int slot = 0; slot < 6; slot++)
            {
                bool occupied = false;
                for (int index = 0; index < peers.Length; index++)
                {
                    if (peers[index] != null && peers[index].Slot == slot)
                    {
                        occupied = true;
                        break;
                    }
                }

                if (!occupied)
                    return slot;
            }

            return -1;
        }

        /// <summary>
        /// Returns the peer with the smallest Slot that is at least minimumSlot, or null when there
        /// is none. The strict comparison keeps the first match on a tie. For example, seats 1, 4
        /// and 3 with minimum 2 select the seat-3 peer; with a non-negative minimum, unseated peers
        /// are never chosen.
        /// </summary>
        private static ServerPeer FindPeerWithLowestSlotAtOrAbove(
            ServerPeer[] peers,
            int minimumSlot)
        {
            ServerPeer selected = null;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null || peer.Slot < minimumSlot)
                    continue;
                if (selected == null || peer.Slot < selected.Slot)
                    selected = peer;
            }

            return selected;
        }

        /// <summary>
        /// Counts every non-null entry, whether seated or unseated and whether or not it is
        /// leaving.
        /// </summary>
        private static int CountActive(ServerPeer[] peers)
        {
            int count = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] != null)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// True as soon as any peer has a release requested or a disconnect scheduled.
        /// </summary>
        private static bool HasPendingRelease(ServerPeer[] peers)
        {
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] != null &&
                    (peers[index].ReleaseRequested || peers[index].DisconnectScheduled))
                {
                    return true;
                }
            }

            return false;
        }

        // Une fermeture demandee par un pair, ni liberee ni coupee, reste en attente.
        private static bool HasPendingClose(ServerPeer[] peers)
        {
            // Once either release or disconnect is set, the peer shows up in HasPendingRelease
            // instead, so these two checks never report the same peer.
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null)
                    continue;
                if (peer.CloseRequested && !peer.ReleaseRequested && !peer.DisconnectScheduled)
                    return true;
            }

            return false;
        }

        // Pair assis et present : ni libere, ni coupe. Un pair present NON assis n'en fait
        // pas partie.
        private static int CountSeatedPresent(ServerPeer[] peers)
        {
            // Differs from CountRoster, which also counts seated peers that are releasing or being
            // disconnected.
            int seated = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null)
                    continue;
                if (peer.Slot >= 0 && !peer.ReleaseRequested && !peer.DisconnectScheduled)
                    seated++;
            }

            return seated;
        }

        /// <summary>
        /// Writes one log line per close decision, with times in invariant culture to three
        /// decimals; decision values without a case log nothing. For Empty, the grace shown is the
        /// lost-player return grace only if at least one departure was lost, and 0 otherwise.
        /// </summary>
        private static void JournaliserLaFermetureDuSalon(
            CustomLobbyCloseDecision fermeture,
            CustomLobbyLifecyclePolicy lifecycle)
        {
            string uptime = lifecycle.UptimeSeconds.ToString("F3", CultureInfo.InvariantCulture);
            string tenu = " heldSeconds=" +
                lifecycle.CloseHeldSeconds.ToString("F3", CultureInfo.InvariantCulture);
            switch (fermeture)
            {
                case CustomLobbyCloseDecision.NeverJoined:
                    Debug.Log("[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason=never-joined uptime=" +
                        uptime + " rule=custom-lobby graceSeconds=" +
                        CustomLobbyLifecyclePolicy.NeverJoinedGraceSeconds.ToString(
                            "F0", CultureInfo.InvariantCulture) + tenu);
                    break;
                case CustomLobbyCloseDecision.Empty:
                    Debug.Log("[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason=all-left uptime=" +
                        uptime + " rule=custom-lobby graceSeconds=" +
                        (lifecycle.LostDepartures > 0 ? CustomLobbyLifecyclePolicy.LostPlayerReturnGraceSeconds : 0.0).ToString(
                            "F0", CultureInfo.InvariantCulture) + " lostPlayers=" +
                        lifecycle.LostDepartures + tenu);
                    break;
                case CustomLobbyCloseDecision.Inactive:
                    Debug.Log("[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=server reason=inactive" +
                        " idleSeconds=" +
                        lifecycle.SecondsSinceLastAction.ToString("F3", CultureInfo.InvariantCulture) +
                        " uptime=" + uptime + " rule=custom-lobby" + tenu);
                    break;
            }
        }

        // Un depart propre ou une coupure venue du pair reste `explicit` ; tout le reste
        // s'appelle `lost`.
        private static CustomLobbyDeparture ClasserLeDepartDuSalon(ServerPeer peer)
        {
            return peer.ReleaseClean || peer.ClosedByRemote
                ? CustomLobbyDeparture.Explicit
                : CustomLobbyDeparture.Lost;
        }

        /// <summary>
        /// Reads the first byte of a disconnect event payload as a transport DisconnectReason. A
        /// reader that is missing or empty gives false. The reader is passed by ref, so the
        /// caller's read position advances by one byte.
        /// </summary>
        private static bool LaCoupureVientDuPair(ref DataStreamReader reader)
        {
            if (!reader.IsCreated || reader.Length < 1)
                return false;
            return reader.ReadByte() == (byte)Unity.Networking.Transport.Error.DisconnectReason.ClosedByRemote;
        }

        // Sortie definitive du salon : la raison est consignee, puis rapportee une seule
        // fois si le handoff est arme.
        private static void FermerLeSalonAvecSaRaison(ServerCloseReason raison)
        {
            DedicatedLobbyOutcome.Record(raison);
            if (PlayableOnlineHandoff.IsArmed)
                ServerCloseReasonReporter.ReportOnce(raison);
        }

        /// <summary>
        /// The unseated counterpart of CountSeatedPresent: peers with a negative Slot that are
        /// neither releasing nor being disconnected.
        /// </summary>
        private static int CountUnseatedPeers(ServerPeer[] peers)
        {
            int unseated = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null)
                    continue;
                if (peer.Slot < 0 && !peer.ReleaseRequested && !peer.DisconnectScheduled)
                    unseated++;
            }

            return unseated;
        }

        // Decision pure de la transaction de lancement sur l'etat courant du salon.
        private static OnlineLobbyLaunchDecision EvaluateLaunchTransaction(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig,
            bool rejectionInFlight)
        {
            // Because CountRoster includes seated peers that are leaving, pending releases and
            // closes are passed as separate inputs. A null frozen config makes the roster match
            // false; for example, an ActorCount of 3 with two seated peers also gives false.
            return OnlineLobbyLaunchTransaction.Evaluate(
                OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig),
                frozenConfig != null && CountRoster(peers) == frozenConfig.ActorCount,
                CountUnseatedPeers(peers),
                HasPendingRelease(peers),
                HasPendingClose(peers),
                rejectionInFlight);
        }

        /// <summary>
        /// The cancellation text depends only on launchability and on pending releases or closes;
        /// the roster and unseated counts do not affect it.
        /// </summary>
        private static string DescribeLaunchCancellation(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig)
        {
            return OnlineLobbyLaunchTransaction.DescribeCancellation(
                OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig),
                HasPendingRelease(peers),
                HasPendingClose(peers));
        }

        /// <summary>
        /// True when any entry still holds a created connection; default entries are ignored.
        /// </summary>
        private static bool HasRejectedConnections(NetworkConnection[] rejectedConnections)
        {
            for (int index = 0; index < rejectedConnections.Length; index++)
            {
                if (rejectedConnections[index].IsCreated)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Linear search by seat. Throwing keeps a missing human seat distinct from the default
        /// connection that ConnectionsBySlot uses for AI seats.
        /// </summary>
        private static NetworkConnection FindConnectionForSlot(
            ServerPeer[] peers,
            int slot)
        {
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer != null && peer.Slot == slot)
                    return peer.Connection;
            }

            throw new InvalidOperationException("Authoritative lobby slot " + slot + " is missing.");
        }

        // Index = siege (joueur ou IA). Un siege IA n'a pas de pair : aucune connexion.
        private static NetworkConnection[] ConnectionsBySlot(
            ServerPeer[] peers,
            int actorCount,
            byte aiSeatMask)
        {
            // The actor count must be supported, and the AI mask may only set bits inside the
            // occupied mask for that count. For example, with actorCount 3 and mask 0b100, seat 2
            // gets a default connection, while seats 0 and 1 need seated peers or
            // FindConnectionForSlot throws.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException("actorCount");
            if ((aiSeatMask & ~OnlineSessionPolicy.OccupiedMaskForCount(actorCount)) != 0)
                throw new ArgumentOutOfRangeException("aiSeatMask");

            var connections = new NetworkConnection[actorCount];
            for (int slot = 0; slot < actorCount; slot++)
            {
                if ((aiSeatMask & (1 << slot)) != 0)
                {
                    connections[slot] = default(NetworkConnection);
                    continue;
                }

                connections[slot] = FindConnectionForSlot(peers, slot);
            }

            return connections;
        }

        // Fige les comptes par siege au lancement. Toute derive est journalisee et
        // remplacee par un roster non attestable.
        private static PlayableOnlineParticipantRoster FreezeParticipantRoster(
            ServerPeer[] peers,
            int actorCount,
            bool requireAccounts)
        {
            try
            {
                // Accounts are indexed by seat, and peers outside 0 to actorCount-1 are skipped. A
                // seat without a peer or without an admission stays null, and Freeze decides
                // whether that is acceptable under requireAccounts. Any exception in the loop or
                // in Freeze yields an unattestable roster of the same size instead.
                var accounts = new string[actorCount];
                for (int index = 0; index < peers.Length; index++)
                {
                    var peer = peers[index];
                    if (peer == null || peer.Slot < 0 || peer.Slot >= actorCount)
                        continue;
                    accounts[peer.Slot] = peer.Admission == null ? null : peer.Admission.AccountId;
                }

                return PlayableOnlineParticipantRoster.Freeze(accounts, actorCount, requireAccounts);
            }
            catch (Exception)
            {
                Debug.LogError("[SOLVEDEXMatch] MATCH_RESULT_ROSTER_DEGRADED reason=participant-roster-invalid");
                return PlayableOnlineParticipantRoster.CreateUnattestableTotal(actorCount);
            }
        }

        /// <summary>
        /// Produces comma-separated slot:cast/hat@team entries for the occupied seats 0 to 5, in
        /// seat order, such as 0:3/1@0,2:5/0@1.
        /// </summary>
        private static string FormatRoster(PlayableOnlineCustomGameSnapshot snapshot)
        {
            var value = new StringBuilder();
            for (int slot = 0; slot < 6; slot++)
            {
                if (!snapshot.IsOccupied(slot))
                    continue;
                if (value.Length > 0)
                    value.Append(',');
                value.Append(slot);
                value.Append(':');
                value.Append(snapshot.GetCastIndex(slot));
                value.Append('/');
                value.Append(snapshot.GetHatIndex(slot));
                value.Append('@');
                value.Append(snapshot.GetTeamAssignment(slot));
            }

            return value.ToString();
        }

        /// <summary>
        /// Counts every seated peer, including those releasing or with a disconnect scheduled;
        /// EvaluateLaunchTransaction compares this count to the frozen ActorCount.
        /// </summary>
        private static int CountRoster(ServerPeer[] peers)
        {
            int count = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] != null && peers[index].Slot >= 0)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Counts only seated peers whose Ready flag is set; unseated peers are never counted even
        /// if they are ready.
        /// </summary>
        private static int CountReady(ServerPeer[] peers)
        {
            int count = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] != null && peers[index].Slot >= 0 && peers[index].Ready)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Every unusable case returns 0. An unreadable environment and an unparsable value each
        /// log a warning naming the cause, and the unparsable value is echoed; an unset or empty
        /// variable returns 0 silently. A successful parse is also logged at warning level, so the
        /// armed setting is visible.
        /// </summary>
        private static int ResolveExpectedLobbySeats()
        {
            string raw;
            try
            {
                raw = Environment.GetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            }
            catch (Exception error)
            {
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_IGNORED reason=environment-unreadable type=" +
                    error.GetType().Name);
                return 0;
            }

            if (string.IsNullOrEmpty(raw))
                return 0;
            int seats;
            if (!OnlineLobbyExpectedSeatsPolicy.TryParseExpectedSeats(raw, out seats))
            {
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_IGNORED reason=value-unusable received=[" +
                    raw + "] expected=integer-in-[2,6]");
                return 0;
            }

            Debug.LogWarning("[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_ARMED seats=" +
                seats.ToString(CultureInfo.InvariantCulture) +
                " scope=automatic-ready-of-this-seat source=SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            return seats;
        }

        /// <summary>
        /// An unset or empty value, or normal, gives Normal; three other exact, case-sensitive
        /// names are accepted. Any other value throws, so a typo stops the client instead of
        /// falling back to normal behavior.
        /// </summary>
        private static ClientBehavior ResolveClientBehavior()
        {
            string value = Environment.GetEnvironmentVariable(BehaviorEnvironment);
            if (string.IsNullOrEmpty(value) ||
                string.Equals(value, "normal", StringComparison.Ordinal))
            {
                return ClientBehavior.Normal;
            }

            if (string.Equals(value, "leave-before-ready", StringComparison.Ordinal))
                return ClientBehavior.LeaveBeforeReady;
            if (string.Equals(value, "hold-after-match", StringComparison.Ordinal))
                return ClientBehavior.HoldAfterMatch;
            if (string.Equals(value, "remote-play", StringComparison.Ordinal))
                return ClientBehavior.RemotePlay;
            throw new InvalidOperationException(
                BehaviorEnvironment + " is invalid for a client.");
        }

        /// <summary>
        /// The same variable serves both sides. Here reassignment-server gives true, and
        /// remote-server gives false because ResolveRemoteServerScenario detects it separately. A
        /// client-only value such as remote-play makes the server throw.
        /// </summary>
        private static bool ResolveReassignmentScenario()
        {
            string value = Environment.GetEnvironmentVariable(BehaviorEnvironment);
            if (string.IsNullOrEmpty(value) ||
                string.Equals(value, "normal", StringComparison.Ordinal))
            {
                return false;
            }

            if (string.Equals(value, "reassignment-server", StringComparison.Ordinal))
                return true;
            if (string.Equals(value, "remote-server", StringComparison.Ordinal))
                return false;
            throw new InvalidOperationException(
                BehaviorEnvironment + " is invalid for the server.");
        }

        // remote-server : scenario serveur du remote play matchmade.
        private static bool ResolveRemoteServerScenario()
        {
            // An exact ordinal match; an unset variable or any other value gives false. Rejecting
            // invalid values is left to ResolveReassignmentScenario.
            return string.Equals(
                Environment.GetEnvironmentVariable(BehaviorEnvironment),
                "remote-server",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The peer timeout in milliseconds is included so every disconnect line carries the limit
        /// in force.
        /// </summary>
        private static void LogDisconnect(string side, int slot, string reason)
        {
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_DISCONNECT_DETECTED side=" + side +
                " slot=" + slot + " reason=" + reason + " timeoutMs=" + PeerTimeoutMilliseconds);
        }

        // Sieges assis, joignables et non relaches, restreints aux sieges occupes du reglage fige.
        private static byte MasqueDesSiegesDestinataires(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig)
        {
            // A null peer array or config gives an empty mask. The range check bounds each shift
            // by ActorCount, and the final AND drops seats outside OccupiedMask. For example,
            // connected peers on seats 0, 1 and 3 with OccupiedMask 0b0011 give 0b0011.
            if (peers == null || frozenConfig == null)
                return 0;

            byte mask = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null || peer.Slot < 0 || peer.Slot >= frozenConfig.ActorCount)
                    continue;
                if (peer.Rejecting || peer.ReleaseRequested || peer.DisconnectScheduled)
                    continue;
                if (peer.Connection.IsCreated)
                    mask |= (byte)(1 << peer.Slot);
            }

            return (byte)(mask & frozenConfig.OccupiedMask);
        }

        private static LobbySendResult EnvoyerMatchStart(
            UtpDriverOwner owner,
            ServerPeer peer,
            PlayableOnlineCustomGameSnapshot frozenConfig,
            bool crierChaqueEchec,
            out int utpStatus,
            out string sendStage)
        {
            // When the test hook is set, no transport call is made: the result comes from the hook
            // for the peer's seat, with status 0 and stage banc.
            var banc = matchStartSendForTests;
            if (banc != null)
            {
                utpStatus = 0;
                sendStage = "banc";
                return (LobbySendResult)banc(peer.Slot);
            }

            // A non-base match tuning is sent before MATCH_START, at most once per peer. If it
            // fails, its result is returned and MATCH_START is not sent. Setting
            // MatchTuningDelivered only after success means a later retry resends the tuning and
            // nothing more.
            var reglage = ReglageDuMatch;
            if (!reglage.IsBase && !peer.MatchTuningDelivered)
            {
                var tuningResult = SendMatchTuning(
                    owner, peer.Connection, peer.Slot, reglage, crierChaqueEchec,
                    out utpStatus, out sendStage);
                if (tuningResult != LobbySendResult.Sent)
                    return tuningResult;
                peer.MatchTuningDelivered = true;
            }

            return SendCustomGameMessage(
                owner, peer.Connection, LobbyMessage.MatchStart, frozenConfig, crierChaqueEchec,
                out utpStatus, out sendStage);
        }

        /// <summary>
        /// Throws unless the frozen config is matchmade and launchable. In each pass, every
        /// destination seat that is not yet served and whose retry cadence allows it gets its
        /// loadouts, a completeness check and then MATCH_START; a success marks the seat served.
        /// Returns whether the broadcast is finished.
        /// </summary>
        private static bool DiffuserMatchStartMatchmade(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig,
            MatchmadeLobbyState matchmadeLobby,
            byte destinataires)
        {
            if (frozenConfig == null || !frozenConfig.Matchmade ||
                !OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig))
            {
                throw new InvalidOperationException("MATCH_START matchmade requires a frozen backend roster.");
            }

            int tentatives = 0;
            // The time and grace state are read once, so every peer in this pass is judged against
            // the same instant.
            double now = matchmadeLobby.NowSeconds;
            bool withinGrace = matchmadeLobby.IsWithinStartGrace;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null || peer.Slot < 0 || (destinataires & (1 << peer.Slot)) == 0)
                    continue;
                if (matchmadeLobby.EstServi(peer.Slot))
                    continue;
                if (!MatchmadeLobbyPolicy.ShouldRetryDuringLaunchGrace(
                    withinGrace, now, peer.LaunchRetryLastAttemptSeconds))
                {
                    continue;
                }

                // The attempt time and counter are updated before the attempt, so a failed attempt
                // also paces the next retry and appears in the retry logs.
                peer.LaunchRetryLastAttemptSeconds = now;
                peer.LaunchRetryAttempts++;
                tentatives++;
                if (!DeliverSeatLoadouts(owner, peer, matchmadeLobby, false))
                {
                    NoterLEchecDuLancement(peer, "pair-relache-pendant-la-livraison-des-tenues");
                    continue;
                }

                // MATCH_START is withheld until the policy reports the loadouts complete; the
                // delivered mask is logged with the cause.
                if (!MatchmadeLobbyPolicy.AreLoadoutsFullyDelivered(
                    peer.LoadoutSeatsDelivered, matchmadeLobby.Roster.SeatCount))
                {
                    NoterLEchecDuLancement(peer, "tenues-incompletes,masque=" +
                        peer.LoadoutSeatsDelivered.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                int utpStatus;
                string sendStage;
                var result = EnvoyerMatchStart(owner, peer, frozenConfig, false, out utpStatus, out sendStage);
                if (result == LobbySendResult.Sent)
                {
                    matchmadeLobby.MarquerSiegeServi(peer.Slot);
                    CloreLeJournalDuLancement(peer, "servi");
                    continue;
                }

                NoterLEchecDuLancement(peer, result + ",stage=" + sendStage + ",status=" +
                    PlayableOnlineBackpressurePolicy.DescribeUtpStatus(utpStatus));
                // Only an unreachable peer is released. Other failures keep the seat open for a
                // later pass within the grace window.
                if (result == LobbySendResult.PeerUnreachable)
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchStart);
            }

            // Sends are flushed once per pass, and only when at least one attempt was made.
            if (tentatives > 0 && owner != null)
                owner.FlushSend();

            // Completion depends on the destinations, the served mask and whether the grace window
            // is still open. MarquerLeVerdictUneFois gates the closing logs and the summary, so
            // calls made after the finish do not repeat them.
            bool terminee = MatchmadeLobbyPolicy.LaDiffusionEstTerminee(
                destinataires, matchmadeLobby.SiegesDejaServis, matchmadeLobby.IsWithinStartGrace);
            if (terminee && matchmadeLobby.MarquerLeVerdictUneFois())
            {
                for (int index = 0; index < peers.Length; index++)
                {
                    var peer = peers[index];
                    if (peer == null || peer.Slot < 0 || (destinataires & (1 << peer.Slot)) == 0)
                        continue;
                    if (!matchmadeLobby.EstServi(peer.Slot))
                        CloreLeJournalDuLancement(peer, "non-servi");
                }

                // nonServis is the destinations without the served seats; for example,
                // destinations 0b0111 with served 0b0101 log nonServis=2.
                Debug.Log("[SOLVEDEXNet] MATCHMADE_MATCH_START_BROADCAST roster=" + frozenConfig.ActorCount +
                    " destinataires=" + destinataires +
                    " servis=" + matchmadeLobby.SiegesDejaServis +
                    " nonServis=" + (byte)(destinataires & ~matchmadeLobby.SiegesDejaServis) +
                    " cause=" + (matchmadeLobby.IsWithinStartGrace ? "tous-servis" : "grace-expiree") +
                    " detail=[" + DecrireLesEchecsDuLancement(peers, destinataires, matchmadeLobby) + "]");
            }

            return terminee;
        }

        /// <summary>
        /// Human seats are exactly the seats MATCH_START reached. If none was reached, both masks
        /// are zero and false is returned. Otherwise the AI mask is derived from the occupied mask
        /// and the human mask, and true is returned.
        /// </summary>
        private static bool TrancherLeLancementMatchmade(
            MatchmadeLobbyState matchmadeLobby,
            PlayableOnlineCustomGameSnapshot frozenMatchmade,
            byte destinataires,
            out byte humanSeatMask,
            out byte aiSeatMask)
        {
            humanSeatMask = matchmadeLobby.SiegesDejaServis;
            if (humanSeatMask == 0)
            {
                aiSeatMask = 0;
                return false;
            }

            aiSeatMask = MatchmadeLobbyPolicy.ComputeAiSeatMask(frozenMatchmade.OccupiedMask, humanSeatMask);
            // This line is logged only for rosters with personas, and shows which persona seats
            // ended up as no-shows next to the seated humans.
            if (matchmadeLobby.Roster != null && matchmadeLobby.Roster.HasPersonas)
            {
                Debug.Log("[SOLVEDEXNet] MATCHMADE_LAUNCH_PERSONA_SEATS personaMask=" +
                    matchmadeLobby.Roster.PersonaSeatMask +
                    " noShowMask=" + MatchmadeLobbyPolicy.ComputeNoShowMask(
                        frozenMatchmade.OccupiedMask, humanSeatMask, matchmadeLobby.Roster.PersonaSeatMask) +
                    " humanSeatMask=" + humanSeatMask +
                    " arrives=" + matchmadeLobby.FauxProfilsArrives);
            }

            return true;
        }

        /// <summary>
        /// The last cause is always overwritten, but the opened warning is logged only on the first
        /// failure of a retry episode. For example, a peer that fails five times logs one opened
        /// line, carrying the attempt count at that first failure.
        /// </summary>
        private static void NoterLEchecDuLancement(ServerPeer peer, string cause)
        {
            peer.LaunchRetryLastCause = cause;
            if (peer.LaunchRetryOpenedLogged)
                return;

            peer.LaunchRetryOpenedLogged = true;
            Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_LAUNCH_RETRY_OPENED slot=" + peer.Slot +
                " essai=" + peer.LaunchRetryAttempts + " cause=" + cause +
                " action=rejeu-cadence-50ms-jusqu-a-la-fin-de-la-grace");
        }

        /// <summary>
        /// Logs only if an episode was opened, so a seat served on its first try produces no retry
        /// lines. Clearing the flag lets a later failure open a new episode.
        /// </summary>
        private static void CloreLeJournalDuLancement(ServerPeer peer, string issue)
        {
            if (!peer.LaunchRetryOpenedLogged)
                return;

            peer.LaunchRetryOpenedLogged = false;
            Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_LAUNCH_RETRY_CLOSED slot=" + peer.Slot +
                " issue=" + issue + " essais=" + peer.LaunchRetryAttempts +
                " derniereCause=" +
                (string.IsNullOrEmpty(peer.LaunchRetryLastCause) ? "aucune" : peer.LaunchRetryLastCause));
        }

        /// <summary>
        /// Lists destination seats not yet served as space-separated slotN:essais=X,cause=Y
        /// entries, such as slot2:essais=3,cause=tenues-incompletes,masque=1, or gives aucun when
        /// every destination was served.
        /// </summary>
        private static string DecrireLesEchecsDuLancement(
            ServerPeer[] peers,
            byte destinataires,
            MatchmadeLobbyState matchmadeLobby)
        {
            string detail = string.Empty;
            for (int index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer == null || peer.Slot < 0 || (destinataires & (1 << peer.Slot)) == 0)
                    continue;
                if (matchmadeLobby.EstServi(peer.Slot))
                    continue;

                detail = detail + (detail.Length == 0 ? string.Empty : " ") +
                    "slot" + peer.Slot.ToString(CultureInfo.InvariantCulture) +
                    ":essais=" + peer.LaunchRetryAttempts.ToString(CultureInfo.InvariantCulture) +
                    ",cause=" +
                    (string.IsNullOrEmpty(peer.LaunchRetryLastCause) ? "aucune" : peer.LaunchRetryLastCause);
            }

            return detail.Length == 0 ? "aucun" : detail;
        }
    }
}
