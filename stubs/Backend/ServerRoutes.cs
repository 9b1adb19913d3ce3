// Stand-in for the backend routes that the dedicated server calls: POST /server/match-appearances,
// /server/custom-match-appearances and /server/match-closing, each refused unless its HMAC-SHA256 attestation
// checks with the secret the stand-in shares with the server; GET /health; and the hosting platform's self-stop,
// the DELETE that the server sends to ARBITRIUM_DELETE_URL. Appearances are served from what the test registers
// per account and from what the request names. With tls, the stand-in serves https with a certificate it makes.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public sealed partial class BackendStandIn
    {
        private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeCertificate);

        public ServerRoutes Server { get; } = new ServerRoutes();

        /// <summary>The certificate that the https stand-in serves, as PEM: the file that SSL_CERT_FILE names.</summary>
        public static string CertificatePem { get { return certificate.Value.ExportCertificatePem(); } }

        private static void UseTls(WebApplicationBuilder builder, int port)
        {
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.UseUrls("https://127.0.0.1:" + port);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate.Value));
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            }
        }

        private void MapServer()
        {
            app.MapPost("/server/match-appearances", context => Server.Serve(context, "solvedex.match-appearances.v1", Server.MatchAppearances));
            app.MapPost("/server/custom-match-appearances", context => Server.Serve(context, "solvedex.custom-match-appearances.v1", Server.CustomMatchAppearances));
            app.MapPost("/server/match-closing", context => Server.Serve(context, "solvedex.match-closing.v1", body => new JsonObject()));
            app.MapGet("/health", () => Results.Json(new { status = "ok" }));
            app.MapDelete("/self-stop", Server.SelfStop);
        }
    }

    public sealed class ServerRoutes
    {
        private int selfStops;

        /// <summary>The attestation secret, the same as the server's SOLVEDEX_ATTESTATION_SECRET.</summary>
        public string AttestationSecret { get; set; }

        /// <summary>The token the self-stop expects in its authorization header (ARBITRIUM_DELETE_TOKEN).</summary>
        public string SelfStopToken { get; set; }

        /// <summary>The account sitting at each seat of a match (null for a seat without appearance).</summary>
        public ConcurrentDictionary<string, string[]> Matches { get; } = new ConcurrentDictionary<string, string[]>();

        /// <summary>An account's appearance: the members of its seat object other than seat and solvedex_id.</summary>
        public ConcurrentDictionary<string, JsonObject> Appearances { get; } = new ConcurrentDictionary<string, JsonObject>();

        /// <summary>When set, the appearance routes answer this status with a reason_code body instead.</summary>
        public int AppearanceRefusal { get; set; }

        /// <summary>The signed requests accepted so far: route and body.</summary>
        public ConcurrentQueue<(string route, JsonObject body)> Received { get; } = new ConcurrentQueue<(string, JsonObject)>();

        public int SelfStops { get { return Volatile.Read(ref selfStops); } }

        internal async Task Serve(HttpContext context, string domain, Func<JsonObject, JsonObject> answer)
        {
            string text = await new System.IO.StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
            JsonObject body = Verify(text, domain);
            if (body == null)
            {
                await Refuse(context, 403, "attestation_invalid");
                return;
            }
            string route = context.Request.Path.Value;
            if (AppearanceRefusal != 0 && route.EndsWith("-appearances", StringComparison.Ordinal))
            {
                await Refuse(context, AppearanceRefusal, "appearances_unavailable");
                return;
            }
            JsonObject reply = answer(body);
            if (reply == null)
            {
                await Refuse(context, 404, "snapshot_not_found");
                return;
            }
            Received.Enqueue((route, body));
            await context.Response.WriteAsync(reply.ToJsonString());
        }

        /// <summary>The body when its signature is the HMAC of {"domain":...,&lt;members&gt;} as sent; else null.</summary>
        private JsonObject Verify(string text, string domain)
        {
            try
            {
                JsonObject body = JsonNode.Parse(text).AsObject();
                int attestation = text.LastIndexOf(",\"attestation\":", StringComparison.Ordinal);
                JsonObject signed = body["attestation"].AsObject();
                if (attestation < 1 || AttestationSecret == null || (string)signed["version"] != "hmac-sha256-v2") return null;
                byte[] expected;
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AttestationSecret)))
                {
                    expected = hmac.ComputeHash(Encoding.UTF8.GetBytes("{\"domain\":\"" + domain + "\"," + text.Substring(1, attestation - 1) + "}"));
                }
                byte[] given = Convert.FromHexString((string)signed["signature"]);
                return CryptographicOperations.FixedTimeEquals(expected, given) ? body : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal JsonObject MatchAppearances(JsonObject body)
        {
            string matchId = (string)body["match_id"];
            string[] accounts;
            if (!Matches.TryGetValue(matchId, out accounts)) return null;
            JsonArray seats = new JsonArray();
            for (int seat = 0; seat < accounts.Length; seat++)
            {
                if (accounts[seat] != null) AddSeat(seats, seat, accounts[seat], null);
            }
            return new JsonObject { ["match_id"] = matchId, ["seats"] = seats };
        }

        internal JsonObject CustomMatchAppearances(JsonObject body)
        {
            JsonArray seats = new JsonArray();
            foreach (JsonNode seat in body["seats"].AsArray())
            {
                AddSeat(seats, (int)seat["seat"], (string)seat["account_id"], (string)seat["cast_id"]);
            }
            return new JsonObject { ["match_id"] = (string)body["match_id"], ["launch"] = (int)body["launch"], ["seats"] = seats };
        }

        /// <summary>The account's registered appearance at that seat; the requested cast when it names none.</summary>
        private void AddSeat(JsonArray seats, int seat, string account, string cast)
        {
            JsonObject appearance;
            if (!Appearances.TryGetValue(account, out appearance)) return;
            JsonObject entry = new JsonObject { ["seat"] = seat, ["solvedex_id"] = account };
            foreach (var member in appearance) entry[member.Key] = member.Value?.DeepClone();
            if (!entry.ContainsKey("fallback_cast_id")) entry["fallback_cast_id"] = cast;
            seats.Add(entry);
        }

        internal async Task SelfStop(HttpContext context)
        {
            if (SelfStopToken == null || context.Request.Headers.Authorization.ToString() != SelfStopToken)
            {
                await Refuse(context, 401, "token_invalid");
                return;
            }
            Interlocked.Increment(ref selfStops);
            await context.Response.WriteAsJsonAsync(new { message = "stopping" });
        }

        internal static Task Refuse(HttpContext context, int status, string reasonCode)
        {
            context.Response.StatusCode = status;
            return context.Response.WriteAsJsonAsync(new { detail = new { reason_code = reasonCode } });
        }
    }
}
