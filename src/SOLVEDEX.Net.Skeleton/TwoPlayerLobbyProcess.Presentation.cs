using System;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Sends the roster presentation, and when due each peer's seat loadouts and match tuning,
        /// to every accepted peer that is not being released. Peers found unreachable are released
        /// along the way.
        /// </summary>
        private static void BroadcastMatchmadePresentation(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerCustomGameState customGame,
            MatchmadeLobbyState matchmadeLobby,
            string cause)
        {
            // Nothing is sent until the appearance verdict has been settled.
            if (matchmadeLobby.ApparencesTranchees == false)
            {
                return;
            }
            double nowSeconds = matchmadeLobby.NowSeconds;
            bool presentationWindowOpen = matchmadeLobby.PresentationWindowOpen;
            MatchmadePresentationSeatV25[] seats = null;
            int sent = 0;
            // V28 : la tuning voyage dans la fenetre de presentation, pas en clair dans
            // le salon - le serveur ne la connait qu'une fois le service V26 tranche,
            // donc l'envoi de base attend que ce soit fait.
            MatchTuningV28 tuning = ReglageDuMatch;
            int tuningSent = 0;
            // Every accepted peer is reminded of the roster on every broadcast while the
            // presentation window is open, even once it has acknowledged. A client silently
            // respawns its match participants when the roster changes, so a peer admitted
            // LATER - a new arrival, or a lobby the closed-room pruning brings down to two -
            // would otherwise see the whole roster change underfoot: respawning the two
            // quick-match fighters mid-intro and leaving them without their still-unspawned
            // forty-eight other seats.
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer peer = peers[index];
                // Peers without a seat, or already on their way out, get nothing.
                if (peer == null || peer.Slot < 0 || peer.Rejecting || peer.ReleaseRequested || peer.DisconnectScheduled)
                {
                    continue;
                }
                // V26 : le service de tenue part AVANT l'annonce de presentation.
                // L'acquittement de presentation clot la tentative serveur : apres cela
                // il n'y aurait plus rien a demander. L'ordre suffit, le canal fiable et
                // le service prioritaire gardent l'invariant sur un lien reordonne, et le
                // salon tenu absorbe une tenue recue apres les tetes.
                if (MatchmadeLobbyPolicy.ShouldDeliverLoadoutsToPeer(
                        MatchmadeLobbyPolicy.AreLoadoutsFullyDelivered(
                            peer.LoadoutSeatsDelivered, matchmadeLobby.Roster.SeatCount),
                        nowSeconds,
                        peer.LoadoutLastAttemptSeconds))
                {
                    peer.LoadoutLastAttemptSeconds = nowSeconds;
                    if (!DeliverSeatLoadouts(owner, peer, matchmadeLobby, crierChaqueEchec: true))
                    {
                        // False means the peer was released while its loadouts were sent. It must
                        // get neither tuning nor presentation.
                        continue;
                    }
                }
                if (MatchmadeLobbyPolicy.ShouldEmitPresentationToPeer(
                        presentationWindowOpen, peer.PresentationAcknowledged, nowSeconds, peer.PresentationLastAttemptSeconds) == false)
                {
                    continue;
                }
                // The attempt is stamped before sending, so a failed send still waits out the
                // policy's retry cadence instead of retrying every frame.
                peer.PresentationLastAttemptSeconds = nowSeconds;
                // V28 : un pair qui n'a jamais recu la tuning en clair (liste V23 agee)
                // la recoit encore dans une presentation sans charge utile - repli duplex,
                // reemission fiable, borne. Son `MatchTuningSeatMask` le porte ensuite.
                if (MatchmadeLobbyPolicy.ShouldReemissionCarryMatchTuning(tuning.IsBase, peer.MatchTuningDelivered, peer.PresentationsSent))
                {
                    int tuningStatus;
                    string tuningStage;
                    LobbySendResult tuningResult = SendMatchTuning(
                        owner, peer.Connection, peer.Slot, tuning, crierChaqueEchec: false, out tuningStatus, out tuningStage);
                    if (tuningResult == LobbySendResult.PeerUnreachable)
                    {
                        // Une liste morte : aucun roster a rejouer.
                        ReleaseUnreachablePeer(peer, LobbyMessage.MatchTuning);
                        continue;
                    }
                    if (tuningResult == LobbySendResult.Sent)
                    {
                        peer.MatchTuningDelivered = true;
                        tuningSent++;
                    }
                    // A tuning re-emission takes this peer's presentation turn for this broadcast.
                    // PresentationLastAttemptSeconds is already stamped, so the presentation
                    // itself waits for a later attempt whatever the tuning result was.
                    continue;
                }
                if (seats == null)
                {
                    // The identity each client names this match's crowd with (V24). It
                    // rides INSIDE this message, so no extra slot spends a reliable
                    // message against the band; a snapshot built before the peers spoke
                    // is sent again once they have, which the client reconciles exactly
                    // as it reconciles the roster itself.
                    seats = BuildPresentationSeats(customGame.CreateSnapshot(peers), matchmadeLobby.Roster);
                }
                LobbySendResult broadcastResult = SendMatchmadePresentation(
                    owner, peer.Connection, matchmadeLobby.ServerNowUnixMilliseconds, matchmadeLobby.DeadlineUnixMilliseconds, seats);
                if (broadcastResult == LobbySendResult.PeerUnreachable)
                {
                    // A list dead since the last broadcast: nothing to rebroadcast to.
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchPresentation);
                    continue;
                }
                if (broadcastResult == LobbySendResult.Sent)
                {
                    // PresentationsSent is the counter the tuning re-emission policy uses to bound
                    // its retries.
                    peer.PresentationsSent += 1;
                    sent += 1;
                }
            }

            // The send is flushed once after the loop rather than once per peer. seats is non-null
            // here because a presentation only counts as sent after the list was built.
            if (sent > 0)
            {
                owner.FlushSend();
                UnityEngine.Debug.Log($"[SOLVEDEXNet] MATCHMADE_PRESENTATION_BROADCAST seats={seats.Length} recipients={sent} " +
                    $"remainingMs={matchmadeLobby.DeadlineUnixMilliseconds - matchmadeLobby.ServerNowUnixMilliseconds} cause={cause}");
            }
            if (tuningSent > 0)
            {
                owner.FlushSend();
                UnityEngine.Debug.Log($"[SOLVEDEXNet] MATCHMADE_MATCH_TUNING_IN_PRESENTATION_SLOT recipients={tuningSent} " +
                    $"variante={tuning.VariantId} cause={cause}");
            }
        }

        /// <summary>
        /// Logs one warning per seat whose loadout was refused. Those seats stay in the match
        /// without a match loadout.
        /// </summary>
        private static void JournaliserLesTenuesDegradees(MatchmadeRoster roster)
        {
            if (roster == null)
            {
                return;
            }
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                string raison = roster.Seat(seat).LoadoutRefusalReason;
                if (!string.IsNullOrEmpty(raison))
                {
                    Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_LOADOUT_DEGRADED seat=" + seat + " reason=" + raison +
                        " action=siege-sans-tenue-match-conserve");
                }
            }
        }

        private static void JournaliserLesProfilsDesFauxProfils(MatchmadeRoster roster)
        {
            if (roster == null || !roster.HasPersonas)
            {
                return;
            }
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                MatchmadeSeat siege = roster.Seat(seat);
                if (!siege.IsPersona)
                {
                    continue;
                }
                string description = siege.BotProfile.DescribeForLog(seat);
                // A profile with any recorded degradation is logged as a warning instead of info.
                if (siege.BotProfile.Degradations.Count == 0)
                {
                    Debug.Log(description);
                }
                else
                {
                    Debug.LogWarning(description);
                }
            }
            // One summary line per call shows which seats are personas and which are human.
            Debug.Log("[SOLVEDEXNet] MATCHMADE_PERSONA_SEATS mask=" + roster.PersonaSeatMask + " humanMask=" + roster.HumanSeatMask +
                " seats=" + roster.SeatCount);
        }

        /// <summary>
        /// Livre a un pair, siege par siege, la tenue servie ou, a defaut, l'apparence et
        /// les recompenses du siege. Retourne false si le pair a ete libere.
        /// </summary>
        private static bool DeliverSeatLoadouts(
            UtpDriverOwner owner,
            ServerPeer peer,
            MatchmadeLobbyState matchmadeLobby,
            bool crierChaqueEchec)
        {
            // With no lobby or roster there is nothing to deliver, and the peer stays.
            MatchmadeRoster roster = matchmadeLobby == null ? null : matchmadeLobby.Roster;
            if (roster == null)
            {
                return true;
            }
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                // The masks are bytes, so seat indexes must stay below 8. For seat 8, (byte)(1 <<
                // 8) is 0 and the seat could never be marked.
                byte seatBit = (byte)(1 << seat);
                if ((peer.LoadoutSeatsDelivered & seatBit) != 0)
                {
                    continue;
                }
                MatchmadeSeatLoadoutV26 loadout = roster.Seat(seat).Loadout;
                if (!loadout.Servi)
                {
                    // Seats without an appearance reference skip the lookup entirely.
                    SeatAppearanceV27 apparence = roster.Seat(seat).HasAppearanceRef ? OnlineSeatApparences.Get(seat) : null;
                    if (apparence == null)
                    {
                        // With no served loadout and no appearance there is nothing to send, so
                        // the seat is marked delivered and never retried.
                        peer.LoadoutSeatsDelivered |= seatBit;
                        continue;
                    }
                    if ((peer.AppearanceSeatsSent & seatBit) == 0)
                    {
                        int octets;
                        LobbySendResult appearanceResult = SendMatchmadeSeatAppearance(
                            owner, peer.Connection, peer.Slot, apparence, crierChaqueEchec, out octets);
                        if (appearanceResult == LobbySendResult.PeerUnreachable)
                        {
                            ReleaseUnreachablePeer(peer, LobbyMessage.MatchmadeSeatAppearance);
                            return false;
                        }
                        if (appearanceResult == LobbySendResult.PayloadRefused)
                        {
                            Debug.LogError("[SOLVEDEXNet] MATCHMADE_APPEARANCE_PEER_FAILED slot=" + peer.Slot + " seat=" + seat +
                                " reason=appearance-payload-refused action=release-du-pair-siege-repris-en-ia");
                            RequestRelease(peer, "appearance-payload-refused", false);
                            return false;
                        }
                        if (appearanceResult != LobbySendResult.Sent)
                        {
                            // Any result other than Sent, unreachable or refused leaves the peer
                            // connected. The pass stops here, so later seats wait and are sent in
                            // seat order on the next attempt.
                            return true;
                        }
                        peer.AppearanceSeatsSent |= seatBit;
                        Debug.Log("[SOLVEDEXNet] NET_APPARENCE side=server slot=" + peer.Slot + " seat=" + seat + " " + apparence +
                            " bytes=" + octets);
                    }
                    SeatRewardsV29 recompenses = OnlineSeatRecompenses.Get(seat);
                    if (recompenses != null)
                    {
                        bool relache;
                        if ((peer.RewardsSeatsSent & seatBit) == 0)
                        {
                            // The visible part waits until this seat's name is settled. Skipping
                            // without setting LoadoutSeatsDelivered makes a later attempt come
                            // back to this seat.
                            if (!matchmadeLobby.LeNomDuSiegeEstTranche(seat))
                            {
                                continue;
                            }
                            if (!EnvoyerUnePartieDesRecompenses(
                                    owner, peer, seat, apparence.Revision, recompenses, matchmadeLobby.NomSigne(seat),
                                    PartieDesRecompensesV29.Visibles, crierChaqueEchec, out relache))
                            {
                                // Returns true when the send failed without releasing the peer
                                // (for example backpressure). That ends this pass with the seat
                                // still undelivered, and the next attempt resumes at the same seat
                                // and part.
                                return !relache;
                            }
                            peer.RewardsSeatsSent |= seatBit;
                        }
                        // The wheel part is not tracked in RewardsSeatsSent, so if it fails
                        // without a release, the next attempt sends only the wheel; the visible
                        // part's bit is already set. The wheel part never carries the signed name.
                        if (!EnvoyerUnePartieDesRecompenses(
                                owner, peer, seat, apparence.Revision, recompenses, null,
                                PartieDesRecompensesV29.Roue, crierChaqueEchec, out relache))
                        {
                            return !relache;
                        }
                    }
                    // A seat counts as delivered only once its appearance and both reward parts
                    // have gone out. A seat with rewards but no visible part sent yet never
                    // reaches this line.
                    peer.LoadoutSeatsDelivered |= seatBit;
                    continue;
                }
                LobbySendResult loadoutResult = SendMatchmadeSeatLoadout(owner, peer.Connection, peer.Slot, seat, loadout, crierChaqueEchec);
                if (loadoutResult == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.MatchmadeSeatLoadout);
                    return false;
                }
                if (loadoutResult == LobbySendResult.PayloadRefused)
                {
                    Debug.LogError("[SOLVEDEXNet] MATCHMADE_LOADOUT_PEER_FAILED slot=" + peer.Slot + " seat=" + seat +
                        " reason=loadout-payload-refused action=release-du-pair-siege-repris-en-ia");
                    RequestRelease(peer, "loadout-payload-refused", false);
                    return false;
                }
                if (loadoutResult != LobbySendResult.Sent)
                {
                    return true;
                }
                peer.LoadoutSeatsDelivered |= seatBit;
                Debug.Log("[SOLVEDEXNet] NET_LOADOUT side=server slot=" + peer.Slot + " seat=" + seat +
                    " creature=" + Ou(loadout.CreatureSlug) + " hats=" + Ou(loadout.Hats) + " glasses=" + Ou(loadout.Glasses) +
                    " shoes=" + Ou(loadout.Shoes) + " boomerangs=" + Ou(loadout.Boomerangs) + " character=" + Ou(loadout.CharacterId) +
                    " bytes=" + MatchmadeSeatLoadoutWireV26.MeasureBytes(loadout));
            }
            return true;
        }

        private static string Ou(string valeur)
        {
            // An empty string is logged as "(null)" too, so the log does not show a blank field.
            return string.IsNullOrEmpty(valeur) ? "(null)" : valeur;
        }

        /// <summary>
        /// V27 : pose le POINT UNIQUE du roster depuis l'apparence servie.
        ///  - la piece servie de chaque siege reproduit le chapeau au changement de main
        ///    du jeton de gameplay (<see cref="ServerCustomGameState.PoserLeChapeauDeGameplay"/>,
        ///    qui redemarre le chapeau encore en vol - c'est le moment choisi);
        ///  - les deux annonces a quatre voies (casts et pieces) sont RE-EMISES avec la
        ///    revision suivante si une piece a bouge : un pair arrive en v26 (fallback) et
        ///    un pair qui aurait rate la derniere plaque y gagnent un salon decrit en v27,
        ///    et un siege resolu apres la premiere annonce n'attend plus rien;
        ///  - aucune apparence utile => toute la ligne retombe sur ses casts par defaut,
        ///    pieces absentes (zero repli serveur, la ligne degrade localement).
        /// </summary>
        private static void AvancerLesApparences(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame)
        {
            // ApparencesPubliees makes the publication happen at most once per lobby.
            if (matchmadeLobby == null || matchmadeLobby.Apparences == null || matchmadeLobby.ApparencesPubliees)
            {
                return;
            }
            var recuperation = matchmadeLobby.Apparences;
            recuperation.Avancer(matchmadeLobby.NowSeconds);
            if (recuperation.Tranchee == false)
            {
                return;
            }
            // The flag is set before publishing, so a fallback or inert verdict is also handled
            // exactly once and never re-evaluated.
            matchmadeLobby.ApparencesPubliees = true;
            PublierLesApparences(owner, peers, matchmadeLobby, customGame, recuperation);
        }

        private static void PublierLesApparences(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame,
            SeatAppearanceRecuperationV27 recuperation)
        {
            MatchmadeRoster roster = matchmadeLobby.Roster;
            // The duration is shown in whole milliseconds, for example 0.25 s gives "250".
            string dureeMs = (recuperation.DureeSecondes * 1000d).ToString("0", CultureInfo.InvariantCulture);
            // An inert retrieval publishes nothing, not even the null fallback. Because
            // ApparencesPubliees is already set, nothing is published later either.
            if (recuperation.Etat == EtatDeRecuperationV27.Inerte)
            {
                return;
            }
            if (recuperation.Etat != EtatDeRecuperationV27.Servie || recuperation.Verification == null)
            {
                // Publishing null clears any seat appearances and rewards, so every seat falls
                // back to its default cast with no pieces.
                OnlineSeatApparences.PublierDepuisLeBackend(null);
                OnlineSeatRecompenses.PublierDepuisLeBackend(null, null);
                string degrade = "[SOLVEDEXNet] MATCHMADE_APPARENCES_REPLI motif=" + (recuperation.Motif ?? "(aucun)") +
                    " statut=" + recuperation.Statut.ToString(CultureInfo.InvariantCulture) + " dureeMs=" + dureeMs +
                    " consequence=casts-de-repli-sans-piece-match-conserve";
                if (recuperation.Statut >= 500)
                {
                    // 502 = jeton de service absent/refuse : ANORMAL, doit etre visible
                    // chez le mainteneur (la doctrine V14 : les repli legitimes restent
                    // visibles). 404 = aucune tete vendue : LEGITIME pour tout joueur sans
                    // achat (le chemin nominal, pas un bruit) - ambre.
                    Debug.LogError(degrade);
                }
                else if (recuperation.Statut == 404)
                {
                    Debug.Log(degrade);
                }
                else
                {
                    Debug.LogWarning(degrade);
                }
                return;
            }

            SeatAppearanceVerificationV27 verification = recuperation.Verification;
            // Every entry starts as Absent and is overwritten only for seats with a served
            // appearance.
            var loadouts = new MatchmadeSeatLoadoutV26[roster.SeatCount];
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                loadouts[seat] = MatchmadeSeatLoadoutV26.Absent;
                SeatAppearanceV27 apparence = verification.Apparences[seat];
                if (apparence == null)
                {
                    if (verification.Refus[seat] != null)
                    {
                        Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_APPARENCES_SIEGE_REFUSE seat=" + seat +
                            " raison=" + verification.Refus[seat] + " consequence=cast-de-repli-sans-piece");
                    }
                    continue;
                }
                string raisonVue;
                loadouts[seat] = apparence.VueV26(out raisonVue);
                if (raisonVue != null)
                {
                    Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_APPARENCES_VUE_DEGRADEE seat=" + seat + " raison=" + raisonVue);
                }
                if (verification.CastsDivergents[seat])
                {
                    // Le roster annonce le cast de la FICHE; l'apparence servie sur un
                    // autre cast est SERVIE mais ses pieces montrent l'autre personnage :
                    // margine visible, le cast du roster fait foi (il est deja en ligne).
                    Debug.LogWarning("[SOLVEDEXNet] MATCHMADE_APPARENCES_CAST_DIVERGENT seat=" + seat +
                        " autorite=roster-selected-creature");
                }
            }
            OnlineSeatApparences.PublierDepuisLeBackend(verification.Apparences);
            OnlineSeatRecompenses.PublierDepuisLeBackend(verification.Apparences, verification.Recompenses);
            OnlineSeatRecompenses.JournaliserLaPublication("server");
            OnlineMatchmadeLoadouts.PublishFromBackendAppearances(loadouts);
            bool chapeauPose = false;
            for (int seat = 0; seat < roster.SeatCount; seat++)
            {
                // Without a custom game, no gameplay hat is set and the roster is not
                // re-published.
                if (loadouts[seat].Servi && customGame != null)
                {
                    string chapeauSource;
                    int chapeau = OnlineMatchmadeLoadouts.ResolveGameplayHatIndex(loadouts[seat], out chapeauSource);
                    if (customGame.PoserLeChapeauDeGameplay(seat, chapeau))
                    {
                        chapeauPose = true;
                    }
                    Debug.Log("[SOLVEDEXNet] MATCHMADE_SEAT_HAT seat=" + seat + " hat=" + chapeau +
                        " hatSource=" + chapeauSource + " origine=apparence-v27");
                }
            }
            // The roster is re-broadcast only if at least one hat actually changed, so an
            // unchanged verdict does not advance the revision.
            if (chapeauPose)
            {
                RepublierLeRosterApresLeVerdict(owner, peers, matchmadeLobby, customGame);
            }
            Debug.Log("[SOLVEDEXNet] MATCHMADE_APPARENCES_SERVIES verifiees=" +
                verification.Verifiees.ToString(CultureInfo.InvariantCulture) + "/" + roster.SeatCount.ToString(CultureInfo.InvariantCulture) +
                " dureeMs=" + dureeMs);
        }

        /// <summary>
        /// V27 : l'acquittement de presentation peut precaire avant que le
        /// verdict des apparences ne tombe. Le match attend tout de meme ce verdict; une fenetre
        /// close doit donc le signaler sans paraître decidee a la cadence de l'image.
        /// </summary>
        private static bool JournaliserLaFenetreDeRetenue(MatchmadeLobbyState matchmadeLobby)
        {
            if (matchmadeLobby == null ||
                matchmadeLobby.Apparences == null ||
                matchmadeLobby.Apparences.Etat != EtatDeRecuperationV27.EnVol)
            {
                return false;
            }

            // A null warning means the window does not need flagging. The return value tells the
            // caller whether a warning was logged.
            string avertissement = SeatAppearanceRecuperationV27.AvertissementDeFenetre(matchmadeLobby.PresentationSeconds);
            if (avertissement == null)
            {
                return false;
            }

            Debug.LogWarning("[SOLVEDEXNet] " + avertissement);
            return true;
        }

        /// <summary>
        /// Le verdict du service change des bits derriere un identifiant de roster deja
        /// emis. Le snapshot re-emis reutilise l'identite du pair (pas de doublon de
        /// connexion), les casts peuvent deja etre presents, et la fenetre de presentation
        /// en cours rejoint les pairs non acquittes : la reception reconcilie. Ce n'est
        /// PAS un arret du match - il ne passe pas par la raison de debranchement.
        /// </summary>
        private static byte RepublierLeRosterApresLeVerdict(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            MatchmadeLobbyState matchmadeLobby,
            ServerCustomGameState customGame)
        {
            // The revision is advanced before the snapshot is built, so clients see the hat change
            // under a new revision rather than a repeat of the old one.
            customGame.AdvanceRevision();
            byte sent = BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), "apparences-v27", seulementVers: null);
            double now = matchmadeLobby.NowSeconds;
            for (int index = 0; peers != null && index < peers.Length; index++)
            {
                ServerPeer receiver = peers[index];
                // Only peers that received the new roster in this call and were not already
                // attempted this tick are touched. Stamping them now pushes their presentation
                // retry back, because the roster just carried the full snapshot.
                if (receiver != null && receiver.Slot >= 0 && (sent & (1 << receiver.Slot)) != 0 && receiver.PresentationLastAttemptSeconds < now)
                {
                    // L'annonce du roster live le snapshot complet (casts + chapeaux)
                    // MAINTENANT : la presentation viendra reconcilier les pieces sans
                    // changer de revision - et gagner tout seul si le pair l'a perdue.
                    receiver.PresentationLastAttemptSeconds = now;
                }
            }
            return sent;
        }

        /// <summary>
        /// V26 : envoi fiable et lieur d'une tenue de personnage. Le serveur envoie la
        /// tenue POSEE de chaque humain a TOUS les pairs - c'est le client qui filtre son
        /// propre siege, pour ne pas accrocher le SIEGE a la connexion.
        /// </summary>
        private static LobbySendResult SendMatchmadeSeatAppearance(
            UtpDriverOwner owner, NetworkConnection connection, int slot, SeatAppearanceV27 apparence, bool crierChaqueEchec, out int octets)
        {
            octets = 0;
            var send = seatAppearanceSendForTests;
            // When a test hook is installed, the transport is bypassed and the hook's result is
            // used as the send result.
            if (send != null)
            {
                LobbySendResult result = (LobbySendResult)send(slot, apparence.Seat);
                if (result == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatAppearance, -5, crierChaqueEchec);
                }
                if (result == LobbySendResult.Sent)
                {
                    // The size is measured only for the log line. A payload that fails to encode
                    // reports 0 bytes.
                    octets = SeatAppearanceWireV27.TryEncode(apparence, out byte[] charge, out _) ? 1 + charge.Length : 0;
                }
                return result;
            }
            // BeginSend reports failure as any nonzero value, while EndSend returns the byte count
            // on success and a negative code on failure. That is why the two checks differ.
            int startError = owner.BeginSendControlReliable(connection, out DataStreamWriter writer);
            if (startError != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatAppearance, startError, crierChaqueEchec);
            }
            if (!SeatAppearanceWireV27.TryWrite(ref writer, (byte)LobbyMessage.MatchmadeSeatAppearance, apparence, out octets, out string raison) || writer.HasFailedWrites)
            {
                // Aborting drops the half-written message, so nothing partial is queued on the
                // reliable pipeline.
                owner.AbortSend(writer);
                Debug.LogError("[SOLVEDEXNet] SKELETON_APPEARANCE_PAYLOAD_REFUSED side=server slot=" + slot + " seat=" + apparence.Seat +
                    " cause=" + (raison ?? "writer-overflow") + " action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            int sendError = owner.EndSend(writer);
            if (sendError < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.MatchmadeSeatAppearance, sendError, crierChaqueEchec);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// V29 : envoie une partie des recompenses d'un siege (visibles ou roue) ; libere
        /// le pair s'il est injoignable ou si la charge est refusee.
        /// </summary>
        private static bool EnvoyerUnePartieDesRecompenses(
            UtpDriverOwner owner, ServerPeer peer, int seat, uint revision,
            SeatRewardsV29 recompenses, string nomSigne, PartieDesRecompensesV29 partie, bool crierChaqueEchec,
            out bool relache)
        {
            relache = false;
            LobbyMessage message = MessageDeLaPartie(partie);
            int octets;
            LobbySendResult result = SendMatchmadeSeatRewardsPart(
                owner, peer.Connection, peer.Slot, seat, revision, recompenses, nomSigne, partie, crierChaqueEchec, out octets);
            if (result == LobbySendResult.PeerUnreachable)
            {
                ReleaseUnreachablePeer(peer, message);
                relache = true;
                return false;
            }
            if (result == LobbySendResult.PayloadRefused)
            {
                // Charge refusee AVANT envoi : le lobby est intact et la piece ne
                // decrira jamais le chapitre annonce par son pair. On libere le pair
                // pour reprendre le siege en IA, sans retirer le roster autoritaire
                // au reste des humains.
                string cause = partie == PartieDesRecompensesV29.Visibles ? "rewards-payload-refused" : "wheel-payload-refused";
                Debug.LogError("[SOLVEDEXNet] MATCHMADE_REWARDS_PEER_FAILED slot=" + peer.Slot +
                    " seat=" + seat + " message=" + (byte)message + " reason=" + cause +
                    " action=release-du-pair-siege-repris-en-ia");
                RequestRelease(peer, cause, false);
                relache = true;
                return false;
            }
            // Other failures, such as backpressure, leave the peer in place with relache false, so
            // the caller retries on a later attempt.
            if (result != LobbySendResult.Sent)
            {
                return false;
            }
            Debug.Log("[SOLVEDEXNet] NET_RECOMPENSES side=server slot=" + peer.Slot + " seat=" + seat +
                " rev=" + revision + " message=" + (byte)message + " " +
                (partie == PartieDesRecompensesV29.Roue ? "roue" :
                    "visibles " + recompenses + " nom=" + (string.IsNullOrEmpty(nomSigne) ? "absent" : "signe")) +
                " bytes=" + octets);
            return true;
        }

        private static LobbyMessage MessageDeLaPartie(PartieDesRecompensesV29 partie)
        {
            return partie == PartieDesRecompensesV29.Visibles
                ? LobbyMessage.MatchmadeSeatRewards
                : LobbyMessage.MatchmadeSeatEmoteWheel;
        }

        private static LobbySendResult SendMatchmadeSeatRewardsPart(
            UtpDriverOwner owner, NetworkConnection connection, int slot, int seat, uint revision, SeatRewardsV29 recompenses, string nomSigne, PartieDesRecompensesV29 partie, bool crierChaqueEchec, out int octets)
        {
            octets = 0;
            LobbyMessage message = MessageDeLaPartie(partie);
            // Each part has its own test hook, matching the message it would carry.
            var send = partie == PartieDesRecompensesV29.Visibles ? seatRewardsSendForTests : seatWheelSendForTests;
            if (send != null)
            {
                LobbySendResult result = (LobbySendResult)send(slot, seat);
                if (result == LobbySendResult.Backpressure)
                {
                    return ObserveLobbySendFailure(message, -5, crierChaqueEchec);
                }
                if (result == LobbySendResult.Sent)
                {
                    octets = SeatAppearanceWireV29.TryEncodePartPayload(partie, seat, revision, recompenses, nomSigne, out byte[] charge, out _)
                        ? 1 + charge.Length : 0;
                }
                return result;
            }
            int startError = owner.BeginSendControlReliable(connection, out DataStreamWriter writer);
            if (startError != 0)
            {
                return ObserveLobbySendFailure(message, startError, crierChaqueEchec);
            }
            if (!SeatAppearanceWireV29.TryWritePart(
                    ref writer, (byte)message, partie, seat, revision, recompenses, nomSigne,
                    out octets, out string raison) ||
                writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                Debug.LogError("[SOLVEDEXNet] SKELETON_REWARDS_PAYLOAD_REFUSED side=server slot=" + slot +
                    " seat=" + seat + " message=" + (byte)message +
                    " cause=" + (raison ?? "writer-overflow") + " action=echec-du-pair-serveur-intact");
                return LobbySendResult.PayloadRefused;
            }
            int sendError = owner.EndSend(writer);
            return sendError < 0 ? ObserveLobbySendFailure(message, sendError, crierChaqueEchec) : LobbySendResult.Sent;
        }

        /// <summary>
        /// La table des noms n'est diffusable que tant que le match n'est ni issu du
        /// matchmaking, ni demarre, ni en attente de depart distant, ni gele au depart.
        /// </summary>
        private static bool LesNomsSontDiffusables(
            bool matchmade,
            bool matchStarted,
            bool remoteStartPending,
            bool departGele)
        {
            // True only when all four flags are false. For example, a matchmade match never
            // broadcasts the name table.
            return !matchmade && !matchStarted && !remoteStartPending && !departGele;
        }

        /// <summary>
        /// Fills the producer-owned snapshot arrays from the accepted occupants and
        /// returns the bit mask of the occupied seats (may be zero: the table is
        /// cleared). Every entry is overwritten or explicitly cleared - the two arrays
        /// are reused every turn and a vacated seat must not keep the previous
        /// occupant's name.
        /// </summary>
        private static byte CalculerLaTableDesNoms(ServerPeer[] peers, string[] noms, string[] comptes)
        {
            Array.Clear(noms, 0, noms.Length);
            Array.Clear(comptes, 0, comptes.Length);
            byte occupation = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer peer = peers[index];
                // Slots outside the array are ignored and do not count in the occupation mask.
                if (peer == null || peer.Slot < 0 || peer.Slot >= noms.Length)
                {
                    continue;
                }
                // A seat counts as occupied even when its occupant has no admission or display
                // name.
                occupation |= (byte)(1 << peer.Slot);
                noms[peer.Slot] = peer.Admission == null ? null : peer.Admission.DisplayName;
                string accountId = peer.Admission == null ? null : peer.Admission.AccountId;
                // An account id is kept only if CustomSeatNamesWireV27 accepts it as an account.
                // Otherwise the seat goes out with no account.
                comptes[peer.Slot] = CustomSeatNamesWireV27.EstUnCompte(accountId) ? accountId : null;
            }
            return occupation;
        }

        private static bool ContientUnNom(string[] noms)
        {
            for (int index = 0; index < noms.Length; index++)
            {
                if (noms[index] != null)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TableDecrite(string[] noms, string[] comptes)
        {
            return ContientUnNom(noms) || (comptes != null && ContientUnNom(comptes));
        }

        private static byte MasqueDesNoms(string[] noms)
        {
            byte masque = 0;
            for (int index = 0; index < noms.Length; index++)
            {
                if (noms[index] != null)
                {
                    masque |= (byte)(1 << index);
                }
            }
            return masque;
        }

        private static bool DoitLivrerLesNoms(ServerPeer peer, byte occupation, string[] noms, string[] comptes, bool tableDecrite)
        {
            // Une table totalement vide est un snapshot valide : on ne la livre qu'au
            // pair qui a deja connu une table non vide.
            if (!tableDecrite)
            {
                // A peer that has only ever had empty tables gets nothing. A peer that once had
                // names gets the empty table, so it learns they were cleared.
                return peer.NomsLivresNonVides;
            }
            // A change in occupation alone forces a resend, even when every name and account is
            // unchanged.
            if (!peer.NomsLivresNonVides || peer.NomsOccupationLivree != occupation)
            {
                return true;
            }
            for (int index = 0; index < noms.Length; index++)
            {
                if (!string.Equals(peer.NomsLivres[index], noms[index], StringComparison.Ordinal)
                    || !string.Equals(peer.ComptesLivres[index], comptes[index], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static void NoterLesNomsLivres(ServerPeer peer, byte occupation, string[] noms, string[] comptes, bool tableDecrite)
        {
            // The peer's copies must be at least as long as the producer arrays.
            Array.Copy(noms, peer.NomsLivres, noms.Length);
            Array.Copy(comptes, peer.ComptesLivres, comptes.Length);
            peer.NomsOccupationLivree = occupation;
            peer.NomsLivresNonVides = tableDecrite;
        }

        private static void DiffuserLesNomsDesSieges(
            UtpDriverOwner owner, ServerPeer[] peers, string[] noms, string[] comptes)
        {
            byte occupation = CalculerLaTableDesNoms(peers, noms, comptes);
            bool tableDecrite = TableDecrite(noms, comptes);
            byte expediesCeTour = 0;
            int octets = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer peer = peers[index];
                if (peer == null || peer.Slot < 0 || peer.Rejecting || peer.ReleaseRequested ||
                    peer.DisconnectScheduled || !DoitLivrerLesNoms(peer, occupation, noms, comptes, tableDecrite))
                {
                    continue;
                }

                // Retry timing uses the peer's own producer clock.
                double now = peer.ProducerNowSeconds;
                if (now < peer.NomsProchaineTentativeSecondes)
                {
                    continue;
                }
                LobbySendResult result = SendCustomSeatNames(owner, peer.Connection, peer.Slot, occupation, noms, comptes, out int messageOctets);
                if (result == LobbySendResult.PeerUnreachable)
                {
                    // Une liste morte n'a rien a entendre d'un repli nominal : le pair
                    // est libere.
                    ReleaseUnreachablePeer(peer, LobbyMessage.CustomSeatNames);
                }
                else if (result == LobbySendResult.PayloadRefused)
                {
                    // Une charge refusee ne passera pas davantage au tour suivant : la
                    // table est notee comme livree pour ne pas la retenter.
                    NoterLesNomsLivres(peer, occupation, noms, comptes, tableDecrite);
                }
                else if (result != LobbySendResult.Sent)
                {
                    // While deferred, the peer is retried once per cadence interval. The warning
                    // is logged once per run of failures and re-armed on the next success.
                    peer.NomsProchaineTentativeSecondes = now + NomsCadenceDeRetentativeSecondes;
                    if (!peer.NomsContrePressionJournalisee)
                    {
                        peer.NomsContrePressionJournalisee = true;
                        Debug.LogWarning("[SOLVEDEXNet] CUSTOM_SEAT_NAMES_DEFERRED slot=" + peer.Slot + " cause=" +
                            result + " action=retente-toutes-les-" + 50 + "ms");
                    }
                }
                else
                {
                    NoterLesNomsLivres(peer, occupation, noms, comptes, tableDecrite);
                    // After a success the next change is sent at once. The backoff applies only
                    // while sends are being deferred.
                    peer.NomsProchaineTentativeSecondes = double.NegativeInfinity;
                    peer.NomsContrePressionJournalisee = false;
                    expediesCeTour |= (byte)(1 << peer.Slot);
                    // Only the size of the last message sent is kept for the log line.
                    octets = messageOctets;
                }
            }

            if (expediesCeTour != 0)
            {
                if (owner != null)
                {
                    owner.FlushSend();
                }
                Debug.Log("[SOLVEDEXNet] CUSTOM_SEAT_NAMES_SENT occupiedMask=" + occupation +
                    " namedMask=" + MasqueDesNoms(noms) + " accountMask=" + MasqueDesNoms(comptes) +
                    " destinataires=" + expediesCeTour + " bytes=" + octets);
            }
        }
    }
}
