/*
 * Turns a message key into player-facing text in English or French. Each key constant maps in
 * Textes to a pair whose index 0 is English and index 1 is French, and Texte picks a side with
 * EstFrancais. An unknown or empty key falls back to the generic network failure pair, so Texte
 * always returns one of the stored sentences.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>What a player reads instead of a log line. Every value is
    /// (English, French) and <see cref="Texte"/> returns English for any
    /// language other than French; an empty language code reads as French.</summary>
    public static class OnlineUserMessages
    {
        /// <summary>
        /// Each constant is a lookup key for Textes, and each of the 25 has exactly one entry
        /// there. Lookups compare the string values, not the names, ordinally and case-sensitively,
        /// so a caller passing a raw string must match a value exactly.
        /// </summary>
        public const string VersionRefusee = "net_version_refusee";
        public const string ContenuRefuse = "net_contenu_refuse";
        public const string CompteDejaDansLaPartie = "net_compte_deja_dans_la_partie";
        public const string AdmissionRefusee = "net_admission_refusee";
        public const string PairParti = "net_pair_parti";
        public const string ServeurInjoignable = "net_serveur_injoignable";
        public const string DelaiDepasse = "net_delai_depasse";
        public const string ConnexionPerdue = "net_connexion_perdue";
        public const string ServeurLocalArrete = "net_serveur_local_arrete";
        /// <summary>
        /// EchecGenerique is also the fallback for any key Texte does not know, so its entry must
        /// stay in Textes or the fallback lookup throws KeyNotFoundException.
        /// </summary>
        public const string EchecGenerique = "net_echec_generique";
        public const string JamaisAssis = "net_jamais_assis";
        /// <summary>
        /// Going by their texts, the Lobby keys cover a lobby that closed, lost its host or
        /// players, or lost its server before a match.
        /// </summary>
        public const string LobbyAutresPartis = "net_lobby_autres_partis";
        public const string LobbyHoteParti = "net_lobby_hote_parti";
        public const string LobbyInactif = "net_lobby_inactif";
        public const string LobbyFerme = "net_lobby_ferme";
        public const string LobbyConnexionPerdue = "net_lobby_connexion_perdue";
        public const string LobbyServeurArrete = "net_lobby_serveur_arrete";
        /// <summary>
        /// Going by their texts, the Retour keys cover a return to a match that ended, was left,
        /// was refused or could not be reached.
        /// </summary>
        public const string RetourTermine = "net_retour_termine";
        public const string RetourQuitte = "net_retour_quitte";
        public const string RetourPasParticipant = "net_retour_pas_participant";
        public const string RetourNonSupporte = "net_retour_non_supporte";
        public const string RetourCompte = "net_retour_compte";
        public const string RetourValidationEpuisee = "net_retour_validation_epuisee";
        public const string RetourServeurMuet = "net_retour_serveur_muet";
        public const string RetourImpossible = "net_retour_impossible";

        /// <summary>
        /// The collection initializer calls Add for each entry, so a repeated key throws while the
        /// type initializes and makes every member of the class unusable. Each array must keep
        /// English at index 0 and French at index 1, because Texte indexes by position.
        /// </summary>
        static readonly Dictionary<string, string[]> Textes = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {VersionRefusee, new[] {"Update required to play online: this server expects another version of the game.", "Mise à jour requise pour jouer en ligne : ce serveur attend une autre version du jeu."}},
            {ContenuRefuse, new[] {"Your installed characters don't match the server's. Update the game, then try again.", "Les personnages installés ne correspondent pas à ceux du serveur. Mets le jeu à jour, puis réessaie."}},
            {CompteDejaDansLaPartie, new[] {"This account is already in the game. One connection per account at a time.", "Ce compte est déjà dans la partie. Une seule connexion par compte à la fois."}},
            {AdmissionRefusee, new[] {"Entry into the game was refused. Return to the menu, then try again.", "L'entrée dans la partie a été refusée. Reviens au menu, puis réessaie."}},
            {PairParti, new[] {"A player left. The match was closed cleanly.", "Un joueur est parti. La partie a été fermée proprement."}},
            {ServeurInjoignable, new[] {"Couldn't reach the match server — check your connection, then try again.", "Impossible de joindre le serveur de la partie — vérifie ta connexion, puis réessaie."}},
            {DelaiDepasse, new[] {"Connection timed out. Check the address and the firewall.", "Délai de connexion dépassé. Vérifie l'adresse et le pare-feu."}},
            {ConnexionPerdue, new[] {"Connection lost. The match was closed cleanly.", "Connexion perdue. La partie a été fermée proprement."}},
            {ServeurLocalArrete, new[] {"The local server stopped. Return to the menu, then try again.", "Le serveur local s'est arrêté. Reviens au menu, puis réessaie."}},
            {EchecGenerique, new[] {"The network connection failed. Return to the menu, then try again.", "La connexion réseau a échoué. Reviens au menu, puis réessaie."}},
            {JamaisAssis, new[] {"This match didn't give you a seat: it may have already started, or it's full. Ask the host for a new code. If a brand-new code fails too, check your connection and your firewall.", "Cette partie ne t'a pas donné de place : elle a peut-être déjà commencé, ou elle est complète. Demande un nouveau code à l'hôte. Si un code tout neuf échoue aussi, vérifie ta connexion et ton pare-feu."}},
            {LobbyAutresPartis, new[] {"The other players left the lobby, so it closed.", "Les autres joueurs ont quitté le salon : il est fermé."}},
            {LobbyHoteParti, new[] {"The host left the lobby, so it closed.", "L'hôte a quitté le salon : il est fermé."}},
            {LobbyInactif, new[] {"The lobby closed: no match was started for too long. Create a new one to play.", "Le salon s'est fermé : aucune partie lancée depuis trop longtemps. Crée-en un nouveau pour jouer."}},
            {LobbyFerme, new[] {"The lobby was closed by its server. Create or join another one.", "Le salon a été fermé par son serveur. Crée ou rejoins-en un autre."}},
            {LobbyConnexionPerdue, new[] {"Lost connection to the lobby: its server stopped answering. Create or join another one.", "Connexion au salon perdue : son serveur ne répond plus. Crée ou rejoins-en un autre."}},
            {LobbyServeurArrete, new[] {"The lobby's server is unavailable. Try again in a moment.", "Le serveur du salon est indisponible. Réessaie dans un instant."}},
            {RetourTermine, new[] {"The match is over.", "La partie est terminée."}},
            {RetourQuitte, new[] {"You left this match.", "Tu as quitté cette partie."}},
            {RetourPasParticipant, new[] {"You're no longer part of this match.", "Tu ne fais plus partie de cette partie."}},
            {RetourNonSupporte, new[] {"This match doesn't allow rejoining mid-game.", "Cette partie ne permet pas de revenir en cours de jeu."}},
            {RetourCompte, new[] {"Your account can't join this match right now.", "Ton compte ne peut pas rejoindre cette partie pour le moment."}},
            {RetourValidationEpuisee, new[] {"Couldn't get back into this match: reconnecting failed too many times.", "Impossible de revenir dans cette partie : la reconnexion a échoué trop de fois."}},
            {RetourServeurMuet, new[] {"This match's server is no longer responding.", "Le serveur de cette partie ne répond plus."}},
            {RetourImpossible, new[] {"Couldn't get back into this match.", "Impossible de revenir dans cette partie."}},
        };

        /// <summary>
        /// Lists every key that has a stored pair; the order is the dictionary's enumeration order,
        /// which this code does not fix.
        /// </summary>
        public static IEnumerable<string> Cles { get { return Textes.Keys; } }

        /// <summary>
        /// Matches by prefix: "fr", "FR" and "fr-CA" read as French, as does any other code
        /// beginning with those two letters, while "en-US" does not.
        /// </summary>
        public static bool EstFrancais(string codeLangue)
        {
            return string.IsNullOrEmpty(codeLangue)
                || codeLangue.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
        }

        public static string Texte(string cle, string codeLangue)
        {
            string[] couple;
            // Null or empty is checked first because Dictionary.TryGetValue throws on a null key.
            // For example, Texte("inconnu", "de") returns the English generic failure sentence.
            if (string.IsNullOrEmpty(cle) || !Textes.TryGetValue(cle, out couple))
                couple = Textes[EchecGenerique];
            // couple[1] is the French text and couple[0] the English one.
            return EstFrancais(codeLangue) ? couple[1] : couple[0];
        }
    }
}
