namespace SOLVEDEX.Online
{
    /// <summary>
    /// Relance d'une création de match juste après un <c>502 match_start_failed</c> : une seule
    /// fois, après cinq secondes. Un <c>502</c> sans ce code ne déclenche pas la relance.
    /// </summary>
    public static class SolvedexRelanceDeCreation
    {
        public const string CodeDemarrageEchoue = "match_start_failed";
        public const long StatutDemarrageEchoue = 502;
        /// <summary>
        /// Counts the first attempt, so there is at most one retry.
        /// </summary>
        public const int EssaisMaximum = 2;
        public const float PauseAvantRelanceSecondes = 5f;

        public static bool DoitRelancer(long statut, string codeServi, int essaisFaits)
        {
            // essaisFaits counts attempts already made. Only the value 1 allows a retry: 0 or 2
            // never do.
            return essaisFaits >= 1
                && essaisFaits < EssaisMaximum
                && statut == StatutDemarrageEchoue
                && string.Equals(codeServi, CodeDemarrageEchoue, System.StringComparison.Ordinal);
        }
    }
}
