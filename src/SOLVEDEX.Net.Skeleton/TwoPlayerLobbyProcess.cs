/*
 * Runs a lobby server and client for up to six peers over a Unity Transport driver that the caller
 * owns. RunServer first checks the hosted-attestation and matchmaking environments and refuses to
 * boot if either is invalid. It then polls in one loop: pump the driver, release finished
 * disconnects, accept or reject connections, process each peer's events, and apply timeouts. When
 * a launch is armed, it either hands the match to PlayableOnlineHandoff, runs the legacy two-peer
 * slice, or closes the lobby. Lobby state lives in locals that are passed by ref to helpers in
 * other parts of this partial class, and the finally blocks tear the driver down only when the
 * handoff has not taken ownership of it. RunClient connects, sends ClientHello on Connect, and
 * continues in RunClientHandshake.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using Unity.Collections;
using Unity.Networking.Transport;

using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton {
    internal static partial class TwoPlayerLobbyProcess {
        /// <summary>
        /// Returns a process exit code. FailureExitCode means boot was refused, the legacy slice
        /// was refused, or the loop timed out. SuccessExitCode means a lobby closed or a test
        /// scenario finished. Otherwise the code comes from PlayableOnlineHandoff.PublishServer or
        /// RemotePlaySliceProcess.RunServer. A failed bind or listen, and an aborted launch on a
        /// corrupt roster, leave as exceptions after the finally block has run.
        /// </summary>
        public static int RunServer(
            UtpDriverOwner owner,
            NetworkEndpoint endpoint,
            byte protocolVersion,
            int maximumCastIndex,
            byte[] catalogFingerprint) {
            // The resolved version replaces the argument, so the per-peer hello checks in
            // ProcessServerEvents compare against the resolved value and not the raw one.
            protocolVersion = ResolveLobbyProtocolVersion(
                protocolVersion);
            // The validated result replaces the parameter. Every later use, including the hello
            // fingerprint attached to the rejoin foundations, therefore sees only the validated
            // value.
            catalogFingerprint = OnlineCastCatalogFingerprint.CopyValidated(
                catalogFingerprint);
            // Six peer entries match the seat capacity logged when listening. A null entry is a
            // free place that AcceptConnections can fill.
            var peers = new ServerPeer[6];
            // Over-capacity or late connections are parked here instead of in peers, so they never
            // take a seat. FinalizeRejectedConnections releases them on a later pass.
            var rejectedConnections = new NetworkConnection[RejectedConnectionCapacity];
            // Counts seat assignments per slot. The reassignment scenario only succeeds when slot
            // 0 was assigned exactly twice and slot 1 never.
            var assignmentCounts = new int[6];
            HostedAttestationEnvironment hostedAttestation
                = HostedAttestationEnvironment.Current;
            // An invalid attestation setup stops the process before anything is bound. The finally
            // block is not reached, because the try starts later.
            if (hostedAttestation.State
                == HostedAttestationArmamentState.Invalid) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] HOSTED_ATTESTATION_BOOT_REFUSED reason="
                    + hostedAttestation.FailureReason);
                return FailureExitCode;
            }
            // The registry exists only when attestation is armed. A null registry is passed to
            // every helper below and means joins are not checked against it.
            JoinAdmissionRegistry admissionRegistry = hostedAttestation.IsArmed
                ? new JoinAdmissionRegistry(hostedAttestation) : null;
            MatchmakingLobbyEnvironment matchmakingEnvironment
                = MatchmakingLobbyEnvironment.Current;
            if (matchmakingEnvironment.State
                == MatchmakingLobbyArmamentState.Invalid) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason="
                    + matchmakingEnvironment.FailureReason);
                return FailureExitCode;
            }
            // Tuning is initialised only after both environment checks have passed.
            PlayableOnlineNetTuningEnvironment.InitializeCurrentProcess();
            // Matchmaking depends on attestation: an armed matchmaking environment with no
            // admission registry refuses to boot.
            if (matchmakingEnvironment.IsArmed
                && admissionRegistry == null) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason=admission-not-armed");
                return FailureExitCode;
            }
            // A matchmade state is seeded with the matchmaking roster and the current catalog
            // slugs. A custom state only receives the cast index bound.
            var state = matchmakingEnvironment.IsArmed
                ? new ServerCustomGameState(maximumCastIndex,
                    matchmakingEnvironment.Roster,
                    OnlineCastCatalogSlugs.Current)
                : new ServerCustomGameState(maximumCastIndex);
            // The lobby mode is read back from the state that was built, and every later branch
            // uses this flag instead of the environment.
            bool matchmadeLobby = state.IsMatchmade;
            // A matchmade lobby can only end through the playable handoff, so it refuses to run
            // without one.
            if (matchmadeLobby
                && !PlayableOnlineHandoff.IsArmed) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] MATCHMADE_BOOT_REFUSED reason=playable-handoff-not-armed");
                return FailureExitCode;
            }
            // Once true, admissions close, vacated seats stop being cleared, and the completion
            // checks below can succeed.
            bool startSent = false;
            // Means a launch is armed but not yet finished. It is used by both matchmade and
            // custom lobbies, and together with startSent it closes admissions.
            bool customLaunchPending = false;
            // Non-null once a custom launch has committed. From then on, every peer is routed to
            // TraiterLesEvenementsDUnPairServi instead of ProcessServerEvents.
            PlayableOnlineCustomGameSnapshot pendingCustomSnapshot = null;
            PlayableOnlineParticipantRoster pendingParticipantRoster = null;
            // These two tables and the occupation byte are filled once, at the custom commit. They
            // are later handed to FigerLesFondationsDuRetour so that rejoining players keep their
            // names and accounts.
            string[] rejoinNames = null;
            string[] rejoinAccounts = null;
            byte rejoinNamesOccupation = 0;
            // Holds the custom lobby departure started at commit. LeDepartDuSalonEstPret polls it
            // on every later pass.
            DepartDuSalon departDuSalon = null;
            // Pre-incremented at each commit, so the first custom launch is numbered 1.
            int customLaunchCount = 0;
            // Noms deja diffuses par siege.
            var broadcastedNames = new string[6];
            // Paired with broadcastedNames per seat, so DiffuserLesNomsDesSieges can compare
            // against what was already sent.
            var broadcastedAccounts = new string[6];
            // -1 means no peer has left uncleanly. Otherwise it holds the slot of the one that
            // did.
            int uncleanLeaveSlot = -1;
            // These counters and the survivor flag are updated by ref inside ProcessServerEvents
            // and disconnect handling. They feed the completion checks near the end of the loop.
            int cleanCloseCount = 0;
            int readyReceivedCount = 0;
            bool survivorHealthLogged = false;
            // Selects the test scenario where one client is reassigned to slot 0 and no match is
            // ever started.
            bool reassignmentScenario = ResolveReassignmentScenario();
            // Whether the playable handoff is armed. This decides the shutdown policies and the
            // timeout below.
            bool playableOnlineMatch
                = PlayableOnlineHandoff.IsArmed;
            // An armed handoff always enables remote play, whatever ResolveRemoteServerScenario
            // says.
            bool remotePlayScenario
                = playableOnlineMatch
                || ResolveRemoteServerScenario();
            // Armed matchmade lobbies use PlayableScenarioTimeoutMilliseconds. Armed custom
            // lobbies get long.MaxValue, so only the lobby policy or a handoff ends the loop.
            // Unarmed runs use ScenarioTimeoutMilliseconds.
            long scenarioTimeoutMs = playableOnlineMatch
                ? matchmadeLobby ? PlayableScenarioTimeoutMilliseconds : long.MaxValue
                : ScenarioTimeoutMilliseconds;
            try {
                // A non-zero result from either call throws. The finally block still shuts the
                // server down, because the handoff does not own the driver yet.
                if (owner.Bind(endpoint) != 0 || owner.Listen() != 0) {
                    throw new InvalidOperationException(
                        "UTP bind/listen failed.");
                }
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] SKELETON_LISTENING endpoint=" + endpoint
                    + " pipeline=ControlReliable capacity=" + 6);
                // The HTTPS probe only starts for an armed playable match with armed attestation.
                // It is null otherwise, which the null-conditional call in the loop allows.
                SondeHttpsDuBackendV27 sonde = playableOnlineMatch
                    && hostedAttestation.IsArmed
                    ? SondeHttpsDuBackendV27.Demarrer(
                        hostedAttestation.OnlineEndpoint,
                        sondeHttpsTransportForTests)
                    : null;
                if (playableOnlineMatch && hostedAttestation.IsArmed) {
                    EdgegapSelfStop.LogPresenceOnce();
                }
                // This single stopwatch drives the loop timeout, the matchmade presentation
                // anchor, the appearance lookup start time and both shutdown policies.
                var scenario = Stopwatch.StartNew();
                MatchmadeLobbyState matchmadeProgress = matchmadeLobby
                    ? new MatchmadeLobbyState(matchmakingEnvironment.Roster,
                        matchmakingEnvironment.PresentationSeconds, scenario)
                    : null;
                // Matchmade setup runs before the loop: publish loadouts from the roster, log
                // degraded outfits and persona profiles, start appearance recovery, log the hold
                // window, then advance appearances once.
                if (matchmadeProgress != null) {
                    OnlineMatchmadeLoadouts.PublishFromRoster(
                        matchmadeProgress.Roster);
                    JournaliserLesTenuesDegradees(
                        matchmadeProgress.Roster);
                    JournaliserLesProfilsDesFauxProfils(
                        matchmadeProgress.Roster);
                    matchmadeProgress.Apparences
                        = SeatAppearanceRecuperationV27.Demarrer(
                            matchmadeProgress.Roster,
                            HostedAttestationEnvironment.Current,
                            scenario.Elapsed.TotalSeconds,
                            appearanceTransportForTests);
                    JournaliserLaFenetreDeRetenue(
                        matchmadeProgress);
                    AvancerLesApparences(owner, peers,
                        matchmadeProgress, state);
                }
                // Politique de fin a vide: n'existe qu'en playable-online.
                DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy
                    = playableOnlineMatch
                        ? new DedicatedServerEmptyShutdownPolicy(
                            () => scenario.Elapsed.TotalSeconds,
                            OnlinePresenceLevers.ResolveAllLeftTimeoutSeconds(
                                Environment.GetEnvironmentVariable))
                        : null;
                // Vie du salon CUSTOM, gardee par playableOnlineMatch, hors
                // matchmade.
                CustomLobbyLifecyclePolicy customLobbyPolicy
                    = playableOnlineMatch && !matchmadeLobby
                        ? new CustomLobbyLifecyclePolicy(
                            () => scenario.Elapsed.TotalSeconds)
                        : null;
                // Records the current gesture count. A later difference signals player activity to
                // the custom lobby policy.
                int customLobbyGestureSeen
                    = state.LobbyGestureCount;
                // Logs the custom lobby timing rules. Values are formatted with the invariant
                // culture so the log reads the same in any locale.
                if (customLobbyPolicy != null)
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] SKELETON_LOBBY_RULES mode=custom neverJoinedSeconds="
                        + CustomLobbyLifecyclePolicy.NeverJoinedGraceSeconds.ToString("F0",
                            CultureInfo.InvariantCulture)
                        + " emptySeconds=0 inactivitySeconds="
                        + CustomLobbyLifecyclePolicy.InactivitySeconds.ToString("F0",
                            CultureInfo.InvariantCulture));
                // Each pass runs in a fixed order: pump, probe, release disconnects, finalize
                // rejections, accept, process peers, schedule releases, broadcast, launch
                // handling, lobby policy, completion checks, then a 1 ms sleep.
                while (scenario.ElapsedMilliseconds < scenarioTimeoutMs) {
                    owner.Pump();
                    sonde?.Avancer();
                    // Returns a bitmask of the slots freed this pass. Bit n set means seat n was
                    // released.
                    int releasedMask = FinalizeScheduledDisconnects(
                        owner, peers,
                        ref cleanCloseCount,
                        ref uncleanLeaveSlot, emptyShutdownPolicy,
                        admissionRegistry);
                    // Before launch, a matchmade lobby only logs a vacated seat and keeps it
                    // reserved. The roster, and the seat mask it was built from, stay unchanged.
                    if (matchmadeLobby) {
                        // Avant le lancement, un siege libere reste conserve
                        // jusqu'a l'echeance.
                        if (!startSent && releasedMask != 0) {
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] MATCHMADE_SEAT_VACATED slotMask="
                                + releasedMask
                                + " action=siege-conserve-jusqu-a-echeance");
                        }
                    } else if (!startSent && releasedMask != 0) {
                        // Custom lobbies remove the freed seats and compact the rest. Ready flags
                        // are reset because they refer to the old roster. The revision is bumped,
                        // any armed launch is cancelled, and the new roster is broadcast with
                        // reason peer-left.
                        state.ClearSlots(releasedMask);
                        CompactLobbySlots(owner, peers, state);
                        InvalidateReady(peers);
                        state.AdvanceRevision();
                        customLaunchPending = false;
                        BroadcastRoster(owner, peers, state.CreateSnapshot(peers),
                            "peer-left", null);
                    }
                    // Parked rejections are finalized on every pass, before new connections are
                    // accepted.
                    FinalizeRejectedConnections(owner, rejectedConnections);
                    // The returned flag is true when a rejection was scheduled on this pass, not
                    // when a peer was admitted. It tells launch evaluation that connection traffic
                    // is in flight.
                    bool acceptedConnection = AcceptConnections(
                        owner, peers, rejectedConnections,
                        AdmissionsClosed(startSent, customLaunchPending),
                        emptyShutdownPolicy, admissionRegistry,
                        matchmadeProgress != null);
                    for (int peerIndex = 0; peerIndex < peers.Length; peerIndex++) {
                        ServerPeer peer = peers[peerIndex];
                        if (peer == null) {
                            continue;
                        }
                        // After a custom commit, every peer counts as served. In matchmade, only
                        // peers whose seated slot the progress tracker marks as served are routed
                        // this way. Served peers skip normal protocol handling and all timeouts.
                        if (pendingCustomSnapshot != null
                            || (matchmadeProgress != null
                                && peer.Slot >= 0
                                && matchmadeProgress
                                    .EstServi(peer.Slot))) {
                            TraiterLesEvenementsDUnPairServi(owner, peer,
                                matchmadeProgress);
                            continue;
                        }
                        // True when an event was handled for this peer on this pass. In that case
                        // the linger and timeout checks below are skipped until a later quiet
                        // pass.
                        bool eventProcessed;
                        try {
                            eventProcessed = ProcessServerEvents(
                                owner, peers, peerIndex, peer,
                                protocolVersion, assignmentCounts, state,
                                admissionRegistry, catalogFingerprint,
                                matchmadeProgress, remotePlayScenario,
                                ref startSent, ref customLaunchPending,
                                ref readyReceivedCount,
                                ref cleanCloseCount,
                                ref uncleanLeaveSlot,
                                ref survivorHealthLogged);
                        } catch (PeerProtocolException exception) {
                            // A protocol violation drains whatever is queued on the connection and
                            // requests an unclean release, so the seat is freed by the
                            // scheduled-disconnect path.
                            UnityEngine.Debug.LogWarning(
                                "[SOLVEDEXNet] SKELETON_PEER_REJECTED slot="
                                + peer.Slot + " reason=" + exception.Message);
                            DrainConnection(owner, peer.Connection);
                            RequestRelease(peer, "protocol-error", false);
                            continue;
                        }
                        // A peer that just had activity, or is already leaving, is not subject to
                        // the expiry checks below.
                        if (eventProcessed || peer.ReleaseRequested) {
                            continue;
                        }
                        // Retries a pending pong for this peer on every quiet pass.
                        RetenterLePong(owner, peer);
                        // Only an unseated peer that is not being rejected can lose its admission
                        // here. If it expires, nothing more is checked for it this pass.
                        if (!peer.Rejecting && peer.Slot < 0
                            && ExpireAdmissionIfNeeded(owner, peer,
                                admissionRegistry)) {
                            continue;
                        }
                        // A rejected peer is given RejectionLingerMilliseconds of quiet so its
                        // rejection can be delivered before the connection is released.
                        if (peer.Rejecting
                            && peer.Activity.ElapsedMilliseconds >= RejectionLingerMilliseconds) {
                            RequestRelease(peer, "version-rejected", false);
                            continue;
                        }
                        // A client that asked to close gets CloseLingerMilliseconds of quiet
                        // before a clean release. Only this release is flagged as clean.
                        if (peer.CloseRequested
                            && peer.Activity.ElapsedMilliseconds >= CloseLingerMilliseconds) {
                            RequestRelease(peer, "client-close", true);
                            continue;
                        }
                        // The heartbeat timeout applies only to peers that are neither closing nor
                        // rejecting and have no admission in progress. A slow admission is
                        // therefore never cut off by this check.
                        if (!peer.CloseRequested && !peer.Rejecting
                            && (peer.Admission == null
                                || !peer.Admission.IsInProgress)
                            && peer.Activity.ElapsedMilliseconds >= PeerTimeoutMilliseconds) {
                            LogDisconnect("server", peer.Slot, "heartbeat-timeout");
                            RequestRelease(peer, "heartbeat-timeout", false);
                        }
                    }
                    // Releases requested anywhere in the sweep are turned into scheduled
                    // disconnects here. They are finalized at the start of a later pass.
                    ScheduleRequestedDisconnects(owner, peers);
                    // Whether names may be broadcast depends on the lobby mode, the launch flags,
                    // and whether a custom commit exists.
                    if (LesNomsSontDiffusables(matchmadeLobby,
                        startSent, customLaunchPending,
                        pendingCustomSnapshot != null)) {
                        DiffuserLesNomsDesSieges(owner, peers,
                            broadcastedNames, broadcastedAccounts);
                    }
                    // Before launch, matchmade lobbies run these steps every pass: advance
                    // appearances, let persona profiles arrive, re-send the presentation, then try
                    // to arm the launch.
                    if (matchmadeLobby && !startSent
                        && !customLaunchPending) {
                        AvancerLesApparences(owner, peers,
                            matchmadeProgress, state);
                        matchmadeProgress.FaireArriverLesFauxProfils();
                        BroadcastMatchmadePresentation(owner, peers,
                            state, matchmadeProgress, "reemission");
                        // When the launch arms, any appearance lookup that has not published yet
                        // is settled with Trancher and advanced again, so the launch does not wait
                        // on it.
                        if (matchmadeProgress.TryArmLaunch(startSent)) {
                            matchmadeProgress.FaireArriverLesFauxProfils();
                            if (matchmadeProgress.Apparences != null
                                && !matchmadeProgress.ApparencesPubliees) {
                                matchmadeProgress.Apparences.Trancher(
                                    "lancement-avant-reponse", 0);
                                AvancerLesApparences(owner, peers, matchmadeProgress, state);
                            }
                            // Arming only sets the pending flag. Closing admissions and sending
                            // the start happen on the following block and later passes.
                            customLaunchPending = true;
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] MATCHMADE_LAUNCH_ARMED presentationSeconds="
                                + matchmadeProgress.PresentationSeconds
                                + " elapsed="
                                + matchmadeProgress.ElapsedSinceAnchorSeconds
                                    .ToString("F3",
                                        CultureInfo.InvariantCulture)
                                + " seats="
                                + matchmadeProgress.Roster.SeatCount
                                + " connected="
                                + CountRoster(peers));
                        }
                    }
                    // The matchmade start retries each pass until DiffuserMatchStartMatchmade
                    // reports delivery. The snapshot and recipient mask are rebuilt on every
                    // attempt.
                    if (matchmadeLobby && customLaunchPending
                        && !startSent) {
                        PlayableOnlineCustomGameSnapshot matchmadeSnapshot
                            = state.CreateSnapshot(peers);
                        // A bitmask of seats that get the start message. Bit n stands for seat n,
                        // so 0b101 means seats 0 and 2.
                        byte matchmadeRecipients
                            = MasqueDesSiegesDestinataires(peers,
                                matchmadeSnapshot);
                        if (DiffuserMatchStartMatchmade(owner, peers,
                            matchmadeSnapshot, matchmadeProgress,
                            matchmadeRecipients)) {
                            // Settles which seats are human and which are AI. If no seat can
                            // receive the start, the lobby closes with LobbyNeverJoined and the
                            // process exits with success, not failure.
                            if (!TrancherLeLancementMatchmade(
                                matchmadeProgress, matchmadeSnapshot,
                                matchmadeRecipients,
                                out byte matchmadeHumanMask,
                                out byte matchmadeAiMask)) {
                                UnityEngine.Debug.LogWarning(
                                    "[SOLVEDEXNet] MATCHMADE_LAUNCH_WITHOUT_RECIPIENT seats="
                                    + matchmadeSnapshot.ActorCount
                                    + " destinataires="
                                    + matchmadeRecipients
                                    + " action=fin-de-lobby-sans-attestation");
                                // Un lancement sans destinataire ferme le salon.
                                FermerLeSalonAvecSaRaison(
                                    ServerCloseReason.LobbyNeverJoined);
                                return SuccessExitCode;
                            }
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=server roster="
                                + matchmadeSnapshot.ActorCount
                                + " mode=matchmaking aiSeatMask="
                                + matchmadeAiMask + " humanSeatMask="
                                + matchmadeHumanMask + " destinataires="
                                + matchmadeRecipients
                                + " origine=livraison-bornee-par-la-grace");
                            // The participant roster is frozen from the matchmaking roster, sized
                            // to the snapshot's actor count.
                            PlayableOnlineParticipantRoster
                                matchmadeParticipants
                                    = FreezeMatchmadeParticipantRoster(
                                        matchmadeProgress.Roster,
                                        matchmadeSnapshot.ActorCount);
                            // Connections that are not transferred are finalized before anything
                            // is staged. That way only the seats passed to ConnectionsBySlot
                            // remain open for the handoff.
                            FinaliserLesConnexionsNonTransferees(owner, peers,
                                rejectedConnections,
                                matchmadeSnapshot.ActorCount,
                                matchmadeAiMask, emptyShutdownPolicy,
                                admissionRegistry, ref cleanCloseCount,
                                ref uncleanLeaveSlot,
                                "matchmade");
                            // Staging must come first: rejoin foundations, with the hello
                            // fingerprint attached, then persona seats, and only then
                            // PublishServer. Names come from the signed roster copy, so the custom
                            // name tables are passed as null.
                            PlayableOnlineHandoff.StageServerRejoinFoundations(
                                owner,
                                AttacherLEmpreinteDuHello(
                                    FigerLesFondationsDuRetour(peers,
                                        matchmadeSnapshot, matchmadeAiMask,
                                        admissionRegistry,
                                        matchmadeProgress.Roster,
                                        null, null, 0,
                                        matchmadeProgress.CopierLesNomsSignes()),
                                    catalogFingerprint),
                                ReglageDuMatch);
                            PlayableOnlineHandoff.StageServerPersonaSeats(
                                owner,
                                matchmadeProgress.Roster.PersonaSeatMask,
                                ProfilsDesFauxProfils(
                                    matchmadeProgress.Roster,
                                    matchmadeSnapshot.ActorCount));
                            // After publish, the handoff is expected to own the driver. The
                            // finally block then skips ShutdownServer.
                            int matchmadeExitCode
                                = PlayableOnlineHandoff.PublishServer(
                                    owner,
                                    ConnectionsBySlot(peers,
                                        matchmadeSnapshot.ActorCount,
                                        matchmadeAiMask),
                                    matchmadeSnapshot, matchmadeParticipants,
                                    emptyShutdownPolicy, matchmadeAiMask);
                            startSent = true;
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] MATCH_CONFIG_FROZEN revision="
                                + matchmadeSnapshot.Revision + " mapId="
                                + matchmadeSnapshot.MapId + " scoreGoal="
                                + matchmadeSnapshot.ScoreGoal + " teamCount="
                                + matchmadeSnapshot.TeamCount + " roster="
                                + FormatRoster(matchmadeSnapshot)
                                + " readyMask=" + matchmadeSnapshot.ReadyMask
                                + " occupiedMask=" + matchmadeSnapshot.OccupiedMask
                                + " mode=matchmaking");
                            return matchmadeExitCode;
                        }
                    }
                    // Custom launches only run in a remote-play scenario. Without one, an armed
                    // custom launch never leaves this loop through here.
                    if (!matchmadeLobby && remotePlayScenario
                        && customLaunchPending) {
                        // After a commit, the frozen snapshot is reused. Before it, a fresh
                        // snapshot is taken from the current peers.
                        PlayableOnlineCustomGameSnapshot candidate
                            = pendingCustomSnapshot
                                ?? state.CreateSnapshot(peers);
                        // An existing commit always continues. Otherwise the transaction is judged
                        // on the candidate roster and on whether a connection was accepted or a
                        // rejection is parked.
                        OnlineLobbyLaunchDecision launchDecision
                            = pendingCustomSnapshot != null
                                ? OnlineLobbyLaunchDecision.Commit
                                : EvaluateLaunchTransaction(peers, candidate,
                                    acceptedConnection
                                        || HasRejectedConnections(
                                            rejectedConnections));
                        // A corrupt roster aborts the whole server with an exception. The finally
                        // block then shuts the driver down.
                        if (launchDecision
                            == OnlineLobbyLaunchDecision.AbortCorruptRoster) {
                            throw new InvalidOperationException(
                                "Remote play requires a frozen, healthy authoritative lobby roster.");
                        }
                        // A changed roster cancels only the armed launch. The lobby keeps running,
                        // and players must arm a launch again.
                        if (launchDecision
                            == OnlineLobbyLaunchDecision.CancelRosterChanged) {
                            customLaunchPending = false;
                            UnityEngine.Debug.LogWarning(
                                "[SOLVEDEXNet] SKELETON_LAUNCH_CANCELLED reason="
                                + DescribeLaunchCancellation(peers, candidate)
                                + " readyMask=" + candidate.ReadyMask
                                + " occupiedMask=" + candidate.OccupiedMask
                                + " revision=" + candidate.Revision);
                        } else if (launchDecision
                            == OnlineLobbyLaunchDecision.DeferAdmissionInFlight) {
                            // Une admission est en cours ou un refus de
                            // capacite attend: le depart est differe.
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] SKELETON_REMOTE_HANDOFF_DEFERRED reason="
                                + (CountUnseatedPeers(peers) > 0
                                    ? "pending-admission"
                                    : "pending-capacity-rejection"));
                        } else {
                            // The first commit freezes everything at once: the snapshot, the
                            // participant roster, and the name and account tables. It also sets
                            // startSent and starts the departure, with the launch number
                            // incremented.
                            if (pendingCustomSnapshot == null) {
                                pendingCustomSnapshot = candidate;
                                pendingParticipantRoster
                                    = FreezeParticipantRoster(peers,
                                        candidate.ActorCount,
                                        admissionRegistry != null);
                                rejoinNames
                                    = new string[6];
                                rejoinAccounts
                                    = new string[6];
                                rejoinNamesOccupation
                                    = CalculerLaTableDesNoms(
                                        peers, rejoinNames,
                                        rejoinAccounts);
                                startSent = true;
                                departDuSalon = DemarrerLeDepartDuSalon(
                                    pendingCustomSnapshot,
                                    pendingParticipantRoster,
                                    ++customLaunchCount,
                                    scenario.Elapsed.TotalSeconds);
                            }
                            // This may replace pendingCustomSnapshot through ref, so candidate is
                            // reassigned right after. StartMatch therefore always uses the current
                            // frozen snapshot.
                            bool departReady
                                = LeDepartDuSalonEstPret(owner, peers, state,
                                    departDuSalon, ref pendingCustomSnapshot,
                                    scenario.Elapsed.TotalSeconds);
                            candidate = pendingCustomSnapshot;
                            // The human seat mask comes back from StartMatch and is only computed
                            // once the departure is ready. Until then it is 0, and no branch below
                            // acts on it.
                            byte launchHumanMask
                                = departReady ? StartMatch(
                                    owner, peers, candidate)
                                : (byte)0;
                            // Only when no peer still has a custom start pending is the launch
                            // settled, one way or the other.
                            if (departReady && !HasPendingCustomStart(peers)) {
                                customLaunchPending = false;
                                // If no seat was served, every frozen value is rolled back and the
                                // seats that left during the departure are cleared. The lobby then
                                // stays open for a new launch.
                                if (launchHumanMask == 0) {
                                    startSent = false;
                                    pendingCustomSnapshot = null;
                                    pendingParticipantRoster = null;
                                    rejoinNames = null;
                                    rejoinAccounts = null;
                                    departDuSalon = null;
                                    ViderLesSiegesPartisPendantLeDepart(state,
                                        peers,
                                        candidate.OccupiedMask);
                                    UnityEngine.Debug.LogWarning(
                                        "[SOLVEDEXNet] SKELETON_LAUNCH_ABANDONED reason=aucun-destinataire-servi roster="
                                        + candidate.ActorCount
                                        + " revision="
                                        + candidate.Revision
                                        + " action=lobby-conserve");
                                } else {
                                    if (PlayableOnlineHandoff.IsArmed)
                                    {
                                        startSent = true;
                                        // The AI mask is the occupied seats minus the served
                                        // humans. For example, occupied 0b0111 with humans 0b0011
                                        // gives 0b0100, so seat 2 is AI.
                                        byte aiMask = (byte)(
                                            pendingCustomSnapshot.OccupiedMask
                                            & ~launchHumanMask);
                                        UnityEngine.Debug.Log(
                                            "[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=server roster="
                                            + pendingCustomSnapshot.ActorCount
                                            + " mode=custom aiSeatMask=" + aiMask
                                            + " humanSeatMask=" + launchHumanMask);
                                        PlayableOnlineParticipantRoster
                                            controlParticipants
                                                = pendingParticipantRoster;
                                        // Les connexions sans siege servi sont
                                        // finalisees avant publication.
                                        FinaliserLesConnexionsNonTransferees(owner, peers,
                                            rejectedConnections,
                                            pendingCustomSnapshot.ActorCount,
                                            aiMask, emptyShutdownPolicy,
                                            admissionRegistry,
                                            ref cleanCloseCount,
                                            ref uncleanLeaveSlot,
                                            "custom");
                                        // Same staging order as in matchmade. Here the name tables
                                        // frozen at commit are used, and the matchmade roster and
                                        // signed names are null.
                                        PlayableOnlineHandoff.StageServerRejoinFoundations(
                                            owner,
                                            AttacherLEmpreinteDuHello(
                                                FigerLesFondationsDuRetour(peers,
                                                    pendingCustomSnapshot, aiMask,
                                                    admissionRegistry, null,
                                                    rejoinNames, rejoinAccounts,
                                                    rejoinNamesOccupation,
                                                    null),
                                                catalogFingerprint),
                                            ReglageDuMatch);
                                        int launchExitCode
                                            = PlayableOnlineHandoff.PublishServer(owner,
                                                ConnectionsBySlot(peers,
                                                    pendingCustomSnapshot.ActorCount,
                                                    aiMask),
                                                pendingCustomSnapshot,
                                                controlParticipants,
                                                emptyShutdownPolicy, aiMask);
                                        return launchExitCode;
                                    }
                                    // Without a handoff, the legacy slice accepts only exactly two
                                    // actors, both served. For example, ActorCount 2 with occupied
                                    // 0b11 and humans 0b11 passes, while humans 0b01 is refused.
                                    startSent = true;
                                    if (pendingCustomSnapshot.ActorCount != 2
                                        || launchHumanMask != pendingCustomSnapshot.OccupiedMask)
                                    {
                                        UnityEngine.Debug.LogError(
                                            "[SOLVEDEXNet] SKELETON_LEGACY_SLICE_REFUSED roster="
                                            + pendingCustomSnapshot.ActorCount + " servis="
                                            + launchHumanMask + " occupes="
                                            + pendingCustomSnapshot.OccupiedMask
                                            + " reason=la-tranche-legacy-exige-ses-deux-pairs");
                                        return FailureExitCode;
                                    }
                                    // The legacy slice takes the connections of slots 0 and 1
                                    // directly. The check above guarantees both seats are occupied
                                    // and served.
                                    NetworkConnection launchSlot0Connection = FindConnectionForSlot(peers, 0);
                                    NetworkConnection launchSlot1Connection = FindConnectionForSlot(peers, 1);
                                    return RemotePlaySliceProcess.RunServer(owner, launchSlot0Connection, launchSlot1Connection);
                                }
                            }
                        }
                    }
                    // The custom lobby policy exists only for armed custom lobbies. When it is
                    // set, the empty-shutdown branch below is skipped.
                    if (customLobbyPolicy != null) {
                        // Arrivals and lobby activity are only counted while nothing is committed
                        // or armed and no start has been sent.
                        bool preLaunchLobbyWindow
                            = pendingCustomSnapshot == null
                                && !customLaunchPending && !startSent;
                        for (int ordonnanceIndex = 0;
                            ordonnanceIndex < peers.Length;
                            ordonnanceIndex++) {
                            ServerPeer ordonnancePeer
                                = peers[ordonnanceIndex];
                            if (ordonnancePeer == null
                                || ordonnancePeer.Slot < 0) {
                                continue;
                            }
                            // ArrivalCounted makes sure each seated peer is reported to the policy
                            // only once.
                            if (preLaunchLobbyWindow
                                && !ordonnancePeer.ArrivalCounted) {
                                ordonnancePeer.ArrivalCounted = true;
                                customLobbyPolicy.NoteSeated();
                            }
                            // A departure is counted once, and only for a peer whose arrival was
                            // counted. Classification then decides whether a return grace window
                            // applies, which is logged when the result is Lost.
                            if (ordonnancePeer.ArrivalCounted
                                && !ordonnancePeer.DepartureCounted
                                && (ordonnancePeer.ReleaseRequested
                                    || ordonnancePeer
                                        .DisconnectScheduled)) {
                                ordonnancePeer.DepartureCounted = true;
                                CustomLobbyDeparture lien
                                    = ClasserLeDepartDuSalon(
                                        ordonnancePeer);
                                customLobbyPolicy
                                    .NoteSeatedDeparture(lien);
                                if (lien == CustomLobbyDeparture.Lost)
                                    UnityEngine.Debug.Log(
                                        "[SOLVEDEXNet] SKELETON_LOBBY_RETURN_GRACE slot="
                                        + ordonnancePeer.Slot + " reason="
                                        + (ordonnancePeer.ReleaseReason
                                            ?? "none") + " graceSeconds="
                                        + CustomLobbyLifecyclePolicy.LostPlayerReturnGraceSeconds.ToString("F0",
                                            CultureInfo
                                            .InvariantCulture));
                            }
                        }
                        // Lobby gestures and the close evaluation only run in the pre-launch
                        // window. Once launching starts, this policy no longer closes the lobby.
                        if (preLaunchLobbyWindow) {
                            if (state.LobbyGestureCount
                                != customLobbyGestureSeen) {
                                customLobbyGestureSeen
                                    = state.LobbyGestureCount;
                                customLobbyPolicy.NoteAction();
                            }
                            // Closing is decided from the number of seated peers still present and
                            // the number of connected peers without a seat.
                            CustomLobbyCloseDecision customClose
                                = customLobbyPolicy.Evaluate(
                                    CountSeatedPresent(peers),
                                    CountUnseatedPeers(peers));
                            // Any close decision other than None logs, closes the lobby with the
                            // mapped reason, and exits with success.
                            if (customClose != CustomLobbyCloseDecision.None) {
                                JournaliserLaFermetureDuSalon(
                                    customClose, customLobbyPolicy);
                                FermerLeSalonAvecSaRaison(
                                    CustomLobbyLifecyclePolicy
                                        .ReasonOf(customClose));
                                return SuccessExitCode;
                            }
                        }
                    } else if (emptyShutdownPolicy != null
                        && emptyShutdownPolicy.TryRequestShutdown(
                            out DedicatedServerEmptyShutdownReason
                                shutdownReason,
                            out double shutdownUptime))
                    {
                        // This branch runs only when customLobbyPolicy is null. In playable online
                        // it therefore serves matchmade lobbies, and it shuts down once the empty
                        // policy reports never-joined or all-left.
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason="
                            + (shutdownReason
                                == DedicatedServerEmptyShutdownReason.NeverJoined
                                    ? "never-joined" : "all-left")
                            + " uptime="
                            + shutdownUptime.ToString("F3",
                                CultureInfo.InvariantCulture));
                        // NeverJoined maps to LobbyNeverJoined, and every other empty reason maps
                        // to LobbyEmpty.
                        FermerLeSalonAvecSaRaison(
                            shutdownReason
                                == DedicatedServerEmptyShutdownReason.NeverJoined
                            ? ServerCloseReason.LobbyNeverJoined
                            : ServerCloseReason.LobbyEmpty);
                        return SuccessExitCode;
                    }
                    // Active peers are counted after this pass's events, for the scenario
                    // completion checks.
                    int activeAfterEvents = CountActive(peers);
                    // After a start with no peers left, the run succeeds on two clean closes. It
                    // also succeeds on one clean close plus one unclean leave, but only once
                    // survivor health was logged.
                    if (!reassignmentScenario && startSent
                        && activeAfterEvents == 0)
                    {
                        if (cleanCloseCount == 2
                            || (cleanCloseCount == 1
                                && uncleanLeaveSlot >= 0
                                && survivorHealthLogged))
                        {
                            return SuccessExitCode;
                        }
                    }
                    // Reassignment succeeds only with no start, no ready messages, two clean
                    // closes, slot 0 assigned twice, slot 1 never, and no unclean leave.
                    if (reassignmentScenario && !startSent
                        && activeAfterEvents == 0
                        && cleanCloseCount == 2
                        && readyReceivedCount == 0
                        && assignmentCounts[0] == 2
                        && assignmentCounts[1] == 0
                        && uncleanLeaveSlot < 0)
                    {
                        UnityEngine.Debug.Log(
                            "[SOLVEDEXNet] SKELETON_REASSIGNMENT_OK slot=0 assignments=2");
                        return SuccessExitCode;
                    }
                    // A test pump can end the loop early, and that ending is reported as success.
                    if (!ContinueRunServerLoopForTests())
                        return SuccessExitCode;
                    // The 1 ms sleep keeps the polling loop from spinning a core between driver
                    // pumps.
                    Thread.Sleep(1);
                }
                // Reaching the timeout with no exit condition is a failure. For armed custom
                // lobbies this cannot happen, because their timeout is long.MaxValue.
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=server timeoutMs="
                    + scenarioTimeoutMs);
                return FailureExitCode;
            } finally {
                // The driver is torn down here unless a handoff has taken ownership of it. This
                // covers exceptions and every return inside the try.
                if (!PlayableOnlineHandoff.Owns(owner))
                    ShutdownServer(owner, peers, rejectedConnections,
                        admissionRegistry);
            }
        }

        /// <summary>
        /// With no test callback the loop always continues. A callback that throws is logged and
        /// stops the loop, so RunServer returns success.
        /// </summary>
        static bool ContinueRunServerLoopForTests()
        {
            Func<bool> pump = runServerLoopPumpForTests;
            if (pump == null) {
                return true;
            }
            try {
                return pump();
            } catch (Exception) {
                UnityEngine.Debug.LogError(
                    "[SOLVEDEXNet] SKELETON_TEST_PUMP_FAILED reason=callback-exception");
                return false;
            }
        }

        /// <summary>
        /// Returns FailureExitCode on disconnect or connect timeout, and otherwise the result of
        /// RunClientHandshake. An invalid cast index or connection, or data arriving before
        /// Connect, throws instead.
        /// </summary>
        public static int RunClient(UtpDriverOwner owner,
            NetworkEndpoint endpoint, byte protocolVersion,
            int maximumCastIndex, byte[] catalogFingerprint) {
            protocolVersion = ResolveLobbyProtocolVersion(
                protocolVersion);
            // The cast index bound is checked before connecting, so a bad value never opens a
            // connection.
            if (!PlayableOnlineCustomGameSnapshot
                .IsMaximumCastIndexValid(maximumCastIndex)) {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumCastIndex));
            }
            catalogFingerprint = OnlineCastCatalogFingerprint.CopyValidated(
                catalogFingerprint);
            // An armed handoff always forces the PlayableOnline behavior. Otherwise the behavior
            // is resolved from the scenario.
            ClientBehavior behavior = PlayableOnlineHandoff.IsArmed
                ? ClientBehavior.PlayableOnline
                : ResolveClientBehavior();
            // The connection is closed in the finally block unless the handoff has taken ownership
            // of the driver.
            NetworkConnection connection = owner.Connect(endpoint);
            try {
                if (!connection.IsCreated)
                    throw new InvalidOperationException(
                        "UTP connect returned an invalid connection.");
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] SKELETON_CONNECTING endpoint=" + endpoint
                    + " pipeline=ControlReliable behavior=" + behavior);
                var timeout = Stopwatch.StartNew();
                // Waits for the transport Connect for at most ConnectTimeoutMilliseconds, draining
                // all queued events on each pump.
                while (timeout.ElapsedMilliseconds < ConnectTimeoutMilliseconds) {
                    owner.Pump();
                    DataStreamReader dataReader = default;
                    NetworkPipeline receivedPipeline = default;
                    NetworkEvent.Type eventType;
                    while ((eventType = owner.PopEventForConnection(
                        connection, out dataReader,
                        out receivedPipeline))
                        != NetworkEvent.Type.Empty) {
                        // ClientHello carries the protocol version and the catalog fingerprint,
                        // and it is flushed right away. Everything after it happens inside
                        // RunClientHandshake, whose result is returned directly.
                        if (eventType == NetworkEvent.Type.Connect) {
                            RequireSent(SendMessage(owner, connection,
                                LobbyMessage.ClientHello, protocolVersion,
                                0, 0, catalogFingerprint),
                                LobbyMessage.ClientHello);
                            owner.FlushSend();
                            UnityEngine.Debug.Log(
                                "[SOLVEDEXNet] SKELETON_HELLO_SENT side=client version="
                                + protocolVersion
                                + " pipeline=ControlReliable");
                            return RunClientHandshake(owner, connection,
                                protocolVersion, behavior,
                                maximumCastIndex, catalogFingerprint);
                        }
                        // A disconnect before Connect is logged with slot -1, because no seat
                        // exists yet.
                        if (eventType == NetworkEvent.Type.Disconnect) {
                            LogDisconnect("client", -1, "connect-disconnect");
                            return FailureExitCode;
                        }
                        if (eventType == NetworkEvent.Type.Data)
                            throw new InvalidOperationException(
                                "Client received data before Connect.");
                    }
                    Thread.Sleep(1);
                }
                // Timing out before Connect is a failure, and the finally block still closes the
                // connection.
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_CONNECT_TIMEOUT side=client timeoutMs="
                    + ConnectTimeoutMilliseconds);
                return FailureExitCode;
            } finally {
                if (!PlayableOnlineHandoff.Owns(owner))
                    CloseConnection(owner, connection, "client", -1);
            }
        }

        /// <summary>
        /// Admissions close as soon as a match has started or a launch is armed.
        /// </summary>
        internal static bool AdmissionsClosed(
            bool matchStarted, bool launchPending)
        {
            return matchStarted || launchPending;
        }

        /// <summary>
        /// Drains every pending accept. Returns true if at least one connection was parked as
        /// rejected during this call, whether or not others were admitted.
        /// </summary>
        static bool AcceptConnections(UtpDriverOwner owner,
            ServerPeer[] peers,
            NetworkConnection[] rejectedConnections,
            bool admissionsClosed,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry,
            bool matchmade) {
            bool rejectionScheduled = false;
            NetworkConnection accepted;
            // The loop runs until Accept returns a connection that is not created, so every
            // connection queued since the last pass is handled.
            while ((accepted = owner.Accept()).IsCreated) {
                int free = FindFreePeerIndex(peers);
                // En matchmade, une place non prouvee peut etre evincee pour
                // faire place au nouvel arrivant.
                if (matchmade && !admissionsClosed && free < 0) {
                    // When matchmade and still open but full, the oldest peer that has not been
                    // admitted through the registry may be evicted. If nothing can be evicted,
                    // free stays negative.
                    free = EvincerLePlusAncienNonProuve(owner, peers,
                        emptyShutdownPolicy, admissionRegistry);
                }
                // Closed admissions or no free place mean the connection is parked for rejection
                // and never given a peer entry.
                if (admissionsClosed || free < 0) {
                    int result = ScheduleRejectedConnection(owner,
                        rejectedConnections, accepted);
                    rejectionScheduled = true;
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] SKELETON_CAPACITY_REJECTED side=server result="
                        + result);
                    continue;
                }
                // The new peer takes the free entry. The empty-shutdown policy, when present, is
                // told a peer joined so it stops counting the server as never joined.
                peers[free] = new ServerPeer(accepted);
                if (emptyShutdownPolicy != null) {
                    emptyShutdownPolicy.PeerJoined();
                }
                UnityEngine.Debug.Log("[SOLVEDEXNet] SKELETON_ACCEPTED side=server peer="
                    + free);
            }
            return rejectionScheduled;
        }

    }
}
