/*
 * Exercises the server-side ledgers and static policies that settle a running match. The ack
 * publication ledger keeps per-seat published ack and applied ticks and changes its rule once a
 * seat is bot-controlled or given a persona clock. The freeze ledger counts freezes and releases.
 * The remaining policies are stateless functions, checked by their return values.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>Seat acknowledgements, time freezes and the end of a match, as the server and clients settle them.</summary>
    public class MatchFlowPolicyTests
    {
        [Fact]
        public void AHumanSeatPublishesItsSinkButNeverBacksAnAckOrAppliesAheadOfIt()
        {
            // Two seats is the smallest size the constructor accepts; one seat throws at the end
            // of the test.
            var ledger = new OnlineSeatAckPublicationLedger(2);
            Assert.True(ledger.TryPublish(0, true, 10u, 8u, out uint acked, out uint applied));
            Assert.Equal((10u, 8u), (acked, applied));

            // A lower ack is not published: the pair stays (10, 8) and the seat is flagged for
            // regression.
            Assert.True(ledger.TryPublish(0, true, 7u, 7u, out acked, out applied));
            Assert.Equal((10u, 8u), (acked, applied));
            Assert.True(ledger.HasObservedAckRegression(0));
            // With the second argument false, the offered 99 does not move the published ack.
            Assert.True(ledger.TryPublish(0, false, 99u, 99u, out acked, out _));
            Assert.Equal(10u, acked);
            // An applied tick of 13 ahead of an acked tick of 12 is refused outright, and the
            // published ack stays 10.
            Assert.False(ledger.TryPublish(0, true, 12u, 13u, out _, out _));
            Assert.Equal(10u, ledger.PublishedAckedInputTick(0));

            // Ticks compare across the wrap of a uint.
            Assert.True(ledger.TryPublish(1, true, uint.MaxValue, uint.MaxValue, out _, out _));
            // After uint.MaxValue, 2 counts as later, so it is published without a regression
            // flag.
            Assert.True(ledger.TryPublish(1, true, 2u, 1u, out acked, out _));
            Assert.Equal(2u, acked);
            Assert.False(ledger.HasObservedAckRegression(1));

            Assert.Throws<ArgumentOutOfRangeException>(() => ledger.PublishedAckedInputTick(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => new OnlineSeatAckPublicationLedger(1));
        }

        [Fact]
        public void ABotSeatAdvancesByItsPersonaClockOrOneTickAndAHumanReturnDropsTheClock()
        {
            var ledger = new OnlineSeatAckPublicationLedger(2);
            ledger.TryPublish(0, true, 10u, 8u, out _, out _);
            ledger.ObserveBotControlled(0);
            // Once the seat is bot-controlled, it ignores the offered 50 and advances one tick,
            // from 10 to 11, keeping applied at 8.
            Assert.True(ledger.TryPublish(0, true, 50u, 50u, out uint acked, out uint applied));
            Assert.Equal((11u, 8u), (acked, applied));

            // A connected bot publishes 20, and a later 15 leaves it at 20; seat 1, never marked
            // as a bot, is refused, and the bot event anchor reads back 20.
            Assert.True(ledger.TryPublishConnectedBot(0, 20u, out acked, out _));
            Assert.Equal(20u, acked);
            Assert.True(ledger.TryPublishConnectedBot(0, 15u, out acked, out _));
            Assert.Equal(20u, acked);
            Assert.False(ledger.TryPublishConnectedBot(1, 30u, out _, out _));
            Assert.True(ledger.TryResolveBotEventAnchor(0, out uint anchor));
            Assert.Equal(20u, anchor);
            Assert.False(ledger.TryResolveBotEventAnchor(1, out _));

            // With a persona clock, the published ack is the clock's NextAck from 20 at server
            // tick 1005; advancing the bot action anchor then adds one tick.
            ledger.UsePersonaInputClock(0, new PersonaInputClock(7u, 1000u));
            ledger.ObserveServerTick(1005u);
            Assert.True(ledger.TryPublish(0, false, 0u, 0u, out acked, out _));
            Assert.Equal(new PersonaInputClock(7u, 1000u).NextAck(20u, 1005u), acked);
            ledger.AdvanceBotActionAnchor(0, 2000u);
            Assert.Equal(acked + 1u, ledger.PublishedAckedInputTick(0));

            ledger.ObserveHumanRestored(0);
            Assert.False(ledger.IsBotControlled(0));
            Assert.False(ledger.HasPersonaInputClock(0));
        }

        [Fact]
        public void AFreezeReleaseIsTakenOnceAndEachFreezeCountsItsOwnPurgedMoves()
        {
            var ledger = new OnlineServerFreezeLedger();
            // Entering a freeze returns false; only the step out of a freeze returns true.
            Assert.False(ledger.ObserveFreezeActive(true));
            ledger.NotePurgedMoves(3);
            // The negative count is ignored, so 3 and 2 sum to 5.
            ledger.NotePurgedMoves(-2);
            ledger.NotePurgedMoves(2);
            Assert.Equal(5, ledger.LastFreezePurgedMoves);
            Assert.False(ledger.ObserveFreezeActive(true));

            Assert.True(ledger.ObserveFreezeActive(false));
            Assert.False(ledger.ObserveFreezeActive(false));
            uint seen = 0u;
            // The first take updates seen, so a second take with the same value finds nothing new.
            Assert.True(ledger.TryTakeRelease(ref seen));
            Assert.False(ledger.TryTakeRelease(ref seen));

            ledger.ObserveFreezeActive(true);
            Assert.Equal(0, ledger.LastFreezePurgedMoves);
            ledger.Reset();
            Assert.False(ledger.FreezeActive);
            Assert.Equal(0u, ledger.ReleaseGeneration);
        }

        [Fact]
        public void TheServerFreezesOnItsOwnSourceAndAClientMirrorsTimeEffectsOnlyWhenAllowedSaveTheFinalKill()
        {
            Assert.True(OnlineServerFreezePolicy.ShouldApplyFreeze(true, true, false));
            Assert.False(OnlineServerFreezePolicy.ShouldApplyFreeze(true, false, true));
            Assert.True(OnlineServerFreezePolicy.ShouldApplyFreeze(false, false, true));

            Assert.False(OnlineTimeEffectsPolicy.DefaultOnlineTimeEffectsEnabled);
            Assert.True(OnlineTimeEffectsPolicy.ShouldMirrorEventTimeEffect(false, false, false));
            Assert.False(OnlineTimeEffectsPolicy.ShouldMirrorEventTimeEffect(true, false, true));
            Assert.False(OnlineTimeEffectsPolicy.ShouldMirrorEventTimeEffect(true, true, false));
            Assert.True(OnlineTimeEffectsPolicy.ShouldMirrorEventTimeEffect(true, true, true));

            // With the same three flags, the last argument decides: 1 is mirrored, while 2 and -1
            // are not; with every flag true, 2 is mirrored as well.
            Assert.True(OnlineTimeEffectsPolicy.ShouldMirrorDeathTimeEffect(true, false, false, 1));
            Assert.False(OnlineTimeEffectsPolicy.ShouldMirrorDeathTimeEffect(true, false, false, 2));
            Assert.False(OnlineTimeEffectsPolicy.ShouldMirrorDeathTimeEffect(true, false, false, -1));
            Assert.True(OnlineTimeEffectsPolicy.ShouldMirrorDeathTimeEffect(true, true, true, 2));
        }

        [Fact]
        public void TiedNetScoresShareARankAndTheNextScoreTakesItsOrdinal()
        {
            // Scores 5, 9, 5, 2: 9 ranks 1, both 5s share rank 2, and 2 takes rank 4 because three
            // scores sit above it.
            Assert.Equal(new[] { 2, 1, 2, 4 }, OnlineMatchRankPolicy.RanksFromNetScores(new[] { 5, 9, 5, 2 }));
            Assert.Equal(new[] { 1, 1 }, OnlineMatchRankPolicy.RanksFromNetScores(new[] { -1, -1 }));
            Assert.Throws<ArgumentException>(() => OnlineMatchRankPolicy.RanksFromNetScores(new[] { 3 }));
            Assert.Throws<ArgumentException>(() => OnlineMatchRankPolicy.RanksFromNetScores(null));
        }

        [Fact]
        public void KillsInQuickSuccessionAlertAndAStaleEventASelfKillOrALapsedWindowDoNot()
        {
            // Four seats and a two-second window between consecutive kills: 10, 11, 12.5 and 14
            // each fall within two seconds of the one before, so the chain reaches four although
            // 14 is four seconds after 10.
            var ledger = new OnlineMultiKillLedger(4, 2f);
            Assert.Equal(OnlineMultiKillLedger.Alert.None, ledger.ObserveKill(1u, 0, 1, 10f));
            Assert.Equal(OnlineMultiKillLedger.Alert.DoubleKill, ledger.ObserveKill(2u, 0, 2, 11f));
            Assert.Equal(OnlineMultiKillLedger.Alert.TripleKill, ledger.ObserveKill(3u, 0, 3, 12.5f));
            Assert.Equal(OnlineMultiKillLedger.Alert.MultiKill, ledger.ObserveKill(4u, 0, 1, 14f));
            // A repeated event id 4 and a kill of the killer's own seat 0 are ignored, leaving the
            // count at 4.
            Assert.Equal(OnlineMultiKillLedger.Alert.None, ledger.ObserveKill(4u, 0, 2, 14.1f));
            Assert.Equal(OnlineMultiKillLedger.Alert.None, ledger.ObserveKill(5u, 0, 0, 14.2f));
            Assert.Equal(4, ledger.RecentKills(0));

            // At 16.5, 2.5 seconds have passed since 14, which is past the window, so the chain
            // restarts at 1.
            Assert.Equal(OnlineMultiKillLedger.Alert.None, ledger.ObserveKill(6u, 0, 1, 16.5f));
            Assert.Equal(1, ledger.RecentKills(0));
            // Two kills that both carry event id 0 count for seat 2 and reach a double kill.
            Assert.Equal(OnlineMultiKillLedger.Alert.None, ledger.ObserveKill(0u, 2, 1, 20f));
            Assert.Equal(OnlineMultiKillLedger.Alert.DoubleKill, ledger.ObserveKill(0u, 2, 1, 20.5f));
            ledger.ResetRound();
            Assert.Equal(0, ledger.RecentKills(2));

            // Seat 4 is outside four seats, and the constructor rejects both a zero window and
            // seven seats.
            Assert.Throws<ArgumentOutOfRangeException>(() => ledger.RecentKills(4));
            Assert.Throws<ArgumentOutOfRangeException>(() => new OnlineMultiKillLedger(4, 0f));
            Assert.Throws<ArgumentOutOfRangeException>(() => new OnlineMultiKillLedger(7, 2f));
        }

        [Fact]
        public void AQueueRematchArmsOnlyForAFullReadyHumanTableAndPersonasLeaveWithinTheirWindow()
        {
            // With three seats, extra bits above seat 2 in the first mask are allowed, a missing
            // seat bit in either of the first two masks refuses, and each tested bit in the last
            // three masks refuses.
            Assert.True(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b111, 0b111, 0, 0, 0));
            Assert.True(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b1111, 0b111, 0, 0, 0));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b111, 0b011, 0, 0, 0));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b101, 0b111, 0, 0, 0));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b111, 0b111, 0b100, 0, 0));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b111, 0b111, 0, 0b001, 0));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(3, 0b111, 0b111, 0, 0, 0b010));
            Assert.False(OnlineQueueRematchPolicy.CanArmQueueRematch(7, 0xff, 0xff, 0, 0, 0));

            // 0.5 yields 7.5 seconds; NaN and -1 clamp to the earliest delay, and 2 clamps to the
            // latest.
            Assert.Equal(7.5, OnlineQueueRematchPolicy.PersonaDepartureDelaySeconds(0.5f));
            Assert.Equal(OnlineQueueRematchPolicy.PersonaDepartureEarliestSeconds, OnlineQueueRematchPolicy.PersonaDepartureDelaySeconds(float.NaN));
            Assert.Equal(OnlineQueueRematchPolicy.PersonaDepartureLatestSeconds, OnlineQueueRematchPolicy.PersonaDepartureDelaySeconds(2f));
            Assert.Equal(OnlineQueueRematchPolicy.PersonaDepartureEarliestSeconds, OnlineQueueRematchPolicy.PersonaDepartureDelaySeconds(-1f));

            Assert.True(OnlineQueueRematchPolicy.ShouldCloseOnDeparture(true, true));
            Assert.False(OnlineQueueRematchPolicy.ShouldCloseOnDeparture(true, false));
            Assert.False(OnlineQueueRematchPolicy.ShouldCloseOnDeparture(false, true));
        }
    }
}
