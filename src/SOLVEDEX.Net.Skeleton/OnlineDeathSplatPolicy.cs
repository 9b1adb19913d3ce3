/*
 * Computes a deterministic 2D offset for each death splat, with no random state, so every client
 * computes the same result. The server tick, actor slot and splat index are folded into one seed.
 * That seed is hashed once per axis, each axis with its own seed. The low 24 bits of each hash are
 * then scaled into [-1.5, 1.5].
 */
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Decalages deterministes des eclaboussures de mort: le meme tick serveur, le meme siege et
    /// le meme index donnent le meme decalage sur chaque client, dans [-HalfExtent, HalfExtent].
    /// </summary>
    public static class OnlineDeathSplatPolicy
    {
        public const int SplatCount = 3;
        private const float HalfExtent = 1.5f;

        private const int SlotMultiplier = -1640531527;
        private const int SplatMultiplier = -2048144789;
        private const int AxisXSeed = -1525552717;
        private const int AxisYSeed = 1675113877;

        public static Vector2 ResolveOffset(uint deathServerTick, int actorSlot, int splatIndex)
        {
            // Adding one to the slot and the index keeps slot 0 and index 0 from zeroing their
            // products, and unchecked lets the multiplications wrap instead of throwing.
            int seed = unchecked((int)deathServerTick
                ^ (actorSlot + 1) * SlotMultiplier
                ^ (splatIndex + 1) * SplatMultiplier);
            // XOR-ing different axis seeds into the same seed before mixing gives x and y
            // independent values.
            float x = ToSignedRange(Mix(unchecked((uint)(seed ^ AxisXSeed))));
            float y = ToSignedRange(Mix(unchecked((uint)(seed ^ AxisYSeed))));
            return new Vector2(x, y);
        }

        private static uint Mix(uint value)
        {
            unchecked
            {
                value ^= value >> 16;
                value *= 2146121005u;
                value ^= value >> 15;
                value *= 2221713035u;
                value ^= value >> 16;
                return value;
            }
        }

        private static float ToSignedRange(uint value)
        {
            // Masking keeps 0..16777215, and dividing maps that to 0..1. For example, 0 gives
            // -1.5, 16777215 gives 1.5, and 8388608 gives almost 0.
            return (value & 0xFFFFFFu) / 16777215f * (HalfExtent * 2f) - HalfExtent;
        }
    }
}
