/*
 * Writes one log line per startup stage for one startup run at a time, timed from the latest
 * Begin. Begin bumps the generation, resets the time marks and logs "request". Mark logs later
 * stages, and Complete or Cancel logs a terminal stage and ends the run. Mark, Complete and Cancel
 * do nothing outside an active run, and all state is static and shared by every caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Request/connect/handshake/load/assets/scene/instantiation marks. Fixed ASCII.</summary>
    public static class OnlineStartupTimeline
    {
        public const string Tag = "ONLINE_STARTUP_STAGE";
        /// <summary>
        /// generation goes up on each Begin so that lines from different runs can be told apart; it
        /// returns to 0 only through ResetForTests.
        /// </summary>
        static bool active; static string flow = string.Empty; static int generation; static string lastStage = string.Empty;
        static double beganAtMilliseconds, lastAtMilliseconds, lastElapsedMilliseconds, lastDeltaMilliseconds;
        public static bool Active { get { return active; } }
        public static int Generation { get { return generation; } }
        public static string LastStage { get { return lastStage; } }
        public static double LastElapsedMilliseconds { get { return lastElapsedMilliseconds; } }
        public static double LastDeltaMilliseconds { get { return lastDeltaMilliseconds; } }

        public static void Begin(string requestedFlow)
        {
            ++generation;
            flow = Token(requestedFlow); if (string.IsNullOrEmpty(flow)) flow = "unknown";
            double now = clockMilliseconds();
            beganAtMilliseconds = now; lastAtMilliseconds = now; lastElapsedMilliseconds = 0.0; lastDeltaMilliseconds = 0.0; lastStage = string.Empty; active = true;
            Emit("request", string.Empty, now, false);
        }
        public static void Mark(string stage, string detail = null) { if (!active) return; Emit(stage, detail, clockMilliseconds(), false); }
        public static void Complete(string stage, string detail = null) { if (!active) return; Emit(stage, detail, clockMilliseconds(), true); active = false; }
        public static void Cancel(string reason) { if (!active) return; Emit("cancelled", reason, clockMilliseconds(), true); active = false; }

        static void Emit(string rawStage, string rawDetail, double now, bool terminal)
        {
            string stage = Token(rawStage); if (string.IsNullOrEmpty(stage)) stage = "unknown";
            // Elapsed is measured from Begin and delta from the previous mark, both clamped at
            // zero, and lastAtMilliseconds never moves backward, so a clock that steps back yields
            // zeros rather than negative values.
            lastElapsedMilliseconds = Math.Max(0.0, now - beganAtMilliseconds);
            lastDeltaMilliseconds = Math.Max(0.0, now - lastAtMilliseconds);
            lastAtMilliseconds = Math.Max(lastAtMilliseconds, now); lastStage = stage;
            string detail = Token(rawDetail);
            // Numbers use the invariant culture so the line has the same format under any locale;
            // detail is left out when it sanitises to empty.
            UnityEngine.Debug.Log("[SOLVEDEXOnline] " + Tag
                + " generation=" + generation.ToString(CultureInfo.InvariantCulture)
                + " flow=" + flow + " stage=" + stage
                + " elapsedMs=" + lastElapsedMilliseconds.ToString("F3", CultureInfo.InvariantCulture)
                + " deltaMs=" + lastDeltaMilliseconds.ToString("F3", CultureInfo.InvariantCulture)
                + " terminal=" + (terminal ? 1 : 0).ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(detail) ? string.Empty : " detail=" + detail));
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, a timestamp of
        /// 25,000,000 gives 2500.
        /// </summary>
        static double MonotonicMilliseconds() { return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency; }
        /// <summary>
        /// Keeps letters, digits and _ . / :, turns each run of other characters into one '-',
        /// never starts with '-', trims a trailing one and stops at 96 characters; "Join Lobby!!"
        /// becomes "Join-Lobby".
        /// </summary>
        static string Token(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var output = new StringBuilder(Math.Min(value.Length, 96));
            bool separator = false;
            for (int i = 0; i < value.Length && output.Length < 96; ++i)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '/' || c == ':')
                { output.Append(c); separator = false; }
                else if (!separator && output.Length > 0) { output.Append('-'); separator = true; }
            }
            return output.ToString().Trim('-');
        }

        static System.Func<double> clockMilliseconds = MonotonicMilliseconds;
        /// <summary>
        /// Resets all state first, then installs the given clock; null restores the stopwatch
        /// clock.
        /// </summary>
        public static void SetClockForTests(System.Func<double> clock) { ResetForTests(); clockMilliseconds = clock ?? MonotonicMilliseconds; }
        /// <summary>
        /// Also restores the stopwatch clock, so calling it after SetClockForTests drops the test
        /// clock.
        /// </summary>
        public static void ResetForTests()
        {
            active = false; generation = 0; flow = string.Empty; lastStage = string.Empty;
            beganAtMilliseconds = 0.0; lastAtMilliseconds = 0.0; lastElapsedMilliseconds = 0.0; lastDeltaMilliseconds = 0.0;
            clockMilliseconds = MonotonicMilliseconds;
        }
    }
}
