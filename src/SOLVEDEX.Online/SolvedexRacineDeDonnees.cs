using System;
using System.IO;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Où ce processus lit et écrit ce qui lui appartient, décidé avant la première lecture et
    /// avant la première écriture. Sans demande, <see cref="Racine"/> rend
    /// Application.persistentDataPath ; une racine demandée par l'argument <see cref="Argument"/>
    /// ou la variable <see cref="Variable"/> la remplace une fois validée et préparée.
    /// </summary>
    public static class SolvedexRacineDeDonnees
    {
        public const string Argument = "-solvedex-data-dir";
        public const string Variable = "SOLVEDEX_DATA_DIR";
        public const string Tag = "SOLVEDEX_DATA_DIR";

        /// <summary>
        /// Code de sortie d'un build quand la racine demandée est inutilisable.
        /// </summary>
        public const int CodeDeSortieFatal = 78;

        public const string SourceDefaut = "defaut";
        public const string SourceArgument = "argument";
        public const string SourceEnvironnement = "environnement";
        public const string SourceEditeur = "editeur";
        public const string DossierDEditeur = "SolvedexDonnees";

        public const string MotifRacineDEditeurIllisible = "racine-editeur-illisible";
        public const string MotifArgumentRepete = "argument-repete";
        public const string MotifArgumentSansValeur = "argument-sans-valeur";
        public const string MotifCheminVide = "chemin-vide";
        public const string MotifCheminRelatif = "chemin-relatif";
        public const string MotifCheminRemonte = "chemin-remonte";
        public const string MotifVolumeNu = "chemin-volume-nu";
        public const string MotifRacineParDefaut = "chemin-est-la-racine-par-defaut";
        public const string MotifFichier = "chemin-est-un-fichier";
        public const string MotifNonInscriptible = "chemin-non-inscriptible";

        public sealed class Resolution
        {
            /// <summary>Null : la racine par défaut, rien n'a été déplacé.</summary>
            public string Racine;

            /// <summary>defaut, environnement, argument ou editeur.</summary>
            public string Source;

            /// <summary>Motif du refus, null quand la racine est utilisable.</summary>
            public string Motif;

            /// <summary>Note sur une lecture de variable échouée, null sinon.</summary>
            public string Diagnostic;

            /// <summary>
            /// Every refusal is fatal; there is no refused-but-usable state.
            /// </summary>
            public bool Fatale { get { return Motif != null; } }

            /// <summary>Vrai seulement quand la racine demandée est utilisable et n'est pas la par défaut.</summary>
            public bool Redirigee
            {
                // A refusal always carries a Motif, so it is never redirected, and the default
                // source never is either.
                get { return Motif == null && !string.Equals(Source, SourceDefaut, StringComparison.Ordinal); }
            }
        }

        private static readonly object Verrou = new object();
        private static Resolution s_etat;

        // Résolue au tout premier stade du démarrage, avant tout lecteur de données.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResoudreAvantToutLecteur()
        {
            // Dans l'éditeur, un refus est journalisé mais ne ferme pas l'éditeur.
            if (Etat.Fatale && !Application.isEditor) Application.Quit(CodeDeSortieFatal);
        }

        public static Resolution Etat
        {
            get
            {
                // The first reader resolves under the lock and every later reader gets the cached
                // result, refusal included. It is never resolved again, so the log lines below
                // appear once per process.
                lock (Verrou)
                {
                    if (s_etat != null) return s_etat;
                    // Decider only reasons on strings, then Preparer touches the disk.
                    // RacineDEditeurDuProcessus returns null, so the editor source never comes out
                    // of this path.
                    Resolution resolue = Preparer(Decider(LireLesArguments(), LireLaVariable, LireLaRacineDuMoteur,
                        RacineDEditeurDuProcessus()));
                    s_etat = resolue;

                    if (resolue.Fatale) Debug.LogError(
                        "[SOLVEDEXOnline] SOLVEDEX_DATA_DIR_FATAL source=" + resolue.Source + " motif=" + resolue.Motif
                        + " consequence=aucune-lecture-ni-ecriture-hors-de-la-racine-demandee-quitte-code-" + CodeDeSortieFatal);
                    else if (resolue.Redirigee) Debug.Log(
                        "[SOLVEDEXOnline] SOLVEDEX_DATA_DIR_ACTIVE source=" + resolue.Source + " racine=" + resolue.Racine
                        + (resolue.Diagnostic != null ? " diagnostic=" + resolue.Diagnostic : string.Empty));
                    else if (resolue.Diagnostic != null) Debug.LogWarning(
                        "[SOLVEDEXOnline] SOLVEDEX_DATA_DIR_ENV_ILLISIBLE diagnostic=" + resolue.Diagnostic
                        + " consequence=racine-historique");
                    return resolue;
                }
            }
        }

        /// <summary>
        /// La racine RESOLUE. On n'écrit NULLE PART quand la racine demandée refuse : un écrivain qui
        /// retomberait sur la racine par défaut lirait et écrirait ailleurs que ce qui a été demandé.
        /// </summary>
        public static string Racine
        {
            get
            {
                Resolution etat = Etat;
                // A refusal throws instead of falling back to persistentDataPath.
                if (etat.Fatale) throw new InvalidOperationException(
                    "SOLVEDEX_DATA_DIR_FATAL motif=" + etat.Motif + " : la racine demandee est inutilisable, aucune donnee ne se lit ni ne s'ecrit ailleurs.");
                return etat.Redirigee ? etat.Racine : Application.persistentDataPath;
            }
        }

        public static bool Redirigee
        {
            get { return Etat.Redirigee; }
        }

        /// <summary>
        /// Décision PURE sur les données passées en paramètre : la tester n'exige ni Unity, ni un
        /// processus propre, ni la variable du lanceur.
        /// </summary>
        public static Resolution Decider(string[] arguments, Func<string> lireLaVariable, Func<string> racineParDefaut)
        {
            return Decider(arguments, lireLaVariable, racineParDefaut, null);
        }

        /// <summary>
        /// L'argument l'emporte sur la variable ; sans l'un ni l'autre, la racine d'éditeur quand
        /// <paramref name="racineDEditeur"/> est fournie, la racine par défaut sinon.
        /// </summary>
        public static Resolution Decider(string[] arguments, Func<string> lireLaVariable, Func<string> racineParDefaut, Func<string> racineDEditeur)
        {
            int combien = 0;
            string demande = null;
            bool sansValeur = false;
            if (arguments != null)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    // The flag matches case-insensitively, and its value is the next argument.
                    if (!string.Equals(arguments[i], Argument, StringComparison.OrdinalIgnoreCase)) continue;
                    combien++;
                    // The flag in last position has no value.
                    string valeur = i + 1 < arguments.Length ? arguments[i + 1] : null;
                    // Un suivant vide ou qui commence par un tiret est l'absence du chemin,
                    // pas un chemin refusé pour être relatif.
                    if (string.IsNullOrEmpty(valeur) || valeur.StartsWith("-", StringComparison.Ordinal)) sansValeur = true;
                    else demande = valeur;
                }
            }
            // Two occurrences are refused even when they carry the same path, and this check comes
            // before the missing-value one. Example: "-solvedex-data-dir /a -solvedex-data-dir /a"
            // gives argument-repete.
            if (combien > 1) return Refus(SourceArgument, MotifArgumentRepete);
            if (combien == 1)
            {
                return sansValeur ? Refus(SourceArgument, MotifArgumentSansValeur) : Valider(demande, SourceArgument, racineParDefaut);
            }

            string environnement;
            // A throwing reader is not fatal. It only adds a Diagnostic such as
            // "lecture-SecurityException" to the default root.
            try { environnement = lireLaVariable != null ? lireLaVariable() : null; }
            catch (Exception echec)
            {
                // Une variable illisible impose la racine par défaut, ou celle de l'éditeur.
                Resolution defaut = racineDEditeur == null ? new Resolution { Source = SourceDefaut }
                    : DefautDEditeur(racineDEditeur, racineParDefaut);
                defaut.Diagnostic = "lecture-" + echec.GetType().Name;
                return defaut;
            }
            // Only null means unset. A variable set to an empty string goes to Valider and is
            // refused as chemin-vide.
            if (environnement == null) return racineDEditeur == null ? new Resolution { Source = SourceDefaut }
                : DefautDEditeur(racineDEditeur, racineParDefaut);

            return Valider(environnement, SourceEnvironnement, racineParDefaut);
        }

        /// <summary>
        /// La racine par défaut d'un processus d'éditeur. Illisible ou vide, elle est refusée.
        /// </summary>
        private static Resolution DefautDEditeur(Func<string> racineDEditeur, Func<string> racineParDefaut)
        {
            string racine;
            try { racine = racineDEditeur(); }
            catch (Exception) { return Refus(SourceEditeur, MotifRacineDEditeurIllisible); }
            if (string.IsNullOrEmpty(racine)) return Refus(SourceEditeur, MotifRacineDEditeurIllisible);
            return Valider(racine, SourceEditeur, racineParDefaut);
        }

        /// <summary>
        /// Prépare la racine demandée, une fois qu'elle est validée : elle doit ne pas être un
        /// fichier, exister ou être créée, et accepter un essai d'écriture réel.
        /// </summary>
        public static Resolution Preparer(Resolution demande)
        {
            // Refusals and the default root pass through unchanged without touching the disk, and
            // null stays null.
            if (demande == null || !demande.Redirigee) return demande;
            try
            {
                // Checked before CreateDirectory so that a file at that path gets its own motif
                // rather than a "preparation-" one.
                if (File.Exists(demande.Racine)) return Refus(demande.Source, MotifFichier);
                Directory.CreateDirectory(demande.Racine);
                // An existing or newly created directory still has to accept a real write.
                if (!Inscriptible(demande.Racine)) return Refus(demande.Source, MotifNonInscriptible);
                return demande;
            }
            catch (Exception echec)
            {
                // The motif names the exception type, for example
                // "preparation-UnauthorizedAccessException".
                return Refus(demande.Source, "preparation-" + echec.GetType().Name);
            }
        }

        private static Resolution Valider(string demande, string source, Func<string> racineParDefaut)
        {
            // Surrounding whitespace is refused, not trimmed: " /data" gives chemin-vide.
            if (string.IsNullOrWhiteSpace(demande) || !string.Equals(demande, demande.Trim(), StringComparison.Ordinal))
            {
                return Refus(source, MotifCheminVide);
            }
            string racine;
            try
            {
                if (!Path.IsPathRooted(demande)) return Refus(source, MotifCheminRelatif);
                string volume = Path.GetPathRoot(demande);
                // On Windows, a one-character root ("\data") or a bare drive ("C:data") depends on
                // the current drive or directory, so it counts as relative.
                if (string.IsNullOrEmpty(volume) || (Path.DirectorySeparatorChar == '\\' && (volume.Length == 1 || (volume.Length == 2 && volume[1] == ':'))))
                    return Refus(source, MotifCheminRelatif);

                // Aucun composant ne remonte.
                foreach (string composant in demande.Split(new[] { '/', '\\' }))
                    if (string.Equals(composant, "..", StringComparison.Ordinal)) return Refus(source, MotifCheminRemonte);

                racine = Path.GetFullPath(demande);
                // Once trailing separators are trimmed, a bare volume equals its own root. For
                // example, "/" and its root both become "", and "C:\" and its root both become
                // "C:".
                if (string.Equals(Normaliser(racine), Normaliser(Path.GetPathRoot(racine)), Comparaison))
                    return Refus(source, MotifVolumeNu);
            }
            catch (Exception echec)
            {
                return Refus(source, "chemin-illisible-" + echec.GetType().Name);
            }

            // Racine par défaut illisible : la comparaison est sautée.
            string parDefaut = null;
            try { parDefaut = racineParDefaut != null ? racineParDefaut() : null; }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(parDefaut))
            {
                string parDefautAbsolue = null;
                try { parDefautAbsolue = Path.GetFullPath(parDefaut); }
                catch (Exception) { }
                // A request that resolves to the default root is refused instead of being reported
                // as redirected.
                if (parDefautAbsolue != null && string.Equals(Normaliser(racine), Normaliser(parDefautAbsolue), Comparaison))
                    return Refus(source, MotifRacineParDefaut);
            }
            return new Resolution { Racine = racine, Source = source };
        }

        private static Resolution Refus(string source, string motif)
        {
            return new Resolution { Source = source, Motif = motif };
        }

        private static StringComparison Comparaison
        {
            // Paths compare case-insensitively where the separator is a backslash.
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        private static string Normaliser(string chemin)
        {
            // Example: "C:\Data\" becomes "C:/Data", and "/srv/data/" becomes "/srv/data".
            return (chemin ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Écrit puis supprime un fichier d'essai sous la racine. Un échec d'écriture ou de
        /// suppression rend la racine non inscriptible.
        /// </summary>
        private static bool Inscriptible(string racine)
        {
            // A fresh name per call, opened with CreateNew, never writes over an existing file.
            string essai = Path.Combine(racine, ".solvedex-data-dir-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool ecrit = true;
            try
            {
                using (FileStream ecriture = new FileStream(essai, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    ecriture.WriteByte(0);
                    ecriture.Flush();
                }
            }
            catch (Exception)
            {
                ecrit = false;
            }
            finally
            {
                // Deletion runs even after a failed write. A probe that cannot be removed also
                // makes the root not writable.
                try { if (File.Exists(essai)) File.Delete(essai); }
                catch (Exception) { ecrit = false; }
            }
            return ecrit;
        }

        private static string[] LireLesArguments()
        {
            // Without arguments the decision falls through to the variable.
            try { return Environment.GetCommandLineArgs(); }
            catch (Exception) { return new string[0]; }
        }

        private static string LireLaVariable()
        {
            return Environment.GetEnvironmentVariable(Variable);
        }

        private static string LireLaRacineDuMoteur()
        {
            return Application.persistentDataPath;
        }

        private static Func<string> RacineDEditeurDuProcessus()
        {
            return null;
        }
    }
}
