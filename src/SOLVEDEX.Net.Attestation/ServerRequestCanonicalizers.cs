/*
 * Builds signed JSON request bodies for three backend calls. Each public canonicalizer first
 * reduces its inputs to a violation token. It then gives ServerRequestAttestation.TryCreateBody a
 * domain, a refusal prefix and a delegate that writes the member list. The delegate runs only when
 * there is no violation and the secret is not empty. The same member string is signed inside a
 * domain wrapper and then sent with an attestation object appended, so the signer and the verifier
 * must produce the members byte for byte alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// The server's signed backend requests, built like the match seat events: the canonical JSON
    /// {"domain":"&lt;Domain&gt;",&lt;members&gt;} is signed with HMAC-SHA256 over the attestation secret
    /// (lowercase hex), and the body is {&lt;members&gt;,"attestation":{"version":"hmac-sha256-v2","signature":"..."}}.
    /// </summary>
    internal static class ServerRequestAttestation
    {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static bool TryCreateBody(byte[] secretUtf8, string domain, string refusalPrefix, string violation,
            Func<string> members, out byte[] body, out string refusal)
        {
            body = null;
            refusal = null;
            // A violation from the caller takes precedence; an empty secret is reported only when
            // the inputs are otherwise valid.
            if (violation == null && (secretUtf8 == null || secretUtf8.Length == 0))
            {
                violation = "attestation-secret-empty";
            }
            try
            {
                if (violation == null)
                {
                    // members runs inside the try, so any ArgumentException from building or
                    // strictly encoding the JSON is reported as utf8; other exceptions propagate.
                    string json = members();
                    byte[] digest;
                    using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
                    {
                        // The signed text is {"domain":"<domain>",<members>}, which differs from
                        // the body, so the verifier must rebuild this wrapper. domain is inserted
                        // without escaping.
                        digest = hmac.ComputeHash(StrictUtf8.GetBytes("{\"domain\":\"" + domain + "\"," + json + "}"));
                    }
                    string signature = MatchSeatEventCanonicalizer.LowercaseHex(digest);
                    // The raw digest is cleared once its hex form exists; only the hex string is
                    // kept.
                    Array.Clear(digest, 0, digest.Length);
                    body = StrictUtf8.GetBytes("{" + json + ",\"attestation\":{\"version\":\""
                        + MatchSeatEventCanonicalizer.AttestationVersion + "\",\"signature\":\"" + signature + "\"}}");
                    return true;
                }
            }
            catch (ArgumentException)
            {
                violation = "utf8";
            }
            // The refusal is the prefix plus the token, for example
            // "match-closing-invalid:reason-code".
            refusal = refusalPrefix + violation;
            return false;
        }

        internal static string Member(string name, string value)
        {
            // The name is written raw, so it must already be a valid JSON string literal; only the
            // value is escaped by AppendJsonString. A null value throws at value.Length.
            StringBuilder json = new StringBuilder(value.Length + name.Length + 8);
            json.Append('"').Append(name).Append("\":");
            MatchResultCanonicalizer.AppendJsonString(json, value);
            return json.ToString();
        }
    }

    public static class ServerMatchClosingCanonicalizer
    {
        public const string Domain = "solvedex.match-closing.v1";

        /// <summary>
        /// One to 64 lowercase letters, digits or underscores: "server_shutdown" passes, while
        /// "Server-Shutdown" fails.
        /// </summary>
        private static readonly Regex ReasonCodePattern = new Regex("^[a-z0-9_]{1,64}$", RegexOptions.CultureInvariant);

        public static bool TryCreateBody(byte[] secretUtf8, string matchId, string reasonCode, DateTimeOffset sentAt,
            out byte[] body, out string refusal)
        {
            // The match id is checked before the reason code, so when both are bad, the refusal
            // names only match-id.
            string violation = !MatchSeatEventCanonicalizer.IsHostedMatchId(matchId) ? "match-id"
                : reasonCode == null || !ReasonCodePattern.IsMatch(reasonCode) ? "reason-code" : null;
            // Members are written in the order match_id, reason_code, sent_at, with sent_at
            // formatted by MatchResultCanonicalizer.FormatOccurredAt.
            return ServerRequestAttestation.TryCreateBody(secretUtf8, Domain, "match-closing-invalid:", violation,
                () => ServerRequestAttestation.Member("match_id", matchId) + "," + ServerRequestAttestation.Member("reason_code", reasonCode)
                    + "," + ServerRequestAttestation.Member("sent_at", MatchResultCanonicalizer.FormatOccurredAt(sentAt)),
                out body, out refusal);
        }
    }

    public static class SeatAppearanceRequestCanonicalizer
    {
        public const string Domain = "solvedex.match-appearances.v1";

        public static bool TryCreateBody(byte[] secretUtf8, string matchId, DateTimeOffset sentAt,
            out byte[] body, out string refusal)
        {
            // Only the match id is checked here; TryCreateBody checks the secret.
            return ServerRequestAttestation.TryCreateBody(secretUtf8, Domain, "match-appearances-invalid:",
                MatchSeatEventCanonicalizer.IsHostedMatchId(matchId) ? null : "match-id",
                () => ServerRequestAttestation.Member("match_id", matchId) + ","
                    + ServerRequestAttestation.Member("sent_at", MatchResultCanonicalizer.FormatOccurredAt(sentAt)),
                out body, out refusal);
        }
    }

    public struct CustomSeatAppearanceRequestSeat
    {
        public int Seat;
        public string AccountId;
        public string CastId;
        public CustomSeatAppearanceRequestSeat(int seat, string accountId, string castId)
        {
            Seat = seat;
            AccountId = accountId;
            CastId = castId;
        }
    }

    public static class CustomSeatAppearanceRequestCanonicalizer
    {
        public const string Domain = "solvedex.custom-match-appearances.v1";
        /// <summary>
        /// Caps the number of seats and also bounds seat numbers to 0 through 5.
        /// </summary>
        public const int MaximumSeats = 6;
        public const int MaximumCastIdLength = 256;

        // Seats ascend from 0 to 5, one account each; the launch counts from 1.
        public static bool TryCreateBody(byte[] secretUtf8, string matchId, int launch,
            IList<CustomSeatAppearanceRequestSeat> seats, DateTimeOffset sentAt, out byte[] body, out string refusal)
        {
            // Checks stop at the first violation, in this order: match id, launch, seat count.
            string violation = !MatchSeatEventCanonicalizer.IsHostedMatchId(matchId) ? "match-id"
                : launch < 1 ? "launch"
                : seats == null || seats.Count < 1 || seats.Count > MaximumSeats ? "seats-count" : null;
            // Finds a repeated account across seats, using ordinal comparison.
            HashSet<string> accounts = new HashSet<string>(StringComparer.Ordinal);
            // The loop runs only while no violation is set, so a null seats list never reaches
            // seats.Count here.
            for (int index = 0; violation == null && index < seats.Count; index++)
            {
                CustomSeatAppearanceRequestSeat seat = seats[index];
                // Seats must be in range and strictly ascending: 0,2,5 passes, while 0,2,2 or 3,1
                // fail as seat-order. For each seat, the order, then the account, then the cast id
                // are checked in turn.
                violation = seat.Seat < 0 || seat.Seat >= MaximumSeats || (index > 0 && seat.Seat <= seats[index - 1].Seat) ? "seat-order"
                    : !MatchSeatEventCanonicalizer.IsAccountId(seat.AccountId) || !accounts.Add(seat.AccountId) ? "account-id"
                    : string.IsNullOrEmpty(seat.CastId) || seat.CastId.Length > MaximumCastIdLength ? "cast-id" : null;
            }
            return ServerRequestAttestation.TryCreateBody(secretUtf8, Domain, "custom-match-appearances-invalid:", violation,
                delegate
                {
                    // The delegate runs only after validation has passed, so seats is non-null
                    // with 1 to 6 entries; the capacity is only a size hint.
                    StringBuilder json = new StringBuilder(128 + 96 * seats.Count);
                    json.Append(ServerRequestAttestation.Member("match_id", matchId))
                        .Append(",\"launch\":").Append(launch.ToString(CultureInfo.InvariantCulture)).Append(",\"seats\":[");
                    for (int index = 0; index < seats.Count; index++)
                    {
                        if (index > 0) json.Append(',');
                        json.Append("{\"seat\":").Append(seats[index].Seat.ToString(CultureInfo.InvariantCulture)).Append(',')
                            .Append(ServerRequestAttestation.Member("account_id", seats[index].AccountId)).Append(',')
                            .Append(ServerRequestAttestation.Member("cast_id", seats[index].CastId)).Append('}');
                    }
                    // The seats array is closed before sent_at, so the final member order is
                    // match_id, launch, seats, sent_at.
                    return json.Append("],").Append(ServerRequestAttestation.Member("sent_at",
                        MatchResultCanonicalizer.FormatOccurredAt(sentAt))).ToString();
                },
                out body, out refusal);
        }
    }
}
