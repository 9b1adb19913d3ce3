/*
 * Picks which disc sample rings, keyed by entity id, can be dropped. One method collects every
 * ring that is due for routine retirement; the other picks a single eviction victim when room is
 * needed for a requested entity. Both skip any entity for which the caller's live-puppet or
 * buffered-presentation delegate returns true, and both read the caller's last-seen server ticks.
 * The retirement tests themselves come from PlayableOnlineDiscRingRetirementPolicy.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;

public static class PlayableOnlineDiscRingLedgerOperations
{
    /// <summary>
    /// Refills destination with retirable ids. A ring qualifies when its recorded terminal event
    /// has been applied or its last-seen tick shows it has vanished from authority, and neither
    /// veto delegate claims it. An id missing from both dictionaries is never collected.
    /// </summary>
    public static void CollectRetirableDiscSampleRings(
        Dictionary<uint, PlayableOnlineDiscSampleRing> rings,
        Dictionary<uint, uint> terminalRetirementEvents,
        Dictionary<uint, double> lastSeenServerTicks,
        uint lastAppliedCriticalEventId,
        double lastRenderServerTick,
        double absenceTicks,
        Func<uint, bool> hasLivePuppet,
        Func<uint, bool> referencedByBufferedPresentation,
        List<uint> destination)
    {
        if (rings == null || terminalRetirementEvents == null ||
            lastSeenServerTicks == null || hasLivePuppet == null ||
            referencedByBufferedPresentation == null || destination == null)
        {
            throw new ArgumentNullException("disc-ring-ledger-retire-arguments");
        }
        // Cleared first so the list holds only this call's results, which lets the caller reuse
        // one list across calls.
        destination.Clear();
        foreach (var entry in rings)
        {
            var entityId = entry.Key;
            uint terminalEvent;
            bool hasTerminalEvent =
                terminalRetirementEvents.TryGetValue(entityId, out terminalEvent) &&
                PlayableOnlineDiscRingRetirementPolicy.HasAppliedTerminalEvent(
                    terminalEvent,
                    lastAppliedCriticalEventId);
            double lastSeenTick;
            bool authoritativelyAbsent =
                lastSeenServerTicks.TryGetValue(entityId, out lastSeenTick) &&
                PlayableOnlineDiscRingRetirementPolicy.HasVanishedFromAuthority(
                    lastSeenTick,
                    lastRenderServerTick,
                    absenceTicks);
            if ((hasTerminalEvent || authoritativelyAbsent) &&
                !hasLivePuppet(entityId) &&
                !referencedByBufferedPresentation(entityId))
            {
                destination.Add(entityId);
            }
        }
    }

    public static bool TrySelectDiscSampleRingEvictionVictim(
        Dictionary<uint, PlayableOnlineDiscSampleRing> rings,
        Dictionary<uint, double> lastSeenServerTicks,
        uint requestedEntityId,
        Func<uint, bool> hasLivePuppet,
        Func<uint, bool> referencedByBufferedPresentation,
        out uint victim)
    {
        if (rings == null || lastSeenServerTicks == null ||
            hasLivePuppet == null || referencedByBufferedPresentation == null)
        {
            throw new ArgumentNullException("disc-ring-ledger-evict-arguments");
        }
        // victim stays 0 when nothing is found, so read the return value rather than testing
        // victim for 0.
        victim = 0U;
        bool found = false;
        double oldestTick = 0d;
        foreach (var entry in rings)
        {
            var entityId = entry.Key;
            // The requested entity can never be chosen as its own victim.
            if (entityId == requestedEntityId || hasLivePuppet(entityId) ||
                referencedByBufferedPresentation(entityId))
            {
                continue;
            }
            double tick;
            if (!lastSeenServerTicks.TryGetValue(entityId, out tick))
            {
                tick = double.MinValue;
            }
            // Keeps the smallest last-seen tick, so the oldest ring wins and ties keep the earlier
            // dictionary entry. A ring with no recorded tick counts as double.MinValue and is
            // preferred: ticks {5: 40.0, 9: none} pick 9. Written as !(tick >= oldestTick) so a
            // NaN tick also replaces the current pick.
            if (!found || !(tick >= oldestTick))
            {
                oldestTick = tick;
                victim = entityId;
                found = true;
            }
        }
        return found;
    }
}
