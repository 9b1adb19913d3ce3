// Zone purement logique. L'hote n'emet du trafic runtime que si le pair est
// connecte et a deja emis du trafic runtime; le lobby tolere le heartbeat
// serveur une fois le demarrage de match consomme.
public static class OnlineRuntimeHandoffWindowPolicy
{
    public const byte ClientHeartbeat = 80;
    public const byte ClientHeartbeatAcknowledged = 81;
    public const int ClientHeartbeatBytes = 5;
    public const byte ToleratedServerHeartbeat = 92;
    public const int ToleratedServerHeartbeatBytes = 5;

    /// <summary>
    /// The host stays silent toward a peer until it is connected and has itself sent runtime
    /// traffic.
    /// </summary>
    public static bool ServerMayEmitRuntimeTraffic(
        bool peerConnected,
        bool peerRuntimeTrafficObserved)
    {
        return peerConnected && peerRuntimeTrafficObserved;
    }

    public static bool IsToleratedRuntimeLeader(byte messageType)
    {
        return messageType == ToleratedServerHeartbeat;
    }

    /// <summary>
    /// The tolerated heartbeat is accepted in the lobby only after the match start has been
    /// consumed. Before that it gets the normal lobby handling.
    /// </summary>
    public static bool ShouldTolerateInLobby(byte messageType, bool matchStartConsumed)
    {
        return matchStartConsumed && IsToleratedRuntimeLeader(messageType);
    }
}
