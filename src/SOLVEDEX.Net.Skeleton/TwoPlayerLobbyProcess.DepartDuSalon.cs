/*
 * Hands backend seat cosmetics to the lobby server at launch time. When a hosted attestation is
 * armed, a fetch of seat appearances starts and is polled each tick until it settles. Its result
 * is then published once to the shared loadout, appearance and reward stores, and pushed to every
 * eligible seated peer before the match start goes out. LeDepartDuSalonEstPret sets the order:
 * advance, publish, then retry delivery until it succeeds or the delivery window closes.
 * Publishing can fill hats the lobby left at zero and returns an updated frozen snapshot through
 * its ref parameter. Per-peer bitmasks on ServerPeer let repeated calls send only what is still
 * missing.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using UnityEngine;
using Unity.Networking.Transport;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Length of the delivery window that starts when the fetch result is published;
        /// LeDepartDuSalonEstPret adds it to the current time to set the delivery deadline.
        /// </summary>
        internal const double LivraisonDesApparencesDuSalonSecondes = 1.0;
        internal const byte CurrentProtocolVersion = NetProtocolVersion.Current;
        internal const int CustomGameMessageLength = 23;
        internal const int CustomGameTeamMessageLength = 30;
        internal const byte UnselectedCastWireValue = 0xFF;
        internal const byte CustomWireValue = 0;
        internal const byte MatchmadeWireValue = 1;

        const int SuccessExitCode = 0;
        const int FailureExitCode = 70;
        const int ConnectTimeoutMilliseconds = 45000;
        const int HandshakeTimeoutMilliseconds = 3000;
        internal const int PeerTimeoutMilliseconds = 3000;
        const int ScenarioTimeoutMilliseconds = 75000;
        const int PlayableScenarioTimeoutMilliseconds = 600000;
        const int HeartbeatIntervalMilliseconds = 250;
        const int NormalPostMatchHeartbeats = 4;
        const int HeldPostMatchHeartbeats = 24;
        internal const int RejectionLingerMilliseconds = 500;
        const int CloseLingerMilliseconds = 250;
        const int RejectedConnectionCapacity = 8;

        const string BehaviorEnvironment = "SOLVEDEX_NET_SKELETON_BEHAVIOR";

        static System.Func<bool> runServerLoopPumpForTests;
        internal const double MatchmadeStartGraceSeconds = 2.0;

        static System.Func<int, int> customGameSendForTests;
        static bool expectedLobbySeatsResolved;
        static int expectedLobbySeats;

        static System.Func<int, int> matchStartSendForTests;

        /// <summary>
        /// Passed as the transport argument when the appearance fetch is started.
        /// </summary>
        static ISeatAppearanceTransportV27 appearanceTransportForTests;
        static ITransportDeSondeHttpsV27 sondeHttpsTransportForTests;
        static System.Func<int, int, int> seatAppearanceSendForTests;
        static System.Func<int, int, int> seatRewardsSendForTests;
        static System.Func<int, int, int> seatWheelSendForTests;
        const double NomsCadenceDeRetentativeSecondes = 0.050;
        static System.Func<int, int> seatNamesSendForTests;
        static System.Func<int, int, int> seatLoadoutSendForTests;

        static MatchTuningV28 matchTuningForTests;

        // Starts the backend appearance fetch for a lobby launch; null when
        // the hosted attestation is not armed or the request cannot be built.
        static DepartDuSalon DemarrerLeDepartDuSalon(PlayableOnlineCustomGameSnapshot gel, PlayableOnlineParticipantRoster participants, int lancement, double maintenant)
        {
            var attestation = SOLVEDEX.Net.Attestation.HostedAttestationEnvironment.Current;
            // With no armed attestation no fetch is made; the null return makes
            // LeDepartDuSalonEstPret report ready at once, so the launch goes ahead without
            // backend cosmetics.
            if (ReferenceEquals(attestation, null) || !attestation.IsArmed) return null;

            string raisonInerte;
            string siegesLaisses;
            var demande = CustomSeatAppearanceDemandeV29.Depuis(
                attestation.HostedMatchId, lancement, gel, participants,
                OnlineCastCatalogSlugs.Current, out raisonInerte, out siegesLaisses);
            // Dropped seats are only logged, because the request can still be built for the
            // remaining seats; that is why this check comes before the null check.
            if (siegesLaisses != null)
            {
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] SALON_APPARENCES_SIEGES_LAISSES sieges=" + siegesLaisses
                    + " raison=cast-ou-compte-hors-forme consequence=siege-sans-piece");
            }
            if (demande == null)
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] SALON_APPARENCES_INERTES raison=" + raisonInerte);
                return null;
            }
            return new DepartDuSalon
            {
                Recuperation = SeatAppearanceSalonRecuperationV29.Demarrer(demande, attestation, maintenant, appearanceTransportForTests)
            };
        }

        // True once the launch may proceed: the fetch is settled, its result
        // published, and the served appearances delivered (or their delivery
        // deadline passed).
        static bool LeDepartDuSalonEstPret(UtpDriverOwner owner, ServerPeer[] peers, ServerCustomGameState customGame, DepartDuSalon depart, ref PlayableOnlineCustomGameSnapshot gel, double maintenant)
        {
            // No launch fetch was started, so there is nothing to wait for.
            if (depart == null) return true;

            var recuperation = depart.Recuperation;
            // Publication happens only once per launch; Publie stops later ticks from publishing
            // again and from pushing the deadline back.
            if (!depart.Publie)
            {
                recuperation.Avancer(maintenant);
                if (!recuperation.Tranchee) return false;
                depart.Publie = true;
                gel = PublierLesApparencesDuSalon(owner, peers, customGame, gel, recuperation);
                // Example: publishing at t=10.0 gives a deadline of 11.0. An undelivered check at
                // 10.5 returns false, while one at 11.0 closes delivery with a warning and returns
                // true.
                depart.EcheanceDeLivraison = maintenant + LivraisonDesApparencesDuSalonSecondes;
            }

            // Only a served fetch has anything to deliver, so inert or failed fetches, and a
            // delivery already closed, let the launch proceed.
            if (depart.LivraisonClose || recuperation.Etat != EtatDeRecuperationV27.Servie) return true;

            bool livree = LivrerLesApparencesDuSalon(owner, peers);
            if (!livree && maintenant < depart.EcheanceDeLivraison) return false;

            depart.LivraisonClose = true;
            if (!livree)
            {
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] SALON_APPARENCES_LIVRAISON_ECHUE echeance="
                    + SeatAppearanceRecuperationV27.Secondes(LivraisonDesApparencesDuSalonSecondes)
                    + "s action=match-start-sans-les-apparences-restantes");
            }
            return true;
        }

        // Clears the frozen seats whose client left while the launch was pending.
        static void ViderLesSiegesPartisPendantLeDepart(ServerCustomGameState customGame, ServerPeer[] peers, byte siegesDuGel)
        {
            // Starts from the frozen seat mask and removes each seat still held by a peer.
            // Example: frozen 0b0111 with peers in slots 0 and 2 leaves 0b0010, so seat 1 is
            // cleared. With null peers, every frozen seat counts as gone.
            int siegesPartis = siegesDuGel;
            for (int i = 0; peers != null && i < peers.Length; i++)
            {
                var peer = peers[i];
                if (peer != null && peer.Slot >= 0) siegesPartis &= ~(1 << peer.Slot);
            }
            if (siegesPartis != 0 && customGame.ClearSlots(siegesPartis))
            {
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] SKELETON_LAUNCH_ABANDONED_SEATS_CLEARED slotMask="
                    + siegesPartis.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " cause=partis-pendant-le-depart");
            }
        }

        static PlayableOnlineCustomGameSnapshot PublierLesApparencesDuSalon(UtpDriverOwner owner, ServerPeer[] peers, ServerCustomGameState customGame, PlayableOnlineCustomGameSnapshot gel, SeatAppearanceSalonRecuperationV29 recuperation)
        {
            // Computed before the state checks so both the fallback log and the success log can
            // report it; 0.4567 s formats as "457".
            string dureeMs = (recuperation.DureeSecondes * 1000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // Inert means no request was made, so the stores are left untouched and the frozen
            // snapshot is returned as is.
            if (recuperation.Etat == EtatDeRecuperationV27.Inerte) return gel;

            if (recuperation.Etat != EtatDeRecuperationV27.Servie || recuperation.Verification == null)
            {
                // Any other unserved outcome, or a served one without a verification, publishes
                // null to all three stores and keeps the match without lobby cosmetics.
                OnlineMatchmadeLoadouts.PublishFromCustomLaunch(null);
                OnlineSeatApparences.PublierDepuisLeBackend(null);
                OnlineSeatRecompenses.PublierDepuisLeBackend(null, null);
                UnityEngine.Debug.unityLogger.Log(
                    SeatAppearanceSalonRecuperationV29.NiveauDuRepli(recuperation.Statut, recuperation.Motif),
                    "[SOLVEDEXNet] SALON_APPARENCES_REPLI motif=" + (recuperation.Motif ?? "(aucun)")
                    + " statut=" + recuperation.Statut.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " dureeMs=" + dureeMs
                    + " consequence=salon-sans-cosmetique-match-conserve");
                return gel;
            }

            var verification = recuperation.Verification;
            // One entry per seat, indexed like verification.Apparences. A seat with no appearance
            // stays Absent, which the hat pass below skips because it is not Servi.
            var loadouts = new MatchmadeSeatLoadoutV26[6];
            for (int seat = 0; seat < loadouts.Length; seat++)
            {
                loadouts[seat] = MatchmadeSeatLoadoutV26.Absent;
                var apparence = verification.Apparences[seat];
                if (apparence == null)
                {
                    if (verification.Refus[seat] != null)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[SOLVEDEXNet] SALON_APPARENCES_SIEGE_REFUSE seat=" + seat.ToString()
                            + " raison=" + verification.Refus[seat]
                            + " consequence=siege-sans-piece");
                    }
                    continue;
                }
                string degradation;
                // The returned view is stored even when a degradation is reported; the degradation
                // is only logged.
                loadouts[seat] = apparence.VueV26(out degradation);
                if (degradation != null)
                {
                    UnityEngine.Debug.LogWarning(
                        "[SOLVEDEXNet] SALON_APPARENCES_VUE_DEGRADEE seat=" + seat.ToString()
                        + " raison=" + degradation);
                }
            }

            // The stores are published before the hat pass and before delivery, which reads
            // appearances and rewards back from them.
            OnlineMatchmadeLoadouts.PublishFromCustomLaunch(loadouts);
            OnlineSeatApparences.PublierDepuisLeBackend(verification.Apparences);
            OnlineSeatRecompenses.PublierDepuisLeBackend(verification.Apparences, verification.Recompenses);
            OnlineSeatRecompenses.JournaliserLaPublication("server");

            // Seats without a lobby-chosen hat take the one their served
            // appearance resolves to; a changed hat bumps the roster revision.
            var chapeaux = new int[6];
            bool chapeauxModifies = false;
            // Copies the frozen hats so that only the seats changed below differ in the snapshot
            // rebuilt from this array.
            for (int seat = 0; seat < chapeaux.Length; seat++) chapeaux[seat] = gel.GetHatIndex(seat);
            for (int seat = 0; seat < chapeaux.Length; seat++)
            {
                if (!loadouts[seat].Servi || !gel.IsOccupied(seat)) continue;

                string source;
                int chapeauResolu = OnlineMatchmadeLoadouts.ResolveGameplayHatIndex(loadouts[seat], out source);
                // A nonzero lobby hat wins, and a resolved 0 leaves nothing to apply. Example:
                // lobby hat 0 and resolved hat 3 give the seat hat 3, recorded through
                // SetSelection with its existing cast.
                if (chapeaux[seat] != 0 || chapeauResolu == 0)
                {
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] SALON_SEAT_HAT seat=" + seat.ToString()
                        + " hat=" + chapeaux[seat].ToString()
                        + " hatSource=" + (chapeaux[seat] != 0 ? "choix-du-salon" : source));
                }
                else
                {
                    chapeaux[seat] = chapeauResolu;
                    customGame.SetSelection(seat, gel.GetCastIndex(seat), chapeauResolu);
                    chapeauxModifies = true;
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] SALON_SEAT_HAT seat=" + seat.ToString()
                        + " hat=" + chapeauResolu.ToString()
                        + " hatSource=" + source + " origine=apparence-salon");
                }
            }

            if (chapeauxModifies)
            {
                // Advances until the live revision is strictly above the frozen snapshot's, even
                // if the live state lagged behind it. The rebroadcast roster therefore always
                // carries a higher revision than the one it replaces.
                do
                {
                    customGame.AdvanceRevision();
                } while (customGame.Revision <= gel.Revision);
                gel = gel.AvecLesChapeaux(customGame.Revision, chapeaux);
                BroadcastRoster(owner, peers, gel, "apparences-salon", null);
            }

            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] SALON_APPARENCES_SERVIES verifiees="
                + verification.Verifiees.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + recuperation.Demande.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " dureeMs=" + dureeMs
                + " revision=" + gel.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return gel;
        }

        // True when every seated, still active peer has received all served
        // appearances and rewards.
        static bool LivrerLesApparencesDuSalon(UtpDriverOwner owner, ServerPeer[] peers)
        {
            bool toutLivre = true;
            bool envoye = false;
            // Peers without a seat, or already being rejected, released, disconnected or sent the
            // match start, are skipped and do not block readiness. With null peers the result is
            // true.
            for (int i = 0; peers != null && i < peers.Length; i++)
            {
                var peer = peers[i];
                if (peer == null || peer.Slot < 0 || peer.Rejecting || peer.ReleaseRequested
                    || peer.DisconnectScheduled || peer.CustomMatchStartAttempted)
                {
                    continue;
                }
                // Every eligible peer is still attempted after one falls short, so one slow peer
                // does not hold back sends to the others.
                if (!LivrerLesApparencesDuSalonA(owner, peer, ref envoye)) toutLivre = false;
            }
            // A single flush covers every send queued during this pass.
            if (envoye && !ReferenceEquals(owner, null)) owner.FlushSend();
            return toutLivre;
        }

        static bool LivrerLesApparencesDuSalonA(UtpDriverOwner owner, ServerPeer peer, ref bool envoye)
        {
            // A set bit in LoadoutSeatsDelivered marks the seat finished for this peer. A call
            // that returns early resumes at the first unfinished seat on the next pass.
            for (int seat = 0; seat < 6; seat++)
            {
                byte bit = (byte)(1 << seat);
                if ((peer.LoadoutSeatsDelivered & bit) != 0) continue;

                var apparence = OnlineSeatApparences.Get(seat);
                if (apparence == null)
                {
                    // A seat with no published appearance has nothing to send, so it counts as
                    // delivered.
                    peer.LoadoutSeatsDelivered |= bit;
                    continue;
                }

                if ((peer.AppearanceSeatsSent & bit) == 0)
                {
                    int bytes;
                    var resultat = SendMatchmadeSeatAppearance(owner, peer.Connection, peer.Slot, apparence, false, out bytes);
                    // An unreachable peer is released and reported as done, so it cannot hold the
                    // launch until the deadline.
                    if (resultat == LobbySendResult.PeerUnreachable)
                    {
                        ReleaseUnreachablePeer(peer, LobbyMessage.MatchmadeSeatAppearance);
                        return true;
                    }
                    if (resultat == LobbySendResult.PayloadRefused)
                    {
                        UnityEngine.Debug.LogError(
                            "[SOLVEDEXNet] SALON_APPARENCE_PEER_FAILED slot=" + peer.Slot.ToString()
                            + " seat=" + seat.ToString()
                            + " reason=appearance-payload-refused action=release-du-pair-siege-repris-en-ia");
                        // A refused payload also releases the peer and returns true, for the same
                        // reason: the launch need not wait on it.
                        RequestRelease(peer, "appearance-payload-refused", false);
                        return true;
                    }
                    // Any other unsent result returns false without setting the bit, so the
                    // appearance is sent again on the next call.
                    if (resultat != LobbySendResult.Sent) return false;

                    peer.AppearanceSeatsSent |= bit;
                    envoye = true;
                    UnityEngine.Debug.Log(
                        "[SOLVEDEXNet] NET_APPARENCE side=server origine=salon slot=" + peer.Slot.ToString()
                        + " seat=" + seat.ToString()
                        + " " + apparence
                        + " bytes=" + bytes.ToString());
                }

                var recompenses = OnlineSeatRecompenses.Get(seat);
                if (recompenses != null)
                {
                    bool continuer;
                    // The visible reward part is sent once per seat and tracked by
                    // RewardsSeatsSent. On failure, the helper's continuer value is returned as
                    // this peer's result.
                    if ((peer.RewardsSeatsSent & bit) == 0)
                    {
                        if (!EnvoyerUnePartieDesRecompenses(owner, peer, seat, apparence.Revision, recompenses, null, PartieDesRecompensesV29.Visibles, false, out continuer))
                        {
                            return continuer;
                        }
                        peer.RewardsSeatsSent |= bit;
                        envoye = true;
                    }
                    // No bit guards the wheel part here, so it is sent again on every pass that
                    // reaches this point until the seat is marked delivered below.
                    if (!EnvoyerUnePartieDesRecompenses(owner, peer, seat, apparence.Revision, recompenses, null, PartieDesRecompensesV29.Roue, false, out continuer))
                    {
                        return continuer;
                    }
                    envoye = true;
                }
                // The seat is marked finished only after the appearance and every reward part have
                // gone out.
                peer.LoadoutSeatsDelivered |= bit;
            }
            return true;
        }
    }
}
