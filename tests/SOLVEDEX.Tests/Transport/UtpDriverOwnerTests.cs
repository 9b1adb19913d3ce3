/*
 * Stands up a real server and client driver on loopback and runs the full exchange once per case:
 * native UDP against a UDP listener, and WebSocket against a WebSocket listener. Reliable control
 * messages go both ways, then the server must see the client's disconnect. Connect binds, listens
 * and accepts. Send writes a uint plus padding and flushes. ReceiveUInt checks the data event and
 * its pipeline. NextEvent polls one connection and pumps both drivers between polls, so progress
 * on either side is processed while it waits.
 */
using System.Diagnostics;
using System.Threading;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class UtpDriverOwnerTests
    {
        [Theory]
        [InlineData(TransportKind.UdpNative, false)]
        [InlineData(TransportKind.WebSocket, true)]
        public void ServerAndClientExchangeControlReliableAndSeeTheDisconnect(TransportKind clientKind, bool webSocketListener)
        {
            // The using blocks dispose both drivers even when an assertion fails partway through.
            using (UtpDriverOwner server = UtpDriverFactory.CreateServer(webSocketListener))
            using (UtpDriverOwner client = UtpDriverFactory.Create(clientKind))
            {
                NetworkConnection toServer;
                NetworkConnection toClient = Connect(server, client, out toServer);

                // Three 4-byte messages must come back in order 1, 2, 3 on the reliable pipeline.
                for (uint i = 1; i <= 3; i++) Send(client, toServer, i, 4);
                for (uint i = 1; i <= 3; i++) Assert.Equal(i, ReceiveUInt(server, toClient, client));
                // The padded length equals the payload ceiling, so the largest allowed message
                // must still write without failed writes.
                Send(server, toClient, 7, UtpDriverProfile.Canonical.ApplicationPayloadCeiling);
                Assert.Equal(7u, ReceiveUInt(client, toServer, server));

                Assert.Equal(0, client.Disconnect(toServer));
                // Pumping the client pushes its disconnect out before the server polls.
                client.Pump();
                DataStreamReader reader;
                Assert.Equal(NetworkEvent.Type.Disconnect, NextEvent(server, toClient, client, out reader, out _));
                // The disconnect event's payload starts with the reason byte, and here it must be
                // ClosedByRemote.
                Assert.Equal((byte)Error.DisconnectReason.ClosedByRemote, reader.ReadByte());
                DataStreamWriter writer;
                // Sending on the closed connection must return a negative code from -3 to -1.
                Assert.InRange(server.BeginSendControlReliable(toClient, out writer), -3, -1);
                // Disconnecting the already closed connection on the server side still reports 0.
                Assert.Equal(0, server.Disconnect(toClient));
            }
        }

        /// <summary>Binds the server on a free loopback port, connects the client, returns the accepted connection.</summary>
        private static NetworkConnection Connect(UtpDriverOwner server, UtpDriverOwner client, out NetworkConnection toServer)
        {
            NetworkEndpoint endpoint;
            // The port comes from a free-port probe, so the test does not depend on a fixed port.
            Assert.True(NetworkEndpoint.TryParse("127.0.0.1", (ushort)PlayerProcess.FreePort(), out endpoint));
            Assert.Equal(0, server.Bind(endpoint));
            Assert.Equal(0, server.Listen());
            toServer = client.Connect(endpoint);
            // The client must see Connect before the server's accept loop starts.
            Assert.Equal(NetworkEvent.Type.Connect, NextEvent(client, toServer, server, out _, out _));
            NetworkConnection toClient;
            var deadline = Stopwatch.StartNew();
            // Accept returns an uncreated connection until a client is pending, so the server is
            // pumped for up to ten seconds.
            while (!(toClient = server.Accept()).IsCreated && deadline.ElapsedMilliseconds < 10000)
            {
                server.Pump();
                Thread.Sleep(1);
            }
            Assert.True(toClient.IsCreated);
            return toClient;
        }

        private static void Send(UtpDriverOwner owner, NetworkConnection connection, uint value, int length)
        {
            DataStreamWriter writer;
            Assert.Equal(0, owner.BeginSendControlReliable(connection, out writer));
            writer.WriteUInt(value);
            // The uint fills the first four bytes, so padding starts at index 4. A length of 4
            // writes no padding.
            for (int i = 4; i < length; i++) writer.WriteByte((byte)i);
            Assert.False(writer.HasFailedWrites);
            // A non-negative EndSend means the message was queued, and FlushSend then sends it
            // out.
            Assert.True(owner.EndSend(writer) >= 0);
            owner.FlushSend();
        }

        private static uint ReceiveUInt(UtpDriverOwner owner, NetworkConnection connection, UtpDriverOwner peer)
        {
            DataStreamReader reader;
            NetworkPipeline pipeline;
            Assert.Equal(NetworkEvent.Type.Data, NextEvent(owner, connection, peer, out reader, out pipeline));
            // Data must arrive on the driver's ControlReliable pipeline, not merely arrive.
            Assert.Equal(owner.ControlReliable, pipeline);
            return reader.ReadUInt();
        }

        private static NetworkEvent.Type NextEvent(UtpDriverOwner owner, NetworkConnection connection, UtpDriverOwner peer,
            out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            // After ten seconds the loop returns Empty, so the caller's assertion fails instead of
            // the test hanging.
            var deadline = Stopwatch.StartNew();
            NetworkEvent.Type type;
            while ((type = owner.PopEventForConnection(connection, out reader, out pipeline)) == NetworkEvent.Type.Empty &&
                deadline.ElapsedMilliseconds < 10000)
            {
                owner.Pump();
                peer.Pump();
                Thread.Sleep(1);
            }
            return type;
        }
    }
}
