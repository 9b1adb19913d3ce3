/*
 * Serializes the legacy version-13 snapshot message and sets the rules for sending a registry of
 * up to 255 dynamic object states a few at a time. Write emits one message of type 90 with this
 * layout: tick and sequence header, match state, exactly two actors, the disc list, event
 * playbacks written by PlayableOnlineEventProtocolV11, then one player's motor and action state.
 * The refresh policy computes per-snapshot counts and a rotating cursor. The emission policy
 * copies the next valid registry entries into a frame buffer and hands back the cursor for the
 * next call. The frame protocol checks states against kind flags and numeric bounds, and
 * DescribeInvalidState turns the first failed check into log text.
 */
using System;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;

public static class PlayableOnlineSnapshotWireV13
{
    public const byte MessageType = 90;

    public static int ByteCount(in PlayableOnlineSnapshotWireFrameV13 frame)
    {
        // The size is computed elsewhere from the disc and event counts only, so any layout change
        // in Write has to be mirrored there.
        return PlayableOnlineEventProtocolV11.LegacyV13SnapshotByteCount(
            frame.DiscCount,
            frame.EventCount);
    }

    public static void Write(
        ref DataStreamWriter writer,
        in PlayableOnlineSnapshotWireFrameV13 frame)
    {
        // Malformed counts or an actor array that is not exactly two long throw before anything is
        // written. A zero SnapshotSequence still throws later, from WriteSequence, after the type
        // byte and snapshot tick are already in the writer.
        if (frame.Actors == null || frame.Actors.Length != 2 ||
            frame.Discs == null || frame.DiscCount < 0 ||
            frame.DiscCount > frame.Discs.Length ||
            frame.Events == null || frame.EventCount < 0 ||
            frame.EventCount > frame.Events.Length)
            throw new ArgumentOutOfRangeException("frame");

        writer.WriteByte(MessageType);
        // Field order here is the wire layout: type, snapshot tick, sequence, server tick, then
        // the match fields. A reader has to consume them in the same order.
        writer.WriteUInt(frame.SnapshotTick);
        PlayableOnlineSnapshotProtocolV13.WriteSequence(
            ref writer,
            frame.SnapshotSequence);
        writer.WriteUInt(frame.ServerTick);
        writer.WriteByte(frame.Match.GameState);
        writer.WriteInt(frame.Match.RoundNumber);
        writer.WriteInt(frame.Match.Score0);
        writer.WriteInt(frame.Match.Score1);
        // Slots are sent plus one, so "no slot" (-1) goes out as 0.
        writer.WriteByte(EncodeOptionalSlot(frame.Match.WinnerSlot));
        writer.WriteUInt(frame.Match.LatestEventId);
        writer.WriteUInt(frame.Match.LatestCriticalEventId);
        // The actor count is the literal 2, which matches the length check above.
        writer.WriteByte(2);

        for (var i = 0; i < frame.Actors.Length; i++)
        {
            var actor = frame.Actors[i];
            // Slot and HeldDiscCount are each cut to one byte.
            writer.WriteByte((byte)actor.Slot);
            WriteVector2(ref writer, actor.Position);
            writer.WriteFloat(actor.RotationDegrees);
            WriteVector2(ref writer, actor.Velocity);
            writer.WriteByte(actor.ActorState);
            writer.WriteByte(actor.IsDashing ? (byte)1 : (byte)0);
            writer.WriteByte(actor.IsStunned ? (byte)1 : (byte)0);
            writer.WriteByte(actor.IsAiming ? (byte)1 : (byte)0);
            writer.WriteFloat(actor.AimPower);
            writer.WriteByte(
                actor.CharacterVisible ? (byte)1 : (byte)0);
            writer.WriteByte((byte)actor.HeldDiscCount);
            writer.WriteUInt(actor.AckedInputTick);
            writer.WriteByte(actor.RetrieveCharge);
            writer.WriteByte(actor.StatusFlags);
        }

        // The byte cast keeps only the low 8 bits of DiscCount.
        writer.WriteByte((byte)frame.DiscCount);
        for (var i = 0; i < frame.DiscCount; i++)
        {
            var disc = frame.Discs[i];
            writer.WriteUInt(disc.EntityId);
            writer.WriteByte(EncodeOptionalSlot(disc.OwnerSlot));
            writer.WriteByte(disc.Movement);
            WriteVector2(ref writer, disc.Position);
            WriteVector2(ref writer, disc.Velocity);
            writer.WriteFloat(disc.RotationDegrees);
            writer.WriteByte(
                disc.CanBePickedUp ? (byte)1 : (byte)0);
            writer.WriteByte(disc.IsGolden ? (byte)1 : (byte)0);
        }

        writer.WriteByte((byte)frame.EventCount);
        // Each event is serialized by the event protocol's legacy v13 writer, after the count byte
        // that tells a reader how many follow.
        for (var i = 0; i < frame.EventCount; i++)
        {
            var playback = frame.Events[i];
            PlayableOnlineEventProtocolV11.WriteLegacyV13(
                ref writer,
                in playback);
        }

        // The fixed-size motor and action blocks come after the variable-length disc and event
        // lists and close the packet.
        WriteSelfMotorState(ref writer, frame.SelfMotorState);
        WriteSelfActionState(ref writer, frame.SelfActionState);
    }

