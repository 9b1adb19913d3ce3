namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Transaction de lancement: verifie l'etat du roster au moment de lancer.
    /// </summary>
    public static class OnlineLobbyLaunchTransaction
    {
        /// <summary>
        /// Decision pure a partir de l'etat local du roster.
        /// </summary>
        public static OnlineLobbyLaunchDecision Evaluate(
            bool rosterFrozen,
            bool rosterCountMatchesSnapshot,
            int unseatedPeerCount,
            bool hasPendingRelease,
            bool hasPendingClose,
            bool hasRejectionInFlight)
        {
            // Roster degele, depart ou fermeture en cours: le lancement est annule.
            if (!rosterFrozen || hasPendingRelease || hasPendingClose)
                return OnlineLobbyLaunchDecision.CancelRosterChanged;

            // Admission ou refus en vol: le lancement est differe.
            if (unseatedPeerCount > 0 || hasRejectionInFlight)
                return OnlineLobbyLaunchDecision.DeferAdmissionInFlight;

            // Roster incoherent avec le snapshot.
            if (!rosterCountMatchesSnapshot)
                return OnlineLobbyLaunchDecision.AbortCorruptRoster;

            return OnlineLobbyLaunchDecision.Commit;
        }

        /// <summary>
        /// Cause lisible d'une annulation.
        /// </summary>
        public static string DescribeCancellation(
            bool rosterFrozen,
            bool hasPendingRelease,
            bool hasPendingClose)
        {
            // The precedence differs from Evaluate: release, then close, then unfrozen.
            // "roster-changed" is returned when none of the three flags is set.
            if (hasPendingRelease)
                return "peer-leaving";
            if (hasPendingClose)
                return "peer-closing";
            if (!rosterFrozen)
                return "roster-unfrozen";
            return "roster-changed";
        }
    }
}
