using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    // v29 – La réponse de POST /server/custom-match-appearances : {"match_id", "launch", "seats"}, les sièges
    // lus comme ceux de SeatAppearanceReponseV27 et vérifiés contre la demande (siège, compte, lancement).
    public static class SeatAppearanceSalonReponseV29
    {
        private static readonly string[] ClefsDeLaReponse = { "match_id", "launch", "seats" };

        public static SeatAppearanceVerificationV27 LireEtVerifier(string json, CustomSeatAppearanceDemandeV29 demande)
        {
            // The arrays are sized to the maximum seat count, not to the request; seats not
            // requested keep a null account and are refused if served.
            int sieges = CustomSeatAppearanceRequestCanonicalizer.MaximumSeats;
            var verification = new SeatAppearanceVerificationV27(sieges);
            var comptes = new string[sieges];
            var casts = new string[sieges];
            foreach (CustomSeatAppearanceRequestSeat siege in demande.CopierLesSieges())
            {
                comptes[siege.Seat] = siege.AccountId;
                casts[siege.Seat] = siege.CastId;
            }
            // With no references, revision and digest are not checked. The launch is compared when
            // it is above 0.
            verification.RefusGlobal = SeatAppearanceReponseV27.Lire(json, ClefsDeLaReponse, demande.MatchId,
                demande.Launch, comptes, casts, null, verification);
            return verification;
        }
    }
}
