/*
 * Tests small lobby pieces that need no network: mapping a lobby's close reason to a user message
 * key, watching slot occupancy for a human leaving, reading the match id from a join ticket, and
 * reading the default creature from a JSON body. Each piece is called directly with crafted
 * inputs. The two helpers at the end build tickets of three dot-separated parts: a header and a
 * payload in unpadded base64url, then the signature text as given.
 */
using System;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The lobby's closing reasons, departure watch, join-ticket match id and default creature.</summary>
    public class LobbyPieceTests
    {
        /// <summary>
        /// Lowercase hex follows the mth_ prefix; the refusal test uppercases the same digits to
        /// show that case matters.
        /// </summary>
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";

        [Fact]
        public void ALobbyCloseReasonMapsToTheMessageOfWhatHappenedAndNeverToTheBareReason()
        {
            // Matching ignores case, since "LOBBY-CLOSED-Idle" still maps to the idle message; a
            // reason with no known meaning, or a null one, returns the fallback passed in.
            Assert.Equal(OnlineUserMessages.LobbyInactif, OnlineLobbyClosure.CleDuMessage("lobby-timeout", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyInactif, OnlineLobbyClosure.CleDuMessage("LOBBY-CLOSED-Idle", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyAutresPartis, OnlineLobbyClosure.CleDuMessage("lobby-closed-all-left", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyServeurArrete, OnlineLobbyClosure.CleDuMessage("lobby-closed-server-stopped", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyFerme, OnlineLobbyClosure.CleDuMessage("lobby-closed-admin", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyConnexionPerdue, OnlineLobbyClosure.CleDuMessage("transport-Disconnect", "repli"));
            Assert.Equal(OnlineUserMessages.LobbyConnexionPerdue, OnlineLobbyClosure.CleDuMessage("peer-timeout", "repli"));
            Assert.Equal("repli", OnlineLobbyClosure.CleDuMessage("version-mismatch", "repli"));
            Assert.Equal("repli", OnlineLobbyClosure.CleDuMessage(null, "repli"));

            // CodeDuServeur keeps what follows lobby-closed-, trimmed and lowercased, so
            // "lobby-closed- EMPTY " gives "empty"; a reason without that prefix gives an empty
            // string.
            Assert.Equal("empty", OnlineLobbyClosure.CodeDuServeur("lobby-closed- EMPTY "));
            Assert.Equal(string.Empty, OnlineLobbyClosure.CodeDuServeur("lobby-timeout"));
        }

        [Fact]
        public void AHumanDepartureIsReportedOnceAndOnlyAfterTwoHumansSatTogether()
        {
            var watcher = new LobbyOccupancyWatcher();
            // Occupancy is a bit mask of slots. A lone occupant and an empty lobby report nothing,
            // and three occupied slots dropping to two reports nothing; two dropping to one
            // returns true; the later drop to empty returns false because the departure was
            // already reported.
            Assert.False(watcher.ObserveOccupancy(0b000001));
            Assert.False(watcher.ObserveOccupancy(0b000000));
            Assert.False(watcher.ObserveOccupancy(0b000111));
            Assert.False(watcher.ObserveOccupancy(0b000011));
            Assert.True(watcher.ObserveOccupancy(0b000001));
            Assert.False(watcher.ObserveOccupancy(0b000000));

            // After Reset, slots 5 and 0 together and then slot 0 alone report again, so Reset
            // lets a departure be reported anew.
            watcher.Reset();
            Assert.False(watcher.ObserveOccupancy(0b100000));
            Assert.False(watcher.ObserveOccupancy(0b100001));
            Assert.True(watcher.ObserveOccupancy(0b000001));
            // Bit 6 is rejected with ArgumentOutOfRangeException, while bit 5 was accepted above.
            Assert.Throws<ArgumentOutOfRangeException>(() => watcher.ObserveOccupancy(0b1000001));

            // Only the pair false, true ends the orphaned lobby.
            Assert.True(LobbyOccupancyWatcher.ShouldEndOrphanedLobby(false, true));
            Assert.False(LobbyOccupancyWatcher.ShouldEndOrphanedLobby(true, true));
            Assert.False(LobbyOccupancyWatcher.ShouldEndOrphanedLobby(false, false));
        }

        [Fact]
        public void AJoinTicketYieldsTheBaseMatchIdFromItsUnpaddedUrlSafePayload()
        {
            // This payload encodes to both url-safe characters and lacks one pad; the next lacks two.
            string ticket = Ticket("{\"mid\":\"" + MatchId + "\",\"n\":\"?????>\"}", "sig");
            string matchId;
            Assert.True(JoinTicketMatchIdReader.TryRead(ticket, out matchId));
            Assert.Equal(MatchId, matchId);
            // Unknown fields beside mid do not stop the read.
            Assert.True(JoinTicketMatchIdReader.TryRead(Ticket("{\"mid\":\"" + MatchId + "\",\"x\":1}", "sig"), out matchId));
            Assert.Equal(MatchId, matchId);
        }

        [Fact]
        public void AJoinTicketThatIsTooLongMalformedOrCarriesNoWellFormedMatchIdIsRefused()
        {
            string payload = "{\"mid\":\"" + MatchId + "\"}";
            string head = Ticket(payload, string.Empty);
            string matchId;
            // The whole ticket may be 892 characters: padding the signature to 892 passes and to
            // 893 fails, and a failed read leaves matchId null.
            Assert.True(JoinTicketMatchIdReader.TryRead(head + new string('s', 892 - head.Length), out matchId));
            Assert.False(JoinTicketMatchIdReader.TryRead(head + new string('s', 893 - head.Length), out matchId));
            Assert.Null(matchId);

            Assert.False(JoinTicketMatchIdReader.TryRead(null, out matchId));
            // Two parts with no signature part are refused.
            Assert.False(JoinTicketMatchIdReader.TryRead("h." + Encode(payload), out matchId));
            // abcde is five characters, a length that unpadded base64 can never have, so the
            // payload cannot decode.
            Assert.False(JoinTicketMatchIdReader.TryRead("h.abcde.s", out matchId));
            // ! and $ are outside the base64url alphabet.
            Assert.False(JoinTicketMatchIdReader.TryRead("h.ab!$.s", out matchId));
            // The same id in uppercase hex is refused, so the id check is case-sensitive.
            Assert.False(JoinTicketMatchIdReader.TryRead(Ticket("{\"mid\":\"mth_" + MatchId.Substring(4).ToUpperInvariant() + "\"}", "s"), out matchId));
        }

        [Fact]
        public void TheDefaultCreatureIsReadTrimmedAndAnAbsentFieldKeepsWhatWasKnown()
        {
            string slug, raison;
            // Surrounding spaces are trimmed and raison is empty on success; other fields such as
            // version are ignored.
            Assert.True(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"version\":3,\"default_creature\":\"  renard \"}", out slug, out raison));
            Assert.Equal("renard", slug);
            Assert.Equal(string.Empty, raison);

            // An absent default_creature succeeds with an empty slug rather than failing.
            Assert.True(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"version\":3}", out slug, out raison));
            Assert.Equal(string.Empty, slug);
            // 64 characters is the longest slug accepted; 65 is refused below.
            Assert.True(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":\"" + new string('a', 64) + "\"}", out slug, out raison));
            Assert.Equal(64, slug.Length);
        }

        [Fact]
        public void AMissingOrUnreadableBodyOrAMalformedDefaultCreatureIsRefusedWithItsReason()
        {
            string slug, raison;
            // The refusal reasons tell apart a null body, text that is not a complete JSON object,
            // a value of the wrong type, and a text value that is blank, too long or holds a
            // control character.
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire(null, out slug, out raison));
            Assert.Equal("corps-absent", raison);
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("[\"default_creature\"]", out slug, out raison));
            Assert.Equal("corps-illisible", raison);
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":", out slug, out raison));
            Assert.Equal("corps-illisible", raison);
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":7}", out slug, out raison));
            Assert.Equal("default_creature-pas-un-texte", raison);

            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":\"   \"}", out slug, out raison));
            Assert.Equal("default_creature-mal-forme", raison);
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":\"" + new string('a', 65) + "\"}", out slug, out raison));
            Assert.Equal("default_creature-mal-forme", raison);
            Assert.False(SolvedexLecteurDeCreatureParDefaut.TryLire("{\"default_creature\":\"re\\u0007nard\"}", out slug, out raison));
            Assert.Equal("default_creature-mal-forme", raison);
        }

        static string Ticket(string payloadJson, string signature)
        {
            return Encode("{\"alg\":\"EdDSA\"}") + "." + Encode(payloadJson) + "." + signature;
        }

        static string Encode(string json)
        {
            // Standard base64 with the padding removed and + and / replaced by - and _, which is
            // the unpadded base64url form.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
