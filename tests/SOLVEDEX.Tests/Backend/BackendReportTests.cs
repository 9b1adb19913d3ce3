/*
 * Exercises the game's backend calls against a local backend started with BackendStandIn.Start:
 * the seat appearance fetch for a matchmade roster and for a lobby launch, the one-shot
 * match-closing report, the HTTPS probe and the self-stop request. The shared helpers build the
 * fixtures that the server and the client must agree on: appearances served as JSON, the digests
 * the roster carries, and an attestation environment whose secret matches the one the server is
 * given. Each fetch starts with Demarrer and is driven by Settle, which keeps calling Avancer
 * until the fetch reports it is decided. Hooks such as environmentForTests are static, so each
 * test resets them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using Backend;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    public class BackendReportTests
    {
        internal const string MatchId = "mth_00000000000000000000000000000007";
        internal const string Secret = "secret-partage";
        internal const string Ana = "solvedex_0000000000000000000000000000000a";
        internal const string Bob = "solvedex_0000000000000000000000000000000b";
        /// <summary>
        /// Sixty-four hex characters, the length of a hex SHA-256 digest; the same string fills
        /// every sha256 field, both in the JSON fixtures and in AnaDigest.
        /// </summary>
        internal static readonly string Sha = new string('c', 64);

        /// <summary>Ana's appearance, schema 3: a placed catalog hat, a generated shoe, rewards.</summary>
        internal static JsonObject AnaAppearance()
        {
            // Besides the revision, fallback cast, body, placed hat, generated shoe and catalog
            // boomerang, Ana's JSON has a card with only an icon, null effects and faceplate, and
            // an emote wheel of eight nulls; AnaDigest must build the same values for the roster
            // digest to match what is served.
            return JsonNode.Parse("{\"appearance_revision\":3,\"fallback_cast_id\":\"cast_2\",\"body\":{\"id\":\"chr_a0\",\"sha256\":\"" + Sha
                + "\"},\"slots\":{\"hats\":{\"content_key\":\"hat_top\",\"placement\":[1,2,3,0,0,0,5]},\"glasses\":null,"
                + "\"shoes\":{\"id\":\"gen_shoe\",\"sha256\":\"" + Sha + "\"},\"boomerangs\":{\"content_key\":\"boom\"}},"
                + "\"card\":{\"icon\":\"icon_star\",\"frame\":null,\"banner\":null,\"title\":null,\"medal\":null},"
                + "\"effects\":{\"aura\":null,\"dash_trail\":null,\"spawn_effect\":null,\"victory_effect\":null,\"palette\":null},"
                + "\"creature\":{\"faceplate\":null},\"emote_wheel\":[null,null,null,null,null,null,null,null]}").AsObject();
        }

        internal static JsonObject BobAppearance()
        {
            // Bob's JSON has only revision 1, fallback cast_1, no body and glasses from the
            // catalog, the same slots that BobDigest passes to SeatAppearanceV27.TryCreate.
            return JsonNode.Parse("{\"appearance_revision\":1,\"fallback_cast_id\":\"cast_1\",\"body\":null,\"slots\":"
                + "{\"hats\":null,\"glasses\":{\"content_key\":\"specs\"},\"shoes\":null,\"boomerangs\":null}}").AsObject();
        }

        /// <summary>The digest of Ana's appearance, made by the code's own canonical form.</summary>
        internal static string AnaDigest()
        {
            SeatAppearanceV27 vue;
            SeatAppearanceV29 complete;
            SeatRewardsV29 recompenses;
            CosmeticPlacement chapeau;
            string refus;
            // The placement 1,2,3,0,0,0,5 repeats the hats placement array of AnaAppearance, so
            // the typed value and the served JSON describe the same hat.
            Assert.True(CosmeticPlacement.TryCreate(1, 2, 3, 0, 0, 0, 5, out chapeau, out refus));
            // Revision 3, fallback cast_2, body chr_a0, then the slots in the JSON's order: hats,
            // glasses, shoes, boomerangs; refus becomes the assertion message when creation fails.
            Assert.True(SeatAppearanceV27.TryCreate(2, 0, 3, "cast_2", "chr_a0", Sha, SeatAppearanceSlotV27.DuCatalogue("hat_top"),
                SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Genere("gen_shoe", Sha), SeatAppearanceSlotV27.DuCatalogue("boom"),
                chapeau, CosmeticPlacement.Defaut, CosmeticPlacement.Defaut, out vue, out refus), refus);
            // Only the icon key is set, to the JSON card's icon; every other entry of the array
            // stays null.
            string[] cles = new string[SeatRewardsV29.NombreDeCles];
            cles[SeatRewardsV29.IndexIcone] = "icon_star";
            Assert.True(SeatRewardsV29.TryCreate(cles, out recompenses, out refus));
            Assert.True(SeatAppearanceV29.TryCreate(vue, recompenses, out complete, out refus));
            // The digest is computed over the combined V29 appearance, which holds both the view
            // and the rewards.
            return SeatAppearanceWireV29.DigestHex(complete);
        }

        internal static string BobDigest()
        {
            SeatAppearanceV27 vue;
            string refus;
            Assert.True(SeatAppearanceV27.TryCreate(1, 1, "cast_1", null, null, SeatAppearanceSlotV27.Vide,
                SeatAppearanceSlotV27.DuCatalogue("specs"), SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Vide, out vue, out refus), refus);
            // Bob's digest is taken from the V27 form alone, with no rewards combined in.
            return SeatAppearanceWireV27.DigestHex(vue);
        }

        /// <summary>Two humans with appearance refs (Bob's digest given) and one persona seat with a loadout.</summary>
        internal static string Roster(string bobDigest)
        {
            // Ana's seat declares creature cast_1 while her appearance falls back to cast_2, which
            // is what makes CastsDivergents[0] true; her digest is recomputed on each call. The
            // third seat has no account, only a persona and a loadout.
            return "{\"mode\":\"ffa\",\"team_count\":0,\"seats\":["
                + "{\"account_id\":\"" + Ana + "\",\"display_name\":\"Ana\",\"creature\":\"cast_1\",\"appearance\":{\"revision\":3,\"digest\":\"" + AnaDigest() + "\"}},"
                + "{\"account_id\":\"" + Bob + "\",\"display_name\":\"Bob\",\"creature\":\"cast_1\",\"appearance\":{\"revision\":1,\"digest\":\"" + bobDigest + "\"}},"
                + "{\"persona\":{\"persona_id\":\"p_cy\",\"public_id\":\"pub_cy\"},\"display_name\":\"Cy\",\"loadout\":{\"creature\":\"cast_1\",\"hats\":\"hat_top\"}}]}";
        }

        internal static HostedAttestationEnvironment Attestation(string endpoint)
        {
            // The key pair only supplies a public key for JoinKeysName under id k1; it is disposed
            // on return, and settings keep only the exported public key.
            using (RSA issuer = RSA.Create(2048))
            {
                var settings = new Dictionary<string, string>
                {
                    { HostedAttestationEnvironment.HostedMatchIdName, MatchId },
                    { HostedAttestationEnvironment.AttestationSecretName, Secret },
                    { HostedAttestationEnvironment.JoinKeysName, "k1:" + Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()) },
                    { HostedAttestationEnvironment.OnlineEndpointName, endpoint },
                };
                // Load reads each setting through the lambda, which yields null for any name
                // absent from the dictionary.
                HostedAttestationEnvironment environment = HostedAttestationEnvironment.Load(name => settings.TryGetValue(name, out string value) ? value : null);
                Assert.True(environment.IsArmed, environment.FailureReason);
                return environment;
            }
        }

        private static BackendStandIn Backend()
        {
            BackendStandIn backend = BackendStandIn.Start();
            // The server's secret equals the Secret that Attestation gives the environment.
            backend.Server.AttestationSecret = Secret;
            backend.Server.Appearances[Ana] = AnaAppearance();
            backend.Server.Appearances[Bob] = BobAppearance();
            // Three seats in roster order: Ana, Bob, and null for the persona seat, which has no
            // account.
            backend.Server.Matches[MatchId] = new[] { Ana, Bob, null };
            return backend;
        }

        private static void Settle(Func<double, bool> advance, Func<bool> settled)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Passes the elapsed seconds to advance as the current time until settled is true or
            // ten seconds pass; it never fails on timeout, so each caller asserts the final state
            // itself.
            while (!settled() && clock.Elapsed.TotalSeconds < 10)
            {
                advance(clock.Elapsed.TotalSeconds);
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void AMatchmadeFetchIsVerifiedSeatBySeatAgainstTheRosterOrRefusedWhole()
        {
            MatchmadeRoster roster;
            string failure;
            // Bob's roster digest is 64 zeros, which differs from the digest of Bob's served
            // appearance.
            Assert.True(MatchmadeRoster.TryParse(Roster(new string('0', 64)), out roster, out failure), failure);
            using (BackendStandIn backend = Backend())
            {
                // Demarrer starts the fetch; Settle then calls Avancer with the elapsed seconds
                // until Tranchee holds.
                SeatAppearanceRecuperationV27 recuperation = SeatAppearanceRecuperationV27.Demarrer(roster, Attestation(backend.BaseUrl), 0, null);
                Settle(maintenant => recuperation.Avancer(maintenant), () => recuperation.Tranchee);
                // Seat by seat: seat 0 (Ana) passes, with her appearance, her rewards and the cast
                // mismatch; seat 1 (Bob) is dropped with the digest-mismatch reason; seat 2, the
                // persona seat, has no refusal; so Verifiees counts 1.
                Assert.Equal(EtatDeRecuperationV27.Servie, recuperation.Etat);
                SeatAppearanceVerificationV27 verification = recuperation.Verification;
                Assert.Equal("cast_2", verification.Apparences[0].FallbackCastId);
                Assert.Equal("icon_star", verification.Recompenses[0].Icone);
                Assert.True(verification.CastsDivergents[0]);
                Assert.Null(verification.Apparences[1]);
                Assert.Equal("apparences-empreinte-divergente", verification.Refus[1]);
                Assert.Null(verification.Refus[2]);
                Assert.Equal(1, verification.Verifiees);

                // One extra top-level field in Bob's served appearance makes the whole fetch fall
                // back to Repli with no Verification at all, so Ana's seat is lost too.
                backend.Server.Appearances[Bob]["surplus"] = 1;
                recuperation = SeatAppearanceRecuperationV27.Demarrer(roster, Attestation(backend.BaseUrl), 0, null);
                Settle(maintenant => recuperation.Avancer(maintenant), () => recuperation.Tranchee);
                Assert.Equal(EtatDeRecuperationV27.Repli, recuperation.Etat);
                Assert.Null(recuperation.Verification);
            }
        }

        [Fact]
        public void ALobbyLaunchAsksForItsAttestedSeatsAndIsServedTheirAppearances()
        {
            using (BackendStandIn backend = Backend())
            {
                // Two seats are requested and laisses reports "2"; the backend then receives seats
                // 0 and 1 only, so the participant at index 2, solvedex_bad, is not asked for.
                var gel = new PlayableOnlineCustomGameSnapshot(1, 0, 5, new[] { 0, 1, 1, -1, -1, -1 }, new int[6], 0x07, 0x07, 0, 1);
                PlayableOnlineParticipantRoster participants = PlayableOnlineParticipantRoster.Freeze(new[] { Ana, Bob, "solvedex_bad" }, 3, true);
                string inerte;
                string laisses;
                CustomSeatAppearanceDemandeV29 demande = CustomSeatAppearanceDemandeV29.Depuis(MatchId, 1, gel, participants,
                    new[] { "cast_1", "cast_2" }, out inerte, out laisses);
                Assert.Equal(2, demande.Count);
                Assert.Equal("2", laisses);

                SeatAppearanceSalonRecuperationV29 recuperation = SeatAppearanceSalonRecuperationV29.Demarrer(
                    demande, Attestation(backend.BaseUrl), 0, null);
                Settle(maintenant => recuperation.Avancer(maintenant), () => recuperation.Tranchee);
                Assert.Equal(EtatDeRecuperationV27.Servie, recuperation.Etat);
                Assert.Equal("cast_2", recuperation.Verification.Apparences[0].FallbackCastId);
                Assert.Equal("cast_1", recuperation.Verification.Apparences[1].FallbackCastId);
                // Single() also asserts that the launch made exactly one request.
                Assert.Equal(new[] { 0, 1 }, backend.Server.Received.Single().body["seats"].AsArray().Select(s => (int)s["seat"]));
            }
        }

        [Fact]
        public void TheMatchClosingIsReportedOnceSigned()
        {
            using (BackendStandIn backend = Backend())
            {
                // The static hook replaces the environment the reporter reads; finally clears it
                // even when an assertion fails.
                ServerCloseReasonReporter.environmentForTests = () => Attestation(backend.BaseUrl);
                try
                {
                    // The first report succeeds; a second one, even with another reason, returns
                    // false, and the server records a single request.
                    Assert.True(ServerCloseReasonReporter.ReportOnce(ServerCloseReason.MatchFinished));
                    Assert.False(ServerCloseReasonReporter.ReportOnce(ServerCloseReason.ServerError));
                }
                finally
                {
                    ServerCloseReasonReporter.environmentForTests = null;
                }
                var closing = backend.Server.Received.Single();
                Assert.Equal("/server/match-closing", closing.route);
                Assert.Equal("match_finished", (string)closing.body["reason_code"]);
            }
        }

        [Fact]
        public void TheProbeOnlyProbesHttpsAndKeepsTheCertificateCheck()
        {
            // A plain http URI is refused at once: the line is already set right after Demarrer,
            // with no Avancer call.
            SondeHttpsDuBackendV27 clair = SondeHttpsDuBackendV27.Demarrer(new Uri("http://127.0.0.1:9/"), null);
            Assert.StartsWith("BACKEND_SONDE_HTTPS SANS-OBJET", clair.Ligne);

            using (BackendStandIn backend = BackendStandIn.Start(0, true))
            {
                // This process does not trust the stand-in's certificate: the handshake must fail.
                SondeHttpsDuBackendV27 sonde = SondeHttpsDuBackendV27.Demarrer(new Uri(backend.BaseUrl), null);
                // Avancer takes no time argument, so the elapsed seconds from Settle are ignored.
                Settle(_ => sonde.Avancer(), () => sonde.Journalisee);
                Assert.False(sonde.TlsOk);
                Assert.Contains("TLS KO", sonde.Ligne);
            }
        }

        [Fact]
        public void TheSelfStopRefusesAPlainHttpUrl()
        {
            using (BackendStandIn backend = BackendStandIn.Start())
            {
                // The server and the environment hold the same token, so the token cannot be the
                // cause of the refusal.
                backend.Server.SelfStopToken = "jeton";
                var settings = new Dictionary<string, string>
                {
                    { EdgegapSelfStop.UrlVariable, backend.BaseUrl + "/self-stop" },
                    { EdgegapSelfStop.TokenVariable, "jeton" },
                };
                EdgegapSelfStop.environmentForTests = name => settings.TryGetValue(name, out string value) ? value : null;
                // The editor check is forced to false; both hooks are reset in finally.
                EdgegapSelfStop.isEditorForTests = () => false;
                try
                {
                    Assert.False(EdgegapSelfStop.RequestOnce("plain-http"));
                }
                finally
                {
                    EdgegapSelfStop.environmentForTests = null;
                    EdgegapSelfStop.isEditorForTests = null;
                }
                // SelfStops stays 0: the refusal happens before any request reaches the server.
                Assert.Equal(0, backend.Server.SelfStops);
            }
        }
    }
}
