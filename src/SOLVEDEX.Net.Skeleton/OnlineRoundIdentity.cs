/*
 * Declares the returnee barrier verdict and a level-transition frame of epoch, round number, byte
 * map id and round seed.
 */
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineReturneeBarrierVerdict : byte
    {
        Proceed = 0,
        HoldForReturnees = 1,
        StationWithoutHuman = 2
    }

    public struct PlayableOnlineLevelTransitionFrameV15
    {
        public uint Epoch;
        public int RoundNumber;
        public byte MapId;
        public uint RoundSeed;
    }
}
