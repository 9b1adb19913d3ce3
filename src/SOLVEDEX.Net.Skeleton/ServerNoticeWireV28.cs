/*
 * Reads and writes a two-byte server notice: the type byte 98, then one code byte from 1 to 5.
 * TryWrite emits both bytes. TryRead and TryDecode expect the type byte to be already consumed and
 * take exactly one payload byte, either from a DataStreamReader or from a slice of a byte array.
 * Both return a refusal string instead of throwing. Label turns a code into its log text.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    public static class ServerNoticeWireV28
    {
        /// <summary>
        /// TryWrite writes this byte first; the readers below do not check it.
        /// </summary>
        public const byte MessageType = 98;
        public const int PayloadBytes = 1;
        public const int MessageBytes = 2;

        /// <summary>
        /// Valid codes are 1 to 5, matching the five names in Label; 0 and anything above 5 are
        /// refused.
        /// </summary>
        public static bool IsKnown(byte code)
        {
            return code >= 1 && code <= 5;
        }

        public static bool TryWrite(ref DataStreamWriter writer, ServerNoticeCode code)
        {
            // Refusing before any write keeps a rejected code from leaving a lone type byte in the
            // stream.
            if (!IsKnown((byte)code))
            {
                return false;
            }
            writer.WriteByte(MessageType);
            writer.WriteByte((byte)code);
            return true;
        }

        public static bool TryRead(
            ref DataStreamReader reader,
            out ServerNoticeCode code,
            out string refusal)
        {
            code = 0;
            refusal = null;
            try
            {
                // Exactly one byte must remain: 0 left is truncated and 2 left means trailing
                // bytes.
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "server_notice_truncated";
                    return false;
                }
                if (remaining > PayloadBytes)
                {
                    refusal = "server_notice_trailing_bytes";
                    return false;
                }
                byte raw = reader.ReadByte();
                if (!IsKnown(raw))
                {
                    refusal = "server_notice_code_unknown";
                    return false;
                }
                code = (ServerNoticeCode)raw;
                return true;
            }
            catch (Exception err)
            {
                code = 0;
                refusal = "server_notice_unreadable:" + err.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(
            byte[] data,
            int start,
            int length,
            out ServerNoticeCode code,
            out string refusal)
        {
            code = 0;
            refusal = null;
            // The requested slice must lie inside the array before any byte is read.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            {
                refusal = "server_notice_truncated:buffer";
                return false;
            }
            if (length < PayloadBytes)
            {
                refusal = "server_notice_truncated";
                return false;
            }
            if (length > PayloadBytes)
            {
                refusal = "server_notice_trailing_bytes";
                return false;
            }
            // After the checks above, data[start] is the single payload byte.
            if (!IsKnown(data[start]))
            {
                refusal = "server_notice_code_unknown";
                return false;
            }
            code = (ServerNoticeCode)data[start];
            return true;
        }

        public static string Label(ServerNoticeCode code)
        {
            switch (code)
            {
                case ServerNoticeCode.VictoryOffered: return "offre-de-victoire";
                case ServerNoticeCode.VictoryOfferWithdrawn: return "offre-retiree";
                case ServerNoticeCode.ReturnDeferred: return "retour-reporte";
                case ServerNoticeCode.WaitingClosed: return "attente-close";
                case ServerNoticeCode.AbsencePronounced: return "absence-prononcee";
                default: return "inconnu";
            }
        }
    }
}
