using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// <c>SOLVEDEX_NET_LOBBY_EXPECT_SEATS</c>: nombre de sieges attendus avant qu'un lancement commande
    /// soit permis. <see cref="NoExpectation"/> = sans attente.
    /// </summary>
    public static class OnlineLobbyExpectedSeatsPolicy
    {
        public const string EnvironmentVariable = "SOLVEDEX_NET_LOBBY_EXPECT_SEATS";

        public const int NoExpectation = 0;

        /// <summary>
        /// Usable means inside the supported player range, so NoExpectation (0) never counts as an
        /// expectation.
        /// </summary>
        public static bool IsUsableExpectation(int expectedSeats)
        {
            return expectedSeats >= OnlineSessionPolicy.MinimumPlayers && expectedSeats <= OnlineSessionPolicy.MaximumPlayers;
        }

        /// <summary>
        /// Lit la valeur brute; toute valeur vide, non entiere ou hors bornes donne
        /// <see cref="NoExpectation"/>.
        /// </summary>
        public static bool TryParseExpectedSeats(string rawValue, out int expectedSeats)
        {
            // The out value is reset first, so every false return leaves NoExpectation.
            expectedSeats = NoExpectation;
            if (string.IsNullOrEmpty(rawValue))
                return false;
            string texte = rawValue.Trim();
            // Whitespace-only input trims to empty and is rejected here.
            if (texte.Length == 0)
                return false;
            // InvariantCulture, entier uniquement.
            if (!int.TryParse(
                texte,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int parsed))
            {
                return false;
            }
            // A well-formed count outside the player range is rejected rather than clamped.
            if (!IsUsableExpectation(parsed))
                return false;
            expectedSeats = parsed;
            return true;
        }

        /// <summary>
        /// Un lancement est permis quand le snapshot compte au moins les sieges attendus,
        /// ou quand aucune attente utilisable n'est posee.
        /// </summary>
        public static bool AllowsLaunch(int expectedSeats, PlayableOnlineCustomGameSnapshot snapshot)
        {
            // Without a usable expectation, launch is never blocked.
            if (!IsUsableExpectation(expectedSeats))
                return true;
            // With a usable expectation, a missing snapshot blocks launch.
            return snapshot != null && snapshot.ActorCount >= expectedSeats;
        }
    }
}
