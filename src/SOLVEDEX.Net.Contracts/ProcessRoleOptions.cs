/*
 * Enumerations for process roles, deployment environments, transport kinds, and which side of a
 * transport a process takes.
 */
namespace SOLVEDEX.Net.Contracts;

public enum ProcessRole
{
    LocalAuthority,
    DedicatedServer,
    OnlineClient,
    NetLab
}

public enum DeploymentEnvironment
{
    Local,
    Development,
    Staging
}

public enum TransportKind
{
    UdpNative,
    WebSocket
}

public enum ProcessTransportSide
{
    None,
    Listener,
    Connector
}
