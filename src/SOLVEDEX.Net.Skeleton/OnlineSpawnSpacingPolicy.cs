/*
 * Picks k spawn points out of n candidates so that points given to different camps are as far
 * apart as possible, by scoring every possible layout. TryChoose rounds positions to integer
 * centimetres and sorts them into a fixed order. It then walks every k-subset and, when several
 * slots share a camp, every way to split that subset among the camps. Consider ranks each layout
 * by its sorted cross-camp squared distances and keeps every layout tied for best. The two variant
 * arguments pick one tied layout and, when each slot has its own camp, rotate which slot gets
 * which point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Deterministic farthest/leximin spawn selection for an already equal-utility reachable class. No gameplay side effects.</summary>
    public static class OnlineSpawnSpacingPolicy
    {
        /// <summary>
        /// Upper bound on how many layouts TryChoose will score; a larger search returns false
        /// instead of running.
        /// </summary>
        public const int MaximumCandidates = 20000;
        /// <summary>
        /// camps holds one camp id per spawn slot, so its count is k, and result[s] receives the
        /// point index for slot s. Returns false on null input, k outside 1..n, a short result
        /// array, a non-finite point or too many layouts.
        /// </summary>
        public static bool TryChoose(IReadOnlyList<Vector2> points, IReadOnlyList<int> camps, int pairVariant, int campVariant, int[] result)
        {
            if (points == null || camps == null || result == null) return false;
            int n = points.Count, k = camps.Count;
            if (k < 1 || k > n || result.Length < k) return false;
            // Positions are compared as exact centimetre integers; no epsilon is involved in selection.
            var px = new long[n]; var py = new long[n];
            for (int i = 0; i < n; i++)
            {
                if (!IsFinite(points[i].x) || !IsFinite(points[i].y)) return false;
                px[i] = (long)Math.Round(points[i].x * 100.0); py[i] = (long)Math.Round(points[i].y * 100.0);
            }
            // canon lists point indices sorted by x, then y, then index, so subsets are enumerated
            // over positions rather than input order, and equal positions still keep a fixed
            // order.
            var canon = new int[n]; for (int i = 0; i < n; i++) canon[i] = i;
            Array.Sort(canon, (a, b) => { int c = px[a].CompareTo(px[b]); if (c != 0) return c; c = py[a].CompareTo(py[b]); return c == 0 ? a.CompareTo(b) : c; });
            var groups = new List<int>();
            for (int i = 0; i < k; i++) if (!groups.Contains(camps[i])) groups.Add(camps[i]);
            groups.Sort();
            // Balanced means every slot has its own camp, so every chosen pair is cross-camp and
            // no split among camps needs to be searched.
            bool balanced = groups.Count == k;
            var sizes = new int[groups.Count];
            for (int i = 0; i < k; i++) sizes[groups.IndexOf(camps[i])]++;
            // Layout count: for n = 5 points and camps {1, 1, 2}, C(5,3) = 10 subsets times
            // 3!/(2!·1!) = 3 splits gives 30; balanced input needs only C(n,k). A zero or negative
            // product is rejected along with an oversized one.
            long size = Binomial(n, k) * (balanced ? 1L : Multinomial(k, sizes));
            if (size <= 0 || size > MaximumCandidates) return false;
            var best = new List<int[]>(); long[] bestP = null, bestS = null; var subset = new int[k];
            for (int i = 0; i < k; i++) subset[i] = i;
            var groupOf = new int[n];
            // subset starts at {0..k-1} and NextCombination advances it in lexicographic order
            // until the last combination, so every k-subset of canon positions is visited once.
            do
            {
                if (balanced)
                {
                    for (int i = 0; i < n; i++) groupOf[i] = -1;
                    // Each chosen point is labelled with its subset position; the labels only need
                    // to differ, not to match camp ids.
                    for (int s = 0; s < k; s++) groupOf[canon[subset[s]]] = s;
                    Consider(groupOf, px, py, ref bestP, ref bestS, best, false);
                }
                else EnumerateLabelings(subset, canon, sizes, groupOf, px, py, ref bestP, ref bestS, best);
            } while (NextCombination(subset, n));
            if (best.Count == 0) return false;
            // Mod keeps a negative variant in range: campVariant = -1 with 3 tied layouts picks
            // index 2.
            var winner = best[Mod(campVariant, best.Count)];
            if (balanced)
            {
                var chosen = new List<int>(k);
                // Chosen points are collected in ascending input index and then rotated: with k =
                // 3 and pairVariant = 1, slots 0, 1, 2 get chosen[1], chosen[2], chosen[0].
                for (int i = 0; i < n; i++) if (winner[i] >= 0) chosen.Add(i);
                int shift = Mod(pairVariant, k);
                for (int i = 0; i < k; i++) result[i] = chosen[(i + shift) % k];
            }
            else
            {
                var seen = new int[groups.Count];
                for (int s = 0; s < k; s++)
                {
                    // Slot s takes the seen[group]-th point, in ascending input index, among those
                    // labelled with its camp's group, so slots that repeat a camp use up that
                    // group's points in order.
                    int group = groups.IndexOf(camps[s]); int rank = 0;
                    for (int j = 0; j < n; j++) if (winner[j] == group) { if (rank == seen[group]) { result[s] = j; break; } rank++; }
                    seen[group]++;
                }
            }
            return true;
        }

        /// <summary>Minimum distance between cross-camp pairs of the chosen points.</summary>
        public static float MinimumEnemyDistance(IReadOnlyList<Vector2> points, IReadOnlyList<int> camps, IReadOnlyList<int> chosenIndices)
        {
            // camps is indexed by position in chosenIndices, the same slot order TryChoose writes;
            // with no cross-camp pair the result stays positive infinity.
            float minimum = float.PositiveInfinity;
            for (int a = 0; a < chosenIndices.Count; a++) for (int b = a + 1; b < chosenIndices.Count; b++)
                    if (camps[a] != camps[b])
                    {
                        float d = Vector2.Distance(points[chosenIndices[a]], points[chosenIndices[b]]); if (d < minimum) minimum = d;
                    }

            return minimum;
        }
        /// <summary>
        /// groupOf is cleared first so that unchosen points stay -1 and Consider ignores them;
        /// Label then assigns the subset's points group by group.
        /// </summary>
        private static void EnumerateLabelings(int[] subset, int[] canon, int[] sizes, int[] groupOf, long[] qx, long[] qy, ref long[] bestPrimary, ref long[] bestSecondary, List<int[]> best)
        {
            var members = new int[subset.Length];
            for (int i = 0; i < subset.Length; i++) members[i] = canon[subset[i]];
            for (int i = 0; i < groupOf.Length; i++) groupOf[i] = -1;
            Label(members, new bool[members.Length], 0, sizes, groupOf, qx, qy, ref bestPrimary, ref bestSecondary, best);
        }
        private static void Label(int[] members, bool[] used, int group, int[] sizes, int[] groupOf, long[] qx, long[] qy,
            ref long[] bestPrimary, ref long[] bestSecondary, List<int[]> best)
        {
            // Every group has been filled, so groupOf is a complete labelling and can be scored.
            if (@group == sizes.Length)
            {
                Consider(groupOf, qx, qy, ref bestPrimary, ref bestSecondary, best, true);
                return;
            }

            var free = new List<int>();
            for (int i = 0; i < members.Length; i++) if (!used[i]) free.Add(i);
            int need = sizes[@group];
            var selection = new int[need];
            for (int i = 0; i < need; i++) selection[i] = i;
            // Chooses sizes[group] of the still-free members, recurses for the next group, then
            // clears the same entries so the next combination starts from the state it found.
            do
            {
                for (int i = 0; i < need; i++) { used[free[selection[i]]] = true; groupOf[members[free[selection[i]]]] = @group; }
                Label(members, used, @group + 1, sizes, groupOf, qx, qy, ref bestPrimary, ref bestSecondary, best);
                for (int i = 0; i < need; i++) { used[free[selection[i]]] = false; groupOf[members[free[selection[i]]]] = -1; }
            } while (NextCombination(selection, free.Count));
        }

        /// <summary>
        /// Higher is better under leximin: the sorted cross-camp squared distances are compared
        /// smallest first, so the layout whose closest enemy pair is farthest wins, and later
        /// entries break ties. With secondary set, equal cross lists fall back to all pairwise
        /// distances. A worse layout is dropped, a better one clears the tied set, and each kept
        /// layout is copied because groupOf is reused.
        /// </summary>
        private static void Consider(int[] groupOf, long[] qx, long[] qy, ref long[] bestPrimary, ref long[] bestSecondary, List<int[]> best, bool secondary)
        {
            var cross = new List<long>(); var all = new List<long>();
            for (int a = 0; a < groupOf.Length; a++) if (groupOf[a] >= 0) for (int b = a + 1; b < groupOf.Length; b++) if (groupOf[b] >= 0)
                    {
                        // Squared centimetre distances stay exact in long, so ties are found
                        // without rounding.
                        long x = qx[a] - qx[b], y = qy[a] - qy[b], squared = x * x + y * y;
                        all.Add(squared); if (groupOf[a] != groupOf[b]) cross.Add(squared);
                    }

            cross.Sort(); all.Sort();
            var primary = cross.ToArray(); var secondaryValues = secondary ? all.ToArray() : new long[0];
            // The first layout seen always becomes the best, so bestSecondary is never compared
            // while it is null.
            int comparison = bestPrimary == null ? 1 : CompareLeximin(primary, bestPrimary);
            if (comparison == 0) comparison = CompareLeximin(secondaryValues, bestSecondary);
            if (comparison < 0) return;
            if (comparison > 0) { best.Clear(); bestPrimary = primary; bestSecondary = secondaryValues; }
            var copy = new int[groupOf.Length]; Array.Copy(groupOf, copy, groupOf.Length); best.Add(copy);
        }

        private static int CompareLeximin(long[] a, long[] b)
        {
            // Compares ascending lists element by element; if one is a prefix of the other, the
            // longer ranks higher.
            int count = Math.Min(a.Length, b.Length); for (int i = 0; i < count; i++) { int c = a[i].CompareTo(b[i]); if (c != 0) return c; }

            return a.Length.CompareTo(b.Length);
        }
        private static bool NextCombination(int[] c, int n)
        {
            // Finds the rightmost entry that can still grow: for n = 4, {0,3} becomes {1,2}, while
            // {2,3} has no such entry, so false is returned.
            int k = c.Length, i = k - 1; while (i >= 0 && c[i] == n - k + i) i--;
            if (i < 0) return false;
            c[i]++; for (int j = i + 1; j < k; j++) c[j] = c[j - 1] + 1;
            return true;
        }
        /// <summary>
        /// Each division is exact because r equals C(n-k+i, i) after step i: C(5,2) runs 1 → 4 →
        /// 10.
        /// </summary>
        private static long Binomial(int n, int k) { if (k < 0 || k > n) return 0; long r = 1; for (int i = 1; i <= k; i++) r = r * (n - k + i) / i; return r; }
        private static long Multinomial(int n, int[] sizes) { long r = 1; int left = n; foreach (int s in sizes) { r *= Binomial(left, s); left -= s; } return r; }
        private static int Mod(int value, int modulus) { int r = value % modulus; return r < 0 ? r + modulus : r; }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
