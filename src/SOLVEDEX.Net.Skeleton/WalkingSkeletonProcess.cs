/*
 * Starts a development-only networking process. Run validates the bootstrap decision, endpoint,
 * protocol version, cast index and catalog fingerprint, creates a transport driver owner and
 * passes everything to TwoPlayerLobbyProcess for the server or client side, returning its result
 * or 70 on any exception. The owner is disposed afterward unless PlayableOnlineHandoff reports
 * owning it. The class also holds a lifecycle exchange over the ControlReliable pipeline: the
 * server binds, listens and accepts, the client connects and sends ClientHello, the server answers
 * ServerHello or VersionRejected, and the client drives eight Ping/Pong rounds before Close and
 * CloseAcknowledged. Every wait polls Pump with 1 ms sleeps against its own Stopwatch, and both
 * sides close the connection in a finally block.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace SOLVEDEX.Net.Skeleton
{
    public static class WalkingSkeletonProcess
    {
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 70;
        /// <summary>
        /// Each timeout is measured by a fresh Stopwatch in the method that uses it, so the accept,
        /// connect, handshake and close-ack waits do not share one budget.
        /// </summary>
        private const int AcceptTimeoutMilliseconds = 15000;
        private const int ConnectTimeoutMilliseconds = 45000;
        private const int HandshakeTimeoutMilliseconds = 3000;
        /// <summary>
        /// Covers both silence between heartbeats and the wait for CloseAcknowledged. With pings
        /// spaced 250 ms, 2000 / 250 leaves room for about eight intervals of silence before
        /// failing.
        /// </summary>
        private const int PeerTimeoutMilliseconds = 2000;
        private const int HeartbeatIntervalMilliseconds = 250;
        /// <summary>
        /// Both sides use this count. The client stops after this many Pongs, and the server
        /// refuses Close until it has answered at least this many Pings.
        /// </summary>
        private const int NominalHeartbeatCount = 8;
        private const int RejectionLingerMilliseconds = 500;
        private const int CloseLingerMilliseconds = 250;
        private const byte CurrentProtocolVersion = NetProtocolVersion.Current;
        /// <summary>
        /// Optional override read by ResolveProtocolVersion. When it is unset or empty, the
        /// compiled current version is used.
        /// </summary>
        private const string ProtocolVersionEnvironment = "SOLVEDEX_NET_SKELETON_VERSION";
        /// <summary>
        /// Byte values for the first byte of each lifecycle payload. Total lengths, type byte
        /// included: each Hello is 2 (version), VersionRejected is 3 (server version, client
        /// version), Ping and Pong are 5 (uint sequence), and Close and CloseAcknowledged are 1.
        /// </summary>
        private enum LifecycleMessage : byte
        {
            ClientHello = 1,
            ServerHello = 2,
            VersionRejected = 3,
            Ping = 4,
            Pong = 5,
            Close = 6,
            CloseAcknowledged = 7
        }
        public static int Run(
            ProcessBootstrapDecision decision,
            int maximumCastIndex,
            byte[] catalogFingerprint)
        {
            // Stays null until CreateOwner succeeds, so a failure during validation or parsing
            // reaches the finally block with nothing to dispose.
            UtpDriverOwner owner = null;
            // Preset so that a failure inside ValidateDecision still logs side=invalid.
            string side = "invalid";
            try
            {
                ProcessRoleConfig config = ValidateDecision(decision);
                side = config.TransportSide ==
                    ProcessTransportSide.Listener ? "server" : "client";
                NetworkEndpoint endpoint = ParseEndpoint(config.Endpoint,
                    config.PlayableOnline);
                byte protocolVersion = ResolveProtocolVersion();
                // The cast index and fingerprint are checked before any driver exists. An
                // out-of-range index throws and ends in the catch with the failure exit code.
                if (
                    !PlayableOnlineCustomGameSnapshot.
                        IsMaximumCastIndexValid(maximumCastIndex))
                {
                    throw new ArgumentOutOfRangeException(
                        "maximumCastIndex");
                }
                // The parameter is replaced with CopyValidated's return value, and that value is
                // what the lobby process receives.
                catalogFingerprint = OnlineCastCatalogFingerprint.
                    CopyValidated(catalogFingerprint);
                owner = CreateOwner(config);
                Debug.Log("[SOLVEDEXNet] SKELETON_FACTORY_OK side=" +
                    side + " pipeline=ControlReliable");
                // ValidateDecision lets WebSocketListen through only on the server pair and a
                // WebSocket kind only on the client pair, so each branch logs for a single side.
                if (config.WebSocketListen)
                {
                    Debug.Log("[SOLVEDEXNet] TRANSPORT_SERVER listeners=UdpNative,WebSocket " +
                        "flag=-solvedex-net-ws-listen");
                }
                else if (
                    config.TransportKind ==
                        TransportKind.WebSocket)
                {
                    Debug.Log("[SOLVEDEXNet] TRANSPORT_CLIENT kind=WebSocket");
                }
                // Dispatches to the lobby process by transport side. Its return value becomes this
                // method's exit code.
                return config.TransportSide == ProcessTransportSide.Listener
                    ? TwoPlayerLobbyProcess.RunServer(owner, endpoint,
                        protocolVersion, maximumCastIndex, catalogFingerprint)
                    : TwoPlayerLobbyProcess.RunClient(owner, endpoint,
                        protocolVersion, maximumCastIndex, catalogFingerprint);
            }
            catch (Exception exception)
            {
                // Every exception, whether from validation, parsing, driver creation or the lobby
                // run, is logged with its type name and message and mapped to exit code 70.
                Debug.LogError("[SOLVEDEXNet] SKELETON_FAIL side=" +
                    side + " reason=" + exception.GetType().Name +
                    " message=" + exception.Message);
                return FailureExitCode;
            }
            finally
            {
                // When PlayableOnlineHandoff reports owning the driver, it is not disposed here
                // and only the transfer is logged. Otherwise it is disposed on every exit path,
                // success or failure.
                if (owner != null && !PlayableOnlineHandoff.Owns(owner))
                {
                    owner.Dispose();
                    Debug.Log("[SOLVEDEXNet] SKELETON_DISPOSED side=" + side);
                }
                else if (owner != null)
                {
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_OWNER_TRANSFERRED side=" +
                        side);
                }
            }
        }
        /// <summary>
        /// Throws unless the decision allows transport start, requests no exit, and has a config
        /// with WalkingSkeleton set. The config must also be in Development and pair the role with
        /// its side: DedicatedServer with Listener, or OnlineClient with Connector.
        /// </summary>
        private static ProcessRoleConfig ValidateDecision(
            ProcessBootstrapDecision decision)
        {
            if (decision == null ||
                !decision.TransportStartAllowed ||
                decision.ExitRequested ||
                decision.Config == null ||
                !decision.Config.WalkingSkeleton)
            {
                throw new InvalidOperationException(
                    "TransportStartAllowed gate is closed.");
            }
            ProcessRoleConfig config = decision.Config;
            bool serverPair =
                config.Role == ProcessRole.DedicatedServer &&
                config.TransportSide == ProcessTransportSide.Listener;
            bool clientPair =
                config.Role == ProcessRole.OnlineClient &&
                config.TransportSide == ProcessTransportSide.Connector;
            if (config.Environment != DeploymentEnvironment.Development ||
                (!serverPair && !clientPair))
            {
                throw new InvalidOperationException(
                    "Walking skeleton role or environment is invalid.");
            }
            // Reject any contradictory side/flag composition.
            if ((serverPair &&
                    config.TransportKind != TransportKind.UdpNative) ||
                (clientPair && config.WebSocketListen))
            {
                // For example, a DedicatedServer Listener with TransportKind WebSocket lands here,
                // as does an OnlineClient Connector with WebSocketListen set. A server turns on
                // WebSocket only through WebSocketListen.
                throw new InvalidOperationException(
                    "Walking skeleton transport configuration is inconsistent.");
            }
            return config;
        }
        /// <summary>
        /// A listener's transport choice comes only from WebSocketListen, and a connector's only
        /// from TransportKind.
        /// </summary>
        private static UtpDriverOwner CreateOwner(
            ProcessRoleConfig config)
        {
            return config.TransportSide == ProcessTransportSide.Listener
                ? UtpDriverFactory.CreateServer(
                    config.WebSocketListen)
                : UtpDriverFactory.Create(config.TransportKind);
        }
        private static NetworkEndpoint ParseEndpoint(
            ProcessEndpointConfig config,
            bool playableOnline)
        {
            if (config == null)
            {
                throw new InvalidOperationException(
                    "Walking skeleton endpoint is missing.");
            }
            if (!playableOnline &&
                (config.IsIpv6 ||
                    !string.Equals(config.Address, "127.0.0.1",
                        StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "Walking skeleton requires IPv4 loopback 127.0.0.1.");
            }
            NetworkEndpoint endpoint;
            if (!NetworkEndpoint.TryParse(config.Address, config.Port,
                out endpoint))
            {
                // The message names the path taken, since only the non-playable path checked the
                // address before parsing.
                throw new InvalidOperationException(
                    playableOnline
                        ? "UTP rejected the validated playable endpoint."
                        : "UTP rejected the validated loopback endpoint.");
            }
            return endpoint;
        }
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, whitespace or separators. Unset or
        /// empty gives CurrentProtocolVersion and 7 gives 7. 0 throws through the value == 0 test,
        /// while 256, +7 and a leading space throw because TryParse fails.
        /// </summary>
        private static byte ResolveProtocolVersion()
        {
            string text = Environment.GetEnvironmentVariable(
                ProtocolVersionEnvironment);
            if (string.IsNullOrEmpty(text))
            {
                return CurrentProtocolVersion;
            }
            byte value;
            if (!byte.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out value) ||
                value == 0)
            {
                throw new InvalidOperationException(
                    ProtocolVersionEnvironment +
                    " must be an integer from 1 to 255.");
            }
            return value;
        }
        /// <summary>
        /// Binds and listens, each of which must return 0, then polls Accept for up to 15 s,
        /// pumping before each try and sleeping 1 ms between empty passes. An accepted connection
        /// goes straight to RunServerHandshake, whose result is returned.
        /// </summary>
        private static int RunServer(
            UtpDriverOwner owner,
            NetworkEndpoint endpoint,
            byte protocolVersion)
        {
            // Left default when nothing is accepted; CloseConnection then returns early because
            // the connection is not created.
            NetworkConnection connection = default(NetworkConnection);
            try
            {
                if (owner.Bind(endpoint) != 0)
                {
                    throw new InvalidOperationException("UTP bind failed.");
                }
                if (owner.Listen() != 0)
                {
                    throw new InvalidOperationException("UTP listen failed.");
                }
                Debug.Log("[SOLVEDEXNet] SKELETON_LISTENING endpoint=" +
                    endpoint.ToString() + " pipeline=ControlReliable");
                Stopwatch deadline = Stopwatch.StartNew();
                while (deadline.ElapsedMilliseconds < AcceptTimeoutMilliseconds)
                {
                    owner.Pump();
                    connection = owner.Accept();
                    if (connection.IsCreated)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_ACCEPTED side=server");
                        return RunServerHandshake(owner, connection,
                            protocolVersion);
                    }
                    Thread.Sleep(1);
                }
                Debug.LogWarning("[SOLVEDEXNet] SKELETON_ACCEPT_TIMEOUT side=server " +
                    "timeoutMs=" + AcceptTimeoutMilliseconds.ToString());
                return FailureExitCode;
            }
            finally
            {
                // Runs on every path, including a timeout and exceptions from the handshake or
                // heartbeat, so an accepted connection is disconnected before RunServer returns.
                CloseConnection(owner, connection, "server");
            }
        }
        /// <summary>
        /// Waits up to 3 s for the first Data event, which must be a 2-byte ClientHello on
        /// ControlReliable; events other than Data and Disconnect are skipped. A matching version
        /// is answered with ServerHello and leads into RunServerHeartbeat. A mismatch is answered
        /// with VersionRejected and returns failure.
        /// </summary>
        private static int RunServerHandshake(
            UtpDriverOwner owner,
            NetworkConnection connection,
            byte protocolVersion)
        {
            Stopwatch deadline = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (deadline.ElapsedMilliseconds < HandshakeTimeoutMilliseconds)
            {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection,
                    out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("server", "transport-event");
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(
                        ref reader, pipeline, owner.ControlReliable);
                    // Length is checked before the type, so a wrong message of another length
                    // fails with the length error rather than the ClientHello error.
                    RequireLength(reader, 2, message);
                    if (message != LifecycleMessage.ClientHello)
                    {
                        throw new InvalidOperationException(
                            "Server expected ClientHello.");
                    }
                    byte receivedVersion = reader.ReadByte();
                    if (receivedVersion != protocolVersion)
                    {
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED " +
                            "side=server expected=" + protocolVersion.ToString() +
                            " received=" + receivedVersion.ToString() +
                            " action=reject");
                        // The payload order is server version, then received version.
                        // RunClientHandshake reads it in that order and checks that the second
                        // byte matches its own version.
                        SendMessage(owner, connection,
                            LifecycleMessage.VersionRejected,
                            protocolVersion, receivedVersion);
                        owner.FlushSend();
                        // The connection stays open for 500 ms after the flush before RunServer's
                        // finally block disconnects it.
                        Thread.Sleep(RejectionLingerMilliseconds);
                        return FailureExitCode;
                    }
                    SendMessage(owner, connection,
                        LifecycleMessage.ServerHello,
                        protocolVersion);
                    owner.FlushSend();
                    Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=server version=" +
                        protocolVersion.ToString() + " pipeline=ControlReliable");
                    // Only the first Data event is handled here; every later message is read by
                    // the heartbeat loop.
                    return RunServerHeartbeat(owner, connection);
                }
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=server " +
                "timeoutMs=" + HandshakeTimeoutMilliseconds.ToString());
            return FailureExitCode;
        }
        /// <summary>
        /// Answers each Ping with a Pong carrying the same sequence and accepts Close once the
        /// proof is complete. There is no overall deadline: the loop ends only on Close, a
        /// Disconnect, an exception, or 2 s without a valid Ping, because each Ping restarts the
        /// peer timer.
        /// </summary>
        private static int RunServerHeartbeat(
            UtpDriverOwner owner,
            NetworkConnection connection)
        {
            // Pings must arrive as 1, 2, 3 and so on, with no gaps or repeats; any other sequence
            // throws.
            uint expectedSequence = 1u;
            Stopwatch peerTimer = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (true)
            {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection,
                    out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("server", "transport-event");
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(
                        ref reader, pipeline, owner.ControlReliable);
                    if (message == LifecycleMessage.Ping)
                    {
                        // Ping is the type byte plus a 4-byte uint, 5 bytes in total, because
                        // reader.Length counts the whole message.
                        RequireLength(reader, 5, message);
                        uint sequence = reader.ReadUInt();
                        if (sequence != expectedSequence)
                        {
                            throw new InvalidOperationException(
                                "Unexpected heartbeat sequence.");
                        }
                        peerTimer.Restart();
                        SendMessage(owner, connection,
                            LifecycleMessage.Pong, 0, 0, sequence);
                        owner.FlushSend();
                        if (NetVerboseLogging.Enabled)
                        {
                            Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=server " +
                                "sequence=" + sequence.ToString() +
                                " pipeline=ControlReliable");
                        }
                        expectedSequence++;
                        continue;
                    }
                    if (message == LifecycleMessage.Close)
                    {
                        RequireLength(reader, 1, message);
                        // expectedSequence is one past the last answered Ping, so Close needs it
                        // above 8. After eight Pings it is 9 and Close is accepted; after seven it
                        // is 8 and this throws.
                        if (expectedSequence <= NominalHeartbeatCount)
                        {
                            throw new InvalidOperationException(
                                "Close arrived before the heartbeat proof completed.");
                        }
                        SendMessage(owner, connection,
                            LifecycleMessage.CloseAcknowledged);
                        owner.FlushSend();
                        Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=server heartbeats=" +
                            NominalHeartbeatCount.ToString());
                        // Waits 250 ms after flushing CloseAcknowledged, before RunServer's
                        // finally block disconnects.
                        Thread.Sleep(CloseLingerMilliseconds);
                        return SuccessExitCode;
                    }
                    // Any other type ends the heartbeat with an exception, including byte values
                    // outside the enum, which ReadMessageType casts without checking.
                    throw new InvalidOperationException(
                        "Unexpected server lifecycle message " +
                        message.ToString() + ".");
                }
                // Checked after each drain, so a Ping already in the queue restarts the timer
                // before the timeout is judged.
                if (peerTimer.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    LogDisconnect("server", "heartbeat-timeout");
                    return FailureExitCode;
                }
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Connects, waits up to 45 s for the Connect event, sends ClientHello with the chosen
        /// version and hands off to RunClientHandshake. A Disconnect before Connect is logged as a
        /// connect timeout with reason transport-disconnect, and Data before Connect throws.
        /// </summary>
        private static int RunClient(
            UtpDriverOwner owner,
            NetworkEndpoint endpoint,
            byte protocolVersion)
        {
            // Connect runs before the try, but an invalid connection still throws inside it;
            // CloseConnection then returns early because the connection is not created.
            NetworkConnection connection = owner.Connect(endpoint);
            try
            {
                if (!connection.IsCreated)
                {
                    throw new InvalidOperationException(
                        "UTP connect returned an invalid connection.");
                }
                Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTING endpoint=" +
                    endpoint.ToString() + " pipeline=ControlReliable");
                Stopwatch deadline = Stopwatch.StartNew();
                DataStreamReader reader = default;
                NetworkPipeline pipeline = default;
                while (deadline.ElapsedMilliseconds < ConnectTimeoutMilliseconds)
                {
                    owner.Pump();
                    NetworkEvent.Type type;
                    while ((type = owner.PopEventForConnection(connection,
                        out reader, out pipeline)) != NetworkEvent.Type.Empty)
                    {
                        if (type == NetworkEvent.Type.Connect)
                        {
                            SendMessage(owner, connection,
                                LifecycleMessage.ClientHello,
                                protocolVersion);
                            owner.FlushSend();
                            Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_SENT side=client " +
                                "version=" + protocolVersion.ToString() +
                                " pipeline=ControlReliable");
                            // Any remaining events in this pass stay queued for RunClientHandshake
                            // to pop.
                            return RunClientHandshake(owner, connection,
                                protocolVersion);
                        }
                        if (type == NetworkEvent.Type.Disconnect)
                        {
                            LogConnectTimeout("transport-disconnect");
                            return FailureExitCode;
                        }
                        if (type == NetworkEvent.Type.Data)
                        {
                            throw new InvalidOperationException(
                                "Client received data before Connect.");
                        }
                    }
                    Thread.Sleep(1);
                }
                LogConnectTimeout("deadline");
                return FailureExitCode;
            }
            finally
            {
                // Disconnects on every exit path, including exceptions thrown by the handshake,
                // heartbeat or close-ack wait.
                CloseConnection(owner, connection, "client");
            }
        }
        /// <summary>
        /// Waits up to 3 s for the server's reply. ServerHello must carry the same version and
        /// leads to RunClientHeartbeat. VersionRejected must echo this client's version in its
        /// second byte and returns failure. Any other Data message throws.
        /// </summary>
        private static int RunClientHandshake(
            UtpDriverOwner owner,
            NetworkConnection connection,
            byte protocolVersion)
        {
            Stopwatch deadline = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (deadline.ElapsedMilliseconds < HandshakeTimeoutMilliseconds)
            {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection,
                    out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event-before-hello");
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(
                        ref reader, pipeline, owner.ControlReliable);
                    if (message == LifecycleMessage.ServerHello)
                    {
                        RequireLength(reader, 2, message);
                        byte version = reader.ReadByte();
                        if (version != protocolVersion)
                        {
                            throw new InvalidOperationException(
                                "ServerHello carried an unexpected version.");
                        }
                        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=client version=" +
                            protocolVersion.ToString() + " pipeline=ControlReliable");
                        return RunClientHeartbeat(owner, connection);
                    }
                    if (message == LifecycleMessage.VersionRejected)
                    {
                        RequireLength(reader, 3, message);
                        byte serverVersion = reader.ReadByte();
                        byte clientVersion = reader.ReadByte();
                        if (clientVersion != protocolVersion)
                        {
                            throw new InvalidOperationException(
                                "Version rejection did not identify this client.");
                        }
                        // Logs the server's version as expected and this client's version as
                        // received, matching the field order of the server's rejection log.
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED " +
                            "side=client expected=" + serverVersion.ToString() +
                            " received=" + clientVersion.ToString() +
                            " action=refused");
                        return FailureExitCode;
                    }
                    throw new InvalidOperationException(
                        "Unexpected client handshake message " +
                        message.ToString() + ".");
                }
                Thread.Sleep(1);
            }
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=client " +
                "timeoutMs=" + HandshakeTimeoutMilliseconds.ToString());
            return FailureExitCode;
        }
        /// <summary>
        /// Keeps at most one Ping in flight. A Ping goes out when none is pending and the interval
        /// has passed, and the matching Pong clears it and schedules the next Ping 250 ms later.
        /// After eight Pongs it sends Close and waits for CloseAcknowledged.
        /// </summary>
        private static int RunClientHeartbeat(
            UtpDriverOwner owner,
            NetworkConnection connection)
        {
            uint nextSequence = 1u;
            // Zero means no Ping is pending. Sequences start at 1, so zero never names a real
            // Ping.
            uint outstandingSequence = 0u;
            int completedHeartbeats = 0;
            // Zero lets the first Ping go out on the first pass, without waiting an interval.
            long nextPingElapsedMilliseconds = 0L;
            Stopwatch activeTimer = Stopwatch.StartNew();
            Stopwatch peerTimer = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (completedHeartbeats < NominalHeartbeatCount)
            {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection,
                    out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event");
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(
                        ref reader, pipeline, owner.ControlReliable);
                    // Length is checked before the type, so a 1-byte message such as
                    // CloseAcknowledged fails here with the length error.
                    RequireLength(reader, 5, message);
                    // A Pong that arrives while nothing is pending also throws, because each Pong
                    // must answer the one outstanding Ping.
                    if (message != LifecycleMessage.Pong ||
                        outstandingSequence == 0u)
                    {
                        throw new InvalidOperationException(
                            "Client expected a Pong.");
                    }
                    uint sequence = reader.ReadUInt();
                    if (sequence != outstandingSequence)
                    {
                        throw new InvalidOperationException(
                            "Pong sequence did not match the pending Ping.");
                    }
                    peerTimer.Restart();
                    completedHeartbeats++;
                    outstandingSequence = 0u;
                    // The next interval counts from the Pong, not from the Ping, so round-trip
                    // time adds to the spacing. With a 20 ms round trip, Pings go out about 270 ms
                    // apart.
                    nextPingElapsedMilliseconds =
                        activeTimer.ElapsedMilliseconds + HeartbeatIntervalMilliseconds;
                    if (NetVerboseLogging.Enabled)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=client " +
                            "sequence=" + sequence.ToString() +
                            " pipeline=ControlReliable");
                    }
                }
                // The peer timer runs from entry into this method, so the first Pong must arrive
                // within 2 s, and each later Pong within 2 s of the one before.
                if (peerTimer.ElapsedMilliseconds >= PeerTimeoutMilliseconds)
                {
                    LogDisconnect("client", "heartbeat-timeout");
                    return FailureExitCode;
                }
                // The count check stops a ninth Ping after the eighth Pong is processed in the
                // same pass. The loop then exits and sends Close with no Pong still due, which
                // WaitForCloseAcknowledgement would otherwise reject as a wrong-length message.
                if (outstandingSequence == 0u &&
                    completedHeartbeats < NominalHeartbeatCount &&
                    activeTimer.ElapsedMilliseconds >= nextPingElapsedMilliseconds)
                {
                    // Post-increment, so the first Ping carries 1, matching the server's starting
                    // expectedSequence.
                    outstandingSequence = nextSequence++;
                    SendMessage(owner, connection, LifecycleMessage.Ping,
                        sequence: outstandingSequence);
                    owner.FlushSend();
                }
                Thread.Sleep(1);
            }
            // Close goes out only after eight completed round trips, which satisfies the server's
            // rule that its expected sequence exceed eight.
            SendMessage(owner, connection, LifecycleMessage.Close);
            owner.FlushSend();
            return WaitForCloseAcknowledgement(owner, connection);
        }
        /// <summary>
        /// Waits up to 2 s for a 1-byte CloseAcknowledged. A Disconnect first, a timeout or any
        /// other message counts as failure, the last by exception.
        /// </summary>
        private static int WaitForCloseAcknowledgement(
            UtpDriverOwner owner,
            NetworkConnection connection)
        {
            Stopwatch deadline = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (deadline.ElapsedMilliseconds < PeerTimeoutMilliseconds)
            {
                owner.Pump();
                NetworkEvent.Type type;
                while ((type = owner.PopEventForConnection(connection,
                    out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (type == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", "transport-event-before-close-ack");
                        return FailureExitCode;
                    }
                    if (type != NetworkEvent.Type.Data)
                    {
                        continue;
                    }
                    LifecycleMessage message = ReadMessageType(
                        ref reader, pipeline, owner.ControlReliable);
                    RequireLength(reader, 1, message);
                    if (message != LifecycleMessage.CloseAcknowledged)
                    {
                        throw new InvalidOperationException(
                            "Client expected CloseAcknowledged.");
                    }
                    Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=client heartbeats=" +
                        NominalHeartbeatCount.ToString());
                    return SuccessExitCode;
                }
                Thread.Sleep(1);
            }
            LogDisconnect("client", "close-ack-timeout");
            return FailureExitCode;
        }
        /// <summary>
        /// Rejects data on any pipeline other than the expected one, or with an empty payload, and
        /// then consumes the type byte. The byte is cast without a range check, so unknown values
        /// reach callers as undefined enum values that none of their expected-type tests accept.
        /// </summary>
        private static LifecycleMessage ReadMessageType(
            ref DataStreamReader reader,
            NetworkPipeline actualPipeline,
            NetworkPipeline expectedPipeline)
        {
            if (actualPipeline != expectedPipeline ||
                reader.Length < 1)
            {
                throw new InvalidOperationException(
                    "Unexpected lifecycle pipeline or empty payload.");
            }
            return (LifecycleMessage)reader.ReadByte();
        }
        /// <summary>
        /// Compares the whole payload length, type byte included, not the bytes left after
        /// ReadMessageType. The reader struct is passed by value, so nothing is consumed.
        /// </summary>
        private static void RequireLength(DataStreamReader reader,
            int expectedLength, LifecycleMessage message)
        {
            if (reader.Length != expectedLength)
            {
                throw new InvalidOperationException(
                    "Lifecycle message " + message.ToString() +
                    " has length " + reader.Length.ToString() +
                    " instead of " + expectedLength.ToString() + ".");
            }
        }
        /// <summary>
        /// Writes the type byte, then that type's payload: one version byte for the Hellos, two
        /// bytes for VersionRejected, a uint sequence for Ping and Pong, and nothing for Close and
        /// CloseAcknowledged. Arguments a type does not use are ignored, so callers pass zeros for
        /// them.
        /// </summary>
        private static void SendMessage(
            UtpDriverOwner owner,
            NetworkConnection connection,
            LifecycleMessage message,
            byte firstByte = 0,
            byte secondByte = 0,
            uint sequence = 0u)
        {
            DataStreamWriter writer = default;
            if (owner.BeginSendControlReliable(connection,
                out writer) != 0)
            {
                throw new InvalidOperationException(
                    "UTP BeginSend failed for " + message.ToString() + ".");
            }
            writer.WriteByte((byte)message);
            switch (message)
            {
                case LifecycleMessage.ClientHello:
                case LifecycleMessage.ServerHello:
                    writer.WriteByte(firstByte);
                    break;
                case LifecycleMessage.VersionRejected:
                    writer.WriteByte(firstByte);
                    writer.WriteByte(secondByte);
                    break;
                case LifecycleMessage.Ping:
                case LifecycleMessage.Pong:
                    writer.WriteUInt(sequence);
                    break;
            }
            // A failed write hands the begun send to AbortSend before throwing.
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException(
                    "UTP writer rejected " + message.ToString() + ".");
            }
            // Only a negative EndSend result counts as failure; zero or positive results pass.
            if (owner.EndSend(writer) < 0)
            {
                throw new InvalidOperationException(
                    "UTP EndSend failed for " + message.ToString() + ".");
            }
        }
        /// <summary>
        /// Does nothing unless the owner and connection are both created. Otherwise it discards
        /// queued events, disconnects, pumps once, discards again and logs. A nonzero Disconnect
        /// result throws, and because callers run this in finally, that exception replaces their
        /// return value or any pending exception.
        /// </summary>
        private static void CloseConnection(UtpDriverOwner owner,
            NetworkConnection connection, string side)
        {
            if (owner == null || !owner.IsCreated || !connection.IsCreated)
            {
                return;
            }
            DrainConnection(owner, connection);
            int disconnectResult = owner.Disconnect(connection);
            if (disconnectResult != 0)
            {
                throw new InvalidOperationException(
                    "UTP Disconnect failed with result " +
                    disconnectResult.ToString() + ".");
            }
            owner.Pump();
            DrainConnection(owner, connection);
            Debug.Log("[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=" + side +
                " result=" + disconnectResult.ToString());
        }
        /// <summary>
        /// Pops and discards events for this connection until the queue is empty. It does not pump,
        /// so only events already queued are removed.
        /// </summary>
        private static void DrainConnection(UtpDriverOwner owner,
            NetworkConnection connection)
        {
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (owner.PopEventForConnection(connection, out reader, out pipeline)
                != NetworkEvent.Type.Empty)
            {
            }
        }
        /// <summary>
        /// Reports the 45 s connect timeout for every reason, including transport-disconnect.
        /// </summary>
        private static void LogConnectTimeout(string reason)
        {
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_CONNECT_TIMEOUT side=client " +
                "timeoutMs=" + ConnectTimeoutMilliseconds.ToString() +
                " reason=" + reason);
        }
        /// <summary>
        /// The timeoutMs field always shows the peer timeout, even for reasons such as
        /// transport-event that do not come from a timer.
        /// </summary>
        private static void LogDisconnect(string side, string reason)
        {
            Debug.LogWarning("[SOLVEDEXNet] SKELETON_DISCONNECT_DETECTED side=" +
                side + " reason=" + reason + " timeoutMs=" +
                PeerTimeoutMilliseconds.ToString());
        }
    }
}
