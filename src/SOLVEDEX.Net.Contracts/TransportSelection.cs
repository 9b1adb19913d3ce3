using System;

namespace SOLVEDEX.Net.Contracts;

/// <summary>
/// Pure transport selection policy for a process that cannot reference concrete
/// native UDP or WebSocket implementations directly.
/// </summary>
public static class TransportSelection
{
    /// <summary>
    /// Client default when no explicit transport kind is supplied.
    /// </summary>
    public static TransportKind PlatformClientDefault => TransportKind.UdpNative;

    /// <summary>
    /// Selects one client transport. Explicit configuration is always authoritative.
    /// When absent, native UDP is preferred and WebSocket is used for WebGL.
    /// </summary>
    public static TransportKind SelectClient(TransportKind? configured, bool isWebGl)
    {
        // An explicit kind wins even on WebGL. A numeric value outside the enum throws instead of
        // being returned.
        if (configured is { } kind)
        {
            RequireDefined(kind, nameof(configured));
            return kind;
        }

        // With no configuration, WebGL gets WebSocket and every other platform gets UdpNative,
        // which matches PlatformClientDefault.
        return isWebGl ? TransportKind.WebSocket : TransportKind.UdpNative;
    }

    /// <summary>
    /// The server always composes native UDP. The WebSocket listener is optional.
    /// </summary>
    public static TransportMultiplexerPlan SelectServer(bool enableWebSocketListener) =>
        new(
            TransportKind.UdpNative,
            enableWebSocketListener,
            TransportKind.WebSocket);

    static void RequireDefined(TransportKind kind, string parameterName)
    {
        // The members are listed explicitly, so any new TransportKind must be added here or it
        // will be rejected.
        if (kind is not TransportKind.UdpNative and not TransportKind.WebSocket)
        {
            throw new ArgumentOutOfRangeException(parameterName, kind, "Unknown transport kind.");
        }
    }
}
