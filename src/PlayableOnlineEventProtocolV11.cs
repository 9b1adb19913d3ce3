/*
 * Encodes, decodes and validates the server's critical rule events, and sizes the snapshots that
 * carry them. Write and Read move one fixed sequence of fields: a header, one packed score int per
 * actor, then the round and state block. Write checks only the score and penalty arrays, and Read
 * checks nothing. IsValidAfter and IsValidCriticalEvent are the gate for decoded frames: they
 * check the fields every event shares, then send each event type to its own field-shape rules.
 * SnapshotByteCount adds up section sizes from the constants here, and EventBudgetForSnapshot uses
 * that total to find how many events still fit under MaxSnapshotPayload.
 */
using System;
using Unity.Collections;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Canonical server-owned rule events. The offsets and per-snapshot event budget are the
/// client decoder's contract; producers and transports must not invent parallel
/// serialization rules.
/// </summary>
public static class PlayableOnlineEventProtocolV11
{
    /// <summary>
    /// Fixed number of score slots in the legacy format; WriteLegacyV13 requires exactly this many
    /// scores and LegacyV13SnapshotByteCount sizes actors with it.
    /// </summary>
    public const int LegacyTwoActorCount = 2;
    public const PlayableOnlineEventType LastCriticalType = PlayableOnlineEventType.SeatRestored;
    public const int MaxDiscCount = 15;
    /// <summary>
    /// Hard cap on events in one snapshot: both size functions throw above it, and
    /// EventBudgetForSnapshot never returns more.
    /// </summary>
    public const int MaxEventsPerSnapshot = 12;
    /// <summary>
    /// Matches WriteLegacyV13 byte for byte: 19 header bytes, two 4-byte scores, a 4-byte round, a
    /// 1-byte state code and nine 4-byte floats give 19 + 8 + 4 + 1 + 36 = 68, with no StateData.
    /// </summary>
    public const int LegacyV13EventPayloadBytes = 68;
    /// <summary>
    /// Byte ceiling that EventBudgetForSnapshot subtracts the non-event sections from.
    /// </summary>
    public const int MaxSnapshotPayload = 1200;
    public const int ActorSnapshotBytes = 45;
    public const int DiscFrameHeaderBytes = 3;
    public const int DiscSnapshotBytes = 34;
    public const int PowerupFrameHeaderBytes = 1;
    public const int PowerupSnapshotBytes = 18;
    public const int DecoyFrameHeaderBytes = 1;
    public const int DecoySnapshotBytes = 32;
    public const int SelfMotorStateBytes = 119;
    public const int SelfActionStateBytes = 30;
    public const int DynamicFrameHeaderBytes = 2;
    public const int DynamicStateBytes = 30;
    public const byte LaunchModelV1 = 1;
    public const byte FloorDeathStateCode = 5;
    /// <summary>
    /// Inclusive upper bound for the cellSeconds argument of IsValidPlantBurnedPayload.
    /// </summary>
    public const float PlantFireCellSecondsLimit = 8.0f;

    /// <summary>
    /// Equal to SnapshotHeaderBytes(2) = 28 + 2 * 4, the header for the fixed two-actor legacy
    /// layout.
    /// </summary>
    private const int LegacyV13SnapshotHeaderAndActorCountBytes = 36;
    private const float WorldCoordinateLimit = 10000.0f;
    private const float VelocityLimit = 256.0f;
    /// <summary>
    /// DiscThrown requires StateY to be 1.0 within this margin, so 0.99995 passes and 0.9998 fails.
    /// </summary>
    private const float TimeScalerEpsilon = 0.0001f;
    /// <summary>
    /// A direction counts as a unit vector when its squared length lies in [0.98², 1.02²] =
    /// [0.9604, 1.0404], which avoids taking a square root.
    /// </summary>
    private const float UnitVectorTolerance = 0.02f;
    /// <summary>
    /// Largest gap allowed between a ricochet's StateValue and the speed computed from its
    /// StateVector0.
    /// </summary>
    private const float DerivedMagnitudeTolerance = 0.001f;
    private const int MinimumScore = -99;
    private const int MaximumScore = 99;
    private const int MaximumRoundNumber = 100000;

    /// <summary>
    /// Header size grows by 4 bytes per actor; for example, 2 actors give 28 + 8 = 36.
    /// </summary>
    public static int SnapshotHeaderBytes(int actorCount)
    {
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            throw new ArgumentOutOfRangeException("actorCount");
        }

