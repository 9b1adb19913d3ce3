/*
 * Builds, checks and serialises a per-match award frame: a 4-byte match event id, one actor-count
 * byte, then three award ID bytes per actor. TryCreate copies and validates local data, Write
 * re-validates and throws on a bad frame, and TryReadPayload checks the exact length and actor
 * count and then applies the same IsValid rules. A disposable struct snapshots
 * UnityEngine.Random.state and restores it on Dispose, so draws made inside its using block leave
 * the shared stream where it was.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Reliable message carrying the exact display IDs drawn by the shared
    /// online path. Empty IDs may only trail; no slot can follow a gap.
    /// </summary>
    public static class PlayableOnlineMatchAwardWireV19
    {
        public const byte MessageType = 90;
        public const int AwardsPerActor = 3;
        public const byte EmptyAwardId = 0;
        public const byte MaximumAwardId = 63;
        /// <summary>
        /// The fixed part is the 4-byte event id plus the 1-byte actor count. For example, 4 actors
        /// (if the session policy accepts 4) give 5 + 4 * 3 = 17 payload bytes and an 18-byte
        /// packet.
        /// </summary>
        private const int FixedPayloadBytes = 4 + 1;

        /// <summary>
        /// Throws for a count the session policy rejects, so callers get an exception rather than a
        /// size.
        /// </summary>
        public static int PayloadBytes(int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                throw new ArgumentOutOfRangeException("actorCount");
            return FixedPayloadBytes + actorCount * AwardsPerActor;
        }

        public static int PacketBytes(int actorCount)
        {
            return 1 + PayloadBytes(actorCount);
        }

        public static bool TryCreate(uint matchEventId, int actorCount,
            byte[] awardIds, out PlayableOnlineMatchAwardFrameV19 frame)
        {
            frame = default(PlayableOnlineMatchAwardFrameV19);
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
                || awardIds == null
                || awardIds.Length != actorCount * AwardsPerActor)
                return false;

            // The frame keeps its own array, so a later change to the caller's awardIds does not
            // alter it.
            byte[] copy = new byte[awardIds.Length];
            Array.Copy(awardIds, copy, awardIds.Length);
            frame = new PlayableOnlineMatchAwardFrameV19
            {
                MatchEventId = matchEventId,
                ActorCount = (byte)actorCount,
                AwardIds = copy
            };
            // On failure the frame is reset to default, so callers never receive a half-valid
            // frame.
            if (IsValid(frame))
                return true;

            frame = default(PlayableOnlineMatchAwardFrameV19);
            return false;
        }

        public static bool IsValid(
            in PlayableOnlineMatchAwardFrameV19 frame)
        {
            int actorCount = frame.ActorCount;
            // A zero event id is rejected. The array length must be exactly three IDs per actor.
            if (frame.MatchEventId == 0
                || !OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
                || frame.AwardIds == null
                || frame.AwardIds.Length != actorCount * AwardsPerActor)
                return false;

            // Each actor's three slots are scanned in order. Once a slot is 0, any later non-zero
            // slot for that actor fails. For example, [5,0,0] and [0,0,0] pass, [5,0,7] fails, and
            // any ID above 63 fails.
            for (int actor = 0; actor < actorCount; actor++)
            {
                // This flag is reset for each actor, so the no-gap rule applies within one actor's
                // slots, not across actors.
                bool emptySlot = false;
                for (int slot = 0; slot < AwardsPerActor; slot++)
                {
                    byte id = frame.AwardIds[actor * AwardsPerActor + slot];
                    if (id == EmptyAwardId)
                    {
                        emptySlot = true;
                        continue;
                    }
                    if (id > MaximumAwardId || emptySlot)
                        return false;
                }
            }
            return true;
        }

        public static void Write(ref DataStreamWriter writer,
            in PlayableOnlineMatchAwardFrameV19 frame)
        {
            // Validation runs before any byte is written. An invalid frame throws and leaves the
            // writer untouched. A valid one writes PacketBytes(ActorCount) bytes.
            if (!IsValid(frame))
                throw new ArgumentException(
                    "Match award frame is invalid.", "frame");

            writer.WriteByte(MessageType);
            writer.WriteUInt(frame.MatchEventId);
            writer.WriteByte(frame.ActorCount);
            for (int i = 0; i < frame.AwardIds.Length; i++)
                writer.WriteByte(frame.AwardIds[i]);
        }

        public static bool TryReadPayload(ref DataStreamReader reader,
            int expectedActorCount,
            out PlayableOnlineMatchAwardFrameV19 frame)
        {
            frame = default(PlayableOnlineMatchAwardFrameV19);
            // The support check runs first, so PayloadBytes is never called with a count it would
            // throw on. The remaining bytes must then match that size exactly.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(
                    expectedActorCount)
                || reader.Length - reader.GetBytesRead()
                    != PayloadBytes(expectedActorCount))
                return false;

            uint eventId = reader.ReadUInt();
            byte actorCount = reader.ReadByte();
            // The count on the wire must also equal the count the caller expects. A mismatch fails
            // even when the length happened to fit.
            if (actorCount != expectedActorCount)
                return false;

            byte[] ids = new byte[actorCount * AwardsPerActor];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = reader.ReadByte();
            frame = new PlayableOnlineMatchAwardFrameV19
            {
                MatchEventId = eventId,
                ActorCount = actorCount,
                AwardIds = ids
            };
            // Received IDs go through the same gap and range rules as locally built frames.
            if (IsValid(frame))
                return true;

            frame = default(PlayableOnlineMatchAwardFrameV19);
            return false;
        }
    }

    /// <summary>
    /// Direct award drawing would advance the presentation UnityEngine.Random
    /// stream and therefore the next level traversal. Preserve it here.
    /// </summary>
    public struct PlayableOnlineSharedRandomStateScopeV19 : IDisposable
    {
        /// <summary>
        /// Holds the UnityEngine.Random state as it was when Capture ran.
        /// </summary>
        private readonly UnityEngine.Random.State capturedState;

        private PlayableOnlineSharedRandomStateScopeV19(
            UnityEngine.Random.State state)
        {
            capturedState = state;
        }

        public static PlayableOnlineSharedRandomStateScopeV19 Capture()
        {
            return new PlayableOnlineSharedRandomStateScopeV19(
                UnityEngine.Random.state);
        }

        /// <summary>
        /// Puts back the captured state, undoing any draws made since Capture.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Random.state = capturedState;
        }
    }
}
