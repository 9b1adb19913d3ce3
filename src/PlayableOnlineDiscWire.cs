/*
 * Bit layouts for disc, decoy and actor wire bytes: single-bit flags, multi-bit fields given by a
 * mask or shift, and a known mask per byte covering every defined bit.
 */
using UnityEngine;

public static class PlayableOnlineDiscWireFlagsV28
{
    /// <summary>
    /// Bits 0–2 hold the movement value. The field fits 0..7, so 6 and 7 pass the mask yet exceed
    /// MaximumMovement.
    /// </summary>
    public const byte MovementMask = 7;
    public const byte CanBePickedUp = 1 << 3;
    public const byte Golden = 1 << 4;
    public const byte Mini = 1 << 5;
    public const byte HasPowerup = 1 << 6;
    /// <summary>
    /// 0x7f is bits 0–6: the movement field plus the four flags above, which leaves bit 7 outside.
    /// </summary>
    public const byte KnownMask = 0x7f;
    // The strict server values are 0..5.
    public const byte MaximumMovement = 5;
}

public static class PlayableOnlineDecoyStateFlagsV28
{
    public const byte Frozen = 32;
    public const byte SlimeTiming = 64;
    public const byte KnownMask = 127;
}

public static class PlayableOnlineDecoyStateFlagsV14
{
    public const byte Dashing = 1 << 0;
    public const byte Stunned = 1 << 1;
    public const byte CharacterVisible = 1 << 2;
    public const byte Shielded = 1 << 3;
    public const byte Hidden = 1 << 4;
    public const byte KnownMask =
        Dashing | Stunned | CharacterVisible | Shielded | Hidden;
}

public static class PlayableOnlineActorWireFlagsV28
{
    public const byte Dashing = 1 << 0;
    public const byte Stunned = 1 << 1;
    public const byte Aiming = 1 << 2;
    public const byte CharacterVisible = 1 << 3;
    public const byte HasPowerup = 1 << 4;
    public const byte Invulnerable = 1 << 5;
    public const byte SlimeTiming = 1 << 6;
    public const byte KnownMask = 127;
    public const byte ActorStateMask = Dashing | Stunned | Aiming;
    public const int HeldDiscShift = 3;
    public const byte HeldDiscMask = 3;
    /// <summary>
    /// 31 is ActorStateMask (7) plus the held-disc mask shifted by HeldDiscShift: 3 &lt;&lt; 3 =
    /// 24, and 7 + 24 = 31.
    /// </summary>
    public const byte StateKnownMask = 31;
}
