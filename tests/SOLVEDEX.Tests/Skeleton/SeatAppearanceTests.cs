/*
 * Builds seat appearances and rewards through their TryCreate factories, then round-trips them
 * through the wire codecs and the JSON readers, asserting the exact refusal strings on failure.
 * The schema 1/2 wire form and the schema 5 form with rewards, face and disc each have a case, and
 * a disc needs a face at encode time. The client stores are static and shared, so the class sits
 * in the "OnlineSeatStores" collection, which keeps xUnit from running it in parallel with other
 * classes in that collection. The store case clears both stores before and after its work.
 */
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>Seat appearances (schema 1/2 wire, schema 3–5 with rewards, face and disc, the JSON blocks) and the client's stores.</summary>
    [Collection("OnlineSeatStores")]
    public class SeatAppearanceTests
    {
        /// <summary>
        /// Sixty-four characters, the length of a hex SHA-256 digest, used wherever a package hash
        /// is expected.
        /// </summary>
        private static readonly string Sha = new string('a', 64);

        /// <summary>
        /// If TryCreate refuses, the assertion fails with the refusal string as its message. The
        /// fixed slots are a catalogue hat, a generated item, an empty slot and a catalogue
        /// boomerang, all with default placement.
        /// </summary>
        internal static SeatAppearanceV27 Appearance(byte schema, int seat, uint revision)
        {
            Assert.True(SeatAppearanceV27.TryCreate(schema, seat, revision, "frog", "body01", Sha,
                SeatAppearanceSlotV27.DuCatalogue("hat.top"), SeatAppearanceSlotV27.Genere("gen01", Sha),
                SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.DuCatalogue("boom.red"),
                CosmeticPlacement.Defaut, CosmeticPlacement.Defaut, CosmeticPlacement.Defaut,
                out SeatAppearanceV27 appearance, out string refus), refus);
            return appearance;
        }

        internal static SeatRewardsV29 Rewards()
        {
            // Null entries leave positions empty. The arrays have lengths 5, 5, 1 and 8, and
            // position matters in each.
            Assert.True(SeatRewardsV29.TryCreate(new[] { "icon.star", null, null, "title.ace", null },
                new[] { null, "trail.fire", null, null, null }, new[] { "face.cat" },
                new[] { "emote.wave", null, null, null, null, null, null, "emote.laugh" },
                out SeatRewardsV29 rewards, out string refus), refus);
            return rewards;
        }

        [Fact]
        public void AnAppearanceRoundTripsOnTheWireAndAGeneratedBoomerangIsRefused()
        {
            SeatAppearanceV27 sent = Appearance(1, 2, 7u);
            var writer = new DataStreamWriter(SeatAppearanceWireV27.MaximumMessageBytes, Allocator.Temp);
            // The writer puts the message type 31 first, which is why the reader takes one byte
            // before TryRead.
            Assert.True(SeatAppearanceWireV27.TryWrite(ref writer, 31, sent, out int octets, out string refus), refus);
            var reader = new DataStreamReader(writer.AsNativeArray());
            Assert.Equal(31, reader.ReadByte());
            Assert.True(SeatAppearanceWireV27.TryRead(ref reader, out SeatAppearanceV27 got, out refus), refus);
            Assert.True(sent.MemeOctetsQue(got));
            Assert.Equal(SeatAppearanceWireV27.DigestHex(sent), SeatAppearanceWireV27.DigestHex(got));
            // The generated item from the second slot reads back under EmplacementLunettes with
            // its id intact.
            Assert.Equal("gen01", got.Emplacement(SeatAppearanceV27.EmplacementLunettes).Id);

            // A generated item is refused in the boomerang slot, and the refusal names that slot.
            Assert.False(SeatAppearanceV27.TryCreate(2, 1u, null, null, null, SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Vide,
                SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Genere("gen02", Sha), out _, out refus));
            Assert.Equal("seat_appearance_generated_slot_refused:boomerangs", refus);
            byte[] bytes = writer.AsNativeArray().ToArray();
            // Decoding from offset 1 skips the type byte, and a length one short of the payload
            // must be refused as truncated.
            Assert.False(SeatAppearanceWireV27.TryDecode(bytes, 1, bytes.Length - 2, out _, out refus));
            Assert.StartsWith("seat_appearance_truncated", refus);
        }

        [Fact]
        public void ASchemaFiveAppearanceCarriesRewardsFaceAndDiscAndADiscNeedsAFace()
        {
            // Fifteen values fill the face: three elements of five values each, the same shape as
            // the JSON blocks below.
            Assert.True(ReglagesDuVisageV30.TryCreate(new[] { 1, 10, -20, 30, 45, 1, -10, -20, 30, -45, 0, 0, 5, 0, 0 },
                out ReglagesDuVisageV30 face, out string refus), refus);
            Assert.True(Rewards().AvecLeVisage(face).TryAvecLeDisque("disc.gold", out SeatRewardsV29 rewards, out refus), refus);
            Assert.True(SeatAppearanceV29.TryCreate(Appearance(2, 1, 4u), rewards, out SeatAppearanceV29 sent, out refus), refus);
            Assert.Equal(5, sent.SchemaVersion);

            Assert.True(SeatAppearanceWireV29.TryEncode(sent, out byte[] canonical, out refus), refus);
            Assert.True(SeatAppearanceWireV29.TryDecode(canonical, 0, canonical.Length, out SeatAppearanceV29 got, out refus), refus);
            Assert.True(sent.MemeOctetsQue(got));
            Assert.Equal(face, got.Recompenses.Visage);
            Assert.Equal("disc.gold", got.Recompenses.SkinDeDisque);

            // Rewards with a disc but no face can still be built into an appearance; the refusal
            // comes only when encoding.
            Assert.True(Rewards().TryAvecLeDisque("disc.gold", out SeatRewardsV29 faceless, out refus), refus);
            Assert.True(SeatAppearanceV29.TryCreate(Appearance(2, 1, 4u), faceless, out sent, out refus), refus);
            Assert.False(SeatAppearanceWireV29.TryEncode(sent, out _, out refus));
            Assert.Equal("seat_appearance_disc_without_face", refus);
        }

        [Fact]
        public void TheClientPublishesRewardsOnlyOnceBothPartsAndTheirAppearanceArrived()
        {
            // The stores are static, so they are cleared here and again at the end to keep other
            // cases from seeing this state.
            OnlineSeatApparences.Clear();
            OnlineSeatRecompenses.Clear();
            SeatRewardsV29 rewards = Rewards();
            Assert.True(SeatAppearanceWireV29.TryEncodeRewardsPayload(1, 4u, rewards, "Alice", out byte[] visible, out string refus), refus);
            Assert.True(SeatAppearanceWireV29.TryEncodeWheelPayload(1, 4u, rewards, out byte[] wheel, out refus), refus);
            // Only the visible part carries the seat name, so encoding a name on the wheel part is
            // refused.
            Assert.False(SeatAppearanceWireV29.TryEncodePartPayload(PartieDesRecompensesV29.Roue, 1, 4u, rewards, "Alice", out _, out refus));
            Assert.Equal("seat_rewards_name_on_wheel", refus);

            Assert.True(SeatAppearanceWireV29.TryDecodeRewardsPayload(visible, 0, visible.Length, out SeatRewardsPartV29 first, out refus), refus);
            Assert.Equal("Alice", first.NomDuSiege);
            Assert.True(SeatAppearanceWireV29.TryDecodeWheelPayload(wheel, 0, wheel.Length, out SeatRewardsPartV29 second, out refus), refus);
            // A wheel payload one byte short must not decode.
            Assert.False(SeatAppearanceWireV29.TryDecodeWheelPayload(wheel, 0, wheel.Length - 1, out _, out refus));

            // Each part waits: the first for its twin, the second for the appearance of the same
            // seat and revision. Until then Get returns null.
            Assert.False(OnlineSeatRecompenses.RecevoirUnePartieDuFil(first, out refus));
            Assert.Equal("en-attente-de-sa-jumelle", refus);
            Assert.False(OnlineSeatRecompenses.RecevoirUnePartieDuFil(second, out refus));
            Assert.Equal("en-attente-de-l-apparence", refus);
            Assert.Null(OnlineSeatRecompenses.Get(1));

            // Publishing seat 1's revision-4 appearance releases the waiting rewards. Publishing
            // the same revision again is refused as not higher.
            Assert.True(OnlineSeatApparences.PublierDepuisLeFil(Appearance(2, 1, 4u), out refus), refus);
            Assert.False(OnlineSeatApparences.PublierDepuisLeFil(Appearance(2, 1, 4u), out refus));
            Assert.Equal("revision-non-superieure", refus);
            Assert.True(OnlineSeatRecompenses.ApparencePubliee(1, 4u));
            Assert.True(rewards.MemesClesQue(OnlineSeatRecompenses.Get(1)));
            // Only seat 1 is published, so the mask is bit 1, 0x02.
            Assert.Equal(0x02, OnlineSeatRecompenses.MasquePublie);

            // Once the backend has published, wire publication is refused even at the higher
            // revision 6.
            OnlineSeatApparences.PublierDepuisLeBackend(new SeatAppearanceV27[] { null, Appearance(2, 1, 5u) });
            Assert.False(OnlineSeatApparences.PublierDepuisLeFil(Appearance(2, 1, 6u), out refus));
            Assert.Equal("backend-fait-autorite", refus);
            OnlineSeatApparences.Clear();
            OnlineSeatRecompenses.Clear();
        }

        [Fact]
        public void TheInviteJsonBlocksReadTheFaceAndDiscAndRefuseABadShape()
        {
            // Each face element is an array of five integers, and the disc block holds a skin id.
            const string Seat = "{\"face\":{\"left_eye\":[1,10,-20,30,45],\"right_eye\":[1,-10,-20,30,-45],\"mouth\":[0,0,5,0,0]},"
                + "\"disc\":{\"skin\":\"disc.gold\"}}";
            Assert.True(SolvedexJsonStrict.TryParse(Seat, out SolvedexJsonValue seat, out string reason), reason);
            string valueRefusal = null;
            // A shape problem is the return value, while a value problem is written to the ref
            // argument. Both are null here.
            Assert.Null(SeatFaceJsonV30.LireLaForme(seat, out ReglagesDuVisageV30 face, ref valueRefusal));
            Assert.Null(SeatDiscJsonV32.LireLaForme(seat, out string skin, ref valueRefusal));
            Assert.Null(valueRefusal);
            Assert.Equal(-45, face.Valeur(ReglagesDuVisageV30.ElementOeilDroit, ReglagesDuVisageV30.AxeRotation));
            Assert.Equal("disc.gold", skin);

            // A four-value left eye breaks the face shape. A null skin plus an unknown key breaks
            // the disc shape.
            Assert.True(SolvedexJsonStrict.TryParse("{\"face\":{\"left_eye\":[1,2,3,4],\"right_eye\":[0,0,0,0,0],\"mouth\":[0,0,0,0,0]},"
                + "\"disc\":{\"skin\":null,\"x\":1}}", out seat, out reason), reason);
            Assert.Equal(SeatFaceJsonV30.RefusDeForme, SeatFaceJsonV30.LireLaForme(seat, out face, ref valueRefusal));
            Assert.Equal(SeatDiscJsonV32.RefusDeForme, SeatDiscJsonV32.LireLaForme(seat, out skin, ref valueRefusal));
            // When the shape is refused, the face out value is the default.
            Assert.True(face.EstDefaut);

            Assert.True(SolvedexJsonStrict.TryParse("{\"face\":{\"left_eye\":[1,200,0,0,0],\"right_eye\":[0,0,0,0,0],\"mouth\":[0,0,0,0,0]}}",
                out seat, out reason), reason);
            // 200 is out of range but the shape is sound, so the method returns null and reports
            // the field, left_eye.x, through valueRefusal.
            Assert.Null(SeatFaceJsonV30.LireLaForme(seat, out face, ref valueRefusal));
            Assert.Equal("seat_appearance_face_value_out_of_range:left_eye.x", valueRefusal);
        }
    }
}
