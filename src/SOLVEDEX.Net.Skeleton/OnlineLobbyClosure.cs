using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Pourquoi un <c>CLOSE</c> reseau termine le voyage lobby, et quel message l'explique au joueur.
    /// </summary>
    public static class OnlineLobbyClosure
    {
        // Motif de fermeture du salon arrive a sa borne.
        public const string MotifBorneDuSalon = "lobby-timeout";

        // Prefixe des fermetures decidees par le serveur ("lobby-closed-" + code).
        public const string PrefixeFermetureServeur = "lobby-closed-";

        public static bool EstUneFermetureDuSalon(string motif)
        {
            // Null or empty is never a closure. The exact bound motif and any prefixed server code
            // both count, regardless of case.
            return !string.IsNullOrEmpty(motif)
                && (string.Equals(motif, MotifBorneDuSalon, StringComparison.OrdinalIgnoreCase)
                    || motif.StartsWith(PrefixeFermetureServeur, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Le code nu du serveur ("idle", "empty", "server-*"...), en minuscules.</summary>
        public static string CodeDuServeur(string motif)
        {
            if (string.IsNullOrEmpty(motif)
                || !motif.StartsWith(PrefixeFermetureServeur, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            // Example: "LOBBY-CLOSED- Idle " gives "idle". A bare "lobby-closed-" gives an empty
            // code.
            return motif.Substring(PrefixeFermetureServeur.Length).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Le fait que le motif decrit; <see cref="CleDuMessage"/> en tire le message.
        /// </summary>
        public enum Fait
        {
            Aucun,
            // Salon laisse vide ou inactif.
            Inactivite,
            // Les autres joueurs sont partis.
            ToutLeMondeParti,
            // Arret, redemarrage ou indisponibilite du serveur.
            ServeurIndisponible,
            // Fermeture dont la cause n'est pas exposee.
            Ferme
        }

        public static Fait FaitDe(string motif)
        {
            if (!EstUneFermetureDuSalon(motif))
                return Fait.Aucun;
            if (string.Equals(motif, MotifBorneDuSalon, StringComparison.OrdinalIgnoreCase))
                return Fait.Inactivite;
            string code = CodeDuServeur(motif);
            // The groups are tested in order and the first match wins. "server-timeout" is
            // Inactivite, not ServeurIndisponible, and "idle-empty" is Inactivite. The code is
            // already lower case, so ordinal tests suffice.
            if (code.StartsWith("idle", StringComparison.Ordinal)
                || code.StartsWith("inactiv", StringComparison.Ordinal)
                || code.Contains("timeout")
                || code.Contains("no_action")
                || code.Contains("no-action"))
            {
                return Fait.Inactivite;
            }
            if (code.Contains("empty")
                || code.Contains("all_left")
                || code.Contains("all-left")
                || code.Contains("everyone_left")
                || code.Contains("nobody"))
            {
                return Fait.ToutLeMondeParti;
            }
            if (code.StartsWith("server", StringComparison.Ordinal)
                || code.Contains("unavailable")
                || code.Contains("shutdown")
                || code.Contains("restart"))
            {
                return Fait.ServeurIndisponible;
            }
            // Any other code, including the empty one, is reported as a plain closure.
            return Fait.Ferme;
        }

        /// <summary>
        /// Cle de message utilisateur a rendre pour ce motif. Jamais la raison nue.
        /// </summary>
        public static string CleDuMessage(string motif, string repli)
        {
            // Closure facts are resolved first, so "lobby-timeout" never reaches the
            // "peer-timeout" test below.
            switch (FaitDe(motif))
            {
                case Fait.Inactivite:
                    return "net_lobby_inactif";
                case Fait.ToutLeMondeParti:
                    return "net_lobby_autres_partis";
                case Fait.ServeurIndisponible:
                    return "net_lobby_serveur_arrete";
                case Fait.Ferme:
                    return "net_lobby_ferme";
                default:
                    break;
            }
            // Perte de connexion ou pair muet.
            if (!string.IsNullOrEmpty(motif)
                && (motif.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(
                        motif,
                        "peer-timeout",
                        StringComparison.OrdinalIgnoreCase)))
            {
                return "net_lobby_connexion_perdue";
            }
            // repli is returned unchanged and may be null.
            return repli;
        }
    }
}
