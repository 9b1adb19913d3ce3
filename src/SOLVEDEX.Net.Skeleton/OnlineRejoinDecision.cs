/*
 * Carries the outcome of a client rejoin decision as a verdict, a cause, a minimum wait and a
 * validation-failure flag, and formats it as a single log line.
 */
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    public struct OnlineRejoinDecision
    {
        public OnlineRejoinVerdict Verdict;
        public string Cause;
        public double MinimumDelaySeconds;
        public bool CountsAsValidationFailure;

        /// <summary>
        /// Both the Terminal and TerminalUpdate verdicts count as terminal.
        /// </summary>
        public bool IsTerminal =>
            Verdict == OnlineRejoinVerdict.Terminal || Verdict == OnlineRejoinVerdict.TerminalUpdate;

        public static OnlineRejoinDecision Of(
            OnlineRejoinVerdict verdict, string cause,
            double minimumDelaySeconds = 0, bool countsAsValidationFailure = false)
        {
            return new OnlineRejoinDecision
            {
                Verdict = verdict,
                Cause = cause,
                MinimumDelaySeconds = minimumDelaySeconds,
                CountsAsValidationFailure = countsAsValidationFailure,
            };
        }

        /// <summary>
        /// The delay appears only when positive, with up to three decimals in invariant culture.
        /// For example, 1.25 gives " delaiMinimal=1.25". A null cause prints "aucune".
        /// </summary>
        public override string ToString()
        {
            string delay = MinimumDelaySeconds > 0
                ? " delaiMinimal=" + MinimumDelaySeconds.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            return "verdict=" + OnlineRejoinClientPolicy.Label(Verdict)
                + " cause=" + (Cause ?? "aucune") + delay
                + (CountsAsValidationFailure ? " validation=1" : string.Empty);
        }
    }
}
