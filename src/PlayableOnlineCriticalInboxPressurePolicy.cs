/*
 * Derives pressure thresholds from an inbox capacity, with the release target below the arm
 * threshold, and lists the event types treated as loss-free.
 */
using System;

public static class PlayableOnlineCriticalInboxPressurePolicy
{
    public static int ArmThreshold(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        // Capacity minus a quarter rounded down: 10 gives 10 - 2 = 8, and 1 gives 1.
        return capacity - (capacity >> 2);
    }

    public static int ReleaseTarget(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        // Half rounded down: 10 gives 5, and 1 gives 0.
        return capacity >> 1;
    }

    public static bool IsLossFree(PlayableOnlineEventType type)
    {
        switch (type)
        {
            case PlayableOnlineEventType.DiscRicochet:
            case PlayableOnlineEventType.MeleeClash:
            case PlayableOnlineEventType.PlayerAttacked:
            case PlayableOnlineEventType.PowerupSpawned:
            case PlayableOnlineEventType.PowerupDestroyed:
            case PlayableOnlineEventType.DiscMultiBurst:
                return true;
            default:
                return false;
        }
    }
}
