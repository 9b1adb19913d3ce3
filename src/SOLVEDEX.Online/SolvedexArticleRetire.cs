/*
 * Holds an immutable retired-item record: a genre, a trimmed key and an optional trimmed
 * replacement.
 */
using System;

namespace SOLVEDEX.Online
{
    /// <summary>Article retire (creature ou cosmetique obsolete). Remplacant facultatif.</summary>
    public sealed class SolvedexArticleRetire
    {
        public const string GenreCreature = "creature";
        public const string GenreCosmetique = "cosmetic";

        public SolvedexArticleRetire(string genre, string cle, string remplacant)
        {
            // Null inputs become empty strings; only the key and replacement are trimmed, so the
            // genre is kept as passed.
            Genre = genre ?? string.Empty;
            Cle = (cle ?? string.Empty).Trim();
            Remplacant = (remplacant ?? string.Empty).Trim();
        }

        public string Genre { get; }
        public string Cle { get; }
        public string Remplacant { get; }

        /// <summary>
        /// With genre "creature", key " loup " and no replacement, this gives "creature:loup". The
        /// arrow appears only when a replacement is set.
        /// </summary>
        public override string ToString()
            => Genre + ":" + Cle + (Remplacant.Length > 0 ? "->" + Remplacant : string.Empty);
    }
}
