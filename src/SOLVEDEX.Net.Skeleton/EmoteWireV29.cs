/*
 * Encodes and decodes two emote messages: a request naming a wheel slot, and a broadcast telling
 * which seat played which key at which tick. Encoders build the whole message, leading type byte
 * included. Decoders read only the payload after that byte, given as a start and length within a
 * buffer. TryLireLeReste can copy that remaining payload out of a Unity DataStreamReader. Slots
 * are checked against SeatRewardsV29.NombreDEmplacementsDeRoue and keys through
 * SeatRewardsV29.RefusDeCle, and a failed decode names its reason in a refusal string.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class EmoteWireV29
    {
        /// <summary>
        /// Type bytes that open a request and a broadcast.
        /// </summary>
        public const byte RequestMessage = 0x64;
        public const byte PlayedMessage = 0x65;
        /// <summary>
        /// One type byte plus one slot byte.
        /// </summary>
        public const int RequestBytes = 2;
        /// <summary>
        /// Header layout is type, seat, four little-endian tick bytes, then key length.
        /// </summary>
        public const int PlayedHeaderBytes = 7;
        /// <summary>
        /// With the 7-byte header, this caps the key at 64 bytes.
        /// </summary>
        public const int MaximumPlayedBytes = 71;
        /// <summary>
        /// An out-of-range slot gives null rather than a refusal string.
        /// </summary>
        public static byte[] EncoderLaDemande(int indexDeRoue)
        {
            if (indexDeRoue < 0 || indexDeRoue >= SeatRewardsV29.NombreDEmplacementsDeRoue)
            {
                return null;
            }

            return new byte[] { RequestMessage, (byte)indexDeRoue };
        }

        public static bool TryDecodeRequestPayload(
            byte[] charge,
            int debut,
            int longueur,
            out int indexDeRoue,
            out string refus)
        {
            indexDeRoue = -1;
            refus = null;
            if (charge == null || debut < 0 || longueur < 0
                || debut > charge.Length || longueur > charge.Length - debut)
            {
                refus = "emote-request-buffer";
                return false;
            }

            // The type byte is already consumed, so the payload must be exactly one byte.
            if (longueur != RequestBytes - 1)
            {
                refus = "emote-request-length";
                return false;
            }

            // A byte is never negative, so only the upper bound needs checking.
            int candidat = charge[debut];
            if (candidat >= SeatRewardsV29.NombreDEmplacementsDeRoue)
            {
                refus = "emote-request-slot";
                return false;
            }

            indexDeRoue = candidat;
            return true;
        }

        public static byte[] EncoderLaDiffusion(int siege, uint tick, string cle, out string refus)
        {
            refus = null;
            // The seat limit of 6 is fixed here, not passed in as it is in the decoder.
            if (siege < 0 || siege >= 6)
            {
                refus = "emote-played-seat";
                return null;
            }

            refus = SeatRewardsV29.RefusDeCle(cle, "emote");
            if (refus != null)
            {
                return null;
            }

            // The size is header plus key, so a 4-character key gives an 11-byte message.
            byte[] resultat = new byte[PlayedHeaderBytes + cle.Length];
            resultat[0] = PlayedMessage;
            resultat[1] = (byte)siege;
            // The tick is written low byte first, so 0x01020304 becomes 04 03 02 01.
            resultat[2] = (byte)(tick & 0xFFu);
            resultat[3] = (byte)((tick >> 8) & 0xFFu);
            resultat[4] = (byte)((tick >> 16) & 0xFFu);
            resultat[5] = (byte)((tick >> 24) & 0xFFu);
            resultat[6] = (byte)cle.Length;
            for (int index = 0; index < cle.Length; index++)
            {
                // Each character keeps only its low byte.
                resultat[PlayedHeaderBytes + index] = (byte)cle[index];
            }

            return resultat;
        }

        public static bool TryDecodePlayedPayload(
            byte[] charge,
            int debut,
            int longueur,
            int nombreDeSieges,
            out int siege,
            out uint tick,
            out string cle,
            out string refus)
        {
            siege = -1;
            tick = 0;
            cle = null;
            refus = null;
            if (charge == null || debut < 0 || longueur < 0
                || debut > charge.Length || longueur > charge.Length - debut)
            {
                refus = "emote-played-buffer";
                return false;
            }

            // Without the type byte, payload bounds are 6 to 70 bytes.
            if (longueur < PlayedHeaderBytes - 1
                || longueur > MaximumPlayedBytes - 1)
            {
                refus = "emote-played-length";
                return false;
            }

            int candidatSiege = charge[debut];
            // The seat must be below both the caller's seat count and the fixed 6.
            if (candidatSiege >= nombreDeSieges
                || candidatSiege >= 6)
            {
                refus = "emote-played-seat";
                return false;
            }

            uint tickCandidat = charge[debut + 1]
                | ((uint)charge[debut + 2] << 8)
                | ((uint)charge[debut + 3] << 16)
                | ((uint)charge[debut + 4] << 24);
            int longueurCle = charge[debut + 5];
            // A zero key length is refused, and the declared key must fill the payload exactly; a
            // 4-byte key needs a 10-byte payload.
            if (longueurCle == 0
                || longueur != PlayedHeaderBytes - 1 + longueurCle)
            {
                refus = "emote-played-length";
                return false;
            }

            char[] clairs = new char[longueurCle];
            for (int index = 0; index < longueurCle; index++)
            {
                // Key bytes start at payload offset 6, and each one widens to a char.
                clairs[index] = (char)charge[debut + PlayedHeaderBytes - 1 + index];
            }

            string cleCandidate = new string(clairs);
            // The key is re-checked with the same rule the encoder uses.
            refus = SeatRewardsV29.RefusDeCle(cleCandidate, "emote");
            if (refus != null)
            {
                return false;
            }

            // The outputs are set only after every check passes, so a failure leaves -1, 0 and
            // null.
            siege = candidatSiege;
            tick = tickCandidat;
            cle = cleCandidate;
            return true;
        }
        public static bool TryLireLeReste(
            ref Unity.Collections.DataStreamReader reader,
            int maximum,
            out byte[] reste)
        {
            reste = null;
            // Counts the bytes not yet read from the stream.
            int restant = reader.Length - reader.GetBytesRead();
            // If too much remains, it returns false before reading, so the reader's position is
            // left unchanged.
            if (restant < 0 || restant > maximum)
            {
                return false;
            }

            reste = new byte[restant];
            for (int index = 0; index < restant; index++)
            {
                reste[index] = reader.ReadByte();
            }

            return true;
        }
    }
}
