using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// V28 codec for the compact moving world of a playable online snapshot.
/// </summary>
public static class PlayableOnlineSnapshotWireV28
{
    /// <summary>
    /// First byte of every snapshot; TryReadCore rejects any other value with the Type cause before
    /// reading anything else.
    /// </summary>
    public const byte MessageType = 95;
    /// <summary>
    /// One type byte, three 4-byte ticks (snapshot tick, sequence, server tick), one game-state
    /// byte, one flag byte and the 4-byte critical watermark: 1 + 12 + 1 + 1 + 4 = 19.
    /// </summary>
    public const int HeaderBytes = 19;
    public const byte MatchBlockFlag = 1;
    public const byte ExactSelfFlag = 2;
    /// <summary>
    /// Union of MatchBlockFlag and ExactSelfFlag; a header flag byte with any other bit set is
    /// rejected as HeaderFlags.
    /// </summary>
    public const byte KnownHeaderFlags = 3;
    /// <summary>
    /// Round number (4 bytes) plus the winner byte; MatchBlockBytes adds four bytes of packed score
    /// per seat on top.
    /// </summary>
    public const int MatchBlockFixedBytes = 5;
    /// <summary>
    /// Per actor: two 24-bit position components (6), two 16-bit velocity components (4), a 16-bit
    /// rotation (2) and five single bytes for state with held discs, flags, aim power, retrieve
    /// charge and status flags. The optional 8-byte powerup field is counted separately.
    /// </summary>
    public const int ActorBytes = 17;
    /// <summary>
    /// Used only by MatchBlockBytes as the width of one seat's packed score int.
    /// </summary>
    public const int PowerupFieldBytes = 4;
    public const int ActorPowerupFieldBytes = 8;
    /// <summary>
    /// A 4-byte disc powerup plus one byte of powerup state flags, present only when disc flag bit
    /// 64 is set.
    /// </summary>
    public const int DiscPowerupFieldBytes = 5;
    /// <summary>
    /// Total count, page start and page count bytes that open the disc group.
    /// </summary>
    public const int DiscFrameHeaderBytes = 3;
    /// <summary>
    /// Owner byte, flag byte, 6 bytes of position, 4 of velocity and 2 of rotation; the
    /// variable-length id is added on top of this.
    /// </summary>
    public const int DiscFixedBytes = 14;
    /// <summary>
    /// A 4-byte power, 6 bytes of position and one state byte, plus the variable-length id.
    /// </summary>
    public const int PowerupFixedBytes = 11;
    public const int PowerupFrameHeaderBytes = 1;
    /// <summary>
    /// Owner, actor state, flags and held-disc bytes (4), position (6), velocity (4), rotation (2)
    /// and the 4-byte active powerup mask, plus the variable-length id.
    /// </summary>
    public const int DecoyFixedBytes = 20;
    public const int DecoyFrameHeaderBytes = 1;
    public const int EventFrameHeaderBytes = 1;
    /// <summary>
    /// Dynamic total count byte and the byte counting the states in this page.
    /// </summary>
    public const int DynamicFrameHeaderBytes = 2;
    /// <summary>
    /// Index and flags bytes (2), three 24-bit position components (9), rotation (2), two velocity
    /// components (4) and angular velocity (2): 2 + 9 + 2 + 4 + 2 = 19.
    /// </summary>
    public const int DynamicStateBytes = 19;
    public const int MaximumDynamicStatesPerSnapshot = 8;
    /// <summary>
    /// Compact self: motor fixed tick (4), acked input tick (4), sixteen motor flag bits (2), actor
    /// state byte (1) and the 4-byte teleport target disc id that both self forms end with.
    /// </summary>
    public const int SelfCompactBytes = 15;
    /// <summary>
    /// Size of the exact motor layout: twenty-nine 4-byte fields (tick, six Vector2 as twelve
    /// floats, four quaternion floats, ten scalar floats, fallsSaved and contamination flags) make
    /// 116 bytes, plus the actor state byte and the 2-byte flag word.
    /// </summary>
    public const int SelfMotorStateBytes = 119;
    /// <summary>
    /// Four timers (16), lunge direction (8), attacks-left and flag bytes (2) and retrieve charge
    /// (4).
    /// </summary>
    public const int SelfActionStateBytes = 30;
    /// <summary>
    /// Exact self: acked input tick (4) + motor state (119) + action state (30) + teleport target
    /// (4) = 157. TryReadCore requires the bytes left before the self block to equal exactly this
    /// or SelfCompactBytes.
    /// </summary>
    public const int SelfExactBytes = 157;
    /// <summary>
    /// Upper bound for a whole message on both sides: the writer refuses a larger ByteCount and the
    /// reader rejects any buffer longer than this.
    /// </summary>
    public const int MaximumSnapshotPayload = 1200;

    /// <summary>
    /// A 32-bit value needs at most five 7-bit groups; TryReadVarUInt gives up after five bytes.
    /// </summary>
    public const int MaximumVarUIntBytes = 5;

    /// <summary>
    /// Highest GameState byte accepted, inclusive, by both Validate and TryReadCore.
    /// </summary>
    public const byte MaximumGameState = 5;

    /// <summary>
    /// Inclusive upper bound for RoundNumber in the match block, applied on both the write and read
    /// paths.
    /// </summary>
    private const int MaximumRoundNumber = 100000;
    /// <summary>
    /// Actor state travels in three bits but only 0, 1 and 2 are accepted.
    /// </summary>
    private const byte MaximumActorState = 2;
    /// <summary>
    /// Held disc count travels in a 2-bit field of the actor state byte, so a 3 fits on the wire
    /// but is rejected.
    /// </summary>
    private const int MaximumHeldDiscs = 2;
    /// <summary>
    /// Contamination bits outside this mask make an exact self motor state invalid in
    /// IsValidExactMotorState.
    /// </summary>
    public const uint KnownMotorContaminationMask = 134217727u;

    /// <summary>
    /// Size of the optional match block for a seat count; for example 4 seats give 5 + 4 × 4 = 21
    /// bytes.
    /// </summary>
    public static int MatchBlockBytes(int actorCount)
    {
        return MatchBlockFixedBytes + (actorCount * PowerupFieldBytes);
    }

    public static int SelfBytes(bool exactSelf)
    {
        return exactSelf ? SelfExactBytes : SelfCompactBytes;
    }

    /// <summary>
    /// Counts 7-bit groups exactly as WriteVarUInt emits them: 127 takes one byte, 128 and 300 take
    /// two, and 16384 takes three.
    /// </summary>
    public static int VarUIntBytes(uint value)
    {
        var bytes = 1;
        while (value >= 0x80u)
        {
            value >>= 7;
            bytes++;
        }

        return bytes;
    }