    /// <summary>
    /// Rotation is sent as all four quaternion components in x, y, z, w order. actorState is cut to
    /// one byte, and contaminationFlags is cast to uint.
    /// </summary>
    private static void WriteSelfMotorState(
        ref DataStreamWriter writer,
        in global::SOLVEDEX.Simulation.Motor.PlayerMotorState state)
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
        // Sixteen motor booleans travel as one ushort; see EncodeMotorStateFlags.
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

    private static void WriteSelfActionState(
        ref DataStreamWriter writer,
        in PlayableOnlineActionState state)
    {
        writer.WriteFloat(state.attackCooldownTimer);
        writer.WriteFloat(state.lungeCooldownTimer);
        writer.WriteFloat(state.lungeTimer);
        writer.WriteFloat(state.meleeTimer);
        WriteVector2(ref writer, state.lungeDirection);
        // attacksLeft is clamped rather than wrapped, so a negative count sends 0 and anything
        // above 255 sends 255.
        writer.WriteByte((byte)Mathf.Clamp(state.attacksLeft, 0, 255));
        // Bit 0x01 is isCoolingAttack and 0x02 is stopLungeOnHazards; the upper six bits stay
        // zero.
        byte flags = 0;
        if (state.isCoolingAttack) flags |= 0x01;
        if (state.stopLungeOnHazards) flags |= 0x02;
        writer.WriteByte(flags);
        writer.WriteFloat(state.retrieveCharge);
    }

    /// <summary>
    /// Each boolean gets its own bit, from 0x0001 for colliderEnabled up to 0x8000 for isFalling.
    /// All 16 bits are in use, so one more flag would need a wider field.
    /// </summary>
    private static ushort EncodeMotorStateFlags(
        in global::SOLVEDEX.Simulation.Motor.PlayerMotorState state)
    {
        ushort flags = 0;
        if (state.colliderEnabled) flags |= 0x0001;
        if (state.canWalk) flags |= 0x0002;
        if (state.canDash) flags |= 0x0004;
        if (state.canRotate) flags |= 0x0008;
        if (state.isDashing) flags |= 0x0010;
        if (state.stopDashOnHazards) flags |= 0x0020;
        if (state.isDisarmed) flags |= 0x0040;
        if (state.isStunned) flags |= 0x0080;
        if (state.isFrozen) flags |= 0x0100;
        if (state.isLunging) flags |= 0x0200;
        if (state.isShowingOff) flags |= 0x0400;
        if (state.isSpawningIn) flags |= 0x0800;
        if (state.isAiming) flags |= 0x1000;
        if (state.isWading) flags |= 0x2000;
        if (state.isSlimed) flags |= 0x4000;
        if (state.isFalling) flags |= 0x8000;
        return flags;
    }

