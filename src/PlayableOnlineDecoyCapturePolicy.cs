/// <summary>
/// Capture checks: an owner must be present with an id in [0, actorCount), and the held disc count
/// must be 0 to 2.
/// </summary>
public static class PlayableOnlineDecoyCapturePolicy
{
    public static bool IsCapturableOwner(bool ownerPresent, int ownerPlayerId, int actorCount)
    {
        return ownerPresent && ownerPlayerId >= 0 && ownerPlayerId < actorCount;
    }

    public static bool IsCapturableHeldDiscCount(int heldDiscCount)
    {
        return heldDiscCount >= 0 && heldDiscCount <= 2;
    }
}
