/*
 * Writes and reads a four-byte snapshot sequence number on a Unity transport stream, with zero
 * kept as an invalid value, and tests whether one sequence comes strictly after another.
 */
using System;
using Unity.Collections;

public static class PlayableOnlineSnapshotProtocolV13
{
    public const int SnapshotSequenceBytes = 4;
    public const int HeaderAndActorCountBytes = 36;

    public static void WriteSequence(
        ref DataStreamWriter writer,
        uint snapshotSequence)
    {
        if (snapshotSequence == 0)
            throw new ArgumentOutOfRangeException("snapshotSequence");

        writer.WriteUInt(snapshotSequence);
    }

    public static bool TryReadSequence(
        ref DataStreamReader reader,
        out uint snapshotSequence)
    {
        snapshotSequence = 0;
        // The remaining bytes are checked first, so a short packet returns false instead of
        // reading past its end.
        if (reader.Length - reader.GetBytesRead() < SnapshotSequenceBytes)
            return false;

        snapshotSequence = reader.ReadUInt();
        // A zero read from the wire counts as a failed read, just as WriteSequence refuses to send
        // zero.
        return snapshotSequence != 0;
    }

    public static bool IsStrictlyAfter(
        uint snapshotSequence,
        uint previousSnapshotSequence)
    {
        return snapshotSequence != 0 &&
            snapshotSequence > previousSnapshotSequence;
    }
}