    /// <summary>
    /// Adds a fixed per-event size for the declared event count to ByteCountWithoutEvents. Returns
    /// -1 when the frame is structurally unusable or the event count is negative or above the
    /// per-snapshot limit; TryWrite turns -1 into a Length refusal.
    /// </summary>
    public static int ByteCount(in PlayableOnlineSnapshotWireFrameV28 frame, int actorCount)
    {
        var withoutEvents = ByteCountWithoutEvents(in frame, actorCount);
        if (withoutEvents < 0 || frame.EventCount < 0 || frame.EventCount > PlayableOnlineEventProtocolV11.MaxEventsPerSnapshot) return -1;
        return withoutEvents + frame.EventCount * PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount);
    }

    /// <summary>
    /// Byte count of every group except the event window.  Packet construction uses it to prove a
    /// suffix fits before committing its watermark or sent index: the mutable frame event window is
    /// never part of the capacity budget and cannot describe bytes not reserved by that packet.
    /// </summary>
    public static int ByteCountWithoutEvents(in PlayableOnlineSnapshotWireFrameV28 frame, int actorCount)
    {
        // Repeats the structural checks of Validate that sizing depends on, so a malformed frame
        // yields -1 instead of an index or null failure in the loops below.
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
            || frame.Actors == null || frame.Actors.Length < actorCount
            || frame.Discs == null || frame.DiscCount < 0 || frame.DiscCount > frame.Discs.Length
            || frame.Powerups == null || frame.PowerupCount < 0 || frame.PowerupCount > frame.Powerups.Length
            || frame.Decoys == null || frame.DecoyCount < 0 || frame.DecoyCount > frame.Decoys.Length
            || frame.DynamicStateCount < 0 || frame.DynamicStateCount > MaximumDynamicStatesPerSnapshot
            || (frame.DynamicStateCount > 0
                && (frame.DynamicStates == null || frame.DynamicStateCount > frame.DynamicStates.Length))) return -1;

        var result = HeaderBytes;
        if (frame.HasMatchBlock) result += MatchBlockBytes(actorCount);
        for (var index = 0; index < actorCount; index++)
        {
            result += ActorBytes;
            // The 8-byte powerup field is counted whenever either the mask or the metadata is
            // nonzero, the same test WriteActor uses for flag bit 16.
            if (frame.Actors[index].ActivePowerup != 0 || frame.Actors[index].PowerupMetadata != 0u)
                result += ActorPowerupFieldBytes;
        }

        result += DiscFrameHeaderBytes;
        // Ids must be nonzero and strictly increasing: starting expectedId at 0 makes an id of 0
        // fail, and any repeat or decrease also returns -1. Only the first id is sized as
        // absolute; later ones are sized as the gap. For ids 5, 9 and 200 the varints carry 5, 4
        // and 191, costing 1, 1 and 2 bytes.
        var expectedId = 0u;
        for (var index = 0; index < frame.DiscCount; index++)
        {
            var id = frame.Discs[index].EntityId;
            if (id <= expectedId) return -1;
            result += VarUIntBytes(index == 0 ? id : id - expectedId) + DiscFixedBytes;
            if (frame.Discs[index].DiscPowerup != 0) result += DiscPowerupFieldBytes;
            expectedId = id;
        }
        result += PowerupFrameHeaderBytes;
        expectedId = 0u;
        for (var index = 0; index < frame.PowerupCount; index++)
        {
            var id = frame.Powerups[index].EntityId;
            if (id <= expectedId) return -1;
            result += VarUIntBytes(index == 0 ? id : id - expectedId) + PowerupFixedBytes;
            expectedId = id;
        }
        result += DecoyFrameHeaderBytes;
        expectedId = 0u;
        for (var index = 0; index < frame.DecoyCount; index++)
        {
            var id = frame.Decoys[index].EntityId;
            if (id <= expectedId) return -1;
            result += VarUIntBytes(index == 0 ? id : id - expectedId) + DecoyFixedBytes;
            expectedId = id;
        }
        // The event count byte is part of this total even though the events themselves are not.
        result += EventFrameHeaderBytes;
        result += DynamicFrameHeaderBytes + frame.DynamicStateCount * DynamicStateBytes;
        result += SelfBytes(frame.SelfExact);
        return result;
    }
    /// <summary>
    /// Divides the bytes left under MaximumSnapshotPayload by the per-event size and caps the
    /// result at MaxEventsPerSnapshot; returns 0 when the frame is invalid or already over budget.
    /// For example, if the rest of the frame took 1000 bytes and each event took 40, (1200 − 1000)
    /// / 40 = 5 events fit before the cap.
    /// </summary>
    public static int EventCapacity(in PlayableOnlineSnapshotWireFrameV28 frame, int actorCount)
    {
        var withoutEvents = ByteCountWithoutEvents(in frame, actorCount);
        if (withoutEvents < 0 || withoutEvents > MaximumSnapshotPayload) return 0;
        return Math.Min(PlayableOnlineEventProtocolV11.MaxEventsPerSnapshot,
            (MaximumSnapshotPayload - withoutEvents) / PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount));
    }

    public static bool TryWrite(ref DataStreamWriter writer, in PlayableOnlineSnapshotWireFrameV28 frame, int actorCount,
        out PlayableOnlineSnapshotRejectV28 refusal)
    {
        // Validate runs first so ByteCount and the writes below only see a checked frame; its
        // refusal is passed out unchanged.
        if (!Validate(in frame, actorCount, out refusal)) return false;
        var expectedBytes = ByteCount(in frame, actorCount);
        if (expectedBytes < 0 || expectedBytes > MaximumSnapshotPayload)
        {
            refusal = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        // Measured from the writer's current length, so the size check at the end holds even when
        // the writer already holds earlier data.
        var start = writer.Length;
        writer.WriteByte(MessageType);
        writer.WriteUInt(frame.SnapshotTick);
        writer.WriteUInt(frame.SnapshotSequence);
        writer.WriteUInt(frame.ServerTick);
        writer.WriteByte(frame.GameState);
        byte flags = 0;
        if (frame.HasMatchBlock) flags |= MatchBlockFlag;
        if (frame.SelfExact) flags |= ExactSelfFlag;
        writer.WriteByte(flags);
        // When events are present, the watermark must equal the id of the last event written
        // below; IsValidEventWindow enforces that in Validate.
        writer.WriteUInt(frame.CriticalWatermark);
        if (frame.HasMatchBlock)
        {
            writer.WriteInt(frame.RoundNumber);
            // Winner slot −1 (no winner) goes out as 0, and the reader subtracts 1 again.
            writer.WriteByte((byte)(frame.WinnerSlot + 1));
            for (var index = 0; index < actorCount; index++) writer.WriteInt(frame.PackedScores[index]);
        }
        for (var index = 0; index < actorCount; index++) WriteActor(ref writer, in frame.Actors[index]);
        // Counts are narrowed to single bytes; Validate bounds decoys to 6, powerups to 1, events
        // to MaxEventsPerSnapshot and the dynamic total to 255, and the disc counts go through the
        // disc pagination policy.
        writer.WriteByte((byte)frame.DiscTotalCount);
        writer.WriteByte((byte)frame.DiscPageStart);
        writer.WriteByte((byte)frame.DiscCount);
        var expectedId = 0u;
        for (var index = 0; index < frame.DiscCount; index++)
        {
            var disc = frame.Discs[index];
            // First id absolute, each later one as the positive gap from the previous id, mirrored
            // on the read side by TryReadEntityId.
            WriteVarUInt(ref writer, index == 0 ? disc.EntityId : disc.EntityId - expectedId);
            expectedId = disc.EntityId;
            writer.WriteByte((byte)(disc.OwnerSlot + 1));
            // Disc flag byte: the low three bits carry Movement (0 to 5), then pickup 8, golden
            // 16, mini 32 and the powerup-field marker 64; bit 128 stays clear and the reader
            // rejects it.
            var discFlags = (byte)(disc.Movement & 7);
            if (disc.CanBePickedUp) discFlags |= 8;
            if (disc.IsGolden) discFlags |= 16;
            if (disc.IsMiniDisc) discFlags |= 32;
            // Bit 64 tells the reader that the 5-byte powerup field follows the rotation, so it
            // must match the condition guarding that field.
            if (disc.DiscPowerup != 0) discFlags |= 64;
            writer.WriteByte(discFlags);
            WritePosition(ref writer, disc.Position);
            WriteVelocity(ref writer, disc.Velocity);
            writer.WriteUShort(PlayableOnlineWireQuantizationV28.QuantizeRotation(disc.RotationDegrees));
            if (disc.DiscPowerup != 0)
            {
                writer.WriteInt(disc.DiscPowerup);
                writer.WriteByte(disc.PowerupStateFlags);
            }
        }
        // Powerup and decoy lists restart their id deltas from zero, so each list's first id is
        // absolute on its own.
        writer.WriteByte((byte)frame.PowerupCount);
        expectedId = 0u;
        for (var index = 0; index < frame.PowerupCount; index++)
        {
            var powerup = frame.Powerups[index];
            WriteVarUInt(ref writer, index == 0 ? powerup.EntityId : powerup.EntityId - expectedId);
            expectedId = powerup.EntityId;
            writer.WriteInt(powerup.Power);
            WritePosition(ref writer, powerup.Position);
            writer.WriteByte(powerup.State);
        }
        writer.WriteByte((byte)frame.DecoyCount);
        expectedId = 0u;
        for (var index = 0; index < frame.DecoyCount; index++)
        {
            var decoy = frame.Decoys[index];
            WriteVarUInt(ref writer, index == 0 ? decoy.EntityId : decoy.EntityId - expectedId);
            expectedId = decoy.EntityId;
            writer.WriteByte((byte)(decoy.OwnerSlot + 1));
            writer.WriteByte(decoy.ActorState);
            writer.WriteByte(decoy.Flags);
            writer.WriteByte(decoy.HeldDiscCount);
            WritePosition(ref writer, decoy.Position);
            WriteVelocity(ref writer, decoy.Velocity);
            writer.WriteUShort(PlayableOnlineWireQuantizationV28.QuantizeRotation(decoy.RotationDegrees));
            writer.WriteInt(decoy.ActivePowerup);
        }
        writer.WriteByte((byte)frame.EventCount);
        // Events are taken from EventStart onward, which lets the frame point into a larger shared
        // event array.
        for (var index = 0; index < frame.EventCount; index++)
            PlayableOnlineEventProtocolV11.Write(ref writer, in frame.Events[frame.EventStart + index], actorCount);
        // The dynamic total precedes the page count because the reader needs it to bound each
        // state's index.
        writer.WriteByte((byte)frame.DynamicTotalCount);
        writer.WriteByte((byte)frame.DynamicStateCount);
        for (var index = 0; index < frame.DynamicStateCount; index++)
        {
            var state = frame.DynamicStates[index];
            writer.WriteByte(state.Index);
            writer.WriteByte(state.Flags);
            WriteInt24(ref writer, PlayableOnlineWireQuantizationV28.QuantizePosition(state.Position.x));
            WriteInt24(ref writer, PlayableOnlineWireQuantizationV28.QuantizePosition(state.Position.y));
            WriteInt24(ref writer, PlayableOnlineWireQuantizationV28.QuantizePosition(state.Position.z));
            writer.WriteUShort(PlayableOnlineWireQuantizationV28.QuantizeRotation(state.RotationDegrees));
            WriteVelocity(ref writer, state.LinearVelocity);
            writer.WriteShort(PlayableOnlineWireQuantizationV28.QuantizeAngularVelocity(state.AngularVelocityDegrees));
        }
        // The exact form sends the full motor and action state as raw floats; the compact form
        // sends only enough to check the seat against its actor row.
        if (frame.SelfExact)
        {
            writer.WriteUInt(frame.SelfAckedInputTick);
            WriteSelfMotorState(ref writer, in frame.SelfMotorState);
            WriteSelfActionState(ref writer, in frame.SelfActionState);
        }
        else
        {
            // The compact form carries only the motor tick, flags and actor state; the reader
            // leaves every other motor field at its default and clears the action state.
            writer.WriteUInt(frame.SelfMotorState.fixedTick);
            writer.WriteUInt(frame.SelfAckedInputTick);
            writer.WriteUShort(EncodeMotorStateFlags(in frame.SelfMotorState));
            writer.WriteByte((byte)frame.SelfMotorState.actorState);
        }
        // Both self forms end with the teleport target id, which is why it is counted in both
        // SelfCompactBytes and SelfExactBytes.
        writer.WriteUInt(frame.SelfTeleportTargetDiscId);
        // A failed write, or any difference from the precomputed ByteCount, is reported as
        // WriterCapacity; a difference means the sizing and the write sequence disagree on the
        // layout.
        if (writer.HasFailedWrites || writer.Length - start != expectedBytes)
        {
            refusal = PlayableOnlineSnapshotRejectV28.WriterCapacity;
            return false;
        }

        refusal = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Checks a frame before it is written and stops at the first failing rule, so the order of
    /// checks decides which refusal is reported. It bounds counts, ids, match data, actor and disc
    /// states, powerups, decoys, the event window and dynamic states, but does not check that
    /// positions are finite or inside the world range.
    /// </summary>
    public static bool Validate(in PlayableOnlineSnapshotWireFrameV28 frame, int actorCount,
        out PlayableOnlineSnapshotRejectV28 refusal)
    {
        refusal = PlayableOnlineSnapshotRejectV28.None;
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            refusal = PlayableOnlineSnapshotRejectV28.ActorCount;
            return false;
        }
        if (frame.Actors == null || frame.Actors.Length < actorCount || frame.Discs == null
            || frame.DiscCount < 0 || frame.DiscCount > frame.Discs.Length
            || frame.Powerups == null || frame.PowerupCount < 0 || frame.PowerupCount > frame.Powerups.Length
            || frame.Decoys == null || frame.DecoyCount < 0 || frame.DecoyCount > frame.Decoys.Length
            || frame.DynamicStateCount < 0 || frame.DynamicStateCount > MaximumDynamicStatesPerSnapshot
            || (frame.DynamicStateCount > 0
                && (frame.DynamicStates == null || frame.DynamicStateCount > frame.DynamicStates.Length))
            || frame.EventCount < 0 || frame.EventCount > PlayableOnlineEventProtocolV11.MaxEventsPerSnapshot || frame.EventStart < 0
            || (frame.EventCount > 0 && (frame.Events == null
                || frame.EventStart + frame.EventCount > frame.Events.Length)))
        {
            refusal = PlayableOnlineSnapshotRejectV28.WriterArguments;
            return false;
        }
        // Zero tick and zero sequence are refused on both sides, so zero never appears in an
        // accepted header.
        if (frame.SnapshotTick == 0u)
        {
            refusal = PlayableOnlineSnapshotRejectV28.SnapshotTick;
            return false;
        }
        if (frame.SnapshotSequence == 0u)
        {
            refusal = PlayableOnlineSnapshotRejectV28.Sequence;
            return false;
        }
        if (frame.GameState > MaximumGameState)
        {
            refusal = PlayableOnlineSnapshotRejectV28.GameState;
            return false;
        }
        if (frame.HasMatchBlock)
        {
            if (frame.RoundNumber < 0 || frame.RoundNumber > MaximumRoundNumber)
            {
                refusal = PlayableOnlineSnapshotRejectV28.MatchRound;
                return false;
            }
            // −1 means no winner; since it is written as 0, every legal value fits the byte range
            // 0 to actorCount.
            if (frame.WinnerSlot < -1 || frame.WinnerSlot >= actorCount)
            {
                refusal = PlayableOnlineSnapshotRejectV28.MatchWinner;
                return false;
            }
            if (frame.PackedScores == null || frame.PackedScores.Length < actorCount)
            {
                refusal = PlayableOnlineSnapshotRejectV28.MatchScore;
                return false;
            }
            for (var index = 0; index < actorCount; index++)
            {
                if (!IsValidPackedScore(frame.PackedScores[index]))
                {
                    refusal = PlayableOnlineSnapshotRejectV28.MatchScore;
                    return false;
                }
            }
        }
        for (var index = 0; index < actorCount; index++)
        {
            var actor = frame.Actors[index];
            if (actor.ActorState > MaximumActorState || actor.HeldDiscCount < 0 || actor.HeldDiscCount > MaximumHeldDiscs)
            {
                refusal = PlayableOnlineSnapshotRejectV28.ActorState;
                return false;
            }
            if (!IsValidActorPowerup(actor.ActivePowerup, actor.PowerupMetadata, actor.StatusFlags, actor.ActorState))
            {
                refusal = PlayableOnlineSnapshotRejectV28.ActorPowerup;
                return false;
            }
        }
        // Page total, start and count must be a consistent page under the shared disc pagination
        // policy, which the reader applies to the same three bytes.
        if (!OnlineDiscPaginationPolicy.IsValidPage(frame.DiscTotalCount, frame.DiscPageStart, frame.DiscCount))
        {
            refusal = PlayableOnlineSnapshotRejectV28.DiscPage;
            return false;
        }
        for (var index = 0; index < frame.DiscCount; index++)
        {
            var disc = frame.Discs[index];
            // Same nonzero, strictly increasing id rule as ByteCountWithoutEvents, reported with
            // its own cause.
            if (disc.EntityId == 0u || (index > 0 && disc.EntityId <= frame.Discs[index - 1].EntityId))
            {
                refusal = PlayableOnlineSnapshotRejectV28.DiscId;
                return false;
            }
            // −1 means an unowned disc and is written as owner byte 0; any other value must be a
            // real seat.
            if (disc.OwnerSlot < -1 || disc.OwnerSlot >= actorCount)
            {
                refusal = PlayableOnlineSnapshotRejectV28.DiscOwner;
                return false;
            }
            // Movement has three bits on the wire; values 6 and 7 are refused here and in
            // TryReadDisc.
            if (disc.Movement > 5)
            {
                refusal = PlayableOnlineSnapshotRejectV28.DiscFlags;
                return false;
            }
            if (!OnlinePowerupReplicationPolicy.IsValidDiscPowerupState(disc.DiscPowerup, disc.PowerupStateFlags))
            {
                refusal = PlayableOnlineSnapshotRejectV28.DiscPowerup;
                return false;
            }
        }
        // At most one ground powerup per snapshot; the reader applies the same limit.
        if (frame.PowerupCount > 1)
        {
            refusal = PlayableOnlineSnapshotRejectV28.PowerupCount;
            return false;
        }
        for (var index = 0; index < frame.PowerupCount; index++)
        {
            var powerup = frame.Powerups[index];
            if (powerup.EntityId == 0u || (index > 0 && powerup.EntityId <= frame.Powerups[index - 1].EntityId))
            {
                refusal = PlayableOnlineSnapshotRejectV28.PowerupId;
                return false;
            }
            // Flags must be zero because the wire has no powerup flag byte and the reader always
            // sets it to 0.
            if (!OnlinePowerupReplicationPolicy.IsValidPickupPower(powerup.Power) || powerup.State > 2 || powerup.Flags != 0)
            {
                refusal = PlayableOnlineSnapshotRejectV28.PowerupInvalid;
                return false;
            }
        }
        // At most six decoys, the same limit the reader checks.
        if (frame.DecoyCount > 6)
        {
            refusal = PlayableOnlineSnapshotRejectV28.DecoyCount;
            return false;
        }
        for (var index = 0; index < frame.DecoyCount; index++)
        {
            var decoy = frame.Decoys[index];
            if (decoy.EntityId == 0u || (index > 0 && decoy.EntityId <= frame.Decoys[index - 1].EntityId))
            {
                refusal = PlayableOnlineSnapshotRejectV28.DecoyId;
                return false;
            }
            if (!IsValidDecoyStructure(in decoy, actorCount))
            {
                refusal = PlayableOnlineSnapshotRejectV28.DecoyInvalid;
                return false;
            }
        }
        // IsValidEventWindow sets its own refusal, so a failure is returned directly.
        if (!IsValidEventWindow(frame.Events, frame.EventStart, frame.EventCount, frame.ServerTick,
                frame.CriticalWatermark, actorCount, out refusal)) return false;
        // The page may hold no more states than the total or than eight, and the total must fit
        // the single byte it is written as.
        if (frame.DynamicStateCount > Math.Min(frame.DynamicTotalCount, MaximumDynamicStatesPerSnapshot)
            || frame.DynamicTotalCount < 0 || frame.DynamicTotalCount > byte.MaxValue)
        {
            refusal = PlayableOnlineSnapshotRejectV28.DynamicCount;
            return false;
        }
        for (var index = 0; index < frame.DynamicStateCount; index++)
        {
            var state = frame.DynamicStates[index];
            if (!IsValidDynamicStructure(state, frame.DynamicTotalCount))
            {
                refusal = PlayableOnlineSnapshotRejectV28.DynamicState;
                return false;
            }
            // Duplicate indexes within one page are refused with a pairwise scan, which stays
            // small because at most eight states are present.
            for (var previous = 0; previous < index; previous++)
            {
                if (frame.DynamicStates[previous].Index == state.Index)
                {
                    refusal = PlayableOnlineSnapshotRejectV28.DynamicState;
                    return false;
                }
            }
        }
        // Only the self actor state is range-checked here; the reader applies its stricter
        // exact-state checks after decoding.
        if ((int)frame.SelfMotorState.actorState < 0 || (int)frame.SelfMotorState.actorState > 2)
        {
            refusal = PlayableOnlineSnapshotRejectV28.SelfMotor;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Wraps TryReadCore so that any failure returns a default frame, dropping partial results, and
    /// never reports None as the failure cause.
    /// </summary>
    public static bool TryRead(ref DataStreamReader reader, int actorCount, int localSlot,
        PlayableOnlineSnapshotReadBuffersV28 buffers, out PlayableOnlineSnapshotWireFrameV28 frame,
        out PlayableOnlineSnapshotRejectV28 reject)
    {
        if (TryReadCore(ref reader, actorCount, localSlot, buffers, out frame, out reject)) return true;
        frame = default(PlayableOnlineSnapshotWireFrameV28);
        // Any failure path that leaves the cause at None is reported as Length.
        if (reject == PlayableOnlineSnapshotRejectV28.None) reject = PlayableOnlineSnapshotRejectV28.Length;
        return false;
    }

    /// <summary>
    /// Reads from a copy of the reader and assigns it back only after every check passes, so on
    /// failure the caller's reader does not move. Each group is bounds-checked with Remaining
    /// before it is read, then validated, then stored into the caller's buffers, and the frame's
    /// arrays are those buffers. localSlot selects the actor row that the self block is checked
    /// against.
    /// </summary>
    private static bool TryReadCore(ref DataStreamReader reader, int actorCount, int localSlot,
        PlayableOnlineSnapshotReadBuffersV28 buffers, out PlayableOnlineSnapshotWireFrameV28 frame,
        out PlayableOnlineSnapshotRejectV28 reject)
    {
        frame = default(PlayableOnlineSnapshotWireFrameV28);
        reject = PlayableOnlineSnapshotRejectV28.None;
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || buffers == null
            || localSlot < 0 || localSlot >= actorCount)
        {
            reject = PlayableOnlineSnapshotRejectV28.ActorCount;
            return false;
        }
        // Smallest body possible after the header: every actor row without powerup fields, the
        // empty group headers and a compact self. With 4 seats that is 68 + 3 + 1 + 1 + 1 + 2 + 15
        // = 91 bytes, so at least 110 bytes including the header.
        var minimumAfterHeader = actorCount * ActorBytes + DiscFrameHeaderBytes
            + PowerupFrameHeaderBytes + DecoyFrameHeaderBytes + EventFrameHeaderBytes
            + DynamicFrameHeaderBytes + SelfCompactBytes;
        // The buffer as a whole must not exceed the payload limit, and its unread part must hold
        // at least the smallest message.
        if (reader.Length > MaximumSnapshotPayload || reader.Length - reader.GetBytesRead() < HeaderBytes + minimumAfterHeader)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        // DataStreamReader is a struct, so this copy keeps its own read position while the
        // caller's stays where it was.
        var cursor = reader;
        if (cursor.ReadByte() != MessageType)
        {
            reject = PlayableOnlineSnapshotRejectV28.Type;
            return false;
        }
        frame.SnapshotTick = cursor.ReadUInt();
        frame.SnapshotSequence = cursor.ReadUInt();
        frame.ServerTick = cursor.ReadUInt();
        frame.GameState = cursor.ReadByte();
        var flags = cursor.ReadByte();
        frame.CriticalWatermark = cursor.ReadUInt();
        // Header fields are all read before validation; the length check above guarantees these 19
        // bytes exist.
        if (frame.SnapshotTick == 0u)
        {
            reject = PlayableOnlineSnapshotRejectV28.SnapshotTick;
            return false;
        }
        if (frame.SnapshotSequence == 0u)
        {
            reject = PlayableOnlineSnapshotRejectV28.Sequence;
            return false;
        }
        if (frame.GameState > MaximumGameState)
        {
            reject = PlayableOnlineSnapshotRejectV28.GameState;
            return false;
        }
        if ((flags & ~KnownHeaderFlags) != 0)
        {
            reject = PlayableOnlineSnapshotRejectV28.HeaderFlags;
            return false;
        }
        frame.HasMatchBlock = (flags & MatchBlockFlag) != 0;
        frame.SelfExact = (flags & ExactSelfFlag) != 0;
        // Defaults for a frame without a match block: no winner and no score array.
        frame.WinnerSlot = -1;
        frame.PackedScores = null;
        if (frame.HasMatchBlock)
        {
            frame.PackedScores = buffers.PackedScores;
            if (Remaining(ref cursor) < MatchBlockBytes(actorCount))
            {
                reject = PlayableOnlineSnapshotRejectV28.Length;
                return false;
            }
            frame.RoundNumber = cursor.ReadInt();
            // Wire 0 decodes to −1 (no winner); a byte cannot produce anything below −1, so only
            // the upper bound is checked below.
            frame.WinnerSlot = cursor.ReadByte() - 1;
            // Scores are stored before the round is validated; on a later failure they remain in
            // the caller's buffer but TryRead discards the frame.
            for (var index = 0; index < actorCount; index++) buffers.PackedScores[index] = cursor.ReadInt();
            if (frame.RoundNumber < 0 || frame.RoundNumber > MaximumRoundNumber)
            {
                reject = PlayableOnlineSnapshotRejectV28.MatchRound;
                return false;
            }
            if (frame.WinnerSlot >= actorCount)
            {
                reject = PlayableOnlineSnapshotRejectV28.MatchWinner;
                return false;
            }
            for (var index = 0; index < actorCount; index++)
            {
                if (!IsValidPackedScore(buffers.PackedScores[index]))
                {
                    reject = PlayableOnlineSnapshotRejectV28.MatchScore;
                    return false;
                }
            }
        }
        // Actor rows are decoded straight into the caller's buffer, and the frame's actor array is
        // that same buffer.
        frame.Actors = buffers.Actors;
        for (var index = 0; index < actorCount; index++)
        {
            if (!TryReadActor(ref cursor, out buffers.Actors[index], out reject)) return false;
        }
        if (Remaining(ref cursor) < DiscFrameHeaderBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.DiscTotalCount = cursor.ReadByte();
        frame.DiscPageStart = cursor.ReadByte();
        frame.DiscCount = cursor.ReadByte();
        // Besides being a consistent page, the count must fit the caller's disc buffer before any
        // disc is decoded into it.
        if (!OnlineDiscPaginationPolicy.IsValidPage(frame.DiscTotalCount, frame.DiscPageStart, frame.DiscCount)
            || frame.DiscCount > buffers.Discs.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.DiscPage;
            return false;
        }
        frame.Discs = buffers.Discs;
        // Running id for delta decoding, advanced by TryReadDisc through ref.
        var discId = 0u;
        for (var index = 0; index < frame.DiscCount; index++)
        {
            if (!TryReadDisc(ref cursor, actorCount, index == 0, ref discId, out buffers.Discs[index], out reject)) return false;
        }
        if (Remaining(ref cursor) < PowerupFrameHeaderBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.PowerupCount = cursor.ReadByte();
        if (frame.PowerupCount > 1
            || frame.PowerupCount > buffers.Powerups.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.PowerupCount;
            return false;
        }
        frame.Powerups = buffers.Powerups;
        var powerupId = 0u;
        for (var index = 0; index < frame.PowerupCount; index++)
        {
            if (!TryReadPowerup(ref cursor, index == 0, ref powerupId, out buffers.Powerups[index], out reject)) return false;
        }
        if (Remaining(ref cursor) < DecoyFrameHeaderBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.DecoyCount = cursor.ReadByte();
        if (frame.DecoyCount > 6
            || frame.DecoyCount > buffers.Decoys.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.DecoyCount;
            return false;
        }
        frame.Decoys = buffers.Decoys;
        var decoyId = 0u;
        for (var index = 0; index < frame.DecoyCount; index++)
        {
            if (!TryReadDecoy(ref cursor, actorCount, index == 0, ref decoyId, out buffers.Decoys[index], out reject)) return false;
        }
        if (Remaining(ref cursor) < EventFrameHeaderBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.EventCount = cursor.ReadByte();
        var eventBytes = PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount);
        if (frame.EventCount > PlayableOnlineEventProtocolV11.MaxEventsPerSnapshot || frame.EventCount > buffers.Events.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.EventCount;
            return false;
        }
        // The whole event run is checked against the remaining bytes before any event is read.
        if (Remaining(ref cursor) < frame.EventCount * eventBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.Events = buffers.Events;
        frame.EventStart = 0;
        for (var index = 0; index < frame.EventCount; index++) buffers.Events[index] = PlayableOnlineEventProtocolV11.Read(ref cursor, actorCount);
        // Decoded events are checked in order against the header's server tick and critical
        // watermark, with the same rules Validate used when writing.
        if (!IsValidEventWindow(buffers.Events, 0, frame.EventCount, frame.ServerTick, frame.CriticalWatermark,
                actorCount, out reject)) return false;
        if (Remaining(ref cursor) < DynamicFrameHeaderBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.DynamicTotalCount = cursor.ReadByte();
        frame.DynamicStateCount = cursor.ReadByte();
        // A page larger than the total, than eight or than the caller's buffer is rejected before
        // any state is read.
        if (frame.DynamicStateCount > Math.Min(frame.DynamicTotalCount, MaximumDynamicStatesPerSnapshot)
            || frame.DynamicStateCount > buffers.DynamicStates.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.DynamicCount;
            return false;
        }
        // TryReadDynamicState reads its 19 bytes without a length check of its own, so this check
        // must cover the whole page.
        if (Remaining(ref cursor) < frame.DynamicStateCount * DynamicStateBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        frame.DynamicStates = buffers.DynamicStates;
        for (var index = 0; index < frame.DynamicStateCount; index++)
        {
            if (!TryReadDynamicState(ref cursor, frame.DynamicTotalCount, out buffers.DynamicStates[index], out reject)) return false;
            // Each new index is compared with all earlier ones so a page never repeats an index.
            for (var previous = 0; previous < index; previous++)
            {
                if (buffers.DynamicStates[previous].Index == buffers.DynamicStates[index].Index)
                {
                    reject = PlayableOnlineSnapshotRejectV28.DynamicState;
                    return false;
                }
            }
        }
        // The self block must fill the rest exactly: surplus bytes give TrailingBytes and a
        // shortfall gives Length. This also guarantees enough bytes for every fixed self read
        // below.
        if (Remaining(ref cursor) != SelfBytes(frame.SelfExact))
        {
            reject = Remaining(ref cursor) > SelfBytes(frame.SelfExact)
                ? PlayableOnlineSnapshotRejectV28.TrailingBytes
                : PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        if (frame.SelfExact)
        {
            frame.SelfAckedInputTick = cursor.ReadUInt();
            frame.SelfMotorState = ReadSelfMotorState(ref cursor);
            frame.SelfActionState = ReadSelfActionState(ref cursor, out var selfActionFlags);
            // Motor and action states are read completely before either is validated, so the
            // cursor stays aligned with the fixed 157-byte layout.
            if (!IsValidExactMotorState(in frame.SelfMotorState))
            {
                reject = PlayableOnlineSnapshotRejectV28.SelfMotor;
                return false;
            }
            if (!IsValidSelfActionState(in frame.SelfActionState, selfActionFlags))
            {
                reject = PlayableOnlineSnapshotRejectV28.SelfAction;
                return false;
            }
            // After validation, timers that arrived slightly negative (down to −0.5) are clamped
            // to 0, so for example −0.3 becomes 0.
            NormalizeSelfActionState(ref frame.SelfActionState);
        }
        else
        {
            // Only the tick, motor flags and actor state are filled; every other motor field stays
            // at its default.
            var compact = default(PlayerMotorState);
            compact.fixedTick = cursor.ReadUInt();
            frame.SelfAckedInputTick = cursor.ReadUInt();
            DecodeMotorStateFlags(cursor.ReadUShort(), ref compact);
            var rawActorState = cursor.ReadByte();
            if (rawActorState > MaximumActorState)
            {
                reject = PlayableOnlineSnapshotRejectV28.SelfMotor;
                return false;
            }
            compact.actorState = (PlayerMotorActorState)rawActorState;
            frame.SelfMotorState = compact;
            frame.SelfActionState = default(PlayableOnlineActionState);
        }
        frame.SelfTeleportTargetDiscId = cursor.ReadUInt();
        // A teleport target is accepted only when the self motor is Alive and the local seat's
        // actor row has bit 128 set in its active powerup mask; a zero target needs neither.
        if (frame.SelfTeleportTargetDiscId != 0u
            && (frame.SelfMotorState.actorState != PlayerMotorActorState.Alive
                || (buffers.Actors[localSlot].ActivePowerup & 128) == 0))
        {
            reject = PlayableOnlineSnapshotRejectV28.SelfCoherence;
            return false;
        }
        // The motor tick must not be after the acked input tick, compared wrap-aware, and the self
        // block must agree with the local actor row as tested by SelfMatchesActor.
        if (IsTickAfter(frame.SelfMotorState.fixedTick, frame.SelfAckedInputTick)
            || !SelfMatchesActor(frame.SelfExact, in frame.SelfMotorState, in buffers.Actors[localSlot]))
        {
            reject = PlayableOnlineSnapshotRejectV28.SelfCoherence;
            return false;
        }
        // Final guard that the whole message was consumed before the cursor is committed.
        if (cursor.GetBytesRead() != cursor.Length)
        {
            reject = PlayableOnlineSnapshotRejectV28.TrailingBytes;
            return false;
        }
        // Only here does the caller's reader advance past the message.
        reader = cursor;
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Checks that a self block agrees with the same seat's actor row. Both forms must match actor
    /// state and the dashing, stunned and aiming flags; the exact form must also match position and
    /// velocity in x and y.
    /// </summary>
    public static bool SelfMatchesActor(bool exactSelf, in PlayerMotorState self,
        in PlayableOnlineSnapshotActorWireV28 actor)
    {
        if ((int)self.actorState != actor.ActorState
            || self.isDashing != actor.IsDashing
            || self.isStunned != actor.IsStunned
            || self.isAiming != actor.IsAiming)
            return false;

        if (!exactSelf)
        {
            return true;
        }

        // Compared after quantization, so self and actor values that land in the same wire step
        // count as equal even when the floats differ.
        return PlayableOnlineWireQuantizationV28.QuantizePosition(self.position.x)
            == PlayableOnlineWireQuantizationV28.QuantizePosition(actor.Position.x)
            && PlayableOnlineWireQuantizationV28.QuantizePosition(self.position.y)
                == PlayableOnlineWireQuantizationV28.QuantizePosition(actor.Position.y)
            && PlayableOnlineWireQuantizationV28.QuantizeVelocity(self.velocity.x)
                == PlayableOnlineWireQuantizationV28.QuantizeVelocity(actor.Velocity.x)
            && PlayableOnlineWireQuantizationV28.QuantizeVelocity(self.velocity.y)
                == PlayableOnlineWireQuantizationV28.QuantizeVelocity(actor.Velocity.y);
    }

    /// <summary>Structural decoy gate shared by writer and reader.</summary>
    public static bool IsValidDecoyStructure(in PlayableOnlineSnapshotDecoyWireV14 decoy, int actorCount)
    {
        // The owner must be a real seat (an unowned −1 fails), actor state at most 2, flag bit 128
        // clear, at most two held discs, and the active powerup mask accepted by the replication
        // policy.
        return OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
            && decoy.EntityId != 0u
            && decoy.OwnerSlot >= 0 && decoy.OwnerSlot < actorCount
            && decoy.ActorState <= 2
            && (decoy.Flags & 0x80) == 0
            && decoy.HeldDiscCount <= 2
            && OnlinePowerupReplicationPolicy.IsValidProductMask(decoy.ActivePowerup);
    }
    /// <summary>
    /// Full decoy gate: the structural checks plus finite position, velocity and rotation.
    /// </summary>
    public static bool IsValidDecoy(in PlayableOnlineSnapshotDecoyWireV14 decoy, int actorCount)
    {
        return IsValidDecoyStructure(in decoy, actorCount)
            && IsFinite(decoy.Position.x) && IsFinite(decoy.Position.y)
            && IsFinite(decoy.Velocity.x) && IsFinite(decoy.Velocity.y)
            && IsFinite(decoy.RotationDegrees);
    }

    /// <summary>Structural and finite-coordinate gate for one solid powerup snapshot row.</summary>
    public static bool IsValidPowerup(in PlayableOnlineSnapshotPowerupWireV14 powerup)
    {
        // Bounds raw coordinates to an absolute value under 10000, in addition to the id, power,
        // state and flag rules the reader also applies.
        return powerup.EntityId != 0u
            && OnlinePowerupReplicationPolicy.IsValidPickupPower(powerup.Power)
            && powerup.State <= 2
            && powerup.Flags == 0
            && IsFinite(powerup.Position.x) && IsFinite(powerup.Position.y)
            && UnityEngine.Mathf.Abs(powerup.Position.x) < 10000f
            && UnityEngine.Mathf.Abs(powerup.Position.y) < 10000f;
    }

    /// <summary>
    /// Refusals that concern only the local seat's self block.
    /// </summary>
    public static bool IsSeatScopedWireRefusal(PlayableOnlineSnapshotRejectV28 cause)
    {
        // True for exactly the three Self causes: SelfMotor, SelfAction and SelfCoherence.
        return cause == PlayableOnlineSnapshotRejectV28.SelfMotor
            || cause == PlayableOnlineSnapshotRejectV28.SelfAction
            || cause == PlayableOnlineSnapshotRejectV28.SelfCoherence;
    }

    /// <summary>
    /// Accepts a packed score only if its penalties are valid, its net score is within −99 to 99,
    /// and repacking the unpacked parts reproduces the same int, so each score has one encoding.
    /// </summary>
    public static bool IsValidPackedScore(int packed)
    {
        var score = OnlineScorePenaltyWireV21.UnpackNetScore(packed);
        return OnlineScorePenaltyWireV21.HasValidPenalties(packed) && score >= -99 && score <= 99
            && OnlineScorePenaltyWireV21.Pack(score, OnlineScorePenaltyWireV21.UnpackSuicides(packed),
                OnlineScorePenaltyWireV21.UnpackTeamKills(packed)) == packed;
    }

    /// <summary>
    /// Clamps net score to −99..99, so 150 becomes 99 and −120 becomes −99, and clamps both penalty
    /// counts through the score wire's ClampPenalty before packing.
    /// </summary>
    public static int PackScoreClamped(int netScore, int suicides, int teamKills)
    {
        return OnlineScorePenaltyWireV21.Pack(netScore < -99 ? -99 : netScore > 99 ? 99 : netScore,
            OnlineScorePenaltyWireV21.ClampPenalty(suicides),
            OnlineScorePenaltyWireV21.ClampPenalty(teamKills));
    }

    /// <summary>
    /// Checks a run of events taken from start for count entries against the snapshot's server tick
    /// and critical watermark, reporting EventCount, EventInvalid or EventWatermark.
    /// </summary>
    public static bool IsValidEventWindow(PlayableOnlineEventFrame[] events, int start, int count,
        uint snapshotServerTick, uint criticalWatermark, int actorCount,
        out PlayableOnlineSnapshotRejectV28 reject)
    {
        reject = PlayableOnlineSnapshotRejectV28.None;
        // An empty window is accepted before any watermark comparison, so a frame with no events
        // may carry any watermark.
        if (count == 0) return true;
        if (events == null || start < 0 || count < 0 || start + count > events.Length)
        { reject = PlayableOnlineSnapshotRejectV28.EventCount; return false; }
        var previous = 0u;
        for (var index = 0; index < count; index++)
        {
            var candidate = events[start + index];
            // The first event is judged alone as a critical event; each later one must be valid as
            // a successor of the previous event id.
            if (!(index == 0
                ? PlayableOnlineEventProtocolV11.IsValidCriticalEvent(in candidate, actorCount)
                : PlayableOnlineEventProtocolV11.IsValidAfter(in candidate, previous, actorCount)))
            { reject = PlayableOnlineSnapshotRejectV28.EventInvalid; return false; }
            // No event may be newer than the watermark, and each must be causally valid at the
            // snapshot's server tick.
            if (candidate.EventId > criticalWatermark
                || !PlayableOnlineEventProtocolV11.IsCausallyValidAtSnapshot(in candidate, snapshotServerTick, criticalWatermark))
            { reject = PlayableOnlineSnapshotRejectV28.EventWatermark; return false; }
            previous = candidate.EventId;
        }

        // The window must end exactly at the watermark: a window ending at event 9 needs watermark
        // 9, and a watermark of 10 would name an event not in the window.
        if (previous != criticalWatermark)
        {
            reject = PlayableOnlineSnapshotRejectV28.EventWatermark;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps each rejection cause to a fixed short label; a value without a case falls back to
    /// "cause-" followed by its byte value in invariant digits, such as "cause-200".
    /// </summary>
    public static string Describe(PlayableOnlineSnapshotRejectV28 cause)
    {
        switch (cause)
        {
            case PlayableOnlineSnapshotRejectV28.None: return "aucune";
            case PlayableOnlineSnapshotRejectV28.ActorCount: return "nombre-de-sieges";
            case PlayableOnlineSnapshotRejectV28.Length: return "longueur";
            case PlayableOnlineSnapshotRejectV28.Type: return "type";
            case PlayableOnlineSnapshotRejectV28.SnapshotTick: return "snapshotTick-nul";
            case PlayableOnlineSnapshotRejectV28.Sequence: return "sequence-nulle";
            case PlayableOnlineSnapshotRejectV28.GameState: return "gameState-hors-enum";
            case PlayableOnlineSnapshotRejectV28.HeaderFlags: return "entete-bits-reserves";
            case PlayableOnlineSnapshotRejectV28.MatchRound: return "manche-hors-borne";
            case PlayableOnlineSnapshotRejectV28.MatchWinner: return "vainqueur-hors-roster";
            case PlayableOnlineSnapshotRejectV28.MatchScore: return "score-hors-contrat";
            case PlayableOnlineSnapshotRejectV28.ActorState: return "acteur-etat";
            case PlayableOnlineSnapshotRejectV28.ActorFlags: return "acteur-bits-reserves";
            case PlayableOnlineSnapshotRejectV28.ActorPosition: return "acteur-hors-monde";
            case PlayableOnlineSnapshotRejectV28.ActorPowerup: return "acteur-bonus";
            case PlayableOnlineSnapshotRejectV28.DiscPage: return "disque-page";
            case PlayableOnlineSnapshotRejectV28.DiscId: return "disque-id";
            case PlayableOnlineSnapshotRejectV28.DiscOwner: return "disque-proprietaire";
            case PlayableOnlineSnapshotRejectV28.DiscFlags: return "disque-drapeaux";
            case PlayableOnlineSnapshotRejectV28.DiscPosition: return "disque-hors-monde";
            case PlayableOnlineSnapshotRejectV28.DiscPowerup: return "disque-bonus";
            case PlayableOnlineSnapshotRejectV28.PowerupCount: return "bonus-sol-nombre";
            case PlayableOnlineSnapshotRejectV28.PowerupId: return "bonus-sol-id";
            case PlayableOnlineSnapshotRejectV28.PowerupInvalid: return "bonus-sol-hors-contrat";
            case PlayableOnlineSnapshotRejectV28.DecoyCount: return "leurre-nombre";
            case PlayableOnlineSnapshotRejectV28.DecoyId: return "leurre-id";
            case PlayableOnlineSnapshotRejectV28.DecoyInvalid: return "leurre-hors-contrat";
            case PlayableOnlineSnapshotRejectV28.EventCount: return "evenements-nombre";
            case PlayableOnlineSnapshotRejectV28.EventInvalid: return "evenement-hors-contrat";
            case PlayableOnlineSnapshotRejectV28.EventWatermark: return "evenement-filigrane";
            case PlayableOnlineSnapshotRejectV28.DynamicCount: return "dynamique-nombre";
            case PlayableOnlineSnapshotRejectV28.DynamicState: return "dynamique-etat";
            case PlayableOnlineSnapshotRejectV28.SelfMotor: return "soi-moteur";
            case PlayableOnlineSnapshotRejectV28.SelfAction: return "soi-action";
            case PlayableOnlineSnapshotRejectV28.SelfCoherence: return "soi-incoherent";
            case PlayableOnlineSnapshotRejectV28.TrailingBytes: return "octets-de-reste";
            case PlayableOnlineSnapshotRejectV28.WriterCapacity: return "ecrivain-capacite";
            case PlayableOnlineSnapshotRejectV28.WriterArguments: return "ecrivain-arguments";
            case PlayableOnlineSnapshotRejectV28.AckAfterClientTick: return "ack-apres-clientTick";
            case PlayableOnlineSnapshotRejectV28.InboxNotCausal: return "inbox-non-causale";
            case PlayableOnlineSnapshotRejectV28.DynamicCountPolicy: return "dynamique-hors-reglage";
            case PlayableOnlineSnapshotRejectV28.WatermarksDiverge: return "filigranes-divergents";
            case PlayableOnlineSnapshotRejectV28.SelfCaptureMissing: return "soi-absent-de-la-capture";
            default: return "cause-" + ((byte)cause).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Writes the 17 fixed actor bytes in the order TryReadActor reads them, then the 8-byte
    /// powerup field when the mask or metadata is nonzero.
    /// </summary>
    private static void WriteActor(ref DataStreamWriter writer, in PlayableOnlineSnapshotActorWireV28 actor)
    {
        WritePosition(ref writer, actor.Position);
        WriteVelocity(ref writer, actor.Velocity);
        writer.WriteUShort(PlayableOnlineWireQuantizationV28.QuantizeRotation(actor.RotationDegrees));
        // Actor state goes in bits 0–2 and held disc count in bits 3–4: state 1 with two held
        // discs gives 1 | (2 << 3) = 17.
        writer.WriteByte((byte)(actor.ActorState | (actor.HeldDiscCount << 3)));
        byte flags = 0;
        if (actor.IsDashing) flags |= 1;
        if (actor.IsStunned) flags |= 2;
        if (actor.IsAiming) flags |= 4;
        if (actor.CharacterVisible) flags |= 8;
        // Bit 16 tells the reader an 8-byte powerup field follows; bit 128 is never set and the
        // reader rejects it.
        if (actor.ActivePowerup != 0 || actor.PowerupMetadata != 0u) flags |= 16;
        if (actor.IsInvulnerable) flags |= 32;
        if (actor.IsSlimeTiming) flags |= 64;
        writer.WriteByte(flags);
        writer.WriteByte(PlayableOnlineWireQuantizationV28.QuantizeAimPower(actor.AimPower));
        writer.WriteByte(actor.RetrieveCharge);
        writer.WriteByte(actor.StatusFlags);
        if (actor.ActivePowerup != 0 || actor.PowerupMetadata != 0u)
        {
            writer.WriteInt(actor.ActivePowerup);
            writer.WriteUInt(actor.PowerupMetadata);
        }
    }

    /// <summary>
    /// Reads all fixed fields first and validates afterwards, then reads the optional powerup field
    /// only when flag bit 16 says it is present. The row's decoded fields are only filled in once
    /// every check passes.
    /// </summary>
    private static bool TryReadActor(ref DataStreamReader cursor, out PlayableOnlineSnapshotActorWireV28 actor,
        out PlayableOnlineSnapshotRejectV28 reject)
    {
        actor = default(PlayableOnlineSnapshotActorWireV28);
        if (Remaining(ref cursor) < ActorBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        var x = ReadInt24(ref cursor);
        var y = ReadInt24(ref cursor);
        var vx = cursor.ReadShort();
        var vy = cursor.ReadShort();
        var rotation = cursor.ReadUShort();
        var stateAndHeldDiscs = cursor.ReadByte();
        var flags = cursor.ReadByte();
        var aimPower = cursor.ReadByte();
        actor.RetrieveCharge = cursor.ReadByte();
        actor.StatusFlags = cursor.ReadByte();
        // Any bit outside the 3-bit state and 2-bit held-count fields, a state above 2, or a held
        // count of 3 rejects the row. The byte 0x11 decodes as state 1 with two held discs; 0x20
        // fails on bit 5.
        if ((stateAndHeldDiscs & ~(0x07 | (0x03 << 3))) != 0
            || (stateAndHeldDiscs & 0x07) > MaximumActorState
            || ((stateAndHeldDiscs >> 3) & 0x03) > MaximumHeldDiscs)
        {
            reject = PlayableOnlineSnapshotRejectV28.ActorState;
            return false;
        }
        if ((flags & 0x80) != 0)
        {
            reject = PlayableOnlineSnapshotRejectV28.ActorFlags;
            return false;
        }
        // Positions are range-checked as quantized steps before dequantizing, so an out-of-world
        // coordinate never reaches the row.
        if (!IsWorldSteps(x) || !IsWorldSteps(y))
        {
            reject = PlayableOnlineSnapshotRejectV28.ActorPosition;
            return false;
        }
        var activePowerup = 0;
        if ((flags & 16) != 0)
        {
            if (Remaining(ref cursor) < ActorPowerupFieldBytes)
            {
                reject = PlayableOnlineSnapshotRejectV28.Length;
                return false;
            }
            activePowerup = cursor.ReadInt();
            actor.PowerupMetadata = cursor.ReadUInt();
            // The field is only legal when it carries something, matching the writer, which omits
            // it when both values are zero; this keeps one encoding per actor row.
            if (activePowerup == 0 && actor.PowerupMetadata == 0u)
            {
                reject = PlayableOnlineSnapshotRejectV28.ActorPowerup;
                return false;
            }
        }
        // Also runs when no field was sent, since a zero mask and metadata must still be a valid
        // combination for the status flags and actor state.
        if (!IsValidActorPowerup(activePowerup, actor.PowerupMetadata, actor.StatusFlags, (byte)(stateAndHeldDiscs & 0x07)))
        {
            reject = PlayableOnlineSnapshotRejectV28.ActorPowerup;
            return false;
        }
        actor.Position = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizePosition(x),
            PlayableOnlineWireQuantizationV28.DequantizePosition(y));
        actor.Velocity = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vx),
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vy));
        actor.RotationDegrees = PlayableOnlineWireQuantizationV28.DequantizeRotation(rotation);
        actor.ActorState = (byte)(stateAndHeldDiscs & 0x07);
        actor.HeldDiscCount = (byte)((stateAndHeldDiscs >> 3) & 0x03);
        actor.IsDashing = (flags & 1) != 0;
        actor.IsStunned = (flags & 2) != 0;
        actor.IsAiming = (flags & 4) != 0;
        actor.CharacterVisible = (flags & 8) != 0;
        actor.IsInvulnerable = (flags & 32) != 0;
        actor.IsSlimeTiming = (flags & 64) != 0;
        actor.AimPower = PlayableOnlineWireQuantizationV28.DequantizeAimPower(aimPower);
        actor.ActivePowerup = activePowerup;
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Passes status flag bit 16 and whether actor state equals 1 as the two conditions the
    /// replication policy checks the mask and metadata against.
    /// </summary>
    private static bool IsValidActorPowerup(int mask, uint metadata, byte statusFlags, byte actorState)
    {
        return OnlinePowerupReplicationPolicy.IsValidActorPowerupState(mask, metadata,
            (statusFlags & 16) != 0,
            actorState == 1);
    }

    /// <summary>
    /// Decodes one disc row: the id as a varint gap from the previous disc, the 14 fixed bytes,
    /// then the optional 5-byte powerup field when flag bit 64 is set.
    /// </summary>
    private static bool TryReadDisc(ref DataStreamReader cursor, int actorCount, bool first, ref uint previous,
        out PlayableOnlineSnapshotDiscWireV14 disc, out PlayableOnlineSnapshotRejectV28 reject)
    {
        disc = default(PlayableOnlineSnapshotDiscWireV14);
        if (!TryReadEntityId(ref cursor, first, ref previous, out var discId))
        {
            reject = PlayableOnlineSnapshotRejectV28.DiscId;
            return false;
        }

        if (Remaining(ref cursor) < DiscFixedBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        // Owner byte minus one: 0 means unowned (−1), and a byte cannot go lower, so only the
        // upper bound is checked.
        var ownerSlot = cursor.ReadByte() - 1;
        var flags = cursor.ReadByte();
        var x = ReadInt24(ref cursor);
        var y = ReadInt24(ref cursor);
        var vx = cursor.ReadShort();
        var vy = cursor.ReadShort();
        var rotation = cursor.ReadUShort();
        if (ownerSlot >= actorCount)
        {
            reject = PlayableOnlineSnapshotRejectV28.DiscOwner;
            return false;
        }
        if ((flags & 0x80) != 0 || (flags & 0x07) > 5)
        {
            reject = PlayableOnlineSnapshotRejectV28.DiscFlags;
            return false;
        }
        if (!IsWorldSteps(x) || !IsWorldSteps(y))
        {
            reject = PlayableOnlineSnapshotRejectV28.DiscPosition;
            return false;
        }
        var discPowerup = 0;
        if ((flags & 64) != 0)
        {
            if (Remaining(ref cursor) < DiscPowerupFieldBytes)
            {
                reject = PlayableOnlineSnapshotRejectV28.Length;
                return false;
            }
            discPowerup = cursor.ReadInt();
            disc.PowerupStateFlags = cursor.ReadByte();
            // A set powerup flag carrying a zero powerup is refused, so each disc has one
            // encoding, as with actors.
            if (discPowerup == 0 || !OnlinePowerupReplicationPolicy.IsValidDiscPowerupState(discPowerup, disc.PowerupStateFlags))
            {
                reject = PlayableOnlineSnapshotRejectV28.DiscPowerup;
                return false;
            }
        }
        disc.EntityId = discId;
        disc.OwnerSlot = ownerSlot;
        disc.Movement = (byte)(flags & 0x07);
        disc.Position = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizePosition(x),
            PlayableOnlineWireQuantizationV28.DequantizePosition(y));
        disc.Velocity = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vx),
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vy));
        disc.RotationDegrees = PlayableOnlineWireQuantizationV28.DequantizeRotation(rotation);
        disc.CanBePickedUp = (flags & 8) != 0;
        disc.IsGolden = (flags & 16) != 0;
        disc.IsMiniDisc = (flags & 32) != 0;
        disc.DiscPowerup = discPowerup;
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Decodes one ground powerup row after its delta-coded id; there is no flag byte on the wire,
    /// so the same 11 fixed bytes always follow.
    /// </summary>
    private static bool TryReadPowerup(ref DataStreamReader cursor, bool first, ref uint previous,
        out PlayableOnlineSnapshotPowerupWireV14 powerup, out PlayableOnlineSnapshotRejectV28 reject)
    {
        powerup = default(PlayableOnlineSnapshotPowerupWireV14);
        if (!TryReadEntityId(ref cursor, first, ref previous, out var powerupId))
        {
            reject = PlayableOnlineSnapshotRejectV28.PowerupId;
            return false;
        }

        if (Remaining(ref cursor) < PowerupFixedBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        var power = cursor.ReadInt();
        var x = ReadInt24(ref cursor);
        var y = ReadInt24(ref cursor);
        var state = cursor.ReadByte();
        if (!OnlinePowerupReplicationPolicy.IsValidPickupPower(power) || state > 2
            || !IsWorldSteps(x) || !IsWorldSteps(y))
        {
            reject = PlayableOnlineSnapshotRejectV28.PowerupInvalid;
            return false;
        }
        powerup.EntityId = powerupId;
        powerup.Power = power;
        powerup.Position = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizePosition(x),
            PlayableOnlineWireQuantizationV28.DequantizePosition(y));
        powerup.State = state;
        // Reserved powerup bits are always zero.
        powerup.Flags = 0;
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Decodes one decoy row; unlike the disc reader it stores the header fields into the row
    /// before validating, because IsValidDecoyStructure checks the row itself. A wire owner byte of
    /// 0 becomes −1 and fails that check.
    /// </summary>
    private static bool TryReadDecoy(ref DataStreamReader cursor, int actorCount, bool first, ref uint previous,
        out PlayableOnlineSnapshotDecoyWireV14 decoy, out PlayableOnlineSnapshotRejectV28 reject)
    {
        decoy = default(PlayableOnlineSnapshotDecoyWireV14);
        if (!TryReadEntityId(ref cursor, first, ref previous, out var entityId))
        {
            reject = PlayableOnlineSnapshotRejectV28.DecoyId;
            return false;
        }
        if (Remaining(ref cursor) < DecoyFixedBytes)
        {
            reject = PlayableOnlineSnapshotRejectV28.Length;
            return false;
        }
        decoy.EntityId = entityId;
        decoy.OwnerSlot = cursor.ReadByte() - 1;
        decoy.ActorState = cursor.ReadByte();
        decoy.Flags = cursor.ReadByte();
        decoy.HeldDiscCount = cursor.ReadByte();
        var x = ReadInt24(ref cursor);
        var y = ReadInt24(ref cursor);
        var vx = cursor.ReadShort();
        var vy = cursor.ReadShort();
        var rotation = cursor.ReadUShort();
        decoy.ActivePowerup = cursor.ReadInt();
        if (!IsValidDecoyStructure(in decoy, actorCount) || !IsWorldSteps(x) || !IsWorldSteps(y))
        {
            reject = PlayableOnlineSnapshotRejectV28.DecoyInvalid;
            return false;
        }
        decoy.Position = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizePosition(x),
            PlayableOnlineWireQuantizationV28.DequantizePosition(y));
        decoy.Velocity = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vx),
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vy));
        decoy.RotationDegrees = PlayableOnlineWireQuantizationV28.DequantizeRotation(rotation);
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Decodes one 19-byte dynamic state; the caller has already checked that the whole page is
    /// available.
    /// </summary>
    private static bool TryReadDynamicState(ref DataStreamReader cursor, int totalCount,
        out PlayableOnlineDynamicStateWireV14 state, out PlayableOnlineSnapshotRejectV28 reject)
    {
        state = default(PlayableOnlineDynamicStateWireV14);
        var index = cursor.ReadByte();
        var flags = cursor.ReadByte();
        var x = ReadInt24(ref cursor);
        var y = ReadInt24(ref cursor);
        var z = ReadInt24(ref cursor);
        var rotation = cursor.ReadUShort();
        var vx = cursor.ReadShort();
        var vy = cursor.ReadShort();
        var angularVelocity = cursor.ReadShort();
        // Position components must be within the world step range and angular velocity within its
        // quantized limit before any value is dequantized.
        if (!IsWorldSteps(x) || !IsWorldSteps(y) || !IsWorldSteps(z)
            || angularVelocity < -PlayableOnlineWireQuantizationV28.AngularVelocityLimitSteps || angularVelocity > PlayableOnlineWireQuantizationV28.AngularVelocityLimitSteps)
        {
            reject = PlayableOnlineSnapshotRejectV28.DynamicState;
            return false;
        }
        state.Index = index;
        state.Flags = flags;
        state.Position = new Vector3(
            PlayableOnlineWireQuantizationV28.DequantizePosition(x),
            PlayableOnlineWireQuantizationV28.DequantizePosition(y),
            PlayableOnlineWireQuantizationV28.DequantizePosition(z));
        state.RotationDegrees = PlayableOnlineWireQuantizationV28.DequantizeRotation(rotation);
        state.LinearVelocity = new Vector2(
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vx),
            PlayableOnlineWireQuantizationV28.DequantizeVelocity(vy));
        state.AngularVelocityDegrees = PlayableOnlineWireQuantizationV28.DequantizeAngularVelocity(angularVelocity);
        // Both the local structural rule and the dynamic frame protocol's own state rule must
        // pass.
        if (!IsValidDynamicStructure(state, totalCount)
            || !PlayableOnlineDynamicFrameProtocolV14.IsValidState(state, totalCount))
        {
            reject = PlayableOnlineSnapshotRejectV28.DynamicState;
            return false;
        }
        reject = PlayableOnlineSnapshotRejectV28.None;
        return true;
    }

    /// <summary>
    /// Flag bits 3–6 form a classification that must be exactly one of 8, 16, 32 or 64; bit 7 is
    /// allowed only with classification 8 or 64. Bits 0–2 are not checked here. The index must be
    /// below a nonzero total.
    /// </summary>
    private static bool IsValidDynamicStructure(in PlayableOnlineDynamicStateWireV14 state, int totalCount)
    {
        var classification = (byte)(state.Flags & 0x78);
        var knownClassification = classification == 8 || classification == 16
            || classification == 32 || classification == 64;
        var shadowClassificationMatches = (state.Flags & 0x80) == 0
            || classification == 8 || classification == 64;
        return totalCount > 0
            && state.Index < totalCount
            && knownClassification && shadowClassificationMatches;
    }

    /// <summary>
    /// A zero varint is refused both as first id and as gap, which keeps ids nonzero and strictly
    /// increasing. The overflow check stops a gap from wrapping past uint.MaxValue: after
    /// 0xFFFFFFF0 a gap of 0x20 is refused.
    /// </summary>
    private static bool TryReadEntityId(ref DataStreamReader cursor, bool first, ref uint previous, out uint id)
    {
        id = 0u;
        if (!TryReadVarUInt(ref cursor, out var value) || value == 0u) return false;
        if (first)
        {
            id = value;
        }
        else
        {
            if (value > uint.MaxValue - previous) return false;
            id = previous + value;
        }
        previous = id;
        return true;
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint and refuses overlong, oversized or truncated
    /// encodings, so each value has exactly one accepted byte form.
    /// </summary>
    public static bool TryReadVarUInt(ref DataStreamReader cursor, out uint value)
    {
        value = 0u;
        for (var index = 0; index < MaximumVarUIntBytes; index++)
        {
            if (Remaining(ref cursor) < 1) return false;
            var raw = cursor.ReadByte();
            // The fifth byte can hold only the top 4 bits of a 32-bit value (28 + 4); anything
            // above 0x0F, including a continuation bit, is refused.
            if (index == 4 && raw > 0x0F) return false;
            value |= (uint)(raw & 0x7F) << (7 * index);
            // A final zero byte after a continuation byte is padding, such as 0x80 0x00 for zero,
            // and is refused so each value has one encoding.
            if ((raw & 0x80) == 0) return index == 0 || raw != 0;
        }

        return false;
    }

    /// <summary>
    /// Emits 7 bits per byte, low group first, with bit 7 marking that more follow: 300 becomes
    /// 0xAC 0x02.
    /// </summary>
    public static void WriteVarUInt(ref DataStreamWriter writer, uint value)
    {
        while (value >= 0x80u)
        {
            writer.WriteByte((byte)((value & 0x7F) | 0x80));
            value >>= 7;
        }

        writer.WriteByte((byte)value);
    }

    private static void WritePosition(ref DataStreamWriter writer, Vector2 position)
    {
        WriteInt24(ref writer, PlayableOnlineWireQuantizationV28.QuantizePosition(position.x));
        WriteInt24(ref writer, PlayableOnlineWireQuantizationV28.QuantizePosition(position.y));
    }

    private static void WriteVelocity(ref DataStreamWriter writer, Vector2 velocity)
    {
        writer.WriteShort(PlayableOnlineWireQuantizationV28.QuantizeVelocity(velocity.x));
        writer.WriteShort(PlayableOnlineWireQuantizationV28.QuantizeVelocity(velocity.y));
    }

    /// <summary>
    /// Writes the low 24 bits, little-endian; ReadInt24 sign-extends them back.
    /// </summary>
    private static void WriteInt24(ref DataStreamWriter writer, int value)
    {
        writer.WriteByte((byte)(value & 0xFF));
        writer.WriteByte((byte)((value >> 8) & 0xFF));
        writer.WriteByte((byte)((value >> 16) & 0xFF));
    }

    private static int ReadInt24(ref DataStreamReader cursor)
    {
        var value = cursor.ReadByte() | (cursor.ReadByte() << 8) | (cursor.ReadByte() << 16);
        // Shifting left then arithmetically right copies bit 23 into the top byte: bytes FF FF FF
        // become −1 and 00 00 80 become −8388608.
        return (value << 8) >> 8;
    }

    private static bool IsWorldSteps(int steps)
    {
        // Inclusive bound in quantized steps shared by actor, disc, powerup, decoy and dynamic
        // positions on the read side.
        return steps >= -PlayableOnlineWireQuantizationV28.PositionLimitSteps && steps <= PlayableOnlineWireQuantizationV28.PositionLimitSteps;
    }

    private static int Remaining(ref DataStreamReader cursor)
    {
        // Unread bytes in this cursor; every group checks it before reading.
        return cursor.Length - cursor.GetBytesRead();
    }

    private static bool IsTickAfter(uint left, uint right)
    {
        // Wrap-aware: left is after right when the difference read as signed is positive.
        // IsTickAfter(2, 0xFFFFFFFF) is true because the difference wraps to 3.
        return unchecked((int)(left - right)) > 0;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Writes the 119-byte exact motor layout; ReadSelfMotorState reads the same fields in the same
    /// order, so the two and SelfMotorStateBytes must change together.
    /// </summary>
    private static void WriteSelfMotorState(ref DataStreamWriter writer, in PlayerMotorState state)
    {
        writer.WriteUInt(state.fixedTick);
        WriteVector2(ref writer, state.position);
        WriteVector2(ref writer, state.velocity);
        WriteVector2(ref writer, state.velocityStored);
        writer.WriteFloat(state.rotation.x);
        writer.WriteFloat(state.rotation.y);
        writer.WriteFloat(state.rotation.z);
        writer.WriteFloat(state.rotation.w);
        WriteVector2(ref writer, state.lastInputMove);
        WriteVector2(ref writer, state.lastRotation);
        writer.WriteByte((byte)state.actorState);
        writer.WriteUShort(EncodeMotorStateFlags(in state));
        writer.WriteFloat(state.dashTimer);
        writer.WriteFloat(state.dashCooldownTimer);
        writer.WriteFloat(state.dashForce);
        WriteVector2(ref writer, state.dashDirection);
        writer.WriteFloat(state.currentDashAmt);
        writer.WriteFloat(state.drag);
        writer.WriteFloat(state.slideFactor);
        writer.WriteFloat(state.timeScaler);
        writer.WriteFloat(state.aimMoveLag);
        writer.WriteFloat(state.fallTimer);
        writer.WriteFloat(state.fallAffordance);
        writer.WriteInt(state.fallsSaved);
        writer.WriteUInt((uint)state.contaminationFlags);
    }

    /// <summary>
    /// Writes the 30-byte action layout; attacksLeft is clamped into 0..255 so a negative or large
    /// count does not wrap, although the reader only accepts 0 to 2.
    /// </summary>
    private static void WriteSelfActionState(ref DataStreamWriter writer, in PlayableOnlineActionState state)
    {
        writer.WriteFloat(state.attackCooldownTimer);
        writer.WriteFloat(state.lungeCooldownTimer);
        writer.WriteFloat(state.lungeTimer);
        writer.WriteFloat(state.meleeTimer);
        WriteVector2(ref writer, state.lungeDirection);
        writer.WriteByte((byte)Mathf.Clamp(state.attacksLeft, 0, byte.MaxValue));
        byte flags = 0;
        if (state.isCoolingAttack) flags |= 1;
        if (state.stopLungeOnHazards) flags |= 2;
        writer.WriteByte(flags);
        writer.WriteFloat(state.retrieveCharge);
    }

    /// <summary>
    /// Reads the exact motor layout field for field; values are not checked here but by
    /// IsValidExactMotorState afterwards.
    /// </summary>
    private static PlayerMotorState ReadSelfMotorState(ref DataStreamReader reader)
    {
        var state = new PlayerMotorState();
        state.fixedTick = reader.ReadUInt();
        state.position = ReadVector2(ref reader);
        state.velocity = ReadVector2(ref reader);
        state.velocityStored = ReadVector2(ref reader);
        state.rotation = new Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(),
            reader.ReadFloat());
        state.lastInputMove = ReadVector2(ref reader);
        state.lastRotation = ReadVector2(ref reader);
        state.actorState = (PlayerMotorActorState)reader.ReadByte();
        DecodeMotorStateFlags(reader.ReadUShort(), ref state);
        state.dashTimer = reader.ReadFloat();
        state.dashCooldownTimer = reader.ReadFloat();
        state.dashForce = reader.ReadFloat();
        state.dashDirection = ReadVector2(ref reader);
        state.currentDashAmt = reader.ReadFloat();
        state.drag = reader.ReadFloat();
        state.slideFactor = reader.ReadFloat();
        state.timeScaler = reader.ReadFloat();
        state.aimMoveLag = reader.ReadFloat();
        state.fallTimer = reader.ReadFloat();
        state.fallAffordance = reader.ReadFloat();
        state.fallsSaved = reader.ReadInt();
        state.contaminationFlags = (PlayerMotorContaminationFlags)reader.ReadUInt();
        return state;
    }

    /// <summary>
    /// Hands the raw flag byte back through flags so IsValidSelfActionState can refuse any bit
    /// beyond the two that are decoded.
    /// </summary>
    private static PlayableOnlineActionState ReadSelfActionState(ref DataStreamReader reader, out byte flags)
    {
        var state = new PlayableOnlineActionState();
        state.attackCooldownTimer = reader.ReadFloat();
        state.lungeCooldownTimer = reader.ReadFloat();
        state.lungeTimer = reader.ReadFloat();
        state.meleeTimer = reader.ReadFloat();
        state.lungeDirection = ReadVector2(ref reader);
        state.attacksLeft = reader.ReadByte();
        flags = reader.ReadByte();
        state.isCoolingAttack = (flags & 1) != 0;
        state.stopLungeOnHazards = (flags & 2) != 0;
        state.retrieveCharge = reader.ReadFloat();
        return state;
    }

    /// <summary>
    /// Requires finite core values, an actor state from 0 to 2, a positive time scaler, known
    /// contamination bits only, and a quaternion whose squared length lies between 0.25 and 4,
    /// meaning a norm between 0.5 and 2; a unit quaternion gives 1.
    /// </summary>
    private static bool IsValidExactMotorState(in PlayerMotorState state)
    {
        var quaternionDot = state.rotation.x * state.rotation.x + state.rotation.y * state.rotation.y
            + state.rotation.z * state.rotation.z + state.rotation.w * state.rotation.w;
        var scalars = state;
        return scalars.HasFiniteCoreValues()
            && (int)state.actorState >= 0 && (int)state.actorState <= 2
            && state.timeScaler > 0f
            && quaternionDot > 0.25f && quaternionDot < 4f
            && ((int)state.contaminationFlags & ~((int)KnownMotorContaminationMask)) == 0;
    }

    /// <summary>
    /// Only flag bits 0 and 1 may be set, at most two attacks left, values finite, each timer
    /// within −0.5 to 2, retrieve charge within 0 to 1.45 and a lunge direction no longer than 2.
    /// </summary>
    private static bool IsValidSelfActionState(in PlayableOnlineActionState state, byte flags)
    {
        return (flags & ~3) == 0
            && state.attacksLeft <= 2
            && state.HasFiniteValues()
            && state.attackCooldownTimer >= -0.5f && state.attackCooldownTimer <= 2f
            && state.lungeCooldownTimer >= -0.5f && state.lungeCooldownTimer <= 2f
            && state.lungeTimer >= -0.5f && state.lungeTimer <= 2f
            && state.meleeTimer >= -0.5f && state.meleeTimer <= 2f
            && state.retrieveCharge >= 0f && state.retrieveCharge <= 1.45f
            && state.lungeDirection.sqrMagnitude <= 4f;
    }

    /// <summary>
    /// Clamps the four timers that validation lets through slightly below zero; the other fields
    /// are left as received.
    /// </summary>
    private static void NormalizeSelfActionState(ref PlayableOnlineActionState state)
    {
        if (state.attackCooldownTimer < 0f) state.attackCooldownTimer = 0f;
        if (state.lungeCooldownTimer < 0f) state.lungeCooldownTimer = 0f;
        if (state.lungeTimer < 0f) state.lungeTimer = 0f;
        if (state.meleeTimer < 0f) state.meleeTimer = 0f;
    }

    /// <summary>
    /// Packs sixteen motor booleans into one ushort, bit 0 to bit 15; both self forms carry this
    /// word, and DecodeMotorStateFlags reads the same bit positions.
    /// </summary>
    public static ushort EncodeMotorStateFlags(in PlayerMotorState state)
    {
        ushort flags = 0;
        if (state.colliderEnabled) flags |= 1 << 0;
        if (state.canWalk) flags |= 1 << 1;
        if (state.canDash) flags |= 1 << 2;
        if (state.canRotate) flags |= 1 << 3;
        if (state.isDashing) flags |= 1 << 4;
        if (state.stopDashOnHazards) flags |= 1 << 5;
        if (state.isDisarmed) flags |= 1 << 6;
        if (state.isStunned) flags |= 1 << 7;
        if (state.isFrozen) flags |= 1 << 8;
        if (state.isLunging) flags |= 1 << 9;
        if (state.isShowingOff) flags |= 1 << 10;
        if (state.isSpawningIn) flags |= 1 << 11;
        if (state.isAiming) flags |= 1 << 12;
        if (state.isWading) flags |= 1 << 13;
        if (state.isSlimed) flags |= 1 << 14;
        if (state.isFalling) flags |= 1 << 15;
        return flags;
    }

    /// <summary>
    /// Sets every one of the sixteen booleans, so the flags in state are overwritten, not merged.
    /// </summary>
    public static void DecodeMotorStateFlags(ushort flags, ref PlayerMotorState state)
    {
        state.colliderEnabled = (flags & (1 << 0)) != 0;
        state.canWalk = (flags & (1 << 1)) != 0;
        state.canDash = (flags & (1 << 2)) != 0;
        state.canRotate = (flags & (1 << 3)) != 0;
        state.isDashing = (flags & (1 << 4)) != 0;
        state.stopDashOnHazards = (flags & (1 << 5)) != 0;
        state.isDisarmed = (flags & (1 << 6)) != 0;
        state.isStunned = (flags & (1 << 7)) != 0;
        state.isFrozen = (flags & (1 << 8)) != 0;
        state.isLunging = (flags & (1 << 9)) != 0;
        state.isShowingOff = (flags & (1 << 10)) != 0;
        state.isSpawningIn = (flags & (1 << 11)) != 0;
        state.isAiming = (flags & (1 << 12)) != 0;
        state.isWading = (flags & (1 << 13)) != 0;
        state.isSlimed = (flags & (1 << 14)) != 0;
        state.isFalling = (flags & (1 << 15)) != 0;
    }

    /// <summary>
    /// Two raw 4-byte floats, x then y, as ReadVector2 expects.
    /// </summary>
    private static void WriteVector2(ref DataStreamWriter writer, Vector2 value)
    {
        writer.WriteFloat(value.x);
        writer.WriteFloat(value.y);
    }

    private static Vector2 ReadVector2(ref DataStreamReader reader)
    {
        return new Vector2(reader.ReadFloat(), reader.ReadFloat());
    }
}
