/*
 * Edge-case tests for session, lobby, seat, map, body and bench-bot rules. Each test calls the
 * policy directly with literal inputs and checks the decision, failure text, body or mask it
 * returns. Only the lobby test keeps state: its steps must run in order, because each one advances
 * a shared clock from the previous step.
 */
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The session, lobby and map policies, judged at their edges.</summary>
    public class PolicyTests
    {
        [Fact]
        public void ACustomLobbyClosesWhenNeverJoinedEmptyOrInactiveAndPendingAdmissionsOnlyDelayIt()
        {
            double now = 100.0;
            // The policy reads time through the delegate, so moving the local now moves its clock;
            // the lobby is created at t = 100.
            var lobby = new CustomLobbyLifecyclePolicy(() => now);
            now += CustomLobbyLifecyclePolicy.NeverJoinedGraceSeconds - 0.5;
            // Half a second before the never-joined grace ends, nothing closes.
            Assert.Equal(CustomLobbyCloseDecision.None, lobby.Evaluate(0, 0));
            now += 0.5;
            // At the end of the grace, a pending admission holds the lobby open.
            Assert.Equal(CustomLobbyCloseDecision.None, lobby.Evaluate(0, 1));
            now += CustomLobbyLifecyclePolicy.PendingAdmissionHoldSeconds;
            // After a further PendingAdmissionHoldSeconds, the lobby closes as NeverJoined even
            // with the admission still pending. That decision maps to the LobbyNeverJoined server
            // reason.
            Assert.Equal(CustomLobbyCloseDecision.NeverJoined, lobby.Evaluate(0, 1));
            Assert.Equal(ServerCloseReason.LobbyNeverJoined, CustomLobbyLifecyclePolicy.ReasonOf(CustomLobbyCloseDecision.NeverJoined));

            // Once a player has been seated, empty seats no longer mean NeverJoined. A lost
            // departure starts a return grace, and only when that grace has fully run out does the
            // lobby close as Empty.
            lobby.NoteSeated();
            Assert.Equal(CustomLobbyCloseDecision.None, lobby.Evaluate(1, 0));
            lobby.NoteSeatedDeparture(CustomLobbyDeparture.Lost);
            now += CustomLobbyLifecyclePolicy.LostPlayerReturnGraceSeconds - 1.0;
            Assert.Equal(CustomLobbyCloseDecision.None, lobby.Evaluate(0, 0));
            now += 1.0;
            Assert.Equal(CustomLobbyCloseDecision.Empty, lobby.Evaluate(0, 0));

            // An action restarts the inactivity timer. After InactivitySeconds without another
            // action the lobby closes as Inactive, even with two players seated.
            lobby.NoteAction();
            now += CustomLobbyLifecyclePolicy.InactivitySeconds;
            Assert.Equal(CustomLobbyCloseDecision.Inactive, lobby.Evaluate(2, 0));
            // A clock that runs backwards makes Evaluate throw.
            now -= 1.0;
            Assert.Throws<System.InvalidOperationException>(() => lobby.Evaluate(2, 0));
        }

        [Fact]
        public void ALostSeatIsTakenOverOrEndsTheSessionAndARejoinIsPrefilteredBySeatPresence()
        {
            // With two seats, a departure ends the session, while an absence hands the seat to a
            // bot and play continues.
            Assert.Equal(OnlineDepartureDisposition.TerminalTwoPlayerSession,
                OnlineSeatPresencePolicy.ResolveSeatLoss(2, OnlineSeatLossKind.Departure, true, 1, 0));
            Assert.Equal(OnlineDepartureDisposition.BotTakeoverContinue,
                OnlineSeatPresencePolicy.ResolveSeatLoss(2, OnlineSeatLossKind.Absence, true, 1, 0));
            // With four seats, a departure gets BotTakeoverFinish, or BotTakeoverContinue with
            // persona seats. With the third flag false and zero counts, the result is Empty.
            Assert.Equal(OnlineDepartureDisposition.BotTakeoverFinish,
                OnlineSeatPresencePolicy.ResolveSeatLoss(4, OnlineSeatLossKind.Departure, true, 1, 0));
            Assert.Equal(OnlineDepartureDisposition.BotTakeoverContinue,
                OnlineSeatPresencePolicy.ResolveSeatLoss(4, OnlineSeatLossKind.Departure, true, 1, 0, personaSeats: true));
            Assert.Equal(OnlineDepartureDisposition.Empty,
                OnlineSeatPresencePolicy.ResolveSeatLoss(4, OnlineSeatLossKind.Departure, false, 0, 0));

            // A finished match wins even over an absent seat. Otherwise an Ai seat gives
            // RejoinNotParticipant, a Left seat gives RejoinSeatLeft and a busy absent seat gives
            // RejoinSeatBusy. Only an absent, free seat passes with None.
            Assert.Equal(JoinAdmissionReason.RejoinMatchOver,
                OnlineSeatPresencePolicy.ResolveRejoinPrefilter(true, true, 1, OnlineSeatPresence.Absent, false));
            Assert.Equal(JoinAdmissionReason.RejoinNotParticipant,
                OnlineSeatPresencePolicy.ResolveRejoinPrefilter(false, true, 1, OnlineSeatPresence.Ai, false));
            Assert.Equal(JoinAdmissionReason.RejoinSeatLeft,
                OnlineSeatPresencePolicy.ResolveRejoinPrefilter(false, true, 1, OnlineSeatPresence.Left, false));
            Assert.Equal(JoinAdmissionReason.RejoinSeatBusy,
                OnlineSeatPresencePolicy.ResolveRejoinPrefilter(false, true, 1, OnlineSeatPresence.Absent, true));
            Assert.Equal(JoinAdmissionReason.None,
                OnlineSeatPresencePolicy.ResolveRejoinPrefilter(false, true, 1, OnlineSeatPresence.Absent, false));

            // Equal times allow a pause and 3.1 against 3.0 does not. With equal 90 s times the
            // victory offer is due when the fourth argument is 2, but not at 1 or with persona
            // seats.
            Assert.True(OnlineSeatPresencePolicy.CanOpenPause(3.0, 3.0));
            Assert.False(OnlineSeatPresencePolicy.CanOpenPause(3.0, 3.1));
            Assert.True(OnlineSeatPresencePolicy.IsVictoryOfferDue(true, 1, 2, 2, 90.0, 90.0));
            Assert.False(OnlineSeatPresencePolicy.IsVictoryOfferDue(true, 1, 2, 1, 90.0, 90.0));
            Assert.False(OnlineSeatPresencePolicy.IsVictoryOfferDue(true, 1, 2, 2, 90.0, 90.0, personaSeats: true));
        }

        [Fact]
        public void TheMapCatalogueIsValidatedAndOnlyEligibleMapsAreDrawn()
        {
            // Two maps with distinct ids, of which the rotation counts only one.
            var maps = new[]
            {
                new CarteDuCatalogue(1, "forest", "Scenes/Forest", true, false, "Forest", "Forêt"),
                new CarteDuCatalogue(2, "dunes", "Scenes/Dunes", false, true, "Dunes", "Dunes"),
            };
            // The failure text doubles as the assertion message, so a refused catalogue shows why
            // it was refused.
            Assert.True(OnlineRandomMapPolicy.TryValidateCatalogue(maps, map => true, out string failure), failure);
            Assert.Equal(1, OnlineRandomMapPolicy.CountRotation(maps));
            // A predicate that rejects id 2 marks that map as absent from the release, and the
            // failure text appends its key, dunes.
            Assert.False(OnlineRandomMapPolicy.TryValidateCatalogue(maps, map => map.Id != 2, out failure));
            Assert.Equal(OnlineRandomMapPolicy.RaisonCarteAbsenteDeLaRelease + "-dunes", failure);
            // Reusing the reserved proof id fails with the map's key in the text, and a repeated
            // id 1 fails with the id in the text.
            maps[1] = new CarteDuCatalogue(OnlineRandomMapPolicy.SwitchDoorProofMapId, "proof", "Scenes/Proof", true, false, null, null);
            Assert.False(OnlineRandomMapPolicy.TryValidateCatalogue(maps, map => true, out failure));
            Assert.Equal("id-de-carte-reserve-proof", failure);
            maps[1] = new CarteDuCatalogue(1, "forest2", "Scenes/Forest2", true, false, null, null);
            Assert.False(OnlineRandomMapPolicy.TryValidateCatalogue(maps, map => true, out failure));
            Assert.Equal("id-de-carte-duplique-1", failure);

            // With the same first four arguments, a last argument of 4 is eligible and 5 is not;
            // with the fifth flag set, 3 fails as well.
            Assert.True(OnlineRandomMapPolicy.IsEligible(2, 4, true, true, false, 4));
            Assert.False(OnlineRandomMapPolicy.IsEligible(2, 4, true, true, false, 5));
            Assert.False(OnlineRandomMapPolicy.IsEligible(2, 4, true, true, true, 3));
            // The index for 4294967294 over 3 maps is 2, the remainder of that division, so values
            // near the top of the uint range stay in bounds.
            Assert.Equal(2, OnlineRandomMapPolicy.SelectIndex(uint.MaxValue - 1u, 3));
        }

        [Fact]
        public void EachSeatShowsItsGeneratedBodyOrAFreeCastAroundTheOthers()
        {
            // One generated loadout with a character id and a 64-character hash is reused for
            // three seats; the remaining seat gets the empty loadout.
            MatchmadeSeatLoadoutV26 generated = MatchmadeSeatLoadoutV26.Nu;
            generated.CharacterId = "chr_0a1b";
            generated.PackageSha256 = new string('d', 64);
            var seats = new[]
            {
                OnlineSeatCorpsPolitique.Depuis(generated, 0, corpsPosable: true),
                OnlineSeatCorpsPolitique.Depuis(MatchmadeSeatLoadoutV26.Nu, 1, corpsPosable: true),
                OnlineSeatCorpsPolitique.Depuis(generated, 1, corpsPosable: false),
                OnlineSeatCorpsPolitique.Depuis(generated, 0, corpsPosable: false),
            };
            var bodies = new OnlineSeatCorpsPolitique.Corps[4];
            // Resoudre fills one body per seat into the caller's array, for 4 seats with 2 as its
            // last count.
            OnlineSeatCorpsPolitique.Resoudre(seats, 4, 2, bodies);

            Assert.True(bodies[0].corpsGenere);
            Assert.Equal("chr_0a1b", bodies[0].characterId);
            // The empty loadout gets MotifSansCorps and cast 1. A generated body that cannot be
            // posed gets MotifReplaceParHash with cast 0 when built with 1, and
            // MotifCatalogueTropPetit when built with 0. In that last case the cast comes from
            // DepartDeriveDuHash of the hash, 3 and 2.
            Assert.Equal(OnlineSeatCorpsPolitique.MotifSansCorps, bodies[1].motif);
            Assert.Equal(1, bodies[1].castVisible);
            Assert.Equal(OnlineSeatCorpsPolitique.MotifReplaceParHash, bodies[2].motif);
            Assert.Equal(0, bodies[2].castVisible);
            Assert.Equal(OnlineSeatCorpsPolitique.MotifCatalogueTropPetit, bodies[3].motif);
            Assert.Equal(OnlineSeatCorpsPolitique.DepartDeriveDuHash(generated.PackageSha256, null, 3, 2), bodies[3].castVisible);

            var preload = new int[4];
            // The input {0, 1, 1, 0} yields two entries, 0 then 1, each listed once.
            int count = OnlineSeatCorpsPolitique.ReplisAPrecharger(bodies, 4, new[] { 0, 1, 1, 0 }, 2, preload);
            Assert.Equal(new[] { 0, 1 }, preload[..count]);
        }

        [Fact]
        public void BenchBotSeatsArmOnlyInDevelopmentForSeatsOfTheRosterThatNoBotHoldsYet()
        {
            // Null disables bench bots, and the token all is refused in Staging. In Development,
            // the padded, upper-case ALL arms all four seats as 0x0F.
            Assert.Equal(PlayableOnlineBenchBotSeatResolution.Disabled,
                PlayableOnlineBenchBotSeatPolicy.Resolve(null, DeploymentEnvironment.Staging, 4, out _));
            Assert.Equal(PlayableOnlineBenchBotSeatResolution.RefusedHostedProduction,
                PlayableOnlineBenchBotSeatPolicy.Resolve("all", DeploymentEnvironment.Staging, 4, out _));
            Assert.Equal(PlayableOnlineBenchBotSeatResolution.Armed,
                PlayableOnlineBenchBotSeatPolicy.Resolve(" ALL ", DeploymentEnvironment.Development, 4, out byte all));
            Assert.Equal(0x0F, all);
            // The hex mask 0x0a arms seats 1 and 3, and 16 is refused as an invalid mask for four
            // seats.
            Assert.Equal(PlayableOnlineBenchBotSeatResolution.Armed,
                PlayableOnlineBenchBotSeatPolicy.Resolve("0x0a", DeploymentEnvironment.Development, 4, out byte mask));
            Assert.Equal(PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask,
                PlayableOnlineBenchBotSeatPolicy.Resolve("16", DeploymentEnvironment.Development, 4, out _));

            // With seat 0 already a bot, the mask's seats 1 and 3 are added, 0x01 | 0x0A = 0x0B,
            // and those two become pending.
            Assert.True(PlayableOnlineBenchBotSeatPolicy.TryArm(4, mask, 0x01, 0x00, out byte bots, out byte pending));
            Assert.Equal(0x0B, bots);
            Assert.Equal(0x0A, pending);
            // When a masked seat already holds a bot, here 0x02, arming is refused as a whole and
            // the held mask comes back unchanged.
            Assert.False(PlayableOnlineBenchBotSeatPolicy.TryArm(4, mask, 0x02, 0x00, out bots, out _));
            Assert.Equal(0x02, bots);
        }
    }
}
