/*
 * Tests the join handshake the server runs for each connecting peer, and the loading of the hosted
 * attestation settings. Tickets are built here as three base64url parts signed with RS256 by a
 * test RSA issuer; each binds the match id, an account, an expiry and the SHA-256 of the client's
 * ephemeral public key. Hello and Proof encode the client messages as length-prefixed fields and
 * pass them through JoinAdmissionHandshake.Process. A Peer records the challenges, rejections and
 * admission that result. Within a test, every peer uses the same registry, and the replay case
 * depends on that.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class JoinAdmissionTests
    {
        /// <summary>
        /// Shared with AttestationDeliveryTests. It must equal both the hosted match id setting and
        /// the mid claim written into each ticket.
        /// </summary>
        internal const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        internal const string Account = "solvedex_00112233445566778899aabbccddeeff";
        /// <summary>
        /// Sent in every hello and also passed to Process as the expected fingerprint, so the two
        /// always match.
        /// </summary>
        private static readonly byte[] Fingerprint = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>The lobby's side of one connection, as the handshake drives it.</summary>
        private sealed class Peer : IJoinAdmissionConnection
        {
            /// <summary>
            /// Only challenges, rejections and admission are recorded; the other connection calls
            /// report Sent or do nothing.
            /// </summary>
            public readonly List<byte[]> Challenges = new List<byte[]>();
            public readonly List<JoinAdmissionReason> Rejections = new List<JoinAdmissionReason>();
            public bool Admitted;
            public string LogTag { get { return "TEST"; } }
            /// <summary>
            /// Process sets this per-connection state through the ref peer and reads it on the next
            /// call; the tests read IsInProgress and the display name from it.
            /// </summary>
            public JoinAdmissionAttempt Attempt { get; set; }
            public JoinAdmissionSendResult SendVersionRejected(byte expectedVersion, byte receivedVersion) { return JoinAdmissionSendResult.Sent; }
            public JoinAdmissionSendResult SendCatalogRejected() { return JoinAdmissionSendResult.Sent; }
            public JoinAdmissionSendResult SendServerChallenge(byte[] nonce) { Challenges.Add((byte[])nonce.Clone()); return JoinAdmissionSendResult.Sent; }
            public JoinAdmissionSendResult SendAdmissionRejected(JoinAdmissionReason reason) { Rejections.Add(reason); return JoinAdmissionSendResult.Sent; }
            public void FlushSend() { }
            public void BeginRejectionLinger() { }
            public void ReleaseUnreachable(byte message) { }
            public void RequestRelease(string reason) { }
            public void Admit() { Admitted = true; }
        }

        /// <summary>
        /// Four settings that together arm the environment. The join keys entry has the form
        /// "kid:base64 SPKI", and its kid "test" matches the kid in each ticket header.
        /// </summary>
        internal static Dictionary<string, string> Settings(RSA issuer)
        {
            return new Dictionary<string, string>
            {
                { HostedAttestationEnvironment.HostedMatchIdName, MatchId },
                { HostedAttestationEnvironment.AttestationSecretName, "test-secret" },
                { HostedAttestationEnvironment.JoinKeysName, "test:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()) },
                { HostedAttestationEnvironment.OnlineEndpointName, "http://127.0.0.1:8123/api" }
            };
        }

        internal static HostedAttestationEnvironment Load(Dictionary<string, string> settings)
        {
            // Names missing from the dictionary come back as null, which is how an empty
            // dictionary produces the Inert state.
            return HostedAttestationEnvironment.Load(name => settings.TryGetValue(name, out string value) ? value : null);
        }

        /// <summary>
        /// escapedName is pasted into the JSON as it is, so callers pass it already escaped. jti is
        /// 16 random bytes, so each call yields a distinct ticket. cnf.jkt is the base64url SHA-256
        /// of the client's SPKI, which ties the ticket to that key.
        /// </summary>
        private static string Ticket(RSA issuer, long expiresAt, byte[] clientSpki, string escapedName = null)
        {
            string payload = "{\"v\":1,\"aud\":\"solvedex-game-join\",\"mid\":\"" + MatchId + "\",\"sub\":\"" + Account
                + "\",\"exp\":" + expiresAt + ",\"jti\":\"" + JoinTicketValidator.EncodeBase64Url(RandomNumberGenerator.GetBytes(16))
                + "\",\"cnf\":{\"jkt\":\"" + JoinTicketValidator.EncodeBase64Url(SHA256.HashData(clientSpki)) + "\"}"
                + (escapedName == null ? "" : ",\"name\":\"" + escapedName + "\"") + "}";
            // Header and payload, base64url-encoded and joined by a dot, form the signing input.
            // Its ASCII bytes are signed with SHA-256 and PKCS#1 v1.5 padding, and the signature
            // is appended as the third part.
            string signed = JoinTicketValidator.EncodeBase64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"kid\":\"test\",\"typ\":\"SOLVEDEX-JOIN\"}"))
                + "." + JoinTicketValidator.EncodeBase64Url(Encoding.UTF8.GetBytes(payload));
            return signed + "." + JoinTicketValidator.EncodeBase64Url(
                issuer.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private static void Hello(Peer peer, JoinAdmissionRegistry registry, string ticket, byte[] spki)
        {
            // Hello layout: a version byte, the fingerprint, a ushort ticket length, the ASCII
            // ticket, a ushort key length and the key. The lengths are written in the machine's
            // byte order by BitConverter.
            var body = new List<byte> { NetProtocolVersion.Current };
            body.AddRange(Fingerprint);
            body.AddRange(BitConverter.GetBytes((ushort)ticket.Length));
            body.AddRange(Encoding.ASCII.GetBytes(ticket));
            body.AddRange(BitConverter.GetBytes((ushort)spki.Length));
            body.AddRange(spki);
            Handle(peer, registry, JoinAdmissionHandshake.ClientHelloMessage, body.ToArray());
        }

        private static void Proof(Peer peer, JoinAdmissionRegistry registry, byte[] signature)
        {
            // The proof body is a ushort length followed by the signature bytes.
            var body = new List<byte>(BitConverter.GetBytes((ushort)signature.Length));
            body.AddRange(signature);
            Handle(peer, registry, JoinAdmissionHandshake.ClientProofMessage, body.ToArray());
        }

        private static void Handle(Peer peer, JoinAdmissionRegistry registry, byte message, byte[] body)
        {
            var reader = new DataStreamReader(new NativeArray<byte>(body, Allocator.Temp));
            // The current version and the same fingerprint are passed here, so the version and
            // catalog checks always pass and each test reaches the ticket logic.
            JoinAdmissionHandshake.Process(ref peer, registry, NetProtocolVersion.Current, Fingerprint, message, ref reader);
        }

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        [Fact]
        public void ATicketHelloIsChallengedAndTheSignedProofAdmitsThePeer()
        {
            using (RSA issuer = RSA.Create(2048))
            using (JoinEphemeralKey key = JoinEphemeralKey.Create())
            {
                var registry = new JoinAdmissionRegistry(Load(Settings(issuer)));
                byte[] spki = key.ExportPublicKeySpki();
                string ticket = Ticket(issuer, Now + 60, spki, "  Ana\\u0301 \\t Bo ");
                var peer = new Peer();
                Hello(peer, registry, ticket, spki);
                Hello(peer, registry, ticket, spki); // a replayed hello gets the same challenge again
                Assert.Equal(2, peer.Challenges.Count);
                Assert.Equal(peer.Challenges[0], peer.Challenges[1]);
                Assert.True(peer.Attempt.IsInProgress);

                // The proof is the ephemeral key's signature over the match id, the account and
                // the challenge nonce that was actually issued.
                Proof(peer, registry, key.SignChallenge(MatchId, Account, peer.Challenges[0]));
                Assert.True(peer.Admitted);
                Assert.Empty(peer.Rejections);
                Assert.False(peer.Attempt.IsInProgress);
                // The name is trimmed and its run of whitespace and tab becomes one space. The
                // letter followed by the combining acute is composed into a single á, and the
                // disposition is reported as "normalise".
                Assert.Equal("An\u00e1 Bo", peer.Attempt.DisplayName);
                Assert.Equal("normalise", peer.Attempt.DisplayNameDisposition);
            }
        }

        [Fact]
        public void AWrongProofAnExpiredTicketAndAReplayedTicketAreRefused()
        {
            using (RSA issuer = RSA.Create(2048))
            using (JoinEphemeralKey key = JoinEphemeralKey.Create())
            {
                var registry = new JoinAdmissionRegistry(Load(Settings(issuer)));
                byte[] spki = key.ExportPublicKeySpki();

                var wrongProof = new Peer();
                Hello(wrongProof, registry, Ticket(issuer, Now + 60, spki), spki);
                // Signing a nonce other than the one issued leads to ProofInvalid.
                Proof(wrongProof, registry, key.SignChallenge(MatchId, Account, new byte[32]));
                Assert.Equal(new[] { JoinAdmissionReason.ProofInvalid }, wrongProof.Rejections);

                var expired = new Peer();
                // A ticket that expired 60 seconds ago is refused at the hello, before any
                // challenge is sent.
                Hello(expired, registry, Ticket(issuer, Now - 60, spki), spki);
                Assert.Equal(new[] { JoinAdmissionReason.TicketExpired }, expired.Rejections);
                Assert.Empty(expired.Challenges);

                // The same ticket is used by two peers on one registry: the first is admitted and
                // the second is refused as TicketReplay at its hello.
                string ticket = Ticket(issuer, Now + 60, spki);
                var first = new Peer();
                Hello(first, registry, ticket, spki);
                Proof(first, registry, key.SignChallenge(MatchId, Account, first.Challenges[0]));
                var replay = new Peer();
                Hello(replay, registry, ticket, spki);
                Assert.True(first.Admitted);
                Assert.Equal(new[] { JoinAdmissionReason.TicketReplay }, replay.Rejections);
            }
        }

        [Fact]
        public void TheHostedEnvironmentIsInertUnsetArmedWhenCompleteAndInvalidWhenMalformed()
        {
            using (RSA issuer = RSA.Create(2048))
            {
                Assert.Equal(HostedAttestationArmamentState.Inert, Load(new Dictionary<string, string>()).State);
                Assert.True(Load(Settings(issuer)).IsArmed);

                // Each case breaks one setting of an otherwise complete set: an empty secret, a
                // match id with a suffix, a join key that is not the issuer's SPKI, and an
                // endpoint moved off the loopback address.
                foreach (var (name, value) in new[]
                {
                    (HostedAttestationEnvironment.AttestationSecretName, ""),
                    (HostedAttestationEnvironment.HostedMatchIdName, MatchId + "#2"),
                    (HostedAttestationEnvironment.JoinKeysName, "test:AAAA"),
                    (HostedAttestationEnvironment.OnlineEndpointName, "http://backend.example/api")
                })
                {
                    // A fresh set is built on each pass, so only one value is wrong at a time.
                    Dictionary<string, string> settings = Settings(issuer);
                    settings[name] = value;
                    Assert.Equal(HostedAttestationArmamentState.Invalid, Load(settings).State);
                }
            }
        }
    }
}
