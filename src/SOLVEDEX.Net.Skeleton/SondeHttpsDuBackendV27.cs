using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// [V27] Sonde de mise en service du canal HTTPS du backend. La route de
    /// santé est interrogée ; la réponse n'est ni lue ni désérialisée.
    /// </summary>
    public sealed class SondeHttpsDuBackendV27
    {
        public const string Tag = "BACKEND_SONDE_HTTPS";
        public const string RouteDeSante = "/health";
        /// <summary>Borne publiée de la sonde.</summary>
        public const double DelaiSecondes = 4d;

        readonly Uri cible;
        readonly Stopwatch chrono;
        readonly Task<IssueDeSondeHttpsV27> tentative;

        SondeHttpsDuBackendV27(
            Uri cible,
            Task<IssueDeSondeHttpsV27> tentative,
            Stopwatch chrono,
            string ligneImmediate)
        {
            this.cible = cible;
            this.tentative = tentative;
            this.chrono = chrono;
            Ligne = ligneImmediate;
        }

        /// <summary>Ligne déjà produite (sans-objet, cible invalide ou lancement
        /// impossible) ; null tant que le verdict n'est pas rendu.</summary>
        public string Ligne { get; private set; }

        /// <summary>Vrai dès que la ligne a été posée dans la console.</summary>
        public bool Journalisee { get; private set; }

        /// <summary>Vrai dès que la requête a obtenu une réponse. Ce signal isole la
        /// pile TLS.</summary>
        public bool TlsOk { get; private set; }

        public static SondeHttpsDuBackendV27 Demarrer(Uri racine, ITransportDeSondeHttpsV27 transport)
        {
            if (racine == null) return null;
            if (!Uri.TryCreate(racine.AbsoluteUri.TrimEnd('/') + RouteDeSante, UriKind.Absolute, out Uri cible))
            {
                // No task is kept, so the first Avancer call logs this line at once, as an error.
                return new SondeHttpsDuBackendV27(null, null, null,
                    Tag + " TLS KO raison=cible-invalide pile=HttpClient");
            }
            // Un point d'extrémité en HTTP clair n'a pas de TLS à sonder : une
            // trace « non applicable » en tient lieu.
            if (!string.Equals(cible.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // No task and no stopwatch; the SANS-OBJET prefix makes Avancer log this with
                // Debug.Log rather than as an error.
                return new SondeHttpsDuBackendV27(cible, null, null,
                    Tag + " SANS-OBJET schema=" + cible.Scheme + " cible=" + Afficher(cible)
                    + " raison=point-d-extremite-sans-tls");
            }
            ITransportDeSondeHttpsV27 voie = transport ?? new TransportDeSondeHttpsV27();
            // Started before Task.Run, so the reported duration includes the time spent waiting to
            // be scheduled.
            Stopwatch chrono = Stopwatch.StartNew();
            Task<IssueDeSondeHttpsV27> demandee;
            try
            {
                TimeSpan delai = TimeSpan.FromSeconds(DelaiSecondes);
                // Only a failure to schedule is caught below; anything thrown inside SonderAsync
                // ends up in the task.
                demandee = Task.Run(() => voie.SonderAsync(cible, delai));
            }
            catch (Exception erreur)
            {
                return new SondeHttpsDuBackendV27(cible, null, null,
                    Tag + " TLS KO raison=sonde-non-lancee:" + erreur.GetType().Name
                    + " cible=" + Afficher(cible) + " pile=HttpClient");
            }
            Debug.Log("[SOLVEDEXNet] " + Tag + "_LANCEE cible=" + Afficher(cible)
                + " delai=" + SeatAppearanceRecuperationV27.Secondes(DelaiSecondes) + "s"
                + " fil=hors-pompe pile=HttpClient");
            return new SondeHttpsDuBackendV27(cible, demandee, chrono, null);
        }

        /// <summary>Vrai à l'image où la ligne est versée ; false pendant le délai
        /// ou une fois la trace posée.</summary>
        public bool Avancer()
        {
            if (Journalisee)
            {
                return false;
            }
            if (Ligne == null)
            {
                // Polled without blocking; the only time limit is whatever the transport applies
                // to delai.
                if (tentative == null || !tentative.IsCompleted)
                {
                    return false;
                }
                // A faulted task reports its innermost exception type; a cancelled task carries no
                // exception and reports "annulee".
                IssueDeSondeHttpsV27 issue = tentative.Status == TaskStatus.RanToCompletion
                    ? tentative.Result
                    : new IssueDeSondeHttpsV27
                    {
                        Raison = "sonde-en-echec:" + (tentative.Exception != null
                            ? tentative.Exception.GetBaseException().GetType().Name
                            : "annulee")
                    };
                double dureeMs = chrono != null ? chrono.Elapsed.TotalMilliseconds : double.NaN;
                Ligne = Decrire(cible, issue, dureeMs);
                // Any HTTP response counts, whatever its status: a 503 still sets TlsOk.
                TlsOk = issue.Repondu;
            }
            Journalisee = true;
            // Non applicable et TLS joint sont des constats normaux ; seul un
            // échec TLS est journalisé en erreur.
            if (TlsOk || Ligne.StartsWith(Tag + " SANS-OBJET", StringComparison.Ordinal))
            {
                Debug.Log("[SOLVEDEXNet] " + Ligne);
            }
            else
            {
                Debug.LogError("[SOLVEDEXNet] " + Ligne);
            }
            return true;
        }

        public static string Decrire(Uri cible, IssueDeSondeHttpsV27 issue, double dureeMs)
        {
            // Invariant whole milliseconds, so 1234.6 becomes "1235"; with no stopwatch the
            // duration shows as "?".
            string duree = double.IsNaN(dureeMs)
                ? "?"
                : dureeMs.ToString("0", CultureInfo.InvariantCulture);
            if (issue.Repondu)
            {
                return Tag + " TLS OK cible=" + Afficher(cible)
                    + " statut=" + issue.Statut.ToString(CultureInfo.InvariantCulture)
                    + " dureeMs=" + duree + " pile=HttpClient";
            }
            return Tag + " TLS KO raison=" + (string.IsNullOrEmpty(issue.Raison) ? "inconnue" : issue.Raison)
                + (string.IsNullOrEmpty(issue.Detail) ? string.Empty : " detail=\"" + issue.Detail + "\"")
                + " cible=" + Afficher(cible)
                + " dureeMs=" + duree + " pile=HttpClient"
                + " consequence=route-des-apparences-v27-en-repli-a-chaque-match";
        }

        /// <summary>
        /// [V27] Chaîne des types de l'exception et de ses causes internes, quatre
        /// au plus, les enveloppes AggregateException étant repliées.
        /// </summary>
        public static string ChaineDeTypes(Exception erreur)
        {
            StringBuilder chaine = new StringBuilder();
            int maximum = 4;
            // Only appended names use up the limit, so skipped wrappers do not count.
            // AggregateException(HttpRequestException(SocketException)) gives
            // "HttpRequestException:SocketException". An AggregateException with no inner
            // exception is kept.
            for (Exception courante = erreur; courante != null && maximum > 0; courante = courante.InnerException)
            {
                if (courante is AggregateException && courante.InnerException != null)
                {
                    continue; // enveloppe repliée
                }
                if (chaine.Length > 0)
                {
                    chaine.Append(':');
                }
                chaine.Append(courante.GetType().Name);
                maximum--;
            }
            return chaine.Length == 0 ? "inconnue" : chaine.ToString();
        }

        /// <summary>
        /// [V27] Texte réduit de la cause la plus interne, pour distinguer une
        /// AuthenticationException dont la raison est nichée plus bas. Texte
        /// seul, plafonné, délimiteurs de la trace neutralisés.
        /// </summary>
        public static string DetailBorne(Exception erreur)
        {
            if (erreur == null)
            {
                return string.Empty;
            }
            Exception racine = erreur;
            while (racine.InnerException != null)
            {
                racine = racine.InnerException;
            }
            string brut = racine.Message ?? string.Empty;
            StringBuilder nettoye = new StringBuilder(Math.Min(brut.Length, 160));
            // At most 160 characters are copied before the trim. Double quotes become apostrophes
            // and control characters become spaces, so the quoted detail field stays on one line
            // and stays closed.
            for (int i = 0; i < brut.Length && nettoye.Length < 160; i++)
            {
                char c = brut[i];
                nettoye.Append(c == '"' ? '\'' : char.IsControl(c) ? ' ' : c);
            }
            return nettoye.ToString().Trim();
        }

        static string Afficher(Uri cible)
        {
            // Query and fragment are dropped from the logged target.
            return cible != null ? cible.GetLeftPart(UriPartial.Path) : "(aucune)";
        }
    }

    public sealed class TransportDeSondeHttpsV27 : ITransportDeSondeHttpsV27
    {
        public async Task<IssueDeSondeHttpsV27> SonderAsync(Uri cible, TimeSpan delai)
        {
            // The deadline covers only the response headers, because of ResponseHeadersRead; the
            // body is never read.
            using (CancellationTokenSource annulation = new CancellationTokenSource(delai))
            {
                try
                {
                    using (HttpRequestMessage requete = new HttpRequestMessage(HttpMethod.Get, cible))
                    using (HttpResponseMessage reponse = await SeatAppearanceHttpTransportV27.ClientPartage
                        .SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation.Token)
                        .ConfigureAwait(false))
                    {
                        return new IssueDeSondeHttpsV27 { Repondu = true, Statut = (int)reponse.StatusCode };
                    }
                }
                catch (Exception erreur)
                {
                    return new IssueDeSondeHttpsV27
                    {
                        Repondu = false,
                        Raison = annulation.IsCancellationRequested
                            ? "delai-depasse"
                            : SondeHttpsDuBackendV27.ChaineDeTypes(erreur),
                        Detail = annulation.IsCancellationRequested
                            ? string.Empty
                            : SondeHttpsDuBackendV27.DetailBorne(erreur)
                    };
                }
            }
        }
    }
}
