/*
 * Declares the local path echo vocabulary: a phase enum, a clearance result, an exit cause, action
 * bit flags, and the pose, input, snapshot, opponent envelope and frame counter structs that carry
 * these values.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Byte-backed; Authority is 0, so a zero-initialized phase reads as Authority.
    /// </summary>
    public enum PlayableOnlineLocalPathEchoPhase : byte { Authority, Arming, Echo, Exit }

    /// <summary>
    /// Eight members with values 0 to 7; Clear is 0 and is the default.
    /// </summary>
    public enum PlayableOnlineLocalPathEchoClearance : byte
    {
        Clear, StaticCollision, Hazard, OutOfBounds, Opponent, Dynamic, MovingSupport, Unsupported
    }

    /// <summary>
    /// Byte-backed with 22 members, values 0 to 21; None is 0 and is what a zero-initialized value
    /// holds.
    /// </summary>
    public enum PlayableOnlineLocalPathEchoExitCause : byte
    {
        None, Dash, Attack, Throw, Aim, Retrieve, Action, Collision, Hazard, OutOfBounds,
        Opponent, Dynamic, MovingSupport, Status, Powerup, AuthoritativeEvent, Teleport,
        InputGap, CatchUpLimit, QueryUnsupported, AckHistoryMissing, AckDivergence
    }

    /// <summary>
    /// Bit flags in a byte, so several actions can be set at once; for example Dash | Throw is 5,
    /// and all six named bits together make 63, which leaves 64 and 128 without names.
    /// </summary>
    [Flags]
    public enum PlayableOnlineLocalPathEchoActionFlags : byte
    {
        None = 0, Dash = 1, Attack = 2, Throw = 4, Aim = 8, Retrieve = 16, Other = 32
    }

    [Serializable]
    public struct PlayableOnlineLocalPathEchoPose
    {
        public uint tick;
        public Vector2 position;
        /// <summary>
        /// Unity's default Quaternion is all zeros rather than Quaternion.identity, so a
        /// default-initialized pose has no usable rotation until this field is set.
        /// </summary>
        public Quaternion rotation;
        public Vector2 velocity;
    }

    [Serializable]
    public struct PlayableOnlineLocalPathEchoInput
    {
        public uint tick;
        public Vector2 move;
        public PlayableOnlineLocalPathEchoActionFlags actions;
    }

    [Serializable]
    public struct PlayableOnlineLocalPathEchoSnapshot
    {
        public uint snapshotSequence;
        public uint serverTick;
        public uint ackedInputTick;
        public PlayerMotorState motor;
        public bool actorAlive;
        public bool characterVisible;
        public bool statusActive;
        public bool powerupActive;
        public bool movingSupportActive;
        public bool authoritativeEvent;
        public bool teleported;
        /// <summary>
        /// Can carry several action bits at once, combined with bitwise OR.
        /// </summary>
        public PlayableOnlineLocalPathEchoActionFlags actions;
        public Vector2 remotePosition;
        public Vector2 remoteVelocity;
        public bool remoteCollidable;
        public bool remoteStatusActive;
        public bool remotePowerupActive;
    }

    public struct PlayableOnlineLocalPathEchoOpponentEnvelope
    {
        public Vector2 projectedPosition;
        public float uncertaintyRadius;
        public float maximumSpeed;
        public float maximumAcceleration;
        public uint networkAgeTicks;
        public uint protectedTicks;
    }

    [Serializable]
    public struct PlayableOnlineLocalPathEchoPresentationCounters
    {
        /// <summary>
        /// Both counters are uint, so under C#'s default unchecked arithmetic they wrap to 0 after
        /// 4294967295.
        /// </summary>
        public uint authorityFrames;
        public uint echoFrames;
    }
}
