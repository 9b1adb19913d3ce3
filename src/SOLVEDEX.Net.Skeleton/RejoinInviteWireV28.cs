/*
 * Encodes and decodes the rejoin invite message. After a type byte of 99, the payload is an int
 * round number, a uint epoch, a uint rematch epoch, a bot-mask byte, the winner slot plus one as a
 * byte, and then one packed score int per seat. TryWrite validates before writing anything.
 * TryRead, which reads from a DataStreamReader, and TryDecode, which reads from a byte array, both
 * require the payload length to match the seat count exactly, and both re-run DescribeViolation on
 * the decoded value, so writer and readers accept the same values.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    public static class RejoinInviteWireV28
    {
        public const byte MessageType = 99;
        /// <summary>
        /// The fixed fields take 4 + 4 + 4 + 1 + 1 = 14 bytes before the per-seat scores.
        /// </summary>
        public const int FixedPayloadBytes = 14;
        public const int MinimumRoundNumber = 2;

        /// <summary>
        /// Example: 4 seats give a payload of 14 + 16 = 30 bytes and a message of 31 bytes with the
        /// type byte.
        /// </summary>
        public static int PayloadBytes(int actorCount) { return FixedPayloadBytes + (4 * actorCount); }
        public static int MessageBytes(int actorCount) { return 1 + PayloadBytes(actorCount); }

        /// <summary>Valide et decrit un payload complet d'invitation.</summary>
        public static string DescribeViolation(in RejoinInviteV28 value, int actorCount)
        {
            // Le compte de sieges est souverain ; les tables de score suivent ce compte, jamais l'inverse.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return "rejoin_invite_actor_count_invalid";
            // The round number must be at least 2 and must also pass the protocol's own round
            // check.
            if (value.RoundNumber < MinimumRoundNumber
                || !PlayableOnlineEventProtocolV11.IsValidRoundNumber(value.RoundNumber, false)) return "rejoin_invite_round_out_of_range";
            if (value.Epoch == 0u) return "rejoin_invite_epoch_zero";
            if (value.RematchEpoch != 0u) return "rejoin_invite_rematch_not_allowed";
            // Any bot-mask bit outside the occupied mask for this seat count is refused.
            if ((value.BotMask & ~OnlineSessionPolicy.OccupiedMaskForCount(actorCount)) != 0) return "rejoin_invite_mask_out_of_roster";
            // A winner slot of -1 is accepted and goes on the wire as byte 0.
            if (value.WinnerSlot < -1 || value.WinnerSlot >= actorCount) return "rejoin_invite_winner_out_of_range";
            // The score table must have exactly one entry per seat; a null table is refused here
            // before the loop indexes into it.
            if (value.PackedScores == null || value.PackedScores.Length != actorCount) return "rejoin_invite_scores_count";
            for (int seat = 0; seat < actorCount; seat++)
                if (!PlayableOnlineSnapshotWireV28.IsValidPackedScore(value.PackedScores[seat]))
                    return "rejoin_invite_score_invalid";
            return null;
        }

        /// <summary>Ecrit le type puis la charge dans l'ordre declare. Les octets ecrits comptent.</summary>
        public static bool TryWrite(ref DataStreamWriter writer, in RejoinInviteV28 value, int actorCount)
        {
            // On any violation the writer is left untouched, including the type byte.
            if (DescribeViolation(in value, actorCount) != null) return false;
            writer.WriteByte(MessageType);
            writer.WriteInt(value.RoundNumber);
            writer.WriteUInt(value.Epoch);
            writer.WriteUInt(value.RematchEpoch);
            writer.WriteByte(value.BotMask);
            // The +1 shift maps the range -1..actorCount-1 onto bytes 0..actorCount, so it fits in
            // one byte.
            writer.WriteByte((byte)(value.WinnerSlot + 1));
            for (int seat = 0; seat < actorCount; seat++) writer.WriteInt(value.PackedScores[seat]);
            return true;
        }

        /// <summary>Lit exactement la charge annoncee.</summary>
        public static bool TryRead(ref DataStreamReader reader, int actorCount,
            out RejoinInviteV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            try
            {
                if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) { refusal = "rejoin_invite_actor_count_invalid"; return false; }
                // The remaining bytes must equal the payload exactly, so the type byte must
                // already have been consumed by the caller.
                int available = reader.Length - reader.GetBytesRead();
                if (available < PayloadBytes(actorCount)) { refusal = "rejoin_invite_truncated"; return false; }
                if (available > PayloadBytes(actorCount)) { refusal = "rejoin_invite_trailing_bytes"; return false; }
                var candidate = new RejoinInviteV28
                {
                    RoundNumber = reader.ReadInt(),
                    Epoch = reader.ReadUInt(),
                    RematchEpoch = reader.ReadUInt(),
                    BotMask = reader.ReadByte(),
                    WinnerSlot = reader.ReadByte() - 1,
                    PackedScores = new int[actorCount]
                };
                // Scores are read in seat order, the same order TryWrite uses.
                for (int seat = 0; seat < actorCount; seat++) candidate.PackedScores[seat] = reader.ReadInt();
                // A decoded value is only handed out after it passes the same validation the
                // writer applies.
                refusal = DescribeViolation(in candidate, actorCount);
                if (refusal != null) return false;
                value = candidate;
                return true;
            }
            catch (Exception exception)
            {
                // Any reader exception becomes a refusal carrying the exception type name, and the
                // out value is reset.
                value = default;
                refusal = "rejoin_invite_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length, int actorCount,
            out RejoinInviteV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            { refusal = "rejoin_invite_actor_count_invalid"; return false; }
            // Checks the slice against the buffer before any index is read.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            { refusal = "rejoin_invite_truncated:buffer"; return false; }
            if (length < PayloadBytes(actorCount)) { refusal = "rejoin_invite_truncated"; return false; }
            if (length > PayloadBytes(actorCount)) { refusal = "rejoin_invite_trailing_bytes"; return false; }
            // Fields sit at offsets 0, 4, 8, 12 and 13, and scores start at offset 14 with four
            // bytes each. The byte order is whatever SeatHandbackWireV28.ReadUInt uses.
            var candidate = new RejoinInviteV28
            {
                RoundNumber = (int)SeatHandbackWireV28.ReadUInt(data, start),
                Epoch = SeatHandbackWireV28.ReadUInt(data, start + 4),
                RematchEpoch = SeatHandbackWireV28.ReadUInt(data, start + 8),
                BotMask = data[start + 12],
                WinnerSlot = data[start + 13] - 1,
                PackedScores = new int[actorCount]
            };
            for (int seat = 0; seat < actorCount; seat++)
                candidate.PackedScores[seat] = (int)SeatHandbackWireV28.ReadUInt(data,
                    start + FixedPayloadBytes + (4 * seat));
            // A winner byte of up to 255 decodes to 254 at most, and it is refused here when it
            // falls outside the seat range.
            refusal = DescribeViolation(in candidate, actorCount);
            if (refusal != null) return false;
            value = candidate;
            return true;
        }
    }
}
