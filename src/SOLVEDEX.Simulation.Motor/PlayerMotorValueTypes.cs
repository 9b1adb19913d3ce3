/*
 * Holds the result of comparing two motor states: a classification, a mask of mismatched fields
 * with the first one named, the shadow run's status and failure, two checksums, and per-axis and
 * scalar error amounts.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    [Serializable]
    public struct PlayerMotorComparison
    {
        /// <summary>
        /// A default-initialized comparison reads as Match with shadowStatus Success, shadowFailure
        /// None and an empty mask, and firstMismatchField is null.
        /// </summary>
        public PlayerMotorComparisonClassification classification;
        public PlayerMotorStateMismatch mismatchMask;
        public string firstMismatchField;
        public PlayerMotorExecutionStatus shadowStatus;
        public PlayerMotorFailure shadowFailure;
        public uint legacyChecksum;
        public uint shadowChecksum;
        public Vector2 positionAxisError;
        public Vector2 velocityAxisError;
        public Vector2 velocityStoredAxisError;
        public float positionError;
        public float velocityError;
        public float velocityStoredError;
        public float orientationError;
        public float dashTimerError;
        public float dashCooldownError;
    }
}
