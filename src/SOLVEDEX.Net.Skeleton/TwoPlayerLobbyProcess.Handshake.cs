/*
 * Runs both sides of the lobby handshake and match start for a two-player lobby process. On the
 * server, admissions pass through JoinAdmissionHandshake and AssignLobbySlot, which seats the
 * peer, sends ServerHello and SlotAssigned and then spreads the new roster. StartMatch is then
 * called repeatedly to deliver MATCH_START to each seated peer within a per-peer grace window. On
 * the client, RunClientHandshake polls until it holds a hello, a slot and a roster snapshot, then
 * hands off to RunClientLobby. That method handles ready, ping and match start, then either passes
 * control to a runtime handoff or finishes through SendCloseAndWait. ConsumeAdmissionReplay lets
 * the later client loops absorb repeated hello and slot messages.
 */
using System;
using System.Diagnostics;

using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

using Unity.Collections;
using Unity.Networking.Transport;

using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton;

internal static partial class TwoPlayerLobbyProcess
{
    /// <summary>
    /// Each call makes at most one send attempt per undelivered peer and returns a byte mask of
    /// slots served so far. While HasPendingCustomStart is still true it returns before the summary
    /// logs, so those logs appear only once every eligible peer has been delivered or dropped.
    /// </summary>
    private static byte StartMatch(
        UtpDriverOwner owner,
        ServerPeer[] peers,
        PlayableOnlineCustomGameSnapshot frozenConfig)
    {
        // The launch check comes before any peer flag is touched, so a refused config leaves all
        // per-peer start state unchanged.
        if (!OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig))
        {
            throw new InvalidOperationException("MATCH_START custom-game is not launchable.");
        }

