/*
 * Validates a match-log snapshot, serializes it as fixed-order JSON, signs that body with
 * HMAC-SHA256, and wraps body plus signature in an envelope whose bytes can be copied any number
 * of times or taken once. AttestedMatchLogData checks every field when it is built, so
 * MatchLogCanonicalizer serializes without checking them again. CreateEnvelope then inserts an
 * attestation object into the body just before its closing brace. MatchLogDeliveryEvent carries
 * the outcome of delivering one item.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation {
    public sealed class AttestedMatchLogData {
        public const int MaximumLogCharacters = 512 * 1024;
        /// <summary>
        /// Accepts mth_ plus 32 lowercase hex digits, optionally followed by #N, where N is 2 to 9
        /// or a number of two or more digits with no leading zero: "#2" and "#10" pass, while "#1",
        /// "#0" and "#01" fail.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}(?:#(?:[2-9]|[1-9][0-9]+))?$", RegexOptions.CultureInvariant);
        public AttestedMatchLogData(string matchId, MatchLogCheckpointKind checkpoint, int sequence, DateTimeOffset capturedAt, int droppedLines, string logs) {
            // Every rejected field throws the same ArgumentException, with message
            // match-log-invalid and parameter name matchId, even when the bad value is the
            // checkpoint, the sequence, the dropped-line count or the logs. The Trim comparison
            // rejects surrounding whitespace. Logs may be empty but not null, and may hold at most
            // 524,288 characters.
            if (string.IsNullOrEmpty(matchId) || matchId != matchId.Trim() || !MatchIdPattern.IsMatch(matchId) ||
                !Enum.IsDefined(typeof(MatchLogCheckpointKind), checkpoint) || sequence < 1 ||
                droppedLines < 0 || logs == null || logs.Length > MaximumLogCharacters) {
                throw new ArgumentException("match-log-invalid", nameof(matchId));
            }
            // CapturedAt is stored in UTC, so two offsets naming the same instant produce the same
            // captured_at text and therefore the same signature.
            MatchId = matchId; Checkpoint = checkpoint; Sequence = sequence; CapturedAt = capturedAt.ToUniversalTime();
            DroppedLines = droppedLines; Logs = logs;
        }
        public string MatchId { get; }
        public MatchLogCheckpointKind Checkpoint { get; }
        public int Sequence { get; }
        public DateTimeOffset CapturedAt { get; }
        public int DroppedLines { get; }
        public string Logs { get; }
    }
    public sealed class AttestedMatchLogEnvelope {
        /// <summary>
        /// TakeBodyUtf8 sets this to null; after that, every copy or take throws
        /// match-log-envelope-consumed.
        /// </summary>
        private byte[] bodyUtf8;
        internal AttestedMatchLogEnvelope(string matchId, MatchLogCheckpointKind checkpoint, int sequence, string signature, byte[] bodyUtf8) {
            MatchId = matchId; Checkpoint = checkpoint; Sequence = sequence; Signature = signature;
            this.bodyUtf8 = bodyUtf8 ?? throw new ArgumentNullException(nameof(bodyUtf8));
        }
        public string MatchId { get; }
        public MatchLogCheckpointKind Checkpoint { get; }
        public int Sequence { get; }
        public string Signature { get; }
        /// <summary>
        /// Returns a new array on each call, so a caller can change it without touching the stored
        /// body.
        /// </summary>
        public byte[] CopyBodyUtf8() {
            if (bodyUtf8 == null) throw new InvalidOperationException("match-log-envelope-consumed");
            return (byte[])bodyUtf8.Clone();
        }
        /// <summary>
        /// Hands over the stored array itself and drops the envelope's reference, so the body can
        /// be taken only once.
        /// </summary>
        internal byte[] TakeBodyUtf8() {
            if (bodyUtf8 == null) throw new InvalidOperationException("match-log-envelope-consumed");
            byte[] body = bodyUtf8; bodyUtf8 = null; return body;
        }
    }
    public static class MatchLogCanonicalizer {
        /// <summary>
        /// Writes no byte-order mark, and replaces invalid text such as a lone surrogate instead of
        /// throwing on it.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);
        /// <summary>
        /// Keys always appear in the same order, numbers use the invariant culture and there is no
        /// whitespace, so equal data gives equal bytes and an equal HMAC. The body always ends in
        /// the closing brace that CreateEnvelope strips.
        /// </summary>
        public static byte[] SerializeCanonical(AttestedMatchLogData data) {
            if (data == null) throw new ArgumentNullException(nameof(data));
            StringBuilder b = new StringBuilder(Math.Max(256, data.Logs.Length + 256));
            b.Append("{\"match_id\":"); AppendJsonString(b, data.MatchId);
            b.Append(",\"checkpoint\":\""); b.Append(CheckpointName(data.Checkpoint));
            b.Append("\",\"sequence\":"); b.Append(data.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"captured_at\":\""); b.Append(MatchResultCanonicalizer.FormatOccurredAt(data.CapturedAt));
            b.Append("\",\"dropped_lines\":"); b.Append(data.DroppedLines.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"logs\":"); AppendJsonString(b, data.Logs); b.Append('}');
            return Utf8.GetBytes(b.ToString());
        }
        public static AttestedMatchLogEnvelope CreateEnvelope(AttestedMatchLogData data, byte[] secretUtf8) {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (secretUtf8 == null || secretUtf8.Length == 0) throw new ArgumentException("attestation-secret-empty", nameof(secretUtf8));
            byte[] body = SerializeCanonical(data); byte[] raw;
            // The signature covers only the canonical body, not the attestation object added
            // below.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(secretUtf8)) raw = hmac.ComputeHash(body);
            // The 32-byte HMAC becomes 64 lowercase hex characters, and the raw digest array is
            // zeroed once it has been encoded.
            string signature = LowercaseHex(raw); Array.Clear(raw, 0, raw.Length);
            byte[] suffix = Encoding.ASCII.GetBytes(",\"attestation\":{\"version\":\"hmac-sha256-v2\",\"signature\":\"" + signature + "\"}}");
            // Drops the body's final '}' and appends the suffix, which closes both objects. A body
            // ending "logs":"x"} becomes one ending
            // "logs":"x","attestation":{"version":"hmac-sha256-v2","signature":"…"}}.
            byte[] envelope = new byte[body.Length - 1 + suffix.Length];
            Buffer.BlockCopy(body, 0, envelope, 0, body.Length - 1);
            Buffer.BlockCopy(suffix, 0, envelope, body.Length - 1, suffix.Length);
            return new AttestedMatchLogEnvelope(data.MatchId, data.Checkpoint, data.Sequence, signature, envelope);
        }
        /// <summary>
        /// Returns the lowercase wire name for Round, Result or Fatal; any other value throws
        /// instead of producing text.
        /// </summary>
        public static string CheckpointName(MatchLogCheckpointKind checkpoint) {
            switch (checkpoint) { case MatchLogCheckpointKind.Round: return "round"; case MatchLogCheckpointKind.Result: return "result"; case MatchLogCheckpointKind.Fatal: return "fatal"; default: throw new ArgumentOutOfRangeException("checkpoint"); }
        }
        private static void AppendJsonString(StringBuilder destination, string value) {
            destination.Append('"');
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                switch (c) { case '"': destination.Append("\\\""); break; case '\\': destination.Append("\\\\"); break; case '\b': destination.Append("\\b"); break; case '\f': destination.Append("\\f"); break; case '\n': destination.Append("\\n"); break; case '\r': destination.Append("\\r"); break; case '\t': destination.Append("\\t"); break;
                    default: if (c < 0x20) { destination.Append("\\u"); destination.Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture)); } else destination.Append(c); break; }
            }
            destination.Append('"');
        }
        private static string LowercaseHex(byte[] bytes) {
            char[] chars = new char[bytes.Length * 2]; const string digits = "0123456789abcdef";
            // Writes each byte's high nibble and then its low nibble, so 0xAB becomes "ab".
            for (int i = 0; i < bytes.Length; i++) { chars[i * 2] = digits[bytes[i] >> 4]; chars[i * 2 + 1] = digits[bytes[i] & 15]; }
            return new string(chars);
        }
    }
    /// <summary>
    /// Holds a delivery outcome kind, its item, a transport-failure flag and a status code, all set
    /// once at construction.
    /// </summary>
    public sealed class MatchLogDeliveryEvent {
        internal MatchLogDeliveryEvent(MatchLogDeliveryEventKind kind, MatchLogDeliveryItem item, bool transportFailure, long statusCode) {
            Kind = kind; Item = item; TransportFailure = transportFailure; StatusCode = statusCode;
        }
        public MatchLogDeliveryEventKind Kind { get; }
        public MatchLogDeliveryItem Item { get; }
        public bool TransportFailure { get; }
        public long StatusCode { get; }
    }
}
