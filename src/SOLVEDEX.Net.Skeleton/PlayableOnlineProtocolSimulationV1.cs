/// <summary>
/// Declares a synthetic combat input sample and an enum of three input-serving modes.
/// </summary>
public struct PlayableSyntheticCombatInputSample
{
    public bool AttackPressed;
    public bool ThrowHeld;
    public bool ThrowReleased;
    public uint Cycle;
}

namespace SOLVEDEX.Net.Skeleton
{
    public enum PlayableOnlineInputServing : byte
    {
        Historique = 0,
        AmorcageUn = 1,
        Fraicheur = 2
    }

}
