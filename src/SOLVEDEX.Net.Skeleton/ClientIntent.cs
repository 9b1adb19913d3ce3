using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le message d'intention du client : un octet exactement, lu en entier ou
    /// pas du tout. Une intention est une demande ; elle ne porte ni tick ni
    /// auteur.
    /// </summary>
    public static class ClientIntentWireV28
    {
        /// <summary>
        /// The type byte is written by TryWrite. TryRead and TryDecode expect it to be already
        /// stripped.
        /// </summary>
        public const byte MessageType = 97;
        public const int PayloadBytes = 1;
        public const int MessageBytes = 1 + PayloadBytes;

        /// <summary>Vrai pour un code que ce wire portera : rien d'autre.</summary>
        public static bool IsKnown(byte code)
        {
            // Only these four codes pass, so a new enum member cannot be sent or read until it is
            // listed here.
            return code == (byte)ClientIntentCode.Background
                || code == (byte)ClientIntentCode.Foreground
                || code == (byte)ClientIntentCode.Quit
                || code == (byte)ClientIntentCode.ClaimVictory;
        }

        /// <summary>EMISSION : refuse net l'intention inconnue (rien ne sort).</summary>
        public static bool TryWrite(ref DataStreamWriter writer, ClientIntentCode code)
        {
            // An unknown code writes nothing, not even the type byte, so the stream is left as it
            // was.
            if (!IsKnown((byte)code))
            {
                return false;
            }

            writer.WriteByte(MessageType);
            writer.WriteByte((byte)code);
            return true;
        }

        /// <summary>
        /// LECTURE : 1 octet dont la valeur est une intention connue. Un octet
        /// de plus, un octet manquant ou une valeur inconnue -> refus net.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out ClientIntentCode code, out string refusal)
        {
            // On every refusal, code is None.
            code = ClientIntentCode.None;
            refusal = null;
            try
            {
                // Counting from the current position means the caller must already have read the
                // type byte.
                var remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "client_intent_truncated";
                    return false;
                }

                if (remaining > PayloadBytes)
                {
                    refusal = "client_intent_trailing_bytes";
                    return false;
                }

                // Nothing is read until the length is known to be exact, so a refused length
                // consumes no bytes.
                var raw = reader.ReadByte();
                if (!IsKnown(raw))
                {
                    refusal = "client_intent_code_unknown";
                    return false;
                }

                code = (ClientIntentCode)raw;
                return true;
            }
            catch (Exception error)
            {
                code = ClientIntentCode.None;
                refusal = "client_intent_unreadable:" + error.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Décodage depuis un tampon d'octets : tout ce qui n'est pas exactement
        /// un octet connu dans les bornes est refusé.
        /// </summary>
        public static bool TryDecode(byte[] data, int start, int length, out ClientIntentCode code, out string refusal)
        {
            code = ClientIntentCode.None;
            refusal = null;

            // These checks keep data[start] in bounds.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            {
                refusal = "client_intent_truncated:buffer";
                return false;
            }

            if (length < PayloadBytes)
            {
                refusal = "client_intent_truncated";
                return false;
            }

            if (length > PayloadBytes)
            {
                refusal = "client_intent_trailing_bytes";
                return false;
            }

            var raw = data[start];
            if (!IsKnown(raw))
            {
                refusal = "client_intent_code_unknown";
                return false;
            }

            code = (ClientIntentCode)raw;
            return true;
        }

        /// <summary>Libellé ASCII stable.</summary>
        public static string Label(ClientIntentCode code)
        {
            // Labels are for logs. None and any code outside the four read as "inconnu".
            switch (code)
            {
                case ClientIntentCode.Background: return "arriere-plan";
                case ClientIntentCode.Foreground: return "premier-plan";
                case ClientIntentCode.Quit: return "quitter";
                case ClientIntentCode.ClaimVictory: return "reclamer-la-victoire";
                default: return "inconnu";
            }
        }
    }
}
