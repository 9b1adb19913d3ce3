/*
 * Lays out the dynamic registry's slots in a fixed order and decides whether the client drives the
 * registry. BuildStableOrder puts all moving obstacles first, then floors, then doors, and numbers
 * each group's SourceIndex from zero, so the same counts always produce the same slot array.
 */
using System;

public static class PlayableOnlineDynamicRegistryPolicyV14
{
    public static PlayableOnlineDynamicRegistrySlotV14[] BuildStableOrder(
        int movingObstacleCount,
        int movingFloorCount,
        int movingDoorCount)
    {
        if (movingObstacleCount < 0 ||
            movingFloorCount < 0 ||
            movingDoorCount < 0)
        {
            throw new ArgumentOutOfRangeException("dynamic-registry-count");
        }
        // checked raises OverflowException on int overflow before the 255 cap is tested; with the
        // cap, slot positions run from 0 to 254. Counts (2, 1, 3) give Obstacle 0, Obstacle 1,
        // Floor 0, Door 0, Door 1, Door 2.
        int total = checked(movingObstacleCount +
            movingFloorCount + movingDoorCount);
        if (total > 255)
        {
            throw new ArgumentOutOfRangeException("dynamic-registry-count");
        }
        var slots = new PlayableOnlineDynamicRegistrySlotV14[total];
        int cursor = 0;
        for (int index = 0; index < movingObstacleCount; ++index)
        {
            slots[cursor++] = new PlayableOnlineDynamicRegistrySlotV14
            { Kind = PlayableOnlineDynamicRegistryKindV14.MovingObstacle, SourceIndex = index };
        }
        for (int index = 0; index < movingFloorCount; ++index)
        {
            slots[cursor++] = new PlayableOnlineDynamicRegistrySlotV14
            { Kind = PlayableOnlineDynamicRegistryKindV14.MovingFloor, SourceIndex = index };
        }
        for (int index = 0; index < movingDoorCount; ++index)
        {
            slots[cursor++] = new PlayableOnlineDynamicRegistrySlotV14
            { Kind = PlayableOnlineDynamicRegistryKindV14.MovingDoor, SourceIndex = index };
        }
        return slots;
    }

    public static bool ShouldDriveClient(
        bool playableOnline,
        bool isClient,
        bool predictionEnabled)
    {
        // True only for a client in playable online mode.
        return playableOnline && isClient;
    }
}
