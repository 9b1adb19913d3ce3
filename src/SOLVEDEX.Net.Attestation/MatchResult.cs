/*
 * Validates match participants and produces the canonical JSON of a match result, then signs it
 * with HMAC-SHA256 into an envelope body. Participants are sorted by id, while map ids keep their
 * given order. Numbers use the invariant culture, and the occurrence time is written as UTC with
 * microsecond precision. FormatOccurredAt is public, and the network summary serializer reuses it
 * so both signed payloads share one timestamp format.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Immutable participant record. The constructor rejects any invalid combination up front, so
    /// serialization can write the fields without further checks.
    /// </summary>
    public sealed class AttestedMatchParticipant
    {
        /// <summary>
        /// Account ids must be the fixed prefix followed by exactly 32 lowercase hex digits.
        /// </summary>
        private static readonly Regex AccountPattern = new Regex(
            "^solvedex_[0-9a-f]{32}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Bot ids are 1 to 128 characters, start with a letter or digit, and otherwise use
        /// letters, digits and ". _ : -".
        /// </summary>
        private static readonly Regex BotPattern = new Regex(
            "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
            RegexOptions.CultureInvariant);

        public AttestedMatchParticipant(
            string participantId,
            AttestedParticipantType participantType,
            int placement,
            int teamId,
            bool abandoned)
        {
            bool account = participantType
                == AttestedParticipantType.Account;
            bool bot = participantType == AttestedParticipantType.Bot;
            // The Trim comparison matters because `$` in .NET also matches before a final newline,
            // so an id ending in "\n" would otherwise pass the regex. Participant types other than
            // Account and Bot are rejected. Bots may not use the account prefix and may not be
            // marked abandoned, and placement and team id must be at least 1.
            if (string.IsNullOrEmpty(participantId)
                || participantId != participantId.Trim()
                || (!account && !bot)
                || placement < 1 || teamId < 1
                || (account && !AccountPattern.IsMatch(participantId))
                || (bot && (!BotPattern.IsMatch(participantId)
                || participantId.StartsWith(
                    "solvedex_",
                    StringComparison.Ordinal)))
                || (!account && abandoned))
            {
                // Every failed rule raises the same message and parameter name, whichever field
                // was at fault.
                throw new ArgumentException(
                    "match-participant-invalid",
                    "participantId");
            }
            ParticipantId = participantId;
            ParticipantType = participantType;
            Placement = placement;
            TeamId = teamId;
            Abandoned = abandoned;
        }

        public string ParticipantId { get; }
        public AttestedParticipantType ParticipantType { get; }
        public int Placement { get; }
        public int TeamId { get; }
        public bool Abandoned { get; }
    }

    public static class MatchResultCanonicalizer
    {
        private static readonly UTF8Encoding StrictUtf8
            = new UTF8Encoding(false, true);
        public const string AttestationVersion = "hmac-sha256-v2";

        /// <summary>
        /// Writes keys in a fixed order, sorts participants, and leaves map ids in their given
        /// order. The result always ends with "\"}", whose final brace CreateEnvelope strips before
        /// appending the attestation.
        /// </summary>
        public static byte[] SerializeCanonical(
            AttestedMatchResultData result)
        {
            if (result == null) throw new ArgumentNullException("result");
            AttestedMatchParticipant[] participants =
                result.CopyParticipants();
            // An ordinal comparison gives the same participant order on every machine and culture.
            Array.Sort(
                participants,
                delegate(
                    AttestedMatchParticipant left,
                    AttestedMatchParticipant right) {
                        return string.CompareOrdinal(
                            left.ParticipantId,
                            right.ParticipantId);
                    });
            // Map ids are written in the order returned, without sorting.
            int[] mapIds = result.CopyMapIds();
            var json = new StringBuilder(512);
            json.Append("{\"match_id\":");
            AppendJsonString(json, result.MatchId);
            json.Append(",\"participants\":[");
            for (int index = 0; index < participants.Length; index++)
            {
                if (index != 0) json.Append(',');
                AttestedMatchParticipant participant =
                    participants[index];
                json.Append("{\"participant_id\":");
                AppendJsonString(json, participant.ParticipantId);
                json.Append(",\"participant_type\":\"");
                json.Append(
                    participant.ParticipantType
                    == AttestedParticipantType.Account
                    ? "account"
                    : "bot");
                json.Append("\",\"placement\":");
                json.Append(participant.Placement.ToString(
                    CultureInfo.InvariantCulture));
                json.Append(",\"team_id\":");
                json.Append(participant.TeamId.ToString(
                    CultureInfo.InvariantCulture));
                json.Append(",\"abandoned\":");
                json.Append(participant.Abandoned ? "true" : "false");
                json.Append('}');
            }
            json.Append("],\"mode\":\"").Append(result.Mode).Append("\",");
            json.Append("\"duration_seconds\":");
            json.Append(result.DurationSeconds.ToString(
                CultureInfo.InvariantCulture));
            json.Append(",\"map_ids\":[");
            for (int index = 0; index < mapIds.Length; index++)
            {
                if (index != 0) json.Append(',');
                json.Append(mapIds[index].ToString(
                    CultureInfo.InvariantCulture));
            }
            json.Append("],\"occurred_at\":\"");
            json.Append(FormatOccurredAt(result.OccurredAt));
            json.Append("\"}");
            // Encodes with the strict UTF-8 encoder, so unencodable text such as a lone surrogate
            // throws rather than producing different bytes.
            return StrictUtf8.GetBytes(json.ToString());
        }

        /// <summary>
        /// Uses the same splice as the network summary: the canonical bytes minus their last '}'
        /// plus an attestation suffix. The envelope carries both the signed canonical bytes and the
        /// resulting body.
        /// </summary>
        public static AttestedMatchEnvelope CreateEnvelope(
            AttestedMatchResultData result,
            byte[] secretUtf8)
        {
            if (result == null) throw new ArgumentNullException("result");
            // A null or empty key is rejected before serialization or hashing.
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException(
                    "attestation-secret-empty",
                    "secretUtf8");
            }
            byte[] canonical = SerializeCanonical(result);
            byte[] digest;
            using (var hmac = new HMACSHA256(secretUtf8))
            {
                digest = hmac.ComputeHash(canonical);
            }
            // The 32-byte digest becomes a 64-character lowercase hex signature, and the digest is
            // zeroed after rendering.
            string signature = LowercaseHex(digest);
            Array.Clear(digest, 0, digest.Length);
            byte[] suffix = Encoding.ASCII.GetBytes(
                ",\"attestation\":{\"version\":\""
                + AttestationVersion
                + "\",\"signature\":\"" + signature + "\"}}");
            // For a canonical length N and suffix length S, the body is N − 1 + S bytes, with the
            // suffix starting where the final brace used to be.
            byte[] body = new byte[
                canonical.Length - 1 + suffix.Length];
            Buffer.BlockCopy(
                canonical, 0, body, 0, canonical.Length - 1);
            Buffer.BlockCopy(
                suffix,
                0,
                body,
                canonical.Length - 1,
                suffix.Length);
            return new AttestedMatchEnvelope(
                result.MatchId,
                result.OccurredAt,
                canonical,
                signature,
                body);
        }

        /// <summary>
        /// Converts to UTC first, so a time of 10:00:00 at +02:00 is written as 08:00:00 with a 'Z'
        /// suffix. Six fractional digits truncate the 100-nanosecond ticks to microseconds, so a
        /// fraction of 0.1234567 s is written as ".123456".
        /// </summary>
        public static string FormatOccurredAt(
            DateTimeOffset occurredAt)
        {
            return occurredAt.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'",
                CultureInfo.InvariantCulture);
        }

        internal static void AppendJsonString(
            StringBuilder destination,
            string value)
        {
            destination.Append('"');
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                switch (character)
                {
                    case '"': destination.Append("\\\""); break;
                    case '\\': destination.Append("\\\\"); break;
                    case '\b': destination.Append("\\b"); break;
                    case '\f': destination.Append("\\f"); break;
                    case '\n': destination.Append("\\n"); break;
                    case '\r': destination.Append("\\r"); break;
                    case '\t': destination.Append("\\t"); break;
                    default:
                        if (character < 0x20)
                        {
                            destination.Append("\\u");
                            destination.Append(((int)character).ToString(
                                "x4",
                                CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            destination.Append(character);
                        }
                        break;
                }
            }
            destination.Append('"');
        }

        /// <summary>
        /// Writes two lowercase hex characters per byte, high nibble first, giving a string twice
        /// the input length.
        /// </summary>
        private static string LowercaseHex(byte[] bytes)
        {
            const string alphabet = "0123456789abcdef";
            var characters = new char[bytes.Length * 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                characters[index * 2] = alphabet[bytes[index] >> 4];
                characters[index * 2 + 1] = alphabet[bytes[index] & 0x0F];
            }
            return new string(characters);
        }
    }
}