    private static void WriteVector2(
        ref DataStreamWriter writer,
        Vector2 value)
    {
        writer.WriteFloat(value.x);
        writer.WriteFloat(value.y);
    }

    private static byte EncodeOptionalSlot(int slot)
    {
        // Maps -1 to 0 and slot n to n + 1. The byte cast keeps only the low 8 bits.
        return (byte)(slot + 1);
    }
}

/// <summary>
/// Dynamic states are refreshed round-robin, at most MaximumStatesPerSnapshot per snapshot, over a
/// registry capped at 255 entries so that an index fits in one byte.
/// </summary>
public static class PlayableOnlineDynamicRefreshPolicyV14
{
    public const int MaximumStatesPerSnapshot = 2;
    public const int MaximumRegistryCount = byte.MaxValue;

    public static int CoverageEmissionCount(int totalCount)
    {
        if (totalCount < 0 || totalCount > MaximumRegistryCount)
            throw new ArgumentOutOfRangeException("totalCount");

        // This is the number of snapshots needed to cover every entry once, rounded up. For
        // example, 5 states at 2 per snapshot take 3 emissions, and 0 states take 0.
        return totalCount == 0
            ? 0
            : (totalCount + MaximumStatesPerSnapshot - 1) /
                MaximumStatesPerSnapshot;
    }

    public static int StateCountForEmission(int totalCount)
    {
        if (totalCount < 0 || totalCount > MaximumRegistryCount)
            throw new ArgumentOutOfRangeException("totalCount");

        return Math.Min(totalCount, MaximumStatesPerSnapshot);
    }

    public static int IndexAt(
        int totalCount,
        int cursor,
        int sampleOffset)
    {
        // IndexAt requires a non-empty registry, a cursor inside it, and an offset below this
        // snapshot's state count.
        if (totalCount <= 0 || totalCount > MaximumRegistryCount)
            throw new ArgumentOutOfRangeException("totalCount");
        if (cursor < 0 || cursor >= totalCount)
            throw new ArgumentOutOfRangeException("cursor");
        if (sampleOffset < 0 ||
            sampleOffset >= StateCountForEmission(totalCount))
            throw new ArgumentOutOfRangeException("sampleOffset");

        // The index wraps past the end: with 5 entries, cursor 4 and offset 1 give index 0.
        return (cursor + sampleOffset) % totalCount;
    }

    public static int AdvanceCursor(int totalCount, int cursor)
    {
        // An empty registry keeps the cursor at 0.
        if (totalCount == 0)
            return 0;

        var stateCount = StateCountForEmission(totalCount);
        var lastIndex = IndexAt(totalCount, cursor, stateCount - 1);
        // When the last sampled entry is the final one, the cursor resets to 0; otherwise it moves
        // forward by stateCount, wrapping. With 5 entries the cursor runs 0, 2, 4, 1, 3. Cursor 4
        // samples entries 4 and 0 and moves to 1. Cursor 3 samples entries 3 and 4 and resets to
        // 0.
        return lastIndex + 1 == totalCount
            ? 0
            : (cursor + stateCount) % totalCount;
    }
}

