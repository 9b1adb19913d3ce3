using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// L'annonce d'une release que la plateforme recommande, lue dans
    /// <c>active_content_release.manifests.&lt;platform&gt;</c>.
    ///
    /// Ce n'est QU'UNE annonce. Sa présence ne dit pas que ses octets existent ni que leur empreinte
    /// a été vérifiée. Le refus motivé permet de distinguer « rien servi », « tentative rejetée » et
    /// « servie mais incomplète », au lieu de tout aplatir en une absence.
    /// </summary>
    public readonly struct SolvedexPolitiqueDeContenu
    {
        /// <summary>
        /// Sentinel for any unknown or negative byte count. Servie maps every negative input to it,
        /// and Exploitable requires OctetsDuManifeste &gt;= 0, so -1 can never pass as a real size.
        /// </summary>
        public const long OctetsAbsents = -1;
        /// <summary>
        /// Sentinel for a revision that is missing, negative or unreadable. A missing revision
        /// never causes a refusal by itself.
        /// </summary>
        public const long RevisionAbsente = -1;

        private SolvedexPolitiqueDeContenu(
            bool recue,
            bool enveloppeServie,
            bool plateformeServie,
            string plateforme,
            string releaseActive,
            string urlDuManifeste,
            string empreinteDuManifeste,
            long octetsDuManifeste,
            string baseDesFichiers,
            long octetsAnnonces,
            long revision,
            string refus)
        {
            Recue = recue;
            EnveloppeServie = enveloppeServie;
            PlateformeServie = plateformeServie;
            Plateforme = plateforme;
            ReleaseActive = releaseActive;
            UrlDuManifeste = urlDuManifeste;
            EmpreinteDuManifeste = empreinteDuManifeste;
            OctetsDuManifeste = octetsDuManifeste;
            BaseDesFichiers = baseDesFichiers;
            OctetsAnnonces = octetsAnnonces;
            Revision = revision;
            Refus = refus;
        }

        /// <summary>
        /// False only when built by NonRecue. Every other factory sets it to true.
        /// </summary>
        public bool Recue { get; }

        /// <summary>Faux si la réponse ne portait pas <c>active_content_release</c> du tout.</summary>
        public bool EnveloppeServie { get; }

        /// <summary>
        /// Faux quand l'enveloppe est servie mais que cette plateforme n'y figure pas.
        /// </summary>
        public bool PlateformeServie { get; }

        /// <summary>La plateforme interrogée, telle que le client l'a écrite.</summary>
        public string Plateforme { get; }

        /// <summary>
        /// Null rather than empty. Every factory turns an empty identifier into null.
        /// </summary>
        public string ReleaseActive { get; }
        public string UrlDuManifeste { get; }
        /// <summary>
        /// When set, exactly 64 lowercase hex characters, so it can be compared ordinally with a
        /// computed hash.
        /// </summary>
        public string EmpreinteDuManifeste { get; }
        public long OctetsDuManifeste { get; }
        public string BaseDesFichiers { get; }
        /// <summary>
        /// Not checked by Exploitable. An announcement without total_bytes is still usable.
        /// </summary>
        public long OctetsAnnonces { get; }
        public long Revision { get; }

        /// <summary>Motif du refus, null quand la politique a été lue entièrement.</summary>
        public string Refus { get; }

        /// <summary>
        /// Une annonce complète : la release, les deux URL, l'empreinte bien formée et les octets
        /// connus. Exploitable ne dit toujours pas que ces octets sont là ni qu'ils correspondent.
        /// </summary>
        public bool Exploitable
        {
            get
            {
                // OctetsAnnonces and Revision are deliberately absent here. Refus == null alone is
                // not enough, because SansEnveloppe and SansPlateforme also leave it null.
                return Recue && EnveloppeServie && PlateformeServie && Refus == null
                    && !string.IsNullOrEmpty(ReleaseActive)
                    && UrlDuManifeste != null && EmpreinteDuManifeste != null
                    && OctetsDuManifeste >= 0L && BaseDesFichiers != null;
            }
        }

        /// <summary>Coquille sans objet : la réponse n'est pas arrivée ou n'était pas lisible.</summary>
        public static SolvedexPolitiqueDeContenu NonRecue()
        {
            return new SolvedexPolitiqueDeContenu(false, false, false,
                null, null, null, null, OctetsAbsents, null, OctetsAbsents, RevisionAbsente, null);
        }

        /// <summary>
        /// Réponse lisible mais sans enveloppe <c>active_content_release</c>.
        /// </summary>
        public static SolvedexPolitiqueDeContenu SansEnveloppe(string plateforme)
        {
            return new SolvedexPolitiqueDeContenu(true, false, false,
                plateforme, null, null, null, OctetsAbsents, null, OctetsAbsents, RevisionAbsente, null);
        }

        /// <summary>
        /// Enveloppe servie, cette plateforme absente de ses manifestes.
        /// </summary>
        public static SolvedexPolitiqueDeContenu SansPlateforme(string plateforme, string releaseActive, long revision)
        {
            // An empty release becomes null and a negative revision becomes -1, as in Servie.
            return new SolvedexPolitiqueDeContenu(true, true, false,
                plateforme, string.IsNullOrEmpty(releaseActive) ? null : releaseActive, null, null, OctetsAbsents, null,
                OctetsAbsents, revision < 0 ? RevisionAbsente : revision, null);
        }

        /// <summary>
        /// PlateformeServie is true even when the envelope itself is refused. This sends Evaluer to
        /// PolitiqueMalformee rather than PlateformePresente/Absente. A null or empty field name
        /// falls back to "enveloppe", so Refus is never null here.
        /// </summary>
        public static SolvedexPolitiqueDeContenu Malformee(string plateforme, string champRefuse)
        {
            return new SolvedexPolitiqueDeContenu(true, true, true,
                plateforme, null, null, null, OctetsAbsents, null, OctetsAbsents, RevisionAbsente,
                string.IsNullOrEmpty(champRefuse) ? "enveloppe" : champRefuse);
        }

        public static SolvedexPolitiqueDeContenu Servie(
            string plateforme,
            string releaseActive,
            string urlDuManifeste,
            string empreinteDuManifeste,
            long octetsDuManifeste,
            string baseDesFichiers,
            long octetsAnnonces,
            long revision,
            bool autoriserLaBoucleLocaleEnClair = false)
        {
            // Every field is normalized first, even if an earlier one will be refused. The values
            // that were accepted stay available to Evaluer.
            string release = string.IsNullOrEmpty(releaseActive) ? null : releaseActive;
            string manifeste = SolvedexUrlDeContenu.Normaliser(urlDuManifeste, autoriserLaBoucleLocaleEnClair);
            string empreinte = SolvedexUrlDeContenu.NormaliserLEmpreinte(empreinteDuManifeste);
            string base_ = SolvedexUrlDeContenu.NormaliserLaRacine(baseDesFichiers, autoriserLaBoucleLocaleEnClair);
            string refus = null;
            // Only the first failing field is recorded, in this fixed order. A refused release
            // hides a bad URL behind it.
            if (release == null) refus = SolvedexLecteurDePolitiqueDeContenu.ChampReleaseActive;
            else if (manifeste == null) refus = SolvedexLecteurDePolitiqueDeContenu.ChampUrlDuManifeste;
            else if (empreinte == null) refus = SolvedexLecteurDePolitiqueDeContenu.ChampEmpreinteDuManifeste;
            else if (octetsDuManifeste < 0L) refus = SolvedexLecteurDePolitiqueDeContenu.ChampOctetsDuManifeste;
            else if (base_ == null) refus = SolvedexLecteurDePolitiqueDeContenu.ChampBaseDesFichiers;
            // Rejected fields stay null. Refus alone makes the result non-exploitable.
            return new SolvedexPolitiqueDeContenu(true, true, true, plateforme,
                release, manifeste, empreinte,
                octetsDuManifeste < 0L ? OctetsAbsents : octetsDuManifeste, base_,
                octetsAnnonces < 0L ? OctetsAbsents : octetsAnnonces,
                revision < 0L ? RevisionAbsente : revision, refus);
        }
    }

    /// <summary>
    /// Adresses d'où le client accepte de tirer du contenu. Le MÊME lecteur sert l'URL du
    /// manifeste et la racine des fichiers : un champ toléré ici et refusé ailleurs ouvrirait une
    /// porte ou en fermerait une à tort.
    ///
    /// https seul, sauf la boucle locale en clair quand
    /// <c>autoriserLaBoucleLocaleEnClair</c> est vrai. Ni identifiants, ni requête, ni fragment.
    /// </summary>
    public static class SolvedexUrlDeContenu
    {
        /// <summary>L'adresse absolue acceptée, ou null.</summary>
        public static string Normaliser(string brut, bool autoriserLaBoucleLocaleEnClair = false)
        {
            Uri uri = LireUneUrlDeContenu(brut, autoriserLaBoucleLocaleEnClair);
            // AbsoluteUri gives the canonical form built by Uri, not the raw text. Comparisons
            // must use this form.
            return uri != null ? uri.AbsoluteUri : null;
        }

        /// <summary>
        /// La racine de la vitrine : l'adresse d'un <b>dossier</b>, jamais celle d'un fichier.
        /// Le chemin se termine donc par <c>/</c>, ne contient pas <c>//</c> et ne porte ni
        /// requête ni fragment.
        /// </summary>
        public static string NormaliserLaRacine(string brut, bool autoriserLaBoucleLocaleEnClair = false)
        {
            Uri uri = LireUneUrlDeContenu(brut, autoriserLaBoucleLocaleEnClair);
            if (uri == null) return null;
            string chemin = uri.AbsolutePath;
            if (!chemin.EndsWith("/", StringComparison.Ordinal)) return null;
            if (chemin.IndexOf("//", StringComparison.Ordinal) >= 0) return null;
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// 64 caractères hex, exactement, rendus en minuscules. null sinon, jamais le texte brut
        /// de la plateforme.
        /// </summary>
        public static string NormaliserLEmpreinte(string brut)
        {
            if (brut == null) return null;
            string nette = brut.Trim();
            // Checked after Trim. 63 or 65 characters are refused, surrounding spaces are not.
            if (nette.Length != 64) return null;
            for (int i = 0; i < nette.Length; i++)
            {
                char c = nette[i];
                // ASCII ranges only. Unicode digits or letters outside 0-9, a-f, A-F are refused.
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return null;
            }
            // Uppercase is accepted on input but always returned in lowercase.
            return nette.ToLowerInvariant();
        }

        private static Uri LireUneUrlDeContenu(string brut, bool autoriserLaBoucleLocaleEnClair)
        {
            // Null, empty or whitespace-only input yields null, never an exception.
            if (string.IsNullOrEmpty(brut)) return null;
            string nette = brut.Trim();
            if (nette.Length == 0) return null;
            Uri uri;
            // Each condition applies to both the manifest and the root. An address with an empty
            // host, credentials, a query or a fragment is refused whatever its scheme.
            bool valide = Uri.TryCreate(nette, UriKind.Absolute, out uri)
                && SchemaAccepte(uri, autoriserLaBoucleLocaleEnClair)
                && !string.IsNullOrEmpty(uri.Host)
                && string.IsNullOrEmpty(uri.UserInfo)
                && string.IsNullOrEmpty(uri.Query)
                && string.IsNullOrEmpty(uri.Fragment);
            return valide ? uri : null;
        }

        private static bool SchemaAccepte(Uri uri, bool autoriserLaBoucleLocaleEnClair)
        {
            // https is accepted for any host. Plain http needs both the flag and a loopback host.
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return true;
            return autoriserLaBoucleLocaleEnClair
                && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && uri.IsLoopback;
        }
    }

    /// <summary>
    /// Ce que l'annonce impose au jeu en cours, une fois comparée à la version qui joue. Un bilan,
    /// pas une action : jouer, rester ou prévenir se décide ailleurs.
    /// </summary>
    public readonly struct SolvedexDecisionDeContenu
    {
        internal SolvedexDecisionDeContenu(
            SolvedexVerdictDeContenu verdict,
            SolvedexCauseDeContenu cause,
            string releaseVisee,
            string releaseInstallee,
            string urlDuManifeste)
        {
            Verdict = verdict;
            Cause = cause;
            ReleaseVisee = releaseVisee;
            ReleaseInstallee = releaseInstallee;
            UrlDuManifeste = urlDuManifeste;
        }

        public SolvedexVerdictDeContenu Verdict { get; }
        public SolvedexCauseDeContenu Cause { get; }

        /// <summary>L'identifiant annoncé, ou null quand aucune release n'a été lue.</summary>
        public string ReleaseVisee { get; }

        /// <summary>L'identifiant de la release installée, ou null s'il n'y en a pas.</summary>
        public string ReleaseInstallee { get; }

        /// <summary>
        /// L'adresse du manifeste annoncé, null quand la plateforme n'a rien servi pour ce client.
        /// </summary>
        public string UrlDuManifeste { get; }

        /// <summary>
        /// Vrai sur AUCUNE seulement : la release installée est celle qu'annonce la plateforme.
        /// </summary>
        public bool AutoriseLeJeuEnLigne
        {
            // Every other verdict, including RedemarrageRequis, refuses online play.
            get { return Verdict == SolvedexVerdictDeContenu.Aucune; }
        }

        public bool DemandeUnTelechargement
        {
            get { return Verdict == SolvedexVerdictDeContenu.ATelecharger; }
        }
    }

    /// <summary>
    /// La porte du contenu à l'entrée d'une partie en ligne. Les preuves arrivent en paramètres :
    /// aucun accès réseau ni disque ici.
    ///
    /// Une politique exploitable ne suffit pas à l'ouvrir : elle rend un
    /// <see cref="SolvedexDecisionDeContenu"/> de préparation (ATelecharger) tant que la release
    /// installée diffère de celle annoncée.
    /// </summary>
    public static class SolvedexPorteDeContenu
    {
        /// <summary>
        /// AUCUNE quand la release installée est exactement celle qu'annonce la plateforme et que le
        /// processus la joue déjà ; REDEMARRAGEREQUIS quand elle a été installée après le démarrage.
        /// </summary>
        public static SolvedexDecisionDeContenu Evaluer(
            SolvedexPolitiqueDeContenu politique,
            string releaseInstallee,
            bool laRacineJoueUneAutreRelease)
        {
            // The checks run from the outermost failure inward. The first one that fails decides
            // the cause and hides the ones after it.
            if (!politique.Recue)
            {
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ServiceIndisponible,
                    SolvedexCauseDeContenu.ServiceInjoignable, null, releaseInstallee, null);
            }
            if (!politique.EnveloppeServie)
            {
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ServiceIndisponible,
                    SolvedexCauseDeContenu.PolitiqueAbsente, null, releaseInstallee, null);
            }
            if (!politique.PlateformeServie)
            {
                // ReleaseActive may come from SansPlateforme. There is no manifest URL, since
                // nothing was served for this platform.
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ServiceIndisponible,
                    SolvedexCauseDeContenu.PlateformeAbsente, politique.ReleaseActive, releaseInstallee, null);
            }
            if (!politique.Exploitable)
            {
                // The URL may be set if Servie refused a later field such as the hash or the root.
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ServiceIndisponible,
                    SolvedexCauseDeContenu.PolitiqueMalformee, politique.ReleaseActive, releaseInstallee, politique.UrlDuManifeste);
            }
            // An empty identifier counts as no installation and is reported as null.
            if (string.IsNullOrEmpty(releaseInstallee))
            {
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ATelecharger,
                    SolvedexCauseDeContenu.AucuneReleaseInstallee, politique.ReleaseActive, null, politique.UrlDuManifeste);
            }
            // Ordinal comparison: case or a single character difference is enough to demand a
            // download.
            if (!string.Equals(releaseInstallee, politique.ReleaseActive, StringComparison.Ordinal))
            {
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.ATelecharger,
                    SolvedexCauseDeContenu.ReleaseDifferente, politique.ReleaseActive, releaseInstallee, politique.UrlDuManifeste);
            }
            // Considered only once the installed release matches the one announced.
            if (laRacineJoueUneAutreRelease)
            {
                return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.RedemarrageRequis,
                    SolvedexCauseDeContenu.InstalleeApresLeDemarrage, politique.ReleaseActive, releaseInstallee, politique.UrlDuManifeste);
            }
            return new SolvedexDecisionDeContenu(SolvedexVerdictDeContenu.Aucune,
                SolvedexCauseDeContenu.Aucune, politique.ReleaseActive, releaseInstallee, politique.UrlDuManifeste);
        }
    }

    /// <summary>
    /// Lit la réponse de la politique de contenu :
    /// <c>{ "active_content_release": { content_release_id, revision, manifests: {
    /// "&lt;plateforme&gt;": { manifest_url, manifest_sha256, manifest_bytes, files_base_url,
    /// total_bytes } } } }</c>.
    ///
    /// La forme est lue champ par champ de premier niveau, sans sérialiseur JSON. Une clé répétée
    /// garde sa dernière occurrence. La plateforme se compare en ordinal strict.
    /// </summary>
    public static class SolvedexLecteurDePolitiqueDeContenu
    {
        /// <summary>
        /// These names are also the Refus values, so a refusal names the JSON key at fault.
        /// </summary>
        public const string ChampEnveloppe = "active_content_release";
        public const string ChampReleaseActive = "content_release_id";
        public const string ChampRevision = "revision";
        public const string ChampManifestes = "manifests";
        public const string ChampUrlDuManifeste = "manifest_url";
        public const string ChampEmpreinteDuManifeste = "manifest_sha256";
        public const string ChampOctetsDuManifeste = "manifest_bytes";
        public const string ChampBaseDesFichiers = "files_base_url";
        public const string ChampOctetsAnnonces = "total_bytes";

        public static SolvedexPolitiqueDeContenu Lire(
            string corps,
            string plateforme,
            bool autoriserLaBoucleLocaleEnClair = false)
        {
            // An empty or unreadable body is treated as not received, never as malformed.
            if (string.IsNullOrEmpty(corps))
            {
                return SolvedexPolitiqueDeContenu.NonRecue();
            }
            bool corpsLisible = false;
            List<SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau> racine =
                SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(corps, ref corpsLisible);
            if (!corpsLisible)
            {
                return SolvedexPolitiqueDeContenu.NonRecue();
            }

            string enveloppe = null;
            bool enveloppePresente = false;
            for (int i = 0; i < racine.Count; i++)
            {
                // No break: the last occurrence wins, and a later scalar overrides an earlier
                // object with null.
                if (racine[i].Nom == ChampEnveloppe)
                {
                    enveloppePresente = true;
                    enveloppe = racine[i].EstUneStructure ? racine[i].Valeur : null;
                }
            }
            if (!enveloppePresente)
            {
                return SolvedexPolitiqueDeContenu.SansEnveloppe(plateforme);
            }
            // A structure can be an array. Only an object is accepted as the envelope.
            if (!EstUnObjet(enveloppe))
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampEnveloppe);
            }
            bool enveloppeLisible = false;
            List<SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau> champsDeLEnveloppe =
                SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(enveloppe, ref enveloppeLisible);
            if (!enveloppeLisible)
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampEnveloppe);
            }

            string releaseActive = null;
            long revision = SolvedexPolitiqueDeContenu.RevisionAbsente;
            string manifestes = null;
            bool manifestesPresents = false;
            for (int i = 0; i < champsDeLEnveloppe.Count; i++)
            {
                SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau champ = champsDeLEnveloppe[i];
                if (champ.Nom == ChampReleaseActive)
                {
                    // A number or a non-text value becomes null, which leads to a refusal just
                    // below.
                    releaseActive = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampRevision)
                {
                    // An unreadable revision stays -1 without blocking reading.
                    revision = LireUnEntier(champ, SolvedexPolitiqueDeContenu.RevisionAbsente);
                }
                else if (champ.Nom == ChampManifestes)
                {
                    manifestesPresents = true;
                    manifestes = champ.EstUneStructure ? champ.Valeur : null;
                }
            }
            // The release is checked before the manifests. The Refus value names the first of the
            // two missing.
            if (string.IsNullOrEmpty(releaseActive))
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampReleaseActive);
            }
            // A key present with a scalar or array value counts as malformed, not as missing.
            if (!manifestesPresents || !EstUnObjet(manifestes))
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampManifestes);
            }
            bool manifestesLisibles = false;
            List<SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau> champsDesManifestes =
                SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(manifestes, ref manifestesLisibles);
            if (!manifestesLisibles)
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampManifestes);
            }

            string ressource = null;
            bool plateformeServie = false;
            for (int i = 0; i < champsDesManifestes.Count; i++)
            {
                // Case-sensitive: "Android" does not match "android". The last matching key wins.
                if (string.Equals(champsDesManifestes[i].Nom, plateforme, StringComparison.Ordinal))
                {
                    plateformeServie = true;
                    ressource = champsDesManifestes[i].EstUneStructure ? champsDesManifestes[i].Valeur : null;
                }
            }
            if (!plateformeServie)
            {
                // The release and revision are still passed along, so the decision can cite the
                // release announced.
                return SolvedexPolitiqueDeContenu.SansPlateforme(plateforme, releaseActive, revision);
            }
            if (!EstUnObjet(ressource))
            {
                // Refus takes the form "manifests.<platform>".
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampManifestes + "." + plateforme);
            }
            bool ressourceLisible = false;
            List<SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau> champsDeLaRessource =
                SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(ressource, ref ressourceLisible);
            if (!ressourceLisible)
            {
                return SolvedexPolitiqueDeContenu.Malformee(plateforme, ChampManifestes + "." + plateforme);
            }

            string urlDuManifeste = null;
            string sha256 = null;
            long octetsDuManifeste = SolvedexPolitiqueDeContenu.OctetsAbsents;
            string urlDeBase = null;
            long octetsAnnonces = SolvedexPolitiqueDeContenu.OctetsAbsents;
            // Unknown keys are ignored. Raw values are left to Servie, which normalizes and
            // validates them.
            for (int i = 0; i < champsDeLaRessource.Count; i++)
            {
                SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau champ = champsDeLaRessource[i];
                if (champ.Nom == ChampUrlDuManifeste)
                {
                    urlDuManifeste = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampEmpreinteDuManifeste)
                {
                    sha256 = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampOctetsDuManifeste)
                {
                    octetsDuManifeste = LireUnEntier(champ, SolvedexPolitiqueDeContenu.OctetsAbsents);
                }
                else if (champ.Nom == ChampBaseDesFichiers)
                {
                    urlDeBase = champ.EstUnTexte ? champ.Valeur : null;
                }
                else if (champ.Nom == ChampOctetsAnnonces)
                {
                    octetsAnnonces = LireUnEntier(champ, SolvedexPolitiqueDeContenu.OctetsAbsents);
                }
            }

            return SolvedexPolitiqueDeContenu.Servie(
                plateforme,
                releaseActive,
                urlDuManifeste,
                sha256,
                octetsDuManifeste,
                urlDeBase,
                octetsAnnonces,
                revision,
                autoriserLaBoucleLocaleEnClair);
        }

        private static bool EstUnObjet(string brut)
        {
            if (string.IsNullOrEmpty(brut)) return false;
            for (int i = 0; i < brut.Length; i++)
            {
                // Only the first non-whitespace character counts: "[...]" is refused, and so is a
                // string made only of spaces.
                if (!char.IsWhiteSpace(brut[i])) return brut[i] == '{';
            }
            return false;
        }

        private static long LireUnEntier(SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau champ, long absent)
        {
            long valeur;
            // NumberStyles.None rejects sign, spaces, decimal point and exponent. "-1", "1.5" and
            // "1e3" become absent, as does any value above long.MaxValue.
            if (champ.EstUnNombre
                && long.TryParse(champ.Valeur, NumberStyles.None, CultureInfo.InvariantCulture, out valeur)
                && valeur >= 0L)
            {
                return valeur;
            }
            return absent;
        }
    }
}
