/*
 * Declares bit constants for actor status bytes and for disc powerup state bytes, each set with a
 * KnownMask of its defined bits.
 */
namespace SOLVEDEX.Net.Skeleton
{
    public static class PlayableOnlineActorStatus
    {
        public const byte Hidden = 1 << 0;
        public const byte Squished = 1 << 1;
        public const byte Burnt = 1 << 2;
        public const byte Slimed = 1 << 3;
        public const byte Disguised = 1 << 4;
        public const byte Frozen = 1 << 5;
        public const byte ChipParity = 1 << 6;
        public const byte OnFire = 1 << 7;
        /// <summary>
        /// All eight bits are defined, so the mask equals 255 and no bit of the byte falls outside
        /// it.
        /// </summary>
        public const byte KnownMask =
            Hidden | Squished | Burnt | Slimed | Disguised | Frozen | ChipParity | OnFire;
    }

    public static class PlayableOnlineDiscPowerupStateFlagsV14
    {
        public const byte FireTrail = 1 << 0;
        public const byte SlimeTrail = 1 << 1;
        public const byte BankShotSpent = 1 << 2;
        /// <summary>
        /// Covers only the low three bits, value 7, so setting any of the upper five bits goes
        /// beyond the mask.
        /// </summary>
        public const byte KnownMask = FireTrail | SlimeTrail | BankShotSpent;
    }
}
