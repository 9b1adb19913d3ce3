/*
 * Round-trips the lobby's seat messages through their writers and readers, and checks each named
 * refusal for bad input. Every writer puts a message-type byte first, and the Payload helper
 * consumes it before the message's own reader runs. Where a codec has a measure or message-size
 * constant, the written length must equal it. The cases cover seat names and accounts, a matchmade
 * loadout with a generated character, the matchmade presentation with its deadline, and match
 * tuning with its flags and version.
 */
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The lobby's seat messages: names and accounts, loadouts, the matchmade presentation and the match tuning.</summary>
    public class SeatWireTests
    {
        /// <summary>
        /// An account is the "solvedex_" prefix followed by 32 hex digits; the same tail with
        /// another prefix is rejected.
        /// </summary>
        private const string Account = "solvedex_0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Checks the message-type byte and returns the reader positioned at the payload.
        /// </summary>
        private static DataStreamReader Payload(DataStreamWriter writer, byte messageType)
        {
            var reader = new DataStreamReader(writer.AsNativeArray());
            Assert.Equal(messageType, reader.ReadByte());
            return reader;
        }

        [Fact]
        public void SeatNamesAndAccountsRoundTripAndANameOnAnEmptySeatIsRefused()
        {
            Assert.True(CustomSeatNamesWireV27.EstUnCompte(Account));
            Assert.False(CustomSeatNamesWireV27.EstUnCompte("bbb_0123456789abcdef0123456789abcdef"));

            // Seats 0–2 are occupied (0x07). Seat 1 is occupied but has no name, and only seat 0
            // has an account.
            var noms = new[] { "Alice", null, "Bob", null, null, null };
            var comptes = new[] { Account, null, null, null, null, null };
            var writer = new DataStreamWriter(CustomSeatNamesWireV27.MaximumMessageOctets, Allocator.Temp);
            Assert.True(CustomSeatNamesWireV27.TryWrite(ref writer, 30, 0x07, noms, comptes, out int octets, out string refus), refus);
            Assert.Equal(writer.Length, octets);

            var reader = Payload(writer, 30);
            Assert.True(CustomSeatNamesWireV27.TryRead(ref reader, out byte occupation, out string[] lus, out string[] comptesLus, out refus), refus);
            Assert.Equal(0x07, occupation);
            Assert.Equal(noms, lus);
            Assert.Equal(comptes, comptesLus);

            // With only seat 0 occupied (0x01), Bob's name on seat 2 is refused.
            Assert.False(CustomSeatNamesWireV27.TryEncode(0x01, noms, null, out _, out refus));
            Assert.Equal("seat_names_name_on_empty_seat", refus);
            // The buffer ends before the name is complete, so the refusal names the name field.
            Assert.False(CustomSeatNamesWireV27.TryDecode(new byte[] { 0x01, 0x01, 0x00, 5, (byte)'A' }, 0, 5, out _, out _, out _, out refus));
            Assert.Equal("seat_names_truncated:name", refus);
        }

        [Fact]
        public void ASeatLoadoutRoundTripsAndAHalfServedCharacterIsRefused()
        {
            MatchmadeSeatLoadoutV26 loadout = MatchmadeSeatLoadoutV26.Nu;
            loadout.CreatureSlug = "frog";
            loadout.Hats = "hat.top";
            // A character id with a package hash makes a generated character, which
            // HasGeneratedCharacter reports after the round trip.
            loadout.CharacterId = "chr_0a1b";
            loadout.PackageSha256 = new string('c', 64);
            var writer = new DataStreamWriter(MatchmadeSeatLoadoutWireV26.MaximumMessageBytes, Allocator.Temp);
            Assert.True(MatchmadeSeatLoadoutWireV26.TryWrite(ref writer, 27, 4, loadout, out string refus), refus);
            Assert.Equal(MatchmadeSeatLoadoutWireV26.MeasureBytes(loadout), writer.Length);

            var reader = Payload(writer, 27);
            Assert.True(MatchmadeSeatLoadoutWireV26.TryRead(ref reader, out int seat, out MatchmadeSeatLoadoutV26 lu, out refus), refus);
            Assert.Equal(4, seat);
            Assert.Equal(loadout, lu);
            Assert.True(lu.HasGeneratedCharacter);

            // An id without its hash is refused as half served.
            loadout.PackageSha256 = string.Empty;
            Assert.False(MatchmadeSeatLoadoutWireV26.TryWrite(ref writer, 27, 4, loadout, out refus));
            Assert.Equal("loadout-character-half-served", refus);
        }

        [Fact]
        public void ThePresentationRoundTripsAndADeadlineBeforeNowIsRefused()
        {
            var seats = new[]
            {
                new MatchmadePresentationSeatV25 { CastIndex = 3, DisplayName = "Alice" },
                new MatchmadePresentationSeatV25 { CastIndex = 0, DisplayName = "Bot Émile" }
            };
            var writer = new DataStreamWriter(MatchmadePresentationWireV25.MaximumMessageBytes, Allocator.Temp);
            // With now at 1000 and the deadline at 6000, the reader reports 5000 ms remaining.
            Assert.True(MatchmadePresentationWireV25.TryWrite(ref writer, 24, 1000L, 6000L, seats, out string refus), refus);
            Assert.Equal(MatchmadePresentationWireV25.MeasureBytes(seats), writer.Length);

            var reader = Payload(writer, 24);
            Assert.True(MatchmadePresentationWireV25.TryRead(ref reader, out MatchmadePresentationV25 lue, out refus), refus);
            Assert.Equal(5000L, lue.RemainingMilliseconds);
            // A non-ASCII display name survives the round trip.
            Assert.Equal("Bot Émile", lue.Seats[1].DisplayName);
            Assert.Equal(3, lue.Seats[0].CastIndex);

            // Swapping the two times puts the deadline before now.
            Assert.False(MatchmadePresentationWireV25.TryWrite(ref writer, 24, 6000L, 1000L, seats, out refus));
            Assert.Equal("presentation-deadline-before-now", refus);
        }

        [Fact]
        public void MatchTuningRoundTripsAndRefusesUnknownFlagsAndVersions()
        {
            // The tuning holds two flags and the values 3, 8 and 513; FractionalCushion stays off.
            Assert.True(MatchTuningV28.TryCreate(MatchTuningV28.LocalPathEchoFlag | MatchTuningV28.ExactSelfForAllFlag,
                3, 8, 513, out MatchTuningV28 tuning, out string refus), refus);
            var writer = new DataStreamWriter(MatchTuningWireV28.MessageBytes, Allocator.Temp);
            Assert.True(MatchTuningWireV28.TryWrite(ref writer, tuning));
            var reader = Payload(writer, MatchTuningWireV28.MessageType);
            Assert.True(MatchTuningWireV28.TryRead(ref reader, out MatchTuningV28 lu, out refus), refus);
            Assert.Equal(tuning, lu);
            Assert.True(lu.LocalPathEcho && lu.ExactSelfForAll && !lu.FractionalCushion);

            byte[] bytes = MatchTuningWireV28.Encode(tuning);
            // Setting the top bit of byte 4 turns on a reserved flag.
            bytes[4] = 0x80;
            Assert.False(MatchTuningWireV28.TryDecode(bytes, 0, bytes.Length, out _, out refus));
            Assert.Equal("match_tuning_flags_reserved", refus);
            bytes = MatchTuningWireV28.Encode(MatchTuningV28.Base);
            // Byte 0 holds the version, and 2 is unknown.
            bytes[0] = 2;
            Assert.False(MatchTuningWireV28.TryDecode(bytes, 0, bytes.Length, out _, out refus));
            Assert.Equal("match_tuning_version_unknown", refus);
            // These bytes still carry version 2 but are refused as truncated, so length is checked
            // before version.
            Assert.False(MatchTuningWireV28.TryDecode(bytes, 0, bytes.Length - 1, out _, out refus));
            Assert.Equal("match_tuning_truncated", refus);
        }
    }
}
