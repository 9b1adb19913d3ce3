using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    // v29 – La demande d'apparences d'un lancement de salon, figée au lancement : un siège par joueur
    // assis dont le compte attesté et le cast du catalogue sont bien formés, du siège 0 au siège 5.
    public sealed class CustomSeatAppearanceDemandeV29
    {
        private readonly CustomSeatAppearanceRequestSeat[] sieges;

        private CustomSeatAppearanceDemandeV29(string matchId, int launch, CustomSeatAppearanceRequestSeat[] sieges)
        {
            MatchId = matchId;
            Launch = launch;
            this.sieges = sieges;
        }

        public string MatchId { get; }
        public int Launch { get; }
        public int Count { get { return sieges.Length; } }

        /// <summary>
        /// Returns a fresh list each call, so callers cannot alter the frozen seats.
        /// </summary>
        public List<CustomSeatAppearanceRequestSeat> CopierLesSieges()
        {
            return new List<CustomSeatAppearanceRequestSeat>(sieges);
        }

        // Null quand aucun siège ne peut être demandé (raisonInerte dit pourquoi) ; siegesLaisses liste
        // les sièges assis dont le compte ou le cast est hors forme, null s'il n'y en a pas.
        public static CustomSeatAppearanceDemandeV29 Depuis(
            string matchId,
            int launch,
            PlayableOnlineCustomGameSnapshot gel,
            PlayableOnlineParticipantRoster participants,
            IReadOnlyList<string> slugs,
            out string raisonInerte,
            out string siegesLaisses)
        {
            raisonInerte = null;
            siegesLaisses = null;
            // The match id is checked before anything else, so a bad id is reported even when the
            // freeze or the roster is also missing.
            if (!MatchSeatEventCanonicalizer.IsHostedMatchId(matchId))
            {
                raisonInerte = "match-id-invalide";
                return null;
            }
            // Launch numbers start at 1. A zero or negative launch counts as having no freeze.
            if (gel == null || participants == null || launch < 1)
            {
                raisonInerte = "lancement-sans-gel";
                return null;
            }
            var retenus = new List<CustomSeatAppearanceRequestSeat>();
            for (int seat = 0; seat < CustomSeatAppearanceRequestCanonicalizer.MaximumSeats; seat++)
            {
                // The loop runs over every possible seat. The roster can hold fewer entries, and a
                // seat past its end has no account.
                string compte = seat < participants.Count ? participants.AccountId(seat) : null;
                // Empty seats and seats without an account are skipped silently and never appear
                // in siegesLaisses.
                if (!gel.IsOccupied(seat) || compte == null) continue;
                int cast = gel.GetCastIndex(seat);
                // A cast index outside the slug list gives a null slug, and that seat is reported
                // as malformed.
                string slug = slugs != null && cast >= 0 && cast < slugs.Count ? slugs[cast] : null;
                if (!MatchSeatEventCanonicalizer.IsAccountId(compte) || string.IsNullOrEmpty(slug)
                    || slug.Length > CustomSeatAppearanceRequestCanonicalizer.MaximumCastIdLength)
                {
                    // Malformed seats are listed in seat order, comma-separated, for example
                    // "1,4".
                    siegesLaisses = siegesLaisses == null ? seat.ToString() : siegesLaisses + "," + seat;
                    continue;
                }
                retenus.Add(new CustomSeatAppearanceRequestSeat(seat, compte, slug));
            }
            // When every seated player is malformed, the result is null, but siegesLaisses still
            // lists those seats.
            if (retenus.Count == 0)
            {
                raisonInerte = "aucun-compte-atteste";
                return null;
            }
            return new CustomSeatAppearanceDemandeV29(matchId, launch, retenus.ToArray());
        }
    }

    // Le départ d'un lancement de salon : la récupération des apparences, sa publication et la
    // livraison bornée de ce qui a été servi.
    internal sealed class DepartDuSalon
    {
        public SeatAppearanceSalonRecuperationV29 Recuperation;
        public bool Publie;
        public double EcheanceDeLivraison;
        public bool LivraisonClose;
    }
}
