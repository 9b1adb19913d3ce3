// Stand-in for Unity Transport's public API (com.unity.transport): the driver, its settings, connections,
// endpoints, pipelines, events and status codes, as the SOLVEDEX files call them. The work is done by
// DriverCore (connections and pipelines) over a UDP socket or a WebSocket (Carriers.cs).
using System;
using System.Net;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Utilities;

namespace Unity.Networking.Transport
{
    public static class Error
    {
        public enum StatusCode
        {
            Success = 0,
            NetworkIdMismatch = -1,
            NetworkStateMismatch = -3,
            NetworkSendQueueFull = -5,
            NetworkSendHandleInvalid = -8,
            NetworkArgumentMismatch = -9,
            NetworkSocketError = -11
        }

        /// <summary>The first byte of a Disconnect event's reader.</summary>
        public enum DisconnectReason : byte
        {
            Default = 0,
            Timeout = 1,
            MaxConnectionAttempts = 2,
            ClosedByRemote = 3
        }
    }

    public static class NetworkEvent
    {
        public enum Type : short { Empty = 0, Data = 1, Connect = 2, Disconnect = 3 }
    }

    public enum NetworkFamily { Ipv4 = 2, Ipv6 = 23 }

    public struct NetworkEndpoint
    {
        internal IPEndPoint EndPoint;

        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint)
        {
            endpoint = default;
            if (!IPAddress.TryParse(address, out IPAddress ip)) return false;
            endpoint.EndPoint = new IPEndPoint(ip, port);
            return true;
        }

