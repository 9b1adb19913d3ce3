/* SOLVEDEX
 * Nom: ServerCloseReasonCodes.cs
 * Rôle: Code stable du motif de fermeture du serveur, partagé entre le côté Unity
 *       et le côté bash de run_server.sh.
 */

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Chaînes et conversions des motifs de fermeture du serveur (skeleton).
    /// Les codes sont stables et partagés avec le côté bash de
    /// run_server.sh.
    /// </summary>
    public static class ServerCloseReasonCodes
    {
        /// <summary>
        /// Code stable d'un motif de fermeture, ou <c>null</c> pour un motif
        /// sans code (notamment <c>Unspecified</c>).
        /// </summary>
        public static string Code(ServerCloseReason reason)
        {
            switch (reason)
            {
                // The returned strings, not the enum member names, are what leaves this class.
                // Renaming a member keeps its code, but editing a string changes it.
                case ServerCloseReason.LobbyInactive:
                    return "lobby_inactive";
                case ServerCloseReason.LobbyEmpty:
                    return "lobby_empty";
                case ServerCloseReason.LobbyNeverJoined:
                    return "lobby_never_joined";
                case ServerCloseReason.PostMatchIdle:
                    return "post_match_idle";
                case ServerCloseReason.PostMatchEmpty:
                    return "post_match_empty";
                case ServerCloseReason.MatchAllLeft:
                    return "match_all_left";
                case ServerCloseReason.MatchFinished:
                    return "match_finished";
                case ServerCloseReason.ServerError:
                    return "server_error";
                // Any member without a case here, Unspecified included, gets no code. A newly
                // added reason therefore needs its own case, or Label reports it as "none".
                default:
                    return null;
            }
        }

        /// <summary>
        /// Libellé lisible ("none" pour un motif sans code, pour que les journaux
        /// ne présentent jamais un libellé vide).
        /// </summary>
        public static string Label(ServerCloseReason reason)
        {
            return Code(reason) ?? "none";
        }

        /// <summary>
        /// Motif d'une sortie sans motif nommé : <c>Unspecified</c> pour un code
        /// de sortie nul, <c>ServerError</c> pour tout autre, afin que les
        /// journaux ne cachent jamais une panne.
        /// </summary>
        public static ServerCloseReason ForUnnamedExit(int exitCode)
        {
            // The test is inequality, not greater-than, so a negative exit code such as -1 also
            // maps to ServerError.
            if (exitCode != 0)
            {
                return ServerCloseReason.ServerError;
            }
            return ServerCloseReason.Unspecified;
        }
    }
}