        return 28 + actorCount * 4;
    }

    /// <summary>
    /// Matches Write exactly: 19 bytes before the scores, 4 per actor for the packed score, then 45
    /// bytes (round 4, code 1, nine floats 36, StateData 4); two actors give 72.
    /// </summary>
    public static int EventPayloadBytes(int actorCount)
    {
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            throw new ArgumentOutOfRangeException("actorCount");
        }

        return 64 + actorCount * 4;
    }

    public static void Write(ref DataStreamWriter writer, in PlayableOnlineEventFrame evt, int actorCount)
    {
        // Only scores and penalty vectors are checked here; every other field is written as given.
        // Null Suicides or TeamKills arrays pass and are packed as zeros through ScorePenaltyAt.
        if (!HasExactValidScores(evt.Scores, actorCount) ||
            !HasValidScorePenaltyVector(evt.Suicides, actorCount) ||
            !HasValidScorePenaltyVector(evt.TeamKills, actorCount))
        {
            throw new ArgumentOutOfRangeException("evt");
        }

        // The field order must match Read exactly, because the stream has no tags and any shift
        // misreads every later field and event.
        writer.WriteUInt(evt.EventId);
        writer.WriteByte((byte)evt.Type);
        writer.WriteUInt(evt.ServerTick);
        writer.WriteUInt(evt.CausalInputTick);
        // Slots are shifted up by one to fit an unsigned byte, so -1 (no slot) goes on the wire as
        // 0 and slot 0 as 1.
        writer.WriteByte(EncodeOptionalSlot(evt.SubjectSlot));
        writer.WriteByte(EncodeOptionalSlot(evt.OtherSlot));
        writer.WriteUInt(evt.EntityId);

        for (int slot = 0; slot < actorCount; slot++)
        {
            // Score, suicides and team kills for one actor share one int, built by
            // OnlineScorePenaltyWireV21.Pack; Read splits it with the matching Unpack calls.
            writer.WriteInt(OnlineScorePenaltyWireV21.Pack(
                evt.Scores[slot], ScorePenaltyAt(evt.Suicides, slot), ScorePenaltyAt(evt.TeamKills, slot)));
        }

        writer.WriteInt(evt.RoundNumber);
        writer.WriteByte(evt.StateCode);
        writer.WriteFloat(evt.StateX);
        writer.WriteFloat(evt.StateY);
        writer.WriteFloat(evt.StateValue);
        writer.WriteFloat(evt.StatePositionX);
        writer.WriteFloat(evt.StatePositionY);
        writer.WriteFloat(evt.StateVector0X);
        writer.WriteFloat(evt.StateVector0Y);
        writer.WriteFloat(evt.StateVector1X);
        writer.WriteFloat(evt.StateVector1Y);
        writer.WriteInt(evt.StateData);
    }

    /// <summary>
    /// The legacy layout has no StateData field and no penalty packing, so events that carry
    /// StateData, or whose type is above PlayerTeleported, are refused rather than truncated.
    /// </summary>
    public static void WriteLegacyV13(ref DataStreamWriter writer, in PlayableOnlineEventFrame evt)
    {
        if (evt.StateData != 0 || (byte)evt.Type > (byte)PlayableOnlineEventType.PlayerTeleported ||
            evt.Scores == null || evt.Scores.Length != LegacyTwoActorCount)
        {
            throw new ArgumentOutOfRangeException("evt");
        }

        writer.WriteUInt(evt.EventId);
        writer.WriteByte((byte)evt.Type);
        writer.WriteUInt(evt.ServerTick);
        writer.WriteUInt(evt.CausalInputTick);
        writer.WriteByte(EncodeOptionalSlot(evt.SubjectSlot));
        writer.WriteByte(EncodeOptionalSlot(evt.OtherSlot));
        writer.WriteUInt(evt.EntityId);
        // Scores go out as raw ints; any suicide or team-kill counts are dropped in this format.
        writer.WriteInt(evt.Scores[0]);
        writer.WriteInt(evt.Scores[1]);
        writer.WriteInt(evt.RoundNumber);
        writer.WriteByte(evt.StateCode);
        writer.WriteFloat(evt.StateX);
        writer.WriteFloat(evt.StateY);
        writer.WriteFloat(evt.StateValue);
        writer.WriteFloat(evt.StatePositionX);
        writer.WriteFloat(evt.StatePositionY);
        writer.WriteFloat(evt.StateVector0X);
        writer.WriteFloat(evt.StateVector0Y);
        writer.WriteFloat(evt.StateVector1X);
        writer.WriteFloat(evt.StateVector1Y);
    }

    public static PlayableOnlineEventFrame Read(ref DataStreamReader reader, int actorCount)
    {
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            throw new ArgumentOutOfRangeException("actorCount");
        }

        // Allocates a new score array, so the returned frame does not share its Scores with any
        // other frame.
        return Read(ref reader, actorCount, new int[actorCount]);
    }

    public static PlayableOnlineEventFrame Read(
        ref DataStreamReader reader, int actorCount, int[] scoreDestination)
    {
        // A null or wrongly sized destination also raises the exception named actorCount.
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || scoreDestination == null || scoreDestination.Length != actorCount)
        {
            throw new ArgumentOutOfRangeException("actorCount");
        }

        // Decoding does no range or shape checks; a decoded frame should pass IsValidCriticalEvent
        // or IsValidAfter before use.
        PlayableOnlineEventFrame evt = new PlayableOnlineEventFrame();
        evt.EventId = reader.ReadUInt();
        evt.Type = (PlayableOnlineEventType)reader.ReadByte();
        evt.ServerTick = reader.ReadUInt();
        evt.CausalInputTick = reader.ReadUInt();
        evt.SubjectSlot = DecodeOptionalSlot(reader.ReadByte());
        evt.OtherSlot = DecodeOptionalSlot(reader.ReadByte());
        evt.EntityId = reader.ReadUInt();
        // The penalty arrays are new on every call; only the score array comes from the caller.
        byte[] suicides = new byte[actorCount];
        byte[] teamKills = new byte[actorCount];
        for (int slot = 0; slot < actorCount; slot++)
        {
            int packedScore = reader.ReadInt();
            scoreDestination[slot] = OnlineScorePenaltyWireV21.UnpackNetScore(packedScore);
            suicides[slot] = (byte)OnlineScorePenaltyWireV21.UnpackSuicides(packedScore);
            teamKills[slot] = (byte)OnlineScorePenaltyWireV21.UnpackTeamKills(packedScore);
        }
        // Scores refers to the caller's array itself, so reading another event into the same
        // buffer overwrites the Scores of every frame read earlier with it.
        evt.Scores = scoreDestination;
        evt.Suicides = suicides;
        evt.TeamKills = teamKills;
        evt.RoundNumber = reader.ReadInt();
        evt.StateCode = reader.ReadByte();
        evt.StateX = reader.ReadFloat();
        evt.StateY = reader.ReadFloat();
        evt.StateValue = reader.ReadFloat();
        evt.StatePositionX = reader.ReadFloat();
        evt.StatePositionY = reader.ReadFloat();
        evt.StateVector0X = reader.ReadFloat();
        evt.StateVector0Y = reader.ReadFloat();
        evt.StateVector1X = reader.ReadFloat();
        evt.StateVector1Y = reader.ReadFloat();
        evt.StateData = reader.ReadInt();
        return evt;
    }

    public static bool IsValidAfter(in PlayableOnlineEventFrame evt, uint previousEventId, int actorCount)
    {
        // Event ids must run with no gap: after 7, only 8 is accepted. uint.MaxValue is excluded
        // because adding 1 would wrap to 0, which the critical check rejects anyway.
        return previousEventId != uint.MaxValue &&
            evt.EventId == previousEventId + 1u &&
            IsValidCriticalEvent(evt, actorCount);
    }

    public static bool IsValidCriticalEvent(in PlayableOnlineEventFrame evt, int actorCount)
    {
        // Shared gate for every type: nonzero id, a type inside the critical range, exact scores,
        // well-formed penalties, a round of at least 1, finite floats, and zero StateData or state
        // vectors for types that do not define them. The per-type branches below assume these
        // already hold.
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) ||
            evt.EventId == 0u ||
            !IsCritical(evt.Type) ||
            !HasExactValidScores(evt.Scores, actorCount) ||
            !HasValidScorePenaltyVector(evt.Suicides, actorCount) ||
            !HasValidScorePenaltyVector(evt.TeamKills, actorCount) ||
            !IsValidRoundNumber(evt.RoundNumber, false) ||
            !AllStateFloatsAreFinite(evt) ||
            (!DefinesStateData(evt.Type) && evt.StateData != 0) ||
            (!DefinesStateVectors(evt.Type) && !HasZeroStateVectors(evt)))
        {
            return false;
        }

        if (evt.Type == PlayableOnlineEventType.RoundStarted ||
            evt.Type == PlayableOnlineEventType.RoundEnded)
        {
            // Round markers name no actor or entity and must carry an entirely zero state block.
            return evt.CausalInputTick == 0u &&
                evt.SubjectSlot == -1 &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                HasZeroState(evt);
        }
        if (evt.Type == PlayableOnlineEventType.MatchEnded)
        {
            // Only a real actor slot is accepted as the subject; there is no other slot, entity or
            // state.
            return evt.CausalInputTick == 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                HasZeroState(evt);
        }

        if (evt.Type == PlayableOnlineEventType.BotControlled ||
            evt.Type == PlayableOnlineEventType.SeatRestored)
        {
            // Same shape as MatchEnded: one subject actor and nothing else.
            return evt.CausalInputTick == 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                HasZeroState(evt);
        }

        if (evt.Type == PlayableOnlineEventType.DiscThrown)
        {
            // Squared length of the throw direction, compared below against the unit-vector band.
            float dirSq = MagnitudeSquared(evt.StateVector0X, evt.StateVector0Y);
            // The only type in this method that requires both a nonzero CausalInputTick and a
            // launch model code; OtherSlot is limited to 0 or 1, StateX to ±90, StateValue to [0,
            // 1], and StateVector1 to the velocity bound.
            return evt.CausalInputTick != 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot >= 0 &&
                evt.OtherSlot <= 1 &&
                evt.EntityId != 0u &&
                evt.StateCode == LaunchModelV1 &&
                evt.StateX >= -90.0f &&
                evt.StateX <= 90.0f &&
                Math.Abs(evt.StateY - 1.0f) <= TimeScalerEpsilon &&
                evt.StateValue >= 0.0f &&
                evt.StateValue <= 1.0f &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY) &&
                dirSq >= (1.0f - UnitVectorTolerance) * (1.0f - UnitVectorTolerance) &&
                dirSq <= (1.0f + UnitVectorTolerance) * (1.0f + UnitVectorTolerance) &&
                IsVelocity(evt.StateVector1X, evt.StateVector1Y);
        }

        if (evt.Type == PlayableOnlineEventType.DiscPickedUp)
        {
            // OtherSlot may be -1 or any actor slot. StateVector0 is bounded as a velocity, while
            // StateVector1 is bounded as a world position.
            return evt.CausalInputTick == 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot >= -1 &&
                evt.OtherSlot < actorCount &&
                evt.EntityId != 0u &&
                evt.StateCode == 0 &&
                evt.StateX.Equals(0.0f) &&
                evt.StateY.Equals(0.0f) &&
                evt.StateValue.Equals(0.0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY) &&
                IsVelocity(evt.StateVector0X, evt.StateVector0Y) &&
                IsWorldPosition(evt.StateVector1X, evt.StateVector1Y);
        }

        if (evt.Type == PlayableOnlineEventType.PlayerRespawned)
        {
            // A respawn names one actor and carries no entity or state.
            return evt.CausalInputTick == 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                HasZeroState(evt);
        }
        if (evt.Type == PlayableOnlineEventType.PlayerAttacked)
        {
            // Needs a causal input tick and an EntityId of 1, 2 or 3, with a zero state block.
            return evt.CausalInputTick != 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot == -1 &&
                evt.EntityId >= 1u &&
                evt.EntityId <= 3u &&
                HasZeroState(evt);
        }

        if (evt.Type == PlayableOnlineEventType.DiscRicochet)
        {
            float beforeSq = MagnitudeSquared(evt.StateX, evt.StateY);
            // Speed after the bounce, from StateVector0; StateValue must agree with it within
            // DerivedMagnitudeTolerance, so a vector of (3, 4) needs a StateValue within 0.001 of
            // 5.
            float afterSpeed = (float)Math.Sqrt(MagnitudeSquared(evt.StateVector0X, evt.StateVector0Y));
            // StateData 0 allows codes 1 to 6, and StateData 1 allows codes 1 to 5; any other
            // StateData, or StateData 1 with code 6, fails. (StateX, StateY) must be a unit
            // vector, and the subject may be -1.
            return evt.StateData == 0 ||
                (evt.StateData == 1 && evt.StateCode != 6)
                ? evt.CausalInputTick == 0u &&
                    evt.SubjectSlot >= -1 &&
                    evt.SubjectSlot < actorCount &&
                    evt.OtherSlot == -1 &&
                    evt.EntityId != 0u &&
                    evt.StateCode >= 1 &&
                    evt.StateCode <= 6 &&
                    evt.StateValue >= 0.0f &&
                    evt.StateValue <= VelocityLimit &&
                    IsWorldPosition(evt.StatePositionX, evt.StatePositionY) &&
                    beforeSq >= (1.0f - UnitVectorTolerance) * (1.0f - UnitVectorTolerance) &&
                    beforeSq <= (1.0f + UnitVectorTolerance) * (1.0f + UnitVectorTolerance) &&
                    IsVelocity(evt.StateVector0X, evt.StateVector0Y) &&
                    IsVelocity(evt.StateVector1X, evt.StateVector1Y) &&
                    Math.Abs(evt.StateValue - afterSpeed) <= DerivedMagnitudeTolerance
                : false;
        }

        if (evt.Type == PlayableOnlineEventType.DiscTeleported)
        {
            // StateX/StateY and StatePosition must both be world positions, and both state vectors
            // must be within the velocity bound.
            return evt.CausalInputTick == 0u &&
                evt.SubjectSlot >= -1 &&
                evt.SubjectSlot < actorCount &&
                evt.OtherSlot == -1 &&
                evt.EntityId != 0u &&
                evt.StateCode == 0 &&
                evt.StateValue.Equals(0.0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY) &&
                IsWorldPosition(evt.StateX, evt.StateY) &&
                IsVelocity(evt.StateVector0X, evt.StateVector0Y) &&
                IsVelocity(evt.StateVector1X, evt.StateVector1Y);
        }

        if (evt.Type == PlayableOnlineEventType.ObstacleStateChanged)
        {
            // The top byte of EntityId is a family tag that must be 1 to 3, and the low 24 bits
            // must be nonzero; 0x02000005 gives family 2 with index 5.
            byte family = (byte)(evt.EntityId >> 24);
            // SubjectSlot is bounded to -1..1 rather than to actorCount. Only StateCode 7 carries
            // a payload, which is checked by IsValidPlantBurnedPayload.
            return evt.CausalInputTick == 0u &&
                evt.SubjectSlot >= -1 &&
                evt.SubjectSlot <= 1 &&
                evt.OtherSlot >= -1 &&
                evt.OtherSlot < actorCount &&
                evt.EntityId != 0u &&
                family >= 1 && family <= 3 &&
                (evt.EntityId & 0x00ffffffu) != 0u &&
                evt.StateCode >= 1 &&
                evt.StateCode <= 7 &&
                evt.StatePositionX.Equals(0.0f) &&
                evt.StatePositionY.Equals(0.0f) &&
                (evt.StateCode != 7 ||
                 IsValidPlantBurnedPayload(evt.StateX, evt.StateY, evt.StateValue));
        }

        if (evt.Type == PlayableOnlineEventType.LevelBoundaryShrinkStarted)
        {
            // The shrink start carries one world point in StateX/StateY and nothing else.
            return evt.CausalInputTick == 0u &&
                evt.SubjectSlot == -1 &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                evt.StateCode == 0 &&
                evt.StateValue.Equals(0.0f) &&
                IsWorldPosition(evt.StateX, evt.StateY) &&
                evt.StatePositionX.Equals(0.0f) &&
                evt.StatePositionY.Equals(0.0f);
        }
        if (evt.Type == PlayableOnlineEventType.LevelBoundaryShrinkStopped)
        {
            // The shrink stop allows only a non-negative StateValue; every other state float must
            // be zero.
            return evt.CausalInputTick == 0u &&
                evt.SubjectSlot == -1 &&
                evt.OtherSlot == -1 &&
                evt.EntityId == 0u &&
                evt.StateCode == 0 &&
                evt.StateValue >= 0.0f &&
                evt.StateX.Equals(0.0f) &&
                evt.StateY.Equals(0.0f) &&
                evt.StatePositionX.Equals(0.0f) &&
                evt.StatePositionY.Equals(0.0f);
        }

        if (evt.Type == PlayableOnlineEventType.MeleeClash)
        {
            // An actor subject with an optional other slot; the code and value pairing is checked
            // by IsValidMeleeFeedbackState.
            return evt.CausalInputTick == 0u &&
                IsActorSlot(evt.SubjectSlot, actorCount) &&
                evt.OtherSlot >= -1 &&
                evt.OtherSlot < actorCount &&
                evt.EntityId == 0u &&
                IsValidMeleeFeedbackState(evt.StateCode, evt.StateValue) &&
                evt.StateX.Equals(0.0f) &&
                evt.StateY.Equals(0.0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.PowerupSpawned)
        {
            // StateData must be a valid pickup power according to OnlinePowerupReplicationPolicy,
            // and the only float data allowed is the spawn position.
            return evt.CausalInputTick == 0u && evt.SubjectSlot == -1 && evt.OtherSlot == -1 &&
                evt.EntityId != 0u && evt.StateCode == 0 &&
                OnlinePowerupReplicationPolicy.IsValidPickupPower(evt.StateData) &&
                evt.StateX.Equals(0f) && evt.StateY.Equals(0f) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.PowerupCollected)
        {
            // The code must be the Collected reason and StateData a single product.
            return evt.CausalInputTick == 0u && IsActorSlot(evt.SubjectSlot, actorCount) && evt.OtherSlot == -1 &&
                evt.EntityId != 0u && evt.StateCode == (byte)PlayableOnlinePowerupDestroyReason.Collected &&
                OnlinePowerupReplicationPolicy.IsSingleProductPowerup(evt.StateData) &&
                evt.StateX.Equals(0f) && evt.StateY.Equals(0f) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.PowerupDestroyed)
        {
            // The code must fall in the destroy-reason range from Hazard to RoundCleanup
            // inclusive.
            return evt.CausalInputTick == 0u && evt.SubjectSlot == -1 && evt.OtherSlot == -1 &&
                evt.EntityId != 0u && evt.StateCode >= (byte)PlayableOnlinePowerupDestroyReason.Hazard &&
                evt.StateCode <= (byte)PlayableOnlinePowerupDestroyReason.RoundCleanup &&
                OnlinePowerupReplicationPolicy.IsValidPickupPower(evt.StateData) &&
                evt.StateX.Equals(0f) && evt.StateY.Equals(0f) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.DiscExploded)
        {
            // StateCode must be 0 or 1. StateData must be a valid product mask that includes
            // ExplosiveDisc and excludes MultiDisc.
            return evt.CausalInputTick == 0u && evt.SubjectSlot >= -1 && evt.SubjectSlot < actorCount &&
                evt.OtherSlot == -1 && evt.EntityId != 0u && IsStrictBooleanByte(evt.StateCode) &&
                OnlinePowerupReplicationPolicy.IsValidProductMask(evt.StateData) && (evt.StateData & OnlinePowerupReplicationPolicy.ExplosiveDisc) != 0 &&
                (evt.StateData & OnlinePowerupReplicationPolicy.MultiDisc) == 0 &&
                evt.StateX.Equals(0f) && evt.StateY.Equals(0f) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.DiscMultiBurst)
        {
            // Bits 0x100 and 0x20 of StateData (288 = 256 + 32) choose the code: if either is set
            // the code must be 4, otherwise 5.
            int expectedCode = (evt.StateData & 288) != 0 ? 4 : 5;
            return evt.CausalInputTick == 0u && IsActorSlot(evt.SubjectSlot, actorCount) && evt.OtherSlot == -1 &&
                evt.EntityId != 0u && evt.StateCode == expectedCode &&
                OnlinePowerupReplicationPolicy.IsValidProductMask(evt.StateData) && (evt.StateData & OnlinePowerupReplicationPolicy.MultiDisc) != 0 &&
                evt.StateX.Equals(0f) && evt.StateY.Equals(0f) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY);
        }
        if (evt.Type == PlayableOnlineEventType.PlayerTeleported)
        {
            // Two accepted shapes: a disc form (code 0, nonzero entity, StateData equal to
            // TeleportDisc) and a player form (code 1, no entity, StateData 0); anything else
            // fails.
            bool disc = evt.StateCode == 0 && evt.EntityId != 0u && evt.StateData == OnlinePowerupReplicationPolicy.TeleportDisc;
            bool player = evt.StateCode == 1 && evt.EntityId == 0u && evt.StateData == 0;
            return evt.CausalInputTick == 0u && IsActorSlot(evt.SubjectSlot, actorCount) && evt.OtherSlot == -1 &&
                (disc || player) && evt.StateValue.Equals(0f) &&
                IsWorldPosition(evt.StatePositionX, evt.StatePositionY) && IsWorldPosition(evt.StateX, evt.StateY);
        }
        if (evt.Type == PlayableOnlineEventType.FloorStateChanged)
        {
            PlayableOnlineFloorFamilyV15 family;
            int storeIndex;
            PlayableOnlineFloorPhaseV15 phase = (PlayableOnlineFloorPhaseV15)evt.StateCode;
            // StateData may be nonzero only in the Falling phase, and never above
            // OccupiedMaskForCount(actorCount). EntityId must decode through the floor registry
            // with a non-negative store index and a phase valid for its family.
            if (evt.ServerTick == 0u || evt.CausalInputTick != 0u || evt.SubjectSlot != -1 || evt.OtherSlot != -1 ||
                !PlayableOnlineFloorRegistryV15.TryDecode(evt.EntityId, out family, out storeIndex) ||
                storeIndex < 0 || !PlayableOnlineFloorRegistryV15.IsValidPhase(family, phase) ||
                evt.StateData < 0 || evt.StateData > OnlineSessionPolicy.OccupiedMaskForCount(actorCount) ||
                !(phase == PlayableOnlineFloorPhaseV15.Falling || evt.StateData == 0) ||
                !evt.StateX.Equals(0f) || !evt.StateY.Equals(0f) || !evt.StateValue.Equals(0f) ||
                !evt.StatePositionX.Equals(0f) || !evt.StatePositionY.Equals(0f))
            {
                return false;
            }
            return true;
        }

        // Any type not matched above reaches this point and is accepted only if it is PlayerDied.
        uint causalEntityId, causalEventId;
        bool floorDeath = TryGetFloorDeathCause(evt, out causalEntityId, out causalEventId);
        // A death with code 5 that names an entity or carries StateData is not a plain death, so
        // it has to satisfy the floor-death path instead.
        bool nonFloorDeath = evt.StateCode != FloorDeathStateCode || (evt.EntityId == 0u && evt.StateData == 0);
        // A plain death needs StateData 0, and may name an entity only when OtherSlot is an actor.
        // The code must not exceed BotFriendlyFire, and every state float except the vectors must
        // be zero.
        return evt.CausalInputTick == 0u &&
            evt.Type == PlayableOnlineEventType.PlayerDied &&
            IsActorSlot(evt.SubjectSlot, actorCount) &&
            evt.OtherSlot >= -1 && evt.OtherSlot < actorCount &&
            (floorDeath || (nonFloorDeath && evt.StateData == 0 && (evt.EntityId == 0u || evt.OtherSlot >= 0))) &&
            evt.StateCode <= (byte)OnlineDeathCause.BotFriendlyFire &&
            evt.StateX.Equals(0.0f) &&
            evt.StateY.Equals(0.0f) &&
            evt.StateValue.Equals(0.0f) &&
            evt.StatePositionX.Equals(0.0f) &&
            evt.StatePositionY.Equals(0.0f);
    }

    /// `cellSeconds` is the fire time within the burning cell, bounded by the
    /// shared 8 second burning horizon.
    public static bool IsValidPlantBurnedPayload(
        float cellWorldX, float cellWorldY, float cellSeconds)
    {
        // Zero seconds fails and exactly 8 passes; coordinates must be finite and inside the world
        // bound.
        return IsFinite(cellWorldX) &&
            IsFinite(cellWorldY) &&
            IsFinite(cellSeconds) &&
            IsWorldPosition(cellWorldX, cellWorldY) &&
            cellSeconds > 0.0f &&
            cellSeconds <= PlantFireCellSecondsLimit;
    }

    /// Strict melee feedback codes. Only codes 1 and 5 may carry a StateValue of 1.
    public static bool IsValidMeleeFeedbackState(byte stateCode, float stateValue)
    {
        // Codes above 5 always fail; for example, code 3 with value 1 fails because only codes 1
        // and 5 allow 1.
        if (stateCode > 5)
        {
            return false;
        }
        if (stateCode == 1 || stateCode == 5)
        {
            return stateValue.Equals(0.0f) || stateValue.Equals(1.0f);
        }
        return stateValue.Equals(0.0f);
    }

    /// Returns true only for a floor death: EntityId names the floor and
    /// StateData holds the earlier floor event that caused it.
    public static bool TryGetFloorDeathCause(
        in PlayableOnlineEventFrame evt, out uint floorEntityId, out uint causalFloorEventId)
    {
        // Outputs are cleared first, so every false return reports zero ids.
        floorEntityId = 0u;
        causalFloorEventId = 0u;
        PlayableOnlineFloorFamilyV15 family;
        int storeIndex;
        // Beyond the type and code, the floor id must decode through the floor registry and the
        // tick and StateData must be nonzero.
        if (evt.Type != PlayableOnlineEventType.PlayerDied || evt.ServerTick == 0u ||
            evt.StateCode != FloorDeathStateCode || evt.EntityId == 0u || evt.StateData == 0 ||
            !PlayableOnlineFloorRegistryV15.TryDecode(evt.EntityId, out family, out storeIndex))
        {
            return false;
        }
        floorEntityId = evt.EntityId;
        causalFloorEventId = (uint)evt.StateData;
        // The cause must come earlier: StateData 40 with EventId 42 passes, while 42 or higher
        // fails. A negative StateData cast to uint becomes very large and so fails this test.
        return causalFloorEventId != 0u && causalFloorEventId < evt.EventId;
    }

    public static int LegacyV13SnapshotByteCount(int discCount, int eventCount)
    {
        if (discCount < 0 || discCount > 4)
        {
            throw new ArgumentOutOfRangeException("discCount");
        }
        if (eventCount < 0 || eventCount > MaxEventsPerSnapshot)
        {
            throw new ArgumentOutOfRangeException("eventCount");
        }

        // With no discs or events this totals 36 + 72 + 3 + 1 + 119 + 30 = 261; 4 discs and 12
        // events add 112 + 816, giving 1189.
        return LegacyV13SnapshotHeaderAndActorCountBytes +
            LegacyTwoActorCount * 36 +
            DiscFrameHeaderBytes +
            discCount * 28 +
            PowerupFrameHeaderBytes +
            eventCount * LegacyV13EventPayloadBytes +
            SelfMotorStateBytes +
            SelfActionStateBytes;
    }

    public static int SnapshotByteCount(
        int actorCount, int discCount, int powerupCount, int decoyCount,
        int eventCount, int dynamicStateCount)
    {
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            throw new ArgumentOutOfRangeException("actorCount");
        }
        if (discCount < 0 || discCount > MaxDiscCount)
        {
            throw new ArgumentOutOfRangeException("discCount");
        }
        if (powerupCount < 0 || powerupCount > 1)
        {
            throw new ArgumentOutOfRangeException("powerupCount");
        }
        if (decoyCount < 0 || decoyCount > 6)
        {
            throw new ArgumentOutOfRangeException("decoyCount");
        }
        if (eventCount < 0 || eventCount > MaxEventsPerSnapshot)
        {
            throw new ArgumentOutOfRangeException("eventCount");
        }
        if (dynamicStateCount < 0 || dynamicStateCount > 2)
        {
            throw new ArgumentOutOfRangeException("dynamicStateCount");
        }

        // Sections in wire order, each with its own count header. The event section's 1-byte
        // header reuses PowerupFrameHeaderBytes, and 4 more bytes close the sum. For 2 actors and
        // all counts zero: 36 + 90 + 3 + 1 + 1 + 1 + 2 + 119 + 30 + 4 = 287.
        return SnapshotHeaderBytes(actorCount) +
            actorCount * ActorSnapshotBytes +
            DiscFrameHeaderBytes +
            discCount * DiscSnapshotBytes +
            PowerupFrameHeaderBytes +
            powerupCount * PowerupSnapshotBytes +
            DecoyFrameHeaderBytes +
            decoyCount * DecoySnapshotBytes +
            PowerupFrameHeaderBytes +
            eventCount * EventPayloadBytes(actorCount) +
            DynamicFrameHeaderBytes +
            dynamicStateCount * DynamicStateBytes +
            SelfMotorStateBytes +
            SelfActionStateBytes +
            4;
    }

    public static int EventBudgetForSnapshot(
        int actorCount, int discCount, int powerupCount, int decoyCount, int dynamicStateCount)
    {
        // Sizes the snapshot with zero events, then fills the remaining bytes with whole events.
        int baseBytes = SnapshotByteCount(
            actorCount, discCount, powerupCount, decoyCount, 0, dynamicStateCount);
        // Integer division rounds down, and Max(0, …) keeps the result from going negative. For 2
        // actors with nothing else, (1200 − 287) / 72 = 12; adding 15 discs (510 bytes) gives 403
        // / 72 = 5.
        return Math.Min(
            MaxEventsPerSnapshot,
            Math.Max(0, (MaxSnapshotPayload - baseBytes) / EventPayloadBytes(actorCount)));
    }

    public static int ProjectedSnapshotByteCountV14(
        int actorCount, int discCount, int eventCount, int dynamicStateCount)
    {
        // Overload with no powerups and no decoys.
        return SnapshotByteCount(actorCount, discCount, 0, 0, eventCount, dynamicStateCount);
    }

    public static int ProjectedSnapshotByteCountV14(
        int actorCount, int discCount, int powerupCount, int decoyCount,
        int eventCount, int dynamicStateCount)
    {
        return SnapshotByteCount(
            actorCount, discCount, powerupCount, decoyCount, eventCount, dynamicStateCount);
    }

    public static bool IsCausallyValidAtSnapshot(
        in PlayableOnlineEventFrame evt, uint snapshotServerTick, uint snapshotLatestCriticalEventId)
    {
        // Rejects an event that is already covered by the snapshot's latest critical id but
        // stamped after the snapshot tick; with latest id 10 and snapshot tick 100, event 8 at
        // tick 105 fails.
        return evt.EventId > snapshotLatestCriticalEventId || evt.ServerTick <= snapshotServerTick;
    }

    /// <summary>
    /// Accepts only 0 or 1.
    /// </summary>
    public static bool IsStrictBooleanByte(byte value) { return value <= 1; }
    public static bool IsValidScore(int value)
    {
        return value >= MinimumScore && value <= MaximumScore;
    }

    /// Score, Suicide, and TeamKill are one three-field-per-actor wire unit.
    public static bool HasValidScorePenaltyVector(byte[] penalties, int actorCount)
    {
        // A null array counts as valid, because writers encode it as all zeros; a non-null array
        // must have exactly actorCount entries.
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
        {
            return false;
        }
        if (penalties == null)
        {
            return true;
        }
        if (penalties.Length != actorCount)
        {
            return false;
        }
        for (int slot = 0; slot < actorCount; slot++)
        {
            if (!OnlineScorePenaltyWireV21.IsValidPenalty(penalties[slot]))
            {
                return false;
            }
        }
        return true;
    }

    public static int ScorePenaltyAt(byte[] penalties, int slot)
    {
        // Any missing array or out-of-range slot yields 0, which is what Write packs for an actor
        // without penalty data.
        return penalties != null && slot >= 0 && slot < penalties.Length ? penalties[slot] : 0;
    }

    public static bool HasExactValidScores(int[] scores, int actorCount)
    {
        // Unlike penalties, scores must be present with exactly actorCount entries, each within
        // −99..99.
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || scores == null || scores.Length != actorCount)
        {
            return false;
        }

        for (int slot = 0; slot < actorCount; slot++)
        {
            if (!IsValidScore(scores[slot]))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValidRoundNumber(int value, bool allowZero)
    {
        // Critical events pass allowZero false, so round 0 is rejected for them.
        return value >= (allowZero ? 0 : 1) && value <= MaximumRoundNumber;
    }

    private static bool IsCritical(PlayableOnlineEventType type)
    {
        // The critical types are the inclusive byte range from RoundStarted to LastCriticalType,
        // so the enum's numeric order decides membership.
        return (byte)type >= (byte)PlayableOnlineEventType.RoundStarted &&
            (byte)type <= (byte)LastCriticalType;
    }

    private static bool DefinesStateVectors(PlayableOnlineEventType type)
    {
        // Only these disc types may carry nonzero state vectors; every other type must send all
        // four as zero.
        return type == PlayableOnlineEventType.DiscThrown ||
            type == PlayableOnlineEventType.DiscRicochet ||
            type == PlayableOnlineEventType.DiscPickedUp ||
            type == PlayableOnlineEventType.DiscTeleported;
    }

    private static bool DefinesStateData(PlayableOnlineEventType type)
    {
        // Types outside this set must send StateData 0.
        return type == PlayableOnlineEventType.DiscRicochet ||
            type == PlayableOnlineEventType.PowerupSpawned ||
            type == PlayableOnlineEventType.PowerupCollected ||
            type == PlayableOnlineEventType.PowerupDestroyed ||
            type == PlayableOnlineEventType.DiscExploded ||
            type == PlayableOnlineEventType.DiscMultiBurst ||
            type == PlayableOnlineEventType.PlayerTeleported ||
            type == PlayableOnlineEventType.FloorStateChanged ||
            type == PlayableOnlineEventType.PlayerDied;
    }

    private static bool HasZeroState(in PlayableOnlineEventFrame evt)
    {
        // Every state field, including the vectors, must be zero.
        return evt.StateCode == 0 &&
            evt.StateData == 0 &&
            evt.StateX.Equals(0.0f) &&
            evt.StateY.Equals(0.0f) &&
            evt.StateValue.Equals(0.0f) &&
            evt.StatePositionX.Equals(0.0f) &&
            evt.StatePositionY.Equals(0.0f) &&
            HasZeroStateVectors(evt);
    }

    private static bool HasZeroStateVectors(in PlayableOnlineEventFrame evt)
    {
        return evt.StateVector0X.Equals(0.0f) &&
            evt.StateVector0Y.Equals(0.0f) &&
            evt.StateVector1X.Equals(0.0f) &&
            evt.StateVector1Y.Equals(0.0f);
    }

    private static bool AllStateFloatsAreFinite(in PlayableOnlineEventFrame evt)
    {
        return IsFinite(evt.StateX) &&
            IsFinite(evt.StateY) &&
            IsFinite(evt.StateValue) &&
            IsFinite(evt.StatePositionX) &&
            IsFinite(evt.StatePositionY) &&
            IsFinite(evt.StateVector0X) &&
            IsFinite(evt.StateVector0Y) &&
            IsFinite(evt.StateVector1X) &&
            IsFinite(evt.StateVector1Y);
    }

    private static bool IsActorSlot(int slot, int actorCount)
    {
        return slot >= 0 && slot < actorCount;
    }

    private static bool IsWorldPosition(float x, float y)
    {
        // The bound is strict, and NaN fails both comparisons.
        return Math.Abs(x) < WorldCoordinateLimit &&
            Math.Abs(y) < WorldCoordinateLimit;
    }

    private static bool IsVelocity(float x, float y)
    {
        // Compares squared magnitude against 256² = 65536; NaN fails the comparison.
        return MagnitudeSquared(x, y) <= VelocityLimit * VelocityLimit;
    }

    private static float MagnitudeSquared(float x, float y)
    {
        return x * x + y * y;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static byte EncodeOptionalSlot(int slot)
    {
        // Inverse of DecodeOptionalSlot; a slot of −1 becomes 0.
        return (byte)(slot + 1);
    }

    private static int DecodeOptionalSlot(byte encoded)
    {
        // A byte decodes to a value from −1 to 254, so range checks belong to the validators.
        return encoded - 1;
    }
}
