using System;
using System.Text;
using System.Text.Json;

namespace SOLVEDEX.Net.Attestation {
    /// <summary>
    /// Nom d'affichage d'un siège signé dans le billet (claim "name"). Forme canonique : NFC, sans caractère de
    /// contrôle, blancs réduits à une espace simple, sans blanc en tête ni en fin, de 1 à 96 octets UTF-8.
    /// </summary>
    public static class SeatDisplayName {
        public const int MaximumOctets = 96;
        private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
        public static bool EstNormalise(string nom) {
            // A null name is never canonical; any other string is canonical only when Normaliser
            // leaves it unchanged, ordinal comparison.
            return nom != null && string.Equals(Normaliser(nom), nom, StringComparison.Ordinal);
        }
        /// <summary>
        /// Le nom du claim, encore échappé en JSON, sous sa forme canonique, ou null. La disposition dit ce qui en a
        /// été fait : "conforme", "normalise" ou "refuse".
        /// </summary>
        public static string DepuisLeClaim(string rawEscapedClaim, out string disposition) {
            string brut = null;
            // Wrapping the raw claim in quotes lets the JSON reader decode its escapes; a stray
            // quote or bad escape throws, leaves brut null and the claim is refused.
            try { brut = JsonSerializer.Deserialize<string>("\"" + rawEscapedClaim + "\""); } catch (Exception) { }
            string nom = brut == null ? null : Normaliser(brut);
            disposition = nom == null ? "refuse" : string.Equals(nom, brut, StringComparison.Ordinal) ? "conforme" : "normalise";
            return nom;
        }
        private static string Normaliser(string nom) {
            try {
                string forme = nom.Normalize(NormalizationForm.FormC);
                var resultat = new StringBuilder(forme.Length);
                foreach (char c in forme) {
                    // A run of whitespace becomes one space, and leading whitespace is dropped
                    // because nothing has been appended yet.
                    if (char.IsWhiteSpace(c)) { if (resultat.Length > 0 && resultat[resultat.Length - 1] != ' ') resultat.Append(' '); }
                    else if (!char.IsControl(c)) resultat.Append(c);
                }
                if (resultat.Length > 0 && resultat[resultat.Length - 1] == ' ') resultat.Length--;
                // Normalised again because dropping a control character can leave a combining mark
                // next to a base it now composes with.
                string canonique = resultat.ToString().Normalize(NormalizationForm.FormC);
                int octets = Utf8Strict.GetByteCount(canonique);
                // Example: 32 three-octet characters make 96 octets and pass; 33 are refused, as
                // is a name left empty.
                return octets >= 1 && octets <= MaximumOctets ? canonique : null;
            } catch (ArgumentException) { return null; }
        }
    }
}
