namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// What <see cref="ServerMatchLogRing.CaptureSnapshot"/> copied: the retained lines, oldest first, and how many
    /// were dropped before them (the Logs and DroppedLines of an AttestedMatchLogData).
    /// </summary>
    public sealed class ServerMatchLogSnapshot
    {
        /// <summary>
        /// Plain holder: the constructor checks nothing, so RetainedBytes and LineCount agree with
        /// Text only as far as the caller makes them.
        /// </summary>
        public ServerMatchLogSnapshot(string text, int retainedBytes, int lineCount, int droppedLines)
        {
            Text = text;
            RetainedBytes = retainedBytes;
            LineCount = lineCount;
            DroppedLines = droppedLines;
        }

        public string Text { get; }
        public int RetainedBytes { get; }
        public int LineCount { get; }
        public int DroppedLines { get; }
    }
}
