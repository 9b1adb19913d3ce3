/*
 * Runs the real dedicated server as a child process against a local HTTPS backend from
 * BackendStandIn and checks what the server reports to it. Backend seeds the backend with the
 * attestation secret, a self-stop token, two accounts' appearances and a three-seat roster whose
 * third seat has no account. Server passes matching settings in environment variables, including a
 * PEM certificate file so the server trusts the backend's TLS. The tests wait for markers in the
 * server's output and, in one case, take two ticket holders through admission and the lobby. They
 * decode the received messages into the client's static stores and then inspect the requests the
 * backend recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Backend;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;
using Lobby = SOLVEDEX.Net.Skeleton.TwoPlayerLobbyProcess.LobbyMessage;

namespace SOLVEDEX.Tests
{
    /// <summary>The dedicated server's backend reports, between a real server process and the backend stand-in over https.</summary>
    [Collection("OnlineSeatStores")]
    public class BackendReportProcessTests
    {
        private static BackendStandIn Backend()
        {
            BackendStandIn backend = BackendStandIn.Start(0, true);
            // This secret must be the one Server passes as the attestation secret, so the signed
            // reports verify.
            backend.Server.AttestationSecret = BackendReportTests.Secret;
            // This token matches the delete token given to the server, so its self-stop request is
            // counted in SelfStops.
            backend.Server.SelfStopToken = "jeton-de-liberation";
            backend.Server.Appearances[BackendReportTests.Ana] = BackendReportTests.AnaAppearance();
            backend.Server.Appearances[BackendReportTests.Bob] = BackendReportTests.BobAppearance();
            backend.Server.Matches[BackendReportTests.MatchId] = new[] { BackendReportTests.Ana, BackendReportTests.Bob, null };
            return backend;
        }

        /// <summary>A playable matchmade server armed for the hosted match (join key: the issuer's), trusting the stand-in's certificate.</summary>
        private static PlayerProcess Server(BackendStandIn backend, string roster, string certificateFile, RSA issuer = null, int port = 0)
        {
            string joinKey;
            // With no issuer, the join key comes from a throwaway RSA key whose private half is
            // discarded, so no ticket can be admitted; only tests that never join omit it.
            using (RSA own = RSA.Create(2048)) joinKey = "test:" + Convert.ToBase64String((issuer ?? own).ExportSubjectPublicKeyInfo());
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
                { "SOLVEDEX_MATCH_PRESENTATION_SECONDS", "4" },
            };
            // Port 0 means a free port chosen here. The seating test passes its own port so its
            // peers know where to connect.
            return new PlayerProcess("-solvedex-net-role server -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port "
                + (port == 0 ? PlayerProcess.FreePort() : port) + " -solvedex-net-skeleton -solvedex-net-playable", environment);
        }

        private static string CertificateFile()
        {
            // The PEM file is passed through SSL_CERT_FILE, and each test deletes it in its
            // finally block.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, BackendStandIn.CertificatePem);
            return file;
        }

        [Fact]
        public void TheServerFallsBackWhenTheBackendRefusesTheAppearances()
        {
            string certificate = CertificateFile();
            try
            {
                using (BackendStandIn refusing = Backend())
                {
                    // The backend answers the appearances request with 503; the marker expects the
                    // server to log the fallback with that status.
                    refusing.Server.AppearanceRefusal = 503;
                    using (PlayerProcess fallback = Server(refusing, BackendReportTests.Roster(BackendReportTests.BobDigest()), certificate))
                    {
                        LobbyProcessTests.AwaitMarker(fallback, "MATCHMADE_APPARENCES_REPLI motif=backend-en-panne:appearances_unavailable statut=503");
                    }
                }
            }
            finally
            {
                File.Delete(certificate);
            }
        }

        /// <summary>What the hosted game client does with the lobby's messages: the code's readers, then its stores.</summary>
        private static MatchmadePresentationV25 Apply(List<byte[]> messages)
        {
            // The stores are static, so they are cleared first to keep state left by earlier
            // messages or tests out of the result.
            OnlineMatchmadeLoadouts.Clear();
            MatchmadePresentationV25 presentation = null;
            string refus;
            foreach (byte[] message in messages)
            {
                // The first byte is the lobby message type, and the rest is read by the reader for
                // that type.
                var reader = new DataStreamReader(new NativeArray<byte>(message, Allocator.Temp));
                var type = (Lobby)reader.ReadByte();
                if (type == Lobby.MatchPresentation)
                    Assert.True(MatchmadePresentationWireV25.TryRead(ref reader, out presentation, out refus), refus);
                else if (type == Lobby.MatchmadeSeatLoadout)
                {
                    Assert.True(MatchmadeSeatLoadoutWireV26.TryRead(ref reader, out int seat, out MatchmadeSeatLoadoutV26 loadout, out refus), refus);
                    Assert.True(OnlineMatchmadeLoadouts.PublishFromWire(seat, loadout));
                }
                else if (type == Lobby.MatchmadeSeatAppearance)
                {
                    Assert.True(SeatAppearanceWireV27.TryRead(ref reader, out SeatAppearanceV27 appearance, out refus), refus);
                    Assert.True(OnlineSeatApparences.PublierDepuisLeFil(appearance, out refus), refus);
                    // Recording the appearance's seat and revision in the rewards store comes
                    // before the rewards parts that follow.
                    OnlineSeatRecompenses.ApparencePubliee(appearance.Seat, appearance.Revision);
                }
                else if (type == Lobby.MatchmadeSeatRewards || type == Lobby.MatchmadeSeatEmoteWheel)
                {
                    // Rewards and emote-wheel messages use one reader, which is told which part to
                    // read from the message type.
                    Assert.True(SeatAppearanceWireV29.TryReadPart(ref reader, type == Lobby.MatchmadeSeatRewards
                        ? PartieDesRecompensesV29.Visibles : PartieDesRecompensesV29.Roue, out SeatRewardsPartV29 part, out refus), refus);
                    OnlineSeatRecompenses.RecevoirUnePartieDuFil(part, out refus);
                }
            }
            return presentation;
        }

        /// <summary>Both seats' appearances, the rewards and wheel of Ana's, the persona's loadout and the presentation.</summary>
        private static bool Complete(List<byte[]> messages)
        {
            // A peer is complete once it has two appearance messages and at least one message of
            // each other required type.
            return messages.Count(m => m[0] == (byte)Lobby.MatchmadeSeatAppearance) == 2 && new[] { Lobby.MatchPresentation,
                Lobby.MatchmadeSeatLoadout, Lobby.MatchmadeSeatRewards, Lobby.MatchmadeSeatEmoteWheel }.All(t => messages.Any(m => m[0] == (byte)t));
        }

        [Fact]
        public void TwoTicketHoldersAreSeatedByRosterAndReceiveTheMatchWhileTheServerReportsToTheBackend()
        {
            string certificate = CertificateFile();
            var peers = new LobbyProcessTests.TicketPeer[2];
            try
            {
                using (BackendStandIn backend = Backend())
                using (RSA issuer = RSA.Create(2048))
                {
                    // The port is picked before the server starts so the peers can connect to it.
                    int port = PlayerProcess.FreePort();
                    using (PlayerProcess server = Server(backend, BackendReportTests.Roster(BackendReportTests.BobDigest()), certificate, issuer, port))
                    {
                        LobbyProcessTests.AwaitMarker(server, "MATCHMADE_APPARENCES_SERVIES verifiees=2/3");
                        LobbyProcessTests.AwaitMarker(server, "BACKEND_SONDE_HTTPS TLS OK");
                        string[] accounts = { BackendReportTests.Bob, BackendReportTests.Ana };
                        var seats = new byte[2];
                        for (int p = 0; p < 2; p++)
                        {
                            using (JoinEphemeralKey key = JoinEphemeralKey.Create())
                            {
                                peers[p] = new LobbyProcessTests.TicketPeer(port);
                                // Each peer gets a fresh ephemeral key, which is disposed once
                                // Admit has returned that peer's seat.
                                seats[p] = (byte)peers[p].Admit(issuer, key, accounts[p], BackendReportTests.MatchId);
                            }
                        }
                        // Seats follow the roster, not join order: the first peer to join gets
                        // seat 1 and the second gets seat 0.
                        Assert.Equal(new byte[] { 1, 0 }, seats);

                        var received = new[] { new List<byte[]>(), new List<byte[]>() };
                        Stopwatch clock = Stopwatch.StartNew();
                        // Both peers are polled until each has a complete set or 15 seconds have
                        // passed.
                        while (!received.All(Complete) && clock.ElapsedMilliseconds < 15000)
                        {
                            for (int p = 0; p < 2; p++)
                            {
                                byte[] message;
                                while ((message = peers[p].Poll()) != null)
                                {
                                    if (message[0] == (byte)Lobby.MatchPresentation && !received[p].Any(m => m[0] == message[0]))
                                        peers[p].Send(new[] { (byte)Lobby.MatchPresentationAcknowledged, seats[p] });
                                    received[p].Add(message);
                                }
                            }
                            Thread.Sleep(1);
                        }
                        Assert.True(received.All(Complete), server.Output);
                        foreach (var peer in peers)
                        {
                            peer.Send(new[] { (byte)Lobby.Close });
                            // Each peer waits for CloseAcknowledged before the test expects the
                            // server to exit.
                            peer.Receive((byte)Lobby.CloseAcknowledged);
                        }
                        // The server must exit with code 0 within 60 seconds; its output is shown
                        // if it does not.
                        Assert.True(server.WaitForExit(60000) == 0, server.Output);
                        Assert.Contains("MATCHMADE_PRESENTATION_ACK slot=1", server.Output);

                        foreach (List<byte[]> messages in received)
                        {
                            // Each peer's messages are decoded into the same static stores in
                            // turn, so both peers must produce the same display names, masks,
                            // digests, icons and hats.
                            Assert.Equal(new[] { "Ana", "Bob", "Cy" }, Apply(messages).Seats.Select(seat => seat.DisplayName));
                            Assert.Equal(0x03, OnlineSeatApparences.MasquePublie);
                            Assert.Equal(BackendReportTests.BobDigest(), SeatAppearanceWireV27.DigestHex(OnlineSeatApparences.Get(1)));
                            Assert.Equal("icon_star", OnlineSeatRecompenses.Get(0).Icone);
                            Assert.Equal("hat_top", OnlineMatchmadeLoadouts.Get(2).Hats);
                        }
                        // Cleared again so other tests do not inherit the loadouts.
                        OnlineMatchmadeLoadouts.Clear();
                    }
                    Assert.Contains(backend.Server.Received, r => r.route == "/server/match-appearances");
                    // The backend must have received an appearances request and a closing report
                    // whose reason_code is lobby_never_joined.
                    Assert.Contains(backend.Server.Received, r => r.route == "/server/match-closing" && (string)r.body["reason_code"] == "lobby_never_joined");
                }
            }
            finally
            {
                foreach (var peer in peers) peer?.Dispose();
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
                    // The roster JSON is cut off after its opening array bracket, so it cannot be
                    // parsed.
                    using (PlayerProcess server = Server(backend, "{\"mode\":\"ffa\",\"seats\":[", certificate))
                    {
                        // The server exits on its own with code 70 and logs why it refused to
                        // boot.
                        Assert.True(server.WaitForExit(60000) == 70, server.Output);
                        Assert.Contains("MATCHMADE_BOOT_REFUSED reason=roster-json-invalid", server.Output);
                    }
                    // Single requires that the closing report was the only request, with reason
                    // server_error, and that exactly one self-stop was received.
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
