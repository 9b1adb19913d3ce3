/*
 * Builds, writes and rereads the JSON record of how a shell installation ended: outcome, new and
 * previous version, a reason code and a UTC timestamp. The public constructor turns null strings
 * into empty ones and formats the timestamp; EnOctets and TryLire both apply Admissible, so values
 * are accepted and written under the same rules. TryLire requires exactly the six named members,
 * all strings, and builds the result through the private constructor so the text read is kept
 * unchanged.
 */
using System;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Issue d'un etablissement de coquille, serialisee en JSON strict.</summary>
    public sealed class SolvedexResultatDEchange
    {
        public const string FormatAttendu = "solvedex-shell-swap-result-v1";
        /// <summary>
        /// Checked before parsing, so an oversized file is refused without being parsed.
        /// </summary>
        public const long PlafondOctets = 16L * 1024L;   // un resultat fait quelques centaines d'octets

        public const string IssueInstallee = "installee";
        public const string IssueNonInstallee = "non-installee";
        public const string IssueRestauree = "restauree";
        public const string IssueRestaurationIncomplete = "restauration-incomplete";

        /// <summary>
        /// Order matters: TryLire fills v by index, so v[1] is the outcome and v[5] the timestamp.
        /// </summary>
        static readonly string[] Champs =
            { "format", "issue", "shell_id", "ancien_shell_id", "motif", "horodatage_utc" };

        public SolvedexResultatDEchange(string issue, string shellId, string ancienShellId,
                                   string motif, DateTime horodatageUtc)
        {
            // The outcome is not null-normalised; a null outcome fails Admissible, so EnOctets
            // then throws.
            Issue = issue;
            ShellId = shellId ?? string.Empty;
            AncienShellId = ancienShellId ?? string.Empty;
            MotifDeLIssue = motif ?? string.Empty;
            // The pattern keeps whole seconds and ends in 'Z' after conversion to UTC; fractional
            // seconds are dropped.
            HorodatageUtc = horodatageUtc.ToUniversalTime()
                .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>Voie d'un resultat relu, deja admis par <see cref="TryLire"/>.</summary>
        SolvedexResultatDEchange(string issue, string shellId, string ancien, string motif, string horodatage)
        {
            Issue = issue;
            ShellId = shellId;
            AncienShellId = ancien;
            MotifDeLIssue = motif;
            HorodatageUtc = horodatage;
        }

        public string Issue { get; }
        public string ShellId { get; }
        public string AncienShellId { get; }
        public string MotifDeLIssue { get; }
        public string HorodatageUtc { get; }

        public byte[] EnOctets()
        {
            // Values go into the text without escaping; the outcome, versions and reason code
            // admitted here contain only lowercase letters, digits, hyphens and dots, none of
            // which need escaping.
            if (!Admissible(Issue, ShellId, AncienShellId, MotifDeLIssue, HorodatageUtc))
            {
                throw new InvalidOperationException("resultat-inadmissible");
            }
            string texte = "{" +
                "\"format\":\"" + FormatAttendu + "\"," +
                "\"issue\":\"" + Issue + "\"," +
                "\"shell_id\":\"" + ShellId + "\"," +
                "\"ancien_shell_id\":\"" + AncienShellId + "\"," +
                "\"motif\":\"" + MotifDeLIssue + "\"," +
                "\"horodatage_utc\":\"" + HorodatageUtc + "\"" +
                "}\n";
            return new UTF8Encoding(false).GetBytes(texte);
        }

        public static bool TryLire(byte[] octets, out SolvedexResultatDEchange resultat)
        {
            resultat = null;
            // A missing, empty or oversized input is refused before parsing.
            if (octets == null || octets.Length == 0 || octets.Length > PlafondOctets)
            {
                return false;
            }
            SolvedexValeurJson racine;
            string refus;
            // The member count must equal six, so a record with any extra member is refused even
            // if the six expected ones are present.
            if (!SolvedexJsonStrict.TryLireOctets(octets, out racine, out refus) ||
                racine.Genre != SolvedexGenreJson.Objet || racine.Membres.Count != Champs.Length)
            {
                return false;
            }
            string[] v = new string[Champs.Length];
            for (int i = 0; i < Champs.Length; i++)
            {
                SolvedexValeurJson membre = racine.Membre(Champs[i]);
                if (membre == null || membre.Genre != SolvedexGenreJson.Texte)
                {
                    return false;
                }
                v[i] = membre.Texte;
            }
            // The format is compared ordinally and the same admissibility rules as for writing are
            // applied again.
            if (!string.Equals(v[0], FormatAttendu, StringComparison.Ordinal) ||
                !Admissible(v[1], v[2], v[3], v[4], v[5]))
            {
                return false;
            }
            resultat = new SolvedexResultatDEchange(v[1], v[2], v[3], v[4], v[5]);
            return true;
        }

        /// <summary>Refuse une issue inconnue, un identifiant illisible, un motif hors plage
        /// ou une date invalide.</summary>
        static bool Admissible(string issue, string shellId, string ancien, string motif, string horodatage)
        {
            // Empty versions are accepted, so a result may name no version; a non-empty one must
            // be canonical.
            if ((issue == IssueInstallee || issue == IssueNonInstallee ||
                 issue == IssueRestauree || issue == IssueRestaurationIncomplete) &&
                (shellId.Length == 0 || SolvedexVersionDeCoquille.EstCanonique(shellId)) &&
                (ancien.Length == 0 || SolvedexVersionDeCoquille.EstCanonique(ancien)) &&
                EstUnCode(motif, true) && SolvedexFormes.EstUneDateUtc(horodatage))
            {
                return true;
            }
            return false;
        }

        /// <summary>Code machine : minuscules, chiffres et tirets, longueur de 0 (si admis)
        /// a 64. Aucun jeton, aucun chemin.</summary>
        public static bool EstUnCode(string texte, bool videAdmis)
        {
            // "echange-interrompu" passes; "Erreur" fails on its capital letter, and a null text
            // always fails.
            if (texte == null || texte.Length > 64 || (!videAdmis && texte.Length == 0))
            {
                return false;
            }
            for (int i = 0; i < texte.Length; i++)
            {
                char c = texte[i];
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
