using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>The round's seeded randomness and the in-match view of each seat's rewards.</summary>
    [Collection("OnlineSeatStores")]
    public class RoundRandomTests
    {
        /// <summary>
        /// PercentageTrue must return false at 0 and true at 100 on every draw, checked over 1000
        /// draws. Two generators built from the same seed must then give the same sequence.
        /// </summary>
        [Fact]
        public void ZeroPercentNeverComesTrueAHundredAlwaysDoesAndASeedReplaysItsSequence()
        {
            var random = new PlayableOnlineRoundRandomV15(7u);
            for (int i = 0; i < 1000; i++)
            {
                Assert.False(random.PercentageTrue(0f));
                Assert.True(random.PercentageTrue(100f));
            }

            // Both generators are called in the same order, because each call moves the sequence
            // on. Reordering the calls on one side would break the equality checks even if the
            // seeding is correct.
            var first = new PlayableOnlineRoundRandomV15(42u);
            var second = new PlayableOnlineRoundRandomV15(42u);
            for (int i = 0; i < 100; i++)
            {
                Assert.Equal(first.PercentageTrue(50f), second.PercentageTrue(50f));
                int pick = first.Range(3, 9);
                Assert.Equal(pick, second.Range(3, 9));
                // The integer Range excludes its upper bound, so Range(3, 9) gives values from 3
                // to 8.
                Assert.InRange(pick, 3, 8);
                float value = first.Range(-1f, 1f);
                Assert.Equal(value, second.Range(-1f, 1f));
                Assert.InRange(value, -1f, 1f);
                Assert.Equal(first.Value(), second.Value());
            }
        }

        [Fact]
        public void InMatchRewardsReadEachSeatsStoresAndEmotesRunOnTheLocalSeatsWheel()
        {
            // These stores and the emote state are static, so each test clears them first. The
            // shared "OnlineSeatStores" collection stops them running in parallel.
            OnlineSeatApparences.Clear();
            OnlineSeatRecompenses.Clear();
            OnlineEmotes.Desactiver();
            // A seat with every slot empty, used to show that an empty boomerang slot reads as an
            // empty string.
            Assert.True(SeatAppearanceV27.TryCreate(0, 1u, null, null, null, SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Vide,
                SeatAppearanceSlotV27.Vide, SeatAppearanceSlotV27.Vide, out SeatAppearanceV27 bare, out string refus), refus);
            Assert.True(SeatAppearanceTests.Rewards().TryAvecLeDisque("disc.gold", out SeatRewardsV29 wheel, out refus), refus);
            var appearances = new[] { bare, SeatAppearanceTests.Appearance(2, 1, 3u) };
            OnlineSeatApparences.PublierDepuisLeBackend(appearances);
            // The rewards array runs parallel to the appearances. Seat 0 gets rewards with no
            // disc, and seat 1 gets the wheel that carries "disc.gold".
            OnlineSeatRecompenses.PublierDepuisLeBackend(appearances, new[] { SeatAppearanceTests.Rewards(), wheel });
            var played = new List<EmoteJoueeV29>();
            OnlineRecompensesEnPartie.EmoteJouee += played.Add;
            try
            {
                Assert.Same(wheel, OnlineRecompensesEnPartie.Recompenses(1));
                // The frisbee comes from the appearance's boomerang slot, not from the rewards.
                // Seat 2 was never published.
                Assert.Equal("boom.red", OnlineRecompensesEnPartie.Frisbee(1));
                Assert.Equal(string.Empty, OnlineRecompensesEnPartie.Frisbee(0));
                Assert.Equal(string.Empty, OnlineRecompensesEnPartie.Frisbee(2));
                Assert.True(OnlineRecompensesEnPartie.DisqueConnu(1));
                Assert.Equal("disc.gold", OnlineRecompensesEnPartie.SkinDeDisque(1));
                Assert.False(OnlineRecompensesEnPartie.DisqueConnu(0));
                Assert.Equal(string.Empty, OnlineRecompensesEnPartie.SkinDeDisque(2));

                // With no local seat there is no wheel, so an emote request is refused as out of
                // match.
                Assert.Null(OnlineRecompensesEnPartie.RoueLocale);
                // Slot 7 of the wheel built by Rewards() holds "emote.laugh".
                Assert.False(OnlineRecompensesEnPartie.DemanderEmote(7, out refus));
                Assert.Equal("hors-partie", refus);
                OnlineEmotes.Activer(1);
                Assert.Equal(1, OnlineRecompensesEnPartie.SiegeLocal);
                Assert.Same(wheel, OnlineRecompensesEnPartie.RoueLocale);
                Assert.True(OnlineRecompensesEnPartie.DemanderEmote(7, out refus), refus);
                // A second request right after an accepted one falls inside the cadence and is
                // refused.
                Assert.False(OnlineRecompensesEnPartie.DemanderEmote(7, out refus));
                Assert.Equal("delai", refus);
                // The 3 s cadence has just started on the real clock.
                Assert.InRange(OnlineRecompensesEnPartie.SecondesAvantProchaineEmote, 2.0, 3.0);

                // Only the broadcast made while the handler is attached reaches the list. The one
                // after unsubscribing must not.
                OnlineEmotes.RecevoirDiffusion(1, "emote.laugh", 10u, 0.0);
                OnlineRecompensesEnPartie.EmoteJouee -= played.Add;
                OnlineEmotes.RecevoirDiffusion(1, "emote.wave", 11u, 0.0);
                Assert.Equal("emote.laugh", Assert.Single(played).Cle);
            }
            finally
            {
                // The event is static, so the handler is removed again here in case an assertion
                // failed first. Removing a handler that is not attached does nothing.
                OnlineRecompensesEnPartie.EmoteJouee -= played.Add;
                OnlineEmotes.Desactiver();
                OnlineSeatApparences.Clear();
                OnlineSeatRecompenses.Clear();
            }
        }
    }
}
