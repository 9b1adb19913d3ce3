/*
 * Stores recent event frames and issues their ids, starting at 1 and rising by one per committed
 * append. AppendScores commits once its argument checks pass. TryAppendScores also runs the
 * critical-event validation and, if that fails, returns a default frame with id 0 and consumes no
 * id. The copy methods return the newest frames ordered oldest to newest, and CopyLatestTo fills
 * an array the caller supplies.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

// Journal borne du host : une fois plein, l'evenement le plus ancien est
// retire pour laisser place au nouveau.
public sealed class PlayableOnlineEventJournal
{
    private readonly int capacity;
    private readonly List<PlayableOnlineEventFrame> events;
    /// <summary>
    /// Holds the last id issued, which is 0 before any append; the next frame gets this value + 1.
    /// </summary>
    private uint nextEventId;

    public PlayableOnlineEventJournal(int capacity)
    {
        if (capacity <= 0 || capacity > 64)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        events = new List<PlayableOnlineEventFrame>(capacity);
    }

    public uint LatestEventId { get { return nextEventId; } }

    public PlayableOnlineEventFrame AppendScores(
        PlayableOnlineEventType type, uint serverTick,
        uint causalInputTick,
        int subjectSlot, int otherSlot,
        uint entityId, int[] scores, int roundNumber,
        byte stateCode = 0, float stateX = 0f, float stateY = 0f,
        float stateValue = 0f, float statePositionX = 0f,
        float statePositionY = 0f,
        float stateVector0X = 0f, float stateVector0Y = 0f,
        float stateVector1X = 0f, float stateVector1Y = 0f,
        int stateData = 0,
        byte[] suicides = null, byte[] teamKills = null)
    {
        return AppendInternal(
            type, serverTick, causalInputTick, subjectSlot, otherSlot, entityId,
            scores, roundNumber, stateCode, stateX, stateY, stateValue,
            statePositionX, statePositionY,
            stateVector0X, stateVector0Y, stateVector1X, stateVector1Y, stateData,
            suicides, teamKills, false);
    }

    public bool TryAppendScores(
        PlayableOnlineEventType type, uint serverTick,
        uint causalInputTick,
        int subjectSlot, int otherSlot,
        uint entityId, int[] scores, int roundNumber,
        out PlayableOnlineEventFrame frame,
        byte stateCode = 0, float stateX = 0f, float stateY = 0f,
        float stateValue = 0f, float statePositionX = 0f,
        float statePositionY = 0f,
        float stateVector0X = 0f, float stateVector0Y = 0f,
        float stateVector1X = 0f, float stateVector1Y = 0f,
        int stateData = 0,
        byte[] suicides = null, byte[] teamKills = null)
    {
        frame = AppendInternal(
            type, serverTick, causalInputTick, subjectSlot, otherSlot, entityId,
            scores, roundNumber, stateCode, stateX, stateY, stateValue,
            statePositionX, statePositionY,
            stateVector0X, stateVector0Y, stateVector1X, stateVector1Y, stateData,
            suicides, teamKills, true);
        // Id 0 can only come from the default frame returned after failed validation, because
        // issued ids start at 1.
        return frame.EventId != 0;
    }

    private PlayableOnlineEventFrame AppendInternal(
        PlayableOnlineEventType type, uint serverTick,
        uint causalInputTick,
        int subjectSlot, int otherSlot,
        uint entityId, int[] scores, int roundNumber,
        byte stateCode, float stateX, float stateY,
        float stateValue, float statePositionX,
        float statePositionY,
        float stateVector0X, float stateVector0Y,
        float stateVector1X, float stateVector1Y,
        int stateData,
        byte[] suicides, byte[] teamKills,
        bool validateBeforeCommit)
    {
        // The length of the scores array sets the player count that bounds both slots; -1 is
        // accepted for either slot.
        int playerCount = scores == null ? 0 : scores.Length;
        // Compares underlying enum values, so the accepted range follows the declared order from
        // RoundStarted to SeatRestored.
        if (type < PlayableOnlineEventType.RoundStarted ||
            type > PlayableOnlineEventType.SeatRestored)
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }
        if (!OnlineSessionPolicy.IsSupportedPlayerCount(playerCount) ||
            subjectSlot < -1 || subjectSlot >= playerCount ||
            otherSlot < -1 || otherSlot >= playerCount)
        {
            throw new ArgumentOutOfRangeException(nameof(subjectSlot));
        }
        // Stops appending once the last id is uint.MaxValue, so ids never wrap to 0.
        if (nextEventId == uint.MaxValue)
            throw new InvalidOperationException("event-id-exhausted");

        // The arrays are cloned, so later changes to the caller's arrays do not alter the stored
        // frame.
        PlayableOnlineEventFrame frame = new PlayableOnlineEventFrame
        {
            EventId = nextEventId + 1u,
            Type = type,
            ServerTick = serverTick,
            CausalInputTick = causalInputTick,
            SubjectSlot = subjectSlot,
            OtherSlot = otherSlot,
            EntityId = entityId,
            Scores = (int[])scores.Clone(),
            Suicides = suicides == null ? null : (byte[])suicides.Clone(),
            TeamKills = teamKills == null ? null : (byte[])teamKills.Clone(),
            RoundNumber = roundNumber,
            StateCode = stateCode,
            StateX = stateX,
            StateY = stateY,
            StateValue = stateValue,
            StatePositionX = statePositionX,
            StatePositionY = statePositionY,
            StateVector0X = stateVector0X,
            StateVector0Y = stateVector0Y,
            StateVector1X = stateVector1X,
            StateVector1Y = stateVector1Y,
            StateData = stateData
        };
        // Validation runs on the fully built frame but before any state changes, so a rejected
        // frame leaves nextEventId and the list untouched.
        if (validateBeforeCommit &&
            !PlayableOnlineEventProtocolV11.IsValidCriticalEvent(
                frame, playerCount))
        {
            return default(PlayableOnlineEventFrame);
        }
        nextEventId = frame.EventId;
        // RemoveAt(0) shifts the remaining frames down, so list order stays the same as id order.
        if (events.Count == capacity) events.RemoveAt(0);
        events.Add(frame);
        return frame;
    }

    public PlayableOnlineEventFrame[] CopyLatest(int maximum)
    {
        int count = CopyLatestCount(maximum);
        if (count == 0) return new PlayableOnlineEventFrame[0];
        PlayableOnlineEventFrame[] result =
            new PlayableOnlineEventFrame[count];
        CopyLatestTo(maximum, result);
        return result;
    }

    public int CopyLatestCount(int maximum)
    {
        // A non-positive maximum gives 0; otherwise the result is the smaller of maximum and the
        // stored count, e.g. maximum 10 with 4 stored gives 4.
        return maximum <= 0 ? 0 : Math.Min(maximum, events.Count);
    }

    public int CopyLatestTo(
        int maximum,
        PlayableOnlineEventFrame[] destination)
    {
        if (destination == null)
            throw new ArgumentNullException(nameof(destination));
        int count = CopyLatestCount(maximum);
        // The destination may be larger than needed; only its first count slots are written, and
        // the rest keep their contents.
        if (destination.Length < count)
            throw new ArgumentException(
                "event-journal-destination-too-small",
                nameof(destination));
        if (count > 0)
            events.CopyTo(events.Count - count, destination, 0, count);
        return count;
    }
}