/// <summary>
/// Fills one frame from the registry starting at cursor, skips entries that fail validation, and
/// reports where the next call should begin.
/// </summary>
public static class PlayableOnlineDynamicEmissionPolicyV14
{
    public static bool TryCopyNextFrame(
        PlayableOnlineDynamicStateWireV14[] registryStates,
        int totalCount,
        int cursor,
        PlayableOnlineDynamicStateWireV14[] destination,
        out int stateCount,
        out int nextCursor,
        out int skippedCount,
        out int firstSkippedIndex)
    {
        // Defaults are set first, so the early false returns leave stateCount 0, nextCursor equal
        // to the input cursor, and no skips recorded.
        stateCount = 0;
        nextCursor = cursor;
        skippedCount = 0;
        firstSkippedIndex = -1;
        if (totalCount < 0 || totalCount > PlayableOnlineDynamicRefreshPolicyV14.MaximumRegistryCount ||
            registryStates == null || registryStates.Length < totalCount ||
            destination == null)
            return false;

        stateCount = Math.Min(
            totalCount,
            PlayableOnlineDynamicRefreshPolicyV14.MaximumStatesPerSnapshot);
        if (destination.Length < stateCount)
        {
            stateCount = 0;
            return false;
        }
        // An empty registry succeeds with no states only when cursor is already 0. In both cases
        // nextCursor becomes 0.
        if (totalCount == 0)
        {
            nextCursor = 0;
            return cursor == 0;
        }
        if (cursor < 0 || cursor >= totalCount)
        {
            stateCount = 0;
            return false;
        }

        var selected = 0;
        var lastInspectedIndex = cursor;
        // The scan covers at most one full lap from cursor and stops as soon as stateCount valid
        // states are found. An invalid entry is passed over, and the next valid one takes its
        // place.
        for (
            var offset = 0;
            offset < totalCount && selected < stateCount;
            offset++)
        {
            var index = (cursor + offset) % totalCount;
            lastInspectedIndex = index;
            var state = registryStates[index];
            // An entry whose stored Index differs from its registry position is also skipped. Only
            // the first skipped position is kept for reporting.
            if (state.Index != index ||
                !PlayableOnlineDynamicFrameProtocolV14.IsValidState(
                    state,
                    totalCount))
            {
                if (firstSkippedIndex < 0)
                    firstSkippedIndex = index;
                skippedCount++;
                continue;
            }
            destination[selected++] = state;
        }
        // Finding fewer valid states than required fails the frame, because IsValidFrame demands
        // exactly StateCountForEmission states. The skip counts stay filled in for diagnostics.
        if (selected != stateCount)
        {
            stateCount = 0;
            return false;
        }

        // The next call resumes after the last entry inspected, not at cursor + stateCount. With 5
        // entries, cursor 1 and entry 2 invalid, entries 1 and 3 are copied and nextCursor is 4.
        nextCursor = (lastInspectedIndex + 1) % totalCount;
        return true;
    }
}

/// <summary>
/// Bounds and flag rules that decide whether a single dynamic state, or a whole frame of them, is
/// accepted.
/// </summary>
public static class PlayableOnlineDynamicFrameProtocolV14
{
    /// <summary>
    /// Positions must lie strictly inside ±10000 on each axis, while velocities may reach their
    /// limits inclusively.
    /// </summary>
    private const float WorldLimit = 10000f;
    private const float LinearVelocityLimit = 256f;
    private const float AngularVelocityLimit = 3600f;

    public static bool IsValidFrame(
        PlayableOnlineDynamicStateWireV14[] states,
        int stateCount,
        int totalCount)
    {
        // A frame must hold exactly the number of states a snapshot of this registry size carries:
        // 0 for an empty registry, otherwise min(totalCount, 2).
        if (totalCount < 0 || totalCount > PlayableOnlineDynamicRefreshPolicyV14.MaximumRegistryCount ||
            stateCount < 0 || stateCount > PlayableOnlineDynamicRefreshPolicyV14.MaximumStatesPerSnapshot ||
            stateCount > totalCount || states == null ||
            stateCount > states.Length ||
            (totalCount == 0 && stateCount != 0) ||
            (totalCount > 0 &&
             stateCount !=
             PlayableOnlineDynamicRefreshPolicyV14.StateCountForEmission(
                 totalCount)))
            return false;

        for (var i = 0; i < stateCount; i++)
        {
            if (!IsValidState(states[i], totalCount))
                return false;
            // The same registry index may not appear twice in one frame. With at most two states,
            // this comes down to a single comparison.
            for (var previous = 0; previous < i; previous++)
            {
                if (states[previous].Index == states[i].Index)
                    return false;
            }
        }

        return true;
    }

