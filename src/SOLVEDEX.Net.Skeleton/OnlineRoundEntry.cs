/*
 * Declares the round-entry verdict: awaiting, entered, or ended before observation.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineRoundEntryVerdict : byte
    {
        Awaiting            = 0,
        Entered             = 1,
        EndedBeforeObservation = 2
    }
}
