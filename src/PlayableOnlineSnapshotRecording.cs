/*
 * Records server captures to a binary stream and reads them back, using BinaryWriter's
 * little-endian layout. The stream starts with a header of magic, format version and actor count,
 * followed by any number of captures, each holding tick, game state, actors, discs and dynamic
 * states. WriteHeader must run once before any WriteCapture. Captures store no actor count of
 * their own, so every capture has to carry exactly the header's count. TryRead parses captures
 * until the stream ends and returns them as PlayableOnlineRecordedCaptureV28 objects; actor and
 * disc fields that are not stored keep their default values, except CharacterVisible, which is set
 * to true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Net.Skeleton;

public static class PlayableOnlineSnapshotRecordingV28
{
    public const uint Magic = 0x52424242;
    public const byte FormatVersion = 1;
    public const long MaximumBytes = 256L * 1024L * 1024L;

    public static void WriteHeader(BinaryWriter writer, int actorCount)
    {
        writer.Write(Magic);
        writer.Write(FormatVersion);
        // Only the low 8 bits of actorCount are kept, and TryRead rejects any count that
        // OnlineSessionPolicy does not support.
        writer.Write((byte)actorCount);
    }

    public static void WriteCapture(
        BinaryWriter writer,
        uint serverTick,
        byte gameState,
        PlayableOnlineSnapshotActorWireV28[] actors,
        int actorCount,
        PlayableOnlineSnapshotDiscWireV14[] discs,
        int discCount,
        PlayableOnlineDynamicStateWireV14[] dynamicStates,
        int dynamicCount)
    {
        writer.Write(serverTick);
        writer.Write(gameState);
        for (var i = 0; i < actorCount; i++)
        {
            var actor = actors[i];
            writer.Write(actor.Position.x);
            writer.Write(actor.Position.y);
            writer.Write(actor.Velocity.x);
            writer.Write(actor.Velocity.y);
            writer.Write(actor.RotationDegrees);
            // One byte holds the low two bits of ActorState plus three booleans: 0x04 dashing,
            // 0x08 stunned and 0x10 aiming. Higher ActorState bits are dropped.
            var flags = (byte)(actor.ActorState & 0x03);
            if (actor.IsDashing) flags |= 0x04;
            if (actor.IsStunned) flags |= 0x08;
            if (actor.IsAiming) flags |= 0x10;
            writer.Write(flags);
        }

        // Only 255 discs fit the one-byte count; with 300 discs, only the first 255 are recorded.
        var exportedDiscCount = Math.Min(discCount, (int)byte.MaxValue);
        writer.Write((byte)exportedDiscCount);
        for (var i = 0; i < exportedDiscCount; i++)
        {
            var disc = discs[i];
            writer.Write(disc.EntityId);
            // The slot is stored plus one, so -1 becomes 0. TryRead subtracts one again.
            writer.Write((byte)(disc.OwnerSlot + 1));
            writer.Write(disc.Position.x);
            writer.Write(disc.Position.y);
            writer.Write(disc.Velocity.x);
            writer.Write(disc.Velocity.y);
            writer.Write(disc.RotationDegrees);
        }

        // Dynamic states are capped at 255 in the same way as discs.
        var exportedDynamicCount = Math.Min(
            dynamicCount,
            (int)byte.MaxValue);
        writer.Write((byte)exportedDynamicCount);
        for (var i = 0; i < exportedDynamicCount; i++)
        {
            var state = dynamicStates[i];
            writer.Write(state.Index);
            writer.Write(state.Flags);
            writer.Write(state.Position.x);
            writer.Write(state.Position.y);
            writer.Write(state.Position.z);
            writer.Write(state.RotationDegrees);
            writer.Write(state.LinearVelocity.x);
            writer.Write(state.LinearVelocity.y);
            writer.Write(state.AngularVelocityDegrees);
        }
    }

    public static bool TryRead(
        Stream stream,
        out int actorCount,
        out List<PlayableOnlineRecordedCaptureV28> captures)
    {
        actorCount = 0;
        captures = new List<PlayableOnlineRecordedCaptureV28>();
        // The reader is never disposed, so the caller's stream stays open after the call.
        var reader = new BinaryReader(stream);
        try
        {
            // A bad magic, version or actor count returns false. Whatever was already read stays
            // in the out parameters.
            if (reader.ReadUInt32() != Magic) return false;
            if (reader.ReadByte() != FormatVersion) return false;
            actorCount = reader.ReadByte();
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                return false;

            // Position and Length must be available, so the stream has to be seekable. Each pass
            // reads one whole capture, and a file that ends exactly on a capture boundary returns
            // true.
            while (stream.Position < stream.Length)
            {
                var capture = new PlayableOnlineRecordedCaptureV28
                {
                    ServerTick = reader.ReadUInt32(),
                    GameState = reader.ReadByte(),
                    Actors = new PlayableOnlineSnapshotActorWireV28[actorCount],
                };
                for (var i = 0; i < actorCount; i++)
                {
                    var actor = new PlayableOnlineSnapshotActorWireV28
                    {
                        Position = new UnityEngine.Vector2(
                            reader.ReadSingle(),
                            reader.ReadSingle()),
                        Velocity = new UnityEngine.Vector2(
                            reader.ReadSingle(),
                            reader.ReadSingle()),
                        RotationDegrees = reader.ReadSingle(),
                    };
                    var flags = reader.ReadByte();
                    actor.ActorState = (byte)(flags & 0x03);
                    actor.IsDashing = (flags & 0x04) != 0;
                    actor.IsStunned = (flags & 0x08) != 0;
                    actor.IsAiming = (flags & 0x10) != 0;
                    // Visibility is not recorded, so every replayed actor is marked visible.
                    actor.CharacterVisible = true;
                    capture.Actors[i] = actor;
                }

                var discCount = reader.ReadByte();
                capture.Discs =
                    new PlayableOnlineSnapshotDiscWireV14[discCount];
                for (var i = 0; i < discCount; i++)
                {
                    // OwnerSlot undoes the writer's +1 shift, so a stored 0 gives -1.
                    capture.Discs[i] = new PlayableOnlineSnapshotDiscWireV14
                    {
                        EntityId = reader.ReadUInt32(),
                        OwnerSlot = reader.ReadByte() - 1,
                        Position = new UnityEngine.Vector2(
                            reader.ReadSingle(),
                            reader.ReadSingle()),
                        Velocity = new UnityEngine.Vector2(
                            reader.ReadSingle(),
                            reader.ReadSingle()),
                        RotationDegrees = reader.ReadSingle(),
                    };
                }

                var dynamicCount = reader.ReadByte();
                capture.DynamicStates =
                    new PlayableOnlineDynamicStateWireV14[dynamicCount];
                for (var i = 0; i < dynamicCount; i++)
                {
                    capture.DynamicStates[i] =
                        new PlayableOnlineDynamicStateWireV14
                        {
                            Index = reader.ReadByte(),
                            Flags = reader.ReadByte(),
                            Position = new UnityEngine.Vector3(
                                reader.ReadSingle(),
                                reader.ReadSingle(),
                                reader.ReadSingle()),
                            RotationDegrees = reader.ReadSingle(),
                            LinearVelocity = new UnityEngine.Vector2(
                                reader.ReadSingle(),
                                reader.ReadSingle()),
                            AngularVelocityDegrees = reader.ReadSingle(),
                        };
                }

                captures.Add(capture);
            }

            return true;
        }
        catch (EndOfStreamException)
        {
            // A stream cut in the middle of a capture drops that partial capture. The read still
            // succeeds if at least one whole capture came before the cut. A file holding only a
            // header, or a truncated header, returns false.
            return captures.Count > 0;
        }
    }
}

/// <summary>
/// One decoded capture. The actor array length comes from the header, and the disc and dynamic
/// array lengths come from the capture's own count bytes.
/// </summary>
public sealed class PlayableOnlineRecordedCaptureV28
{
    public uint ServerTick;
    public byte GameState;
    public PlayableOnlineSnapshotActorWireV28[] Actors;
    public PlayableOnlineSnapshotDiscWireV14[] Discs;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
}
