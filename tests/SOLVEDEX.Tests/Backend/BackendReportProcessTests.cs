using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Backend;
using SOLVEDEX.Net.Attestation;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The dedicated server's backend reports, between a real server process and the backend stand-in over https.</summary>
    public class BackendReportProcessTests
    {
        private static BackendStandIn Backend()
        {
            BackendStandIn backend = BackendStandIn.Start(0, true);
            backend.Server.AttestationSecret = BackendReportTests.Secret;
            backend.Server.SelfStopToken = "jeton-de-liberation";
            backend.Server.Appearances[BackendReportTests.Ana] = BackendReportTests.AnaAppearance();
            backend.Server.Appearances[BackendReportTests.Bob] = BackendReportTests.BobAppearance();
            backend.Server.Matches[BackendReportTests.MatchId] = new[] { BackendReportTests.Ana, BackendReportTests.Bob, null };
            return backend;
        }

        /// <summary>A playable matchmade server armed for the hosted match, trusting the stand-in's certificate.</summary>
        private static PlayerProcess Server(BackendStandIn backend, string roster, string certificateFile)
        {
            string joinKey;
            using (RSA issuer = RSA.Create(2048)) joinKey = "k1:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
            var environment = new Dictionary<string, string>
            {
                { HostedAttestationEnvironment.HostedMatchIdName, BackendReportTests.MatchId },
                { HostedAttestationEnvironment.AttestationSecretName, BackendReportTests.Secret },
                { HostedAttestationEnvironment.JoinKeysName, joinKey },
                { HostedAttestationEnvironment.OnlineEndpointName, backend.BaseUrl },
                { "SSL_CERT_FILE", certificateFile },
                { "ARBITRIUM_DELETE_URL", backend.BaseUrl + "/self-stop" },
                { "ARBITRIUM_DELETE_TOKEN", "jeton-de-liberation" },
                { "SOLVEDEX_MATCH_MODE", "matchmaking" },
                { "SOLVEDEX_MATCH_ROSTER", roster },
                { "SOLVEDEX_MATCH_PRESENTATION_SECONDS", "1" },
            };
            return new PlayerProcess("-solvedex-net-role server -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port "
                + PlayerProcess.FreePort() + " -solvedex-net-skeleton -solvedex-net-playable", environment);
        }

        private static string CertificateFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, BackendStandIn.CertificatePem);
            return file;
        }

        /// <summary>Waits until the process has printed the marker (its output on failure).</summary>
        private static void AwaitMarker(PlayerProcess process, string marker)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!process.Output.Contains(marker) && clock.ElapsedMilliseconds < 30000) Thread.Sleep(50);
            Assert.True(process.Output.Contains(marker), process.Output);
        }

        [Fact]
        public void TheServerFetchesTheAppearancesOverTlsAndFallsBackWhenTheBackendRefuses()
        {
            string certificate = CertificateFile();
            try
            {
                using (BackendStandIn backend = Backend())
                using (BackendStandIn refusing = Backend())
                {
                    refusing.Server.AppearanceRefusal = 503;
                    string roster = BackendReportTests.Roster(BackendReportTests.BobDigest());
                    using (PlayerProcess served = Server(backend, roster, certificate))
                    using (PlayerProcess fallback = Server(refusing, roster, certificate))
                    {
                        AwaitMarker(served, "MATCHMADE_APPARENCES_SERVIES verifiees=2/3");
                        AwaitMarker(served, "BACKEND_SONDE_HTTPS TLS OK");
                        AwaitMarker(fallback, "MATCHMADE_APPARENCES_REPLI motif=backend-en-panne:appearances_unavailable statut=503");
                    }
                    Assert.Contains(backend.Server.Received, r => r.route == "/server/match-appearances"
                        && (string)r.body["match_id"] == BackendReportTests.MatchId);
                }
            }
            finally
            {
                File.Delete(certificate);
            }
        }

        [Fact]
        public void AnUnreadableRosterStopsTheServerWhichReportsItsClosingAndReleasesItsInstance()
        {
            string certificate = CertificateFile();
            try
            {
                using (BackendStandIn backend = Backend())
                {
                    using (PlayerProcess server = Server(backend, "{\"mode\":\"ffa\",\"seats\":[", certificate))
                    {
                        Assert.True(server.WaitForExit(60000) == 70, server.Output);
                        Assert.Contains("MATCHMADE_BOOT_REFUSED reason=roster-json-invalid", server.Output);
                    }
                    var closing = backend.Server.Received.Single();
                    Assert.Equal("/server/match-closing", closing.route);
                    Assert.Equal("server_error", (string)closing.body["reason_code"]);
                    Assert.Equal(1, backend.Server.SelfStops);
                }
            }
            finally
            {
                File.Delete(certificate);
            }
        }
    }
}
