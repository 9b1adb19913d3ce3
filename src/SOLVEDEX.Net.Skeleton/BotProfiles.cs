/*
 * Declares bot-seat enums for brain kind, difficulty level and play style, a brain interface with
 * Init and Tick, and the query and solution structs for aiming a throw.
 */
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public enum BotSeatBrain : byte
    {
        Scripted = 0,
        Ml       = 1
    }

    public enum BotSeatLevel : byte
    {
        Easy       = 0,
        Medium     = 1,
        Hard       = 2,
        Impossible = 3
    }

    public enum BotSeatStyle : byte
    {
        Balanced   = 0,
        Aggressive = 1,
        Cautious   = 2,
        Collector  = 3,
        Support    = 4
    }

    public interface IBotBrain
    {
        /// <summary>
        /// The profile is taken by in reference, so it is read-only inside the call.
        /// </summary>
        void Init(in BotSeatProfile profil, int siege);
        void Tick(uint serverTick);
    }

    /// <summary>
    /// Holds positions and velocities for both shooter and target, together with aim power, a spin
    /// reference, a hit radius and a step length.
    /// </summary>
    public struct BotThrowAimQuery
    {
        public Vector2 ShooterPosition;
        public Vector2 ShooterVelocity;
        public Vector2 TargetPosition;
        public Vector2 TargetVelocity;
        public float AimPower;
        public Vector2 SpinReference;
        public float HitRadius;
        public float StepSeconds;
    }

    public struct BotThrowAimSolution
    {
        public Vector2 Direction;
        public float MissDistance;
        public float InterceptSeconds;
        public bool Reachable;
    }
}
