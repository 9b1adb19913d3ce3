using System;
using System.Collections.Generic;

/// <summary>
/// Binds the two v28 disc-ring veto planes without adding another mutable map.
///
/// Unapplied critical-event authority first protects the target from routine
/// retirement and ordinary inventory pruning. A slot with a terminal retirement
/// event remains protected from ordinary eviction because retiring its slot is
/// the canonical cleanup for that terminal path.
/// </summary>
public sealed class PlayableOnlineDiscRingVetoV28
{
    readonly Func<uint, bool> referencedByBufferedPresentation;
    readonly Func<uint, bool> targetedByUnappliedCriticalEvent;
    /// <summary>
    /// Held by reference, so later changes to the caller's dictionary show up in
    /// ProtectsFromEviction.
    /// </summary>
    readonly Dictionary<uint, uint> terminalRetirementEvents;

    public PlayableOnlineDiscRingVetoV28(
        Func<uint, bool> referencedByBufferedPresentation,
        Func<uint, bool> targetedByUnappliedCriticalEvent,
        Dictionary<uint, uint> terminalRetirementEvents)
    {
        if (referencedByBufferedPresentation == null ||
            targetedByUnappliedCriticalEvent == null ||
            terminalRetirementEvents == null) {
            throw new ArgumentNullException("disc-ring-veto-arguments");
        }
        this.referencedByBufferedPresentation = referencedByBufferedPresentation;
        this.targetedByUnappliedCriticalEvent = targetedByUnappliedCriticalEvent;
        this.terminalRetirementEvents = terminalRetirementEvents;
        // Bound once so Retirement and Eviction always return the same delegate instances.
        Retirement = ProtectsFromRetirement;
        Eviction = ProtectsFromEviction;
    }

    public Func<uint, bool> Retirement { get; private set; }
    public Func<uint, bool> Eviction { get; private set; }

    public bool ProtectsFromRetirement(uint entityId)
    {
        return referencedByBufferedPresentation(entityId) ||
            targetedByUnappliedCriticalEvent(entityId);
    }

    /// <summary>
    /// Eviction protection is a superset of retirement protection. It also covers any id with a
    /// terminal retirement event entry, whether or not that event has been applied.
    /// </summary>
    public bool ProtectsFromEviction(uint entityId)
    {
        return ProtectsFromRetirement(entityId) ||
            terminalRetirementEvents.ContainsKey(entityId);
    }
}
