// Stand-in for the backend's real-time channel, GET /me/realtime/v1 as server-sent events: a hello with the
// topics, then heartbeats and the event frames the test asks for; refusals with Retry-After and an error body;
// a stream dropped on demand.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public sealed partial class BackendStandIn
    {
        public RealtimeChannel Realtime { get; } = new RealtimeChannel();

        private void MapRealtime()
        {
            app.MapGet("/me/realtime/v1", Realtime.Serve);
        }
    }

    public sealed class RealtimeChannel
    {
        private sealed class Flux
        {
            public readonly Channel<string> Frames = Channel.CreateUnbounded<string>();
            public int Seq;
        }

        private readonly object gate = new object();
        private readonly Queue<(int status, string reasonCode, int retryAfter)> refusals = new Queue<(int, string, int)>();
        private const int HeartbeatSeconds = 15, IdleTimeoutSeconds = 45;
        private static readonly string[] Topics = { "mailbox", "chat" };
        private Flux current;
        private int connections;

        /// <summary>Streams opened so far.</summary>
        public int Connections { get { lock (gate) return connections; } }

        /// <summary>The next request is answered with this status, reason code and Retry-After (0: none).</summary>
        public void RefuseNext(int status, string reasonCode, int retryAfterSeconds)
        {
            lock (gate) refusals.Enqueue((status, reasonCode, retryAfterSeconds));
        }

        public void Event(string topic, string reason)
        {
            Send(null, "event", new { topic, reason, room = "" });
        }

        /// <summary>Cuts the current stream without a frame.</summary>
        public void Drop()
        {
            lock (gate) if (current != null) current.Frames.Writer.TryWrite(null);
        }

        internal async Task Serve(HttpContext context)
        {
            (int status, string reasonCode, int retryAfter) refusal = default;
            string authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length == 7)
                refusal = (401, "bearer_token_required", 0);
            else lock (gate) if (refusals.Count > 0) refusal = refusals.Dequeue();
            if (refusal.status != 0)
            {
                if (refusal.retryAfter > 0) context.Response.Headers.RetryAfter = refusal.retryAfter.ToString();
                await ServerRoutes.Refuse(context, refusal.status, refusal.reasonCode);
                return;
            }

            context.Response.ContentType = "text/event-stream";
            Flux flux = new Flux();
            lock (gate)
            {
                current = flux;
                connections++;
            }
            Send(flux, "hello", new
            {
                connection_id = "rt_" + Guid.NewGuid().ToString("N"),
                heartbeat_seconds = HeartbeatSeconds,
                idle_timeout_seconds = IdleTimeoutSeconds,
                topics = Topics
            });
            int period = HeartbeatSeconds * 1000;
            using (new Timer(delegate { Send(flux, "heartbeat", new { }); }, null, period, period))
            {
                try
                {
                    await foreach (string frame in flux.Frames.Reader.ReadAllAsync(context.RequestAborted))
                    {
                        if (frame == null)
                        {
                            context.Abort();
                            break;
                        }
                        await context.Response.WriteAsync("data: " + frame + "\n\n");
                        await context.Response.Body.FlushAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
            lock (gate) if (current == flux) current = null;
        }

        /// <summary>Queues a frame with the next sequence number on the stream (the current one when null).</summary>
        private void Send(Flux flux, string type, object fields)
        {
            lock (gate)
            {
                flux = flux ?? current;
                if (flux == null) return;
                JsonObject frame = JsonSerializer.SerializeToNode(fields).AsObject();
                frame["v"] = 1;
                frame["type"] = type;
                frame["seq"] = ++flux.Seq;
                flux.Frames.Writer.TryWrite(frame.ToJsonString());
            }
        }
    }
}
