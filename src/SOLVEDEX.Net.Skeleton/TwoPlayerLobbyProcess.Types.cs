#if SOLVEDEX_NET_TRANSPORT_SERVICES
using System;
using System.Diagnostics;
using System.Net.Http;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        internal enum LobbyMessage : byte
        {
            ClientHello = 1,
            ServerHello = 2,
            VersionRejected = 3,
            Ping = 4,
            Pong = 5,
            Close = 6,
            CloseAcknowledged = 7,
            SlotAssigned = 8,
            Ready = 9,
            MatchStart = 10,
            SelectionUpdate = 11,
            HostSettingsUpdate = 12,
            RosterSnapshot = 13,
            HostTimeEffectsUpdate = 14,
            TeamConfigurationUpdate = 15,
            ServerChallenge = 16,
            ClientProof = 17,
            AdmissionRejected = 18,
            CatalogRejected = 19,
            MatchPresentation = 20,
            MatchPresentationAcknowledged = 21,
            MatchmadeSeatLoadout = 22,
            MatchmadeSeatAppearance = 23,
            CustomSeatNames = 24,
            MatchTuning = 25,
            RejoinAccepted = 26,
            MatchmadeSeatRewards = 27,
            MatchmadeSeatEmoteWheel = 28,
            Heartbeat = OnlineRuntimeHandoffWindowPolicy.ClientHeartbeat,
            HeartbeatAck = OnlineRuntimeHandoffWindowPolicy.ClientHeartbeatAcknowledged
        }

        internal enum TeamConfigurationOperation : byte
        {
            Assignment = 1,
            TeamCount = 2
        }

        private enum ClientBehavior
        {
            Normal,
            LeaveBeforeReady,
            HoldAfterMatch,
            RemotePlay,
            PlayableOnline
        }

        private enum LobbySendResult : byte
        {
            Sent,
            Backpressure,
            PeerUnreachable,
            TransportFault,
            PayloadRefused
        }

        private sealed partial class ServerCustomGameState
        {
            public int TimeEffectsWireValue { get; private set; }
            public int TeamCount { get; private set; }
            public int MaximumCastIndex { get { return maximumCastIndex; } }

            public bool SetSelection(int slot, int castIndex, int hatIndex)
            {
                if (castIndices[slot] == castIndex && hatIndices[slot] == hatIndex)
                {
                    return false;
                }
                castIndices[slot] = castIndex;
                hatIndices[slot] = hatIndex;
                return true;
            }
            public bool PoserLeChapeauDeGameplay(int seat, int hatIndex)
            {
                if (seat < 0 || seat >= hatIndices.Length
                    || (matchmadeSeatMask & (1 << seat)) == 0
                    || !PlayableOnlineCustomGameSnapshot.IsHatIndexValid(hatIndex))
                    return false;
                if (hatIndices[seat] == hatIndex)
                    return false;
                hatIndices[seat] = hatIndex;
                return true;
            }
            public bool SetHostSettings(int mapId, int scoreGoal)
            {
                scoreGoalCustomized = true;
                if (MapId == mapId && ScoreGoal == scoreGoal)
                {
                    return false;
                }
                MapId = mapId;
                ScoreGoal = scoreGoal;
                return true;
            }

            public bool SetHostTimeEffects(int timeEffectsWireValue)
            {
                if (TimeEffectsWireValue == timeEffectsWireValue)
                {
                    return false;
                }
                TimeEffectsWireValue = timeEffectsWireValue;
                return true;
            }

            public bool SetHostTeamCount(int teamCount)
            {
                if (TeamCount == teamCount)
                {
                    return false;
                }
                TeamCount = teamCount;
                for (int slot = 0; slot < teamAssignments.Length; slot++)
                {
                    teamAssignments[slot] =
                        TeamRosterPolicy.DefaultTeamForSeat(slot, teamCount);
                }
                return true;
            }

            public bool SetTeamAssignment(int slot, int team)
            {
                if (teamAssignments[slot] == team) return false;
                teamAssignments[slot] = team;
                return true;
            }

            public bool ClearSlots(int slotMask)
            {
                bool changed = false;
                for (int slot = 0; slot < 6; slot++)
                {
                    if ((slotMask & (1 << slot)) == 0) continue;
                    if (castIndices[slot] != -1 || hatIndices[slot] != 0)
                    {
                        castIndices[slot] = -1;
                        hatIndices[slot] = 0;
                        changed = true;
                    }
                }
                return changed;
            }

            public void MoveSlot(int sourceSlot, int destinationSlot)
            {
                if (sourceSlot == destinationSlot) return;
                if (sourceSlot < 0 || sourceSlot >= 6
                    || destinationSlot < 0 || destinationSlot >= sourceSlot
                    || castIndices[destinationSlot] != -1 || hatIndices[destinationSlot] != 0)
                    throw new InvalidOperationException("Lobby slot compaction is inconsistent.");
                castIndices[destinationSlot] = castIndices[sourceSlot];
                hatIndices[destinationSlot] = hatIndices[sourceSlot];
                castIndices[sourceSlot] = -1;
                hatIndices[sourceSlot] = 0;
            }

            public bool HasSelection(int slot)
            {
                return PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(
                    castIndices[slot], maximumCastIndex);
            }
            public bool HasCastConflict(int slot) { return FindCastConflictSlot(slot) >= 0; }
            public int FindCastConflictSlot(int slot)
            {
                if (!HasSelection(slot)) return -1;
                for (int other = 0; other < 6; other++)
                    if (other != slot && HasSelection(other)
                        && castIndices[slot] == castIndices[other]) return other;
                return -1;
            }
            public void AdvanceRevision()
            {
                if (Revision == uint.MaxValue) throw new InvalidOperationException("Custom-game revision exhausted.");
                Revision++;
            }
            public PlayableOnlineCustomGameSnapshot CreateSnapshot(ServerPeer[] peers)
            {
                byte readyMask = 0;
                byte occupiedMask = 0;
                if (IsMatchmade)
                {
                    occupiedMask = matchmadeSeatMask;
                    readyMask = matchmadeSeatMask;
                }
                else
                {
                    for (int index = 0; index < peers.Length; index++)
                    {
                        ServerPeer peer = peers[index];
                        if (peer == null || peer.Slot < 0) continue;
                        occupiedMask |= (byte)(1 << peer.Slot);
                        if (peer.Ready) readyMask |= (byte)(1 << peer.Slot);
                    }
                }
                // L'hote n'a jamais pousse un score-limite : le recalcul suit
                // le remplissage des vraies places de chaque salle.
                if (!scoreGoalCustomized)
                    ScoreGoal = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(
                        OnlineSessionPolicy.CountOccupiedSlots(occupiedMask));
                return new PlayableOnlineCustomGameSnapshot(
                    Revision, MapId, ScoreGoal, castIndices, hatIndices,
                    readyMask, occupiedMask, TimeEffectsWireValue, TeamCount, teamAssignments,
                    maximumCastIndex, IsMatchmade);
            }
        }

        private struct LobbyAdmissionConnection : IJoinAdmissionConnection
        {
            private readonly UtpDriverOwner owner;
            private readonly ServerPeer[] peers;
            private readonly ServerPeer peer;
            private readonly byte protocolVersion;
            private readonly int[] assignmentCounts;
            private readonly ServerCustomGameState customGame;
            private readonly MatchmadeLobbyState matchmadeLobby;

            internal LobbyAdmissionConnection(UtpDriverOwner owner, ServerPeer peer)
                : this(owner, null, peer, 0, null, null, null)
            {
            }

            internal LobbyAdmissionConnection(
                UtpDriverOwner owner,
                ServerPeer[] peers,
                ServerPeer peer,
                byte protocolVersion,
                int[] assignmentCounts,
                ServerCustomGameState customGame,
                MatchmadeLobbyState matchmadeLobby)
            {
                this.owner = owner;
                this.peers = peers;
                this.peer = peer;
                this.protocolVersion = protocolVersion;
                this.assignmentCounts = assignmentCounts;
                this.customGame = customGame;
                this.matchmadeLobby = matchmadeLobby;
            }

            public string LogTag { get { return "SKELETON"; } }
            public JoinAdmissionAttempt Attempt
            {
                get { return peer.Admission; }
                set { peer.Admission = value; }
            }

            public JoinAdmissionSendResult SendVersionRejected(
                byte expectedVersion,
                byte receivedVersion)
            {
                return Translate(SendMessage(
                    owner,
                    peer.Connection,
                    LobbyMessage.VersionRejected,
                    expectedVersion,
                    receivedVersion,
                    0u,
                    null));
            }

            public JoinAdmissionSendResult SendCatalogRejected()
            {
                return Translate(SendMessage(
                    owner,
                    peer.Connection,
                    LobbyMessage.CatalogRejected,
                    0,
                    0,
                    0u,
                    null));
            }

            public JoinAdmissionSendResult SendServerChallenge(byte[] nonce)
            {
                return Translate(TwoPlayerLobbyProcess.SendServerChallenge(owner, peer.Connection, nonce));
            }

            public JoinAdmissionSendResult SendAdmissionRejected(JoinAdmissionReason reason)
            {
                return Translate(TwoPlayerLobbyProcess.SendAdmissionRejected(owner, peer.Connection, reason));
            }

            public void FlushSend()
            {
                owner.FlushSend();
            }

            public void BeginRejectionLinger()
            {
                peer.Rejecting = true;
                peer.Activity.Restart();
            }

            public void ReleaseUnreachable(byte message)
            {
                ReleaseUnreachablePeer(peer, (LobbyMessage)message);
            }

            public void RequestRelease(string reason)
            {
                TwoPlayerLobbyProcess.RequestRelease(peer, reason, false);
            }

            public void Admit()
            {
                AssignLobbySlot(
                    owner,
                    peers,
                    peer,
                    protocolVersion,
                    assignmentCounts,
                    customGame,
                    matchmadeLobby);
            }

            private static JoinAdmissionSendResult Translate(LobbySendResult result)
            {
                switch (result)
                {
                    case LobbySendResult.Sent:
                        return JoinAdmissionSendResult.Sent;
                    case LobbySendResult.Backpressure:
                        return JoinAdmissionSendResult.Backpressure;
                    case LobbySendResult.PeerUnreachable:
                        return JoinAdmissionSendResult.PeerUnreachable;
                    default:
                        return JoinAdmissionSendResult.TransportFault;
                }
            }
        }
    }
}
#endif
