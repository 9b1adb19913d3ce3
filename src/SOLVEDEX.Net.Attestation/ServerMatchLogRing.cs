/*
 * Keeps the most recent match log lines in memory, in a FIFO bounded by total UTF-8 bytes and by
 * line count, and evicts the oldest lines to make room. A line longer than the per-line limit is
 * cut and given a marker suffix before it is stored. Append and CaptureSnapshot share the queue,
 * the byte total and the drop counter, and both work under one lock. A snapshot concatenates the
 * stored texts in order, with no separator added.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// A deliberately small in-memory line store for standalone attested match log artifacts.
    /// Capture copies the bounded queue contents under the same lock.
    /// This type performs no file or network I/O.
    /// </summary>
    public sealed class ServerMatchLogRing
    {
        /// <summary>
        /// 384 * 1024 = 393216 bytes.
        /// </summary>
        public const int DefaultCapacityBytes = 384 * 1024;
        public const int MaximumLineBytes = 32 * 1024;
        public const int MaximumRetainedLines = 4 * 1024;

        /// <summary>
        /// No byte order mark is written, and invalid characters are replaced rather than raising
        /// an exception.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, false);
        /// <summary>
        /// Its byte length is reserved inside MaximumLineBytes, so a truncated line plus this
        /// suffix still fits in 32768 bytes.
        /// </summary>
        static readonly byte[] TruncationSuffixUtf8 = Utf8.GetBytes("\n[SOLVEDEXMatch] LOG_LINE_TRUNCATED\n");

        readonly int capacityBytes;
        int retainedBytes;
        /// <summary>
        /// Counts evicted lines and stops at int.MaxValue instead of wrapping.
        /// </summary>
        int droppedLines;
        readonly object gate = new object();
        readonly Queue<Entry> lines = new Queue<Entry>();

        public ServerMatchLogRing(int capacityBytes = DefaultCapacityBytes)
        {
            // The lower bound guarantees that any bounded line fits on its own; the upper bound is
            // 524288 bytes.
            if (capacityBytes < MaximumLineBytes || capacityBytes > 512 * 1024)
                throw new ArgumentOutOfRangeException("capacityBytes");
            this.capacityBytes = capacityBytes;
        }

        public int CapacityBytes { get { return capacityBytes; } }

        public void Append(string line)
        {
            // Null and empty lines are ignored and are not counted as dropped.
            if (string.IsNullOrEmpty(line)) return;
            // Bounding and byte counting happen outside the lock, because they scan the whole
            // string.
            string normalized = BoundLine(line);
            int lineBytes = Utf8.GetByteCount(normalized);
            lock (gate)
            {
                // The loop stops once the queue is empty, so the new line is always stored. For
                // example, at capacity 32768 with one stored 20000-byte line, adding another
                // 20000-byte line evicts the first.
                while (lines.Count > 0 && (retainedBytes + lineBytes > capacityBytes || lines.Count >= MaximumRetainedLines))
                {
                    retainedBytes -= lines.Dequeue().Bytes;
                    if (droppedLines < int.MaxValue) droppedLines++;
                }
                lines.Enqueue(new Entry { Text = normalized, Bytes = lineBytes });
                retainedBytes += lineBytes;
            }
        }

        public ServerMatchLogSnapshot CaptureSnapshot()
        {
            lock (gate)
            {
                StringBuilder builder = new StringBuilder(Math.Max(retainedBytes, 16));
                // Lines are joined as-is, so any newlines must already be part of their text.
                foreach (Entry entry in lines) builder.Append(entry.Text);
                return new ServerMatchLogSnapshot(builder.ToString(), retainedBytes, lines.Count, droppedLines);
            }
        }

        static string BoundLine(string line)
        {
            if (Utf8.GetByteCount(line) <= MaximumLineBytes) return line;
            int keepBytes = MaximumLineBytes - TruncationSuffixUtf8.Length;
            int low = 0;
            int high = line.Length;
            // Binary search for the longest prefix, in chars, whose UTF-8 size fits keepBytes; mid
            // rounds up so that low = mid always makes progress.
            while (low < high)
            {
                int mid = low + ((high - low + 1) / 2);
                if (Utf8.GetByteCount(line, 0, mid) <= keepBytes) low = mid;
                else high = mid - 1;
            }
            // Steps back one char so the cut does not split a surrogate pair.
            if (low > 0 && low < line.Length && char.IsHighSurrogate(line[low - 1]) && char.IsLowSurrogate(line[low]))
                low--;
            return line.Substring(0, low) + Utf8.GetString(TruncationSuffixUtf8);
        }

        /// <summary>
        /// Bytes caches the UTF-8 size, so eviction subtracts it without re-encoding the text.
        /// </summary>
        struct Entry
        {
            public string Text;
            public int Bytes;
        }
    }
}
