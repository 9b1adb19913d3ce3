/*
 * Declares enums for participant type, prediction mode, local-path echo rejection and source, and
 * the lobby launch decision.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;

namespace SOLVEDEX.Net.Skeleton
{
    public enum PlayableOnlineParticipantType : int
    {
        Account = 0,
        Bot     = 1
    }

    public enum PlayableOnlinePredictionMode : byte
    {
        Off      = 0,
        Movement = 1,
        Full     = 2
    }

    /// <summary>
    /// None is zero, so a defaulted value records no rejection.
    /// </summary>
    public enum PlayableOnlineLocalPathEchoRejection : byte
    {
        None              = 0,
        UnsupportedValue  = 1,
        Server            = 2,
        PredictionEnabled = 3
    }

    public enum PlayableOnlineLocalPathEchoSource : byte
    {
        None        = 0,
        Environment = 1,
        MatchTuning = 2
    }

    /// <summary>
    /// Commit is zero, so a defaulted decision reads as Commit.
    /// </summary>
    public enum OnlineLobbyLaunchDecision : int
    {
        Commit = 0,
        DeferAdmissionInFlight = 1,
        CancelRosterChanged = 2,
        AbortCorruptRoster = 3
    }
}
