namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The close reason recorded for a dedicated server lobby.
    /// </summary>
    public static class DedicatedLobbyOutcome
    {
        /// <summary>
        /// This holds the enum's default until Record is first called, and each later call
        /// overwrites it.
        /// </summary>
        private static ServerCloseReason closeReason;

        public static ServerCloseReason CloseReason { get { return closeReason; } }

        internal static void Record(ServerCloseReason reason) { closeReason = reason; }
    }
}
