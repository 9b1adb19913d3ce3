using System;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Dépendances injectées dans les composants temps réel : horloge, hasard, transport,
    /// jeton, état de session et adresses. Les callbacks de sortie (<see cref="Hello"/>,
    /// <see cref="Evenement"/>, etc.) sont optionnels.
    /// </summary>
    public sealed class SolvedexTempsReelDependances
    {
        /// <summary>
        /// Public fields with no constructor or check. A field left unassigned stays null, and each
        /// caller decides which ones it needs.
        /// </summary>
        public Func<double> Horloge;
        public Func<double> Hasard;
        public ISolvedexTempsReelTransport Transport;
        public Func<string> Bearer;
        /// <summary>
        /// Receives a callback to call back with a boolean result.
        /// </summary>
        public Action<Action<bool>> Rotation;
        public Func<bool> CapaciteOuverte;
        public Func<bool> SessionVivante;
        public Func<int> GenerationDeSession;
        public Func<string> BaseUrl;
        public Func<string> DeviceId;
        public Action<string[], double> Hello;
        public Action<string, string, string> Evenement;
        public Action<double> Perte;
        public Action<string> Journal;

        /// <summary>
        /// Journal des détails, optionnel.
        /// </summary>
        public Action<string> JournalDeDetail;
    }
}
