/*
 * Compares files on disk with an expected size and SHA-256 fingerprint, and defines the enums and
 * stable reason codes used around a shell swap. Each disk method checks that the file exists and
 * is not a reparse point before reading it, compares length before hashing so a size mismatch
 * avoids reading the contents, and turns IO, access and security exceptions into a negative
 * outcome. Juger keeps unreadable apart from different, Correspond folds both into false, and
 * MemeContenu compares values already measured by Mesurer without touching the disk.
 */
using System;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    public enum SolvedexNatureDeDeplacement : byte
    {
        Deplacer = 0,
        Remplacer = 1
    }

    public enum SolvedexChangementDArchive : byte
    {
        Non = 0,
        Oui = 1,
        Inconnu = 2
    }

    /// <summary>Motifs stables d'un echange refuse ou interrompu.
    /// Les valeurs sont des constantes, aucune n'est un code OS ni un chemin.</summary>
    public static class SolvedexMotifsDEchange
    {
        /// <summary>
        /// Every code here is lowercase letters and hyphens under 64 characters, so each one passes
        /// EstUnCode and can be written as the reason of a result.
        /// </summary>
        public const string JeuToujoursOuvert = "jeu-toujours-ouvert";
        public const string VerrouOccupe = "verrou-occupe";
        public const string PlanIllisible = "plan-illisible";
        public const string FichierPrepareInvalide = "fichier-prepare-invalide";
        public const string FichierManquant = "fichier-manquant";
        public const string CheminTropLong = "chemin-trop-long";
        public const string PointDAnalyse = "point-d-analyse-refuse";
        public const string DeplacementImpossible = "deplacement-impossible";
        public const string EcritureImpossible = "ecriture-impossible";
        public const string EchangeInterrompu = "echange-interrompu";
        public const string EchangeAbandonne = "echange-abandonne";
        public const string ErreurInterne = "erreur-interne";
        public const string InstallationModifiee = "installation-modifiee";
    }

    /// <summary>Verdict de la comparaison d'un fichier a un contenu attendu.</summary>
    public enum SolvedexVerdictDeContenu : byte
    {
        Identique = 0,
        Different = 1,
        Illisible = 2
    }

    /// <summary>
    /// Comparaison d'un fichier a une entree de manifeste : taille exacte puis
    /// haché. Fichier en point d'analyse : considere comme absent ou illisible.
    /// </summary>
    public static class SolvedexComparaisonDeFichier
    {
        /// <summary>Forme du manifeste (entrées).</summary>
        public static bool Correspond(string cheminComplet, SolvedexFichierDeCoquille attendu)
        {
            // A null manifest entry is simply a mismatch.
            return attendu != null && Correspond(cheminComplet, attendu.Taille, attendu.Sha256);
        }

        /// <summary>Compare une taille et une empreinte deja mesurees a l'entree attendue,
        /// sans acces disque.</summary>
        public static bool MemeContenu(long taille, string sha256, SolvedexFichierDeCoquille attendu)
        {
            // Ordinal comparison, so the expected fingerprint must be lowercase hex, the form
            // SolvedexEmpreinte.Hex produces.
            return attendu != null &&
                   taille == attendu.Taille &&
                   string.Equals(sha256, attendu.Sha256, StringComparison.Ordinal);
        }

        /// <summary>Forme a trois issues : identique, different ou illisible.</summary>
        public static SolvedexVerdictDeContenu Juger(string cheminComplet, long taille, string sha256)
        {
            // No path or no expected hash counts as unreadable rather than different.
            if (string.IsNullOrEmpty(cheminComplet) || sha256 == null)
            {
                return SolvedexVerdictDeContenu.Illisible;
            }
            try
            {
                FileInfo info = new FileInfo(cheminComplet);
                // A symbolic link or junction is not followed: it is judged unreadable, the same
                // as a missing file.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return SolvedexVerdictDeContenu.Illisible;
                }
                // A size mismatch settles the verdict without hashing the file.
                if (info.Length != taille)
                {
                    return SolvedexVerdictDeContenu.Different;
                }
                // Errors while opening or reading the file during hashing are caught below and
                // give Illisible.
                return string.Equals(SolvedexEmpreinte.Sha256DuFichier(cheminComplet), sha256, StringComparison.Ordinal)
                    ? SolvedexVerdictDeContenu.Identique
                    : SolvedexVerdictDeContenu.Different;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                return SolvedexVerdictDeContenu.Illisible;
            }
        }

        public static bool Correspond(string cheminComplet, long taille, string sha256)
        {
            // Same checks as Juger, but missing, unreadable and different all give false.
            if (string.IsNullOrEmpty(cheminComplet) || sha256 == null)
            {
                return false;
            }
            try
            {
                FileInfo info = new FileInfo(cheminComplet);
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    info.Length != taille)
                {
                    return false;
                }
                return string.Equals(SolvedexEmpreinte.Sha256DuFichier(cheminComplet), sha256,
                                     StringComparison.Ordinal);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                      e is System.Security.SecurityException)
            {
                return false;
            }
        }

        /// <summary>Mesure un fichier : <paramref name="present"/> s'il existe ; taille et
        /// <paramref name="sha256"/> ne sont renseignes que pour un fichier lisible qui n'est
        /// pas un point d'analyse.</summary>
        public static bool Mesurer(string cheminComplet, out bool present, out long taille, out string sha256)
        {
            // Out values are set first so they are defined on every return path.
            present = false;
            taille = 0;
            sha256 = null;
            if (string.IsNullOrEmpty(cheminComplet))
            {
                return false;
            }
            try
            {
                FileInfo info = new FileInfo(cheminComplet);
                if (!info.Exists)
                {
                    return false;
                }
                // Present stays true when a later step fails: for a reparse point or a read error
                // the method returns false with sha256 still null.
                present = true;
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
                // Length is taken before hashing; both come from the same file only if it is not
                // changed in between.
                taille = info.Length;
                sha256 = SolvedexEmpreinte.Sha256DuFichier(cheminComplet);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                      e is System.Security.SecurityException)
            {
                return false;
            }
        }
    }
}
