/*
 * Builds, writes and reads the client-capabilities message: a type byte, a format version byte and
 * a 32-bit capability mask in little-endian order. Resolve turns the client's prediction and
 * path-echo settings into the mask. Encode and TryDecode handle the bare five-byte payload as a
 * byte array, while Write and TryRead handle the same bytes on Unity data streams, with Write also
 * emitting the type byte. Both readers refuse with a reason string and leave capabilities at zero
 * on any failure.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// What a client switched on beyond the base protocol, sent once as the client's first message,
    /// so the host knows which experience it is measuring. The record is versioned.
    /// </summary>
    public static class ClientCapabilitiesWireV28
    {
        /// <summary>
        /// 96 is the type byte Write puts first; Encode and TryDecode carry no type byte.
        /// </summary>
        public const byte MessageType = 96;
        public const byte FormatVersion = 1;

        /// <summary>The capability bits an exact capture requires.</summary>
        public const uint ExactSelfRequired = 1u;

        /// <summary>Every bit this build can mint.</summary>
        public const uint KnownCapabilities = 1u;

        /// <summary>
        /// The version byte plus four mask bytes; MessageBytes adds the type byte, giving six.
        /// </summary>
        public const int PayloadBytes = 5;
        public const int MessageBytes = 1 + PayloadBytes;

        /// <summary>What a client announces: the prediction bit when prediction or the local path
        /// echo is switched on, nothing otherwise.</summary>
        public static uint Resolve(bool predictionEnabled, bool localPathEchoEnabled)
        {
            var capabilities = 0u;
            if (predictionEnabled || localPathEchoEnabled)
            {
                // Sets the same bit as ExactSelfRequired. Resolve(true, false), Resolve(false,
                // true) and Resolve(true, true) all give 1, and only Resolve(false, false) gives
                // 0.
                capabilities |= 1u;
            }

            return capabilities;
        }

        public static byte[] Encode(uint capabilities)
        {
            // Low byte first: a mask of 0x01020304 encodes as 1, 4, 3, 2, 1, where the leading 1
            // is FormatVersion.
            return new[]
            {
                FormatVersion,
                (byte)capabilities, (byte)(capabilities >> 8),
                (byte)(capabilities >> 16), (byte)(capabilities >> 24)
            };
        }

        /// <summary>
        /// Decodes the payload: the format version, then the capabilities little-endian. Exactly
        /// <see cref="PayloadBytes"/> bytes, or a refusal.
        /// </summary>
        public static bool TryDecode(byte[] data, int start, int length, out uint capabilities, out string refusal)
        {
            capabilities = 0u;
            refusal = null;
            try
            {
                // Checks that the slice lies inside the array before the exact-length checks, so a
                // bad buffer gets its own refusal.
                if (data == null || start < 0 || length < 0 || start + length > data.Length)
                {
                    refusal = "client_capabilities_truncated:buffer";
                    return false;
                }

                if (length < PayloadBytes)
                {
                    refusal = "client_capabilities_truncated";
                    return false;
                }

                if (length > PayloadBytes)
                {
                    refusal = "client_capabilities_trailing_bytes";
                    return false;
                }

                // Once the version matches, any 32-bit mask is accepted; bits outside
                // KnownCapabilities are not refused here.
                if (data[start] != FormatVersion)
                {
                    refusal = "client_capabilities_version_unknown";
                    return false;
                }

                capabilities = (uint)data[start + 1]
                    | ((uint)data[start + 2] << 8)
                    | ((uint)data[start + 3] << 16)
                    | ((uint)data[start + 4] << 24);
                return true;
            }
            catch (Exception error)
            {
                // Resets the output so that a failure never leaves a partly built mask.
                capabilities = 0u;
                refusal = "client_capabilities_unreadable:" + error.GetType().Name;
                return false;
            }
        }

        public static void Write(ref DataStreamWriter writer, uint capabilities)
        {
            writer.WriteByte(MessageType);
            writer.WriteByte(FormatVersion);
            writer.WriteByte((byte)capabilities);
            writer.WriteByte((byte)(capabilities >> 8));
            writer.WriteByte((byte)(capabilities >> 16));
            writer.WriteByte((byte)(capabilities >> 24));
        }

        public static bool TryRead(ref DataStreamReader reader, out uint capabilities, out string refusal)
        {
            capabilities = 0u;
            refusal = null;
            try
            {
                // Remaining counts from the reader's current position, so the type byte must
                // already have been read, and exactly five bytes must be left.
                var remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "client_capabilities_truncated";
                    return false;
                }

                if (remaining > PayloadBytes)
                {
                    refusal = "client_capabilities_trailing_bytes";
                    return false;
                }

                var version = reader.ReadByte();
                uint value = reader.ReadByte();
                value |= (uint)reader.ReadByte() << 8;
                value |= (uint)reader.ReadByte() << 16;
                value |= (uint)reader.ReadByte() << 24;
                if (version != FormatVersion)
                {
                    // The whole payload is read before the version is refused.
                    refusal = "client_capabilities_version_unknown";
                    return false;
                }

                capabilities = value;
                return true;
            }
            catch (Exception error)
            {
                capabilities = 0u;
                refusal = "client_capabilities_unreadable:" + error.GetType().Name;
                return false;
            }
        }
    }
}
