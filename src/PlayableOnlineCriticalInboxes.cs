/*
 * Keeps critical event frames in a bounded FIFO that accepts a frame only if its id is exactly one
 * past the last accepted id. A gap, a repeat or a non-critical type throws instead of queuing.
 * Frames leave in order, either unconditionally or only once a snapshot has caught up with the
 * head frame's tick and id. ResetAnchor and DropPendingForAbsence both empty the queue, and only
 * ResetAnchor moves the id anchor. The Describe methods build diagnostic strings with role, counts
 * and ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Queue FIFO du client : garde tous les evenements critiques, y compris si
// plusieurs concernent le meme joueur dans une meme fenetre.
public sealed class PlayableOnlineCriticalEventQueue
{
    private readonly int capacity;
    private readonly string role;
    private string roleDetail;
    private readonly Queue<PlayableOnlineEventFrame> events;
    /// <summary>
    /// Starts at 0, so a fresh queue first accepts id 1; uint.MaxValue means no further id can
    /// follow.
    /// </summary>
    private uint lastEnqueuedEventId;

    // Instrumentation diagnostique, sans alimenter le controle de flux.
    private int peakCount;

    public PlayableOnlineCriticalEventQueue(int capacity, string role = "unspecified")
    {
        // Capacity must be 1 to 256, and the backing queue is presized to it.
        if (capacity <= 0 || capacity > 256)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        this.role = string.IsNullOrEmpty(role) ? "unspecified" : role;
        events = new Queue<PlayableOnlineEventFrame>(capacity);
    }

    public string Role { get { return role; } }

    public int Count { get { return events.Count; } }
    public int Capacity { get { return capacity; } }
    public int PeakCount { get { return peakCount; } }

    public void Enqueue(PlayableOnlineEventFrame frame)
    {
        // A full queue becomes an exception here, while contiguity and type errors already throw
        // inside TryEnqueue.
        if (!TryEnqueue(frame))
            throw new InvalidOperationException(DescribeCapacitySaturation());
    }
    public bool TryEnqueue(PlayableOnlineEventFrame frame)
    {
        // These checks run before the capacity check, so a bad frame throws even when the queue is
        // full. The MaxValue test comes first so lastEnqueuedEventId + 1 cannot wrap to 0.
        if (lastEnqueuedEventId == uint.MaxValue ||
            frame.EventId != lastEnqueuedEventId + 1u ||
            !PlayableOnlineEventDelivery.IsCritical(frame.Type))
        {
            throw new ArgumentException(
                DescribeContiguityViolation(frame),
                nameof(frame));
        }
        // A refused frame does not advance lastEnqueuedEventId, so the same frame can be offered
        // again later.
        if (events.Count == capacity) return false;
        events.Enqueue(frame);
        if (events.Count > peakCount) peakCount = events.Count;
        lastEnqueuedEventId = frame.EventId;
        return true;
    }

    public string DescribeContiguityViolation(in PlayableOnlineEventFrame frame)
    {
        // The cause follows the order of the checks in TryEnqueue: exhausted ids first, then a
        // non-critical type, otherwise a broken sequence.
        string cause = lastEnqueuedEventId == uint.MaxValue
            ? "identifiants-epuises"
            : !PlayableOnlineEventDelivery.IsCritical(frame.Type)
                ? "type-non-critique"
                : "rupture-de-contiguite";
        return "critical-event-queue-contiguity role=" +
            DescribeRole() + " cause=" + cause +
            " eventIdRecu=" +
            frame.EventId.ToString(CultureInfo.InvariantCulture) +
            " ancreAttendue=" +
            (lastEnqueuedEventId == uint.MaxValue
                ? "n/a"
                : (lastEnqueuedEventId + 1u).ToString(
                    CultureInfo.InvariantCulture)) +
            " lastEnqueuedEventId=" +
            lastEnqueuedEventId.ToString(CultureInfo.InvariantCulture) +
            " type=" + frame.Type + " count=" +
            events.Count.ToString(CultureInfo.InvariantCulture) +
            " capacity=" +
            capacity.ToString(CultureInfo.InvariantCulture);
    }

    public void AttachRoleDetail(string detail)
    {
        roleDetail = string.IsNullOrEmpty(detail) ? null : detail;
    }

    private string DescribeRole()
    {
        return roleDetail == null ? role : role + " " + roleDetail;
    }

    public string DescribeCapacitySaturation()
    {
        // With an empty queue, the oldest id and tick are reported as 0.
        uint oldestEventId = 0;
        uint oldestServerTick = 0;
        if (events.Count > 0)
        {
            PlayableOnlineEventFrame oldest = events.Peek();
            oldestEventId = oldest.EventId;
            oldestServerTick = oldest.ServerTick;
        }

        return
            "critical-event-queue-capacity role=" +
            DescribeRole() + " count=" +
            events.Count.ToString(CultureInfo.InvariantCulture) +
            " capacity=" +
            capacity.ToString(CultureInfo.InvariantCulture) +
            " oldestEventId=" +
            oldestEventId.ToString(CultureInfo.InvariantCulture) +
            " oldestServerTick=" +
            oldestServerTick.ToString(CultureInfo.InvariantCulture) +
            " lastEnqueuedEventId=" +
            lastEnqueuedEventId.ToString(CultureInfo.InvariantCulture);
    }

    public bool TryPeek(out PlayableOnlineEventFrame frame)
    {
        if (events.Count == 0) { frame = default(PlayableOnlineEventFrame); return false; }
        frame = events.Peek();
        return true;
    }

    public bool TryDequeue(out PlayableOnlineEventFrame frame)
    {
        if (!TryPeek(out frame)) return false;
        events.Dequeue();
        return true;
    }

    public bool TryDequeueVisible(
        uint snapshotServerTick,
        uint snapshotLatestEventId,
        out PlayableOnlineEventFrame frame)
    {
        // Only the head is examined, so later frames wait behind it and order is kept. Example: a
        // head with tick 100 and id 7 stays until the snapshot tick is at least 100 and its latest
        // id at least 7.
        if (!TryPeek(out frame) ||
            !PlayableOnlineEventDelivery.IsVisibleAtSnapshot(
                frame,
                snapshotServerTick,
                snapshotLatestEventId))
        {
            // Resets the out value so a caller never receives the peeked head on failure.
            frame = default(PlayableOnlineEventFrame);
            return false;
        }
        events.Dequeue();
        return true;
    }

    public int DropPendingForAbsence()
    {
        // Keeps lastEnqueuedEventId, so the next frame must still continue the old sequence;
        // returns how many frames were dropped.
        int count = events.Count;
        events.Clear();
        return count;
    }

    // Redemarrage d'un membership complet distinct : la session precedente
    // peut deja contenir des evenements au-dela de l'ancre ascendante de
    // l'etat initial. Les vider avant d'adopter cette ancre evite un faux
    // doublon ou une perte silencieuse dans la sequence du nouveau membership.
    public int ResetAnchor(uint anchor)
    {
        // Returns the discarded count; after this call the next accepted id is anchor + 1.
        int count = events.Count;
        events.Clear();
        lastEnqueuedEventId = anchor;
        return count;
    }

    public uint LastEnqueuedEventId { get { return lastEnqueuedEventId; } }

    public bool ContainsEntity(uint entityId)
    {
        // Id 0 never matches, even if a queued frame carries 0.
        if (entityId == 0U) return false;
        foreach (PlayableOnlineEventFrame frame in events)
            if (frame.EntityId == entityId) return true;
        return false;
    }

    public bool IsCausallyValidAtSnapshot(
        uint snapshotServerTick,
        uint snapshotLatestCriticalEventId)
    {
        // One failing frame makes the whole queue invalid, and an empty queue is valid.
        foreach (PlayableOnlineEventFrame frame in events)
        {
            if (!PlayableOnlineEventProtocolV11.IsCausallyValidAtSnapshot(
                    in frame,
                    snapshotServerTick,
                    snapshotLatestCriticalEventId))
            {
                return false;
            }
        }
        return true;
    }
}
