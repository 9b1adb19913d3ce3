// Stand-in for the game's HTTP backend, which is not rebuilt here: a plain ASP.NET Core app on 127.0.0.1 that
// answers the routes the SOLVEDEX code calls from what it is sent and what the test tells it. Each group of
// routes lives in its own file and is mapped in Start.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    public sealed partial class BackendStandIn : IDisposable
    {
        private readonly WebApplication app;

        private BackendStandIn(WebApplication app) { this.app = app; }

        /// <summary>http://127.0.0.1:port, the address that the code's backend setting points at.</summary>
        public string BaseUrl { get { return app.Urls.First(); } }

        /// <summary>Starts the stand-in on the given port of 127.0.0.1, or on a free one; over https with tls.</summary>
        public static BackendStandIn Start(int port = 0, bool tls = false)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            if (tls) UseTls(builder, port);
            BackendStandIn backend = new BackendStandIn(builder.Build());
            backend.MapRealtime();
            backend.MapServer();
            backend.app.Start();
            return backend;
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
