/*
 * Serializes a match snapshot into a byte stream, and reads back its header and its dynamic-state
 * block. Write checks the whole frame before writing anything: counts, slots, per-section caps,
 * and the 1200-byte total from ByteCount. It then emits the sections in a fixed order: header,
 * packed per-slot scores, winner and event IDs, actors, one page of discs, powerups, decoys,
 * events, dynamic states, and finally the Self motor state, Self action state and a teleport
 * target disc ID. TryReadHeader reads the header fields in the same order Write emits them. The
 * public IsValid helpers are the same checks Write applies to each entry.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;

public static class PlayableOnlineSnapshotWireV14
{
    /// <summary>
    /// Leading byte of every snapshot; TryReadHeader rejects input whose first byte differs.
    /// </summary>
    public const byte MessageType = 90;

    /// <summary>
    /// Size comes entirely from the section counts, so it can be checked before any byte is
    /// written. Throws only when Actors is null; the other counts are passed through unchecked.
    /// </summary>
    public static int ByteCount(in PlayableOnlineSnapshotWireFrameV14 frame)
    {
        if (frame.Actors == null)
            throw new ArgumentOutOfRangeException(nameof(frame));
        var actorCount = frame.Actors.Length;
        return PlayableOnlineEventProtocolV11.SnapshotByteCount(
            actorCount,
            frame.DiscCount,
            frame.PowerupCount,
            frame.DecoyCount,
            frame.EventCount,
            frame.DynamicStateCount);
    }

    /// <summary>
    /// Validation here runs in two stages. The frame-level checks and the size limit run before the
    /// first byte is written. Each actor, disc, powerup and decoy is checked inside its own loop,
    /// so a throw there happens after earlier sections are already in writer.
    /// </summary>
    public static void Write(ref DataStreamWriter writer, in PlayableOnlineSnapshotWireFrameV14 frame)
    {
        var actorCount = frame.Actors != null ? frame.Actors.Length : 0;
        // Each count must fit its backing array and its per-section cap (at most 1 powerup, 6
        // decoys and 12 events). WinnerSlot must be -1 or a valid slot index.
        if (frame.Actors == null ||
            !OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) ||
            !PlayableOnlineEventProtocolV11.HasExactValidScores(frame.Match.Scores, actorCount) ||
            !PlayableOnlineEventProtocolV11.HasValidScorePenaltyVector(frame.Match.Suicides, actorCount) ||
            !PlayableOnlineEventProtocolV11.HasValidScorePenaltyVector(frame.Match.TeamKills, actorCount) ||
            frame.Match.WinnerSlot < -1 ||
            frame.Match.WinnerSlot >= actorCount ||
            frame.Discs == null ||
            frame.DiscCount < 0 ||
            frame.DiscCount > frame.Discs.Length ||
            !OnlineDiscPaginationPolicy.IsValidPage(
                frame.DiscTotalCount,
                frame.DiscPageStart,
                frame.DiscCount) ||
            frame.Powerups == null ||
            frame.PowerupCount < 0 ||
            frame.PowerupCount > frame.Powerups.Length ||
            frame.PowerupCount > 1 ||
            frame.Decoys == null ||
            frame.DecoyCount < 0 ||
            frame.DecoyCount > frame.Decoys.Length ||
            frame.DecoyCount > 6 ||
            frame.Events == null ||
            frame.EventCount < 0 ||
            frame.EventCount > frame.Events.Length ||
            frame.EventCount > 12 ||
            !PlayableOnlineDynamicFrameProtocolV14.IsValidFrame(
                frame.DynamicStates,
                frame.DynamicStateCount,
                frame.DynamicTotalCount))
        {
            throw new ArgumentOutOfRangeException(nameof(frame));
        }
        // Checked after the count checks, so ByteCount always sees counts that are already
        // bounded.
        if (ByteCount(frame) > 1200)
            throw new ArgumentOutOfRangeException(nameof(frame), "snapshot-payload-exceeds-1200");

        writer.WriteByte(MessageType);
        writer.WriteUInt(frame.SnapshotTick);
        PlayableOnlineSnapshotProtocolV13.WriteSequence(ref writer, frame.SnapshotSequence);
        writer.WriteUInt(frame.ServerTick);
        writer.WriteByte(frame.Match.GameState);
        writer.WriteInt(frame.Match.RoundNumber);
        // Actor count goes out as one byte; TryReadHeader requires it to equal the count the
        // reader expects.
        writer.WriteByte((byte)actorCount);
        // One packed int per slot carries the score together with that slot's suicide and
        // team-kill penalties.
        for (var slot = 0; slot < actorCount; slot += 1)
        {
            writer.WriteInt(OnlineScorePenaltyWireV21.Pack(
                frame.Match.Scores[slot],
                PlayableOnlineEventProtocolV11.ScorePenaltyAt(frame.Match.Suicides, slot),
                PlayableOnlineEventProtocolV11.ScorePenaltyAt(frame.Match.TeamKills, slot)));
        }
        // Stored as slot + 1, so -1 (no winner) becomes byte 0.
        writer.WriteByte(EncodeOptionalSlot(frame.Match.WinnerSlot));
        writer.WriteUInt(frame.Match.LatestEventId);
        writer.WriteUInt(frame.Match.LatestCriticalEventId);
        // Each actor's slot byte is written from actor.Slot, not from the loop index.
        for (var index = 0; index < frame.Actors.Length; index += 1)
        {
            var actor = frame.Actors[index];
            writer.WriteByte((byte)actor.Slot);
            WriteVector2(ref writer, actor.Position);
            writer.WriteFloat(actor.RotationDegrees);
            WriteVector2(ref writer, actor.Velocity);
            writer.WriteByte(actor.ActorState);
            writer.WriteByte(actor.IsDashing ? (byte)1 : (byte)0);
            writer.WriteByte(actor.IsStunned ? (byte)1 : (byte)0);
            writer.WriteByte(actor.IsAiming ? (byte)1 : (byte)0);
            writer.WriteFloat(actor.AimPower);
            writer.WriteByte(actor.CharacterVisible ? (byte)1 : (byte)0);
            writer.WriteByte((byte)actor.HeldDiscCount);
            writer.WriteUInt(actor.AckedInputTick);
            writer.WriteByte(actor.RetrieveCharge);
            if ((actor.StatusFlags & ~0xff) != 0)
                throw new ArgumentOutOfRangeException(nameof(frame));
            writer.WriteByte(actor.StatusFlags);
            // Bit 0x10 of StatusFlags is handed to the powerup validator as the lock flag,
            // alongside whether ActorState is 1.
            var hasPowerupLock = (actor.StatusFlags & 0x10) != 0;
            if (!OnlinePowerupReplicationPolicy.IsValidActorPowerupState(
                    actor.ActivePowerup,
                    actor.PowerupMetadata,
                    hasPowerupLock,
                    actor.ActorState == 1))
            {
                throw new ArgumentOutOfRangeException(nameof(frame));
            }
            writer.WriteInt(actor.ActivePowerup);
            writer.WriteUInt(actor.PowerupMetadata);
        }
        // The disc section is a page: total count, first index of the page, then the discs in this
        // page.
        writer.WriteByte((byte)frame.DiscTotalCount);
        writer.WriteByte((byte)frame.DiscPageStart);
        writer.WriteByte((byte)frame.DiscCount);
        // Starting at 0 and requiring each ID to be strictly greater forces IDs to be nonzero and
        // ascending with no duplicates. For example 3, 7, 9 passes, while 3, 3 or 7, 3 throws.
        var previousDiscId = 0u;
        for (var index = 0; index < frame.DiscCount; index += 1)
        {
            var disc = frame.Discs[index];
            // The exception message comes from DescribeInvalidDisc, which names the first failing
            // check.
            if (!IsValidDisc(in disc, actorCount) || disc.EntityId <= previousDiscId)
                throw new ArgumentOutOfRangeException(
                    nameof(frame),
                    DescribeInvalidDisc(in disc, actorCount, previousDiscId));
            previousDiscId = disc.EntityId;
            writer.WriteUInt(disc.EntityId);
            writer.WriteByte(EncodeOptionalSlot(disc.OwnerSlot));
            writer.WriteByte(disc.Movement);
            WriteVector2(ref writer, disc.Position);
            WriteVector2(ref writer, disc.Velocity);
            writer.WriteFloat(disc.RotationDegrees);
            writer.WriteByte(disc.CanBePickedUp ? (byte)1 : (byte)0);
            writer.WriteByte(disc.IsGolden ? (byte)1 : (byte)0);
            writer.WriteInt(disc.DiscPowerup);
            writer.WriteByte(disc.PowerupStateFlags);
            writer.WriteByte(disc.IsMiniDisc ? (byte)1 : (byte)0);
        }
        writer.WriteByte((byte)frame.PowerupCount);
        var previousPowerupId = 0u;
        for (var index = 0; index < frame.PowerupCount; index += 1)
        {
            var powerup = frame.Powerups[index];
            // Same ascending-ID rule as discs, with its own counter.
            if (!IsValidPowerup(powerup) || powerup.EntityId <= previousPowerupId)
                throw new ArgumentOutOfRangeException(nameof(frame));
            previousPowerupId = powerup.EntityId;
            writer.WriteUInt(powerup.EntityId);
            writer.WriteInt(powerup.Power);
            WriteVector2(ref writer, powerup.Position);
            writer.WriteByte(powerup.State);
            writer.WriteByte(powerup.Flags);
        }
        writer.WriteByte((byte)frame.DecoyCount);
        var previousDecoyId = 0u;
        for (var index = 0; index < frame.DecoyCount; index += 1)
        {
            var decoy = frame.Decoys[index];
            // Decoys must have a real owner, so unlike discs their OwnerSlot cannot be -1.
            if (!IsValidDecoy(in decoy, actorCount) || decoy.EntityId <= previousDecoyId)
                throw new ArgumentOutOfRangeException(nameof(frame));
            previousDecoyId = decoy.EntityId;
            writer.WriteUInt(decoy.EntityId);
            writer.WriteByte(EncodeOptionalSlot(decoy.OwnerSlot));
            writer.WriteByte(decoy.ActorState);
            writer.WriteByte(decoy.Flags);
            writer.WriteByte(decoy.HeldDiscCount);
            WriteVector2(ref writer, decoy.Position);
            WriteVector2(ref writer, decoy.Velocity);
            writer.WriteFloat(decoy.RotationDegrees);
            writer.WriteInt(decoy.ActivePowerup);
        }
        writer.WriteByte((byte)frame.EventCount);
        for (var index = 0; index < frame.EventCount; index += 1)
        {
            var @event = frame.Events[index];
            // Event encoding is delegated; actorCount is passed so slot fields inside events can
            // be checked against it.
            PlayableOnlineEventProtocolV11.Write(ref writer, in @event, actorCount);
        }
        // Same total-plus-page layout that TryReadDynamicFrame expects: total count byte, state
        // count byte, then 30 bytes per state.
        writer.WriteByte(frame.DynamicTotalCount);
        writer.WriteByte((byte)frame.DynamicStateCount);
        for (var index = 0; index < frame.DynamicStateCount; index += 1)
        {
            var state = frame.DynamicStates[index];
            writer.WriteByte(state.Index);
            writer.WriteByte(state.Flags);
            writer.WriteFloat(state.Position.x);
            writer.WriteFloat(state.Position.y);
            writer.WriteFloat(state.Position.z);
            writer.WriteFloat(state.RotationDegrees);
            WriteVector2(ref writer, state.LinearVelocity);
            writer.WriteFloat(state.AngularVelocityDegrees);
        }
        // Self state is written last, after every counted section, and without its own validation.
        WriteSelfMotorState(ref writer, frame.SelfMotorState);
        WriteSelfActionState(ref writer, frame.SelfActionState);
        writer.WriteUInt(frame.SelfTeleportTargetDiscId);
    }

    /// <summary>
    /// Parses only the header and advances reader only on success. scoreDestination must have
    /// exactly expectedActorCount entries and receives the net scores. Suicides and team kills go
    /// into newly allocated arrays.
    /// </summary>
    public static bool TryReadHeader(
        ref DataStreamReader reader,
        int expectedActorCount,
        int[] scoreDestination,
        out uint snapshotTick,
        out uint snapshotSequence,
        out uint serverTick,
        out PlayableOnlineSnapshotMatchWireV14 match)
    {
        snapshotTick = 0;
        snapshotSequence = 0;
        serverTick = 0;
        match = default;
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(expectedActorCount) ||
            scoreDestination == null ||
            scoreDestination.Length != expectedActorCount ||
            reader.Length - reader.GetBytesRead() <
                PlayableOnlineEventProtocolV11.SnapshotHeaderBytes(expectedActorCount))
        {
            return false;
        }
        // DataStreamReader is a struct, so candidate is an independent cursor. Returning false
        // leaves the caller's reader position untouched, although scoreDestination may already be
        // partly filled.
        var candidate = reader;
        if (candidate.ReadByte() != MessageType)
            return false;
        snapshotTick = candidate.ReadUInt();
        if (!PlayableOnlineSnapshotProtocolV13.TryReadSequence(ref candidate, out snapshotSequence))
            return false;
        serverTick = candidate.ReadUInt();
        match.GameState = candidate.ReadByte();
        match.RoundNumber = candidate.ReadInt();
        // A byte is read here, so this mismatch is the only count check. Sizes passed the length
        // pre-check only for expectedActorCount.
        var actorCount = candidate.ReadByte();
        if (actorCount != expectedActorCount)
            return false;
        var suicides = new byte[actorCount];
        var teamKills = new byte[actorCount];
        for (var slot = 0; slot < actorCount; slot += 1)
        {
            var packed = candidate.ReadInt();
            // Any packed value whose penalty fields fail validation rejects the whole header.
            if (!OnlineScorePenaltyWireV21.HasValidPenalties(packed))
                return false;
            scoreDestination[slot] = OnlineScorePenaltyWireV21.UnpackNetScore(packed);
            suicides[slot] = (byte)OnlineScorePenaltyWireV21.UnpackSuicides(packed);
            teamKills[slot] = (byte)OnlineScorePenaltyWireV21.UnpackTeamKills(packed);
        }
        match.Scores = scoreDestination;
        match.Suicides = suicides;
        match.TeamKills = teamKills;
        match.WinnerSlot = DecodeOptionalSlot(candidate.ReadByte());
        match.LatestEventId = candidate.ReadUInt();
        match.LatestCriticalEventId = candidate.ReadUInt();
        // Commit point: reader moves past the header only after every field has been read and
        // accepted.
        reader = candidate;
        return true;
    }

    /// <summary>
    /// Entity ID 0 is reserved, OwnerSlot -1 means unowned, and movement is limited to 0 through 5.
    /// Velocity must have a magnitude of at most 256.
    /// </summary>
    public static bool IsValidDisc(in PlayableOnlineSnapshotDiscWireV14 disc, int actorCount)
    {
        return OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) &&
            disc.EntityId != 0 &&
            disc.OwnerSlot >= -1 &&
            disc.OwnerSlot < actorCount &&
            disc.Movement <= 5 &&
            IsWorldPosition(disc.Position) &&
            IsVelocity(disc.Velocity) &&
            IsFinite(disc.RotationDegrees) &&
            OnlinePowerupReplicationPolicy.IsValidDiscPowerupState(
                disc.DiscPowerup,
                disc.PowerupStateFlags);
    }

    /// <summary>
    /// Builds a diagnostic message. The cause list follows the same order as IsValidDisc, with the
    /// ascending-ID check inserted after the zero-ID check. If no earlier check fails, the cause is
    /// assumed to be the powerup state. The text is emitted exactly as the strings below spell it.
    /// </summary>
    public static string DescribeInvalidDisc(
        in PlayableOnlineSnapshotDiscWireV14 disc,
        int actorCount,
        uint previousDiscId)
    {
        var cause = "inconnu";
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            cause = "actorCount";
        else if (disc.EntityId == 0)
            cause = "entityId=0";
        else if (disc.EntityId <= previousDiscId)
            cause = "ordre-entityId";
        else if (disc.OwnerSlot < -1 || disc.OwnerSlot >= actorCount)
            cause = "ownerSlot";
        else if (disc.Movement > 5)
            cause = "movement";
        else if (!IsWorldPosition(disc.Position))
            cause = "position-hors-monde";
        else if (!IsVelocity(disc.Velocity))
            cause = "vitesse-hors-borne";
        else if (!IsFinite(disc.RotationDegrees))
            cause = "rotation";
        else
            cause = "powerup";
        // Reports the speed rather than the components. Velocity (3, 4) prints as 5.00 against the
        // 256 bound that IsVelocity enforces through a squared magnitude of 65536.
        var squaredVelocity = disc.Velocity.x * disc.Velocity.x + disc.Velocity.y * disc.Velocity.y;
        var velocity = squaredVelocity > 0f ? Math.Sqrt(squaredVelocity) : 0d;
        return "disque invalide : cause=" + cause +
            " entityId=" + disc.EntityId.ToString(CultureInfo.InvariantCulture) +
            " ownerSlot=" + disc.OwnerSlot.ToString(CultureInfo.InvariantCulture) +
            " movement=" + disc.Movement.ToString(CultureInfo.InvariantCulture) +
            " position=" + disc.Position.x.ToString("F2", CultureInfo.InvariantCulture) +
            "," + disc.Position.y.ToString("F2", CultureInfo.InvariantCulture) +
            " vitesse=" + velocity.ToString("F2", CultureInfo.InvariantCulture) +
            " (borne 256) actorCount=" + actorCount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Flags must be exactly 0 and State at most 2. There is no velocity check because powerups
    /// carry only a position.
    /// </summary>
    public static bool IsValidPowerup(in PlayableOnlineSnapshotPowerupWireV14 powerup)
    {
        return powerup.EntityId != 0 &&
            OnlinePowerupReplicationPolicy.IsValidPickupPower(powerup.Power) &&
            powerup.State <= 2 &&
            powerup.Flags == 0 &&
            IsWorldPosition(powerup.Position);
    }

    /// <summary>
    /// Only the low five bits of Flags may be set, and HeldDiscCount may be at most 2.
    /// </summary>
    public static bool IsValidDecoy(in PlayableOnlineSnapshotDecoyWireV14 decoy, int actorCount)
    {
        return OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) &&
            decoy.EntityId != 0 &&
            decoy.OwnerSlot >= 0 &&
            decoy.OwnerSlot < actorCount &&
            decoy.ActorState <= 2 &&
            (decoy.Flags & ~0x1f) == 0 &&
            decoy.HeldDiscCount <= 2 &&
            OnlinePowerupReplicationPolicy.IsValidProductMask(decoy.ActivePowerup) &&
            IsWorldPosition(decoy.Position) &&
            IsVelocity(decoy.Velocity) &&
            IsFinite(decoy.RotationDegrees);
    }

    /// <summary>
    /// trailingBytes is how many bytes must remain after this block, so the block length must be
    /// exact. With 2 states and 8 trailing bytes, exactly 2 × 30 + 8 = 68 bytes must follow the two
    /// count bytes.
    /// </summary>
    public static bool TryReadDynamicFrame(
        ref DataStreamReader reader,
        int trailingBytes,
        PlayableOnlineDynamicStateWireV14[] destination,
        out int totalCount,
        out int stateCount)
    {
        totalCount = 0;
        stateCount = 0;
        // The two count bytes are read straight from reader, so a later failure still leaves them
        // consumed.
        if (trailingBytes < 0 ||
            destination == null ||
            reader.Length - reader.GetBytesRead() < 2 + trailingBytes)
            return false;
        totalCount = reader.ReadByte();
        stateCount = reader.ReadByte();
        // At most 2 states per frame, each 30 bytes long: two bytes plus seven 4-byte floats.
        if (stateCount < 0 ||
            stateCount > 2 ||
            stateCount > destination.Length ||
            reader.Length - reader.GetBytesRead() != stateCount * 30 + trailingBytes)
            return false;
        for (var index = 0; index < stateCount; index += 1)
        {
            destination[index] = new PlayableOnlineDynamicStateWireV14
            {
                Index = reader.ReadByte(),
                Flags = reader.ReadByte(),
                Position = new Vector3(
                    reader.ReadFloat(),
                    reader.ReadFloat(),
                    reader.ReadFloat()),
                RotationDegrees = reader.ReadFloat(),
                LinearVelocity = new Vector2(reader.ReadFloat(), reader.ReadFloat()),
                AngularVelocityDegrees = reader.ReadFloat()
            };
        }
        // Field-level validity is decided by the shared frame validator after all states have been
        // copied into destination.
        return PlayableOnlineDynamicFrameProtocolV14.IsValidFrame(
            destination,
            stateCount,
            totalCount);
    }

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
        // Sixteen booleans are packed into one ushort, one bit each in declaration order from bit
        // 0 to bit 15.
        writer.WriteUShort(EncodeMotorStateFlags(state));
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

    private static void WriteSelfActionState(ref DataStreamWriter writer, in PlayableOnlineActionState state)
    {
        writer.WriteFloat(state.attackCooldownTimer);
        writer.WriteFloat(state.lungeCooldownTimer);
        writer.WriteFloat(state.lungeTimer);
        writer.WriteFloat(state.meleeTimer);
        WriteVector2(ref writer, state.lungeDirection);
        // Clamped so that negative or oversized counts fit in one byte instead of wrapping.
        writer.WriteByte((byte)Mathf.Clamp(state.attacksLeft, 0, 255));
        byte flags = 0;
        if (state.isCoolingAttack) flags |= 0x01;
        if (state.stopLungeOnHazards) flags |= 0x02;
        writer.WriteByte(flags);
        writer.WriteFloat(state.retrieveCharge);
    }

    private static ushort EncodeMotorStateFlags(in PlayerMotorState state)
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

    private static void WriteVector2(ref DataStreamWriter writer, Vector2 value)
    {
        writer.WriteFloat(value.x);
        writer.WriteFloat(value.y);
    }

    /// <summary>
    /// Maps -1 to 0 and slot 3 to 4. Callers validate the range first, so the result fits in a
    /// byte.
    /// </summary>
    private static byte EncodeOptionalSlot(int slot) =>
        (byte)(slot + 1);

    /// <summary>
    /// Inverse of EncodeOptionalSlot: byte 0 decodes to -1 (none).
    /// </summary>
    private static int DecodeOptionalSlot(byte encoded) =>
        encoded - 1;

    /// <summary>
    /// Both axes must be finite and strictly less than 10000 in absolute value.
    /// </summary>
    private static bool IsWorldPosition(Vector2 value)
    {
        return IsFinite(value.x) &&
            IsFinite(value.y) &&
            Math.Abs(value.x) < 10000f &&
            Math.Abs(value.y) < 10000f;
    }

    /// <summary>
    /// Compares the squared magnitude against 65536, which is 256 squared, so no square root is
    /// needed.
    /// </summary>
    private static bool IsVelocity(Vector2 value)
    {
        return IsFinite(value.x) &&
            IsFinite(value.y) &&
            value.sqrMagnitude <= 65536f;
    }

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
