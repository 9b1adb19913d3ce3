/*
 * Buffers per-tick move inputs in a fixed ring of 16 and hands them out one per TryConsume call,
 * in tick order. Consumption waits until the buffer holds the priming depth, then runs until it
 * empties; running dry counts as a starvation and disarms it again. Each consume first trims
 * depth: anything beyond ResyncDepth is cut, in non-Historique modes by dropping repeated moves
 * first, and depth held above the decay target for a window of consumes is drained according to
 * the drain mode. The optional observer hears about enqueues, drops, starvations and consumes, and
 * holeSinceSnapshot records tick gaps until AcknowledgeSnapshot clears it.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public sealed class PlayerMotorInputConsumptionQueue
    {
        public const int Capacity = 16;
        public const int ResyncDepth = 10;
        public const int PrimingDepth = 2;
        public const int DecayDepthTarget = 3;
        public const int DecayWindowTicks = 120;
        public const int DrainWindowTicks = 30;
        public const float DrainRepeatTolerance = 0.023622047f;
        public const int DrainMinimumRunTicks = 4;
        public const int MinimumPrimingDepth = 1;

        /// <summary>
        /// One buffered tick. DropRepeats never removes an entry whose carriesAction is set, but
        /// overflow, resync and Historique decay still drop it by position.
        /// </summary>
        struct Entry
        {
            public uint tick;
            public Vector2 move;
            public bool carriesAction;
        }

        /// <summary>
        /// Ring buffer: the oldest entry sits at head and the newest at (head + count - 1) %
        /// Capacity.
        /// </summary>
        readonly Entry[] entries = new Entry[Capacity];
        int head;
        int count;
        int primingDepth = PrimingDepth;
        PlayerMotorInputDrainMode drainMode = PlayerMotorInputDrainMode.Historique;
        int drainWindowTicks = DrainWindowTicks;
        long starvationCount;
        uint lastEnqueuedTick;
        uint lastConsumedTick;
        bool hasEnqueued;
        bool hasConsumed;
        bool armed;
        bool holeSinceSnapshot;
        /// <summary>
        /// Number of consecutive consumes with depth above the decay target; it is reset when depth
        /// falls to the target, when a drain fires, on starvation and on any setting change.
        /// </summary>
        int decayWindowProgress;
        /// <summary>
        /// Lowest depth seen in the current decay window; int.MaxValue means nothing has been
        /// recorded yet.
        /// </summary>
        int decayWindowMinimumDepth = int.MaxValue;
        Vector2 lastConsumedMove;
        /// <summary>
        /// Length of the run of near-equal moves that ends at the last consumed entry; RunLength
        /// adds it when the buffered head continues that run.
        /// </summary>
        int consumedRunTicks;

        public int Count => count;
        public IPlayerMotorInputQueueObserver Observer { get; set; }
        public bool IsArmed => armed;
        public bool HasConsumed => hasConsumed;
        public uint LastConsumedTick => hasConsumed ? lastConsumedTick : 0u;
        public bool HoleSinceSnapshot => holeSinceSnapshot;
        public int CurrentPrimingDepth => primingDepth;
        /// <summary>
        /// Fraicheur drains down to the priming depth, and the other modes keep one extra entry, so
        /// the target is 3 at the default priming depth of 2.
        /// </summary>
        public int CurrentDecayDepthTarget => drainMode == PlayerMotorInputDrainMode.Fraicheur
            ? primingDepth : primingDepth + 1;
        public PlayerMotorInputDrainMode DrainMode => drainMode;
        /// <summary>
        /// Number of consumes a depth excess must last before a drain: 120 for Historique, every
        /// consume for Fraicheur, and the configurable window for Rapide.
        /// </summary>
        public int CurrentDecayWindowTicks => drainMode switch
        {
            PlayerMotorInputDrainMode.Historique => DecayWindowTicks,
            PlayerMotorInputDrainMode.Fraicheur => 1,
            _ => drainWindowTicks,
        };

        public bool SetDrainMode(PlayerMotorInputDrainMode mode)
        {
            if (mode != PlayerMotorInputDrainMode.Rapide
                && mode != PlayerMotorInputDrainMode.Historique
                && mode != PlayerMotorInputDrainMode.Fraicheur)
                throw new System.ArgumentOutOfRangeException(nameof(mode));
            // Changing a setting restarts the decay window, so depth counted against the old
            // target or window is not carried over.
            if (mode == drainMode) return false;
            drainMode = mode;
            decayWindowProgress = 0;
            decayWindowMinimumDepth = int.MaxValue;
            return true;
        }

        public bool SetDrainWindowTicks(int windowTicks)
        {
            // Clamped to 1..DecayWindowTicks, so 0 becomes 1 and 500 becomes 120.
            int clamped = windowTicks < 1
                ? 1 : (windowTicks > DecayWindowTicks ? DecayWindowTicks : windowTicks);
            if (clamped == drainWindowTicks) return false;
            drainWindowTicks = clamped;
            decayWindowProgress = 0;
            decayWindowMinimumDepth = int.MaxValue;
            return true;
        }

        public long StarvationCount => starvationCount;

        public bool SetPrimingDepth(int depth)
        {
            // Clamped to MinimumPrimingDepth..PrimingDepth, which allows only 1 or 2.
            int clamped = depth < MinimumPrimingDepth ? MinimumPrimingDepth
                : depth > PrimingDepth ? PrimingDepth : depth;
            if (clamped == primingDepth) return false;
            primingDepth = clamped;
            decayWindowProgress = 0;
            decayWindowMinimumDepth = int.MaxValue;
            return true;
        }

        public void Enqueue(uint tick, Vector2 move) => Enqueue(tick, move, false);

        public void Enqueue(uint tick, Vector2 move, bool carriesAction)
        {
            // Ticks must be nonzero and strictly increasing. Zero is excluded because Seed and
            // LastConsumedTick use 0 to mean none.
            if (tick == 0u || (hasEnqueued && tick <= lastEnqueuedTick))
                throw new System.ArgumentOutOfRangeException(nameof(tick));
            lastEnqueuedTick = tick;
            hasEnqueued = true;
            // When the buffer is full, the oldest entry is discarded to make room, so the newest
            // input is always kept.
            if (count == Capacity)
            {
                head = (head + 1) % Capacity;
                count--;
                Observer?.OnInputDropped(PlayerMotorInputDropCause.Overflow, 1);
            }
            entries[(head + count) % Capacity] = new Entry
            {
                tick = tick,
                move = move,
                carriesAction = carriesAction,
            };
            count++;
            Observer?.OnInputEnqueued(tick);
        }

        public bool TryConsume(out uint tick, out Vector2 move)
        {
            tick = 0u;
            move = Vector2.zero;
            // An unarmed queue refuses to consume until it holds primingDepth entries; once armed,
            // it keeps consuming until it is empty.
            if (!armed)
            {
                if (count < primingDepth) return false;
                armed = true;
            }
            // On running dry, a gap is flagged if anything was consumed before, the queue disarms
            // so priming must happen again, and the decay window resets.
            if (count == 0)
            {
                if (hasConsumed) holeSinceSnapshot = true;
                armed = false;
                decayWindowProgress = 0;
                decayWindowMinimumDepth = int.MaxValue;
                starvationCount++;
                Observer?.OnInputStarved();
                return false;
            }
            int resynced = 0;
            // Non-Historique modes first try removing repeated moves, so distinct inputs survive;
            // for example, a count of 13 asks DropRepeats for 3.
            if (count > ResyncDepth && drainMode != PlayerMotorInputDrainMode.Historique)
            {
                int skipped = DropRepeats(count - ResyncDepth);
                if (skipped > 0)
                    Observer?.OnInputDropped(PlayerMotorInputDropCause.Repetition, skipped);
            }
            // Whatever DropRepeats could not remove is dropped from the oldest end until the depth
            // equals ResyncDepth.
            while (count > ResyncDepth)
            {
                head = (head + 1) % Capacity;
                count--;
                resynced++;
            }
            if (resynced > 0)
                Observer?.OnInputDropped(PlayerMotorInputDropCause.Resync, resynced);
            int target = CurrentDecayDepthTarget;
            // Decay applies only after the depth has stayed above the target for
            // CurrentDecayWindowTicks consecutive consumes.
            if (count > target)
            {
                decayWindowProgress++;
                if (count < decayWindowMinimumDepth) decayWindowMinimumDepth = count;
                if (decayWindowProgress >= CurrentDecayWindowTicks)
                {
                    // Historique drops a single oldest entry per window. The other modes ask for
                    // repeats down to the lowest depth seen in the window; for example, a minimum
                    // of 6 against a target of 3 asks for 3.
                    int excess = drainMode == PlayerMotorInputDrainMode.Historique
                        ? 1 : decayWindowMinimumDepth - target;
                    int removed = drainMode == PlayerMotorInputDrainMode.Historique
                        ? DropOldest(excess)
                        : DropRepeats(excess);
                    decayWindowProgress = 0;
                    decayWindowMinimumDepth = int.MaxValue;
                    if (removed > 0)
                        Observer?.OnInputDropped(
                            drainMode == PlayerMotorInputDrainMode.Historique
                                ? PlayerMotorInputDropCause.Decay
                                : PlayerMotorInputDropCause.Repetition,
                            removed);
                }
            }
            else
            {
                decayWindowProgress = 0;
                decayWindowMinimumDepth = int.MaxValue;
            }
            // Pop the head; depthBeforePop, the depth including this entry, is what the observer
            // receives.
            Entry entry = entries[head];
            int depthBeforePop = count;
            head = (head + 1) % Capacity;
            count--;
            // A consumed tick that is not exactly one past the previous one means inputs were
            // skipped or dropped, for example 41 after 39.
            if (hasConsumed && entry.tick != lastConsumedTick + 1u) holeSinceSnapshot = true;
            // The run grows only when the new move lies within DrainRepeatTolerance of the last
            // consumed move on both axes; otherwise it restarts at 1.
            consumedRunTicks = hasConsumed && consumedRunTicks > 0
                && IsRepeat(lastConsumedMove, entry.move) ? consumedRunTicks + 1 : 1;
            lastConsumedMove = entry.move;
            lastConsumedTick = entry.tick;
            hasConsumed = true;
            tick = entry.tick;
            move = entry.move;
            Observer?.OnInputConsumed(entry.tick, depthBeforePop);
            return true;
        }

        int DropOldest(int wanted)
        {
            for (int i = 0; i < wanted; i++)
            {
                head = (head + 1) % Capacity;
                count--;
            }
            return wanted;
        }

        /// <summary>
        /// Scans from the oldest entry and removes an entry that carries no action, matches its
        /// next neighbour and belongs to a run of at least DrainMinimumRunTicks. Later entries
        /// shift down one slot, so the same index is checked again against its new neighbour. The
        /// newest entry is never removed, and the count returned may be less than wanted.
        /// </summary>
        int DropRepeats(int wanted)
        {
            int removed = 0;
            int index = 0;
            while (removed < wanted && index < count - 1)
            {
                int currentIndex = (head + index) % Capacity;
                int followingIndex = (head + index + 1) % Capacity;
                if (!entries[currentIndex].carriesAction
                    && IsRepeat(entries[currentIndex].move, entries[followingIndex].move)
                    && RunLength(index) >= DrainMinimumRunTicks)
                {
                    for (int shift = index; shift < count - 1; shift++)
                        entries[(head + shift) % Capacity] = entries[(head + shift + 1) % Capacity];
                    count--;
                    removed++;
                }
                else
                {
                    index++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Walks left and right from position while neighbours repeat, to measure the buffered run.
        /// If that run reaches the head and the head repeats the last consumed move, the consumed
        /// run is added; for example, 2 buffered repeats after a consumed run of 3 give 5, which
        /// meets the minimum of 4.
        /// </summary>
        int RunLength(int position)
        {
            int low = position;
            while (low > 0
                && IsRepeat(entries[(head + low - 1) % Capacity].move, entries[(head + low) % Capacity].move))
                low--;
            int high = position;
            while (high < count - 1
                && IsRepeat(entries[(head + high) % Capacity].move, entries[(head + high + 1) % Capacity].move))
                high++;
            int length = high - low + 1;
            if (low == 0 && consumedRunTicks > 0
                && IsRepeat(lastConsumedMove, entries[head].move))
                length += consumedRunTicks;
            return length;
        }

        /// <summary>
        /// Inclusive per-axis box test, not a distance test.
        /// </summary>
        public static bool IsRepeat(Vector2 move, Vector2 following) =>
            Mathf.Abs(move.x - following.x) <= DrainRepeatTolerance
            && Mathf.Abs(move.y - following.y) <= DrainRepeatTolerance;

        /// <summary>
        /// The gap flag is set again by the next non-consecutive consume or by a starvation after a
        /// consume.
        /// </summary>
        public void AcknowledgeSnapshot() => holeSinceSnapshot = false;

        /// <summary>
        /// Empties and disarms the buffer but keeps tick history, the gap flag, priming depth,
        /// drain settings and the starvation count, so tick ordering still applies to later
        /// enqueues.
        /// </summary>
        public void Clear()
        {
            head = 0;
            count = 0;
            armed = false;
            decayWindowProgress = 0;
            decayWindowMinimumDepth = int.MaxValue;
            consumedRunTicks = 0;
        }

        /// <summary>
        /// Also forgets tick history and restores the default priming depth and the starvation
        /// count; the drain mode and window are kept.
        /// </summary>
        public void Reset()
        {
            Clear();
            lastEnqueuedTick = 0u;
            lastConsumedTick = 0u;
            hasEnqueued = false;
            hasConsumed = false;
            holeSinceSnapshot = false;
            primingDepth = PrimingDepth;
            starvationCount = 0L;
        }

        /// <summary>
        /// Resumes numbering from the given ticks, where zero means none: after Seed(0, 0) any
        /// nonzero tick may be enqueued, and the first consume is not checked for a gap.
        /// </summary>
        public void Seed(uint lastEnqueued, uint lastConsumed)
        {
            Clear();
            lastEnqueuedTick = lastEnqueued;
            hasEnqueued = lastEnqueued != 0u;
            lastConsumedTick = lastConsumed;
            hasConsumed = lastConsumed != 0u;
            holeSinceSnapshot = false;
        }
    }
}
