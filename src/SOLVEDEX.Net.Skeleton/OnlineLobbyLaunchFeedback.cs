/*
 * Detects a launch order invalidated by a lobby change and confirms the cancellation only after a
 * fixed delay, with a fixed status text to show the player.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Retour au joueur quand un ordre de lancement est abandonne parce que le lobby a change.
    /// </summary>
    public static class OnlineLobbyLaunchFeedback
    {
        public const int CancellationGraceMilliseconds = 750;

        public const string LaunchCancelledStatus =
            "Lancement annulé : la composition du lobby a changé. Relancez la partie.";

        public static bool WasLaunchOrderDropped(
            bool orderPending,
            byte orderedOccupiedMask,
            byte orderedReadyMask,
            byte currentOccupiedMask,
            byte currentReadyMask)
        {
            // Any bit difference counts: an order taken with occupied mask 0b000011 against a
            // current 0b000111 is dropped, even if the ready mask is unchanged.
            return orderPending
                && (currentOccupiedMask != orderedOccupiedMask || currentReadyMask != orderedReadyMask);
        }

        public static bool IsCancellationConfirmed(
            bool orderPending,
            bool mutationObserved,
            long mutationElapsedMilliseconds)
        {
            // A mutation seen 749 ms ago is not yet confirmed; at 750 ms or more it is.
            return orderPending
                && mutationObserved
                && mutationElapsedMilliseconds >= CancellationGraceMilliseconds;
        }
    }
}
