/*
 * Declares close and shutdown reason enums for custom lobbies, dedicated servers and the server as
 * a whole, plus how a lobby departure happened.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public enum CustomLobbyCloseDecision : byte
    {
        None = 0,
        NeverJoined = 1,
        Empty = 2,
        Inactive = 3
    }

    public enum CustomLobbyDeparture : byte
    {
        Explicit = 0,
        Lost = 1
    }

    /// <summary>
    /// Int-backed, while the other three enums here are bytes.
    /// </summary>
    public enum DedicatedServerEmptyShutdownReason : int
    {
        None = 0,
        NeverJoined = 1,
        AllLeft = 2
    }

    public enum ServerCloseReason : byte
    {
        Unspecified = 0,
        LobbyInactive = 1,
        LobbyEmpty = 2,
        LobbyNeverJoined = 3,
        PostMatchIdle = 4,
        PostMatchEmpty = 5,
        MatchAllLeft = 6,
        MatchFinished = 7,
        ServerError = 8
    }
}
