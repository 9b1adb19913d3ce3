/*
 * Sends lobby messages over the reliable control channel and freezes the launch packet that is
 * replayed to a returning player. Every send goes through SendLobbyPayload, which takes a writer
 * delegate, so each message type supplies only its wire writer. Figer runs the same kind of
 * delegate against a temporary buffer and keeps the bytes instead of sending them. Test hooks can
 * replace the seat-loadout and seat-names sends, and the match tuning is the base value unless a
 * test sets one. FigerLesFondationsDuRetour collects admissions and per-seat messages into the
 * packet and turns any failure into null, so the match continues without rejoin.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Byte capacity of each frozen message's temporary writer; a message that does not fit
        /// fails its writes, and Figer then throws.
        /// </summary>
        private const int LaunchPacketMessageCapacity = 1400;

        /// <summary>The match tuning this server hands its clients; the base unless a test sets one.</summary>
        private static MatchTuningV28 ReglageDuMatch
        {
            get { return matchTuningForTests ?? MatchTuningV28.Base; }
        }

        /// <summary>
        /// The delegate returns false with a refusal text to reject the payload; overflow is
        /// detected separately through the writer's HasFailedWrites.
        /// </summary>
        private delegate bool LobbyPayloadWriter(ref DataStreamWriter writer, out string refusal);

        /// <summary>Begins a reliable send, writes the payload and ends the send; a refused payload
        /// is aborted and reported as PayloadRefused.</summary>
        private static LobbySendResult SendLobbyPayload(UtpDriverOwner owner, NetworkConnection connection,
            LobbyMessage message, bool crierChaqueEchec, LobbyPayloadWriter write, out int utpStatus,
            out string stage)
        {
            stage = "begin";
            utpStatus = owner.BeginSendControlReliable(connection, out DataStreamWriter writer);
            // A nonzero begin status returns before any payload is written, leaving stage at
            // "begin".
            if (utpStatus != 0)
            {
                return ObserveLobbySendFailure(message, utpStatus, crierChaqueEchec);
            }
            string refusal;
            // Both a delegate refusal and an overflowed writer abort the send that was begun; when
            // the refusal is null, the log names writer-overflow.
            if (!write(ref writer, out refusal) || writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                stage = "payload";
                Debug.LogError("[SOLVEDEXNet] SKELETON_PAYLOAD_REFUSED side=server message=" + message +
                    " cause=" + (refusal ?? "writer-overflow") + " action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            stage = "end";
            utpStatus = owner.EndSend(writer);
            // Only a negative end status is a failure here; zero or a positive status counts as
            // sent.
            if (utpStatus < 0)
            {
                return ObserveLobbySendFailure(message, utpStatus, crierChaqueEchec);
            }
            stage = "sent";
            return LobbySendResult.Sent;
        }

        private static LobbySendResult SendMatchTuning(UtpDriverOwner owner, NetworkConnection connection,
            int slot, MatchTuningV28 tuning, bool crierChaqueEchec, out int utpStatus, out string stage)
        {
            LobbySendResult result = SendLobbyPayload(owner, connection, LobbyMessage.MatchTuning,
                crierChaqueEchec, (ref DataStreamWriter writer, out string refusal) =>
                {
                    refusal = null;
                    // This writer gives no refusal text, so a failed tuning write is logged as
                    // writer-overflow.
                    return MatchTuningWireV28.TryWrite(ref writer, tuning);
                }, out utpStatus, out stage);
            if (result == LobbySendResult.Sent)
            {
                Debug.Log("[SOLVEDEXNet] MATCH_TUNING_SENT slot=" + slot + " " + tuning);
            }
            return result;
        }

        private static LobbySendResult SendMatchmadePresentation(UtpDriverOwner owner,
            NetworkConnection connection, long serverNowUnixMilliseconds, long deadlineUnixMilliseconds,
            MatchmadePresentationSeatV25[] seats)
        {
            // Failures are not shouted, and the UTP status and stage are discarded.
            return SendLobbyPayload(owner, connection, LobbyMessage.MatchPresentation, false,
                (ref DataStreamWriter writer, out string refusal) => MatchmadePresentationWireV25.TryWrite(
                    ref writer, (byte)LobbyMessage.MatchPresentation, serverNowUnixMilliseconds,
                    deadlineUnixMilliseconds, seats, out refusal),
                out _, out _);
        }

        /// <summary>One presentation seat per roster seat: its frozen cast and its display name.</summary>
        private static MatchmadePresentationSeatV25[] BuildPresentationSeats(
            PlayableOnlineCustomGameSnapshot snapshot, MatchmadeRoster roster)
        {
            var seats = new MatchmadePresentationSeatV25[roster.SeatCount];
            for (int seat = 0; seat < seats.Length; seat++)
            {
                // The cast comes from the snapshot, not the roster, so it is the value held when
                // the snapshot was frozen.
                seats[seat].CastIndex = snapshot.GetCastIndex(seat);
                seats[seat].DisplayName = roster.Seat(seat).DisplayName;
            }
            return seats;
        }

        private static LobbySendResult SendMatchmadeSeatLoadout(UtpDriverOwner owner,
            NetworkConnection connection, int slot, int seat, MatchmadeSeatLoadoutV26 loadout,
            bool crierChaqueEchec)
        {
            // When set, the test hook replaces the whole send, and its int result is cast to
            // LobbySendResult.
            Func<int, int, int> send = seatLoadoutSendForTests;
            if (send != null)
            {
                return (LobbySendResult)send(slot, seat);
            }
            return SendLobbyPayload(owner, connection, LobbyMessage.MatchmadeSeatLoadout, crierChaqueEchec,
                (ref DataStreamWriter writer, out string refusal) => MatchmadeSeatLoadoutWireV26.TryWrite(
                    ref writer, (byte)LobbyMessage.MatchmadeSeatLoadout, seat, loadout, out refusal),
                out _, out _);
        }

        private static LobbySendResult SendCustomSeatNames(UtpDriverOwner owner, NetworkConnection connection,
            int slot, byte occupation, string[] noms, string[] comptes, out int octets)
        {
            octets = 0;
            Func<int, int> send = seatNamesSendForTests;
            if (send != null)
            {
                return (LobbySendResult)send(slot);
            }
            // A local receives the byte count because a lambda cannot assign the out parameter; it
            // is copied out after the send, and octets stays 0 when the hook answers.
            int ecrits = 0;
            LobbySendResult result = SendLobbyPayload(owner, connection, LobbyMessage.CustomSeatNames, false,
                (ref DataStreamWriter writer, out string refusal) => CustomSeatNamesWireV27.TryWrite(
                    ref writer, (byte)LobbyMessage.CustomSeatNames, occupation, noms, comptes, out ecrits,
                    out refusal),
                out _, out _);
            octets = ecrits;
            return result;
        }

        /// <summary>The accounts of a matchmade roster, frozen for the match result; personas have none.</summary>
        private static PlayableOnlineParticipantRoster FreezeMatchmadeParticipantRoster(
            MatchmadeRoster roster, int actorCount)
        {
            try
            {
                var accounts = new string[actorCount];
                // The array is sized by actorCount; seats beyond the roster keep a null account.
                for (int seat = 0; seat < actorCount && seat < roster.SeatCount; seat++)
                {
                    accounts[seat] = roster.Seat(seat).AccountId;
                }
                return PlayableOnlineParticipantRoster.Freeze(accounts, actorCount, false);
            }
            catch (Exception)
            {
                // Any exception degrades to an unattestable roster of the same size instead of
                // failing the caller.
                Debug.LogError("[SOLVEDEXMatch] MATCH_RESULT_ROSTER_DEGRADED reason=participant-roster-invalid");
                return PlayableOnlineParticipantRoster.CreateUnattestableTotal(actorCount);
            }
        }

        /// <summary>
        /// Freezes what a returning player is replayed: each human seat's admission and the launch
        /// packet (roster, tuning, per-seat loadout or appearance and rewards, seat names, MATCH_START).
        /// Null, logged, when the packet cannot be built: the match goes on without rejoin.
        /// </summary>
        private static PlayableOnlineRejoinFoundations FigerLesFondationsDuRetour(ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot gel, byte aiSeatMask, JoinAdmissionRegistry admissionRegistry,
            MatchmadeRoster roster, string[] noms, string[] comptes, byte occupationDesNoms,
            string[] nomsSignes)
        {
            try
            {
                int seats = gel.ActorCount;
                var admissions = new JoinAdmissionAttempt[seats];
                for (int index = 0; index < peers.Length; index++)
                {
                    ServerPeer peer = peers[index];
                    // Only peers whose slot lies inside the snapshot's actor count and is not set
                    // in aiSeatMask contribute; for example, aiSeatMask 0b10 skips slot 1, and
                    // that seat keeps the default admission.
                    if (peer != null && peer.Slot >= 0 && peer.Slot < seats && (aiSeatMask & (1 << peer.Slot)) == 0)
                    {
                        admissions[peer.Slot] = peer.Admission;
                    }
                }
                MatchTuningV28 tuning = ReglageDuMatch;
                var seatMessages = new byte[seats][];
                var rewardsMessages = new byte[seats][];
                var wheelMessages = new byte[seats][];
                for (int seat = 0; seat < seats; seat++)
                {
                    // With no roster, or for a seat past its end, the loadout is Absent.
                    MatchmadeSeatLoadoutV26 loadout = roster != null && seat < roster.SeatCount
                        ? roster.Seat(seat).Loadout : MatchmadeSeatLoadoutV26.Absent;
                    // A served loadout becomes the seat's only message; continue skips the
                    // appearance and rewards for that seat.
                    if (loadout.Servi)
                    {
                        seatMessages[seat] = Figer((ref DataStreamWriter w, out string r) =>
                            MatchmadeSeatLoadoutWireV26.TryWrite(ref w, (byte)LobbyMessage.MatchmadeSeatLoadout,
                                seat, loadout, out r));
                        continue;
                    }
                    SeatAppearanceV27 apparence = OnlineSeatApparences.Get(seat);
                    // With no appearance, the seat has no seat message, and its rewards are not
                    // looked up.
                    if (apparence == null)
                    {
                        continue;
                    }
                    seatMessages[seat] = Figer((ref DataStreamWriter w, out string r) =>
                        SeatAppearanceWireV27.TryWrite(ref w, (byte)LobbyMessage.MatchmadeSeatAppearance,
                            apparence, out _, out r));
                    SeatRewardsV29 recompenses = OnlineSeatRecompenses.Get(seat);
                    if (recompenses != null)
                    {
                        // The signed name goes only into the visible-rewards part; the wheel part
                        // gets null. Both parts carry the appearance revision.
                        string nomSigne = nomsSignes != null && seat < nomsSignes.Length ? nomsSignes[seat] : null;
                        rewardsMessages[seat] = Figer((ref DataStreamWriter w, out string r) =>
                            SeatAppearanceWireV29.TryWritePart(ref w, (byte)LobbyMessage.MatchmadeSeatRewards,
                                PartieDesRecompensesV29.Visibles, seat, apparence.Revision, recompenses, nomSigne,
                                out _, out r));
                        wheelMessages[seat] = Figer((ref DataStreamWriter w, out string r) =>
                            SeatAppearanceWireV29.TryWritePart(ref w, (byte)LobbyMessage.MatchmadeSeatEmoteWheel,
                                PartieDesRecompensesV29.Roue, seat, apparence.Revision, recompenses, null,
                                out _, out r));
                    }
                }
                // Names are frozen only when noms is non-null and TableDecrite accepts it with
                // comptes; otherwise the packet has no names message.
                byte[] names = noms == null || !TableDecrite(noms, comptes) ? null
                    : Figer((ref DataStreamWriter w, out string r) => CustomSeatNamesWireV27.TryWrite(
                        ref w, (byte)LobbyMessage.CustomSeatNames, occupationDesNoms, noms, comptes, out _, out r));
                // The roster snapshot and MATCH_START are both written by FigerLeRoster from the
                // same frozen snapshot and differ only in message type. The tuning message is
                // frozen only when the tuning is not the base. A throw from any Figer call lands
                // in the catch below.
                var packet = new PlayableOnlineLaunchPacket(gel, tuning,
                    Figer((ref DataStreamWriter w, out string r) => FigerLeRoster(ref w, LobbyMessage.RosterSnapshot, gel, out r)),
                    tuning.IsBase ? null : Figer((ref DataStreamWriter w, out string r) =>
                    {
                        r = null;
                        return MatchTuningWireV28.TryWrite(ref w, tuning);
                    }),
                    seatMessages, rewardsMessages, wheelMessages, names,
                    Figer((ref DataStreamWriter w, out string r) => FigerLeRoster(ref w, LobbyMessage.MatchStart, gel, out r)));
                return new PlayableOnlineRejoinFoundations(admissionRegistry, admissions, packet);
            }
            catch (Exception exception)
            {
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_FOUNDATIONS_DROPPED cause=" +
                    exception.GetType().Name + " consequence=retour-en-partie-refuse-pour-ce-match match=conserve");
                return null;
            }
        }

        private static bool FigerLeRoster(ref DataStreamWriter writer, LobbyMessage message,
            PlayableOnlineCustomGameSnapshot gel, out string refusal)
        {
            refusal = null;
            // This always returns true; an overflow is caught by the caller's HasFailedWrites
            // check.
            WriteCustomGameMessagePayload(ref writer, message, gel);
            return true;
        }

        /// <summary>The bytes of one message as it goes on the wire; a refused payload throws.</summary>
        private static byte[] Figer(LobbyPayloadWriter write)
        {
            var writer = new DataStreamWriter(LaunchPacketMessageCapacity, Allocator.Temp);
            string refusal;
            if (!write(ref writer, out refusal) || writer.HasFailedWrites)
            {
                throw new InvalidOperationException(refusal ?? "writer-overflow");
            }
            // ToArray copies the bytes into a managed array so that the result outlives the
            // temporary buffer.
            return writer.AsNativeArray().ToArray();
        }

        /// <summary>Binds the hello's catalog fingerprint to the foundations a returning player must match.</summary>
        private static PlayableOnlineRejoinFoundations AttacherLEmpreinteDuHello(
            PlayableOnlineRejoinFoundations fondations, byte[] catalogFingerprint)
        {
            // Null foundations pass through as null, so a dropped packet stays dropped.
            return fondations == null ? null : fondations.AttachCatalogFingerprint(catalogFingerprint);
        }

        /// <summary>The bot profile of each seat, for the roster's persona seats.</summary>
        private static BotSeatProfile[] ProfilsDesFauxProfils(MatchmadeRoster roster, int actorCount)
        {
            var profils = new BotSeatProfile[actorCount];
            // Seats beyond the roster keep the default profile.
            for (int seat = 0; seat < actorCount && seat < roster.SeatCount; seat++)
            {
                profils[seat] = roster.Seat(seat).BotProfile;
            }
            return profils;
        }
    }
}
