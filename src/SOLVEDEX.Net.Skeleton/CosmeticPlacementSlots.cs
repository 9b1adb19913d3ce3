using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les emplacements dont la position du cosmétique porté peut être réglée.
    /// </summary>
    public static class CosmeticPlacementSlots
    {
        // Les trois emplacements réglables.
        public const string Chapeaux = "hats";
        public const string Lunettes = "glasses";
        public const string Chaussures = "shoes";

        // Emplacement connu mais non proposé au réglage.
        public const string Boomerangs = "boomerangs";

        /// <summary>Ceux que le glisseur du réglage propose.</summary>
        public static readonly string[] Reglables = { Chapeaux, Lunettes, Chaussures };

        /// <summary>Vrai pour les emplacements que le glisseur du réglage
        /// présente.</summary>
        public static bool EstReglable(string slot)
        {
            // The comparison is ordinal and case-sensitive: "Hats" and null both give false.
            return string.Equals(slot, Chapeaux, StringComparison.Ordinal)
                || string.Equals(slot, Lunettes, StringComparison.Ordinal)
                || string.Equals(slot, Chaussures, StringComparison.Ordinal);
        }

        /// <summary>Le rang v27 de l'emplacement ; -1 s'il n'en a pas.</summary>
        public static int IndexCanonique(string slot)
        {
            // The rank comes from SeatAppearanceV27.NomsDesEmplacements, not from Reglables, so
            // having a rank does not make a slot adjustable.
            for (var index = 0; index < SeatAppearanceV27.NomsDesEmplacements.Length; index++)
            {
                if (string.Equals(slot, SeatAppearanceV27.NomsDesEmplacements[index], StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