        public override string ToString() { return EndPoint == null ? "invalid" : EndPoint.ToString(); }
    }

    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal int Id;

        public bool IsCreated { get { return Id != 0; } }
        public bool Equals(NetworkConnection other) { return Id == other.Id; }
        public override bool Equals(object obj) { return obj is NetworkConnection other && Equals(other); }
        public override int GetHashCode() { return Id; }
        public static bool operator ==(NetworkConnection a, NetworkConnection b) { return a.Id == b.Id; }
        public static bool operator !=(NetworkConnection a, NetworkConnection b) { return a.Id != b.Id; }
        public override string ToString() { return "NetworkConnection[" + Id + "]"; }
    }

    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        internal int Id;

        public static NetworkPipeline Null { get { return default; } }
        public bool Equals(NetworkPipeline other) { return Id == other.Id; }
        public override bool Equals(object obj) { return obj is NetworkPipeline other && Equals(other); }
        public override int GetHashCode() { return Id; }
        public static bool operator ==(NetworkPipeline a, NetworkPipeline b) { return a.Id == b.Id; }
        public static bool operator !=(NetworkPipeline a, NetworkPipeline b) { return a.Id != b.Id; }
    }

    /// <summary>Pipeline stages named to CreatePipeline.</summary>
    public struct ReliableSequencedPipelineStage { }
    public struct UnreliableSequencedPipelineStage { }
    public struct SimulatorPipelineStage { }

    public interface INetworkInterface { }

    /// <summary>Selects the WebSocket carrier: a server accepts the HTTP upgrade on TCP, a client uses ClientWebSocket.</summary>
    public struct WebSocketNetworkInterface : INetworkInterface { }

    public struct NetworkSettings : IDisposable
    {
        internal int ConnectTimeoutMs, MaxConnectAttempts, DisconnectTimeoutMs, HeartbeatTimeoutMs, MaxMessageSize;
        internal int WindowSize, MinimumResendTimeMs, MaximumResendTimeMs;
        internal bool SimulateSentPackets;
        internal int SimulatorMaxPacketCount, SimulatorDelayMs, SimulatorJitterMs, SimulatorDropInterval, SimulatorDropPercentage;

        public NetworkSettings(Allocator allocator)
        {
            this = default;
            WithNetworkConfigParameters(1000, 60, 30000, 500, 2000, 0, 0, 512, 512, 1400, false);
            WithReliableStageParameters(32, 64, 200);
        }

        /// <summary>The reconnection, frame-time, queue-capacity and path-MTU values have no use in this stand-in.</summary>
        public void WithNetworkConfigParameters(int connectTimeoutMS, int maxConnectAttempts, int disconnectTimeoutMS,
            int heartbeatTimeoutMS, int reconnectionTimeoutMS, int maxFrameTimeMS, int fixedFrameTimeMS,
            int receiveQueueCapacity, int sendQueueCapacity, int maxMessageSize, bool performPathMtuDiscovery)
        {
            ConnectTimeoutMs = connectTimeoutMS;
            MaxConnectAttempts = maxConnectAttempts;
            DisconnectTimeoutMs = disconnectTimeoutMS;
            HeartbeatTimeoutMs = heartbeatTimeoutMS;
            MaxMessageSize = maxMessageSize;
        }

        public void WithReliableStageParameters(int windowSize, int minimumResendTime, int maximumResendTime)
        {
            WindowSize = windowSize;
            MinimumResendTimeMs = minimumResendTime;
            MaximumResendTimeMs = maximumResendTime;
        }

        /// <summary>Delays, jitters and drops the packets that the simulated pipelines send.</summary>
        public void WithSimulatorStageParameters(int maxPacketCount, int maxPacketSize, ApplyMode mode,
            int packetDelayMs, int packetJitterMs, int packetDropInterval, int packetDropPercentage)
        {
            SimulateSentPackets = mode == ApplyMode.SentPacketsOnly;
            SimulatorMaxPacketCount = maxPacketCount;
            SimulatorDelayMs = packetDelayMs;
            SimulatorJitterMs = packetJitterMs;
            SimulatorDropInterval = packetDropInterval;
            SimulatorDropPercentage = packetDropPercentage;
        }

        /// <summary>
        /// Does nothing in this stub, where Unity's NetworkSettings frees the native storage that
        /// holds its parameters.
        /// </summary>
        public void Dispose() { }
    }

    public struct NetworkDriver : IDisposable
    {
        private DriverCore core;

        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver { core = new DriverCore(settings, new UdpCarrier()) };
        }

        /// <summary>
        /// Only WebSocketNetworkInterface is accepted here, and any other interface throws
        /// NotSupportedException; Unity also accepts other interfaces, such as UDPNetworkInterface.
        /// </summary>
        public static NetworkDriver Create<N>(N networkInterface, NetworkSettings settings) where N : struct, INetworkInterface
        {
            if (!(networkInterface is WebSocketNetworkInterface)) throw new NotSupportedException(typeof(N).Name);
            return new NetworkDriver { core = new DriverCore(settings, new WebSocketCarrier(settings.ConnectTimeoutMs)) };
        }

        public bool IsCreated { get { return core != null; } }
        private DriverCore Core { get { return core ?? throw new ObjectDisposedException(nameof(NetworkDriver)); } }

        public NetworkPipeline CreatePipeline(params Type[] stages) { return Core.CreatePipeline(stages); }
        /// <summary>
        /// Returns a fixed 18 for every pipeline in this stub, unlike Unity, where the header size
        /// depends on the pipeline's stages.
        /// </summary>
        public int MaxHeaderSize(NetworkPipeline pipeline) { return DriverCore.HeaderSize; }
        public int Bind(NetworkEndpoint endpoint) { return Core.Carrier.Bind(endpoint.EndPoint); }
        public int Listen() { return Core.Listen(); }
        public NetworkConnection Accept() { return Core.Accept(); }
        public NetworkConnection Connect(NetworkEndpoint endpoint) { return Core.Connect(endpoint.EndPoint); }

        /// <summary>Receives, resends, keeps connections alive and times them out, then sends what is due.</summary>
        public JobHandle ScheduleUpdate() { Core.Update(); return default; }

        /// <summary>Sends the acknowledgements and the simulator's packets that are due.</summary>
        public JobHandle ScheduleFlushSend() { Core.Flush(); return default; }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader,
            out NetworkPipeline pipeline)
        {
            return Core.PopEvent(connection, out reader, out pipeline);
        }

        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer)
        {
            return Core.BeginSend(pipeline, connection, out writer);
        }

        public int EndSend(DataStreamWriter writer) { return Core.EndSend(writer); }
        /// <summary>
        /// The writer argument is ignored, and the only pending send is dropped.
        /// </summary>
        public void AbortSend(DataStreamWriter writer) { Core.AbortSend(); }
        public int Disconnect(NetworkConnection connection) { return Core.Disconnect(connection); }
        public NetworkEndpoint GetRemoteEndpoint(NetworkConnection connection) { return Core.GetRemoteEndpoint(connection); }

        public void Dispose()
        {
            core?.Dispose();
            core = null;
        }
    }

}

namespace Unity.Jobs
{
    /// <summary>The handle that ScheduleUpdate returns; the update has already run when it is returned.</summary>
    public struct JobHandle
    {
        public void Complete() { }
    }
}

namespace Unity.Networking.Transport.Utilities
{
    /// <summary>
    /// Unity also defines ReceivedPacketsOnly and AllPackets; this stub has neither, so it never
    /// simulates received packets.
    /// </summary>
    public enum ApplyMode { Off = 0, SentPacketsOnly = 1 }
}
