/*
 * Fetches seat appearances for a lobby match. Demarrer checks the attestation environment and
 * signs a request body with a copy of the attestation secret, which is wiped in a finally block.
 * It builds the target URI from the online endpoint and starts the POST on a thread-pool task. The
 * caller then calls Avancer repeatedly with its clock until it returns true. Avancer either passes
 * the finished task to Juger, which turns the status and body into Servie with a verification or
 * into Repli with a reason and status, or falls back once the deadline passes. NiveauDuRepli picks
 * the log level for a fallback.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    // v27 – MondeSalon/SeatAppearances : récupération active, fil BORNÉ, repli.
    //
    //   La demande est signée avec le secret d'attestation (effacé aussitôt après usage), postée hors
    //   de la pompe (`Task.Run`) avec un délai HTTP et une échéance, puis la réponse est qualifiée :
    //   servie (vérifiée contre la demande) ou repli avec un motif et un statut.
    public sealed class SeatAppearanceSalonRecuperationV29
    {
        public const string Tag = "SALON_APPARENCES";
        /// <summary>
        /// Timeout handed to the transport. It is half a second shorter than the deadline, so a
        /// transport timeout at 3 s can complete the task and be judged before Avancer gives up at
        /// 3.5 s.
        /// </summary>
        public const double DelaiHttpSecondes = 3d;
        public const double EcheanceSecondes = 3.5;
        /// <summary>
        /// Byte limit on the response, passed to the transport with each post.
        /// </summary>
        public const int PlafondDeReponseOctets = 65536;

        /// <summary>
        /// No byte-order mark and throwOnInvalidBytes set, so malformed UTF-8 throws; Juger catches
        /// that and falls back with "reponse-non-utf8".
        /// </summary>
        private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);

        private readonly CustomSeatAppearanceDemandeV29 demande;
        /// <summary>
        /// Caller's clock value at start, in the same unit as the value later passed to Avancer;
        /// both the duration and the deadline are measured from it.
        /// </summary>
        private readonly double demarreeA;
        /// <summary>
        /// Null until the post is started, and reset to null once the fetch is settled.
        /// </summary>
        private Task<SeatAppearanceHttpReponseV27> tentative;

        private SeatAppearanceSalonRecuperationV29(CustomSeatAppearanceDemandeV29 demande, double demarreeA)
        {
            this.demande = demande;
            this.demarreeA = demarreeA;
            Etat = EtatDeRecuperationV27.Inerte;
        }

        public EtatDeRecuperationV27 Etat { get; private set; }

        /// <summary>
        /// Inerte also counts as settled, so a fetch created with a null request is settled at
        /// once.
        /// </summary>
        public bool Tranchee { get { return Etat != EtatDeRecuperationV27.EnVol; } }

        public string Motif { get; private set; }
        public int Statut { get; private set; }
        public SeatAppearanceVerificationV27 Verification { get; private set; }
        public double DureeSecondes { get; private set; }

        public CustomSeatAppearanceDemandeV29 Demande { get { return demande; } }

        public static SeatAppearanceSalonRecuperationV29 Demarrer(
            CustomSeatAppearanceDemandeV29 demande,
            HostedAttestationEnvironment attestation,
            double maintenant,
            ISeatAppearanceTransportV27 transport)
        {
            SeatAppearanceSalonRecuperationV29 recuperation = new SeatAppearanceSalonRecuperationV29(demande, maintenant);
            // With no request nothing is signed or sent; the state stays Inerte, and Trancher
            // keeps it Inerte later.
            if (demande == null) return recuperation;

            // Un process SANS secret d'attestation : repli immédiat, jamais de requête non signée.
            if (attestation == null || !attestation.IsArmed || attestation.OnlineEndpoint == null)
            {
                recuperation.Trancher("attestation-non-armee", 0);
                return recuperation;
            }

            byte[] corps;
            // Starts null so the finally block only clears a secret that was actually copied.
            byte[] secret = null;
            try
            {
                secret = attestation.CopyAttestationSecretUtf8();
                string refus;
                // The body is stamped with the current UTC time; a refusal string becomes the
                // fallback reason with status 0.
                if (!CustomSeatAppearanceRequestCanonicalizer.TryCreateBody(
                        secret,
                        demande.MatchId,
                        demande.Launch,
                        demande.CopierLesSieges(),
                        DateTimeOffset.UtcNow,
                        out corps,
                        out refus))
                {
                    recuperation.Trancher(refus, 0);
                    return recuperation;
                }
            }
            catch (Exception ex)
            {
                // Any exception while copying or signing becomes a reason carrying the exception
                // type name, e.g. "requete-non-signable:ArgumentException".
                recuperation.Trancher("requete-non-signable:" + ex.GetType().Name, 0);
                return recuperation;
            }
            finally
            {
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }

            Uri cible;
            // The trailing slash is trimmed first, so an endpoint ending in "/api/" yields
            // "/api/server/custom-match-appearances" with a single separator.
            if (!Uri.TryCreate(
                    attestation.OnlineEndpoint.AbsoluteUri.TrimEnd('/') + "/server/custom-match-appearances",
                    UriKind.Absolute,
                    out cible))
            {
                recuperation.Trancher("cible-invalide", 0);
                return recuperation;
            }

            // A null transport means the default HTTP transport.
            ISeatAppearanceTransportV27 voie = transport ?? new SeatAppearanceHttpTransportV27();
            TimeSpan delai = TimeSpan.FromSeconds(DelaiHttpSecondes);
            // EnVol is set before Task.Run, so a failure to start still goes through Trancher into
            // Repli.
            recuperation.Etat = EtatDeRecuperationV27.EnVol;
            try
            {
                // Task.Run keeps even the synchronous part of PosterAsync off the calling thread
                // and unwraps the inner task.
                recuperation.tentative = Task.Run(() => voie.PosterAsync(cible, corps, delai, PlafondDeReponseOctets));
            }
            catch (Exception ex)
            {
                recuperation.Trancher("tentative-non-lancee:" + ex.GetType().Name, 0);
                return recuperation;
            }

            UnityEngine.Debug.Log("[SOLVEDEXNet] SALON_APPARENCES_DEMANDEES sieges="
                + demande.Count.ToString(CultureInfo.InvariantCulture)
                + " launch=" + demande.Launch.ToString(CultureInfo.InvariantCulture)
                + " delaiHttp=" + SeatAppearanceRecuperationV27.Secondes(DelaiHttpSecondes)
                + "s echeance=" + SeatAppearanceRecuperationV27.Secondes(EcheanceSecondes)
                + "s fil=hors-pompe");
            return recuperation;
        }

        // Rend `true` quand la récupération vient d'être tranchée à cet appel.
        public bool Avancer(double maintenant)
        {
            // Only EnVol advances, so true is returned at most once per fetch.
            if (Etat != EtatDeRecuperationV27.EnVol) return false;

            Task<SeatAppearanceHttpReponseV27> tache = tentative;
            // Completion is checked before the deadline, so a task that has already finished is
            // judged even if the deadline has also passed.
            if (tache != null && tache.IsCompleted)
            {
                DureeSecondes = maintenant - demarreeA;
                // A faulted task reports its base exception type, e.g.
                // "transport-HttpRequestException"; a cancelled one reports "transport-annule".
                if (tache.Status != TaskStatus.RanToCompletion)
                {
                    Trancher("transport-" + (tache.Exception != null
                        ? tache.Exception.GetBaseException().GetType().Name
                        : "annule"), 0);
                    return true;
                }
                Juger(tache.Result);
                return true;
            }

            // The NaN test is needed because any comparison with NaN is false, which would leave
            // the fetch in flight forever.
            if (double.IsNaN(maintenant) || maintenant - demarreeA >= EcheanceSecondes)
            {
                DureeSecondes = maintenant - demarreeA;
                Trancher("echeance-depassee", 0);
                return true;
            }
            return false;
        }

        public void Trancher(string motif, int statut)
        {
            // Servie and Repli are final; the method is public, so outside calls cannot overwrite
            // a settled result.
            if (Etat == EtatDeRecuperationV27.Servie || Etat == EtatDeRecuperationV27.Repli) return;
            if (demande == null)
            {
                Etat = EtatDeRecuperationV27.Inerte;
                tentative = null;
                return;
            }
            Etat = EtatDeRecuperationV27.Repli;
            Motif = motif ?? "repli";
            Statut = statut;
            // A fallback carries no verification, even if one had been read.
            Verification = null;
            tentative = null;
        }

        private void Juger(SeatAppearanceHttpReponseV27 reponse)
        {
            // The status is recorded first; the transport branch then resets it to 0 through
            // Trancher.
            Statut = reponse.Statut;
            if (reponse.Transport)
            {
                Trancher(reponse.Raison ?? "backend-injoignable", 0);
                return;
            }

            if (reponse.Statut != 200)
            {
                // The refusal code is appended directly to the reason prefix, e.g. 409 gives
                // "conflit" followed by whatever CodeDeRefus returns.
                string code = SeatAppearanceRecuperationV27.CodeDeRefus(reponse.Corps);
                switch (reponse.Statut)
                {
                    case 404:
                    case 405:
                        Trancher("route-ou-partage-absent" + code, reponse.Statut);
                        return;
                    case 403:
                        Trancher("attestation-refusee" + code, 403);
                        return;
                    case 409:
                        Trancher("conflit" + code, 409);
                        return;
                    case 410:
                        Trancher("match-termine" + code, 410);
                        return;
                    case 413:
                    case 422:
                        Trancher("requete-refusee" + code, reponse.Statut);
                        return;
                    default:
                        // Other statuses, such as 503, give "backend-en-panne"; 400 or 302 give
                        // "statut-inattendu".
                        Trancher((reponse.Statut >= 500 ? "backend-en-panne" : "statut-inattendu") + code, reponse.Statut);
                        return;
                }
            }

            if (reponse.Corps == null)
            {
                Trancher(reponse.Raison ?? "reponse-sans-corps", 200);
                return;
            }

            string texte;
            try
            {
                texte = Utf8Strict.GetString(reponse.Corps);
            }
            catch (Exception)
            {
                Trancher("reponse-non-utf8", 200);
                return;
            }

            // The decoded text is checked against the original request; an unreadable result falls
            // back with status 200 and the global refusal.
            SeatAppearanceVerificationV27 verification = SeatAppearanceSalonReponseV29.LireEtVerifier(texte, demande);
            if (!verification.Lisible)
            {
                Trancher(verification.RefusGlobal, 200);
                return;
            }

            // This is the only way into Servie; the reason is cleared and the task released.
            Verification = verification;
            Etat = EtatDeRecuperationV27.Servie;
            Motif = null;
            tentative = null;
        }

        // Niveau du repli HTTP : il est gouverné par le statut et le motif, jamais par une réponse adverse.
        //
        // 404/405 : la route n'existe pas chez ce backend — de l'information pour l'exploitant, d'où un
        // simple journal. 403/409/410 portent un refus explicite du serveur : alerte.
        public static UnityEngine.LogType NiveauDuRepli(int statut, string motif)
        {
            // 404 and 405 map to a plain log entry.
            if (statut == 404 || statut == 405) return UnityEngine.LogType.Log;
            switch (statut)
            {
                case 403: // attestation refusée
                case 409: // conflit
                case 410: // match terminé
                    return UnityEngine.LogType.Warning;
            }
            // Un process SANS secret d'attestation (Editeur, jeu de test) : un cas NORMAL, jamais un
            // refus de match.
            if (statut == 0 && motif != null && motif.StartsWith("attestation-non-armee", StringComparison.Ordinal))
                return UnityEngine.LogType.Warning;
            return UnityEngine.LogType.Error;
        }
    }
}
