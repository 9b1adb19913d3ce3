/*
 * Value types for disc flight: two byte-backed enums name the flight phase and the kind of a
 * motion sample, and structs carry boundaries, samples, the environment handed to the flight code
 * and a sampled pose. The boundary and sample structs each hold two positions and two velocities
 * for a single tick, labelled left and right.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public enum PlayableOnlineDiscFlightPhase : byte
    {
        Throwing,
        Returning,
        Free,
        Dropped
    }

    /// <summary>
    /// Byte-backed with values 0 to 4; Snapshot is 0, so a zero-initialized sample or boundary
    /// reports Snapshot as its kind.
    /// </summary>
    public enum PlayableOnlineDiscSampleKind : byte
    {
        Snapshot,
        Spawn,
        Ricochet,
        Terminal,
        Teleport
    }

    public struct PlayableOnlineDiscBoundary
    {
        public uint Tick;
        public PlayableOnlineDiscSampleKind Kind;
        public Vector2 PositionLeft;
        public Vector2 PositionRight;
        public Vector2 VelocityLeft;
        public Vector2 VelocityRight;
        public bool Terminal;
    }

    public struct PlayableOnlineDiscFlightEnvironment
    {
        public Vector2 discPosition;
        public Vector2 ownerPosition;
        public float retrieveCharge;
        public Vector2[] homingCandidates;
        /// <summary>
        /// This count is kept apart from the array, so it has to be kept consistent with
        /// homingCandidates by whoever fills the struct.
        /// </summary>
        public int homingCandidateCount;
        /// <summary>
        /// A delegate field; in a default-initialized environment it is null, and so is
        /// homingCandidates.
        /// </summary>
        public Func<Vector2, Vector2, bool> hasObstacleBetween;
    }

    /// <summary>
    /// Matches PlayableOnlineDiscBoundary field for field, except that it adds Order and has no
    /// Terminal bool; Kind still offers a Terminal member.
    /// </summary>
    public struct PlayableOnlineDiscSample
    {
        public uint Tick;
        public uint Order;
        public PlayableOnlineDiscSampleKind Kind;

        // Pour les boundaries, ce champ porte la position gauche du contrat interne.
        public Vector2 Position;
        public Vector2 PositionRight;
        public Vector2 VelocityLeft;
        public Vector2 VelocityRight;
    }

    public struct PlayableOnlineDiscSampledPose
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 SegmentVelocityLeft;
        public Vector2 SegmentVelocityRight;
        public uint LeftTick;
        public uint RightTick;
        public PlayableOnlineDiscSampleKind BoundaryKind;
        public bool ExactBoundary;
        public bool Terminal;
        public bool UsedHermite;
        public bool HermiteFallback;
        public bool HermiteFallbackFirstObservation;
    }
}
