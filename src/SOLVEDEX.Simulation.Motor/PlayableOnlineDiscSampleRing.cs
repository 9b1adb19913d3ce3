/*
 * Keeps a bounded table of disc samples and turns it into a pose at any fractional render tick.
 * Each sample is keyed by tick, queue order and kind. Re-inserting the same key replaces that
 * entry in place. A new key takes the next slot in turn and overwrites whatever sample held that
 * slot, whatever its tick. TryGetBoundary collapses all samples at one tick into a single boundary
 * with a left side and a right side, and TryEvaluate interpolates between the nearest boundaries
 * around the render tick. InsertSnapshot first compares the new snapshot with the previous one and
 * may record a synthetic teleport, so that interpolation never smooths across a jump the disc
 * could not have made. HermiteFallbackCount and its set of counted segments persist until Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    // Bounded table of authority-tick disc samples, evaluated into poses at
    // fractional render ticks.
    public sealed class PlayableOnlineDiscSampleRing
    {
        /// <summary>
        /// Capacity used by the parameterless constructor, which is what the pool calls.
        /// </summary>
        public const int DefaultCapacity = 64;

        /// <summary>
        /// Ticks per second. A span of 6 ticks becomes a duration of 0.1, which scales Hermite
        /// tangents and bounds the reachable jump distance.
        /// </summary>
        private const float TickRate = 60f;
        /// <summary>
        /// Serves two purposes: it is the floor of the Hermite tolerance, and it is slack added to
        /// the largest reachable distance so exact-speed moves are not flagged.
        /// </summary>
        private const float PositionEpsilon = 0.001f;
        // Any unexplained cross-boundary displacement is bounded here by a
        // generous safety margin.
        private const float MaximumReachableSpeed = 256f;
        // Queue order reserved for a synthetic teleport.
        private const uint SyntheticJumpOrder = uint.MaxValue;

        /// <summary>
        /// Slot order says nothing about time, so every query scans the whole array. A default
        /// entry has Occupied false and counts as empty.
        /// </summary>
        private readonly Entry[] entries;
        /// <summary>
        /// Slot for the next new key, wrapping modulo capacity. In a 64-slot ring, the 65th
        /// distinct key overwrites slot 0 even if that slot holds a newer tick.
        /// </summary>
        private int nextWrite;
        /// <summary>
        /// Write stamp, pre-incremented on every insert or replacement, so a higher Sequence means
        /// written later. Stored stamps start at 1 after construction or Clear.
        /// </summary>
        private ulong nextSequence;
        /// <summary>
        /// Packed (leftTick, rightTick) ids of segments already counted, so a segment that falls
        /// back on every frame adds to HermiteFallbackCount only once.
        /// </summary>
        private readonly HashSet<ulong> countedFallbackSegments = new();

        public PlayableOnlineDiscSampleRing(int capacity = DefaultCapacity)
        {
            // Accepts only capacities from 4 to 256 inclusive.
            if (capacity < 4 || capacity > 256)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            entries = new Entry[capacity];
        }

        /// <summary>
        /// Number of distinct interpolation segments that fell back to the linear chord since
        /// construction or the last Clear.
        /// </summary>
        public int HermiteFallbackCount { get; private set; }

        /// <summary>
        /// Returns the ring to its freshly constructed state, including the fallback counter and
        /// its dedup set, so a pooled ring carries nothing over to its next renter.
        /// </summary>
        public void Clear()
        {
            Array.Clear(entries, 0, entries.Length);
            nextWrite = 0;
            nextSequence = 0;
            countedFallbackSegments.Clear();
            HermiteFallbackCount = 0;
        }

        // A full snapshot is the authoritative baseline for its tick. Before
        // recording it, a jump from the previous snapshot that cannot be
        // reached in the elapsed ticks is recorded as a synthetic teleport,
        // unless a teleport is already recorded in between.
        public void InsertSnapshot(uint tick, Vector2 position, Vector2 velocity)
        {
            // Runs before the snapshot is stored, and only snapshots at earlier ticks are
            // considered, so the new snapshot is judged against its predecessor. Any synthetic
            // teleport lands at this same tick with order uint.MaxValue.
            InsertFailClosedJumpIfNeeded(tick, position, velocity);
            // Snapshots always use order 0. A second snapshot for the same tick therefore replaces
            // the first. Both sides are equal because a snapshot carries no discontinuity.
            Insert(new PlayableOnlineDiscSample
            {
                Tick = tick,
                Order = 0,
                Kind = PlayableOnlineDiscSampleKind.Snapshot,
                Position = position,
                PositionRight = position,
                VelocityLeft = velocity,
                VelocityRight = velocity,
            });
        }

        /// <summary>
        /// Records a same-position event whose velocity may change across the tick, so VelocityLeft
        /// and VelocityRight can differ while both position sides are equal.
        /// </summary>
        public void InsertTransition(
            uint tick,
            uint order,
            PlayableOnlineDiscSampleKind kind,
            Vector2 position,
            Vector2 velocityLeft,
            Vector2 velocityRight
        )
        {
            // Order 0 and the Snapshot kind are kept for snapshots. A transition can therefore
            // never share a key with a snapshot or take its place.
            if (order == 0 || kind == PlayableOnlineDiscSampleKind.Snapshot)
            {
                throw new ArgumentException("A transition requires an event order and kind.");
            }
            Insert(new PlayableOnlineDiscSample
            {
                Tick = tick,
                Order = order,
                Kind = kind,
                Position = position,
                PositionRight = position,
                VelocityLeft = velocityLeft,
                VelocityRight = velocityRight,
            });
        }

        /// <summary>
        /// Records an event where both position and velocity jump across the tick. Only the
        /// Teleport kind is accepted.
        /// </summary>
        public void InsertDiscontinuity(
            uint tick,
            uint order,
            PlayableOnlineDiscSampleKind kind,
            Vector2 positionLeft,
            Vector2 positionRight,
            Vector2 velocityLeft,
            Vector2 velocityRight
        )
        {
            if (order == 0 || kind != PlayableOnlineDiscSampleKind.Teleport)
            {
                throw new ArgumentException("A dry discontinuity requires a teleport event order.");
            }
            Insert(new PlayableOnlineDiscSample
            {
                Tick = tick,
                Order = order,
                Kind = kind,
                Position = positionLeft,
                PositionRight = positionRight,
                VelocityLeft = velocityLeft,
                VelocityRight = velocityRight,
            });
        }

        /// <summary>
        /// Collapses every sample at one tick. If any non-snapshot sample exists, snapshots are
        /// ignored. The left side comes from the lowest-order transition. The right side comes from
        /// the highest-order Terminal, or else from the highest-order transition. Example: a
        /// Ricochet at order 2 and a Teleport at order 5 give PositionLeft and VelocityLeft from
        /// the ricochet, and PositionRight, VelocityRight and kind Teleport from the teleport. With
        /// only snapshots present, the most recently written one is used.
        /// </summary>
        public bool TryGetBoundary(uint tick, out PlayableOnlineDiscBoundary boundary)
        {
            boundary = default;
            Entry newestSnapshot = default;
            bool foundSnapshot = false;
            Entry firstTransition = default;
            Entry lastTransition = default;
            Entry terminal = default;
            bool foundTransition = false;
            bool foundTerminal = false;

            for (int index = 0; index < entries.Length; index++)
            {
                Entry entry = entries[index];
                if (!entry.Occupied || entry.Sample.Tick != tick)
                {
                    continue;
                }
                if (entry.Sample.Kind == PlayableOnlineDiscSampleKind.Snapshot)
                {
                    if (!foundSnapshot || entry.Sequence > newestSnapshot.Sequence)
                    {
                        newestSnapshot = entry;
                        foundSnapshot = true;
                    }
                    continue;
                }
                // On the first transition found, both branches fire, so first and last start as
                // the same entry.
                if (!foundTransition || entry.Sample.Order < firstTransition.Sample.Order)
                {
                    firstTransition = entry;
                }
                if (!foundTransition || entry.Sample.Order > lastTransition.Sample.Order)
                {
                    lastTransition = entry;
                }
                foundTransition = true;
                if (entry.Sample.Kind == PlayableOnlineDiscSampleKind.Terminal)
                {
                    if (!foundTerminal || entry.Sample.Order > terminal.Sample.Order)
                    {
                        terminal = entry;
                        foundTerminal = true;
                    }
                }
            }

            if (foundTransition)
            {
                // A Terminal wins over any later-ordered transition at the same tick, so the
                // boundary reports Terminal and the pose holds there.
                Entry pair = foundTerminal ? terminal : lastTransition;
                boundary = new PlayableOnlineDiscBoundary
                {
                    Tick = tick,
                    Kind = pair.Sample.Kind,
                    PositionLeft = firstTransition.Sample.Position,
                    PositionRight = pair.Sample.PositionRight,
                    VelocityLeft = firstTransition.Sample.VelocityLeft,
                    VelocityRight = pair.Sample.VelocityRight,
                    Terminal = foundTerminal,
                };
                return true;
            }
            // No sample of any kind at this tick.
            if (!foundSnapshot)
            {
                return false;
            }
            boundary = new PlayableOnlineDiscBoundary
            {
                Tick = tick,
                Kind = PlayableOnlineDiscSampleKind.Snapshot,
                PositionLeft = newestSnapshot.Sample.Position,
                PositionRight = newestSnapshot.Sample.PositionRight,
                VelocityLeft = newestSnapshot.Sample.VelocityLeft,
                VelocityRight = newestSnapshot.Sample.VelocityRight,
                Terminal = false,
            };
            return true;
        }

        // The earliest recorded Ricochet/Teleport boundary (including a
        // synthetic fail-closed jump) strictly after renderTick. Tie-broken on
        // the lowest queue order.
        public bool TryGetNextDiscontinuity(double renderTick, out uint tick, out uint order)
        {
            tick = 0;
            order = 0;
            bool found = false;
            for (int index = 0; index < entries.Length; index++)
            {
                Entry entry = entries[index];
                // Entries exactly at renderTick are skipped. With renderTick 10.0, a teleport at
                // tick 10 is not returned; with renderTick 9.5, it is.
                if (!entry.Occupied || entry.Sample.Tick <= renderTick)
                {
                    continue;
                }
                if (entry.Sample.Kind != PlayableOnlineDiscSampleKind.Ricochet &&
                    entry.Sample.Kind != PlayableOnlineDiscSampleKind.Teleport)
                {
                    continue;
                }
                if (!found || entry.Sample.Tick < tick ||
                    (entry.Sample.Tick == tick && entry.Sample.Order < order))
                {
                    tick = entry.Sample.Tick;
                    order = entry.Sample.Order;
                    found = true;
                }
            }
            return found;
        }

        // The earliest recorded boundary of the given kind strictly after
        // renderTick. Tie-broken on the lowest queue order.
        public bool TryGetNextTransition(
            double renderTick,
            PlayableOnlineDiscSampleKind kind,
            out uint tick,
            out uint order)
        {
            tick = 0;
            order = 0;
            bool found = false;
            for (int index = 0; index < entries.Length; index++)
            {
                Entry entry = entries[index];
                // The kind filter is exact, so asking for Snapshot returns the next snapshot tick
                // with its order 0.
                if (!entry.Occupied || entry.Sample.Kind != kind || entry.Sample.Tick <= renderTick)
                {
                    continue;
                }
                if (!found || entry.Sample.Tick < tick ||
                    (entry.Sample.Tick == tick && entry.Sample.Order < order))
                {
                    tick = entry.Sample.Tick;
                    order = entry.Sample.Order;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Takes the greatest occupied tick at or below renderTick as the left boundary and the
        /// smallest at or above it as the right boundary. Both are the same tick when renderTick is
        /// whole and sampled. Every sample kind counts when choosing these ticks.
        /// </summary>
        public bool TryEvaluate(double renderTick, out PlayableOnlineDiscSampledPose pose)
        {
            pose = default;
            bool hasLeft = false;
            bool hasRight = false;
            uint leftTick = 0;
            uint rightTick = 0;
            foreach (Entry entry in entries)
            {
                if (!entry.Occupied)
                {
                    continue;
                }
                uint entryTick = entry.Sample.Tick;
                if (entryTick <= renderTick && (!hasLeft || entryTick > leftTick))
                {
                    leftTick = entryTick;
                    hasLeft = true;
                }
                if (entryTick >= renderTick && (!hasRight || entryTick < rightTick))
                {
                    rightTick = entryTick;
                    hasRight = true;
                }
            }
            // A render tick before every stored sample yields no pose; nothing is extrapolated
            // backward.
            if (!hasLeft)
            {
                return false;
            }
            if (!TryGetBoundary(leftTick, out PlayableOnlineDiscBoundary left))
            {
                return false;
            }
            // Returns the left boundary's right side when the render tick lies within 1e-6 of it,
            // or when the disc has ended at that boundary, or when nothing later is recorded. The
            // pose then holds rather than extrapolating forward.
            if (Math.Abs(renderTick - leftTick) <= 0.000001 || left.Terminal || !hasRight)
            {
                pose = ExactPose(left);
                return true;
            }
            // If the right boundary cannot be built or does not lie after the left one, the pose
            // stays at the left boundary.
            if (!TryGetBoundary(rightTick, out PlayableOnlineDiscBoundary right) || rightTick <= leftTick)
            {
                pose = ExactPose(left);
                return true;
            }
            // A render tick within 1e-6 below the right tick snaps to the right boundary.
            if (Math.Abs(renderTick - rightTick) <= 0.000001)
            {
                pose = ExactPose(right);
                return true;
            }

            // Example: left tick 10, right tick 16, render tick 13 gives u = 0.5 and duration = 6
            // / 60 = 0.1.
            float u = Mathf.Clamp01((float)((renderTick - leftTick) / (rightTick - leftTick)));
            float duration = (float)(rightTick - leftTick) / TickRate;
            // Runs from the left boundary's right side to the right boundary's left side. A
            // teleport at either end is therefore honoured: the segment starts after the landing
            // and ends before the next departure.
            Vector2 position = EvaluateBoundedHermite(
                left.PositionRight,
                left.VelocityRight,
                right.PositionLeft,
                right.VelocityLeft,
                duration,
                u,
                out bool fallback);
            // On fallback, velocity is a straight blend of the two endpoint velocities rather than
            // the chord's slope. Otherwise it is the analytic derivative of the same cubic.
            Vector2 velocity = fallback
                ? Vector2.Lerp(left.VelocityRight, right.VelocityLeft, u)
                : EvaluateHermiteVelocity(
                    left.PositionRight,
                    left.VelocityRight,
                    right.PositionLeft,
                    right.VelocityLeft,
                    duration,
                    u);
            bool firstFallbackObservation = false;
            if (fallback)
            {
                // Ticks 10 and 16 pack to (10 << 32) | 16. HashSet.Add returns true only the first
                // time, so repeated frames on the segment are not recounted.
                ulong segmentId = ((ulong)leftTick << 32) | rightTick;
                firstFallbackObservation = countedFallbackSegments.Add(segmentId);
                if (firstFallbackObservation)
                {
                    HermiteFallbackCount++;
                }
            }
            // An interpolated pose is not on a boundary, so it reports the Snapshot kind, is not
            // exact and is not terminal. LeftTick and RightTick expose the segment.
            pose = new PlayableOnlineDiscSampledPose
            {
                Position = position,
                Velocity = velocity,
                SegmentVelocityLeft = left.VelocityRight,
                SegmentVelocityRight = right.VelocityLeft,
                LeftTick = leftTick,
                RightTick = rightTick,
                BoundaryKind = PlayableOnlineDiscSampleKind.Snapshot,
                ExactBoundary = false,
                Terminal = false,
                UsedHermite = !fallback,
                HermiteFallback = fallback,
                HermiteFallbackFirstObservation = firstFallbackObservation,
            };
            return true;
        }

        /// <summary>
        /// Builds a cubic Hermite curve whose tangents are velocity times duration. The linear
        /// chord is returned, and fallback is set, when the inputs or the result cannot be trusted
        /// to stay near the chord. At the clamped ends, the exact endpoint is returned without
        /// fallback.
        /// </summary>
        public static Vector2 EvaluateBoundedHermite(
            Vector2 position0,
            Vector2 velocity0,
            Vector2 position1,
            Vector2 velocity1,
            float duration,
            float u,
            out bool fallback
        )
        {
            u = Mathf.Clamp01(u);
            if (u <= 0)
            {
                fallback = false;
                return position0;
            }
            if (u >= 1)
            {
                fallback = false;
                return position1;
            }
            // A zero or negative duration, or any non-finite input, skips the cubic and uses the
            // chord.
            if (
                duration <= 0 ||
                !Finite(position0) ||
                !Finite(position1) ||
                !Finite(velocity0) ||
                !Finite(velocity1)
            )
            {
                fallback = true;
                return Vector2.Lerp(position0, position1, u);
            }

            // Standard Hermite basis, where h00 + h01 = 1. At u = 0.5 the weights are 0.5, 0.125,
            // 0.5 and -0.125.
            float u2 = u * u;
            float u3 = u2 * u;
            float h00 = 2 * u3 - 3 * u2 + 1;
            float h10 = u3 - 2 * u2 + u;
            float h01 = -2 * u3 + 3 * u2;
            float h11 = u3 - u2;
            Vector2 hermite = h00 * position0 + h10 * duration * velocity0 +
                              h01 * position1 + h11 * duration * velocity1;
            Vector2 linear = Vector2.Lerp(position0, position1, u);

            // Fall back to the linear chord when the cubic leaves the
            // endpoints' bounding box widened by the tolerance, or strays
            // from the chord by more than the tolerance.
            float chord = Vector2.Distance(position0, position1);
            // The tolerance is a quarter of the chord, capped at 0.5 and floored at the epsilon. A
            // chord of 1 gives 0.25, a chord of 4 gives 0.5 and a chord of 0 gives 0.001.
            float tolerance = Mathf.Max(PositionEpsilon, Mathf.Min(0.5f, chord * 0.25f));
            bool boundsRejected =
                hermite.x < Mathf.Min(position0.x, position1.x) - tolerance ||
                hermite.x > Mathf.Max(position0.x, position1.x) + tolerance ||
                hermite.y < Mathf.Min(position0.y, position1.y) - tolerance ||
                hermite.y > Mathf.Max(position0.y, position1.y) + tolerance;
            // Example: from (0,0) to (1,0) with duration 0.1 and end velocity 0, a start velocity
            // of (0,10) puts the midpoint at y = 0.125, which is within 0.25, so it is kept. A
            // start velocity of (0,40) gives y = 0.5, which falls outside the widened box, so the
            // chord is used.
            fallback = !Finite(hermite) || boundsRejected || Vector2.Distance(hermite, linear) > tolerance;
            return fallback ? linear : hermite;
        }

        /// <summary>
        /// Rejects non-finite values before touching any slot. A matching (tick, order, kind) key
        /// is then replaced in place; otherwise the sample goes into the nextWrite slot.
        /// </summary>
        private void Insert(PlayableOnlineDiscSample sample)
        {
            if (!Finite(sample.Position) || !Finite(sample.PositionRight) ||
                !Finite(sample.VelocityLeft) || !Finite(sample.VelocityRight))
            {
                throw new ArgumentException("Disc sample values must be finite.");
            }
            for (int index = 0; index < entries.Length; index++)
            {
                if (!entries[index].Occupied ||
                    entries[index].Sample.Tick != sample.Tick ||
                    entries[index].Sample.Order != sample.Order ||
                    entries[index].Sample.Kind != sample.Kind)
                {
                    continue;
                }
                // A replacement gets a fresh sequence but leaves nextWrite alone. Resending a
                // sample therefore never evicts another one.
                entries[index].Sample = sample;
                entries[index].Sequence = ++nextSequence;
                return;
            }
            entries[nextWrite] = new Entry
            {
                Occupied = true,
                Sequence = ++nextSequence,
                Sample = sample,
            };
            nextWrite = (nextWrite + 1) % entries.Length;
        }

        /// <summary>
        /// Records a synthetic teleport when the distance from the latest earlier snapshot exceeds
        /// what MaximumReachableSpeed allows in the elapsed ticks, unless a Teleport already covers
        /// that span.
        /// </summary>
        private void InsertFailClosedJumpIfNeeded(
            uint tick,
            Vector2 position,
            Vector2 velocity)
        {
            // Find the most recent Snapshot strictly before this tick.
            Entry priorRendezvous = default;
            bool foundPriorRendezvous = false;
            for (int index = 0; index < entries.Length; index++)
            {
                Entry entry = entries[index];
                if (!entry.Occupied ||
                    entry.Sample.Kind != PlayableOnlineDiscSampleKind.Snapshot)
                {
                    continue;
                }
                // Snapshots at or after this tick are ignored. A snapshot arriving out of order is
                // checked only against even older ones.
                if (entry.Sample.Tick >= tick)
                {
                    continue;
                }
                if (!foundPriorRendezvous ||
                    entry.Sample.Tick > priorRendezvous.Sample.Tick ||
                    (entry.Sample.Tick == priorRendezvous.Sample.Tick &&
                     entry.Sequence > priorRendezvous.Sequence))
                {
                    priorRendezvous = entry;
                    foundPriorRendezvous = true;
                }
            }
            // The first snapshot has nothing to compare against, so no jump is recorded.
            if (!foundPriorRendezvous)
            {
                return;
            }

            // A Teleport already recorded after that snapshot and up to this
            // tick (inclusive) explains the segment; no synthetic jump is needed.
            for (int index = 0; index < entries.Length; index++)
            {
                Entry entry = entries[index];
                if (!entry.Occupied ||
                    entry.Sample.Kind != PlayableOnlineDiscSampleKind.Teleport)
                {
                    continue;
                }
                // The covered span runs from just after the prior snapshot's tick up to and
                // including this tick. Any Teleport in it counts, including real ones and
                // synthetic ones.
                if (entry.Sample.Tick > priorRendezvous.Sample.Tick && entry.Sample.Tick <= tick)
                {
                    return;
                }
            }

            // The prior tick is strictly smaller, so the uint subtraction cannot wrap. Example:
            // ticks 100 to 106 give 0.1 seconds and a limit of 25.6 + 0.001 = 25.601.
            float elapsedSeconds = (tick - priorRendezvous.Sample.Tick) / TickRate;
            float maximumDistance = MaximumReachableSpeed * elapsedSeconds + PositionEpsilon;
            // Distance is measured from the prior snapshot's right-side position to the new
            // position.
            if (Vector2.Distance(priorRendezvous.Sample.PositionRight, position) <= maximumDistance)
            {
                return;
            }

            // The left side is the prior snapshot's state and the right side is the new one. With
            // the largest possible order it is the boundary's right side unless a Terminal shares
            // the tick. The segment leading here therefore ends at the old position, and the jump
            // shows only at this tick.
            Insert(new PlayableOnlineDiscSample
            {
                Tick = tick,
                Order = SyntheticJumpOrder,
                Kind = PlayableOnlineDiscSampleKind.Teleport,
                Position = priorRendezvous.Sample.PositionRight,
                PositionRight = position,
                VelocityLeft = priorRendezvous.Sample.VelocityRight,
                VelocityRight = velocity,
            });
        }

        /// <summary>
        /// Presents the post-boundary side as the pose. The pre-boundary velocity is kept in
        /// SegmentVelocityLeft, and both ticks equal the boundary tick.
        /// </summary>
        private static PlayableOnlineDiscSampledPose ExactPose(in PlayableOnlineDiscBoundary boundary)
        {
            return new PlayableOnlineDiscSampledPose
            {
                Position = boundary.PositionRight,
                Velocity = boundary.VelocityRight,
                SegmentVelocityLeft = boundary.VelocityLeft,
                SegmentVelocityRight = boundary.VelocityRight,
                LeftTick = boundary.Tick,
                RightTick = boundary.Tick,
                BoundaryKind = boundary.Kind,
                ExactBoundary = true,
                Terminal = boundary.Terminal,
                UsedHermite = false,
                HermiteFallback = false,
                HermiteFallbackFirstObservation = false,
            };
        }

        /// <summary>
        /// Differentiates the Hermite basis with respect to u, then divides by duration to get a
        /// rate per unit time. A zero or negative duration returns the end velocity.
        /// </summary>
        private static Vector2 EvaluateHermiteVelocity(
            Vector2 position0,
            Vector2 velocity0,
            Vector2 position1,
            Vector2 velocity1,
            float duration,
            float u
        )
        {
            if (duration <= 0f)
            {
                return velocity1;
            }
            float u2 = u * u;
            float dh00 = 6 * u2 - 6 * u;
            float dh10 = 3 * u2 - 4 * u + 1;
            float dh01 = -6 * u2 + 6 * u;
            float dh11 = 3 * u2 - 2 * u;
            return (dh00 * position0 + dh10 * duration * velocity0 +
                    dh01 * position1 + dh11 * duration * velocity1) / duration;
        }

        /// <summary>
        /// True when neither component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }

        /// <summary>
        /// One ring slot. Sequence orders writes, and Occupied separates a stored sample from an
        /// empty default slot.
        /// </summary>
        private struct Entry
        {
            public bool Occupied;
            public ulong Sequence;
            public PlayableOnlineDiscSample Sample;
        }
    }
}
