/*
 * Checks the byte-exact canonical JSON and the signed bodies for seat events and the match network
 * summary. For each, the expected canonical string is built or probed here and its HMAC-SHA256 is
 * recomputed as lowercase hex with the same secret. The signed body must then equal the canonical
 * members with an attestation object appended. The seat-event canonical form starts with a domain
 * member that its sent body leaves out, while the summary body is its canonical text plus the
 * attestation. Refusals are covered as well: wrong seat order, rule violations, an empty secret,
 * an unknown schema version and too many peers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The signed canonical bodies of the seat-event ledger and the match network summary.</summary>
    public class MatchCanonicalizerTests
    {
        private const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        private const string AccountA = "solvedex_00112233445566778899aabbccddeeff";
        private const string AccountB = "solvedex_ffeeddccbbaa99887766554433221100";
        /// <summary>
        /// Key used both by the canonicalizers and by Hmac, so recomputed signatures can equal
        /// theirs.
        /// </summary>
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("test-secret");

        private static string Hmac(string canonical)
        {
            return Convert.ToHexStringLower(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(canonical)));
        }

        [Fact]
        public void ASeatEventIsSignedOverItsDomainBoundCanonicalFormAndAnEntryTheLedgerCannotKeepIsRefused()
        {
            var seats = new[] { new MatchSeatEventSeat(0, AccountA), new MatchSeatEventSeat(3, AccountB) };
            // The offset is two hours, so 05:04:05.250 local time is written as 03:04:05.250000Z.
            var sentAt = new DateTimeOffset(2026, 1, 2, 5, 4, 5, 250, TimeSpan.FromHours(2));
            Assert.True(MatchSeatEventCanonicalizer.TryCreateBody(Secret, MatchId, 7, MatchSeatEventKind.RosterFrozen, seats, sentAt,
                out byte[] body, out string refusal));
            Assert.Null(refusal);
            // The sent time is written in UTC with six fraction digits.
            string members = "\"match_id\":\"" + MatchId + "\",\"sequence\":7,\"kind\":\"roster_frozen\",\"seats\":[{\"seat\":0,\"account_id\":\""
                + AccountA + "\"},{\"seat\":3,\"account_id\":\"" + AccountB + "\"}],\"sent_at\":\"2026-01-02T03:04:05.250000Z\"";
            string canonical = "{\"domain\":\"solvedex.match-seat-event.v1\"," + members + "}";
            Assert.Equal(canonical, Encoding.UTF8.GetString(
                MatchSeatEventCanonicalizer.SerializeCanonical(MatchId, 7, MatchSeatEventKind.RosterFrozen, seats, sentAt)));
            Assert.Equal("{" + members + ",\"attestation\":{\"version\":\"hmac-sha256-v2\",\"signature\":\"" + Hmac(canonical) + "\"}}",
                Encoding.UTF8.GetString(body));

            // SerializeCanonical throws on seats in descending order and names the rule in the
            // message, whereas TryCreateBody reports a refusal.
            ArgumentException error = Assert.Throws<ArgumentException>(() => MatchSeatEventCanonicalizer.SerializeCanonical(
                MatchId, 7, MatchSeatEventKind.RosterFrozen, new[] { seats[1], seats[0] }, sentAt));
            Assert.Equal("match-seat-event-canonical-invalid:seat-order", error.Message);
            // DescribeViolation names the broken rule without throwing: an uppercase match id
            // gives "match-id", sequence 0 gives "sequence", and one account in two seats gives
            // "account-duplicate".
            Assert.Equal("match-id", MatchSeatEventCanonicalizer.DescribeViolation(MatchId.ToUpperInvariant(), 7, MatchSeatEventKind.RosterFrozen, seats));
            Assert.Equal("sequence", MatchSeatEventCanonicalizer.DescribeViolation(MatchId, 0, MatchSeatEventKind.RosterFrozen, seats));
            Assert.Equal("account-duplicate", MatchSeatEventCanonicalizer.DescribeViolation(MatchId, 7, MatchSeatEventKind.RosterFrozen,
                new[] { seats[0], new MatchSeatEventSeat(1, AccountA) }));
            // A SeatLeft event with both seats is refused, with a null body and the exception type
            // in the refusal; with one seat it is accepted.
            Assert.False(MatchSeatEventCanonicalizer.TryCreateBody(Secret, MatchId, 8, MatchSeatEventKind.SeatLeft, seats, sentAt,
                out body, out refusal));
            Assert.Null(body);
            Assert.Equal("match-seat-event-invalid:ArgumentException", refusal);
            Assert.True(MatchSeatEventCanonicalizer.TryCreateBody(Secret, MatchId, 8, MatchSeatEventKind.SeatLeft, new[] { seats[1] }, sentAt,
                out body, out refusal));
            Assert.Contains("\"kind\":\"seat_left\"", Encoding.UTF8.GetString(body));
            // An empty secret makes TryCreateBody refuse an otherwise valid event.
            Assert.False(MatchSeatEventCanonicalizer.TryCreateBody(Array.Empty<byte>(), MatchId, 8, MatchSeatEventKind.SeatLeft, new[] { seats[1] },
                sentAt, out body, out refusal));
        }

        [Fact]
        public void TheNetworkSummaryIsEscapedSortedByBoundedSchemaAndSignedOverItsCanonicalForm()
        {
            // The match id holds a quote, a backslash and a control character to test escaping; a
            // negative stall count tests clamping.
            var summary = new MatchNetworkSummaryData
            {
                MatchId = "m\"1\\\u0001",
                CapturedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
                ServerCountry = "FR",
                Stalls = -4,
            };
            summary.Peers.Add(new MatchNetworkPeerSummary { Seat = 2, Returns = 1, DepartureReason = "a\nb" });
            summary.Peers.Add(new MatchNetworkPeerSummary { Seat = 0 });
            string canonical = Encoding.UTF8.GetString(MatchNetworkSummaryCanonicalizer.SerializeCanonical(summary));
            Assert.StartsWith("{\"match_id\":\"m\\\"1\\\\\\u0001\",\"schema_version\":2,\"captured_at\":\"2026-01-02T03:04:05.000000Z\","
                + "\"server_version\":\"\",\"protocol_version\":0,\"content_release\":null,", canonical);
            // An end reason that was never set is written as "other".
            Assert.Contains("\"server_country\":\"FR\",\"server_city\":null,\"end_reason\":\"other\",", canonical);
            // An unmeasured percentile is null; a negative count is written as zero.
            Assert.Contains(",\"frames\":0,\"frame_us_p50\":null,", canonical);
            Assert.Contains(",\"stalls\":0,", canonical);
            Assert.True(canonical.IndexOf("{\"seat\":0,", StringComparison.Ordinal) < canonical.IndexOf("{\"seat\":2,", StringComparison.Ordinal));
            // The newline in the departure reason is escaped as \n, and one return makes
            // "returned" true.
            Assert.Contains("\"departure_reason\":\"a\\nb\",\"departure_at_s\":null,\"bot_takeover\":false,\"absences\":0,\"returns\":1,\"returned\":true,",
                canonical);

            // The legacy schema leaves out the returns fields, so each peer object ends at
            // bot_takeover.
            summary.SchemaVersion = MatchNetworkSummaryData.LegacySchemaVersion;
            string legacy = Encoding.UTF8.GetString(MatchNetworkSummaryCanonicalizer.SerializeCanonical(summary));
            Assert.DoesNotContain("\"returns\"", legacy);
            Assert.EndsWith("\"bot_takeover\":false}]}", legacy);
            // The envelope is signed over the legacy canonical form, because the schema version in
            // force at signing is legacy.
            AttestedMatchEnvelope envelope = MatchNetworkSummaryCanonicalizer.CreateEnvelope(summary, Secret);
            Assert.Equal(legacy.Substring(0, legacy.Length - 1) + ",\"attestation\":{\"version\":\"hmac-sha256-v2\",\"signature\":\""
                + Hmac(legacy) + "\"}}", Encoding.UTF8.GetString(envelope.CopyHttpBodyUtf8()));

            // An empty secret makes CreateEnvelope throw ArgumentException.
            Assert.Throws<ArgumentException>(() => MatchNetworkSummaryCanonicalizer.CreateEnvelope(summary, Array.Empty<byte>()));
            // Schema version 3 is refused with a message that starts with the rule name.
            summary.SchemaVersion = 3;
            Assert.StartsWith("match-network-schema-version",
                Assert.Throws<ArgumentException>(() => MatchNetworkSummaryCanonicalizer.SerializeCanonical(summary)).Message);
            summary.SchemaVersion = MatchNetworkSummaryData.CurrentSchemaVersion;
            // With seats 0 and 2 already present, adding seats 3 through MaximumPeers + 1 makes
            // MaximumPeers + 1 peers, one over the limit.
            for (int seat = 3; seat <= MatchNetworkSummaryCanonicalizer.MaximumPeers + 1; seat++)
            {
                summary.Peers.Add(new MatchNetworkPeerSummary { Seat = seat });
            }
            Assert.StartsWith("match-network-peers-too-many",
                Assert.Throws<ArgumentException>(() => MatchNetworkSummaryCanonicalizer.SerializeCanonical(summary)).Message);
        }
    }
}
