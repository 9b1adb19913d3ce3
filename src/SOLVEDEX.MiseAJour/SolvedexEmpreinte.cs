/*
 * Computes SHA-256 of byte arrays or of files read as a stream, writes digests as lowercase hex
 * and checks that a text has exactly that form; it also parses and compares dotted version strings
 * written in one canonical form. Hex output is exactly what EstUneEmpreinteValide accepts, so
 * fingerprints can be compared with ordinal equality. TryLire is the single version parser:
 * EstCanonique, Comparer and EstStrictementPlusRecente all go through it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>SHA-256, en flux pour les fichiers (sans charger le fichier) et
    /// empreinte en minuscules hexadécimales.</summary>
    public static class SolvedexEmpreinte
    {
        public static byte[] Sha256(byte[] octets)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(octets);
            }
        }

        public static string Sha256DuFichier(string chemin)
        {
            // FileShare.Read lets other readers open the file during hashing but refuses writers;
            // opening errors such as a missing file leave the method.
            using (SHA256 sha = SHA256.Create())
            using (FileStream flux = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                                                    FileShare.Read, 64 * 1024))
            {
                return Hex(sha.ComputeHash(flux));
            }
        }

        public static string Hex(byte[] octets)
        {
            char[] chiffres = new char[octets.Length * 2];
            for (int i = 0; i < octets.Length; i++)
            {
                // High nibble first, then low nibble: byte 0xA5 gives "a5".
                chiffres[i * 2] = "0123456789abcdef"[octets[i] >> 4];
                chiffres[i * 2 + 1] = "0123456789abcdef"[octets[i] & 0xF];
            }
            return new string(chiffres);
        }

        /// <summary>64 chiffres hexadécimaux minuscules et rien d'autre.</summary>
        public static bool EstUneEmpreinteValide(string texte)
        {
            // Uppercase hex is refused, matching the lowercase output of Hex.
            if (texte == null || texte.Length != 64)
            {
                return false;
            }
            for (int i = 0; i < texte.Length; i++)
            {
                char c = texte[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Version de coquille, format canonique n1[.n2[.n3[.n4]]] : chiffres ASCII, pas de signe,
    /// pas de blanc, pas de zéro en tête (« 2.0 », non « 02.0 »).
    /// Comparaison en entiers, jamais en chaîne.
    /// </summary>
    public static class SolvedexVersionDeCoquille
    {
        public const int ChampsMax = 4;
        /// <summary>
        /// Nine digits reach at most 999999999, below int.MaxValue, so int.Parse cannot overflow.
        /// </summary>
        public const int ChiffresParChampMax = 9;    // neuf chiffres tiennent toujours dans un int

        public static bool EstCanonique(string version)
        {
            int[] champs;
            return TryLire(version, out champs);
        }

        public static bool TryLire(string version, out int[] champs)
        {
            champs = null;
            // Length is capped before Split allocates pieces.
            if (string.IsNullOrEmpty(version) || version.Length > 40)
            {
                return false;
            }
            // Split keeps empty pieces, so "1..2", ".1" and "1." each produce an empty field,
            // which is refused below.
            string[] pieces = version.Split('.');
            if (pieces.Length < 1 || pieces.Length > ChampsMax)
            {
                return false;
            }
            int[] valeurs = new int[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                string champ = pieces[i];
                // A lone "0" is accepted; "02" or "00" is refused for its leading zero.
                if (champ.Length == 0 || champ.Length > ChiffresParChampMax || (champ.Length > 1 && champ[0] == '0'))
                {
                    return false;
                }
                for (int j = 0; j < champ.Length; j++)
                {
                    if (champ[j] < '0' || champ[j] > '9')
                    {
                        return false;  // rien d'autre, notamment ni signe ni blanc
                    }
                }
                // NumberStyles.None matches the digit-only check above, so this parse cannot fail.
                valeurs[i] = int.Parse(champ, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            champs = valeurs;
            return true;
        }

        /// <summary>-1, 0 ou 1, les deux versions preablement admissibles.</summary>
        public static int Comparer(string a, string b)
        {
            int[] champsA, champsB;
            if (!TryLire(a, out champsA) || !TryLire(b, out champsB))
            {
                throw new System.ArgumentException("version-non-canonique");
            }
            // Missing trailing fields count as zero: "2" equals "2.0", and "1.10" is newer than
            // "1.9" because 10 > 9.
            int longueur = System.Math.Max(champsA.Length, champsB.Length);
            for (int i = 0; i < longueur; i++)
            {
                int va = i < champsA.Length ? champsA[i] : 0;
                int vb = i < champsB.Length ? champsB[i] : 0;
                if (va != vb)
                {
                    return va < vb ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>Une version candidate plus recente, les deux devant etre admissibles.</summary>
        public static bool EstStrictementPlusRecente(string candidate, string reference)
        {
            // Non-canonical input returns false here instead of reaching the exception in
            // Comparer.
            if (!EstCanonique(candidate) || !EstCanonique(reference))
            {
                return false;
            }
            return Comparer(candidate, reference) > 0;
        }
    }
}
