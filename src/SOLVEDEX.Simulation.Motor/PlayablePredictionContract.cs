/*
 * Contracts for the predicted simulation: per-tick input, per-tick result, snapshot result, and
 * records of predicted actions and predicted world actions. A tick result embeds a
 * PlayableOnlineChargeThrowTransition, so a tick's charge-throw outcome travels in the same record
 * as its attack and dash outcomes.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Numbering starts at 1, so a zero-initialized PlayableOnlinePredictedActionEntry has a kind
    /// that matches neither named member.
    /// </summary>
    public enum PlayableOnlinePredictedActionKind : byte
    {
        Attack = 1,
        Throw = 2
    }

    [Serializable]
    public struct PlayableOnlinePredictedActionEntry
    {
        public PlayableOnlinePredictedActionKind kind;
        public uint inputTick;
        public int variant;
        public int heldDiscCountBefore;
        public bool confirmed;
        public uint entityId;
    }

    public struct PlayableOnlinePredictedWorldActionEntry
    {
        public PlayableOnlinePredictedWorldActionKind Kind;
        public int TargetId;
        public uint CausalInputTick;
        public double ConfirmationDeadlineSeconds;
    }

    /// <summary>
    /// This enum also starts at 1, so 0 has no name here either.
    /// </summary>
    public enum PlayableOnlinePredictedWorldActionKind : byte
    {
        Interaction = 1,
        Destruction = 2
    }

    /// <summary>
    /// Int-backed, unlike the byte-backed action kinds; None is 0, so a default
    /// PlayableOnlineSimSnapshotResult reports band None.
    /// </summary>
    public enum PlayableOnlineSimCorrectionBand
    {
        None,
        Seeded,
        Retained,
        Adopted,
        Teleport
    }

    [Serializable]
    public struct PlayableOnlineSimInput
    {
        public uint tick;
        public Vector2 move;
        public Vector2 aim;
        public bool aimExplicit;
        public bool dashEdge;
        public bool attackEdge;
        public bool throwReleaseEdge;
        public bool throwHeld;
        public bool throwHeldPreviousTick;
        public bool attackBudgetAvailable;
        public bool discAvailable;
        public int heldDiscCount;
        public bool throwBudgetAvailable;
    }

    [Serializable]
    public struct PlayableOnlineSimTickResult
    {
        public uint tick;
        public bool attackAccepted;
        public uint attackCausalTick;
        public Vector2 attackDirection;
        public Vector2 attackLegacyExpectedDirection;
        public bool attackCanWalkAtKick;
        public int attackBudgetBefore;
        public int attackVariant;
        public bool dashAccepted;
        public Vector2 dashDirection;
        public bool dashStartedThisTick;
        public uint dashCausalTick;
        public PlayableOnlineChargeThrowTransition chargeTransition;
        /// <summary>
        /// A default-initialized result has simulated false, as it does every other flag, with tick
        /// 0.
        /// </summary>
        public bool simulated;
    }

    [Serializable]
    public struct PlayableOnlineSimSnapshotResult
    {
        public bool accepted;
        public uint acknowledgedTick;
        public uint replayedTicks;
        public PlayableOnlineSimCorrectionBand band;
        public float positionError;
        public float rotationErrorDegrees;
        public bool dashStartedDuringReplay;
        public Vector2 replayDashDirection;
        public uint replayDashCausalTick;
        public Vector2 renderedPositionDelta;
        public float renderedRotationDelta;
    }
}
