namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Policy pure du budget d'envoi du producteur lobby.
    /// </summary>
    public static class OnlineLobbyProducerBudget
    {
        /// <summary>
        /// Paquets fiables d'une reponse a un hello de siege.
        /// </summary>
        public const int SeatedHelloReplyPackets = 3;

        /// <summary>
        /// Messages d'un siege.
        /// </summary>
        public const int SeatMessagesPerSeat = 3;

        /// <summary>
        /// Paquets fiables reserves au reste du lobby.
        /// </summary>
        public const int ReservedLobbyReliablePackets = 39;

        /// <summary>
        /// Reponses servies au plus dans la fenetre fiable, au moins une.
        /// </summary>
        public static int MaximumSeatedHelloReplies
        {
            get
            {
                // Floor division of what the reserve leaves free. With a window of 48: (48 - 39) /
                // 3 = 3 replies. A window below 42 still yields 1.
                int available = SOLVEDEX.Net.Transport.UtpDriverProfile.Canonical.ReliableWindowSize
                    - ReservedLobbyReliablePackets;
                int replies = available / SeatedHelloReplyPackets;
                return replies >= 1 ? replies : 1;
            }
        }

        /// <summary>
        /// Intervalle minimal entre deux reponses.
        /// </summary>
        public static double MinimumReplyIntervalSeconds => 0.125;

        public static LobbyProducerDisposition ClassifySeatedHelloReplay(
            int repliesAlreadyServed,
            double nowSeconds,
            double lastServedSeconds)
        {
            // Une rafale plus rapide que la cadence est ignoree.
            if (nowSeconds - lastServedSeconds < MinimumReplyIntervalSeconds)
                return LobbyProducerDisposition.Ignore;
            // Budget epuise: refus.
            if (repliesAlreadyServed >= MaximumSeatedHelloReplies)
                return LobbyProducerDisposition.Refuse;
            return LobbyProducerDisposition.Serve;
        }

        /// <summary>
        /// Heartbeats have no budget, only the cadence check.
        /// </summary>
        public static LobbyProducerDisposition ClassifyHeartbeat(
            double nowSeconds,
            double lastServedSeconds)
        {
            // Un heartbeat plus rapide que la cadence est ignore.
            if (nowSeconds - lastServedSeconds < MinimumReplyIntervalSeconds)
                return LobbyProducerDisposition.Ignore;
            return LobbyProducerDisposition.Serve;
        }
    }
}
