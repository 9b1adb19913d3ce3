/*
 * Decides whether a failed join gets the never-seated explanation, and supplies the localised text
 * for it under one fixed message key.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Message rendu quand une connexion echoue sans qu'aucune place n'ait jamais ete attribuee.
    /// </summary>
    public static class OnlineJoinRefusalPolicy
    {
        public static string NeverSeatedMessageFor(string languageCode)
        {
            return OnlineUserMessages.Texte(
                "net_jamais_assis",
                languageCode);
        }

        public static bool ShouldExplainMissingSeat(
            bool createdSession,
            bool seatEverAssigned,
            string failureReason)
        {
            // A session creator, a player who once held a seat, or an empty reason never gets this
            // message.
            if (createdSession || seatEverAssigned || string.IsNullOrEmpty(failureReason))
                return false;
            // These are case-insensitive substring tests, so "peer-timeout" or "Disconnected"
            // qualify, while "lobby-failed" must match exactly.
            if (failureReason.IndexOf("timeout", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (failureReason.IndexOf("disconnect", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return string.Equals(
                failureReason,
                "lobby-failed",
                System.StringComparison.OrdinalIgnoreCase);
        }

    }
}
