/*
 * Describes which transport drivers to run: always a primary kind and optionally a secondary one,
 * so DriverCount is 1 or 2. GetDriverKind maps driver ordinals 0 and 1 to those kinds in order.
 */
using System;

namespace SOLVEDEX.Net.Contracts
{
    public readonly struct TransportMultiplexerPlan
    {
        public TransportKind Primary { get; }
        public bool HasSecondary { get; }
        public TransportKind Secondary { get; }

        public int DriverCount
        {
            get { return HasSecondary ? 2 : 1; }
        }

        internal TransportMultiplexerPlan(TransportKind primary, bool hasSecondary,
                                          TransportKind secondary)
        {
            Primary = primary;
            HasSecondary = hasSecondary;
            Secondary = secondary;
        }

        /// <summary>
        /// Ordinal 1 is valid only when HasSecondary is set. Any other ordinal throws
        /// ArgumentOutOfRangeException, for example ordinal 1 on a single-driver plan.
        /// </summary>
        public TransportKind GetDriverKind(int ordinal)
        {
            if (ordinal == 0)
            {
                return Primary;
            }
            if (ordinal == 1 && HasSecondary)
            {
                return Secondary;
            }
            throw new ArgumentOutOfRangeException("ordinal", ordinal,
                "Unknown transport driver ordinal.");
        }
    }
}
