/*
 * Maps a raw setting string to one of three prediction modes and answers what each mode enables:
 * Movement and Full run the client simulation, and only Full presents predicted actions. The query
 * methods and LogToken throw for enum values outside the three named modes.
 */
using System;

namespace SOLVEDEX.Net.Skeleton
{
    // Pure behavior switches, testable without launching the Unity/UTP host.
    public static class PlayableOnlinePredictionPolicy
    {
        public static bool TryResolve(
            string rawValue, out PlayableOnlinePredictionMode mode)
        {
            // A missing value counts as "0", meaning Off. Matching is exact and ordinal, so inputs
            // such as " 1" or "01" are not recognised.
            if (rawValue == null || string.Equals(rawValue, "0", StringComparison.Ordinal))
            {
                mode = PlayableOnlinePredictionMode.Off;
                return true;
            }
            if (string.Equals(rawValue, "1", StringComparison.Ordinal))
            {
                mode = PlayableOnlinePredictionMode.Movement;
                return true;
            }
            if (string.Equals(rawValue, "2", StringComparison.Ordinal))
            {
                mode = PlayableOnlinePredictionMode.Full;
                return true;
            }

            // For unrecognised input the mode falls back to Off, and the false return lets the
            // caller tell this apart from an explicit "0".
            mode = PlayableOnlinePredictionMode.Off;
            return false;
        }

        public static bool RunsClientSimulation(PlayableOnlinePredictionMode mode)
        {
            // Guards against integers cast to the enum that match none of the three modes.
            RequireKnown(mode);
            return mode != PlayableOnlinePredictionMode.Off;
        }

        public static bool PresentsPredictedActions(PlayableOnlinePredictionMode mode)
        {
            RequireKnown(mode);
            return mode == PlayableOnlinePredictionMode.Full;
        }

        public static string LogToken(PlayableOnlinePredictionMode mode)
        {
            switch (mode)
            {
                case PlayableOnlinePredictionMode.Off:
                    return "off";
                case PlayableOnlinePredictionMode.Movement:
                    return "movement";
                case PlayableOnlinePredictionMode.Full:
                    return "full";
                default:
                    throw new ArgumentOutOfRangeException(
                        "mode", mode, "Unknown prediction mode.");
            }
        }

        private static void RequireKnown(PlayableOnlinePredictionMode mode)
        {
            if (mode != PlayableOnlinePredictionMode.Off
                && mode != PlayableOnlinePredictionMode.Movement
                && mode != PlayableOnlinePredictionMode.Full)
            {
                throw new ArgumentOutOfRangeException(
                    "mode", mode, "Unknown prediction mode.");
            }
        }
    }
}
