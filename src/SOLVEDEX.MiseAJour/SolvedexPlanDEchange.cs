using System;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Plan d'echange de coquille : nouvelle version, version installee et executable du jeu,
    /// serialise en JSON strict et relu avec les memes criteres.
    /// </summary>
    public sealed class SolvedexPlanDEchange
    {
        /// <summary>
        /// A plan that is read back must carry exactly this text, compared ordinally.
        /// </summary>
        public const string FormatAttendu = "solvedex-shell-swap-plan-v1";
        /// <summary>
        /// Checked before parsing, so larger input is never handed to the JSON reader.
        /// </summary>
        public const long PlafondOctets = 64L * 1024L;   // un plan fait quelques dizaines d'octets

        /// <summary>Les quatre seuls champs admis.</summary>
        static readonly string[] Champs = { "format", "shell_id", "ancien_shell_id", "executable_actuel" };

        public SolvedexPlanDEchange(string shellId, string ancienShellId, string executableActuel)
        {
            ShellId = shellId;
            AncienShellId = ancienShellId;
            ExecutableActuel = executableActuel;
        }

        public string ShellId { get; }
        public string AncienShellId { get; }
        public string ExecutableActuel { get; }

        /// <summary>Motif du refus d'un plan deja construit, ou nul s'il est admissible :
        /// la premiere condition echouee suffit.</summary>
        public string Motif()
        {
            // The canonical check comes first, so an unreadable identifier is never reported as a
            // downgrade.
            if (!SolvedexVersionDeCoquille.EstCanonique(ShellId) || !SolvedexVersionDeCoquille.EstCanonique(AncienShellId))
            {
                return "plan-coquille-illisible";
            }
            // Une coquille egale ou plus ancienne ne s'installe pas.
            if (!SolvedexVersionDeCoquille.EstStrictementPlusRecente(ShellId, AncienShellId))
            {
                return "retour-en-arriere";
            }
            if (!EstUnExecutableALaRacine(ExecutableActuel))
            {
                return "plan-executable-refuse";
            }

            return null;
        }

        /// <summary>Octets du plan, UTF-8 sans signature.</summary>
        public byte[] EnOctets()
        {
            string motif = Motif();
            if (motif != null)
            {
                // Un plan inadmissible ne se serialise jamais.
                throw new InvalidOperationException(motif);
            }

            // Field order matches Champs. The reader looks members up by name, and output ends
            // with a newline.
            string texte = "{" +
                "\"format\":\"" + FormatAttendu + "\"," +
                "\"shell_id\":\"" + ShellId + "\"," +
                "\"ancien_shell_id\":\"" + AncienShellId + "\"," +
                "\"executable_actuel\":\"" + ExecutableActuel + "\"" +
                "}\n";
            return new UTF8Encoding(false /* sans signature */).GetBytes(texte);
        }

        /// <summary>Lit un plan ; le motif d'un refus - vide, gros, mal forme, champ inconnu, valeur
        /// inadmissible - est une constante sans jeton. <paramref name="plan"/> reste a nul.</summary>
        public static bool TryLire(byte[] octets, out SolvedexPlanDEchange plan, out string motif)
        {
            plan = null;
            if (octets == null || octets.Length == 0 || octets.Length > PlafondOctets)
            {
                motif = "plan-illisible";
                return false;
            }
            SolvedexValeurJson racine;
            string refus;
            // Exactly four members, combined with each of the four names being found below, means
            // any extra or unknown field is refused.
            if (!SolvedexJsonStrict.TryLireOctets(octets, out racine, out refus) ||
                racine.Genre != SolvedexGenreJson.Objet || racine.Membres.Count != Champs.Length)
            {
                motif = "plan-illisible";
                return false;
            }

            string[] valeurs = new string[Champs.Length];
            for (int i = 0; i < Champs.Length; i++)
            {
                SolvedexValeurJson membre = racine.Membre(Champs[i]);
                if (membre == null || membre.Genre != SolvedexGenreJson.Texte)
                {
                    motif = "plan-illisible";
                    return false;
                }
                valeurs[i] = membre.Texte;
            }
            // The format is checked only after all four members proved to be strings.
            if (!string.Equals(valeurs[0], FormatAttendu, StringComparison.Ordinal))
            {
                motif = "plan-illisible";
                return false;
            }

            SolvedexPlanDEchange lu = new SolvedexPlanDEchange(valeurs[1], valeurs[2], valeurs[3]);
            // A plan that is read must pass the same Motif rules as a built one. For example,
            // shell_id "2.0" against ancien_shell_id "2" is refused as a downgrade.
            motif = lu.Motif();
            if (motif != null)
            {
                return false;
            }
            plan = lu;
            return true;
        }

        /// <summary>Executable de jeu admissible : un seul segment, a la racine de la coquille,
        /// termine par ".exe", hors reservation, et pas l'etablisseur lui-meme.</summary>
        public static bool EstUnExecutableALaRacine(string nom)
        {
            // No '/' means only a root-level name. ".exe" and the updater's own name are matched
            // in any letter case.
            return !string.IsNullOrEmpty(nom) && nom.IndexOf('/') < 0 &&
                   SolvedexCheminDeCoquille.EstValide(nom) && nom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                   !SolvedexCheminDeCoquille.EstReserve(nom) &&
                   !string.Equals(nom, "SolvedexMiseAJour.exe", StringComparison.OrdinalIgnoreCase);
        }
    }
}
