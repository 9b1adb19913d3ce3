/*
 * Reads one-way latency, jitter and loss percent from three environment variables when
 * ReadEnvironment is called. An unset or empty variable counts as 0, and Enabled is true when any
 * value is positive. Read throws on text that is not a plain decimal or that exceeds its maximum,
 * so a bad setting stops startup instead of being ignored.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Network conditions simulated on the packets each side sends, read from the environment.
    /// Absent variables simulate nothing.
    /// </summary>
    public sealed class UtpSimulatorConfiguration
    {
        internal const string OneWayLatencyEnvironment = "SOLVEDEX_NET_SIMULATOR_ONE_WAY_MS";
        internal const string JitterEnvironment = "SOLVEDEX_NET_SIMULATOR_JITTER_MS";
        internal const string LossEnvironment = "SOLVEDEX_NET_SIMULATOR_LOSS_PCT";

        public int OneWayLatencyMs { get; }
        public int JitterMs { get; }
        public int LossPercent { get; }

        public bool Enabled
        {
            get { return OneWayLatencyMs > 0 || JitterMs > 0 || LossPercent > 0; }
        }

        /// <summary>
        /// Both sides delay what they send, so a round trip carries the one-way latency twice.
        /// </summary>
        public int ExpectedRoundTripMs
        {
            // For example, a one-way value of 40 gives an expected round trip of 80 ms.
            get { return 2 * OneWayLatencyMs; }
        }

        private UtpSimulatorConfiguration(int oneWayLatencyMs, int jitterMs, int lossPercent)
        {
            OneWayLatencyMs = oneWayLatencyMs;
            JitterMs = jitterMs;
            LossPercent = lossPercent;
        }

        public static UtpSimulatorConfiguration ReadEnvironment()
        {
            return ReadEnvironment(Environment.GetEnvironmentVariable);
        }

        /// <summary>
        /// Takes the lookup as a delegate, so callers can pass a dictionary or any other source
        /// instead of the process environment.
        /// </summary>
        internal static UtpSimulatorConfiguration ReadEnvironment(Func<string, string> readEnvironment)
        {
            return new UtpSimulatorConfiguration(
                Read(readEnvironment, OneWayLatencyEnvironment, int.MaxValue),
                Read(readEnvironment, JitterEnvironment, int.MaxValue),
                Read(readEnvironment, LossEnvironment, 100));
        }

        private static int Read(Func<string, string> readEnvironment, string name, int maximum)
        {
            string text = readEnvironment(name);
            // Both an unset variable (null) and an empty string count as 0.
            if (string.IsNullOrEmpty(text))
                return 0;

            int value;
            // NumberStyles.None rejects signs, spaces and separators, so "-5", " 5" and "1,000"
            // throw. Text beyond the int range fails TryParse, and "101" for loss fails the
            // maximum check.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) ||
                value > maximum)
            {
                throw new InvalidOperationException(
                    name + " must be an integer from 0 to " + maximum + ".");
            }

            return value;
        }
    }
}
