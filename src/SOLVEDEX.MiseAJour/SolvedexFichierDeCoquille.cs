using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Entree du manifeste de coquille : taille exacte et SHA-256 en 64 chiffres
    /// hexadecimaux minuscules.</summary>
    public sealed class SolvedexFichierDeCoquille
    {
        /// <summary>
        /// Size and hash are stored as given; the form described above is not checked here.
        /// </summary>
        public SolvedexFichierDeCoquille(long taille, string sha256)
        {
            Taille = taille;
            Sha256 = sha256;
        }

        public long Taille { get; }
        public string Sha256 { get; }
    }

    /// <summary>Chemin relatif a la racine de la coquille, segments separes par '/'.</summary>
    public static class SolvedexCheminDeCoquille
    {
        /// <summary>Chemin relatif admis, et sur a ecrire tel quel dans un texte JSON : ASCII
        /// imprimable hors <c>"\:*?&lt;&gt;|</c>, ni segment vide, ni segment termine par un
        /// point (donc ni "." ni "..") ou un blanc.</summary>
        public static bool EstValide(string chemin)
        {
            // Null, empty or longer than 240 characters is refused before any segment is examined.
            if (string.IsNullOrEmpty(chemin) || chemin.Length > 240)
            {
                return false;
            }
            // Split keeps empty entries, so a leading, trailing or doubled '/' yields an empty
            // segment and is refused. For example, "a//b" and "/a" both fail.
            foreach (string segment in chemin.Split('/'))
            {
                if (segment.Length == 0 || segment.EndsWith(".", StringComparison.Ordinal) ||
                    segment.EndsWith(" ", StringComparison.Ordinal))
                {
                    return false;
                }
                foreach (char c in segment)
                {
                    // Only 0x20 to 0x7E is accepted, minus the listed characters, so "a/b:c" and
                    // any non-ASCII name fail.
                    if (c < 0x20 || c > 0x7E || "\"\\:*?<>|".IndexOf(c) >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Un segment porte un nom de peripherique reserve par Windows (CON, PRN, AUX,
        /// NUL, COM1 a COM9, LPT1 a LPT9), avec ou sans extension, sans egard a la casse.</summary>
        public static bool EstReserve(string chemin)
        {
            // "con", "dir/Aux.txt" and "a/lpt3.x.y" match. "CONSOLE" and "COM10" do not, because
            // the name must end at '.', '/' or the end of the path. A null path throws.
            return Regex.IsMatch(chemin, @"(^|/)(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.[^/]*)?(/|$)", RegexOptions.IgnoreCase);
        }
    }

    public static class SolvedexFormes
    {
        /// <summary>Date UTC a la seconde, telle que l'ecrit <see cref="SolvedexResultatDEchange"/> :
        /// yyyy-MM-ddTHH:mm:ssZ.</summary>
        public static bool EstUneDateUtc(string texte)
        {
            DateTime date;
            // The 'Z' is a literal in the pattern, so only the shape is checked. The parsed value
            // is discarded, and null or any other layout gives false.
            return texte != null && DateTime.TryParseExact(texte, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
