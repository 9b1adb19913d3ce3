/*
 * Tracks locally predicted attacks and throws until the server confirms or rejects them, and
 * budgets how many attack variants the client may predict. PlayableOnlinePredictedActionLedger
 * keys entries by kind and input tick. Registration stores one entry, confirmation marks it with
 * the entity id, and TryConsumeDeduplication removes it. CollectRejected reports entries the
 * acknowledged input tick has outrun. PlayableOnlinePredictedAttackSequence decides, from the held
 * disc count and a cooldown tick, whether an attack may be predicted and which variant 1–3 it
 * gets.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Bounded ledger of predicted attacks and throws, addressed by kind and input tick.
    /// Confirmation records the authoritative entity. Entries still unconfirmed once the
    /// acknowledged input tick passes the grace window are reported as rejected.
    /// </summary>
    public sealed class PlayableOnlinePredictedActionLedger
    {
        public const int Capacity = 32;
        /// <summary>
        /// An unconfirmed entry is rejected once the acknowledged tick is at least 22 ticks past
        /// its input tick.
        /// </summary>
        public const uint RejectionGraceTicks = 22u;
        /// <summary>
        /// Throws get up to 66 ticks while the authoritative held count is already below the count
        /// before the throw.
        /// </summary>
        public const uint ThrowCountGuardMaxTicks = 66u;
        /// <summary>
        /// Set one tick below the rejection grace: 22 - 1 = 21.
        /// </summary>
        public const uint RetryConfirmTicks = RejectionGraceTicks - 1u;

        private struct Slot
        {
            public bool occupied;
            public PlayableOnlinePredictedActionEntry entry;
        }

        /// <summary>
        /// Fixed slots with no ordering. Registration takes the first free slot, and removal just
        /// clears a slot, so the indices of other entries never shift.
        /// </summary>
        private readonly Slot[] slots = new Slot[Capacity];
        private int count;

        public int Count => count;

        public static bool HasUnappliedCriticalPrefix(
            uint lastAppliedEventId,
            uint lastReliableEventId,
            uint latestSnapshotEventId)
        {
            // Plain unsigned comparisons: true when either the reliable stream or the latest
            // snapshot carries an event id past the last applied one.
            return lastReliableEventId > lastAppliedEventId || latestSnapshotEventId > lastAppliedEventId;
        }

        public bool TryRegister(
            PlayableOnlinePredictedActionKind kind,
            uint inputTick,
            int variant,
            int heldDiscCountBefore)
        {
            if (kind != PlayableOnlinePredictedActionKind.Attack && kind != PlayableOnlinePredictedActionKind.Throw)
                return false;
            // Variants must be 1–3 and held counts 0–2. A second entry with the same kind and tick
            // is refused, so each pair stays unique.
            if (inputTick == 0u || variant < 1 || variant > 3
                || heldDiscCountBefore < 0 || heldDiscCountBefore > 2 || Find(kind, inputTick) >= 0)
                return false;
            for (int index = 0; index < slots.Length; index++)
            {
                if (slots[index].occupied)
                    continue;
                slots[index] = new Slot
                {
                    occupied = true,
                    entry = new PlayableOnlinePredictedActionEntry
                    {
                        kind = kind,
                        inputTick = inputTick,
                        variant = variant,
                        heldDiscCountBefore = heldDiscCountBefore
                    }
                };
                count++;
                return true;
            }
            // All 32 slots are occupied, so the prediction goes untracked.
            return false;
        }

        public bool TryConfirm(
            PlayableOnlinePredictedActionKind kind,
            uint inputTick,
            uint entityId,
            int authoritativeVariant,
            out PlayableOnlinePredictedActionEntry entry)
        {
            var index = Find(kind, inputTick);
            // An exact kind and tick are required, throws need a nonzero entity, and the
            // authoritative variant must match the registered one. The entry stays stored as
            // confirmed until TryConsumeDeduplication or TryCancel removes it.
            if (index < 0 || (kind == PlayableOnlinePredictedActionKind.Throw && entityId == 0u)
                || authoritativeVariant < 1 || authoritativeVariant > 3
                || authoritativeVariant != slots[index].entry.variant)
            {
                entry = default;
                return false;
            }
            var slot = slots[index];
            slot.entry.confirmed = true;
            slot.entry.entityId = entityId;
            slots[index] = slot;
            entry = slot.entry;
            return true;
        }

        public bool TryConfirmNear(
            PlayableOnlinePredictedActionKind kind,
            uint inputTick,
            uint tolerance,
            uint entityId,
            int authoritativeVariant,
            out PlayableOnlinePredictedActionEntry entry)
        {
            entry = default;
            if ((kind == PlayableOnlinePredictedActionKind.Throw && entityId == 0u)
                || authoritativeVariant < 1 || authoritativeVariant > 3)
                return false;
            // The best distance starts at tolerance + 1, so only distances within the tolerance
            // can win.
            int selectedIndex = -1;
            uint bestDistance = tolerance + 1u;
            for (int candidate = 0; candidate < slots.Length; candidate++)
            {
                if (!slots[candidate].occupied || slots[candidate].entry.kind != kind
                    || slots[candidate].entry.confirmed
                    || slots[candidate].entry.variant != authoritativeVariant)
                    continue;
                var candidateTick = slots[candidate].entry.inputTick;
                // The absolute tick difference is a plain unsigned difference.
                uint distance = candidateTick > inputTick
                    ? candidateTick - inputTick
                    : inputTick - candidateTick;
                // Distance 0 is skipped because exact matches belong to TryConfirm. A tie keeps
                // the earlier slot. With entries at ticks 100 and 103, authoritative tick 102 and
                // tolerance 2, the distances are 2 and 1, so 103 is picked.
                if (distance == 0u || distance > tolerance || distance >= bestDistance)
                    continue;
                selectedIndex = candidate;
                bestDistance = distance;
            }
            if (selectedIndex < 0)
                return false;
            var slot = slots[selectedIndex];
            // The entry is renumbered to the authoritative tick, so later lookups by that tick
            // find it.
            slot.entry.inputTick = inputTick;
            slot.entry.confirmed = true;
            slot.entry.entityId = entityId;
            slots[selectedIndex] = slot;
            entry = slot.entry;
            return true;
        }

        public bool TryConsumeDeduplication(
            PlayableOnlinePredictedActionKind kind, uint inputTick, out PlayableOnlinePredictedActionEntry entry)
        {
            var index = Find(kind, inputTick);
            // Only confirmed entries are consumed; an unconfirmed match stays pending.
            if (index < 0 || !slots[index].entry.confirmed)
            {
                entry = default;
                return false;
            }
            entry = slots[index].entry;
            RemoveAt(index);
            return true;
        }

        public bool TryCancel(
            PlayableOnlinePredictedActionKind kind, uint inputTick, out PlayableOnlinePredictedActionEntry entry)
        {
            // Cancel removes the entry whether or not it was confirmed.
            var index = Find(kind, inputTick);
            if (index < 0)
            {
                entry = default;
                return false;
            }
            entry = slots[index].entry;
            RemoveAt(index);
            return true;
        }

        public int CollectRejected(
            uint acknowledgedInputTick,
            int authoritativeHeldDiscCount,
            List<PlayableOnlinePredictedActionEntry> rejected)
        {
            if (rejected == null) throw new ArgumentNullException(nameof(rejected));
            int appended = 0;
            for (int index = 0; index < slots.Length; index++)
            {
                // Confirmed entries are never rejected; they wait to be consumed.
                if (!slots[index].occupied || slots[index].entry.confirmed)
                    continue;
                var entry = slots[index].entry;
                if (!HasGraceElapsedBy(acknowledgedInputTick, entry.inputTick, RejectionGraceTicks))
                    continue;
                // A throw whose held count has already dropped gets the longer window. For a throw
                // at tick 100 with 2 discs before and 1 now, acknowledgements up to tick 165 keep
                // it, and tick 166 rejects it.
                if (entry.kind == PlayableOnlinePredictedActionKind.Throw
                    && authoritativeHeldDiscCount < entry.heldDiscCountBefore
                    && !HasGraceElapsedBy(acknowledgedInputTick, entry.inputTick, ThrowCountGuardMaxTicks))
                    continue;
                rejected.Add(entry);
                // Removing during the scan is fine because slots never move.
                RemoveAt(index);
                appended++;
            }
            return appended;
        }

        public void Reset()
        {
            Array.Clear(slots, 0, slots.Length);
            count = 0;
        }

        private int Find(PlayableOnlinePredictedActionKind kind, uint inputTick)
        {
            for (int index = 0; index < slots.Length; index++)
                if (slots[index].occupied && slots[index].entry.kind == kind
                    && slots[index].entry.inputTick == inputTick)
                    return index;
            return -1;
        }

        private void RemoveAt(int index)
        {
            slots[index] = default;
            count--;
        }

        private static bool HasGraceElapsedBy(uint acknowledgedInputTick, uint inputTick, uint graceTicks)
        {
            // The unsigned difference is read as signed, so acknowledgements behind the input tick
            // never count. For an input at tick 100, acknowledgement 121 gives 21 and keeps the
            // entry, while 122 rejects it.
            var elapsed = acknowledgedInputTick - inputTick;
            return (int)elapsed >= 0 && elapsed >= graceTicks;
        }
    }

    /// <summary>
    /// Per-client budget for attack variants. The budget is refilled from the observed held disc
    /// count once the cooldown has passed or the count changes; the server remains the cap.
    /// </summary>
    public sealed class PlayableOnlinePredictedAttackSequence
    {
        /// <summary>
        /// -1 matches no valid held count, so the first TryConsume always refills the budget.
        /// </summary>
        private int heldDiscBaseline = -1;
        private int attacksLeft;
        private uint cooldownExpiresTick;

        public bool TryConsume(
            uint inputTick, int heldDiscCount, uint cooldownTicks, out int variant)
        {
            variant = 0;
            // Any invalid argument throws with the inputTick name. A cooldown of 0 is refused
            // because 0 means "no cooldown set".
            if (inputTick == 0u || heldDiscCount < 0 || heldDiscCount > 2 || cooldownTicks == 0u)
                throw new ArgumentOutOfRangeException(nameof(inputTick));
            // There is no cooldown yet, or the tick has reached its expiry; the comparison is
            // wrap-aware.
            bool cooledDown = cooldownExpiresTick == 0u || (int)(inputTick - cooldownExpiresTick) >= 0;
            // The budget refills when the cooldown has passed or the held count differs from the
            // baseline. It becomes one attack per held disc, or a single attack with no disc.
            if (cooledDown || heldDiscBaseline != heldDiscCount)
            {
                heldDiscBaseline = heldDiscCount;
                attacksLeft = heldDiscCount > 0 ? heldDiscCount : 1;
            }
            if (attacksLeft <= 0)
                return false;
            // With no disc the variant is 3. With two discs, successive attacks get variant 2 then
            // 1, and a third within the cooldown is refused. With one disc the variant is 1.
            variant = heldDiscCount == 0 ? 3 : attacksLeft == 2 ? 2 : 1;
            attacksLeft--;
            // Every successful attack restarts the cooldown from its own tick.
            cooldownExpiresTick = inputTick + cooldownTicks;
            return true;
        }

        public bool HasThrowBudget(uint inputTick, int heldDiscCount)
        {
            if (inputTick == 0u || heldDiscCount < 0 || heldDiscCount > 2)
                throw new ArgumentOutOfRangeException(nameof(inputTick));
            bool cooledDown = cooldownExpiresTick == 0u || (int)(inputTick - cooldownExpiresTick) >= 0;
            // Read-only check: after the cooldown a throw needs a held disc, and inside it an
            // attack must remain. Nothing is consumed.
            return cooledDown ? heldDiscCount > 0 : attacksLeft > 0;
        }

        public void Reset()
        {
            heldDiscBaseline = -1;
            attacksLeft = 0;
            cooldownExpiresTick = 0u;
        }
    }
}
