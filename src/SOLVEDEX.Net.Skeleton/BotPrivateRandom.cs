namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A bot's own deterministic random stream: a PCG32 generator whose stream picks the increment,
    /// seeded through SplitMix64. Each concern draws from its own stream, so the draws of one
    /// concern never shift those of another.
    /// </summary>
    public sealed class BotPrivateRandom
    {
        public const ulong BrainStream = 0UL;
        public const ulong LobbyArrivalStream = 1UL;
        public const ulong RematchDepartureStream = 2UL;
        public const ulong InputClockStream = 3UL;
        public const ulong AimStream = 4UL;
        public const ulong FleePathStream = 5UL;

        const ulong Multiplier = 6364136223846793005UL;

        ulong state;
        readonly ulong increment;

        public BotPrivateRandom(uint seed, ulong stream)
        {
            Seed = seed;
            Stream = stream;
            // The increment must be odd for the generator to reach its full period. The shift
            // drops bit 63 of the stream, so two streams that differ only in that bit produce the
            // same sequence.
            increment = (stream << 1) | 1UL;
            state = 0UL;
            // The seeding order is draw, add the mixed seed, draw. Changing it changes every
            // sequence for every existing seed. Both draws count in Draws, so a new generator
            // starts at 2.
            NextUInt();
            state += SplitMix64(seed);
            NextUInt();
        }

        public uint Seed { get; }
        public ulong Stream { get; }

        /// <summary>How many 32-bit values were drawn, the two seeding draws included.</summary>
        public long Draws { get; private set; }

        /// <summary>A non-negative seed for a <c>System.Random</c>, taken from this stream.</summary>
        public int NextSystemRandomSeed()
        {
            // Clearing the sign bit keeps the seed in 0..int.MaxValue.
            return (int)NextUInt() & int.MaxValue;
        }

        public uint NextUInt()
        {
            var previous = state;
            state = previous * Multiplier + increment;
            // The output comes from the state before the step, not from the new state.
            var shifted = (uint)(((previous >> 18) ^ previous) >> 27);
            var rotation = (int)(previous >> 59);
            Draws++;
            // The -rotation & 31 mask keeps both shifts in 0..31, so a rotation of 0 returns
            // shifted unchanged.
            return (shifted >> rotation) | (shifted << (-rotation & 31));
        }

        /// <summary>Unbiased integer in [minimum, maximum); the minimum when the range is empty.</summary>
        public int Range(int minimumInclusive, int maximumExclusive)
        {
            if (maximumExclusive <= minimumInclusive)
            {
                return minimumInclusive;
            }

            // Unsigned wraparound gives the true width even for negative bounds. For example,
            // minimum -5 and maximum 3 give a span of 8.
            var span = (ulong)maximumExclusive - (ulong)minimumInclusive;
            if (span > uint.MaxValue)
            {
                var wide = ((ulong)NextUInt() << 32) | NextUInt();
                return (int)(minimumInclusive + (long)(wide % span));
            }

            var bound = (uint)span;
            // This is 2^32 mod bound. Rejecting values below it leaves a count that is a multiple
            // of bound. For example, a bound of 100 gives a threshold of 96.
            var threshold = (0u - bound) % bound;
            uint value;
            do
            {
                value = NextUInt();
            }
            while (value < threshold);

            return (int)(minimumInclusive + (long)(value % bound));
        }

        public float Range(float minimumInclusive, float maximumInclusive)
        {
            return minimumInclusive + (maximumInclusive - minimumInclusive) * Value();
        }

        /// <summary>A value from zero to one, both ends included.</summary>
        public float Value()
        {
            // The top 24 bits fit a float exactly. Dividing by 2^24-1 makes 0xFFFFFF map to
            // exactly 1.
            return (NextUInt() >> 8) / 16777215f;
        }

        /// <summary>True with the given chance in percent.</summary>
        public bool PercentageTrue(float probability)
        {
            // Range(0, 100) gives 0..99. A probability of 0 or below is never true, and 100 or
            // above is always true. A fraction rounds up: 12.5 accepts 0..12, which is 13 percent.
            return Range(0, 100) < probability;
        }

        static ulong SplitMix64(ulong value)
        {
            var mixed = value + 0x9E3779B97F4A7C15UL;
            mixed = (mixed ^ (mixed >> 30)) * 0xBF58476D1CE4E5B9UL;
            mixed = (mixed ^ (mixed >> 27)) * 0x94D049BB133111EBUL;
            return mixed ^ (mixed >> 31);
        }
    }
}
