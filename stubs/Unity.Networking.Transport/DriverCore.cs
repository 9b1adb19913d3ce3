// Stand-in for Unity Transport's driver internals: connections with connect, accept and disconnect handshakes,
// heartbeats and the timeouts of NetworkSettings; the reliable-sequenced pipeline (acknowledgement, resend,
// in-order delivery within the window), the unreliable-sequenced pipeline (older packets dropped) and the
// simulator stage (delay, jitter, loss of sent packets); events queued per connection.
// A packet is [type:1][token:4]; Data and Ack packets go on with [pipeline:1][sequence:2][ack:2][ackMask:8].
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Unity.Collections;

namespace Unity.Networking.Transport
{
    internal sealed class DriverCore
    {
        internal const int HeaderSize = 18;
        private const byte ConnectRequest = 1, ConnectAccept = 2, DisconnectPacket = 3, Heartbeat = 4, DataPacket = 5, AckPacket = 6;
        private static int lastConnectionId;

        internal readonly Carrier Carrier;
        private readonly NetworkSettings settings;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random random = new Random();
        private readonly List<PipelineKind> pipelines = new List<PipelineKind>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly Queue<Connection> acceptQueue = new Queue<Connection>();
        private readonly List<Delayed> simulated = new List<Delayed>();
        private int simulatedCount;
        private bool listening;
        private Connection pendingSend;
        private int pendingPipeline;

        private struct PipelineKind { public bool Reliable, Simulated; }
        private struct Delayed { public long Due; public object Link; public byte[] Packet; }
        private struct Event { public NetworkEvent.Type Type; public int Pipeline; public byte[] Payload; }
        private enum State { Connecting, Connected, Disconnected }

        private sealed class Sent { public byte[] Packet; public long FirstSent, LastSent; public bool Resent; }

        private sealed class PipelineState
        {
            public ushort SendSequence, ReceiveNext;
            public bool AckDue;
            public long SmoothedRttMs;
            public readonly Dictionary<ushort, Sent> Unacked = new Dictionary<ushort, Sent>();
            public readonly Dictionary<ushort, byte[]> Early = new Dictionary<ushort, byte[]>();
        }

        private sealed class Connection
        {
            public NetworkConnection Handle;
            public uint Token;
            public object Link;
            public State State;
            public long LastReceive, LastSend, LastAttempt;
            public int Attempts;
            public PipelineState[] Pipelines;
            public readonly Queue<Event> Events = new Queue<Event>();
        }

        internal DriverCore(NetworkSettings settings, Carrier carrier)
        {
            this.settings = settings;
            Carrier = carrier;
        }

        private long Now { get { return clock.ElapsedMilliseconds; } }

        internal NetworkPipeline CreatePipeline(Type[] stages)
        {
            // Only a reliable or an unreliable sequenced stage, optionally followed by the
            // simulator stage, is accepted here, and any other list of stages throws
            // ArgumentException; Unity also accepts other stages, such as
            // FragmentationPipelineStage.
            bool reliable = stages.Length > 0 && stages[0] == typeof(ReliableSequencedPipelineStage);
            bool simulated = stages.Length == 2 && stages[1] == typeof(SimulatorPipelineStage);
            if ((!reliable && (stages.Length == 0 || stages[0] != typeof(UnreliableSequencedPipelineStage))) ||
                stages.Length > (simulated ? 2 : 1))
            {
                throw new ArgumentException("Unsupported pipeline stages.", nameof(stages));
            }
            pipelines.Add(new PipelineKind { Reliable = reliable, Simulated = simulated });
            return new NetworkPipeline { Id = pipelines.Count };
        }

        internal int Listen()
        {
            int result = Carrier.Listen();
            listening = result == 0;
            return result;
        }

        internal NetworkConnection Accept()
        {
            return acceptQueue.Count > 0 ? acceptQueue.Dequeue().Handle : default;
        }