    public static bool IsValidState(
        in PlayableOnlineDynamicStateWireV14 state,
        int totalCount)
    {
        // Bits 0x08, 0x10, 0x20 and 0x40 form a kind field that must hold exactly one of them. A
        // mixed value such as 0x18 counts as unknown and fails.
        var kind = (byte)(state.Flags & 0x78);
        var knownKind = kind == 0x08 ||
            kind == 0x10 ||
            kind == 0x20 ||
            kind == 0x40;
        // Bit 0x80 is allowed only with kind 0x08 or 0x40. Bits 0x01 to 0x04 are not checked at
        // all.
        var contextualFlagIsValid = (state.Flags & 0x80) == 0 ||
            kind == 0x08 ||
            kind == 0x40;
        // Rotation only has to be finite, while angular velocity must also stay within ±3600
        // degrees.
        return totalCount > 0 &&
            state.Index < totalCount &&
            knownKind &&
            contextualFlagIsValid &&
            IsWorld(state.Position.x) &&
            IsWorld(state.Position.y) &&
            IsWorld(state.Position.z) &&
            IsFinite(state.RotationDegrees) &&
            IsVelocity(state.LinearVelocity.x) &&
            IsVelocity(state.LinearVelocity.y) &&
            IsFinite(state.AngularVelocityDegrees) &&
            Math.Abs(state.AngularVelocityDegrees) <=
                AngularVelocityLimit;
    }

    private static bool IsWorld(float value)
    {
        return IsFinite(value) && Math.Abs(value) < WorldLimit;
    }

    private static bool IsVelocity(float value)
    {
        return IsFinite(value) &&
            Math.Abs(value) <= LinearVelocityLimit;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The first failing check is named in a fixed order for log output. Unlike IsValidState, this
    /// also requires Index to equal expectedIndex. A state that passes every check is still
    /// reported under the contextual-flag cause, because that is the final fallback.
    /// </summary>
    public static string DescribeInvalidState(
        in PlayableOnlineDynamicStateWireV14 state,
        int expectedIndex,
        int totalCount)
    {
        var kind = (byte)(state.Flags & 0x78);
        string cause;
        if (totalCount <= 0)
            cause = "totalCount";
        else if (state.Index != expectedIndex)
            cause = "index-hors-place";
        else if (state.Index >= totalCount)
            cause = "index-hors-borne";
        else if (kind != 0x08 &&
                 kind != 0x10 &&
                 kind != 0x20 &&
                 kind != 0x40)
            cause = "kind";
        else if (!IsWorld(state.Position.x) ||
                 !IsWorld(state.Position.y) ||
                 !IsWorld(state.Position.z))
            cause = "position-hors-monde";
        else if (!IsFinite(state.RotationDegrees))
            cause = "rotation";
        else if (!IsVelocity(state.LinearVelocity.x) ||
                 !IsVelocity(state.LinearVelocity.y))
            cause = "vitesse-lineaire-hors-borne";
        else if (!IsFinite(state.AngularVelocityDegrees) ||
                 Math.Abs(state.AngularVelocityDegrees) >
                     AngularVelocityLimit)
            cause = "vitesse-angulaire-hors-borne";
        else
            cause = "flag-contextuel";

        // All numbers use the invariant culture, and floats use two decimals, so the message text
        // is identical on every locale.
        return "etat dynamique invalide" +
            " : cause=" + cause +
            " index=" + state.Index.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " attendu=" + expectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " kind=" + kind.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " flags=" + state.Flags.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " position=" + state.Position.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "," +
            state.Position.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "," +
            state.Position.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
            " rotation=" + state.RotationDegrees.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
            " vitesse=" + state.LinearVelocity.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "," +
            state.LinearVelocity.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
            " (borne " + LinearVelocityLimit.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ")" +
            " angulaire=" + state.AngularVelocityDegrees.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
            " (borne " + AngularVelocityLimit.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ")" +
            " totalCount=" + totalCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
