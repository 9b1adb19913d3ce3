namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// [V27] Outcome of the appearance lookup for every seat of a match.
    /// Built only through the internal constructor.
    /// </summary>
    public sealed class SeatAppearanceVerificationV27
    {
        /// <summary>
        /// All four arrays share the seat count, so index i names the same seat in each; zero seats
        /// gives four empty arrays.
        /// </summary>
        internal SeatAppearanceVerificationV27(int sieges)
        {
            Apparences = new SeatAppearanceV27[sieges];
            Recompenses = new SeatRewardsV29[sieges];
            Refus = new string[sieges];
            CastsDivergents = new bool[sieges];
        }

        /// <summary>[V29] Récompenses par siège, extraites du même snapshot que
        /// Apparences.</summary>
        public SeatRewardsV29[] Recompenses { get; }

        /// <summary>Refus global, ou null si lisible.</summary>
        public string RefusGlobal { get; internal set; }
        public bool Lisible { get { return RefusGlobal == null; } }

        /// <summary>Une apparence par siège, null quand elle n'a pas été vérifiée.</summary>
        public SeatAppearanceV27[] Apparences { get; }
        public string[] Refus { get; }
        public bool[] CastsDivergents { get; }
        public int Verifiees
        {
            get
            {
                int n = 0;
                // Counts seats whose appearance was filled in; with no seats or none checked it
                // returns 0.
                for (int i = 0; i < Apparences.Length; i++) if (Apparences[i] != null) n++;
                return n;
            }
        }
    }
}
