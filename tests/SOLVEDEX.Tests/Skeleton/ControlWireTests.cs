/*
 * Round-trips the small control messages and checks what each one refuses. For each message, the
 * test writes it, reads it back through Payload and compares, then builds short or bad payloads
 * with Bytes and expects a named refusal string. Readers and writers use Temp allocations. Some
 * messages depend on the actor count, so the same count is passed to both the writer and the
 * reader.
 */
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The small control messages between a client and the server, each read back and refused at its edge.</summary>
    public class ControlWireTests
    {
        /// <summary>
        /// Reads the first byte and checks it is the message type. The reader is returned
        /// positioned at the payload, which is what each TryRead expects.
        /// </summary>
        private static DataStreamReader Payload(DataStreamWriter writer, byte messageType)
        {
            var reader = new DataStreamReader(writer.AsNativeArray());
            Assert.Equal(messageType, reader.ReadByte());
            return reader;
        }

        /// <summary>
        /// Builds a bare payload with no type byte, matching what Payload leaves for TryRead.
        /// </summary>
        private static DataStreamReader Bytes(params byte[] bytes)
        {
            return new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
        }

        [Fact]
        public void CapabilitiesIntentAndNoticeRoundTripAndRefuseWhatTheyDoNotKnow()
        {
            var writer = new DataStreamWriter(16, Allocator.Temp);
            // Resolve(false, true) is expected to produce exactly the ExactSelfRequired bit.
            ClientCapabilitiesWireV28.Write(ref writer, ClientCapabilitiesWireV28.Resolve(false, true));
            var reader = Payload(writer, ClientCapabilitiesWireV28.MessageType);
            Assert.True(ClientCapabilitiesWireV28.TryRead(ref reader, out uint capabilities, out string refusal), refusal);
            Assert.Equal(ClientCapabilitiesWireV28.ExactSelfRequired, capabilities);
            // A payload that starts with 2 is refused as an unknown capabilities version.
            reader = Bytes(2, 1, 0, 0, 0);
            Assert.False(ClientCapabilitiesWireV28.TryRead(ref reader, out _, out refusal));
            Assert.Equal("client_capabilities_version_unknown", refusal);

            writer = new DataStreamWriter(4, Allocator.Temp);
            // ClaimVictory writes, while TryWrite refuses None.
            Assert.True(ClientIntentWireV28.TryWrite(ref writer, ClientIntentCode.ClaimVictory));
            Assert.False(ClientIntentWireV28.TryWrite(ref writer, ClientIntentCode.None));
            reader = Payload(writer, ClientIntentWireV28.MessageType);
            Assert.True(ClientIntentWireV28.TryRead(ref reader, out ClientIntentCode intent, out refusal), refusal);
            Assert.Equal(ClientIntentCode.ClaimVictory, intent);
            // A code byte of 0 is refused, and the intent comes back as None.
            reader = Bytes(0);
            Assert.False(ClientIntentWireV28.TryRead(ref reader, out intent, out refusal));
            Assert.Equal("client_intent_code_unknown", refusal);
            Assert.Equal(ClientIntentCode.None, intent);
            // Decoding two bytes as an intent leaves one byte over, which is refused as trailing.
            Assert.False(ClientIntentWireV28.TryDecode(new byte[] { 1, 2 }, 0, 2, out _, out refusal));
            Assert.Equal("client_intent_trailing_bytes", refusal);

            writer = new DataStreamWriter(4, Allocator.Temp);
            Assert.True(ServerNoticeWireV28.TryWrite(ref writer, ServerNoticeCode.AbsencePronounced));
            reader = Payload(writer, ServerNoticeWireV28.MessageType);
            Assert.True(ServerNoticeWireV28.TryRead(ref reader, out ServerNoticeCode notice, out refusal), refusal);
            Assert.Equal(ServerNoticeCode.AbsencePronounced, notice);
            // A notice code byte of 6 is refused as unknown.
            reader = Bytes(6);
            Assert.False(ServerNoticeWireV28.TryRead(ref reader, out _, out refusal));
            Assert.Equal("server_notice_code_unknown", refusal);
        }

        [Fact]
        public void RejoinAcceptedHandbackAndInviteRoundTripAndRefuseSeatsOutsideTheRoster()
        {
            var writer = new DataStreamWriter(64, Allocator.Temp);
            // Seats run below the actor count: seat 2 of 3 writes, seat 3 of 3 is refused.
            Assert.True(RejoinAcceptedWireV28.TryWrite(ref writer, 2, 3, true));
            Assert.False(RejoinAcceptedWireV28.TryWrite(ref writer, 3, 3, true));
            var reader = Payload(writer, RejoinAcceptedWireV28.MessageType);
            Assert.True(RejoinAcceptedWireV28.TryRead(ref reader, out RejoinAcceptedV28 accepted, out string refusal), refusal);
            Assert.Equal(2, accepted.Seat);
            Assert.Equal(3, accepted.ActorCount);
            Assert.True(accepted.Matchmade);

            // With 2 actors, mask 0x03 covers seats 0 and 1, including seat 1's own bit.
            var handback = new SeatHandbackV28 { Seat = 1, AckTick = 4000u, Anchor = 3990u, BotMask = 0x03 };
            writer = new DataStreamWriter(64, Allocator.Temp);
            Assert.True(SeatHandbackWireV28.TryWrite(ref writer, handback, 2));
            reader = Payload(writer, SeatHandbackWireV28.MessageType);
            Assert.True(SeatHandbackWireV28.TryRead(ref reader, 2, out SeatHandbackV28 back, out refusal), refusal);
            Assert.Equal(handback, back);
            handback.BotMask = 0x01;
            // 0x01 lacks seat 1's own bit.
            Assert.Equal("seat_handback_own_bit_missing", SeatHandbackWireV28.DescribeViolation(handback, 2));
            handback.BotMask = 0x06;
            // 0x06 sets bit 2, past the 2-actor roster.
            Assert.Equal("seat_handback_mask_out_of_roster", SeatHandbackWireV28.DescribeViolation(handback, 2));

            // Two packed scores for two actors, and a winner slot of -1.
            var invite = new RejoinInviteV28
            {
                RoundNumber = 4, Epoch = 9u, BotMask = 0x02, WinnerSlot = -1,
                PackedScores = new[] { OnlineScorePenaltyWireV21.Pack(3, 0, 0), OnlineScorePenaltyWireV21.Pack(1, 1, 0) }
            };
            writer = new DataStreamWriter(64, Allocator.Temp);
            Assert.True(RejoinInviteWireV28.TryWrite(ref writer, invite, 2));
            // The written size must equal MessageBytes for 2 actors.
            Assert.Equal(RejoinInviteWireV28.MessageBytes(2), writer.Length);
            reader = Payload(writer, RejoinInviteWireV28.MessageType);
            Assert.True(RejoinInviteWireV28.TryRead(ref reader, 2, out RejoinInviteV28 read, out refusal), refusal);
            Assert.Equal(invite.PackedScores, read.PackedScores);
            Assert.Equal(9u, read.Epoch);
            byte[] bytes = writer.AsNativeArray().ToArray();
            // Decoding from offset 1 past the type byte, one byte short of the payload, gives
            // truncated.
            Assert.False(RejoinInviteWireV28.TryDecode(bytes, 1, bytes.Length - 2, 2, out _, out refusal));
            Assert.Equal("rejoin_invite_truncated", refusal);
            // A nonzero rematch epoch is refused on an invite.
            invite.RematchEpoch = 1u;
            Assert.Equal("rejoin_invite_rematch_not_allowed", RejoinInviteWireV28.DescribeViolation(invite, 2));
        }

        [Fact]
        public void FeedbackLevelTransitionAndAwardsRoundTripAndRefuseMalformedPayloads()
        {
            // The flags carry the cushion-at-floor bit plus an input redundancy of 3. Both are
            // expected back through the read value's properties.
            var feedback = new PlayableOnlineQualityFeedbackV15
            {
                SnapshotLossBasisPoints = 250, UnderrunFrames = 3, ArrivalJitterP95Milliseconds = 18, BurstLossP95 = 2,
                Flags = PlayableOnlineQualityFeedbackWireV15.EncodeInputRedundancy(PlayableOnlineQualityFeedbackWireV15.CushionAtFloorFlag, 3)
            };
            var writer = new DataStreamWriter(PlayableOnlineQualityFeedbackWireV15.FeedbackBytes, Allocator.Temp);
            PlayableOnlineQualityFeedbackWireV15.Write(ref writer, feedback);
            // This reader starts at the writer's first byte instead of going through Payload.
            var reader = new DataStreamReader(writer.AsNativeArray());
            Assert.True(PlayableOnlineQualityFeedbackWireV15.TryRead(ref reader, out PlayableOnlineQualityFeedbackV15 read));
            Assert.Equal(feedback, read);
            Assert.Equal(3, read.InputRedundancy);
            Assert.True(read.PresentationCushionAtFloor);
            // 0x2711 is 10001 basis points, above 10000, so the payload is refused.
            reader = Bytes(0x11, 0x27, 0, 0, 0, 0, 0, 0); // 10001 basis points
            Assert.False(PlayableOnlineQualityFeedbackWireV15.TryRead(ref reader, out _));

            var transition = new PlayableOnlineLevelTransitionFrameV15 { Epoch = 5u, RoundNumber = 2, MapId = 7, RoundSeed = 0xdeadbeefu };
            writer = new DataStreamWriter(PlayableOnlineLevelTransitionWireV15.PacketBytes, Allocator.Temp);
            PlayableOnlineLevelTransitionWireV15.Write(ref writer, transition);
            reader = Payload(writer, PlayableOnlineLevelTransitionWireV15.MessageType);
            Assert.True(PlayableOnlineLevelTransitionWireV15.TryReadPayload(ref reader, out PlayableOnlineLevelTransitionFrameV15 next));
            Assert.Equal(transition, next);
            // A payload one byte shorter than PayloadBytes is refused.
            reader = Bytes(new byte[PlayableOnlineLevelTransitionWireV15.PayloadBytes - 1]);
            Assert.False(PlayableOnlineLevelTransitionWireV15.TryReadPayload(ref reader, out _));

            // Awards are checked when the frame is created. This list for 2 actors is accepted,
            // and its packet is sized by PacketBytes(2).
            Assert.True(PlayableOnlineMatchAwardWireV19.TryCreate(12u, 2, new byte[] { 5, 63, 0, 1, 0, 0 }, out PlayableOnlineMatchAwardFrameV19 awards));
            Assert.False(PlayableOnlineMatchAwardWireV19.TryCreate(12u, 2, new byte[] { 5, 0, 9, 0, 0, 0 }, out _)); // a gap before an award
            writer = new DataStreamWriter(PlayableOnlineMatchAwardWireV19.PacketBytes(2), Allocator.Temp);
            PlayableOnlineMatchAwardWireV19.Write(ref writer, awards);
            reader = Payload(writer, PlayableOnlineMatchAwardWireV19.MessageType);
            Assert.True(PlayableOnlineMatchAwardWireV19.TryReadPayload(ref reader, 2, out PlayableOnlineMatchAwardFrameV19 got));
            Assert.Equal(awards.AwardIds, got.AwardIds);
            Assert.Equal(12u, got.MatchEventId);
            // The same bytes read for 3 actors are refused, since they were written for 2.
            reader = Payload(writer, PlayableOnlineMatchAwardWireV19.MessageType);
            Assert.False(PlayableOnlineMatchAwardWireV19.TryReadPayload(ref reader, 3, out _));
        }
    }
}
