/*
 * Runs real player processes through PlayerProcess, a server and clients on a free loopback port,
 * and checks their exit codes and the marker lines they print. Each test starts the server first
 * and waits for SKELETON_LISTENING before it starts clients. Environment variables pick behaviours
 * and versions, and Endpoint supplies the command-line options. One test runs the lobby in this
 * process through ProcessBootstrap.Run and takes the transport it hands over. The hosted-server
 * test speaks the admission handshake itself through TicketPeer, with tickets signed by Ticket and
 * a ClientHello built by Hello.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>Player processes and the in-process lobby run alone: the bootstrap publishes process-wide state.</summary>
    [CollectionDefinition("Lobby processes", DisableParallelization = true)]
    public class LobbyProcessCollection
    {
    }

    /// <summary>The start and the lobby between real player processes, started as the README starts them.</summary>
    [Collection("Lobby processes")]
    public class LobbyProcessTests
    {
        /// <summary>
        /// A lowercase hex match id, used for the hosted environment and as the default mid in
        /// Ticket.
        /// </summary>
        private const string MatchId = "mth_0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Extra options are appended last; with none, the string ends in a space, which the
        /// in-process run drops by splitting with RemoveEmptyEntries.
        /// </summary>
        private static string Endpoint(int port, string role, string extra = "")
        {
            return "-solvedex-net-role " + role + " -solvedex-net-environment development -solvedex-net-address 127.0.0.1 -solvedex-net-port "
                + port + " -solvedex-net-skeleton " + extra;
        }

        private static Dictionary<string, string> Behavior(string behavior)
        {
            // SOLVEDEX_NET_SKELETON_BEHAVIOR selects the scripted behaviour that a process runs.
            return new Dictionary<string, string> { { "SOLVEDEX_NET_SKELETON_BEHAVIOR", behavior } };
        }

        private static void AssertExit(PlayerProcess process, int code, params string[] markers)
        {
            // Waits up to ninety seconds; the full output becomes the failure message for a wrong
            // exit code and for each missing marker.
            Assert.True(process.WaitForExit(90000) == code, process.Output);
            foreach (string marker in markers) Assert.True(process.Output.Contains(marker), marker + "\n" + process.Output);
        }

        internal static void AwaitMarker(PlayerProcess process, string marker)
        {
            // Polls the output every 20 ms for up to thirty seconds, then asserts, so a missing
            // marker fails with the output shown instead of hanging.
            Stopwatch clock = Stopwatch.StartNew();
            while (!process.Output.Contains(marker) && clock.ElapsedMilliseconds < 30000) Thread.Sleep(20);
            Assert.True(process.Output.Contains(marker), marker + "\n" + process.Output);
        }

        [Fact]
        public void AServerAndTwoClientsOverUdpAndWebSocketPlayTheLobbyToMatchStartAndCloseCleanly()
        {
            int port = PlayerProcess.FreePort();
            // -solvedex-net-ws-listen adds a WebSocket listener beside UDP, which the server
            // reports as listeners=UdpNative,WebSocket.
            using (var server = new PlayerProcess(Endpoint(port, "server", "-solvedex-net-ws-listen")))
            {
                AwaitMarker(server, "SKELETON_LISTENING");
                // One client joins over WebSocket and holds after the match, reporting 24
                // heartbeats; the other joins over the default UDP transport and reports 4. Both
                // are disposed before the server's exit is checked.
                using (var held = new PlayerProcess(Endpoint(port, "client", "-solvedex-net-transport websocket"), Behavior("hold-after-match")))
                using (var plain = new PlayerProcess(Endpoint(port, "client")))
                {
                    AssertExit(held, 0, "TRANSPORT_CLIENT kind=WebSocket", "SKELETON_MATCH_START side=client", "heartbeats=24");
                    AssertExit(plain, 0, "SKELETON_MATCH_START side=client", "heartbeats=4");
                }
                AssertExit(server, 0, "TRANSPORT_SERVER listeners=UdpNative,WebSocket", "SKELETON_MATCH_START side=server ready=2",
                    "SKELETON_DISPOSED side=server");
                // Exactly two clean server-side closes, one per client.
                Assert.Equal(2, server.Output.Split('\n').Count(line => line.Contains("SKELETON_CLOSE_OK side=server")));
            }
        }

        [Fact]
        public void TheReassignmentServerSeatsTwoClientsThatLeaveBeforeReadyOnTheSameSlot()
        {
            int port = PlayerProcess.FreePort();
            using (var server = new PlayerProcess(Endpoint(port, "server"), Behavior("reassignment-server")))
            {
                AwaitMarker(server, "SKELETON_LISTENING");
                // The clients run one after the other; each leaves before ready on slot 0, so the
                // freed slot is given out again and the server counts two assignments.
                for (int client = 0; client < 2; client++)
                {
                    using (var leaving = new PlayerProcess(Endpoint(port, "client"), Behavior("leave-before-ready")))
                        AssertExit(leaving, 0, "SKELETON_LEAVE_BEFORE_READY slot=0", "SKELETON_CLOSE_OK side=client slot=0");
                }
                AssertExit(server, 0, "SKELETON_REASSIGNMENT_OK slot=0 assignments=2");
            }
        }

        [Fact]
        public void AnotherVersionAnotherCatalogAnUnknownFlagAndAPartialHostedSettingAreRefused()
        {
            // An unknown -solvedex-net- option and a hosted setup with only the match id set both
            // exit with code 70 and their refusal marker.
            using (var unknown = new PlayerProcess(Endpoint(PlayerProcess.FreePort(), "client", "-solvedex-net-bogus")))
                AssertExit(unknown, 70, "PROCESS_ROLE_CONFIG status=ERROR error=UNKNOWN_RESERVED_OPTION");
            using (var partial = new PlayerProcess(Endpoint(PlayerProcess.FreePort(), "server"),
                new Dictionary<string, string> { { "SOLVEDEX_HOSTED_MATCH_ID", "mth_" + new string('a', 32) } }))
                AssertExit(partial, 70, "HOSTED_ATTESTATION_BOOT_REFUSED reason=hosted-attestation-environment-partial");

            int port = PlayerProcess.FreePort();
            // The port makes the temporary directory name distinct per run.
            string otherBuild = Path.Combine(Path.GetTempPath(), "solvedex-other-catalog-" + port);
            Directory.CreateDirectory(otherBuild);
            try
            {
                // Copies the test output directory, then appends a line to the cast catalog file
                // in the copy, so the copy holds a catalog that differs from the server's.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                    File.Copy(file, Path.Combine(otherBuild, Path.GetFileName(file)), true);
                File.AppendAllText(Path.Combine(otherBuild, ProcessBootstrap.CastCatalogFileName), "cast_added_later\n");
                using (var server = new PlayerProcess(Endpoint(port, "server")))
                {
                    AwaitMarker(server, "SKELETON_LISTENING");
                    // SOLVEDEX_NET_SKELETON_VERSION makes the client claim version 33 while the
                    // server expects 34; both sides log the rejection.
                    using (var older = new PlayerProcess(Endpoint(port, "client"),
                        new Dictionary<string, string> { { "SOLVEDEX_NET_SKELETON_VERSION", "33" } }))
                        AssertExit(older, 70, "SKELETON_VERSION_REJECTED side=client expected=34 received=33");
                    // This client is given the copied directory, the one with the changed catalog,
                    // and is refused for it.
                    using (var otherCatalog = new PlayerProcess(Endpoint(port, "client"), null, otherBuild))
                        AssertExit(otherCatalog, 70, "SKELETON_CATALOG_REJECTED side=client action=refused");
                    AwaitMarker(server, "SKELETON_CATALOG_REJECTED side=server");
                    Assert.Contains("SKELETON_VERSION_REJECTED side=server expected=34 received=33", server.Output);
                }
            }
            finally
            {
                // Deletes the copy recursively even when an assertion fails.
                Directory.Delete(otherBuild, true);
            }
        }

        [Fact]
        public void TheRemotePlaySliceStepsSlotZerosInputsOnTheServerAndStreamsSnapshotsToBothClients()
        {
            int port = PlayerProcess.FreePort();
            // Both clients share one settings dictionary: remote-play behaviour and 30 snapshots
            // per second, matching the server's rate.
            var snapshots = new Dictionary<string, string> { { "SOLVEDEX_NET_SKELETON_BEHAVIOR", "remote-play" }, { "SOLVEDEX_NET_SNAPSHOT_HZ", "30" } };
            using (var server = new PlayerProcess(Endpoint(port, "server"),
                new Dictionary<string, string> { { "SOLVEDEX_NET_SKELETON_BEHAVIOR", "remote-server" }, { "SOLVEDEX_NET_SNAPSHOT_HZ", "30" } }))
            {
                AwaitMarker(server, "SKELETON_LISTENING");
                using (var first = new PlayerProcess(Endpoint(port, "client"), snapshots))
                using (var second = new PlayerProcess(Endpoint(port, "client"), snapshots))
                {
                    AssertExit(first, 0, "REMOTE_DONE_ACK side=client", "REMOTE_CLIENT_SUMMARY");
                    AssertExit(second, 0, "REMOTE_DONE_ACK side=client", "REMOTE_CLIENT_SUMMARY");
                    string clients = first.Output + second.Output;
                    // Which process gets slot 0 is not fixed, so the roles are checked on the
                    // joined output of both clients.
                    Assert.Contains("REMOTE_CLIENT_START slot=0 role=input-owner", clients);
                    Assert.Contains("REMOTE_CLIENT_START slot=1 role=spectator", clients);
                }
                AssertExit(server, 0, "REMOTE_SERVER_START inputHz=60 snapshotHz=30", "REMOTE_SPECTATOR_HEALTHY",
                    "REMOTE_SERVER_SUMMARY reason=nominal-complete");
                // A count of zero consumed inputs must not appear in the server output, so the
                // server did step inputs from slot zero.
                Assert.DoesNotContain("inputsConsumed=0 ", server.Output);
            }
        }

        [Fact]
        public void APlayableServerHandsItsTransportToGameplayWhichSendsOnTheLease()
        {
            int port = PlayerProcess.FreePort();
            // exitCode starts at -1, so a null afterwards can only have come from Run.
            int? exitCode = -1;
            // The in-process lobby gets the same options as a player process, with UnityPlayer as
            // the first argument.
            var lobby = new Thread(() => exitCode = ProcessBootstrap.Run(("UnityPlayer " + Endpoint(port, "server", "-solvedex-net-playable"))
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            lobby.Start();
            using (var first = new PlayerProcess(Endpoint(port, "client", "-solvedex-net-playable")))
            using (var second = new PlayerProcess(Endpoint(port, "client", "-solvedex-net-playable")))
            {
                // Join returns once Run has finished; sixty seconds bound the wait.
                Assert.True(lobby.Join(60000), "the playable lobby did not hand over");
                Assert.Null(exitCode);
                PlayableOnlineLease lease;
                // TryTake must yield the lease the server published; its transport is now owned by
                // this test and disposed below.
                Assert.True(PlayableOnlineHandoff.TryTake(out lease));
                Assert.True(lease.IsServer);
                Assert.Equal(2, lease.ActorCount);
                Assert.Equal(2, lease.ParticipantRoster.Count);
                Assert.NotNull(lease.RejoinFoundations);
                Assert.True(lease.MatchTuning.IsBase);
                // Pumps once, then sends a reliable control message carrying
                // ToleratedServerHeartbeat and the value 1 to Connections[1]; FlushSend pushes it
                // out before Dispose closes the transport.
                lease.Transport.Pump();
                DataStreamWriter writer;
                Assert.Equal(0, lease.Transport.BeginSendControlReliable(lease.Connections[1], out writer));
                writer.WriteByte(OnlineRuntimeHandoffWindowPolicy.ToleratedServerHeartbeat);
                writer.WriteUInt(1);
                Assert.True(lease.Transport.EndSend(writer) >= 0);
                lease.Transport.FlushSend();
                lease.Transport.Dispose();
                // Each client exits 0 after it has seen the handoff and the owner transfer.
                AssertExit(first, 0, "PLAYABLE_HANDOFF_READY side=client", "PLAYABLE_OWNER_TRANSFERRED side=client");
                AssertExit(second, 0, "PLAYABLE_HANDOFF_READY side=client", "PLAYABLE_OWNER_TRANSFERRED side=client");
            }
        }

        [Fact]
        public void AHostedServerSeatsATicketHolderWhoProvesItsKeyAndRefusesABadTicketAndAPlainClient()
        {
            // The issuer's public key is given to the server under key id test, the kid that
            // Ticket puts in its header; the ticket binds the ephemeral key, and the peer proves
            // it holds that key.
            using (RSA issuer = RSA.Create(2048))
            using (JoinEphemeralKey key = JoinEphemeralKey.Create())
            {
                int port = PlayerProcess.FreePort();
                // No online endpoint is set here, unlike BackendReportTests.Attestation.
                var hosted = new Dictionary<string, string>
                {
                    { HostedAttestationEnvironment.HostedMatchIdName, MatchId },
                    { HostedAttestationEnvironment.AttestationSecretName, "secret-de-test" },
                    { HostedAttestationEnvironment.JoinKeysName, "test:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()) },
                };
                using (var server = new PlayerProcess(Endpoint(port, "server"), hosted))
                {
                    AwaitMarker(server, "SKELETON_LISTENING");
                    string account = "solvedex_" + new string('a', 32);
                    byte[] spki = key.ExportPublicKeySpki();
                    // Admit returns the seat the server assigned, which must be 0 for the first
                    // ticket holder.
                    using (var peer = new TicketPeer(port))
                        Assert.Equal(0, peer.Admit(issuer, key, account, MatchId));
                    AwaitMarker(server, "SKELETON_ADMISSION_PROOF_OK");
                    AwaitMarker(server, "SKELETON_SLOT_ASSIGNED side=server slot=0");

                    // A ticket signed by an unknown key but bound to the real client key: the
                    // server answers with the rejection message, whose byte at index 1 is the
                    // reason TicketSignatureInvalid.
                    using (RSA stranger = RSA.Create(2048))
                    using (var peer = new TicketPeer(port))
                    {
                        peer.Send(Hello(Ticket(stranger, "solvedex_" + new string('b', 32), spki), spki));
                        Assert.Equal((byte)JoinAdmissionReason.TicketSignatureInvalid,
                            peer.Receive(JoinAdmissionHandshake.AdmissionRejectedMessage)[1]);
                    }
                    // A client started without a ticket sends its hello and exits 70; the server
                    // logs the TicketRequired reason as JoinAdmissionReasonCode describes it.
                    using (var plain = new PlayerProcess(Endpoint(port, "client")))
                        AssertExit(plain, 70, "SKELETON_HELLO_SENT side=client");
                    AwaitMarker(server, "SKELETON_ADMISSION_REJECTED reason=" + JoinAdmissionReasonCode.Describe(JoinAdmissionReason.TicketRequired));
                }
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Unpadded base64url, the encoding of every part of the ticket.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Ticket(RSA issuer, string account, byte[] clientSpki, string matchId = MatchId)
        {
            // The payload expires 60 seconds from now, carries a random 16-byte jti, and binds the
            // ticket to the client through cnf.jkt, the base64url SHA-256 of its SPKI; Admit then
            // proves possession of that key.
            string payload = "{\"v\":1,\"aud\":\"solvedex-game-join\",\"mid\":\"" + matchId + "\",\"sub\":\"" + account
                + "\",\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) + ",\"jti\":\"" + Base64Url(RandomNumberGenerator.GetBytes(16))
                + "\",\"cnf\":{\"jkt\":\"" + Base64Url(SHA256.HashData(clientSpki)) + "\"}}";
            // Header and payload form the signing input header.payload; kid test matches the id
            // given with JoinKeysName in the hosted test.
            string signed = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"kid\":\"test\",\"typ\":\"SOLVEDEX-JOIN\"}"))
                + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
            // RS256 in JWS terms: RSA PKCS#1 v1.5 over SHA-256 of the ASCII signing input,
            // appended in base64url as the third part.
            return signed + "." + Base64Url(issuer.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>ClientHello: version, the shipped catalog's fingerprint, the ticket and the client key.</summary>
        internal static byte[] Hello(string ticket, byte[] spki)
        {
            // Layout: message type, protocol version, catalog fingerprint, then the ticket and the
            // SPKI, each preceded by a two-byte length that BitConverter writes in the host's byte
            // order.
            var hello = new List<byte> { JoinAdmissionHandshake.ClientHelloMessage, NetProtocolVersion.Current };
            hello.AddRange(OnlineCastCatalogFingerprint.Compute(ProcessBootstrap.LoadCastCatalog()));
            hello.AddRange(BitConverter.GetBytes((ushort)ticket.Length));
            hello.AddRange(Encoding.ASCII.GetBytes(ticket));
            hello.AddRange(BitConverter.GetBytes((ushort)spki.Length));
            hello.AddRange(spki);
            return hello.ToArray();
        }

        /// <summary>The hosted game client's part, which holds tickets: a peer on the lobby's reliable pipeline.</summary>
        internal sealed class TicketPeer : IDisposable
        {
            /// <summary>
            /// The peer has its own transport driver over native UDP, separate from any player
            /// process.
            /// </summary>
            private readonly UtpDriverOwner owner = UtpDriverFactory.Create(TransportKind.UdpNative);
            private readonly NetworkConnection connection;

            public TicketPeer(int port)
            {
                NetworkEndpoint endpoint;
                Assert.True(NetworkEndpoint.TryParse("127.0.0.1", (ushort)port, out endpoint));
                connection = owner.Connect(endpoint);
                // The constructor blocks until the connection event arrives, or Next throws after
                // ten seconds.
                Assert.Equal(NetworkEvent.Type.Connect, Next(out _));
            }

            public void Send(byte[] message)
            {
                DataStreamWriter writer;
                // BeginSendControlReliable must return 0 and EndSend a non-negative value;
                // FlushSend sends at once instead of waiting for a later pump.
                Assert.Equal(0, owner.BeginSendControlReliable(connection, out writer));
                foreach (byte value in message) writer.WriteByte(value);
                Assert.True(owner.EndSend(writer) >= 0);
                owner.FlushSend();
            }

            /// <summary>Hello with a ticket for the account, proof of the key; the seat the server assigns.</summary>
            public int Admit(RSA issuer, JoinEphemeralKey key, string account, string matchId)
            {
                byte[] spki = key.ExportPublicKeySpki();
                Send(Hello(Ticket(issuer, account, spki, matchId), spki));
                // The challenge's first byte is its type; only the rest is signed, together with
                // the match id and the account.
                byte[] challenge = Receive(JoinAdmissionHandshake.ServerChallengeMessage);
                byte[] proof = key.SignChallenge(matchId, account, challenge.Skip(1).ToArray());
                // The proof message is its type byte, then the bytes 0 and 1 as written, then the
                // signature.
                Send(new byte[] { JoinAdmissionHandshake.ClientProofMessage, 0, 1 }.Concat(proof).ToArray());
                // A message of type 2 must carry the current protocol version at index 1; the seat
                // is byte 1 of the next message of type 8.
                Assert.Equal(NetProtocolVersion.Current, Receive(2)[1]);
                return Receive(8)[1];
            }

            /// <summary>The next message of that type, skipping the roster and other lobby messages.</summary>
            public byte[] Receive(byte type)
            {
                // Discards every data message of another type; any non-data event fails the
                // assertion, and Next throws if nothing arrives within ten seconds.
                while (true)
                {
                    DataStreamReader reader;
                    Assert.Equal(NetworkEvent.Type.Data, Next(out reader));
                    byte[] message = Bytes(reader);
                    if (message[0] == type) return message;
                }
            }

            /// <summary>The next lobby message, or null when none has arrived.</summary>
            public byte[] Poll()
            {
                // Pumps once and returns at most one message, without waiting.
                owner.Pump();
                DataStreamReader reader;
                NetworkPipeline pipeline;
                NetworkEvent.Type type = owner.PopEventForConnection(connection, out reader, out pipeline);
                if (type == NetworkEvent.Type.Empty) return null;
                Assert.Equal(NetworkEvent.Type.Data, type);
                return Bytes(reader);
            }

            private static byte[] Bytes(DataStreamReader reader)
            {
                // Copies all reader.Length bytes; the first byte is the message type that Receive
                // compares.
                var message = new byte[reader.Length];
                for (int i = 0; i < message.Length; i++) message[i] = reader.ReadByte();
                return message;
            }

            private NetworkEvent.Type Next(out DataStreamReader reader)
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Pumps and pops in a loop with a 1 ms pause, returning the first event that is
                // not Empty.
                while (clock.ElapsedMilliseconds < 10000)
                {
                    owner.Pump();
                    NetworkPipeline pipeline;
                    NetworkEvent.Type type = owner.PopEventForConnection(connection, out reader, out pipeline);
                    if (type != NetworkEvent.Type.Empty) return type;
                    Thread.Sleep(1);
                }
                throw new TimeoutException("no transport event");
            }

            public void Dispose()
            {
                // The disconnect is pumped once so it can go out before the driver is disposed.
                owner.Disconnect(connection);
                owner.Pump();
                owner.Dispose();
            }
        }
    }
}
