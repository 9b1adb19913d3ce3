/*
 * Builds the canonical JSON form of a match's network summary: server-wide frame and traffic
 * statistics plus one object per seated peer. It can also sign that form with HMAC-SHA256 and
 * splice the signature into a sendable body. Keys are always written in a fixed order and peers
 * are sorted by seat. Negative percentile or timing values become JSON null, while negative
 * counters are clamped to 0. The schema version decides whether the absence and return fields
 * appear for each peer. Separate public helpers clean free-text reasons, identifiers and location
 * names, and derive a short tag from a match id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Per-seat network statistics. Fields initialised to -1 mean "no data" and serialize as null.
    /// Plain counters start at 0, and a negative counter is written as 0.
    /// </summary>
    public sealed class MatchNetworkPeerSummary
    {
        /// <summary>
        /// Fixes the histogram length; AppendPeer always writes exactly this many entries.
        /// </summary>
        public const int DepthBins = 17;
        public int Seat;
        public int PresentSeconds;
        public long RttSamples;
        /// <summary>
        /// The -1 defaults here and below are sentinels that the canonicalizer turns into JSON
        /// null.
        /// </summary>
        public int RttMsP50 = -1;
        public int RttMsP95 = -1;
        public int RttMsMax = -1;
        public long FeedbackSamples;
        public int LossBpMean = -1;
        public int LossBpMax = -1;
        public int CadenceMinHz = -1;
        public long CadenceDrops;
        public long CadenceRecoveries;
        public long SnapshotBackpressureDrops;
        public long CommandBackpressureDrops;
        public long SnapshotBytesPerSecondP50 = -1L;
        public long SnapshotBytesPerSecondP95 = -1L;
        public long SnapshotBytesPerSecondMax = -1L;
        public long CriticalOutboxPeak;
        /// <summary>
        /// The field cannot be reassigned, but its entries can be written directly; the array
        /// length stays DepthBins.
        /// </summary>
        public readonly long[] InputDepthHistogram = new long[DepthBins];
        public long InputResyncDrops;
        public long InputDecayDrops;
        public long InputOverflowDrops;
        public long IngestConsumeUsP50 = -1L;
        public long IngestConsumeUsP95 = -1L;
        public long IngestConsumeUsMax = -1L;
        /// <summary>
        /// Written as given, or as null when unset; the serializer applies no sanitizing to it.
        /// </summary>
        public string DepartureReason;
        /// <summary>
        /// Any negative value serializes as null, not 0.
        /// </summary>
        public int DepartureAtSeconds = -1;
        public bool BotTakeover;
        public int Absences;
        public int Returns;
        /// <summary>
        /// Derived from Returns rather than stored, so it cannot disagree with the count; it is
        /// emitted only under schema version 2.
        /// </summary>
        public bool Returned { get { return Returns > 0; } }
        public int AbsenceSeconds;
        public long ContaminatedAnchors;
    }

    /// <summary>
    /// Server-level summary of one match, with the peer list that SerializeCanonical turns into the
    /// signed JSON.
    /// </summary>
    public sealed class MatchNetworkSummaryData
    {
        public const int LegacySchemaVersion = 1;
        public const int CurrentSchemaVersion = 2;
        /// <summary>
        /// New summaries default to version 2. Setting 1 keeps the peer objects in the older shape
        /// without the absence and return fields, and any other value is rejected at serialization.
        /// </summary>
        public int SchemaVersion = CurrentSchemaVersion;
        public string MatchId;
        public DateTimeOffset CapturedAt;
        public string ServerVersion;
        public int ProtocolVersion;
        public string ContentRelease;
        public int VariantId;
        public int SnapshotRateHz;
        public string ServerContinent;
        public string ServerCountry;
        public string ServerCity;
        public string EndReason;
        public int DurationSeconds;
        public int Humans;
        public int Bots;
        public long Frames;
        public long FrameUsP50 = -1L;
        public long FrameUsP95 = -1L;
        public long FrameUsP99 = -1L;
        public long FrameUsMax = -1L;
        public long FrameWindowUsMax = -1L;
        public long SimUsP50 = -1L;
        public long SimUsP95 = -1L;
        public long SimUsMax = -1L;
        public long Stalls;
        public long FramesOver50Ms;
        public long SampleDrops;
        public long BackpressureDrops;
        public long ReliableDeferrals;
        /// <summary>
        /// Serialization rejects more than MaximumPeers entries; the list's own order does not
        /// matter because peers are re-sorted by seat.
        /// </summary>
        public readonly List<MatchNetworkPeerSummary> Peers
            = new List<MatchNetworkPeerSummary>();
    }

    public static class MatchNetworkSummaryCanonicalizer
    {
        /// <summary>
        /// Writes no byte-order mark and throws on text it cannot encode, such as a lone surrogate,
        /// instead of substituting characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8
            = new UTF8Encoding(false, true);
        public const string AttestationVersion = "hmac-sha256-v2";
        public const int MaximumPeers = 16;
        /// <summary>
        /// Caps the output length of SanitizeReason and SanitizeLocation.
        /// </summary>
        public const int MaximumTextCharacters = 64;
        /// <summary>
        /// Lists the end-reason values; SerializeCanonical does not check EndReason against it and
        /// only substitutes "other" when EndReason is null.
        /// </summary>
        public static readonly string[] EndReasons = new string[] {
            "completed", "peer_departed", "single_human_finished",
            "all_left", "fatal", "shutdown", "other"
        };

        /// <summary>
        /// Produces the exact bytes that get signed. It uses a fixed key order and
        /// invariant-culture numbers, and sorts peers by seat. The JSON always ends with "]}", and
        /// CreateEnvelope relies on that final brace.
        /// </summary>
        public static byte[] SerializeCanonical(
            MatchNetworkSummaryData summary)
        {
            if (summary == null) throw new ArgumentNullException("summary");
            // Both checks run before any output is built, so a rejected summary produces no
            // partial bytes.
            if (summary.Peers.Count > MaximumPeers)
            {
                throw new ArgumentException(
                    "match-network-peers-too-many",
                    "summary");
            }
            if (summary.SchemaVersion != MatchNetworkSummaryData.LegacySchemaVersion
                && summary.SchemaVersion
                != MatchNetworkSummaryData.CurrentSchemaVersion)
            {
                throw new ArgumentException(
                    "match-network-schema-version",
                    "summary");
            }
            // Sorting a copy leaves the caller's list untouched while making the output
            // independent of the order in which peers were added.
            var peers = new List<MatchNetworkPeerSummary>(summary.Peers);
            peers.Sort(delegate(
                MatchNetworkPeerSummary left,
                MatchNetworkPeerSummary right) {
                    return left.Seat.CompareTo(right.Seat);
                });
            var json = new StringBuilder(2048);
            json.Append("{\"match_id\":");
            // A null match id is written as an empty string rather than null.
            AppendJsonString(json, summary.MatchId ?? string.Empty);
            json.Append(",\"schema_version\":")
                .Append(Int(summary.SchemaVersion));
            // Uses the same UTC microsecond timestamp format as signed match results.
            json.Append(",\"captured_at\":\"")
                .Append(MatchResultCanonicalizer.FormatOccurredAt(
                    summary.CapturedAt))
                .Append('"');
            json.Append(",\"server_version\":");
            AppendJsonString(
                json,
                summary.ServerVersion ?? string.Empty);
            json.Append(",\"protocol_version\":")
                .Append(Int(summary.ProtocolVersion));
            json.Append(",\"content_release\":");
            // Unlike match_id and server_version, these optional strings become JSON null when
            // unset.
            AppendNullableString(json, summary.ContentRelease);
            json.Append(",\"variant_id\":")
                .Append(Int(summary.VariantId));
            json.Append(",\"snapshot_rate_hz\":")
                .Append(Int(summary.SnapshotRateHz));
            json.Append(",\"server_continent\":");
            AppendNullableString(json, summary.ServerContinent);
            json.Append(",\"server_country\":");
            AppendNullableString(json, summary.ServerCountry);
            json.Append(",\"server_city\":");
            AppendNullableString(json, summary.ServerCity);
            json.Append(",\"end_reason\":");
            // A null end reason is written as "other".
            AppendJsonString(
                json,
                summary.EndReason ?? "other");
            json.Append(",\"duration_s\":")
                .Append(Int(summary.DurationSeconds));
            json.Append(",\"humans\":").Append(Int(summary.Humans));
            json.Append(",\"bots\":").Append(Int(summary.Bots));
            // Int clamps negatives to 0, so a counter of -5 serializes as 0.
            json.Append(",\"frames\":").Append(Int(summary.Frames));
            // Nullable writes negatives as null, so the -1 default becomes null, while 0 stays 0.
            json.Append(",\"frame_us_p50\":")
                .Append(Nullable(summary.FrameUsP50));
            json.Append(",\"frame_us_p95\":")
                .Append(Nullable(summary.FrameUsP95));
            json.Append(",\"frame_us_p99\":")
                .Append(Nullable(summary.FrameUsP99));
            json.Append(",\"frame_us_max\":")
                .Append(Nullable(summary.FrameUsMax));
            json.Append(",\"frame_window_us_max\":")
                .Append(Nullable(summary.FrameWindowUsMax));
            json.Append(",\"sim_us_p50\":")
                .Append(Nullable(summary.SimUsP50));
            json.Append(",\"sim_us_p95\":")
                .Append(Nullable(summary.SimUsP95));
            json.Append(",\"sim_us_max\":")
                .Append(Nullable(summary.SimUsMax));
            json.Append(",\"stalls\":").Append(Int(summary.Stalls));
            json.Append(",\"frames_over_50ms\":")
                .Append(Int(summary.FramesOver50Ms));
            json.Append(",\"sample_drops\":")
                .Append(Int(summary.SampleDrops));
            json.Append(",\"backpressure_drops\":")
                .Append(Int(summary.BackpressureDrops));
            json.Append(",\"reliable_deferrals\":")
                .Append(Int(summary.ReliableDeferrals));
            json.Append(",\"peers\":[");
            for (int peerIndex = 0; peerIndex < peers.Count; peerIndex++)
            {
                if (peerIndex != 0) json.Append(',');
                AppendPeer(
                    json,
                    peers[peerIndex],
                    summary.SchemaVersion);
            }
            // This closes the top-level object; its last byte is the '}' that CreateEnvelope
            // strips.
            json.Append("]}");
            return StrictUtf8.GetBytes(json.ToString());
        }

        /// <summary>
        /// Signs the canonical bytes and rebuilds them as a body with an attestation member added.
        /// The envelope keeps both the signed canonical bytes and the extended body.
        /// </summary>
        public static AttestedMatchEnvelope CreateEnvelope(
            MatchNetworkSummaryData summary,
            byte[] secretUtf8)
        {
            if (summary == null) throw new ArgumentNullException("summary");
            // A null or empty key is rejected before any hashing.
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException(
                    "attestation-secret-empty",
                    "secretUtf8");
            }
            byte[] canonical = SerializeCanonical(summary);
            byte[] digest;
            using (var hmac = new HMACSHA256(secretUtf8))
            {
                digest = hmac.ComputeHash(canonical);
            }
            // A SHA-256 HMAC gives 32 bytes, so the signature is 64 lowercase hex characters; the
            // digest is zeroed once it has been rendered.
            string signature = LowercaseHex(digest);
            Array.Clear(digest, 0, digest.Length);
            // The suffix starts with a comma and ends with two braces: one closes the attestation
            // object, the other replaces the top-level brace dropped from the canonical bytes.
            byte[] suffix = Encoding.ASCII.GetBytes(
                ",\"attestation\":{\"version\":\""
                + AttestationVersion
                + "\",\"signature\":\""
                + signature
                + "\"}}");
            // The body is the canonical bytes without their final '}' followed by the suffix. For
            // a 500-byte canonical form and an S-byte suffix, the body is 499 + S bytes.
            byte[] body = new byte[canonical.Length - 1 + suffix.Length];
            Buffer.BlockCopy(
                canonical,
                0,
                body,
                0,
                canonical.Length - 1);
            Buffer.BlockCopy(
                suffix,
                0,
                body,
                canonical.Length - 1,
                suffix.Length);
            return new AttestedMatchEnvelope(
                summary.MatchId,
                summary.CapturedAt,
                canonical,
                signature,
                body);
        }

        /// <summary>
        /// Tags a match id with the first twelve hex characters of the SHA-256 of its UTF-8 bytes;
        /// null or empty ids get "none".
        /// </summary>
        public static string MatchIdTag(string matchId)
        {
            if (string.IsNullOrEmpty(matchId)) return "none";
            byte[] digest;
            using (var sha = SHA256.Create())
            {
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(matchId));
            }
            string result = LowercaseHex(digest).Substring(0, 12);
            Array.Clear(digest, 0, digest.Length);
            return result;
        }

        /// <summary>
        /// Lowercases the reason, turns every character outside a–z, 0–9 and ". _ : -" into '-',
        /// stops at 64 characters, then strips leading non-alphanumerics. Example: "  Peer Left!"
        /// becomes "--peer-left-" and then "peer-left-". Input that strips to nothing yields
        /// "other", while null or empty input yields null.
        /// </summary>
        public static string SanitizeReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return null;
            var output = new StringBuilder(Math.Min(
                reason.Length,
                MaximumTextCharacters));
            for (int i = 0;
                i < reason.Length && output.Length < MaximumTextCharacters;
                i++)
            {
                char c = char.ToLowerInvariant(reason[i]);
                bool allowed = (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9')
                    || c == '.' || c == '_' || c == ':' || c == '-';
                output.Append(allowed ? c : '-');
            }
            // The cut to 64 characters happens before leading characters are stripped, so a result
            // can be shorter than the cap.
            while (output.Length > 0 && !IsAlphanumeric(output[0]))
                output.Remove(0, 1);
            return output.Length == 0
                ? "other"
                : output.ToString();
        }

        /// <summary>
        /// Unlike SanitizeReason, this keeps letter case and drops disallowed characters instead of
        /// replacing them, and it allows '+' and, optionally, ':'. Example: "v1.2 beta" with no
        /// colon allowed becomes "v1.2beta". An empty result returns the fallback.
        /// </summary>
        public static string SanitizeIdentifier(
            string value,
            int maximum,
            bool allowColon,
            string fallback)
        {
            if (string.IsNullOrEmpty(value)) return fallback;
            var output = new StringBuilder(Math.Min(value.Length, maximum));
            for (int i = 0; i < value.Length && output.Length < maximum; i++)
            {
                char c = value[i];
                if (IsAlphanumeric(c) || c == '.' || c == '_' || c == '+'
                    || c == '-' || (allowColon && c == ':'))
                {
                    output.Append(c);
                }
            }
            while (output.Length > 0 && !IsAlphanumeric(output[0]))
                output.Remove(0, 1);
            return output.Length == 0 ? fallback : output.ToString();
        }

        /// <summary>
        /// Keeps ordinary spaces and characters that pass IsPrintableLikePython, stops at 64 kept
        /// characters, then trims. Empty results become null.
        /// </summary>
        public static string SanitizeLocation(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var output = new StringBuilder(Math.Min(
                value.Length,
                MaximumTextCharacters));
            for (int i = 0;
                i < value.Length && output.Length < MaximumTextCharacters;
                i++)
            {
                char c = value[i];
                // The plain space is let through explicitly because it belongs to SpaceSeparator,
                // which the category test rejects; other space separators are still dropped.
                if (c == ' ' || IsPrintableLikePython(c))
                    output.Append(c);
            }
            string result = output.ToString().Trim();
            return result.Length == 0 ? null : result;
        }

        /// <summary>
        /// Rejects control, format, surrogate, private-use, line, paragraph and space separator
        /// characters, and unassigned code points. Because both halves of a surrogate pair are
        /// rejected, characters outside the Basic Multilingual Plane are removed entirely.
        /// </summary>
        private static bool IsPrintableLikePython(char character)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
            return !(category == UnicodeCategory.Control
                || category == UnicodeCategory.Format
                || category == UnicodeCategory.Surrogate
                || category == UnicodeCategory.PrivateUse
                || category == UnicodeCategory.LineSeparator
                || category == UnicodeCategory.ParagraphSeparator
                || category == UnicodeCategory.SpaceSeparator
                || category == UnicodeCategory.OtherNotAssigned);
        }

        /// <summary>
        /// Writes one peer object in a fixed key order using the same Int and Nullable rules as the
        /// top level; the schema version only adds trailing keys.
        /// </summary>
        private static void AppendPeer(
            StringBuilder json,
            MatchNetworkPeerSummary peer,
            int schemaVersion)
        {
            json.Append("{\"seat\":").Append(Int(peer.Seat));
            json.Append(",\"present_s\":")
                .Append(Int(peer.PresentSeconds));
            json.Append(",\"rtt_samples\":")
                .Append(Int(peer.RttSamples));
            json.Append(",\"rtt_ms_p50\":")
                .Append(Nullable(peer.RttMsP50));
            json.Append(",\"rtt_ms_p95\":")
                .Append(Nullable(peer.RttMsP95));
            json.Append(",\"rtt_ms_max\":")
                .Append(Nullable(peer.RttMsMax));
            json.Append(",\"feedback_samples\":")
                .Append(Int(peer.FeedbackSamples));
            json.Append(",\"loss_bp_mean\":")
                .Append(Nullable(peer.LossBpMean));
            json.Append(",\"loss_bp_max\":")
                .Append(Nullable(peer.LossBpMax));
            json.Append(",\"cadence_min_hz\":")
                .Append(Nullable(peer.CadenceMinHz));
            json.Append(",\"cadence_drops\":")
                .Append(Int(peer.CadenceDrops));
            json.Append(",\"cadence_recoveries\":")
                .Append(Int(peer.CadenceRecoveries));
            json.Append(",\"snapshot_backpressure_drops\":")
                .Append(Int(peer.SnapshotBackpressureDrops));
            json.Append(",\"command_backpressure_drops\":")
                .Append(Int(peer.CommandBackpressureDrops));
            json.Append(",\"snapshot_bytes_s_p50\":")
                .Append(Nullable(peer.SnapshotBytesPerSecondP50));
            json.Append(",\"snapshot_bytes_s_p95\":")
                .Append(Nullable(peer.SnapshotBytesPerSecondP95));
            json.Append(",\"snapshot_bytes_s_max\":")
                .Append(Nullable(peer.SnapshotBytesPerSecondMax));
            json.Append(",\"critical_outbox_peak\":")
                .Append(Int(peer.CriticalOutboxPeak));
            json.Append(",\"input_depth_histogram\":[");
            for (int i = 0;
                i < MatchNetworkPeerSummary.DepthBins;
                i++)
            {
                if (i != 0) json.Append(',');
                json.Append(Int(peer.InputDepthHistogram[i]));
            }
            json.Append(']');
            json.Append(",\"input_resync_drops\":")
                .Append(Int(peer.InputResyncDrops));
            json.Append(",\"input_decay_drops\":")
                .Append(Int(peer.InputDecayDrops));
            json.Append(",\"input_overflow_drops\":")
                .Append(Int(peer.InputOverflowDrops));
            json.Append(",\"ingest_consume_us_p50\":")
                .Append(Nullable(peer.IngestConsumeUsP50));
            json.Append(",\"ingest_consume_us_p95\":")
                .Append(Nullable(peer.IngestConsumeUsP95));
            json.Append(",\"ingest_consume_us_max\":")
                .Append(Nullable(peer.IngestConsumeUsMax));
            json.Append(",\"departure_reason\":");
            AppendNullableString(json, peer.DepartureReason);
            json.Append(",\"departure_at_s\":")
                .Append(Nullable(peer.DepartureAtSeconds));
            json.Append(",\"bot_takeover\":")
                .Append(peer.BotTakeover ? "true" : "false");
            // Version 1 summaries stop after bot_takeover, keeping that schema's field set
            // unchanged.
            if (schemaVersion
                >= MatchNetworkSummaryData.CurrentSchemaVersion)
            {
                json.Append(",\"absences\":")
                    .Append(Int(peer.Absences));
                json.Append(",\"returns\":")
                    .Append(Int(peer.Returns));
                json.Append(",\"returned\":")
                    .Append(peer.Returned ? "true" : "false");
                json.Append(",\"absence_s\":")
                    .Append(Int(peer.AbsenceSeconds));
                json.Append(",\"contaminated_anchors\":")
                    .Append(Int(peer.ContaminatedAnchors));
            }
            json.Append('}');
        }

        /// <summary>
        /// Clamps negatives to 0 and formats with the invariant culture, so output never depends on
        /// the machine's locale.
        /// </summary>
        private static string Int(long value)
        {
            if (value < 0L) value = 0L;
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps any negative value to the JSON literal null, which lets -1 sentinels stand for
        /// missing data.
        /// </summary>
        private static string Nullable(long value)
        {
            return value < 0L
                ? "null"
                : value.ToString(CultureInfo.InvariantCulture);
        }

        private static void AppendNullableString(
            StringBuilder destination,
            string value)
        {
            if (value == null)
            {
                destination.Append("null");
                return;
            }
            AppendJsonString(destination, value);
        }

        private static void AppendJsonString(
            StringBuilder destination,
            string value)
        {
            destination.Append('"');
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                switch (character)
                {
                    // `continue` skips the generic handling below once a short escape has been
                    // written.
                    case '"': destination.Append("\\\""); continue;
                    case '\\': destination.Append("\\\\"); continue;
                    case '\b': destination.Append("\\b"); continue;
                    case '\f': destination.Append("\\f"); continue;
                    case '\n': destination.Append("\\n"); continue;
                    case '\r': destination.Append("\\r"); continue;
                    case '\t': destination.Append("\\t"); continue;
                }
                if (character < 0x20)
                {
                    destination.Append("\\u");
                    destination.Append(
                        ((int)character).ToString(
                            "x4",
                            CultureInfo.InvariantCulture));
                }
                else
                {
                    destination.Append(character);
                }
            }
            destination.Append('"');
        }

        /// <summary>
        /// Only ASCII letters and digits count, so accented letters are never kept as a leading
        /// character.
        /// </summary>
        private static bool IsAlphanumeric(char character)
        {
            return (character >= 'a' && character <= 'z')
                || (character >= 'A' && character <= 'Z')
                || (character >= '0' && character <= '9');
        }

        /// <summary>
        /// Writes two characters per byte, high nibble first; for example, 0xAB gives "ab".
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
