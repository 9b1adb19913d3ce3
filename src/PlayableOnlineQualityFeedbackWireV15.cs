/*
 * Defines the client's quality feedback and its fixed 8-byte trailer encoding: three ushorts
 * (loss, underruns, jitter), then burst loss and a flags byte. Write validates before writing
 * anything and throws on invalid input. TryRead requires exactly 8 bytes left, reads them, and
 * returns the validation result. Flags bit 0 is the cushion-at-floor flag, and bits 1 to 2 hold
 * input redundancy minus one.
 */
using System;
using Unity.Collections;

/// <summary>
/// Target-policy feedback measured by the receiving client. It is independent of the transmit
/// packet cadence and intentionally excludes simulation state and snapshot correlation.
/// </summary>
public struct PlayableOnlineQualityFeedbackV15
{
    public ushort SnapshotLossBasisPoints;
    public ushort UnderrunFrames;
    public ushort ArrivalJitterP95Milliseconds;
    public byte BurstLossP95;
    public byte Flags;

    public bool PresentationCushionAtFloor => (Flags & PlayableOnlineQualityFeedbackWireV15.CushionAtFloorFlag) != 0;
    /// <summary>
    /// Yields 0 when the redundancy bits hold the unused value 3.
    /// </summary>
    public byte InputRedundancy => PlayableOnlineQualityFeedbackWireV15.DecodeInputRedundancy(Flags);
}

/// <summary>Strict, fixed-width, little-endian client-to-server feedback trailer.</summary>
public static class PlayableOnlineQualityFeedbackWireV15
{
    public const int FeedbackBytes = 8;
    public const int AcknowledgedPacketBytes = 13;
    public const ushort MaximumLossBasisPoints = 10000;
    public const ushort MaximumJitterMilliseconds = 60000;
    public const byte CushionAtFloorFlag = 1 << 0;
    public const int InputRedundancyShift = 1;
    /// <summary>
    /// Bits 1 and 2; KnownFlags is the union with bit 0, and any other set bit is invalid.
    /// </summary>
    public const byte InputRedundancyMask = 0b110;
    public const byte KnownFlags = CushionAtFloorFlag | InputRedundancyMask;

    public static void Write(ref DataStreamWriter writer, in PlayableOnlineQualityFeedbackV15 feedback)
    {
        if (!IsValid(feedback))
        {
            throw new ArgumentOutOfRangeException("quality-feedback");
        }

        writer.WriteUShort(feedback.SnapshotLossBasisPoints);
        writer.WriteUShort(feedback.UnderrunFrames);
        writer.WriteUShort(feedback.ArrivalJitterP95Milliseconds);
        writer.WriteByte(feedback.BurstLossP95);
        writer.WriteByte(feedback.Flags);
    }

    public static bool TryRead(ref DataStreamReader reader, out PlayableOnlineQualityFeedbackV15 feedback)
    {
        feedback = default;
        // Requires exactly eight unread bytes, so both short and over-long trailers fail before
        // any read.
        if (reader.Length - reader.GetBytesRead() != FeedbackBytes)
        {
            return false;
        }

        feedback.SnapshotLossBasisPoints = reader.ReadUShort();
        feedback.UnderrunFrames = reader.ReadUShort();
        feedback.ArrivalJitterP95Milliseconds = reader.ReadUShort();
        feedback.BurstLossP95 = reader.ReadByte();
        feedback.Flags = reader.ReadByte();
        // On failure, feedback still holds the values read, so callers must rely on the return
        // value.
        return IsValid(feedback);
    }

    public static bool IsValid(in PlayableOnlineQualityFeedbackV15 feedback)
    {
        return feedback.SnapshotLossBasisPoints <= MaximumLossBasisPoints &&
               feedback.ArrivalJitterP95Milliseconds <= MaximumJitterMilliseconds &&
               (feedback.Flags & ~KnownFlags) == 0 &&
               ((feedback.Flags & InputRedundancyMask) >> InputRedundancyShift) < 3;
    }

    public static byte EncodeInputRedundancy(byte flags, int redundancy)
    {
        if ((flags & ~KnownFlags) != 0 || redundancy is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException("input-redundancy");
        }

        var cleared = (byte)(flags & ~InputRedundancyMask);
        // For example, flags 1 with redundancy 3 gives 1 | (2 << 1) = 5.
        return (byte)(cleared | ((redundancy - 1) << InputRedundancyShift));
    }

    public static byte DecodeInputRedundancy(byte flags)
    {
        var encoded = (flags & InputRedundancyMask) >> InputRedundancyShift;
        // For example, flags 5 give (5 & 6) >> 1 = 2, which decodes to redundancy 3.
        return encoded < 3 ? (byte)(encoded + 1) : (byte)0;
    }
}
