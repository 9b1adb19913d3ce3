/*
 * Encodes and decodes two fixed-length rejoin messages, RejoinAccepted and SeatHandback, each
 * framed as one type byte followed by a fixed payload. Each writer validates its values before
 * emitting anything, so a refused write leaves the stream untouched. Each message has two readers:
 * one takes a DataStreamReader already past the type byte, the other a raw byte slice holding only
 * the payload. Both readers demand the exact payload length and then apply the writer's
 * validation. Refusals come back as short tokens rather than exceptions, and value stays default
 * on every refusal.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// RejoinAccepted (type 26): 3 bytes of payload - seat, actor count and the client's
    /// matchmaking regime. No tick, no code, no nonce, no key: only local facts the service
    /// already holds.
    /// </summary>
    public static class RejoinAcceptedWireV28
    {
        public const byte MessageType = 26;
        public const int PayloadBytes = 3;
        /// <summary>
        /// The type byte plus the three payload bytes, which is exactly what TryWrite emits.
        /// </summary>
        public const int MessageBytes = 4;

        // The regime byte: custom or matchmade.
        public const byte RegimeCustom = 0;
        /// <summary>
        /// TryInterpret refuses any regime byte other than these two, so a reader never maps an
        /// unknown regime to either value.
        /// </summary>
        public const byte RegimeMatchmade = 1;

        /// <summary>
        /// A supported actor count and a seat inside it. A malformed pair is rejected before
        /// anything is written.
        /// </summary>
        public static bool IsValid(int seat, int actorCount)
        {
            // Takes ints, so a negative seat is refused here; the byte-based TryInterpret only
            // needs the upper bound.
            return OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
                && seat >= 0 && seat < actorCount;
        }

        /// <summary>
        /// Returns false and writes nothing on an invalid pair, so a caller can discard the writer
        /// without rolling anything back. The byte casts below run only after IsValid has accepted
        /// the pair.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer, int seat, int actorCount, bool matchmade)
        {
            if (!IsValid(seat, actorCount))
            {
                return false;
            }

            writer.WriteByte(MessageType);
            writer.WriteByte((byte)seat);
            writer.WriteByte((byte)actorCount);
            writer.WriteByte(matchmade ? RegimeMatchmade : RegimeCustom);
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, out RejoinAcceptedV28 value, out string refusal)
        {
            value = default(RejoinAcceptedV28);
            refusal = null;
            try
            {
                // Counts only the bytes after the current position, so the caller must already
                // have consumed the type byte. For example, reading a full four-byte message from
                // its start leaves four bytes, which are refused as trailing bytes.
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "rejoin_accepted_truncated";
                    return false;
                }
                if (remaining > PayloadBytes)
                {
                    refusal = "rejoin_accepted_trailing_bytes";
                    return false;
                }

                byte seat = reader.ReadByte();
                byte actorCount = reader.ReadByte();
                byte regime = reader.ReadByte();
                return TryInterpret(seat, actorCount, regime, out value, out refusal);
            }
            catch (Exception error)
            {
                value = default(RejoinAcceptedV28);
                refusal = "rejoin_accepted_unreadable:" + error.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length, out RejoinAcceptedV28 value, out string refusal)
        {
            value = default(RejoinAcceptedV28);
            refusal = null;
            // Rejects a null buffer or a slice outside the array before any index is read. The
            // slice must hold the payload only, without the type byte.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            {
                refusal = "rejoin_accepted_truncated:buffer";
                return false;
            }

            if (length < PayloadBytes)
            {
                refusal = "rejoin_accepted_truncated";
                return false;
            }
            if (length > PayloadBytes)
            {
                refusal = "rejoin_accepted_trailing_bytes";
                return false;
            }

            return TryInterpret(data[start], data[start + 1], data[start + 2], out value, out refusal);
        }

        private static bool TryInterpret(byte seat, byte actorCount, byte regime,
                                         out RejoinAcceptedV28 value, out string refusal)
        {
            value = default(RejoinAcceptedV28);
            refusal = null;

            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                refusal = "rejoin_accepted_actor_count_invalid";
                return false;
            }
            // Both bytes are unsigned, so no lower-bound check is needed.
            if (seat >= actorCount)
            {
                refusal = "rejoin_accepted_seat_out_of_range";
                return false;
            }
            if (regime != RegimeCustom && regime != RegimeMatchmade)
            {
                // Anything but the two known regime bytes is malformed here.
                refusal = "rejoin_accepted_regime_unknown";
                return false;
            }

            value = new RejoinAcceptedV28
            {
                Seat = seat,
                ActorCount = actorCount,
                Matchmade = regime == RegimeMatchmade,
            };
            return true;
        }
    }

    /// <summary>
    /// SeatHandback (type 94): seat, acknowledged tick, anchor and a bot mask - 10 bytes of
    /// payload, rejected when the ack is zero, the mask names a seat outside the roster or the
    /// mask lacks the seat's own bit.
    /// </summary>
    public static class SeatHandbackWireV28
    {
        public const byte MessageType = 94;
        public const int PayloadBytes = 10;
        /// <summary>
        /// One type byte, then seat (1), AckTick (4), Anchor (4) and BotMask (1): 1 + 1 + 4 + 4 + 1
        /// = 11.
        /// </summary>
        public const int MessageBytes = 11;

        /// <summary>
        /// The canonical shape, checked against the actor count: seat inside the roster, ack a
        /// real reached tick, the bot mask naming only seats the roster actually occupies and
        /// always including the seat's own bit. Null when the value is valid.
        /// </summary>
        public static string DescribeViolation(in SeatHandbackV28 value, int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                return "seat_handback_actor_count_invalid";
            }
            if (value.Seat < 0 || value.Seat >= actorCount)
            {
                return "seat_handback_seat_out_of_range";
            }
            if (value.AckTick == 0)
            {
                return "seat_handback_ack_zero";
            }
            int occupied = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
            // Any mask bit outside the roster's occupied mask refuses the value.
            if ((value.BotMask & ~occupied) != 0)
            {
                return "seat_handback_mask_out_of_roster";
            }
            // Example: seat 1 gives seatBit 2, so a BotMask of 1 (seat 0 only) is refused as
            // seat_handback_own_bit_missing.
            int seatBit = 1 << value.Seat;
            if ((value.BotMask & seatBit) == 0)
            {
                return "seat_handback_own_bit_missing";
            }
            return null;
        }

        /// <summary>
        /// Writes nothing when DescribeViolation reports a violation, so TryWrite cannot emit a
        /// message the readers would refuse for these rules.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer, in SeatHandbackV28 value, int actorCount)
        {
            if (DescribeViolation(in value, actorCount) != null)
            {
                return false;
            }

            writer.WriteByte(MessageType);
            writer.WriteByte((byte)value.Seat);
            writer.WriteUInt(value.AckTick);
            writer.WriteUInt(value.Anchor);
            writer.WriteByte(value.BotMask);
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, int actorCount, out SeatHandbackV28 value, out string refusal)
        {
            value = default(SeatHandbackV28);
            refusal = null;
            try
            {
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "seat_handback_truncated";
                    return false;
                }
                if (remaining > PayloadBytes)
                {
                    refusal = "seat_handback_trailing_bytes";
                    return false;
                }

                // Field reads follow the write order: seat, ack, anchor, mask. The candidate is
                // validated before it is copied into value.
                SeatHandbackV28 candidate = new SeatHandbackV28
                {
                    Seat = reader.ReadByte(),
                    AckTick = reader.ReadUInt(),
                    Anchor = reader.ReadUInt(),
                    BotMask = reader.ReadByte()
                };
                // Same rules as TryWrite, judged against the caller's actorCount; the wire carries
                // no actor count for this message.
                refusal = DescribeViolation(in candidate, actorCount);
                if (refusal != null)
                {
                    return false;
                }

                value = candidate;
                return true;
            }
            catch (Exception error)
            {
                value = default(SeatHandbackV28);
                refusal = "seat_handback_unreadable:" + error.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length, int actorCount,
                                     out SeatHandbackV28 value, out string refusal)
        {
            value = default(SeatHandbackV28);
            refusal = null;
            // Same bounds rule as the RejoinAccepted decoder: the slice is the ten payload bytes,
            // without the type byte.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            {
                refusal = "seat_handback_truncated:buffer";
                return false;
            }

            if (length < PayloadBytes)
            {
                refusal = "seat_handback_truncated";
                return false;
            }
            if (length > PayloadBytes)
            {
                refusal = "seat_handback_trailing_bytes";
                return false;
            }

            // Offsets follow the layout: seat at 0, ack at 1 to 4, anchor at 5 to 8, mask at 9.
            SeatHandbackV28 candidate = new SeatHandbackV28
            {
                Seat = data[start],
                AckTick = ReadUInt(data, start + 1),
                Anchor = ReadUInt(data, start + 5),
                BotMask = data[start + 9]
            };
            refusal = DescribeViolation(in candidate, actorCount);
            if (refusal != null)
            {
                return false;
            }

            value = candidate;
            return true;
        }

        /// <summary>
        /// Assembles four bytes lowest byte first. For example, bytes 01 02 00 00 give 0x0201 =
        /// 513. The caller must ensure offset + 3 is inside the array; TryDecode's length check
        /// covers this for its offsets.
        /// </summary>
        internal static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)data[offset] | ((uint)data[offset + 1] << 8)
                 | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);
        }
    }
}