        int ready = 0;
        byte mask = 0;
        int queued = 0;
        string detail = string.Empty;
        // Peers with no slot, or already being released or disconnected, are skipped and count
        // neither as ready nor as pending. This is the same filter HasPendingCustomStart uses.
        for (int i = 0; i < peers.Length; i++)
        {
            ServerPeer peer = peers[i];
            if (peer == null || peer.Slot < 0 || peer.ReleaseRequested || peer.DisconnectScheduled)
            {
                continue;
            }
            // Already-served peers add their bit again on every call, because the mask is rebuilt
            // from zero each time. For example, with slots 0 and 3 delivered the mask is 0b1001,
            // which is 9.
            if (peer.CustomMatchStartDelivered)
            {
                mask |= (byte)(1 << peer.Slot);
                ready++;
                continue;
            }

            // The grace deadline and the retry pacing both use this peer's own ProducerNowSeconds
            // clock.
            double now = peer.ProducerNowSeconds;
            // The first attempt arms a 2-second grace window. For example, with now=10.0 the
            // deadline becomes 12.0, and any call at 12.0 or later drops the peer instead of
            // sending.
            if (!peer.CustomMatchStartAttempted)
            {
                peer.CustomMatchStartAttempted = true;
                peer.CustomMatchStartDeadlineSeconds = now + 2d;
            }
            // A peer whose grace has run out is released and its launch journal closed. It never
            // adds a bit to the mask.
            if (now >= peer.CustomMatchStartDeadlineSeconds)
            {
                RequestRelease(peer, "match-start-grace-expired", false);
                CloreLeJournalDuLancement(peer, "non-servi-custom");
                continue;
            }

            // Retry pacing is left to the policy. When it declines, the peer stays pending without
            // being counted in queued.
            if (!MatchmadeLobbyPolicy.ShouldRetryDuringLaunchGrace(
                true,
                now,
                peer.LaunchRetryLastAttemptSeconds))
            {
                continue;
            }
            // The attempt time is stamped before sending, so a failed send still waits for the
            // next retry window rather than retrying on the next call.
            peer.LaunchRetryLastAttemptSeconds = now;
            peer.LaunchRetryAttempts++;
            queued++;
            // The status and stage outputs are only used to build the failure detail below.
            LobbySendResult messageResult = EnvoyerMatchStart(
                owner,
                peer,
                frozenConfig,
                false,
                out int status,
                out string stage);
            if (messageResult != LobbySendResult.Sent)
            {
                // The detail string grows across every failing peer in this call and is reused in
                // the incomplete-start warning further down.
                detail += " slot=" + peer.Slot.ToString()
                    + ",cause=" + messageResult.ToString()
                    + ",stage=" + stage
                    + ",status="
                    + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status);
                NoterLEchecDuLancement(peer, detail);
                // Only PeerUnreachable releases the peer at once. Other failures leave it pending
                // so it can be retried until its deadline.
                if (messageResult == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchStart);
                }
                continue;
            }
            // Marking delivery here stops later calls from sending MATCH_START again. On those
            // calls this peer is only counted into the mask.
            peer.CustomMatchStartDelivered = true;
            mask |= (byte)(1 << peer.Slot);
            ready++;
            CloreLeJournalDuLancement(peer, "servi-custom");
        }
        // One flush covers every send queued in the loop. queued counts attempts, so failed sends
        // also trigger the flush.
        if (queued > 0)
        {
            owner.FlushSend();
        }
        if (HasPendingCustomStart(peers))
        {
            return mask;
        }

        // Missing slots are the occupied bits not in the delivered mask. For example, occupied
        // 0b0111 (7) and delivered 0b0011 (3) give 7 & ~3 = 4, which is slot 2.
        if (ready != frozenConfig.ActorCount)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] MATCH_START incomplet : cause=destinataire-manquant"
                + " attendu=" + frozenConfig.ActorCount.ToString()
                + " recu=" + ready.ToString()
                + " slotsManquants="
                + (frozenConfig.OccupiedMask & ~mask).ToString()
                + " deliveredMask=" + mask.ToString()
                + " revision=" + frozenConfig.Revision.ToString()
                + " detail=[" + detail + "]"
                + " action=grace-terminee-non-servis-en-ia");
        }

        // The frozen config and the result are logged only once, after no eligible peer remains
        // pending.
        Debug.Log(
            "[SOLVEDEXNet] MATCH_CONFIG_FROZEN"
            + " revision=" + frozenConfig.Revision.ToString()
            + " mapId=" + frozenConfig.MapId.ToString()
            + " scoreGoal=" + frozenConfig.ScoreGoal.ToString()
            + " teamCount=" + frozenConfig.TeamCount.ToString()
            + " populatedTeams=" + frozenConfig.PopulatedTeamCount.ToString()
            + " roster=" + FormatRoster(frozenConfig)
            + " readyMask=" + frozenConfig.ReadyMask.ToString()
            + " occupiedMask=" + frozenConfig.OccupiedMask.ToString());
        Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START_BROADCAST roster=" + frozenConfig.ActorCount.ToString() +
            " ready=" + ready.ToString());
        Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START side=server ready=" + ready.ToString());
        return mask;
    }

    /// <summary>
    /// Uses the same eligibility filter as StartMatch and returns true as soon as one eligible peer
    /// lacks delivery. An empty or fully released array gives false.
    /// </summary>
    private static bool HasPendingCustomStart(ServerPeer[] peers)
    {
        for (int i = 0; i < peers.Length; i++)
        {
            ServerPeer peer = peers[i];
            if (peer != null && peer.Slot >= 0 && !peer.ReleaseRequested
                && !peer.DisconnectScheduled && !peer.CustomMatchStartDelivered)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Wraps the server's lobby state in a LobbyAdmissionConnection and lets JoinAdmissionHandshake
    /// interpret the message. The message is passed as its byte value, and the reader is passed by
    /// ref so that reads advance the caller's reader.
    /// </summary>
    private static void ProcessClientHello(
        UtpDriverOwner owner,
        ServerPeer[] peers,
        ServerPeer peer,
        byte protocolVersion,
        int[] assignmentCounts,
        ServerCustomGameState customGame,
        JoinAdmissionRegistry admissionRegistry,
        byte[] catalogFingerprint,
        MatchmadeLobbyState matchmadeLobby,
        ref DataStreamReader reader,
        LobbyMessage message)
    {
        var admission = new LobbyAdmissionConnection(
            owner,
            peers,
            peer,
            protocolVersion,
            assignmentCounts,
            customGame,
            matchmadeLobby);
        JoinAdmissionHandshake.Process(
            ref admission,
            admissionRegistry,
            protocolVersion,
            catalogFingerprint,
            (byte)message,
            ref reader);
    }

    /// <summary>
    /// A null peer returns false without touching the registry. Otherwise a two-argument admission
    /// connection is enough for the expiry check.
    /// </summary>
    private static bool ExpireAdmissionIfNeeded(
        UtpDriverOwner owner,
        ServerPeer peer,
        JoinAdmissionRegistry admissionRegistry)
    {
        if (peer == null)
        {
            return false;
        }

        var admission = new LobbyAdmissionConnection(owner, peer);
        return JoinAdmissionHandshake.ExpireIfNeeded(ref admission, admissionRegistry);
    }

    /// <summary>
    /// Seating comes first, then the revision bump and the two admission messages, then the roster
    /// broadcast. In a matchmade lobby the delivery state is also reset so loadout, appearance and
    /// rewards are sent again to the new link.
    /// </summary>
    private static void AssignLobbySlot(
        UtpDriverOwner owner,
        ServerPeer[] peers,
        ServerPeer peer,
        byte protocolVersion,
        int[] assignmentCounts,
        ServerCustomGameState customGame,
        MatchmadeLobbyState matchmadeLobby)
    {
        int index;
        // En matchmade, une place n'est pas gagnee en premier arrivant :
        // seul un compte present dans le roster obtient son siege nominatif.
        if (matchmadeLobby != null)
        {
            // A peer with no Admission looks up its seat with a null account id, and the roster
            // lookup decides the outcome.
            string matchmadeAccountId = peer.Admission == null ? null : peer.Admission.AccountId;
            if (!matchmadeLobby.Roster.TryFindSeat(matchmadeAccountId, out index))
            {
                Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_ADMISSION_REFUSED reason=compte-hors-roster");
                RejectAdmission(owner, peer, JoinAdmissionReason.RejoinNotParticipant);
                return;
            }

            // Only a different live peer in the seat causes a refusal. The same peer admitted
            // again keeps its seat, and a peer being released or disconnected does not block it.
            ServerPeer seated = FindSeatedPeer(peers, index);
            if (seated != null && seated != peer)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] MATCHMADE_ADMISSION_REFUSED seat=" + index.ToString()
                    + " reason=siege-deja-occupe");
                RejectAdmission(owner, peer, JoinAdmissionReason.RejoinSeatBusy);
                return;
            }
        }
        else
        {
            // Custom lobbies take the first free slot from FindFreeSlot.
            index = FindFreeSlot(peers);
        }

        // A negative index, as FindFreeSlot gives when no slot is free, is refused with
        // RejoinCapacity before any state changes.
        if (index < 0)
        {
            RejectAdmission(owner, peer, JoinAdmissionReason.RejoinCapacity);
            return;
        }
        // The revision is advanced before CreateSnapshot below, so the broadcast roster already
        // carries the new revision and seat.
        peer.Slot = index;
        assignmentCounts[index]++;
        customGame.AdvanceRevision();
        // Both admission messages are always attempted. Their results are only checked together
        // afterwards, and only PeerUnreachable is acted on.
        LobbySendResult hello = SendMessage(
            owner,
            peer.Connection,
            LobbyMessage.ServerHello,
            protocolVersion,
            0,
            0,
            null);
        LobbySendResult slotAssigned = SendMessage(
            owner,
            peer.Connection,
            LobbyMessage.SlotAssigned,
            (byte)index,
            0,
            0,
            null);
        // If either message found the peer unreachable, the peer is released. The roster broadcast
        // below still runs.
        if (hello == LobbySendResult.PeerUnreachable
            || slotAssigned == LobbySendResult.PeerUnreachable)
        {
            ReleaseUnreachablePeer(peer, LobbyMessage.ServerHello);
        }
        // The last argument tells the broadcast whether the lobby is matchmade.
        DiffuserLeRosterApresAdmission(
            owner,
            peers,
            peer,
            customGame.CreateSnapshot(peers),
            matchmadeLobby != null);
        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=server version=" + protocolVersion.ToString() +
            " pipeline=ControlReliable");
        Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_ASSIGNED side=server slot=" + index.ToString());
        Debug.Log("[SOLVEDEXNet] SKELETON_ROSTER_JOIN slot=" + index.ToString() + " count=" + CountRoster(peers).ToString());
        if (peer.Admission != null)
        {
            Debug.Log(
                "[SOLVEDEXNet] SKELETON_SEAT_NAME slot=" + index.ToString()
                + " disposition=" + peer.Admission.DisplayNameDisposition);
        }
        if (matchmadeLobby != null)
        {
            // L'horloge de lancement part a la premiere admission effective.
            matchmadeLobby.AnchorOnFirstAdmission();
            matchmadeLobby.RetenirLeNomSigne(
                index,
                peer.Admission == null ? null : peer.Admission.DisplayName);
            // The presentation and loadout last-attempt times are reset to negative infinity, the
            // same as a peer that was never attempted.
            peer.PresentationAcknowledged = false;
            peer.PresentationLastAttemptSeconds = double.NegativeInfinity;
            // Une admission remet la confirmation a zero : le loadout, l'apparence
            // et les recompenses sont redistribues au nouveau lien.
            peer.LoadoutSeatsDelivered = 0;
            peer.AppearanceSeatsSent = 0;
            peer.RewardsSeatsSent = 0;
            peer.LoadoutLastAttemptSeconds = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Returns the first peer in the given slot that is neither being released nor scheduled to
    /// disconnect, or null if there is none. This is how a departing peer's seat can be taken
    /// again.
    /// </summary>
    private static ServerPeer FindSeatedPeer(ServerPeer[] peers, int slot)
    {
        for (int i = 0; i < peers.Length; i++)
        {
            ServerPeer peer = peers[i];
            if (peer != null && peer.Slot == slot && !peer.ReleaseRequested && !peer.DisconnectScheduled)
            {
                return peer;
            }
        }

        return null;
    }

    /// <summary>
    /// Wraps the peer in the short admission connection so that JoinAdmissionHandshake sends the
    /// refusal with the given reason.
    /// </summary>
    private static void RejectAdmission(UtpDriverOwner owner, ServerPeer peer, JoinAdmissionReason reason)
    {
        var admission = new LobbyAdmissionConnection(owner, peer);
        JoinAdmissionHandshake.Reject(ref admission, reason);
    }

    /// <summary>
    /// Returns an exit code. The loop finishes only when a matching ServerHello, a valid slot and a
    /// roster snapshot are all held, and it fails on disconnect, rejection or
    /// HandshakeTimeoutMilliseconds.
    /// </summary>
    private static int RunClientHandshake(
        UtpDriverOwner owner,
        NetworkConnection connection,
        byte protocolVersion,
        ClientBehavior behavior,
        int maximumCastIndex,
        byte[] catalogFingerprint)
    {
        bool serverHelloReceived = false;
        int slot = -1;
        PlayableOnlineCustomGameSnapshot customGame = null;
        Stopwatch timeout = Stopwatch.StartNew();
        // Hello retries start at 250 ms and are then spaced 250 ms apart, roughly at 250, 500 and
        // 750 ms elapsed, for as long as the hello or slot is missing. The attempt counter starts
        // at 1.
        long nextHelloRetryMilliseconds = 250;
        int helloAttempts = 1;
        DataStreamReader reader = default;
        NetworkPipeline pipeline = default;
        while (timeout.ElapsedMilliseconds < HandshakeTimeoutMilliseconds)
        {
            owner.Pump();
            NetworkEvent.Type eventType;
            // All queued events for this connection are drained on each pump before the completion
            // check.
            while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline))
                != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    LogDisconnect("client", slot, "transport-event-before-slot");
                    return FailureExitCode;
                }
                // Events other than Data and Disconnect are ignored during the handshake.
                if (eventType != NetworkEvent.Type.Data)
                {
                    continue;
                }

                LobbyMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                if (message == LobbyMessage.ServerHello)
                {
                    RequireLength(reader, 2, message);
                    // A version mismatch throws instead of returning FailureExitCode. A repeated
                    // matching hello is accepted and logged only once.
                    if (reader.ReadByte() != protocolVersion)
                    {
                        throw new InvalidOperationException("ServerHello is invalid.");
                    }
                    if (!serverHelloReceived)
                    {
                        serverHelloReceived = true;
                        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=client version=" + protocolVersion.ToString() +
                            " pipeline=ControlReliable");
                    }
                }
                else if (message == LobbyMessage.SlotAssigned)
                {
                    RequireLength(reader, 2, message);
                    int received = reader.ReadByte();
                    // The slot must be in 0..5. A later, different slot replaces the earlier one
                    // and is logged with its previous value.
                    if (received < 0 || received >= 6)
                    {
                        throw new InvalidOperationException("SlotAssigned is invalid.");
                    }
                    if (slot != received)
                    {
                        int previous = slot;
                        slot = received;
                        Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_ASSIGNED slot=" + slot.ToString() +
                            " previous=" + previous.ToString());
                    }
                }
                else if (message == LobbyMessage.VersionRejected)
                {
                    RequireLength(reader, 3, message);
                    // VersionRejected carries the server's version byte followed by the client's.
                    int serverVersion = reader.ReadByte();
                    int clientVersion = reader.ReadByte();
                    Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED side=client expected=" +
                        serverVersion.ToString() + " received=" + clientVersion.ToString() + " action=refused");
                    return FailureExitCode;
                }
                else if (message == LobbyMessage.CatalogRejected)
                {
                    RequireLength(reader, 1, message);
                    Debug.LogWarning("[SOLVEDEXNet] SKELETON_CATALOG_REJECTED side=client action=refused");
                    return FailureExitCode;
                }
                else if (message == LobbyMessage.RosterSnapshot)
                {
                    // Snapshots can arrive before or after the slot. AcceptCustomGameSnapshot
                    // decides which one is kept.
                    PlayableOnlineCustomGameSnapshot snapshot = ReadCustomGameSnapshot(ref reader, message, false, maximumCastIndex);
                    AcceptCustomGameSnapshot(ref customGame, snapshot);
                }
                else
                {
                    // Any other message type is treated as a protocol error and throws.
                    throw new InvalidOperationException("Unexpected client handshake message " + message.ToString() + ".");
                }
            }

            // Completion is checked after the drain, so a hello, slot and snapshot that arrive in
            // the same pump finish the handshake in that iteration.
            if (serverHelloReceived && slot >= 0 && customGame != null)
            {
                if (behavior == ClientBehavior.LeaveBeforeReady)
                {
                    Debug.Log("[SOLVEDEXNet] SKELETON_LEAVE_BEFORE_READY slot=" + slot.ToString());
                    // Leaving before ready closes at once with a heartbeat count of 0.
                    return SendCloseAndWait(owner, connection, protocolVersion, slot, 0);
                }

                int requiredExpectedSeats = ExpectedLobbySeats;
                // The selection is always sent, but READY only goes out when the expected-seats
                // policy allows launch. Otherwise RunClientLobby gets readySent=false and may send
                // READY later as a deferred send.
                bool launchReady = OnlineLobbyExpectedSeatsPolicy.AllowsLaunch(
                    requiredExpectedSeats, customGame);
                // The requested cast equals the slot number and the hat is 0.
                int requestedCast = slot, requestedHat = 0;
                LobbySendResult selection = SendSelectionUpdate(
                    owner,
                    connection,
                    slot,
                    requestedCast,
                    requestedHat);
                RequireSent(selection, LobbyMessage.SelectionUpdate);
                if (launchReady)
                {
                    LobbySendResult initialReady = SendReadyUpdate(owner, connection, slot, true);
                    RequireSent(initialReady, LobbyMessage.Ready);
                }
                // One flush sends the selection and the optional READY together.
                owner.FlushSend();
                Debug.Log("[SOLVEDEXNet] SKELETON_SELECTION_SENT slot=" + slot.ToString()
                    + " cast=" + requestedCast.ToString() + " hat=" + requestedHat.ToString());
                if (launchReady)
                {
                    Debug.Log("[SOLVEDEXNet] SKELETON_READY_SENT slot=" + slot.ToString());
                }
                else
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] SKELETON_READY_WITHHELD slot=" + slot.ToString()
                        + " expectedSeats=" + requiredExpectedSeats.ToString()
                        + " actorCount=" + customGame.ActorCount.ToString());
                }
                return RunClientLobby(
                    owner,
                    connection,
                    protocolVersion,
                    slot,
                    behavior,
                    customGame,
                    launchReady,
                    maximumCastIndex);
            }

            // Retries happen only while the hello or slot is missing. A missing snapshot alone
            // does not resend ClientHello.
            if (!serverHelloReceived || slot < 0)
            {
                if (timeout.ElapsedMilliseconds >= nextHelloRetryMilliseconds)
                {
                    helloAttempts++;
                    RequireSent(SendMessage(
                        owner,
                        connection,
                        LobbyMessage.ClientHello,
                        protocolVersion,
                        0,
                        0,
                        catalogFingerprint), LobbyMessage.ClientHello);
                    owner.FlushSend();
                    nextHelloRetryMilliseconds += 250;
                    Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_RETRY side=client attempt=" + helloAttempts.ToString());
                }
            }
            // The 1 ms sleep keeps the polling loop from spinning between pumps.
            System.Threading.Thread.Sleep(1);
        }

        Debug.LogWarning("[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=client timeoutMs=" +
            HandshakeTimeoutMilliseconds.ToString());
        return FailureExitCode;
    }

    /// <summary>
    /// Runs the client lobby until the match starts, then either hands off or counts post-match
    /// heartbeats and closes. Any disconnect, silence timeout or scenario timeout returns
    /// FailureExitCode.
    /// </summary>
    private static int RunClientLobby(
        UtpDriverOwner owner,
        NetworkConnection connection,
        byte protocolVersion,
        int slot,
        ClientBehavior behavior,
        PlayableOnlineCustomGameSnapshot lobbySnapshot,
        bool readySent,
        int maximumCastIndex)
    {
        // Nonces start at 1 because a pendingNonce of 0 means no ping is outstanding.
        uint nextNonce = 1;
        uint pendingNonce = 0;
        int heartbeats = 0;
        int requiredHeartbeats = behavior == ClientBehavior.HoldAfterMatch
            ? HeldPostMatchHeartbeats
            : NormalPostMatchHeartbeats;
        bool matchStarted = false;
        // Tracks whether this seat's READY has been sent but not yet seen as ready in a roster
        // snapshot.
        bool ownReadyInFlight = readySent;
        PlayableOnlineCustomGameSnapshot matchStartSnapshot = null;
        MatchTuningV28 receivedMatchTuning = MatchTuningV28.Base;
        long nextPingMilliseconds = 0;
        var stopwatch = Stopwatch.StartNew();
        // This stopwatch is restarted on every data message, so it measures silence against
        // PeerTimeoutMilliseconds.
        var oneHeartbeat = Stopwatch.StartNew();
        int scenarioTimeoutMilliseconds = PlayableOnlineHandoff.IsArmed
            ? PlayableScenarioTimeoutMilliseconds
            : ScenarioTimeoutMilliseconds;
        DataStreamReader reader = default;
        NetworkPipeline pipeline = default;
        while (stopwatch.ElapsedMilliseconds < scenarioTimeoutMilliseconds)
        {
            // Both flags are reset on every outer iteration, so only the last roster snapshot
            // drained in this pump decides what is sent.
            bool launchOrderRequested = false;
            bool readyMustBeReasserted = false;
            owner.Pump();
            NetworkEvent.Type eventType;
            while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline))
                != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    LogDisconnect("client", slot, "transport-event");
                    return FailureExitCode;
                }
                if (eventType != NetworkEvent.Type.Data)
                {
                    continue;
                }

                oneHeartbeat.Restart();
                LobbyMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                // Repeated ServerHello and SlotAssigned messages are consumed here and can update
                // the slot.
                if (ConsumeAdmissionReplay(ref reader, message, protocolVersion, ref slot))
                {
                    continue;
                }

                if (message == LobbyMessage.RosterSnapshot)
                {
                    PlayableOnlineCustomGameSnapshot snapshot = ReadCustomGameSnapshot(ref reader, message, false, maximumCastIndex);
                    AcceptCustomGameSnapshot(ref lobbySnapshot, snapshot);
                    // One READY of this seat in flight at a time; the snapshot where it lands may
                    // already have started the match, so it is no launch order.
                    bool ownReadyLanded = ownReadyInFlight && lobbySnapshot.IsReady(slot);
                    // Once a snapshot shows this seat as ready, the in-flight flag is cleared, and
                    // that snapshot cannot trigger a launch order.
                    ownReadyInFlight &= !ownReadyLanded;
                    bool expectedSeatsReached = OnlineLobbyExpectedSeatsPolicy.AllowsLaunch(
                        ExpectedLobbySeats, lobbySnapshot);
                    // READY is re-sent when seats are reached, a selection exists, the snapshot
                    // shows not ready and no READY is in flight. This happens, for example, after
                    // a roster change has cleared the ready bit.
                    readyMustBeReasserted = expectedSeatsReached
                        && lobbySnapshot.HasSelection(slot) && !lobbySnapshot.IsReady(slot)
                        && !ownReadyInFlight;
                    // A launch order is a further READY, sent only when no reassertion is needed
                    // and the launch policy lets this slot order a launch.
                    launchOrderRequested = !ownReadyLanded && !readyMustBeReasserted
                        && OnlineLobbyLaunchPolicy.CanOrderLaunch(slot, lobbySnapshot)
                        && expectedSeatsReached;
                }
                else if (message == LobbyMessage.Pong)
                {
                    // The Pong must echo the outstanding nonce. A Pong with nothing pending, or
                    // with another nonce, throws.
                    RequireLength(reader, 5, message);
                    uint receivedNonce = reader.ReadUInt();
                    if (pendingNonce == 0 || receivedNonce != pendingNonce)
                    {
                        throw new InvalidOperationException("Pong does not match the pending Ping.");
                    }
                    pendingNonce = 0;
                    // The next ping is scheduled one interval after this Pong arrives, not after
                    // the previous ping was sent.
                    nextPingMilliseconds =
                        stopwatch.ElapsedMilliseconds
                        + HeartbeatIntervalMilliseconds;
                    // Heartbeats count only after MatchStart, so lobby-phase pongs do not count
                    // toward the close threshold.
                    if (matchStarted)
                    {
                        heartbeats++;
                    }
                    if (NetVerboseLogging.Enabled)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=client slot=" + slot.ToString() +
                            " sequence=" + receivedNonce.ToString() + " phase=" + (matchStarted ? "post-match" : "lobby") +
                            " pipeline=ControlReliable");
                    }
                }
                else if (message == LobbyMessage.MatchTuning)
                {
                    // A tuning message that fails to read falls back to Base instead of aborting.
                    // A later valid message overwrites it.
                    if (MatchTuningWireV28.TryRead(
                        ref reader,
                        out MatchTuningV28 received,
                        out string rejection))
                    {
                        receivedMatchTuning = received;
                    }
                    else
                    {
                        receivedMatchTuning = MatchTuningV28.Base;
                        Debug.LogWarning(
                            "[SOLVEDEXNet] SKELETON_MATCH_TUNING_REFUSED side=client slot=" + slot.ToString()
                            + " reason=" + rejection + " action=base");
                    }
                }
                else if (message == LobbyMessage.MatchStart)
                {
                    // The snapshot is read before the duplicate check. The payload must equal the
                    // last roster snapshot received, or the client throws.
                    PlayableOnlineCustomGameSnapshot snapshot = ReadCustomGameSnapshot(ref reader, message, true, maximumCastIndex);
                    if (matchStarted)
                    {
                        throw new InvalidOperationException("Duplicate MatchStart.");
                    }
                    if (lobbySnapshot == null || !lobbySnapshot.HasSameContent(snapshot))
                    {
                        throw new InvalidOperationException(
                            "MatchStart does not match the last authoritative roster snapshot.");
                    }
                    matchStartSnapshot = snapshot;
                    matchStarted = true;
                    // The heartbeat count restarts from zero at match start.
                    heartbeats = 0;
                    // For behaviors that do not hand off, a ping is sent right away if none is
                    // pending and one is due, which starts the post-match heartbeat count.
                    if (behavior != ClientBehavior.RemotePlay
                        && behavior != ClientBehavior.PlayableOnline
                        && pendingNonce == 0
                        && stopwatch.ElapsedMilliseconds >= nextPingMilliseconds)
                    {
                        pendingNonce = nextNonce++;
                        RequireSent(SendMessage(owner, connection, LobbyMessage.Ping, 0, 0, pendingNonce, null),
                            LobbyMessage.Ping);
                        owner.FlushSend();
                    }
                    Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START_RECEIVED slot=" + slot.ToString());
                    Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START side=client slot=" + slot.ToString());
                }
                else if (OnlineRuntimeHandoffWindowPolicy.ShouldTolerateInLobby(
                    (byte)message,
                    matchStarted))
                {
                    RequireLength(reader, 5, message);
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_RUNTIME_LEADER_TOLERATED slot=" + slot.ToString()
                        + " type=" + ((byte)message).ToString());
                }
                else
                {
                    throw new InvalidOperationException("Unexpected client lobby message " + message.ToString() + ".");
                }
            }

            // Reassertion takes precedence over a launch order in the same iteration. Both send
            // READY, and both are skipped once the match has started.
            if (!matchStarted && readyMustBeReasserted)
            {
                LobbySendResult ready = SendReadyUpdate(owner, connection, slot, true);
                RequireSent(ready, LobbyMessage.Ready);
                owner.FlushSend();
                ownReadyInFlight = true;
                // readySent separates the first, deferred READY from a re-send of one already
                // sent.
                if (readySent)
                {
                    Debug.Log("[SOLVEDEXNet] SKELETON_READY_REASSERTED slot=" + slot.ToString()
                        + " revision=" + lobbySnapshot.Revision.ToString());
                }
                else
                {
                    readySent = true;
                    Debug.Log("[SOLVEDEXNet] SKELETON_READY_SENT slot=" + slot.ToString()
                        + " deferred=1 revision=" + lobbySnapshot.Revision.ToString()
                        + " actorCount=" + lobbySnapshot.ActorCount.ToString());
                }
            }
            else if (!matchStarted && launchOrderRequested)
            {
                LobbySendResult ready = SendReadyUpdate(owner, connection, slot, true);
                RequireSent(ready, LobbyMessage.Ready);
                owner.FlushSend();
                Debug.Log("[SOLVEDEXNet] SKELETON_LAUNCH_ORDERED slot=" + slot.ToString()
                    + " revision=" + lobbySnapshot.Revision.ToString()
                    + " readyMask=" + lobbySnapshot.ReadyMask.ToString());
            }

            // Both handoff behaviors return here as soon as the match starts, so they never reach
            // heartbeat counting or the close step.
            if (matchStarted && behavior == ClientBehavior.RemotePlay)
            {
                return RemotePlaySliceProcess.RunClient(owner, connection, slot);
            }
            if (matchStarted && behavior == ClientBehavior.PlayableOnline)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_HANDOFF_READY"
                    + " side=client slot=" + slot.ToString());
                return PlayableOnlineHandoff.PublishClient(
                    owner,
                    connection,
                    slot,
                    matchStartSnapshot,
                    receivedMatchTuning);
            }

            // No data for PeerTimeoutMilliseconds ends the client with a heartbeat-timeout
            // failure.
            if (oneHeartbeat.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
            {
                LogDisconnect("client", slot, "heartbeat-timeout");
                return FailureExitCode;
            }
            // For example, once the required post-match count is reached, the client sends Close
            // and returns whatever the close wait returns.
            if (matchStarted && heartbeats >= requiredHeartbeats)
            {
                return SendCloseAndWait(owner, connection, protocolVersion, slot, heartbeats);
            }
            // nextPingMilliseconds starts at 0, so the first ping goes out on the first iteration.
            // After that, only one ping is outstanding at a time.
            if (pendingNonce == 0 && stopwatch.ElapsedMilliseconds >= nextPingMilliseconds)
            {
                pendingNonce = nextNonce++;
                RequireSent(SendMessage(owner, connection, LobbyMessage.Ping, 0, 0, pendingNonce, null),
                    LobbyMessage.Ping);
                owner.FlushSend();
            }
            System.Threading.Thread.Sleep(1);
        }

        Debug.LogWarning("[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=client slot=" + slot.ToString() +
            " timeoutMs=" + scenarioTimeoutMilliseconds.ToString());
        return FailureExitCode;
    }

    /// <summary>
    /// Sends Close, then waits up to PeerTimeoutMilliseconds for CloseAcknowledged. Replayed
    /// admission messages are absorbed, and any other data message throws.
    /// </summary>
    private static int SendCloseAndWait(
        UtpDriverOwner owner,
        NetworkConnection connection,
        byte protocolVersion,
        int slot,
        int heartbeats)
    {
        RequireSent(SendMessage(owner, connection, LobbyMessage.Close, 0, 0, 0, null), LobbyMessage.Close);
        owner.FlushSend();
        var close = Stopwatch.StartNew();
        DataStreamReader reader = default;
        NetworkPipeline pipeline = default;
        while (close.ElapsedMilliseconds < PeerTimeoutMilliseconds)
        {
            owner.Pump();
            NetworkEvent.Type eventType;
            while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline))
                != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    LogDisconnect("client", slot, "transport-event-before-close-ack");
                    return FailureExitCode;
                }
                if (eventType != NetworkEvent.Type.Data)
                {
                    continue;
                }

                LobbyMessage message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                if (ConsumeAdmissionReplay(ref reader, message, protocolVersion, ref slot))
                {
                    continue;
                }

                // The length is checked before the type, so a CloseAcknowledged with the wrong
                // length fails in RequireLength.
                RequireLength(reader, 1, message);
                if (message != LobbyMessage.CloseAcknowledged)
                {
                    throw new InvalidOperationException("Client expected CloseAcknowledged.");
                }
                Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=client slot=" + slot.ToString() +
                    " heartbeats=" + heartbeats.ToString());
                return SuccessExitCode;
            }
            System.Threading.Thread.Sleep(1);
        }

        LogDisconnect("client", slot, "close-ack-timeout");
        return FailureExitCode;
    }

    /// <summary>
    /// Returns true when the message was a replayed ServerHello or SlotAssigned and has been read.
    /// A replayed slot updates the caller's slot by ref, and bad values throw
    /// PeerProtocolException.
    /// </summary>
    private static bool ConsumeAdmissionReplay(
        ref DataStreamReader reader,
        LobbyMessage message,
        byte protocolVersion,
        ref int slot)
    {
        if (message == LobbyMessage.ServerHello)
        {
            RequireLength(reader, 2, message);
            if (reader.ReadByte() != protocolVersion)
            {
                throw new PeerProtocolException("Replayed ServerHello version is invalid.");
            }
            return true;
        }

        if (message == LobbyMessage.SlotAssigned)
        {
            RequireLength(reader, 2, message);
            int received = reader.ReadByte();
            if (received < 0 || received >= 6)
            {
                throw new PeerProtocolException("Replayed SlotAssigned is invalid.");
            }
            if (received != slot)
            {
                int previous = slot;
                slot = received;
                Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_REASSIGNED side=client previous=" + previous.ToString() +
                    " slot=" + slot.ToString());
            }
            return true;
        }

        // Other messages return false without being read, so the caller handles them from the same
        // reader position.
        return false;
    }
}
