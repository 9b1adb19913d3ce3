/*
 * Writes snapshot, event and recording frames and reads them back, checking field values, byte
 * counts and each refusal. Version 28 returns a reject code instead of throwing, and its writer
 * leaves nothing in the buffer when it refuses. Versions 13 and 14 throw on bad input when
 * writing, and their readers return false. The Frame and Death helpers build the shared inputs:
 * two actors, one disc, and a PlayerDied event whose cause goes in StateCode. Disc paging, score
 * packing and the file recording are covered with their bounds.
 */
using System;
using System.IO;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class SnapshotWireTests
    {
        private static PlayableOnlineSnapshotWireFrameV28 Frame()
        {
            // Actor 0 stays default; only actor 1 carries values to compare.
            var actors = new PlayableOnlineSnapshotActorWireV28[2];
            actors[1] = new PlayableOnlineSnapshotActorWireV28
            {
                Position = new Vector2(4.5f, -1.25f), Velocity = new Vector2(2f, 0.5f), RotationDegrees = 90f,
                HeldDiscCount = 1, CharacterVisible = true
            };
            var discs = new PlayableOnlineSnapshotDiscWireV14[1];
            discs[0] = new PlayableOnlineSnapshotDiscWireV14
            {
                EntityId = 7u, OwnerSlot = 1, Movement = 2, Position = new Vector2(1.5f, -2.25f),
                Velocity = new Vector2(3f, 0f), RotationDegrees = 180f, CanBePickedUp = true
            };
            return new PlayableOnlineSnapshotWireFrameV28
            {
                SnapshotTick = 120u, SnapshotSequence = 4u, ServerTick = 121u, GameState = 2, CriticalWatermark = 0u,
                HasMatchBlock = true, RoundNumber = 3, WinnerSlot = -1,
                PackedScores = new[] { PlayableOnlineSnapshotWireV28.PackScoreClamped(2, 1, 0), 0 },
                Actors = actors, Discs = discs, DiscTotalCount = 1, DiscCount = 1,
                Powerups = new PlayableOnlineSnapshotPowerupWireV14[1], Decoys = new PlayableOnlineSnapshotDecoyWireV14[1],
                SelfAckedInputTick = 118u, SelfMotorState = new PlayerMotorState { fixedTick = 117u }
            };
        }

        private static byte[] Write(PlayableOnlineSnapshotWireFrameV28 frame)
        {
            // Each write uses an actor count of 2, and the written length must equal ByteCount for
            // the same frame.
            var writer = new DataStreamWriter(1200, Allocator.Temp);
            Assert.True(PlayableOnlineSnapshotWireV28.TryWrite(ref writer, frame, 2, out var refusal), refusal.ToString());
            Assert.Equal(PlayableOnlineSnapshotWireV28.ByteCount(frame, 2), writer.Length);
            return writer.AsNativeArray().ToArray();
        }

        private static PlayableOnlineSnapshotRejectV28 Read(byte[] bytes, out PlayableOnlineSnapshotWireFrameV28 frame)
        {
            var reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            // Fresh read buffers are passed each time, and the returned code is None when the read
            // succeeds.
            PlayableOnlineSnapshotWireV28.TryRead(ref reader, 2, 0, new PlayableOnlineSnapshotReadBuffersV28(),
                out frame, out var reject);
            return reject;
        }

        [Fact]
        public void ASnapshotFrameReadsBackAsItWasWritten()
        {
            var sent = Frame();
            Assert.Equal(PlayableOnlineSnapshotRejectV28.None, Read(Write(sent), out var got));

            Assert.Equal(sent.SnapshotTick, got.SnapshotTick);
            Assert.Equal(sent.SnapshotSequence, got.SnapshotSequence);
            Assert.Equal(sent.ServerTick, got.ServerTick);
            Assert.Equal(sent.GameState, got.GameState);
            Assert.Equal(3, got.RoundNumber);
            Assert.Equal(sent.PackedScores[0], got.PackedScores[0]);
            Assert.Equal(sent.Actors[1].Position, got.Actors[1].Position);
            Assert.Equal(sent.Actors[1].Velocity, got.Actors[1].Velocity);
            Assert.Equal(90f, got.Actors[1].RotationDegrees);
            Assert.Equal(1, got.Actors[1].HeldDiscCount);
            Assert.True(got.Actors[1].CharacterVisible);
            Assert.Equal(1, got.DiscCount);
            Assert.Equal(sent.Discs[0].EntityId, got.Discs[0].EntityId);
            Assert.Equal(sent.Discs[0].OwnerSlot, got.Discs[0].OwnerSlot);
            Assert.Equal(sent.Discs[0].Position, got.Discs[0].Position);
            Assert.Equal(sent.Discs[0].Velocity, got.Discs[0].Velocity);
            Assert.True(got.Discs[0].CanBePickedUp);
            Assert.Equal(118u, got.SelfAckedInputTick);
            Assert.Equal(117u, got.SelfMotorState.fixedTick);
        }

        [Fact]
        public void ATruncatedOrOutOfRangeSnapshotIsRefusedWithItsReason()
        {
            byte[] bytes = Write(Frame());
            // One byte short is a length reject.
            Assert.Equal(PlayableOnlineSnapshotRejectV28.Length, Read(bytes.AsSpan(0, bytes.Length - 1).ToArray(), out _));

            // One extra zero byte is refused as trailing.
            byte[] trailing = new byte[bytes.Length + 1];
            bytes.CopyTo(trailing, 0);
            Assert.Equal(PlayableOnlineSnapshotRejectV28.TrailingBytes, Read(trailing, out _));

            byte[] badState = (byte[])bytes.Clone();
            badState[13] = PlayableOnlineSnapshotWireV28.MaximumGameState + 1; // type + 3 uint ticks, then the game state
            Assert.Equal(PlayableOnlineSnapshotRejectV28.GameState, Read(badState, out _));

            var winner = Frame();
            winner.WinnerSlot = 2;
            var writer = new DataStreamWriter(1200, Allocator.Temp);
            // A winner slot of 2 is out of range for two actors, so the write is refused and the
            // writer stays empty.
            Assert.False(PlayableOnlineSnapshotWireV28.TryWrite(ref writer, winner, 2, out var refusal));
            Assert.Equal(PlayableOnlineSnapshotRejectV28.MatchWinner, refusal);
            Assert.Equal(0, writer.Length);
        }

        private static PlayableOnlineEventFrame Death(byte cause)
        {
            // Seat 1 scores −1 with one suicide, and StateCode carries the death cause under test.
            return new PlayableOnlineEventFrame
            {
                EventId = 9u, Type = PlayableOnlineEventType.PlayerDied, ServerTick = 300u, SubjectSlot = 1, OtherSlot = 0,
                Scores = new[] { 1, -1 }, Suicides = new byte[] { 0, 1 }, TeamKills = new byte[2], RoundNumber = 2,
                StateCode = cause
            };
        }

        [Fact]
        public void AnEventFrameRoundTripsAndItsDeathCauseIsBounded()
        {
            var writer = new DataStreamWriter(256, Allocator.Temp);
            PlayableOnlineEventProtocolV11.Write(ref writer, Death((byte)OnlineDeathCause.BotFriendlyFire), 2);
            // The payload size depends only on the actor count, here 2.
            Assert.Equal(PlayableOnlineEventProtocolV11.EventPayloadBytes(2), writer.Length);

            var reader = new DataStreamReader(writer.AsNativeArray());
            PlayableOnlineEventFrame got = PlayableOnlineEventProtocolV11.Read(ref reader, 2);
            Assert.Equal(9u, got.EventId);
            Assert.Equal(PlayableOnlineEventType.PlayerDied, got.Type);
            Assert.Equal(new[] { 1, -1 }, got.Scores);
            Assert.Equal(new byte[] { 0, 1 }, got.Suicides);
            Assert.Equal((byte)OnlineDeathCause.BotFriendlyFire, got.StateCode);
            Assert.True(PlayableOnlineEventProtocolV11.IsValidCriticalEvent(got, 2));

            // BotFriendlyFire is accepted as a cause and the next value is not.
            Assert.False(PlayableOnlineEventProtocolV11.IsValidCriticalEvent(Death((byte)(OnlineDeathCause.BotFriendlyFire + 1)), 2));
            Assert.False(PlayableOnlineEventProtocolV11.IsValidAfter(got, 7u, 2));
        }

        [Fact]
        public void DiscPagesAssembleOnlyInOrderAndScoreCellsKeepTheirPenalties()
        {
            // 20 discs in pages of 15 make 2 pages, the second of 20 − 15 = 5.
            Assert.Equal(2, OnlineDiscPaginationPolicy.PageCount(20, 15));
            Assert.Equal(5, OnlineDiscPaginationPolicy.PageSize(20, 1, 15));
            Assert.True(OnlineDiscPaginationPolicy.IsValidPage(0, 0, 0));
            // A page starting at 15 must hold 5 discs, so 6 is invalid; an empty page at 0 with no
            // discs is valid.
            Assert.False(OnlineDiscPaginationPolicy.IsValidPage(20, 15, 6));
            var assembly = new OnlineDiscPageAssembly<uint>(20);
            var head = new uint[15];
            var tail = new uint[] { 16, 17, 18, 19, 20 };
            // A lone tail page for tick 40 is discarded.
            Assert.Equal(OnlineDiscPageAssemblyDisposition.Discarded, assembly.Observe(40u, 20, 15, tail, 5));
            // Tick 41 starts from its head page and completes when its tail arrives, filling all
            // 20 items.
            Assert.Equal(OnlineDiscPageAssemblyDisposition.Incomplete, assembly.Observe(41u, 20, 0, head, 15));
            Assert.Equal(OnlineDiscPageAssemblyDisposition.Complete, assembly.Observe(41u, 20, 15, tail, 5));
            Assert.Equal(20u, assembly.Items[19]);
            // After a discarded page, the last complete tick 41 is carried over at tick 43 but the
            // tick is dropped at 44.
            Assert.Equal(OnlineDiscPagePublication.CarryOverLastComplete, OnlineDiscPageCarryOverPolicy.Resolve(
                OnlineDiscPageAssemblyDisposition.Discarded, true, true, 41u, 43u));
            Assert.Equal(OnlineDiscPagePublication.DropTick, OnlineDiscPageCarryOverPolicy.Resolve(
                OnlineDiscPageAssemblyDisposition.Discarded, true, true, 41u, 44u));

            // With no penalties, the packed value is the net score itself.
            Assert.Equal(-3, OnlineScorePenaltyWireV21.Pack(-3, 0, 0));
            int packed = OnlineScorePenaltyWireV21.Pack(-3, 2, 7);
            Assert.Equal(-3, OnlineScorePenaltyWireV21.UnpackNetScore(packed));
            Assert.Equal(2, OnlineScorePenaltyWireV21.UnpackSuicides(packed));
            Assert.Equal(7, OnlineScorePenaltyWireV21.UnpackTeamKills(packed));
            Assert.True(PlayableOnlineSnapshotWireV28.IsValidPackedScore(packed));
            // Setting 100 in the bits from 16 up makes the packed value invalid.
            Assert.False(PlayableOnlineSnapshotWireV28.IsValidPackedScore(packed | (100 << 16)));
            Assert.Throws<ArgumentOutOfRangeException>(() => OnlineScorePenaltyWireV21.Pack(100, 0, 0));
            // Clamping brings 120 and 150 to 99 and −4 to 0 before packing.
            Assert.Equal(OnlineScorePenaltyWireV21.Pack(99, 99, 0), PlayableOnlineSnapshotWireV28.PackScoreClamped(120, 150, -4));
        }

        [Fact]
        public void ASnapshotRecordingReadsBackItsCompleteCapturesAndRefusesAForeignFile()
        {
            PlayableOnlineSnapshotWireFrameV28 frame = Frame();
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            PlayableOnlineSnapshotRecordingV28.WriteHeader(writer, 2);
            // Two captures for two actors, the first with one disc and the second with none.
            PlayableOnlineSnapshotRecordingV28.WriteCapture(writer, 121u, 2, frame.Actors, 2, frame.Discs, 1, null, 0);
            PlayableOnlineSnapshotRecordingV28.WriteCapture(writer, 122u, 3, frame.Actors, 2, frame.Discs, 0, null, 0);
            // A lone tick with no capture body after it; only the two complete captures are
            // expected back.
            writer.Write(123u);
            writer.Flush();

            stream.Position = 0;
            Assert.True(PlayableOnlineSnapshotRecordingV28.TryRead(stream, out int actors, out var captures));
            Assert.Equal(2, actors);
            Assert.Equal(2, captures.Count);
            Assert.Equal(121u, captures[0].ServerTick);
            Assert.Equal(frame.Actors[1].Position, captures[0].Actors[1].Position);
            Assert.Equal(7u, captures[0].Discs[0].EntityId);
            Assert.Equal(1, captures[0].Discs[0].OwnerSlot);
            Assert.Empty(captures[1].Discs);

            byte[] foreign = stream.ToArray();
            // Flipping the first header byte makes the stream unreadable as a recording.
            foreign[0] ^= 0xFF;
            Assert.False(PlayableOnlineSnapshotRecordingV28.TryRead(new MemoryStream(foreign), out _, out _));
        }

        [Fact]
        public void AVersion13SnapshotFillsItsCountedLengthAndItsSequenceMustNotBeZero()
        {
            var frame = new PlayableOnlineSnapshotWireFrameV13
            {
                SnapshotTick = 50u, SnapshotSequence = 6u, ServerTick = 51u,
                Match = new PlayableOnlineSnapshotMatchWireV13 { GameState = 2, RoundNumber = 3, Score0 = 1, WinnerSlot = -1 },
                Actors = new PlayableOnlineSnapshotActorWireV13[2],
                Discs = new[] { new PlayableOnlineSnapshotDiscWireV13 { EntityId = 7u, OwnerSlot = 1 } }, DiscCount = 1,
                Events = new[] { Death(0) }, EventCount = 1
            };
            var writer = new DataStreamWriter(1200, Allocator.Temp);
            PlayableOnlineSnapshotWireV13.Write(ref writer, frame);
            Assert.Equal(PlayableOnlineSnapshotWireV13.ByteCount(frame), writer.Length);

            byte[] bytes = writer.AsNativeArray().ToArray();
            var reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            Assert.Equal(PlayableOnlineSnapshotWireV13.MessageType, reader.ReadByte());
            Assert.Equal(50u, reader.ReadUInt());
            Assert.True(PlayableOnlineSnapshotProtocolV13.TryReadSequence(ref reader, out uint sequence));
            Assert.Equal(6u, sequence);
            Assert.Equal(51u, reader.ReadUInt());
            // The byte just before the end of the header holds the actor count, 2.
            Assert.Equal(2, bytes[PlayableOnlineSnapshotProtocolV13.HeaderAndActorCountBytes - 1]);
            Assert.Equal(0, bytes[26]); // the winner slot, stored one up so that "none" is zero

            // Bytes 5 to 8 hold the sequence, after the type byte and the four-byte snapshot tick.
            Array.Clear(bytes, 5, 4); // a zero sequence is not a snapshot
            reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            reader.ReadByte();
            reader.ReadUInt();
            Assert.False(PlayableOnlineSnapshotProtocolV13.TryReadSequence(ref reader, out _));

            frame.SnapshotSequence = 0u;
            // The writer throws on a zero sequence, the same value the reader refuses.
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineSnapshotWireV13.Write(ref writer, frame));
            frame.SnapshotSequence = 6u;
            frame.Actors = new PlayableOnlineSnapshotActorWireV13[3];
            // Three actors are refused by a throw as well.
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineSnapshotWireV13.Write(ref writer, frame));
        }

        private static PlayableOnlineSnapshotWireFrameV14 FrameV14()
        {
            var dynamics = new PlayableOnlineDynamicStateWireV14[2];
            // Two dynamic states out of a total of 3 are carried, each moving at 3 units along x.
            for (byte i = 0; i < 2; i++)
                dynamics[i] = new PlayableOnlineDynamicStateWireV14
                {
                    Index = i, Flags = PlayableOnlineDynamicStateFlagsV14.MovingObstacle, Position = new Vector3(i + 1.5f, -2f, 0f),
                    LinearVelocity = new Vector2(3f, 0f)
                };
            return new PlayableOnlineSnapshotWireFrameV14
            {
                SnapshotTick = 80u, SnapshotSequence = 9u, ServerTick = 81u,
                Match = new PlayableOnlineSnapshotMatchWireV14
                {
                    GameState = 2, RoundNumber = 4, Scores = new[] { 2, -1, 0 }, Suicides = new byte[] { 0, 1, 0 }, WinnerSlot = 2,
                    LatestEventId = 12u, LatestCriticalEventId = 11u
                },
                Actors = new PlayableOnlineSnapshotActorWireV14[3], Discs = new PlayableOnlineSnapshotDiscWireV14[0],
                Powerups = new PlayableOnlineSnapshotPowerupWireV14[0], Decoys = new PlayableOnlineSnapshotDecoyWireV14[0],
                Events = new PlayableOnlineEventFrame[0], DynamicTotalCount = 3, DynamicStates = dynamics, DynamicStateCount = 2
            };
        }

        [Fact]
        public void AVersion14SnapshotHeaderAndDynamicFrameReadBackAsWrittenAndAShortPacketIsRefused()
        {
            PlayableOnlineSnapshotWireFrameV14 sent = FrameV14();
            var writer = new DataStreamWriter(1200, Allocator.Temp);
            PlayableOnlineSnapshotWireV14.Write(ref writer, sent);
            Assert.Equal(PlayableOnlineSnapshotWireV14.ByteCount(sent), writer.Length);
            byte[] bytes = writer.AsNativeArray().ToArray();

            var reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            // The header read takes the actor count and an array for the scores, and fills the
            // match block.
            Assert.True(PlayableOnlineSnapshotWireV14.TryReadHeader(ref reader, 3, new int[3], out uint tick, out uint sequence,
                out uint serverTick, out var match));
            Assert.Equal(new uint[] { 80u, 9u, 81u }, new[] { tick, sequence, serverTick });
            Assert.Equal(new[] { 2, -1, 0 }, match.Scores);
            Assert.Equal(new byte[] { 0, 1, 0 }, match.Suicides);
            Assert.Equal(2, match.WinnerSlot);
            Assert.Equal(11u, match.LatestCriticalEventId);
            // three actors, then the empty disc page, powerup, decoy and event blocks
            for (int skip = 0; skip < 3 * PlayableOnlineEventProtocolV11.ActorSnapshotBytes + 6; skip++) reader.ReadByte();
            // The self block's size is the motor and action state sizes plus 4 bytes.
            const int selfBytes = PlayableOnlineEventProtocolV11.SelfMotorStateBytes + PlayableOnlineEventProtocolV11.SelfActionStateBytes + 4;
            var dynamics = new PlayableOnlineDynamicStateWireV14[2];
            // DataStreamReader is a struct, so this copy keeps the position before the dynamic
            // frame for the second attempt.
            var atDynamics = reader;
            Assert.True(PlayableOnlineSnapshotWireV14.TryReadDynamicFrame(ref reader, selfBytes, dynamics, out int total, out int count));
            Assert.Equal(3, total);
            Assert.Equal(2, count);
            Assert.Equal(sent.DynamicStates[1].Position, dynamics[1].Position);
            Assert.Equal(sent.DynamicStates[1].LinearVelocity, dynamics[1].LinearVelocity);
            Assert.False(PlayableOnlineSnapshotWireV14.TryReadDynamicFrame(ref atDynamics, selfBytes - 1, dynamics, out _, out _)); // one byte left over

            reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            // A header read with the wrong actor count fails without consuming any bytes.
            Assert.False(PlayableOnlineSnapshotWireV14.TryReadHeader(ref reader, 2, new int[2], out _, out _, out _, out _));
            Assert.Equal(0, reader.GetBytesRead());
            // A header one byte short of SnapshotHeaderBytes(3) fails.
            byte[] shortHeader = bytes.AsSpan(0, PlayableOnlineEventProtocolV11.SnapshotHeaderBytes(3) - 1).ToArray();
            reader = new DataStreamReader(new NativeArray<byte>(shortHeader, Allocator.Temp));
            Assert.False(PlayableOnlineSnapshotWireV14.TryReadHeader(ref reader, 3, new int[3], out _, out _, out _, out _));
            // A wrong message type fails too.
            bytes[0] = PlayableOnlineSnapshotWireV14.MessageType + 1;
            reader = new DataStreamReader(new NativeArray<byte>(bytes, Allocator.Temp));
            Assert.False(PlayableOnlineSnapshotWireV14.TryReadHeader(ref reader, 3, new int[3], out _, out _, out _, out _));

            // With three actors, winner slot 3 is out of range and the writer throws.
            sent.Match.WinnerSlot = 3;
            Assert.Throws<ArgumentOutOfRangeException>(() => PlayableOnlineSnapshotWireV14.Write(ref writer, sent));
        }
    }
}
