/*
 * Checks the decisions taken while a match is set up, each through static calls on values built
 * inline. The map selection is migrated and repaired against the three-path Catalogue. A forced
 * level is matched by label or scene path, night rounds depend on map and seed, and spawn points
 * are chosen by spacing and team. Seat loading is summed into a Bilan whose Motif says why loading
 * ended, and a MATCH_START roster is adopted or refused with a named reason.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace SOLVEDEX.Tests
{
    /// <summary>Setting up a match: map and level choice, spawn spacing, seat loading, cosmetic slots and MATCH_START adoption.</summary>
    public class MatchSetupTests
    {
        private static readonly string[] Catalogue = { "Maps/A", "Maps/B", "Maps/C" };

        [Fact]
        public void ALegacyIndexSelectionMovesToPathsOnceAndDropsIndicesOutsideTheCatalogue()
        {
            // Index 1 gives Maps/B, 5 and -1 fall outside and are dropped, and 0 gives Maps/A; the
            // second 1 is a duplicate, counted neither as migrated nor as dropped, and the legacy
            // list ends empty.
            var legacy = new List<int> { 1, 5, -1, 0, 1 };
            var paths = new List<string>();
            Assert.True(CustomMapSelectionPolicy.MigrateLegacyIndexSelection(legacy, Catalogue, paths, out int migrated, out int dropped));
            Assert.Equal(new[] { "Maps/B", "Maps/A" }, paths);
            Assert.Equal(2, migrated);
            Assert.Equal(2, dropped);
            Assert.Empty(legacy);

            // With paths already present, a new legacy index 2 is cleared without being migrated,
            // yet the call still reports a change; an empty legacy list reports none.
            legacy.Add(2);
            Assert.True(CustomMapSelectionPolicy.MigrateLegacyIndexSelection(legacy, Catalogue, paths, out migrated, out dropped));
            Assert.Equal(new[] { "Maps/B", "Maps/A" }, paths);
            Assert.Equal(0, migrated);
            Assert.Empty(legacy);
            Assert.False(CustomMapSelectionPolicy.MigrateLegacyIndexSelection(legacy, Catalogue, paths, out _, out _));
        }

        [Fact]
        public void ARepairPrunesMissingMapsAndClearsASelectionThatHoldsEverySelectableMap()
        {
            var selection = new List<string> { "Maps/A", "Maps/Gone", "Maps/B" };
            // Maps/Gone is not in the catalogue and is pruned; a second repair finds nothing to
            // change and returns false.
            Assert.True(CustomMapSelectionPolicy.RepairSelection(selection, Catalogue, Catalogue, out int pruned, out bool reset));
            Assert.Equal(new[] { "Maps/A", "Maps/B" }, selection);
            Assert.Equal(1, pruned);
            Assert.False(reset);
            Assert.False(CustomMapSelectionPolicy.RepairSelection(selection, Catalogue, Catalogue, out pruned, out reset));

            selection.Add("Maps/C");
            // A selection holding all three catalogue maps is cleared and flagged as a reset
            // rather than kept.
            Assert.True(CustomMapSelectionPolicy.RepairSelection(selection, Catalogue, Catalogue, out pruned, out reset));
            Assert.True(reset);
            Assert.Empty(selection);

            // The rebuild ignoring the custom selection applies for a first argument of 0 but not
            // 1, and persisting needs both flags.
            Assert.True(CustomMapSelectionPolicy.ShouldRebuildIgnoringCustomSelection(0, true));
            Assert.False(CustomMapSelectionPolicy.ShouldRebuildIgnoringCustomSelection(1, true));
            Assert.True(CustomMapSelectionPolicy.ShouldPersistValidatedSelection(true, true));
            Assert.False(CustomMapSelectionPolicy.ShouldPersistValidatedSelection(true, false));
        }

        [Fact]
        public void AForcedLevelRequestIsTrimmedAndMatchesALabelOrAScenePathWhateverTheSlashesAndExtension()
        {
            // Surrounding spaces and quote marks are trimmed; a request made only of quotes
            // becomes null, and the length limit is inclusive.
            Assert.Equal("Forest", OnlineForcedLevelPolicy.NormalizeRequest("  ' Forest ' "));
            Assert.Null(OnlineForcedLevelPolicy.NormalizeRequest(" \"\" "));
            Assert.NotNull(OnlineForcedLevelPolicy.NormalizeRequest(new string('a', OnlineForcedLevelPolicy.MaximumRequestLength)));
            Assert.Null(OnlineForcedLevelPolicy.NormalizeRequest(new string('a', OnlineForcedLevelPolicy.MaximumRequestLength + 1)));

            // Label matching ignores case; path matching also treats backslashes as slashes and
            // ignores a .unity extension on either side, whatever its case.
            Assert.True(OnlineForcedLevelPolicy.Matches("forest", "Forest", null));
            Assert.True(OnlineForcedLevelPolicy.Matches(@"Assets\Levels\Forest", null, "Assets/Levels/Forest.unity"));
            Assert.True(OnlineForcedLevelPolicy.Matches("assets/levels/forest.UNITY", "Other", "Assets/Levels/Forest"));
            Assert.False(OnlineForcedLevelPolicy.Matches("Assets/Levels/Dunes", "Forest", "Assets/Levels/Forest.unity"));
            Assert.False(OnlineForcedLevelPolicy.Matches("Forest.unity", "Other", null));
            Assert.False(OnlineForcedLevelPolicy.Matches(null, "Forest", "Forest"));
        }

        [Fact]
        public void AboutHalfTheRoundsOfANightMapAreServedAtNightAndTheVerdictDependsOnTheMap()
        {
            // The two maps differ in index and in their fifth argument, and only the first one
            // ever yields a night round.
            var night = new CarteDuCatalogue(3, "forest", "Scenes/Forest", true, true, null, null);
            var day = new CarteDuCatalogue(4, "dunes", "Scenes/Dunes", true, false, null, null);
            int nights = 0, mapDiffers = 0;
            for (uint seed = 0; seed < 1000; seed++)
            {
                bool verdict = OnlineRoundAmbiencePolicy.IsNightRound(night, seed);
                // The map overload agrees with the overload given true and index 3, and changing
                // the index alone changes the verdict for some seeds.
                Assert.Equal(verdict, OnlineRoundAmbiencePolicy.IsNightRound(true, 3, seed));
                Assert.False(OnlineRoundAmbiencePolicy.IsNightRound(day, seed));
                if (verdict) nights++;
                if (verdict != OnlineRoundAmbiencePolicy.IsNightRound(true, 4, seed)) mapDiffers++;
            }
            // Over 1000 seeds, the night share must land between 40% and 60%; a null map is never
            // night.
            Assert.InRange(nights, 400, 600);
            Assert.True(mapDiffers > 0);
            Assert.False(OnlineRoundAmbiencePolicy.IsNightRound(null, 1u));
        }

        [Fact]
        public void FreeForAllSpawnsMaximiseTheSmallestGapsInOrderAndVariantsOnlyBreakTies()
        {
            // Triples from 0, 4, 10, 15: {0,10,15} and {4,10,15} share the smallest gap, 5; the next gap decides.
            var line = new[] { new Vector2(0f, 0f), new Vector2(4f, 0f), new Vector2(10f, 0f), new Vector2(15f, 0f) };
            var camps = new[] { 0, 1, 2 };
            var result = new int[3];
            // Points 0, 10, 15 have gaps of 10 and 5, while points 4, 10, 15 have gaps of 6 and 5;
            // the tie on 5 is broken by 10 over 6, giving indices 0, 2, 3.
            Assert.True(OnlineSpawnSpacingPolicy.TryChoose(line, camps, 0, 1, result));
            Assert.Equal(new[] { 0, 2, 3 }, result);
            // Swapping the last two arguments to 1 and 0 rotates the same three points across the
            // seats instead of choosing new ones.
            Assert.True(OnlineSpawnSpacingPolicy.TryChoose(line, camps, 1, 0, result));
            Assert.Equal(new[] { 2, 3, 0 }, result);

            // Any three corners of the square tie; the centre never wins.
            var square = new[] { new Vector2(0f, 0f), new Vector2(10f, 0f), new Vector2(0f, 10f), new Vector2(10f, 10f), new Vector2(5f, 5f) };
            var chosen = new HashSet<string>();
            for (int variant = 0; variant < 4; variant++)
            {
                Assert.True(OnlineSpawnSpacingPolicy.TryChoose(square, camps, 0, variant, result));
                Assert.DoesNotContain(4, result);
                var sorted = (int[])result.Clone();
                System.Array.Sort(sorted);
                chosen.Add(string.Join(",", sorted));
            }
            Assert.Equal(4, chosen.Count);
            var wrapped = new int[3];
            // Variant -1 gives the same triple as variant 3, the last one the loop left in result.
            Assert.True(OnlineSpawnSpacingPolicy.TryChoose(square, camps, 0, -1, wrapped));
            Assert.Equal(result, wrapped);
        }

        [Fact]
        public void TeamSpawnsKeepTeammatesTogetherAndAwayFromEnemiesAndImpossibleRequestsAreRefused()
        {
            // Camps alternate 0, 1, 0, 1 over points at x 0, 1, 10 and 11, so each team gets a
            // pair one unit apart, and the nearest enemy sits 9 away, from 1 to 10.
            var points = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(10f, 0f), new Vector2(11f, 0f) };
            var camps = new[] { 0, 1, 0, 1 };
            var result = new int[4];
            Assert.True(OnlineSpawnSpacingPolicy.TryChoose(points, camps, 0, 0, result));
            Assert.Equal(1f, System.Math.Abs(points[result[0]].x - points[result[2]].x));
            Assert.Equal(1f, System.Math.Abs(points[result[1]].x - points[result[3]].x));
            Assert.Equal(9f, OnlineSpawnSpacingPolicy.MinimumEnemyDistance(points, camps, result));

            // Five camps over four points, a result shorter than the camps, and a NaN coordinate
            // each make the choice fail.
            Assert.False(OnlineSpawnSpacingPolicy.TryChoose(points, new[] { 0, 1, 2, 3, 4 }, 0, 0, new int[5]));
            Assert.False(OnlineSpawnSpacingPolicy.TryChoose(points, camps, 0, 0, new int[3]));
            points[3] = new Vector2(float.NaN, 0f);
            Assert.False(OnlineSpawnSpacingPolicy.TryChoose(points, camps, 0, 0, result));
            var crowd = new Vector2[30];
            for (int i = 0; i < crowd.Length; i++) crowd[i] = new Vector2(i, 0f);
            // 30 choose 6 is far above the candidate cap.
            Assert.False(OnlineSpawnSpacingPolicy.TryChoose(crowd, new[] { 0, 1, 2, 3, 4, 5 }, 0, 0, new int[6]));
        }

        [Fact]
        public void SeatLoadingEndsWhenNothingIsInFlightOrWhenItsBoundedTimeRunsOut()
        {
            var states = new[]
            {
                OnlineSeatChargementPolitique.Etat.AucunCorpsAttendu, OnlineSeatChargementPolitique.Etat.Pret,
                OnlineSeatChargementPolitique.Etat.OctetsEnVol, OnlineSeatChargementPolitique.Etat.RefusDefinitif,
                OnlineSeatChargementPolitique.Etat.FabriqueEnVol, OnlineSeatChargementPolitique.Etat.Pret,
            };
            // Only the first five states count: four expect a body (all but AucunCorpsAttendu),
            // one is Pret, OctetsEnVol and FabriqueEnVol are in flight, and RefusDefinitif is the
            // single one counted in replis; the Pret at index 5 is ignored.
            OnlineSeatChargementPolitique.Bilan bilan = OnlineSeatChargementPolitique.Evaluer(states, 5);
            Assert.Equal((4, 1, 2, 1), (bilan.attendus, bilan.prets, bilan.enVol, bilan.replis));
            // While work is still in flight, the motif is empty until the bound is reported
            // exceeded.
            Assert.Equal(string.Empty, OnlineSeatChargementPolitique.Motif(bilan, false));
            Assert.Equal(OnlineSeatChargementPolitique.MotifBorneDepassee, OnlineSeatChargementPolitique.Motif(bilan, true));
            // Replacing both in-flight states with refusals leaves nothing in flight, so even an
            // exceeded bound reports MotifComplet; counting only the first state leaves no
            // expected body.
            states[2] = OnlineSeatChargementPolitique.Etat.FabriqueRefusee;
            states[4] = OnlineSeatChargementPolitique.Etat.RefusTemporaire;
            Assert.Equal(OnlineSeatChargementPolitique.MotifComplet, OnlineSeatChargementPolitique.Motif(OnlineSeatChargementPolitique.Evaluer(states, 5), true));
            Assert.Equal(OnlineSeatChargementPolitique.MotifAucunCorpsAttendu, OnlineSeatChargementPolitique.Motif(OnlineSeatChargementPolitique.Evaluer(states, 1), true));

            // A value of 15 against 20 comes back as 10, while 5 passes through; NaN yields the
            // production bound, and an infinite second argument gives 0.
            Assert.Equal(10.0, OnlineSeatChargementPolitique.BorneEffectiveSecondes(15.0, 20.0));
            Assert.Equal(5.0, OnlineSeatChargementPolitique.BorneEffectiveSecondes(5.0, 20.0));
            Assert.Equal(OnlineSeatChargementPolitique.BorneDeProductionSecondes, OnlineSeatChargementPolitique.BorneEffectiveSecondes(double.NaN, 100.0));
            Assert.Equal(0.0, OnlineSeatChargementPolitique.BorneEffectiveSecondes(5.0, double.PositiveInfinity));
            // Elapsed time equal to the bound (12.5 minus 10) already counts as expired, 12.4 does
            // not, and a NaN start is treated as expired.
            Assert.True(OnlineSeatChargementPolitique.Expiree(10.0, 12.5, 2.5));
            Assert.False(OnlineSeatChargementPolitique.Expiree(10.0, 12.4, 2.5));
            Assert.True(OnlineSeatChargementPolitique.Expiree(double.NaN, 12.4, 2.5));
        }

        [Fact]
        public void OnlyHatsGlassesAndShoesAreAdjustableAndEachSlotKeepsItsCanonicalRank()
        {
            foreach (string slot in CosmeticPlacementSlots.Reglables)
            {
                Assert.True(CosmeticPlacementSlots.EstReglable(slot));
            }
            // Boomerangs have a canonical index yet are not adjustable, and an unknown slot name
            // maps to -1.
            Assert.False(CosmeticPlacementSlots.EstReglable(CosmeticPlacementSlots.Boomerangs));
            Assert.False(CosmeticPlacementSlots.EstReglable("Hats"));
            Assert.Equal(SeatAppearanceV27.EmplacementChapeaux, CosmeticPlacementSlots.IndexCanonique(CosmeticPlacementSlots.Chapeaux));
            Assert.Equal(SeatAppearanceV27.EmplacementChaussures, CosmeticPlacementSlots.IndexCanonique(CosmeticPlacementSlots.Chaussures));
            Assert.Equal(SeatAppearanceV27.EmplacementBoomerangs, CosmeticPlacementSlots.IndexCanonique(CosmeticPlacementSlots.Boomerangs));
            Assert.Equal(-1, CosmeticPlacementSlots.IndexCanonique("capes"));
        }

        /// <summary>
        /// Builds six seats with only seats 0 and 1 assigned; the adoption tests vary the revision,
        /// seat 1's hat, the ready byte and the matchmade flag.
        /// </summary>
        private static PlayableOnlineCustomGameSnapshot Roster(uint revision, int hat, byte ready, bool matchmade = false)
        {
            return new PlayableOnlineCustomGameSnapshot(revision, 0, 5, new[] { 0, 1, -1, -1, -1, -1 }, new[] { 0, hat, 0, 0, 0, 0 },
                ready, 0x03, 0, PlayableOnlineCustomGameSnapshot.NoTeams, new int[6], 1, matchmade);
        }

        [Fact]
        public void AFrozenMatchStartIsAdoptedOnlyFromTheWaitingStateWithoutRollbackConflictOrAMissingLocalSeat()
        {
            PlayableOnlineCustomGameSnapshot cached = Roster(3u, 0, 0x03);
            // Null means adopt: either the same revision with identical content, or a newer
            // revision whose content differs from the cache.
            Assert.Null(OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(3u, 0, 0x03)));
            Assert.Null(OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(4u, 2, 0x03)));
            Assert.False(OnlineMatchStartAdoptionPolicy.DivergesFromCache(cached, Roster(3u, 0, 0x03)));
            Assert.True(OnlineMatchStartAdoptionPolicy.DivergesFromCache(cached, Roster(4u, 2, 0x03)));

            // Each refusal comes from one change: a clear first flag, a set second flag, slot 6
            // beyond six seats, a missing cache or payload, ready byte 0x01, revision 2 below 3, a
            // matchmade payload, changed content at revision 3, or seat 2, whose assignment is -1.
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedState, OnlineMatchStartAdoptionPolicy.Evaluate(false, false, 1, cached, cached));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedAlreadyConsumed, OnlineMatchStartAdoptionPolicy.Evaluate(true, true, 1, cached, cached));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedSlotUnassigned, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 6, cached, cached));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedRosterMissing, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, null, cached));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedPayloadMissing, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, null));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedNotFrozen, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(4u, 0, 0x01)));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedRevisionRollback, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(2u, 0, 0x03)));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedRegimeMismatch, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(3u, 0, 0x03, true)));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedRevisionContentConflict, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 1, cached, Roster(3u, 2, 0x03)));
            Assert.Equal(OnlineMatchStartAdoptionPolicy.RefusedSeatUnoccupied, OnlineMatchStartAdoptionPolicy.Evaluate(true, false, 2, cached, cached));

            Assert.True(OnlineMatchStartAdoptionPolicy.IsClientReadyForMatchStart(false, false, true, false, true));
            Assert.False(OnlineMatchStartAdoptionPolicy.IsClientReadyForMatchStart(false, false, false, true, true));
        }
    }
}
