/*
 * Declares the lobby producer disposition and the interactive lobby client state, eight int-backed
 * states from Idle to Cancelled.
 */
using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    public enum LobbyProducerDisposition : byte
    {
        Serve = 0,
        Ignore = 1,
        Refuse = 2
    }

    public enum InteractiveLobbyClientState : int
    {
        Idle = 0,
        Connecting = 1,
        Handshaking = 2,
        Selecting = 3,
        WaitingForMatch = 4,
        MatchReady = 5,
        Failed = 6,
        Cancelled = 7
    }
}
