/*
 * Drains every queued transport event for one server-side peer connection and applies the lobby
 * protocol to each one. Disconnects are recorded and lead to a release request. Data from a peer
 * with no seat goes to ProcessClientHello. Data from a seated peer is dispatched by message type,
 * and each handler checks length, authority and values before changing the shared custom-game
 * state and rebroadcasting the roster. Match-level counters and flags are shared with the caller
 * through the ref parameters, and any protocol violation leaves the method as a
 * PeerProtocolException.
 */
using System;
using SOLVEDEX.Net.Attestation;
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
        /// Reads one peer's events until the queue is empty. The ref parameters carry lobby-wide
        /// state: matchStarted, remoteStartPending, the count of READY transitions, and the
        /// unclean-leave bookkeeping used by the survivor health log.
        /// </summary>
        private static bool ProcessServerEvents(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            int index,
            ServerPeer peer,
            byte protocolVersion,
            int[] assignmentCounts,
            ServerCustomGameState customGame,
            JoinAdmissionRegistry admissionRegistry,
            byte[] catalogFingerprint,
            MatchmadeLobbyState matchmadeLobby,
            bool remoteScenario,
            ref bool matchStarted,
            ref bool remoteStartPending,
            ref int readyReceivedCount,
            ref int cleanCloseCount,
            ref int uncleanLeaveSlot,
            ref bool survivorHealthLogged)
        {
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            NetworkEvent.Type eventType;
            // Popping is scoped to this peer's connection, so other peers' events stay queued for
            // their own call.
            while ((eventType = owner.PopEventForConnection(peer.Connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
            {
                // A peer already marked for release still has its queue popped so that it drains.
                // Only a Disconnect is looked at, to record whether the remote side closed. Data
                // is discarded.
                if (peer.ReleaseRequested)
                {
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        peer.ClosedByRemote = LaCoupureVientDuPair(ref reader);
                    }

                    continue;
                }

                // A peer that sent Close has CloseRequested set, so its disconnect is labelled
                // "client-close" and not logged. Any other disconnect is logged as
                // "transport-event". Both paths go through RequestRelease, with expectedClose
                // passed along.
                if (eventType == NetworkEvent.Type.Disconnect)
                {
                    var expectedClose = peer.CloseRequested;
                    peer.ClosedByRemote = LaCoupureVientDuPair(ref reader);
                    var reason = expectedClose ? "client-close" : "transport-event";
                    if (!expectedClose)
                    {
                        LogDisconnect("server", peer.Slot, reason);
                    }

                    RequestRelease(peer, reason, expectedClose);
                    continue;
                }

                // Un pair en cours de rejet : sa charge utile n'est pas traitée,
                // mais ses événements sont vidés.
                if (peer.Rejecting)
                {
                    continue;
                }

                // Connect and other non-Data event types carry nothing for the lobby and are
                // skipped.
                if (eventType != NetworkEvent.Type.Data)
                {
                    continue;
                }

                // Once Close has been acknowledged, the peer may only disconnect. Any further
                // payload is a protocol error.
                if (peer.CloseRequested)
                {
                    throw new PeerProtocolException("Data received after Close.");
                }

                // The activity timer restarts before the message is parsed, so a message that
                // later fails validation still counts as activity.
                peer.Activity.Restart();
                var message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                // A negative Slot marks a peer that has no seat yet. Every message from it is
                // handed to ProcessClientHello, and the seated-peer switch below is never reached.
                if (peer.Slot < 0)
                {
                    ProcessClientHello(owner, peers, peer, protocolVersion,
                        assignmentCounts, customGame, admissionRegistry,
                        catalogFingerprint, matchmadeLobby, ref reader, message);
                    continue;
                }

                // In a matchmade lobby, commands the policy classifies as Ignored are dropped
                // here, before the switch. They never reach a handler that could throw, so the
                // peer is not kicked.
                if (matchmadeLobby != null &&
                    MatchmadeLobbyPolicy.ClassifyServerMessage((byte)message) ==
                    MatchmadeLobbyCommandDisposition.Ignored)
                {
                    // The log is deduplicated per message type with a 32-bit mask keyed on the low
                    // five bits of the type. For example, type 5 sets bit 32, and type 37 maps to
                    // the same bit because 37 & 31 = 5.
                    var commandBit = 1 << ((byte)message & 31);
                    if ((peer.IgnoredCustomCommandMask & commandBit) == 0)
                    {
                        peer.IgnoredCustomCommandMask |= commandBit;
                        Debug.LogWarning(
                            "[SOLVEDEXNet] MATCHMADE_LOBBY_COMMAND_IGNORED slot=" +
                            peer.Slot + " message=" + message +
                            " reason=le-lobby-custom-n-existe-pas-en-matchmade " +
                            "action=ignore-sans-kick");
                    }

                    continue;
                }

                switch (message)
                {
                    case LobbyMessage.ClientHello:
                    {
                        // 14 is one more than the 13 payload bytes read here: version 1, catalog
                        // 8, and two ushorts of 2 each. Every case in this switch requires its
                        // payload size plus one.
                        RequireLength(reader, 14, message);
                        var version = reader.ReadByte();
                        var catalog = new byte[8];
                        for (var byteIndex = 0; byteIndex < catalog.Length; byteIndex++)
                        {
                            catalog[byteIndex] = reader.ReadByte();
                        }
                        // A seated hello is only accepted while the peer is not ready and no match
                        // has started. It must repeat the same protocol version and catalog
                        // fingerprint and have both trailing ushorts equal to zero. Because of
                        // short-circuit evaluation, the ushorts are only read once the earlier
                        // conditions pass.
                        if (peer.Ready || matchStarted ||
                            version != protocolVersion ||
                            !OnlineCastCatalogFingerprint.Matches(catalog, catalogFingerprint) ||
                            reader.ReadUShort() != 0 ||
                            reader.ReadUShort() != 0)
                        {
                            throw new PeerProtocolException(
                                "Repeated ClientHello is invalid.");
                        }

                        // Un pair placé peut rejouer son hello à volonté : chaque
                        // réponse est un envoi fiable neuf, donc le nombre et la
                        // cadence des réponses sont bornés.
                        var disposition = OnlineLobbyProducerBudget.ClassifySeatedHelloReplay(
                            peer.HelloReplaysServed, peer.ProducerNowSeconds,
                            peer.HelloReplayLastServedSeconds);
                        if (disposition == LobbyProducerDisposition.Refuse)
                        {
                            throw new PeerProtocolException(
                                "Seated ClientHello replay budget exhausted : servis=" +
                                peer.HelloReplaysServed + " plafond=" +
                                OnlineLobbyProducerBudget.MaximumSeatedHelloReplies +
                                " (la fenetre fiable de ce pair n'est pas un levier " +
                                "de griefing du lobby).");
                        }
                        if (disposition == LobbyProducerDisposition.Ignore)
                        {
                            // Ignored replays are counted every time, but the warning is logged
                            // only once per peer because of the HelloReplayThrottleLogged latch.
                            peer.HelloReplaysIgnored++;
                            if (!peer.HelloReplayThrottleLogged)
                            {
                                peer.HelloReplayThrottleLogged = true;
                                Debug.LogWarning(
                                    "[SOLVEDEXNet] SKELETON_HELLO_REPLAY_THROTTLED side=server slot=" + peer.Slot +
                                    " cause=hors-cadence intervalle=" +
                                    OnlineLobbyProducerBudget.MinimumReplyIntervalSeconds.ToString(
                                        "F3", System.Globalization.CultureInfo.InvariantCulture) +
                                    " action=aucune-reponse-aucun-release");
                            }

                            continue;
                        }

                        // The counter and timestamp are updated before sending, so a reply that
                        // then fails still uses up budget.
                        peer.HelloReplaysServed++;
                        peer.HelloReplayLastServedSeconds = peer.ProducerNowSeconds;
                        // The three replies are chained with ||. If ServerHello reports
                        // PeerUnreachable, SlotAssigned and the roster snapshot are not attempted,
                        // and the peer is released.
                        if (SendMessage(owner, peer.Connection, LobbyMessage.ServerHello, protocolVersion) ==
                            LobbySendResult.PeerUnreachable ||
                            SendMessage(owner, peer.Connection, LobbyMessage.SlotAssigned, (byte)peer.Slot) ==
                            LobbySendResult.PeerUnreachable ||
                            SendCustomGameMessage(owner, peer.Connection, LobbyMessage.RosterSnapshot,
                                customGame.CreateSnapshot(peers), true, out _, out _) ==
                            LobbySendResult.PeerUnreachable)
                        {
                            ReleaseUnreachablePeer(peer, LobbyMessage.ClientHello);
                            continue;
                        }

                        // Flushing here pushes the queued replies out at once rather than waiting
                        // for a later flush.
                        owner.FlushSend();
                        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_REPLAY side=server slot=" + peer.Slot);
                        break;
                    }
                    case LobbyMessage.Ready:
                    {
                        // Payload is the claimed slot byte plus a value byte that must be 0 or 1.
                        RequireLength(reader, 3, message);
                        // The lobby gesture is noted before validation, so even a READY that then
                        // throws has been recorded.
                        customGame.NoteLobbyGesture();
                        var slot = reader.ReadByte();
                        var value = reader.ReadByte();
                        // A peer can only set its own slot, only before the match starts, and can
                        // only become ready once it has a selection.
                        if (slot != peer.Slot || (value != 0 && value != 1) ||
                            matchStarted || (value == 1 && !customGame.HasSelection(peer.Slot)))
                        {
                            throw new PeerProtocolException(
                                "READY slot or transition is invalid.");
                        }

                        var ready = value == 1;
                        // Deux joueurs ne peuvent pas être prêts avec le même
                        // personnage. L'arbitre refuse donc ce READY, invalide les
                        // READY et renvoie le roster ; il ne ferme pas le pair, qui
                        // reste libre de changer son choix.
                        if (ready && customGame.HasCastConflict(peer.Slot))
                        {
                            // On a cast conflict, every peer's readiness is cleared, the revision
                            // is advanced before the snapshot is taken, and any pending remote
                            // start is cancelled. Clients then see a new revision with an empty
                            // ready mask.
                            var otherSlot = customGame.FindCastConflictSlot(peer.Slot);
                            InvalidateReady(peers);
                            customGame.AdvanceRevision();
                            remoteStartPending = false;
                            var rejected = customGame.CreateSnapshot(peers);
                            Debug.LogWarning(
                                "[SOLVEDEXNet] READY_REJECTED slot=" + peer.Slot +
                                " reason=cast-conflict cast=" + rejected.GetCastIndex(peer.Slot) +
                                " otherSlot=" + otherSlot +
                                " readyMask=" + rejected.ReadyMask +
                                " revision=" + rejected.Revision);
                            BroadcastRoster(owner, peers, rejected, "ready-cast-conflict");
                            break;
                        }
                        // Only a real transition changes state. A repeated READY with the same
                        // value is not broadcast again, but it still falls through to the launch
                        // check below.
                        if (peer.Ready != ready)
                        {
                            peer.Ready = ready;
                            if (ready)
                            {
                                // readyReceivedCount counts transitions to ready, not the number
                                // of peers currently ready. One peer toggling 1, 0, 1 adds 2.
                                readyReceivedCount++;
                            }
                            else
                            {
                                // Clearing READY cancels a remote start that was waiting, because
                                // the roster that allowed it no longer holds.
                                remoteStartPending = false;
                            }

                            customGame.AdvanceRevision();
                            BroadcastRoster(owner, peers,
                                customGame.CreateSnapshot(peers),
                                ready ? "ready-set" : "ready-cleared");
                        }

                        Debug.Log("[SOLVEDEXNet] SKELETON_READY_RECEIVED slot=" + peer.Slot +
                            " value=" + value + " readyCount=" + CountReady(peers));
                        // The snapshot is taken after any revision bump above, so the launch
                        // decision sees the roster that was just broadcast.
                        var snapshot = customGame.CreateSnapshot(peers);
                        // Les deux transitions publient l'état ; seul le
                        // READY de l'hôte peut lancer l'instance.
                        if (OnlineLobbyLaunchPolicy.ShouldStartMatch(peer.Slot, ready, snapshot))
                        {
                            // A new launch resets the clean-close count, the unclean-leave slot
                            // (to -1) and the survivor log latch, so the leave tracking used in
                            // the Ping case starts fresh for this match.
                            cleanCloseCount = 0;
                            uncleanLeaveSlot = -1;
                            survivorHealthLogged = false;
                            // In the remote scenario the start is only flagged as pending here.
                            // Otherwise the launch transaction is evaluated at once against the
                            // same snapshot.
                            if (remoteScenario)
                            {
                                remoteStartPending = true;
                            }
                            else if (EvaluateLaunchTransaction(peers, snapshot, false) ==
                                OnlineLobbyLaunchDecision.CancelRosterChanged)
                            {
                                Debug.LogWarning(
                                    "[SOLVEDEXNet] SKELETON_LAUNCH_CANCELLED reason=" +
                                    DescribeLaunchCancellation(peers, snapshot) +
                                    " readyMask=" + snapshot.ReadyMask +
                                    " occupiedMask=" + snapshot.OccupiedMask +
                                    " revision=" + snapshot.Revision);
                            }
                            else
                            {
                                // matchStarted becomes true only when StartMatch returns a
                                // non-zero value. A zero result leaves the lobby open.
                                matchStarted = StartMatch(owner, peers, snapshot) != 0;
                            }
                        }
                        else if (ready && OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(peer.Slot) &&
                            snapshot.IsFrozen && !snapshot.HasPlayableTeamPopulation)
                        {
                            // Garde-fou : ce rejet ne libère pas le siège 0 ;
                            // le lobby reste ouvert.
                            Debug.LogWarning(
                                "[SOLVEDEXNet] SKELETON_LAUNCH_REJECTED slot=" + peer.Slot +
                                " reason=equipe-configuree-vide teamCount=" + snapshot.TeamCount +
                                " populatedTeams=" + snapshot.PopulatedTeamCount +
                                " occupiedMask=" + snapshot.OccupiedMask +
                                " revision=" + snapshot.Revision +
                                " action=retour-lobby");
                        }
                        else if (OnlineLobbyLaunchPolicy.IsLaunchable(snapshot))
                        {
                            Debug.Log("[SOLVEDEXNet] SKELETON_LAUNCH_AWAITING_HOST slot=" + peer.Slot +
                                " readyMask=" + snapshot.ReadyMask +
                                " occupiedMask=" + snapshot.OccupiedMask +
                                " authoritySlot=" + OnlineLobbyLaunchPolicy.LaunchAuthoritySlot);
                        }

                        break;
                    }
                    case LobbyMessage.SelectionUpdate:
                    {
                        // Payload is the claimed source slot, the cast index and the helmet index,
                        // one byte each.
                        RequireLength(reader, 4, message);
                        customGame.NoteLobbyGesture();
                        int claimedSource = reader.ReadByte();
                        int cast = reader.ReadByte();
                        int helmet = reader.ReadByte();
                        // Un siège proposé avant une compaction du cycle équipes peut
                        // encore contenir le numéro révoqué `pair + 2`. Accepter son
                        // geste chez le pair revendiqué pourrait retirer ou modifier le
                        // choix d'un autre joueur ; l'ignorer préserve le siège réel et
                        // le laisse reprendre lui-même dès qu'il voit son nouveau numéro.
                        var reclaimedEmitter = claimedSource != peer.Slot &&
                            OnlineTeamConfigurationPolicy.IsRevokedEmitterSlot(
                                claimedSource, peer.UnacknowledgedFormerSlotMask);
                        // For a revoked emitter, the peer's own slot is used for validation so the
                        // authority check does not reject it. Cast and helmet are still validated,
                        // so out-of-range values throw even in that case.
                        var authoritativeSource = reclaimedEmitter ? peer.Slot : claimedSource;
                        if (!IsSelectionUpdateValid(authoritativeSource, peer.Slot, matchStarted, cast, helmet,
                            customGame.MaximumCastIndex))
                        {
                            throw new PeerProtocolException(
                                "SelectionUpdate values or authority are invalid.");
                        }
                        if (reclaimedEmitter)
                        {
                            Debug.LogWarning("[SOLVEDEXNet] SELECT_REJECTED slot=" + peer.Slot +
                                " claimedSlot=" + claimedSource +
                                " reason=emetteur-siege-revoque-par-compaction" +
                                " action=ignored-after-slot-compaction");
                            break;
                        }
                        // Le paquet est reçu avec le numéro courant du pair : son
                        // ancien numéro est oublié.
                        peer.UnacknowledgedFormerSlotMask = 0;
                        // A cast whose catalog slug is retired is swapped for a replacement before
                        // it is stored. The stored selection and the ACCEPTED log both show the
                        // replacement, not the requested index.
                        if (MatchmadeLobbyPolicy.ReplaceRetiredSelection(cast,
                            OnlineCastCatalogSlugs.Current,
                            OnlineCastCatalogSlugs.IsRetired,
                            customGame.MaximumCastIndex,
                            out var replacement))
                        {
                            Debug.Log("[SOLVEDEXNet] SELECT_CAST_RETIRE slot=" + peer.Slot +
                                " cast=" + cast + " remplace=" + replacement +
                                " resolution=" + MatchmadeCastResolution.DefaultedRetiredSlug);
                            cast = replacement;
                        }
                        // SetSelection reports whether anything actually changed. A selection
                        // identical to the current one does not invalidate readiness or trigger a
                        // broadcast.
                        var selectionChanged = customGame.SetSelection(peer.Slot, cast, helmet);
                        Debug.Log("[SOLVEDEXNet] SELECT_ACCEPTED slot=" + peer.Slot + " cast=" + cast +
                            " hat=" + helmet + " changed=" + (selectionChanged ? 1 : 0));
                        if (selectionChanged)
                        {
                            // Any real change to a selection clears every peer's READY, advances
                            // the revision and cancels a pending remote start. The same sequence
                            // is repeated after every accepted lobby change below, so no launch
                            // can proceed on a roster a player had not confirmed.
                            InvalidateReady(peers);
                            customGame.AdvanceRevision();
                            remoteStartPending = false;
                            BroadcastRoster(owner, peers,
                                customGame.CreateSnapshot(peers), "selection");
                        }

                        break;
                    }
                    case LobbyMessage.HostSettingsUpdate:
                    {
                        // Payload is claimed source, map id and score goal, one byte each.
                        RequireLength(reader, 4, message);
                        customGame.NoteLobbyGesture();
                        var claimedSource = reader.ReadByte();
                        var mapId = reader.ReadByte();
                        var goal = reader.ReadByte();
                        // Only seat 0 may change host settings, it must claim its own slot, and it
                        // may only do so before the match. An invalid map id or score goal closes
                        // the peer rather than being clamped.
                        if (peer.Slot != 0 ||
                            claimedSource != peer.Slot || matchStarted ||
                            !PlayableOnlineCustomGameSnapshot.IsMapIdValid(mapId) ||
                            !PlayableOnlineCustomGameSnapshot.IsScoreGoalValid(goal))
                        {
                            throw new PeerProtocolException(
                                "HostSettingsUpdate values or authority are invalid.");
                        }

                        // SetHostSettings reports whether anything changed. Resending the current
                        // settings is accepted without invalidating readiness.
                        var changed = customGame.SetHostSettings(mapId, goal);
                        Debug.Log("[SOLVEDEXNet] CONFIG_ACCEPTED slot=0 mapId=" + mapId +
                            " scoreGoal=" + goal + " changed=" + (changed ? 1 : 0));
                        if (changed)
                        {
                            InvalidateReady(peers);
                            customGame.AdvanceRevision();
                            remoteStartPending = false;
                            BroadcastRoster(owner, peers,
                                customGame.CreateSnapshot(peers), "host-settings");
                        }

                        break;
                    }
                    case LobbyMessage.HostTimeEffectsUpdate:
                    {
                        RequireLength(reader, 3, message);
                        customGame.NoteLobbyGesture();
                        var claimedSource = reader.ReadByte();
                        var wireValue = reader.ReadByte();
                        // Authority is checked before the value, so the two failures raise
                        // separate exceptions with their own diagnostics.
                        if (peer.Slot != 0 ||
                            claimedSource != peer.Slot || matchStarted)
                        {
                            throw new PeerProtocolException(
                                "HostTimeEffectsUpdate authority is invalid : slot=" + claimedSource +
                                " peerSlot=" + peer.Slot + " matchStarted=" +
                                (matchStarted ? 1 : 0) +
                                " (seul le siege 0 regle la partie, et jamais apres le lancement).");
                        }

                        // The exception text states the accepted wire values as 0 or 1.
                        if (!PlayableOnlineCustomGameSnapshot.IsTimeEffectsWireValueValid(wireValue))
                        {
                            throw new PeerProtocolException(
                                "HostTimeEffectsUpdate value is invalid : received=" + wireValue +
                                " expected=0|1.");
                        }

                        var changed = customGame.SetHostTimeEffects(wireValue);
                        Debug.Log("[SOLVEDEXNet] TIME_EFFECTS_ACCEPTED slot=0 value=" + wireValue +
                            " changed=" + (changed ? 1 : 0));
                        if (changed)
                        {
                            InvalidateReady(peers);
                            customGame.AdvanceRevision();
                            remoteStartPending = false;
                            BroadcastRoster(owner, peers,
                                customGame.CreateSnapshot(peers), "host-time-effects");
                        }

                        break;
                    }
                    case LobbyMessage.TeamConfigurationUpdate:
                    {
                        // Payload is claimed source, operation and value, one byte each. The
                        // operation chooses between team assignment and team count.
                        RequireLength(reader, 4, message);
                        customGame.NoteLobbyGesture();
                        var claimedSource = reader.ReadByte();
                        var operation = reader.ReadByte();
                        var value = reader.ReadByte();
                        // Référence antérieure à une compaction : un pair qui n'a
                        // pas encore reçu ce roster peut conserver l'ancien numéro `pair + 2`.
                        // Son geste est alors proprement ignoré.
                        var formerEmitterSlot = peer.UnacknowledgedFormerSlotMask;
                        if (claimedSource == peer.Slot)
                        {
                            // Paquet reçu depuis le nouveau numéro : l'ancien numéro
                            // est oublié.
                            peer.UnacknowledgedFormerSlotMask = 0;
                        }

                        // Assignment: a peer puts its own seat into a team. The policy returns
                        // null when the assignment is acceptable, and otherwise a reason string.
                        if (operation == (byte)TeamConfigurationOperation.Assignment)
                        {
                            var rejection = OnlineTeamConfigurationPolicy.ValidateAssignment(
                                peer.Slot, claimedSource, matchStarted, customGame.TeamCount, value);
                            if (rejection != null)
                            {
                                var reclaimedEmitter =
                                    rejection == "emetteur-non-proprietaire" &&
                                    OnlineTeamConfigurationPolicy.IsRevokedEmitterSlot(claimedSource,
                                        formerEmitterSlot);
                                // A non-owner emitter is fatal unless it is a revoked former slot.
                                // Every other rejection reason is only logged.
                                if (rejection == "emetteur-non-proprietaire" && !reclaimedEmitter)
                                {
                                    throw new PeerProtocolException(
                                        "TeamConfigurationUpdate emitter does not speak this " +
                                        "protocol : claimedSource=" + claimedSource +
                                        " peerSlot=" + peer.Slot +
                                        " (le siege source est toujours le siege du pair).");
                                }

                                var reason = reclaimedEmitter
                                    ? "emetteur-siege-revoque-par-compaction"
                                    : rejection;
                                Debug.LogWarning("[SOLVEDEXNet] TEAM_ASSIGNMENT_REJECTED slot=" +
                                    peer.Slot + " claimedSource=" + claimedSource +
                                    " reason=" + reason + " received=" + value +
                                    " teamCount=" + customGame.TeamCount +
                                    " expected=1..TeamCount action=" +
                                    (matchStarted
                                        ? "ignored-after-match-start"
                                        : reclaimedEmitter
                                            ? "ignored-after-slot-compaction"
                                            : "authoritative-roster-rebroadcast"));
                                // Le rejet d'un geste reçu ne justifie pas de
                                // fermeture : le roster d'autorité est renvoyé.
                                if (!matchStarted && !reclaimedEmitter)
                                {
                                    BroadcastRoster(owner, peers,
                                        customGame.CreateSnapshot(peers),
                                        "team-assignment-rejected");
                                }
                                break;
                            }

                            // The assignment is stored under the peer's real slot, never under the
                            // claimed source.
                            var assignmentChanged = customGame.SetTeamAssignment(peer.Slot, value);
                            var assignmentReason = "team-assignment";
                            Debug.Log("[SOLVEDEXNet] TEAM_ASSIGNMENT_ACCEPTED slot=" + peer.Slot +
                                " team=" + value + " changed=" + (assignmentChanged ? 1 : 0));
                            if (assignmentChanged)
                            {
                                InvalidateReady(peers);
                                customGame.AdvanceRevision();
                                remoteStartPending = false;
                                BroadcastRoster(owner, peers,
                                    customGame.CreateSnapshot(peers), assignmentReason);
                            }

                            break;
                        }

                        // TeamCount is validated by a separate policy that takes the same slot,
                        // claimed source and match state, but no current team count.
                        if (operation == (byte)TeamConfigurationOperation.TeamCount)
                        {
                            var rejection = OnlineTeamConfigurationPolicy.ValidateTeamCount(
                                peer.Slot, claimedSource, matchStarted, value);
                            if (rejection != null)
                            {
                                // Un émetteur usurpé, un siège autre que l'hôte ou un
                                // compte hors plage ferment la connexion ; les autres
                                // rejets renvoient le roster d'autorité.
                                if (rejection == "emetteur-non-proprietaire" ||
                                    rejection == "compte-equipes-reserve-au-siege-0" ||
                                    rejection == "compte-equipes-hors-plage")
                                {
                                    throw new PeerProtocolException(
                                        "TeamConfigurationUpdate authority or value is invalid : " +
                                        "reason=" + rejection + " claimedSource=" + claimedSource +
                                        " peerSlot=" + peer.Slot +
                                        " (seul le siege 0 regle le compte d'equipes, et le siege " +
                                        "source est toujours le siege du pair).");
                                }

                                Debug.LogWarning("[SOLVEDEXNet] TEAM_COUNT_REJECTED slot=" + peer.Slot +
                                    " claimedSource=" + claimedSource +
                                    " reason=" + rejection + " received=" + value +
                                    " expectedHost=0 expectedCount=0|2|3" +
                                    " action=" + (matchStarted
                                        ? "ignored-after-match-start"
                                        : "authoritative-roster-rebroadcast"));
                                if (!matchStarted)
                                {
                                    BroadcastRoster(owner, peers,
                                        customGame.CreateSnapshot(peers), "team-count-rejected");
                                }
                                break;
                            }

                            // Per the accepted log's assignmentPolicy tag, changing the count
                            // resets team assignments through the seat cycle. The usual readiness
                            // invalidation follows only when the count actually changed.
                            var countChanged = customGame.SetHostTeamCount(value);
                            var countReason = "host-team-count";
                            Debug.Log("[SOLVEDEXNet] TEAM_COUNT_ACCEPTED slot=0" +
                                " teamCount=" + value + " changed=" + (countChanged ? 1 : 0) +
                                " assignmentPolicy=seat-cycle-reset");
                            if (countChanged)
                            {
                                InvalidateReady(peers);
                                customGame.AdvanceRevision();
                                remoteStartPending = false;
                                BroadcastRoster(owner, peers,
                                    customGame.CreateSnapshot(peers), countReason);
                            }

                            break;
                        }

                        // Reaching this line means the operation byte was neither Assignment nor
                        // TeamCount, and the exception lists 1|2 as expected.
                        throw new PeerProtocolException(
                            "TeamConfigurationUpdate operation is invalid : received=" + operation +
                            " expected=1|2.");
                    }
                    case LobbyMessage.Ping:
                    {
                        // Payload is a 4-byte sequence number.
                        RequireLength(reader, 5, message);
                        var sequence = reader.ReadUInt();
                        // The post-increment compares against the current expected value and then
                        // advances it. With ExpectedSequence 7, a ping of 7 passes and 8 becomes
                        // expected. Any gap or repeat closes the peer.
                        if (sequence != peer.ExpectedSequence++)
                        {
                            throw new PeerProtocolException(
                                "Unexpected heartbeat sequence.");
                        }

                        // Un pair peut émettre des pings à cadence libre : chaque pong
                        // est un envoi fiable neuf, donc ClassifyHeartbeat en borne
                        // la cadence.
                        if (OnlineLobbyProducerBudget.ClassifyHeartbeat(
                            peer.ProducerNowSeconds, peer.HeartbeatLastServedSeconds) ==
                            LobbyProducerDisposition.Ignore)
                        {
                            // As with hello replays, every dropped ping is counted but the warning
                            // is logged once per peer.
                            peer.HeartbeatsIgnored++;
                            if (!peer.HeartbeatThrottleLogged)
                            {
                                peer.HeartbeatThrottleLogged = true;
                                Debug.LogWarning(
                                    "[SOLVEDEXNet] SKELETON_HEARTBEAT_THROTTLED side=server slot=" + peer.Slot +
                                    " sequence=" + sequence + " cause=hors-cadence intervalle=" +
                                    OnlineLobbyProducerBudget.MinimumReplyIntervalSeconds.ToString(
                                        "F3", System.Globalization.CultureInfo.InvariantCulture) +
                                    " action=aucun-pong-aucun-release");
                            }

                            break;
                        }

                        // RetenterLePong receives only the owner and the peer, so the sequence to
                        // answer reaches it through PendingPongSequence.
                        peer.PendingPongSequence = sequence;
                        RetenterLePong(owner, peer);
                        owner.FlushSend();
                        if (NetVerboseLogging.Enabled)
                        {
                            Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=server slot=" +
                                peer.Slot + " sequence=" + sequence +
                                " pipeline=ControlReliable");
                        }

                        // After an unclean leave during a match, the first successful ping from
                        // any other seat is logged once as proof the survivor is still connected.
                        // The latch is reset when the next launch starts.
                        if (matchStarted && uncleanLeaveSlot >= 0 &&
                            peer.Slot != uncleanLeaveSlot && !survivorHealthLogged)
                        {
                            survivorHealthLogged = true;
                            Debug.Log(
                                "[SOLVEDEXNet] SKELETON_SURVIVOR_HEALTHY slot=" + peer.Slot +
                                " afterLeaveSlot=" + uncleanLeaveSlot);
                        }

                        break;
                    }
                    case LobbyMessage.MatchPresentationAcknowledged:
                    {
                        RequireLength(reader, 2, message);
                        var slot = reader.ReadByte();
                        // This acknowledgement is only valid in a matchmade lobby and only for the
                        // sender's own slot. Both failures are fatal.
                        if (matchmadeLobby == null || slot != peer.Slot)
                        {
                            throw new PeerProtocolException(
                                "MatchPresentationAcknowledged authority is invalid : claimed=" +
                                slot + " peerSlot=" + peer.Slot + " matchmade=" +
                                (matchmadeLobby == null ? 0 : 1) + ".");
                        }

                        // Repeated acknowledgements are accepted, but only the first sets the flag
                        // and logs.
                        if (!peer.PresentationAcknowledged)
                        {
                            peer.PresentationAcknowledged = true;
                            Debug.Log(
                                "[SOLVEDEXNet] MATCHMADE_PRESENTATION_ACK slot=" + peer.Slot);
                        }

                        break;
                    }
                    case LobbyMessage.Close:
                    {
                        // Close has no payload beyond the type byte.
                        RequireLength(reader, 1, message);
                        // The acknowledgement is sent and flushed before CloseRequested is set.
                        // From then on, further data throws, and the eventual Disconnect is
                        // treated as an expected client close.
                        if (SendMessage(owner, peer.Connection, LobbyMessage.CloseAcknowledged) ==
                            LobbySendResult.PeerUnreachable)
                        {
                            ReleaseUnreachablePeer(peer, LobbyMessage.CloseAcknowledged);
                            continue;
                        }

                        owner.FlushSend();
                        peer.CloseRequested = true;
                        // The activity timer restarts so the wait for the peer's disconnect is
                        // measured from the acknowledgement.
                        peer.Activity.Restart();
                        Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=server slot=" + peer.Slot);
                        break;
                    }
                    // Message types with no case here, including any types routed only to unseated
                    // peers, close a seated peer.
                    default:
                        throw new PeerProtocolException(
                            "Unexpected server lobby message " + message + ".");
                }
            }

            // The loop only ends once the queue is empty, so this method always returns false.
            // Failures leave through PeerProtocolException instead.
            return false;
        }
    }
}
