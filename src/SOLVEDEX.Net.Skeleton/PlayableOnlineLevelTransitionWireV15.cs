/*
 * Encodes and decodes a level-transition frame as message type 82 followed by a 13-byte payload:
 * epoch, round number, map id and round seed, in that order. Write emits the type byte itself,
 * while TryReadPayload expects the caller to have read that byte already.
 */
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    public static class PlayableOnlineLevelTransitionWireV15
    {
        public const byte MessageType = 82;
        public const int PayloadBytes = 13;
        public const int PacketBytes = PayloadBytes + 1;

        public static void Write(
            ref DataStreamWriter writer,
            in PlayableOnlineLevelTransitionFrameV15 frame)
        {
            writer.WriteByte(MessageType);
            writer.WriteUInt(frame.Epoch);
            writer.WriteInt(frame.RoundNumber);
            writer.WriteByte(frame.MapId);
            writer.WriteUInt(frame.RoundSeed);
        }

        public static bool TryReadPayload(
            ref DataStreamReader reader,
            out PlayableOnlineLevelTransitionFrameV15 frame)
        {
            frame = default(PlayableOnlineLevelTransitionFrameV15);
            // The payload is 4 + 4 + 1 + 4 = 13 bytes; any other remaining length returns false
            // with a default frame, before anything is read.
            if (reader.Length - reader.GetBytesRead() != PayloadBytes)
                return false;

            frame.Epoch = reader.ReadUInt();
            frame.RoundNumber = reader.ReadInt();
            frame.MapId = reader.ReadByte();
            frame.RoundSeed = reader.ReadUInt();
            return true;
        }
    }
}