        internal NetworkConnection Connect(IPEndPoint remote)
        {
            if (remote == null) return default;
            Connection c = Add((uint)random.Next(1, int.MaxValue), Carrier.Open(remote), State.Connecting);
            SendConnectRequest(c);
            return c.Handle;
        }

        internal void Update()
        {
            while (Carrier.TryReceive(out object link, out byte[] packet))
            {
                if (packet != null)
                {
                    Receive(link, packet);
                    continue;
                }
                foreach (Connection lost in connections.FindAll(x => x.Link == link && x.State != State.Disconnected))
                {
                    Close(lost, Error.DisconnectReason.Default);
                }
            }
            long now = Now;
            foreach (Connection c in connections)
            {
                if (c.State == State.Connecting && now - c.LastAttempt >= settings.ConnectTimeoutMs)
                {
                    if (c.Attempts >= settings.MaxConnectAttempts) Close(c, Error.DisconnectReason.MaxConnectionAttempts);
                    else SendConnectRequest(c);
                }
                if (c.State != State.Connected) continue;
                if (now - c.LastReceive >= settings.DisconnectTimeoutMs)
                {
                    Close(c, Error.DisconnectReason.Timeout);
                    continue;
                }
                for (int i = 0; i < c.Pipelines.Length; i++)
                {
                    PipelineState p = c.Pipelines[i];
                    long resendMs = Math.Clamp(p.SmoothedRttMs * 2, settings.MinimumResendTimeMs, settings.MaximumResendTimeMs);
                    foreach (Sent sent in p.Unacked.Values)
                    {
                        if (now - sent.LastSent < resendMs) continue;
                        sent.LastSent = now;
                        sent.Resent = true;
                        Send(c, sent.Packet, i + 1);
                    }
                }
                if (now - c.LastSend >= settings.HeartbeatTimeoutMs) SendControl(c, Heartbeat);
            }
            Flush();
        }

        internal void Flush()
        {
            foreach (Connection c in connections)
            {
                for (int i = 0; c.State == State.Connected && i < c.Pipelines.Length; i++)
                {
                    if (!c.Pipelines[i].AckDue) continue;
                    c.Pipelines[i].AckDue = false;
                    Send(c, Packet(AckPacket, c, i + 1, 0, null), i + 1);
                }
            }
            long now = Now;
            for (int i = 0; i < simulated.Count;)
            {
                if (simulated[i].Due > now)
                {
                    i++;
                    continue;
                }
                Carrier.Send(simulated[i].Link, simulated[i].Packet);
                simulated.RemoveAt(i);
            }
        }

        internal NetworkEvent.Type PopEvent(NetworkConnection handle, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            reader = default;
            pipeline = default;
            Connection c = Find(handle);
            if (c == null || c.Events.Count == 0) return NetworkEvent.Type.Empty;
            Event e = c.Events.Dequeue();
            if (e.Payload != null) reader = new DataStreamReader(new NativeArray<byte>(e.Payload, Allocator.Temp));
            pipeline = new NetworkPipeline { Id = e.Pipeline };
            if (e.Type == NetworkEvent.Type.Disconnect) connections.Remove(c);
            return e.Type;
        }

        internal int BeginSend(NetworkPipeline pipeline, NetworkConnection handle, out DataStreamWriter writer)
        {
            writer = default;
            Connection c = Find(handle);
            if (c == null) return (int)Error.StatusCode.NetworkIdMismatch;
            if (c.State != State.Connected) return (int)Error.StatusCode.NetworkStateMismatch;
            if (pipeline.Id < 1 || pipeline.Id > pipelines.Count) return (int)Error.StatusCode.NetworkArgumentMismatch;
            writer = new DataStreamWriter(settings.MaxMessageSize - HeaderSize, Allocator.Temp);
            pendingSend = c;
            pendingPipeline = pipeline.Id;
            return 0;
        }

