// Stand-in for Unity Transport's network interfaces: what carries the driver's packets. UDP datagrams on one
// socket (System.Net.Sockets), or WebSocket binary messages (System.Net.WebSockets): a server accepts the HTTP
// upgrade on a TcpListener, a client connects with ClientWebSocket. A link is the far end of one path: an
// IPEndPoint for UDP, a WebSocket for WebSocket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Unity.Networking.Transport
{
    internal abstract class Carrier : IDisposable
    {
        internal const int Failed = (int)Error.StatusCode.NetworkSocketError;

        internal abstract int Bind(IPEndPoint local);
        internal abstract int Listen();
        internal abstract object Open(IPEndPoint remote);
        internal abstract void Send(object link, byte[] packet);

        /// <summary>The next packet received and its link; a null packet means the link was lost.</summary>
        internal abstract bool TryReceive(out object link, out byte[] packet);

        internal virtual void Close(object link) { }
        internal virtual IPEndPoint RemoteOf(object link) { return (IPEndPoint)link; }
        public abstract void Dispose();
    }

    internal sealed class UdpCarrier : Carrier
    {
        private readonly byte[] buffer = new byte[65536];
        private Socket socket;

        internal override int Bind(IPEndPoint local)
        {
            if (local == null || socket != null) return Failed;
            try
            {
                socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(local);
                return 0;
            }
            catch (SocketException)
            {
                Dispose();
                return Failed;
            }
        }

        internal override int Listen() { return socket == null ? Failed : 0; }

        internal override object Open(IPEndPoint remote)
        {
            if (socket == null) Bind(new IPEndPoint(remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            return remote;
        }

        internal override void Send(object link, byte[] packet)
        {
            try { socket?.SendTo(packet, (IPEndPoint)link); }
            catch (SocketException) { }
        }

        internal override bool TryReceive(out object link, out byte[] packet)
        {
            link = null;
            packet = null;
            while (socket != null && socket.Poll(0, SelectMode.SelectRead))
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                try
                {
                    int length = socket.ReceiveFrom(buffer, ref from);
                    link = from;
                    packet = buffer.AsSpan(0, length).ToArray();
                    return true;
                }
                catch (SocketException) { }
            }
            return false;
        }

        public override void Dispose()
        {
            socket?.Dispose();
            socket = null;
        }
    }

    internal sealed class WebSocketCarrier : Carrier
    {
        private sealed class Link
        {
            public WebSocket Socket;
            public IPEndPoint Remote;
            public IDisposable Tcp;
            public volatile bool Closed;
            public Task Receiving;
            public readonly Channel<byte[]> Outgoing = Channel.CreateUnbounded<byte[]>();
        }

        private readonly ConcurrentQueue<KeyValuePair<Link, byte[]>> received = new ConcurrentQueue<KeyValuePair<Link, byte[]>>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly int connectRetryMs;
        private TcpListener listener;

        internal WebSocketCarrier(int connectRetryMs) { this.connectRetryMs = connectRetryMs; }

        internal override int Bind(IPEndPoint local)
        {
            if (local == null || listener != null) return Failed;
            try
            {
                listener = new TcpListener(local);
                listener.Start();
                return 0;
            }
            catch (SocketException)
            {
                listener = null;
                return Failed;
            }
        }

        internal override int Listen()
        {
            if (listener == null) return Failed;
            _ = AcceptLoop();
            return 0;
        }

        internal override object Open(IPEndPoint remote)
        {
            var link = new Link { Remote = remote };
            _ = ConnectLoop(link);
            return link;
        }

        internal override void Send(object link, byte[] packet) { ((Link)link).Outgoing.Writer.TryWrite(packet); }

        internal override bool TryReceive(out object link, out byte[] packet)
        {
            bool any = received.TryDequeue(out KeyValuePair<Link, byte[]> item);
            link = item.Key;
            packet = item.Value;
            return any;
        }

        /// <summary>Sends what is queued on the link, then closes it.</summary>
        internal override void Close(object link)
        {
            ((Link)link).Closed = true;
            ((Link)link).Outgoing.Writer.TryComplete();
        }

        internal override IPEndPoint RemoteOf(object link) { return ((Link)link).Remote; }

        public override void Dispose()
        {
            stop.Cancel();
            listener?.Stop();
        }

        private async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception) { return; }
                _ = Upgrade(client);
            }
        }

        /// <summary>Answers the client's HTTP upgrade request (RFC 6455) and starts the link.</summary>
        private async Task Upgrade(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var request = new StringBuilder();
                var one = new byte[1];
                while (request.Length < 8192 && !request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                {
                    if (await stream.ReadAsync(one, stop.Token) == 0) throw new IOException("closed before upgrade");
                    request.Append((char)one[0]);
                }
                string key = null;
                foreach (string line in request.ToString().Split("\r\n"))
                {
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
                }
                if (key == null) throw new IOException("not a WebSocket upgrade");
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), stop.Token);
                var link = new Link
                {
                    Socket = WebSocket.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan),
                    Remote = (IPEndPoint)client.Client.RemoteEndPoint,
                    Tcp = client
                };
                link.Receiving = ReceiveLoop(link);
                await SendLoop(link);
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }

        /// <summary>Connects, retrying until the server answers or the link is closed.</summary>
        private async Task ConnectLoop(Link link)
        {
            var uri = new Uri("ws://" + link.Remote + "/");
            while (!link.Closed)
            {
                var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(uri, stop.Token);
                    link.Socket = socket;
                    link.Receiving = ReceiveLoop(link);
                    await SendLoop(link);
                    return;
                }
                catch (Exception)
                {
                    socket.Dispose();
                    if (stop.IsCancellationRequested) return;
                }
                try { await Task.Delay(connectRetryMs, stop.Token); }
                catch (OperationCanceledException) { return; }
            }
        }

        private async Task SendLoop(Link link)
        {
            try
            {
                await foreach (byte[] packet in link.Outgoing.Reader.ReadAllAsync(stop.Token))
                {
                    await link.Socket.SendAsync(packet, WebSocketMessageType.Binary, true, stop.Token);
                }
                await link.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stop.Token);
                await Task.WhenAny(link.Receiving, Task.Delay(1000, stop.Token));
            }
            catch (Exception) { }
            finally
            {
                link.Socket.Dispose();
                link.Tcp?.Dispose();
            }
        }

        private async Task ReceiveLoop(Link link)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await link.Socket.ReceiveAsync(buffer, stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    received.Enqueue(new KeyValuePair<Link, byte[]>(link, message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch (Exception) { }
            received.Enqueue(new KeyValuePair<Link, byte[]>(link, null));
            link.Outgoing.Writer.TryComplete();
        }
    }
}
