namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Politique pure de choix de l'ambiance de ronde. Elle distribue les manches, sans etat.
    /// </summary>
    public static class OnlineRoundAmbiencePolicy
    {
        /// <summary>Proportion des manches eligibles servie de nuit : 1/2.</summary>
        public const uint NightNumerator = 1u;
        public const uint NightDenominator = 2u;

        private const uint NightSalt = 0x27D4EB2Fu;
        private const uint MapIdSpread = 0x9E3779B1u;

        /// <summary>Version prete a l'emploi lisant le garde-fou de nuit de la carte.</summary>
        public static bool IsNightRound(CarteDuCatalogue carte, uint roundSeed)
        {
            // A null map is never a night round.
            return carte != null && IsNightRound(carte.Nuit, carte.Id, roundSeed);
        }

        /// <summary>
        /// Meme verdict que la version prete a l'emploi, prise sur les champs du message
        /// d'ambiance : le client recalcule depuis un message qui ne porte pas l'objet carte.
        /// </summary>
        public static bool IsNightRound(bool nightAllowed, int wireMapId, uint roundSeed)
        {
            if (!nightAllowed)
            {
                return false;
            }

            // Server and client must feed identical inputs. The map id spreads verdicts so that
            // maps sharing a seed differ, and a negative id simply wraps as uint.
            uint h = Mix(roundSeed ^ (((uint)wireMapId) * MapIdSpread) ^ NightSalt);
            // Night when h * 2 < 2^32, so when h < 2^31, which is about half the hashes. The ulong
            // keeps h * 2 from wrapping. For example, h = 0x7FFFFFFF gives night and h =
            // 0x80000000 gives day.
            return (ulong)h * NightDenominator < NightNumerator * 4294967296UL;
        }

        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x7FEB352Du;
            value ^= value >> 15;
            value *= 0x846CA68Bu;
            value ^= value >> 16;
            return value;
        }
    }
}
