/*
 * Pulls the base match ID out of a compact ticket's payload segment, with no check of the
 * signature, header, expiry or base64url canonical form.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation {
    public static class JoinTicketMatchIdReader {
        const int MaximumTicketLength = 892;
        /// <summary>
        /// The pattern is unanchored, so it matches the first mid member found anywhere in the
        /// payload text.
        /// </summary>
        static readonly Regex MatchIdPattern = new Regex(
            "\"mid\":\"(?<mid>mth_[0-9a-f]{32})\"", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        public static bool TryRead(string compactTicket, out string baseMatchId) {
            baseMatchId = null;
            try {
                if (string.IsNullOrEmpty(compactTicket) || compactTicket.Length > MaximumTicketLength) return false;
                string[] parts = compactTicket.Split('.');
                if (parts.Length != 3 || parts[1].Length == 0) return false;
                string encoded = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores padding for lengths with remainder 2 or 3; remainder 0 needs none, and
                // remainder 1 can never be valid base64.
                switch (encoded.Length % 4) {
                    case 2: encoded += "=="; break;
                    case 3: encoded += "="; break;
                    case 1: return false;
                }
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                Match match = MatchIdPattern.Match(payload);
                if (!match.Success) return false;
                baseMatchId = match.Groups["mid"].Value;
                return true;
            } catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }
}
