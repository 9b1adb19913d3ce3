/*
 * Tracks predicted interactions and destructions on world targets until a snapshot confirms them
 * or they time out. Each entry is unique by kind, target and causal input tick, and gets a rising
 * registration number. Confirmation matches only kind and target and removes the oldest such
 * entry. CollectRejected expires entries by acknowledged input tick or by a wall-clock deadline,
 * and skips all rejection while a reliable prefix is pending. RemoveKind and Reset drop entries
 * without reporting them.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Bounded exact-tuple ledger for interaction and destruction. Confirmation consumes the oldest
    /// pending entry for a kind and target so one authoritative snapshot drives exactly one response.
    /// Timed-out entries are reported as rejections; nothing is rejected while a reliable prefix is pending.
    /// </summary>
    public sealed class PlayableOnlinePredictedWorldActionLedger
    {
        public const int Capacity = 64;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public const uint GameplayWindowTicks = 21u;
        /// <summary>
        /// An entry expires once the acknowledged tick is at least 22 ticks past its causal tick.
        /// </summary>
        public const uint RejectionGraceTicks = 22u;

        private struct Slot
        {
            public bool Occupied;
            /// <summary>
            /// Taken from a counter that only grows until Reset, and it starts at 1. It orders
            /// entries by age regardless of slot position.
            /// </summary>
            public ulong RegistrationOrder;
            public PlayableOnlinePredictedWorldActionEntry Entry;
        }

        private readonly Slot[] slots = new Slot[Capacity];
        private int count;
        private ulong nextRegistrationOrder;

        public int Count => count;

        public bool TryRegister(
            PlayableOnlinePredictedWorldActionKind kind,
            int targetId,
            uint causalInputTick,
            double nowSeconds,
            double confirmationBudgetSeconds)
        {
            // Target 0 and tick 0 are refused. The same kind and target may be pending under
            // several ticks, but an exact duplicate is refused.
            if (!ValidKind(kind) || targetId == 0 || causalInputTick == 0u
                || !NonNegativeFinite(nowSeconds) || !PositiveFinite(confirmationBudgetSeconds)
                || FindExact(kind, targetId, causalInputTick) >= 0)
                return false;
            for (int index = 0; index < slots.Length; index++)
            {
                if (slots[index].Occupied)
                    continue;
                nextRegistrationOrder++;
                slots[index] = new Slot
                {
                    Occupied = true,
                    RegistrationOrder = nextRegistrationOrder,
                    Entry = new PlayableOnlinePredictedWorldActionEntry
                    {
                        Kind = kind,
                        TargetId = targetId,
                        CausalInputTick = causalInputTick,
                        ConfirmationDeadlineSeconds = nowSeconds + confirmationBudgetSeconds
                    }
                };
                count++;
                return true;
            }
            // All 64 slots are occupied.
            return false;
        }

        public bool TryConfirm(
            PlayableOnlinePredictedWorldActionKind kind,
            int targetId,
            out PlayableOnlinePredictedWorldActionEntry entry)
        {
            int selected = -1;
            ulong bestOrder = ulong.MaxValue;
            for (int index = 0; index < slots.Length; index++)
            {
                // The tick is ignored here. Among matching entries the lowest registration order
                // wins, so for a target registered at ticks 40 then 45, the first confirmation
                // removes the entry for tick 40.
                if (!slots[index].Occupied || slots[index].Entry.Kind != kind
                    || slots[index].Entry.TargetId != targetId || slots[index].RegistrationOrder >= bestOrder)
                    continue;
                selected = index;
                bestOrder = slots[index].RegistrationOrder;
            }
            if (selected < 0)
            {
                entry = default;
                return false;
            }
            entry = slots[selected].Entry;
            // The confirmed entry is removed at once, so it cannot be confirmed twice.
            RemoveAt(selected);
            return true;
        }

        public bool Contains(PlayableOnlinePredictedWorldActionKind kind, int targetId)
        {
            for (int index = 0; index < slots.Length; index++)
                if (slots[index].Occupied && slots[index].Entry.Kind == kind
                    && slots[index].Entry.TargetId == targetId)
                    return true;
            return false;
        }

        public int CollectRejected(
            uint acknowledgedInputTick,
            double nowSeconds,
            bool reliablePrefixPending,
            List<PlayableOnlinePredictedWorldActionEntry> rejected)
        {
            if (rejected == null) throw new ArgumentNullException(nameof(rejected));
            // While the reliable prefix is unapplied, timing out would reject actions that may
            // still be confirmed, so nothing is collected.
            if (reliablePrefixPending)
                return 0;
            // An invalid now disables only the deadline test; the tick test still applies.
            bool validNow = NonNegativeFinite(nowSeconds);
            int appended = 0;
            for (int index = 0; index < slots.Length; index++)
            {
                if (!slots[index].Occupied)
                    continue;
                var entry = slots[index].Entry;
                // Either test alone expires an entry. With a causal tick of 50, acknowledgement 72
                // rejects it. Acknowledgement 0 never triggers the tick test.
                bool expired = (acknowledgedInputTick != 0u
                        && HasElapsedBy(acknowledgedInputTick, entry.CausalInputTick, RejectionGraceTicks))
                    || (validNow && nowSeconds >= entry.ConfirmationDeadlineSeconds);
                if (!expired)
                    continue;
                rejected.Add(entry);
                RemoveAt(index);
                appended++;
            }
            return appended;
        }

        /// <summary>
        /// Drops every pending entry of the kind without adding it to any rejection list, and
        /// returns how many were dropped.
        /// </summary>
        public int RemoveKind(PlayableOnlinePredictedWorldActionKind kind)
        {
            int removed = 0;
            for (int index = 0; index < slots.Length; index++)
                if (slots[index].Occupied && slots[index].Entry.Kind == kind)
                {
                    RemoveAt(index);
                    removed++;
                }
            return removed;
        }

        public void Reset()
        {
            Array.Clear(slots, 0, slots.Length);
            count = 0;
            // Restarting the order at 0 is fine because every slot is empty as well.
            nextRegistrationOrder = 0u;
        }

        private int FindExact(PlayableOnlinePredictedWorldActionKind kind, int targetId, uint causalInputTick)
        {
            for (int index = 0; index < slots.Length; index++)
                if (slots[index].Occupied && slots[index].Entry.Kind == kind
                    && slots[index].Entry.TargetId == targetId
                    && slots[index].Entry.CausalInputTick == causalInputTick)
                    return index;
            return -1;
        }

        private void RemoveAt(int index)
        {
            slots[index] = default;
            count--;
        }

        private static bool HasElapsedBy(uint acknowledgedInputTick, uint causalInputTick, uint ticks)
        {
            // A signed reading of the unsigned difference keeps this correct across wraparound,
            // and means acknowledgements behind the causal tick never expire an entry.
            var elapsed = acknowledgedInputTick - causalInputTick;
            return (int)elapsed >= 0 && elapsed >= ticks;
        }

        private static bool ValidKind(PlayableOnlinePredictedWorldActionKind kind)
        {
            return kind == PlayableOnlinePredictedWorldActionKind.Interaction
                || kind == PlayableOnlinePredictedWorldActionKind.Destruction;
        }

        private static bool NonNegativeFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }

        private static bool PositiveFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
        }
    }
}