        /// <summary>Sends the payload of the one pending BeginSend; returns its length or a negative status.</summary>
        internal int EndSend(DataStreamWriter writer)
        {
            Connection c = pendingSend;
            pendingSend = null;
            if (c == null) return (int)Error.StatusCode.NetworkSendHandleInvalid;
            if (c.State != State.Connected) return (int)Error.StatusCode.NetworkStateMismatch;
            PipelineState p = c.Pipelines[pendingPipeline - 1];
            bool reliable = pipelines[pendingPipeline - 1].Reliable;
            if (reliable && p.Unacked.Count >= settings.WindowSize) return (int)Error.StatusCode.NetworkSendQueueFull;
            byte[] payload = writer.AsNativeArray().ToArray();
            byte[] packet = Packet(DataPacket, c, pendingPipeline, p.SendSequence, payload);
            if (reliable) p.Unacked[p.SendSequence] = new Sent { Packet = packet, FirstSent = Now, LastSent = Now };
            p.SendSequence++;
            Send(c, packet, pendingPipeline);
            return payload.Length;
        }

        internal void AbortSend() { pendingSend = null; }

        internal int Disconnect(NetworkConnection handle)
        {
            Connection c = Find(handle);
            if (c == null) return (int)Error.StatusCode.NetworkIdMismatch;
            if (c.State != State.Disconnected) SendControl(c, DisconnectPacket);
            connections.Remove(c);
            Carrier.Close(c.Link);
            return 0;
        }

        internal NetworkEndpoint GetRemoteEndpoint(NetworkConnection handle)
        {
            Connection c = Find(handle);
            return c == null ? default : new NetworkEndpoint { EndPoint = Carrier.RemoteOf(c.Link) };
        }

        internal void Dispose()
        {
            connections.Clear();
            Carrier.Dispose();
        }

        private Connection Find(NetworkConnection handle) { return connections.Find(x => x.Handle == handle); }

        private Connection Add(uint token, object link, State state)
        {
            var c = new Connection
            {
                Handle = new NetworkConnection { Id = Interlocked.Increment(ref lastConnectionId) },
                Token = token,
                Link = link,
                State = state,
                LastReceive = Now,
                Pipelines = new PipelineState[pipelines.Count]
            };
            for (int i = 0; i < c.Pipelines.Length; i++) c.Pipelines[i] = new PipelineState();
            connections.Add(c);
            return c;
        }

        private void Receive(object link, byte[] packet)
        {
            if (packet.Length < 5) return;
            byte type = packet[0];
            uint token = BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(1));
            Connection c = connections.Find(x => x.Token == token);
            if (c == null)
            {
                if (type != ConnectRequest || !listening) return;
                c = Add(token, link, State.Connected);
                acceptQueue.Enqueue(c);
            }
            if (c.State == State.Disconnected) return;
            c.LastReceive = Now;
            if (c.State == State.Connecting && type != DisconnectPacket)
            {
                c.State = State.Connected;
                c.Events.Enqueue(new Event { Type = NetworkEvent.Type.Connect });
            }
            if (type == ConnectRequest) SendControl(c, ConnectAccept);
            else if (type == DisconnectPacket) Close(c, Error.DisconnectReason.ClosedByRemote);
            else if ((type == DataPacket || type == AckPacket) && packet.Length >= HeaderSize) ReceivePipeline(c, type, packet);
        }

