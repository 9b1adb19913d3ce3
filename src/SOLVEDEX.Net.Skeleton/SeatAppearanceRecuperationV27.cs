/*
 * Fetches per-seat appearance data for a matched roster from the backend within a fixed time
 * budget, and settles the result on the thread that polls it. Demarrer checks the roster and the
 * attestation. It builds the request body from a wiped copy of the attestation secret, resolves
 * the target URL and starts the POST on a thread-pool task through a transport. The caller then
 * polls Avancer with the same clock it passed to Demarrer. The lookup settles once: Juger
 * classifies a completed response, or the 5 s deadline forces a fallback through Trancher. The
 * HTTP transport shares one HttpClient, cancels after 4 s and caps the body at 64 KiB.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// [V27] Récupération bornée des apparences canoniques. La requête part hors
    /// du fil principal ; l'échéance absolue de 5 secondes est mesurée par le fil
    /// principal qui appelle Avancer. Seul le transport est injectable.
    /// </summary>
    public sealed class SeatAppearanceRecuperationV27
    {
        public const string Tag = "MATCHMADE_APPARENCES";
        /// <summary>
        /// The 4 s transport budget normally lets a stalled request come back with its own
        /// "delai-depasse" reason before Avancer's 5 s deadline replaces it with
        /// "echeance-depassee".
        /// </summary>
        public const double DelaiHttpSecondes = 4d; // strictement inférieur à l'échéance absolue de 5 s
        public const double EcheanceSecondes = 5d;
        /// <summary>
        /// This cap is checked twice: against the declared Content-Length before any read, and
        /// against the bytes actually read by LireBorne.
        /// </summary>
        public const int PlafondDeReponseOctets = 65536;

        readonly MatchmadeRoster roster;
        readonly string matchId;
        /// <summary>
        /// Start time on the caller's clock; the deadline and DureeSecondes are both differences
        /// against it, so Avancer must receive values from that same clock.
        /// </summary>
        readonly double demarreeA;
        /// <summary>
        /// Set only after a successful launch and cleared by every settlement, so a task that
        /// completes after settlement is never read.
        /// </summary>
        Task<SeatAppearanceHttpReponseV27> tentative;

        SeatAppearanceRecuperationV27(
            MatchmadeRoster roster,
            string matchId,
            double demarreeA)
        {
            this.roster = roster;
            this.matchId = matchId;
            this.demarreeA = demarreeA;
            // Demarrer moves the state to EnVol only after every precondition has passed.
            Etat = EtatDeRecuperationV27.Inerte;
        }

        public EtatDeRecuperationV27 Etat { get; private set; }

        /// <summary>True once the lookup is no longer in flight. Reaching 5 s is
        /// final; a transport task that completes later is ignored.</summary>
        public bool Tranchee
        {
            // Inerte also counts as settled, so a roster without appearance refs is decided from
            // the start.
            get { return Etat != EtatDeRecuperationV27.EnVol; }
        }

        public string Motif { get; private set; }
        public int Statut { get; private set; }
        public SeatAppearanceVerificationV27 Verification { get; private set; }
        public double DureeSecondes { get; private set; }

        /// <param name="maintenant">Absolute clock used for the 5 s deadline.</param>
        /// <param name="attestation">Matched attestation; identity and URL are taken from it.</param>
        /// <param name="transport">Test seam; null uses the shared HttpClient transport.</param>
        public static SeatAppearanceRecuperationV27 Demarrer(
            MatchmadeRoster roster,
            HostedAttestationEnvironment attestation,
            double maintenant,
            ISeatAppearanceTransportV27 transport)
        {
            // The match id is captured before validation, so it stays null when the attestation is
            // null.
            SeatAppearanceRecuperationV27 recuperation = new SeatAppearanceRecuperationV27(
                roster,
                attestation != null ? attestation.HostedMatchId : null,
                maintenant);
            // Nothing to fetch: the state stays Inerte, with no reason recorded and nothing
            // logged.
            if (roster == null || !roster.CarriesAppearanceRefs)
            {
                recuperation.Etat = EtatDeRecuperationV27.Inerte;
                return recuperation;
            }
            // The roster carries refs at this point, so Trancher records a Repli with this reason
            // and status 0.
            if (attestation == null || !attestation.IsArmed || attestation.OnlineEndpoint == null)
            {
                recuperation.Trancher("attestation-non-armee", 0);
                return recuperation;
            }

            Uri cible;
            byte[] corps;
            // Starts as null so the finally block clears it only if the copy was actually
            // obtained.
            byte[] secret = null;
            try
            {
                // The finally below zeroes this copy on every path: after a successful body build,
                // after a refused body and after an exception.
                secret = attestation.CopyAttestationSecretUtf8();
                string raison;
                // The request is dated with the UTC wall clock, never with the
                // clock of the 5 s deadline.
                if (!SeatAppearanceRequestCanonicalizer.TryCreateBody(
                        secret,
                        attestation.HostedMatchId,
                        DateTimeOffset.UtcNow,
                        out corps,
                        out raison))
                {
                    recuperation.Trancher(raison, 0);
                    return recuperation;
                }
            }
            catch (Exception erreur)
            {
                // Only the exception type name goes into the reason, never its message.
                recuperation.Trancher("requete-non-signable:" + erreur.GetType().Name, 0);
                return recuperation;
            }
            finally
            {
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }

            // Trailing slashes are trimmed before the route is appended, so an endpoint ending in
            // "/api/" becomes ".../api/server/match-appearances" and not a double slash.
            if (!Uri.TryCreate(
                    attestation.OnlineEndpoint.AbsoluteUri.TrimEnd('/') + "/server/match-appearances",
                    UriKind.Absolute,
                    out cible))
            {
                recuperation.Trancher("cible-invalide", 0);
                return recuperation;
            }

            // A fresh default transport is created when none is given, but all of them use the one
            // static HttpClient.
            ISeatAppearanceTransportV27 voie = transport ?? new SeatAppearanceHttpTransportV27();
            TimeSpan delai = TimeSpan.FromSeconds(DelaiHttpSecondes);
            // EnVol is set before launching, so if Task.Run throws, Trancher still moves the state
            // out of EnVol into Repli.
            recuperation.Etat = EtatDeRecuperationV27.EnVol;
            try
            {
                // The default transport uses the shared HttpClient with
                // redirects and cookies disabled.
                recuperation.tentative = Task.Run(delegate
                {
                    // Task.Run unwraps the async delegate into a Task of the response, so even the
                    // synchronous start of PosterAsync runs off the polling thread.
                    return voie.PosterAsync(cible, corps, delai, PlafondDeReponseOctets);
                });
            }
            catch (Exception erreur)
            {
                recuperation.Trancher("tentative-non-lancee:" + erreur.GetType().Name, 0);
                return recuperation;
            }
            // Logged only once the request is actually in flight.
            Debug.Log("[SOLVEDEXNet] MATCHMADE_APPARENCES_DEMANDEES sieges="
                + roster.SeatCount + " delaiHttp=" + Secondes(DelaiHttpSecondes) + "s echeance="
                + Secondes(EcheanceSecondes) + "s fil=hors-pompe");
            return recuperation;
        }

        /// <summary>Returns true only on the transition that settles the lookup,
        /// either with a verified result or with a fallback.</summary>
        public bool Avancer(double maintenant)
        {
            // Inerte, Servie and Repli all return false here, so true is reported exactly once per
            // lookup.
            if (Etat != EtatDeRecuperationV27.EnVol)
            {
                return false;
            }

            // The field is read once into a local, so the completion check and the result read see
            // the same task.
            Task<SeatAppearanceHttpReponseV27> ecoulee = tentative;
            if (ecoulee != null && ecoulee.IsCompleted)
            {
                // Measured at poll time, so the duration includes up to one polling interval of
                // latency.
                DureeSecondes = maintenant - demarreeA;
                // A faulted or canceled task is turned into a transport fallback named after the
                // innermost exception type, or "annule" when there is no exception.
                if (ecoulee.Status != TaskStatus.RanToCompletion)
                {
                    Trancher(
                        "transport-" + (ecoulee.Exception != null
                            ? ecoulee.Exception.GetBaseException().GetType().Name
                            : "annule"), 0);
                    return true;
                }
                Juger(ecoulee.Result);
                return true;
            }

            // The absolute deadline owns the seat outcome. A task that finishes
            // later is no longer looked at.
            if (double.IsNaN(maintenant) || maintenant - demarreeA >= EcheanceSecondes)
            {
                // NaN counts as expired, so an invalid clock settles at once and Secondes later
                // prints the duration as "?". For example, a start at 10.0 and a poll at 15.0 give
                // 5.0 >= 5, which settles with "echeance-depassee" and a duration of 5.0.
                DureeSecondes = maintenant - demarreeA;
                Trancher("echeance-depassee", 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Public, so callers can force a fallback while the lookup is Inerte or EnVol; a null
        /// motif is stored as "repli".
        /// </summary>
        public void Trancher(string motif, int statut)
        {
            // The first settlement wins; the roster is never mutated here.
            if (Etat == EtatDeRecuperationV27.Servie || Etat == EtatDeRecuperationV27.Repli)
            {
                return;
            }
            // A roster without appearance refs never becomes Repli; it stays Inerte, with no Motif
            // recorded.
            if (roster == null || !roster.CarriesAppearanceRefs)
            {
                Etat = EtatDeRecuperationV27.Inerte;
                tentative = null;
                return;
            }
            // Verification is cleared so that a fallback never exposes parsed seats.
            Etat = EtatDeRecuperationV27.Repli;
            Motif = motif ?? "repli";
            Statut = statut;
            Verification = null;
            tentative = null;
        }

        void Juger(SeatAppearanceHttpReponseV27 reponse)
        {
            // Each fallback below overwrites this with the status it passes to Trancher; this
            // value only stands when the response is served.
            Statut = reponse.Statut;
            // Transport is true for timeouts and unreachable backends, but not for an oversized
            // body, which arrives with a real status and a null Corps.
            if (reponse.Transport)
            {
                Trancher(reponse.Raison ?? "backend-injoignable", 0);
                return;
            }
            if (reponse.Statut != 200)
            {
                // Diagnostics identify backend outage versus contract refusals.
                string code = CodeDeRefus(reponse.Corps);
                // Redirects are disabled, so a 3xx lands in the default branch as
                // "statut-inattendu". A 503 whose body has detail.reason_code "db_down" gives
                // "backend-en-panne:db_down" with status 503.
                switch (reponse.Statut)
                {
                    case 404: Trancher("snapshot-absent" + code, 404); return;
                    case 410: Trancher("match-termine" + code, 410); return;
                    case 403: Trancher("attestation-refusee" + code, 403); return;
                    default:
                        Trancher((reponse.Statut >= 500
                            ? "backend-en-panne"
                            : "statut-inattendu") + code, reponse.Statut);
                        return;
                }
            }
            // A 200 with a null body is what the transport returns when the size cap was hit, so
            // Raison is then "reponse-trop-grande".
            if (reponse.Corps == null)
            {
                Trancher(reponse.Raison ?? "reponse-sans-corps", 200);
                return;
            }

            string corps;
            // The strict decoder throws on invalid byte sequences instead of substituting
            // replacement characters.
            try { corps = Utf8Strict.GetString(reponse.Corps); }
            catch (Exception) { Trancher("reponse-non-utf8", 200); return; }
            // Seats are checked against the attested match id and the roster's own references.
            SeatAppearanceVerificationV27 verification = SeatAppearanceReponseV27.LireEtVerifier(
                corps,
                matchId,
                roster);
            if (!verification.Lisible)
            {
                // No parsed seat enters this object before refusal.
                Trancher(verification.RefusGlobal, 200);
                return;
            }
            // The state becomes Servie only here, after the whole body was readable; Motif is
            // cleared.
            Verification = verification;
            Etat = EtatDeRecuperationV27.Servie;
            Motif = null;
            tentative = null;
        }

        /// <summary>
        /// No BOM is emitted, and decoding throws on invalid bytes.
        /// </summary>
        static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);

        /// <summary>[V27] The body's detail.reason_code when it is a short identifier
        /// made of [a-z0-9_], prefixed with ':', or empty.</summary>
        internal static string CodeDeRefus(byte[] corps)
        {
            // Bodies over 4096 bytes are not parsed for a code; they simply add no suffix.
            if (corps == null || corps.Length == 0 || corps.Length > 4096)
            {
                return string.Empty;
            }
            try
            {
                SolvedexJsonValue json;
                string raison;
                if (!SolvedexJsonStrict.TryParse(Utf8Strict.GetString(corps), out json, out raison))
                {
                    return string.Empty;
                }
                // Any exception raised by parsing or member access falls through to the catch and
                // yields the empty string.
                SolvedexJsonValue detail = json.Member("detail");
                SolvedexJsonValue code = detail != null ? detail.Member("reason_code") : null;
                if (code == null
                    || code.Kind != SolvedexJsonKind.String
                    || code.Text.Length == 0
                    || code.Text.Length > 64)
                {
                    return string.Empty;
                }
                // Only lowercase ASCII letters, digits and '_' are accepted: "quota_2" gives
                // ":quota_2", while "Quota" or "a-b" give the empty string.
                for (int i = 0; i < code.Text.Length; i++)
                {
                    char c = code.Text[i];
                    if (c < 'a' || c > 'z') { if (c < '0' || c > '9') { if (c != '_') { return string.Empty; } } }
                }
                return ":" + code.Text;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string Secondes(double secondes)
        {
            // One decimal in the invariant culture: 4 becomes "4.0"; NaN becomes "?".
            return double.IsNaN(secondes)
                ? "?"
                : secondes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>[V27] Present visible window versus HTTP deadline.
        /// An invalid clock reports one neutral line instead of guessing.</summary>
        public static string AvertissementDeFenetre(double presentationSeconds)
        {
            // No warning when the window lasts at least 5 s; 3.5 produces the warning line with
            // "3.5", and a NaN window produces it with "?".
            if (!double.IsNaN(presentationSeconds) && presentationSeconds >= EcheanceSecondes)
            {
                return null;
            }
            return "MATCHMADE_APPARENCES_FENETRE_COURTE presentationSeconds=" + Secondes(presentationSeconds)
                + " echeance=" + Secondes(EcheanceSecondes)
                + "s consequence=reponse-apres-le-lancement-en-repli-lancement-avant-reponse";
        }
    }

    /// <summary>
    /// The default POST transport, whose client is also reused by the HTTPS probe.
    /// </summary>
    public sealed class SeatAppearanceHttpTransportV27 : ISeatAppearanceTransportV27
    {
        /// <summary>
        /// The lock makes concurrent first calls create only one client.
        /// </summary>
        static readonly object Gate = new object();
        static HttpClient partage;

        /// <summary>The shared client, also used by the HTTPS probe.</summary>
        internal static HttpClient ClientPartage { get { return Client; } }

        static HttpClient Client
        {
            get
            {
                lock (Gate)
                {
                    if (partage == null)
                    {
                        // Redirects, cookies and proxy are all disabled, so a 3xx reaches the
                        // caller as a plain status.
                        HttpClient client = new HttpClient(new HttpClientHandler
                        {
                            AllowAutoRedirect = false,
                            UseCookies = false,
                            UseProxy = false
                        });
                        // An infinite client timeout keeps HttpClient's own timeout from racing
                        // the per-request token.
                        client.Timeout = Timeout.InfiniteTimeSpan; // seul le délai par requête fait foi
                        partage = client;
                    }
                    return partage;
                }
            }
        }

        /// <summary>
        /// Returns Transport=true with a reason when no response arrives; otherwise returns the
        /// status plus either the body or a null body with "reponse-trop-grande".
        /// </summary>
        public async Task<SeatAppearanceHttpReponseV27> PosterAsync(
            Uri cible,
            byte[] corps,
            TimeSpan delai,
            int plafondOctets)
        {
            // The deadline cancels the token handed to SendAsync and to the
            // body read, which aborts the connection.
            SeatAppearanceHttpReponseV27 reponseReduite = new SeatAppearanceHttpReponseV27 { Transport = true };
            // The token fires after delai (4 s for the lookup) and covers both sending and
            // reading.
            using (CancellationTokenSource annulation = new CancellationTokenSource(delai))
            {
                try
                {
                    using (HttpRequestMessage requete = new HttpRequestMessage(HttpMethod.Post, cible))
                    {
                        // A null body is sent as an empty payload.
                        requete.Content = new ByteArrayContent(corps ?? new byte[0]);
                        requete.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                        // The body goes out with the headers, without waiting for a 100-continue
                        // reply.
                        requete.Headers.ExpectContinue = false;
                        // Only headers are awaited here, so HttpClient does not buffer the body;
                        // LireBorne enforces the size cap.
                        using (HttpResponseMessage reponse = await Client
                            .SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation.Token)
                            .ConfigureAwait(false))
                        {
                            // The deadline can expire while the body is still
                            // being read: the registration disposes the response,
                            // which tears the HTTP stream down so the read below
                            // stops instead of outliving the deadline.
                            using (annulation.Token.Register(delegate { reponse.Dispose(); }))
                            {
                                // From here on a response exists, so Transport stays false even
                                // when the body is then rejected.
                                reponseReduite.Transport = false;
                                reponseReduite.Statut = (int)reponse.StatusCode;
                                long? taille = reponse.Content != null ? reponse.Content.Headers.ContentLength : default(long?);
                                // An oversized declared length is rejected without reading; Corps
                                // stays null.
                                if (taille.HasValue && taille.Value > plafondOctets)
                                {
                                    reponseReduite.Raison = "reponse-trop-grande";
                                    return reponseReduite;
                                }
                                // A response without content is reported as an empty body, not a
                                // null one.
                                if (reponse.Content == null)
                                {
                                    reponseReduite.Corps = new byte[0];
                                    return reponseReduite;
                                }
                                using (System.IO.Stream flux = await reponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                {
                                    reponseReduite.Corps = await LireBorne(flux, plafondOctets, annulation.Token).ConfigureAwait(false);
                                }
                                // A null here means the cap was exceeded during the read, for a
                                // chunked body or one longer than its declared length.
                                if (reponseReduite.Corps == null)
                                {
                                    reponseReduite.Raison = "reponse-trop-grande";
                                }
                                return reponseReduite;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // This also catches TaskCanceledException raised by SendAsync when the token
                    // fires.
                    return new SeatAppearanceHttpReponseV27 { Transport = true, Raison = "delai-depasse" };
                }
                // The deadline disposes the response under the body read, which
                // surfaces as this exception type rather than as a cancellation:
                // same deadline outcome.
                catch (ObjectDisposedException)
                {
                    return new SeatAppearanceHttpReponseV27 { Transport = true, Raison = "delai-depasse" };
                }
                catch (Exception erreur)
                {
                    // Cancellation can surface as some other exception type, so the token state
                    // decides between a timeout and an unreachable backend.
                    return new SeatAppearanceHttpReponseV27 {
                        Transport = true,
                        Raison = annulation.IsCancellationRequested
                            ? "delai-depasse"
                            : "backend-injoignable:" + erreur.GetType().Name
                    };
                }
            }
        }

        /// <summary>
        /// Reads in chunks until end of stream and returns null as soon as the total would exceed
        /// the cap.
        /// </summary>
        static async Task<byte[]> LireBorne(System.IO.Stream flux, int plafond, CancellationToken jeton)
        {
            using (System.IO.MemoryStream tampon = new System.IO.MemoryStream())
            {
                byte[] morceau = new byte[8192];
                while (true)
                {
                    int lu = await flux.ReadAsync(morceau, 0, morceau.Length, jeton).ConfigureAwait(false);
                    if (lu <= 0)
                    {
                        // End of stream: an empty body yields an empty array, never null.
                        return tampon.ToArray();
                    }
                    // The check runs before the write, so the buffer never exceeds the cap. A body
                    // of exactly 65536 bytes is accepted, while 65000 bytes buffered plus 8192
                    // more read returns null.
                    if (tampon.Length + lu > plafond)
                    {
                        return null;
                    }
                    tampon.Write(morceau, 0, lu);
                }
            }
        }
    }
}