        private void ReceivePipeline(Connection c, byte type, byte[] packet)
        {
            int id = packet[5];
            if (id < 1 || id > pipelines.Count) return;
            PipelineState p = c.Pipelines[id - 1];
            ushort sequence = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6));
            byte[] payload = packet.AsSpan(HeaderSize).ToArray();
            if (!pipelines[id - 1].Reliable)
            {
                // Unreliable sequenced: only packets newer than the last one delivered.
                if (type != DataPacket || (short)(sequence - p.ReceiveNext) < 0) return;
                p.ReceiveNext = (ushort)(sequence + 1);
                c.Events.Enqueue(new Event { Type = NetworkEvent.Type.Data, Pipeline = id, Payload = payload });
                return;
            }
            Acknowledge(p, BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(8)),
                BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(10)));
            if (type != DataPacket) return;
            p.AckDue = true;
            int ahead = (short)(sequence - p.ReceiveNext);
            if (ahead < 0 || ahead >= settings.WindowSize) return;
            p.Early[sequence] = payload;
            while (p.Early.Remove(p.ReceiveNext, out byte[] next))
            {
                c.Events.Enqueue(new Event { Type = NetworkEvent.Type.Data, Pipeline = id, Payload = next });
                p.ReceiveNext++;
            }
        }

        /// <summary>The peer has every sequence up to ack, and ack + 2 + i for each bit i of the mask.</summary>
        private void Acknowledge(PipelineState p, ushort ack, ulong mask)
        {
            long now = Now;
            foreach (KeyValuePair<ushort, Sent> pair in p.Unacked)
            {
                int distance = (short)(pair.Key - ack - 1);
                if (distance >= 0 && (distance == 0 || distance > 64 || ((mask >> (distance - 1)) & 1) == 0)) continue;
                long sample = now - pair.Value.FirstSent;
                if (!pair.Value.Resent) p.SmoothedRttMs = p.SmoothedRttMs == 0 ? sample : (p.SmoothedRttMs * 7 + sample) / 8;
                p.Unacked.Remove(pair.Key);
            }
        }

        private byte[] Packet(byte type, Connection c, int pipeline, ushort sequence, byte[] payload)
        {
            byte[] packet = new byte[(pipeline == 0 ? 5 : HeaderSize) + (payload == null ? 0 : payload.Length)];
            packet[0] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), c.Token);
            if (pipeline == 0) return packet;
            PipelineState p = c.Pipelines[pipeline - 1];
            ulong mask = 0;
            for (int i = 0; i < 64; i++)
            {
                if (p.Early.ContainsKey((ushort)(p.ReceiveNext + 1 + i))) mask |= 1UL << i;
            }
            packet[5] = (byte)pipeline;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), sequence);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8), (ushort)(p.ReceiveNext - 1));
            BinaryPrimitives.WriteUInt64LittleEndian(packet.AsSpan(10), mask);
            payload?.CopyTo(packet, HeaderSize);
            return packet;
        }

        private void Send(Connection c, byte[] packet, int pipeline)
        {
            c.LastSend = Now;
            if (!pipelines[pipeline - 1].Simulated || !settings.SimulateSentPackets)
            {
                Carrier.Send(c.Link, packet);
                return;
            }
            simulatedCount++;
            if ((settings.SimulatorDropInterval > 0 && simulatedCount % settings.SimulatorDropInterval == 0) ||
                random.Next(100) < settings.SimulatorDropPercentage ||
                simulated.Count >= settings.SimulatorMaxPacketCount)
            {
                return;
            }
            int jitter = settings.SimulatorJitterMs > 0 ? random.Next(-settings.SimulatorJitterMs, settings.SimulatorJitterMs + 1) : 0;
            simulated.Add(new Delayed { Due = Now + Math.Max(0, settings.SimulatorDelayMs + jitter), Link = c.Link, Packet = packet });
        }

        private void SendControl(Connection c, byte type)
        {
            c.LastSend = Now;
            Carrier.Send(c.Link, Packet(type, c, 0, 0, null));
        }

        private void SendConnectRequest(Connection c)
        {
            c.Attempts++;
            c.LastAttempt = Now;
            SendControl(c, ConnectRequest);
        }

        private void Close(Connection c, Error.DisconnectReason reason)
        {
            c.State = State.Disconnected;
            c.Events.Enqueue(new Event { Type = NetworkEvent.Type.Disconnect, Payload = new[] { (byte)reason } });
            Carrier.Close(c.Link);
        }
    }
}
