/*
 * Collects the outcome of one motor step: the execution status with its dash decision and failure,
 * the resulting state and its position, velocity and orientation deltas, and the contamination
 * observed. It also holds the overlap and sweep results, the dash floor and hazard queries
 * together with the positions they were taken at, and a state checksum. Succeeded is true only
 * when the status is Success.
 */
using System;

namespace SOLVEDEX.Simulation.Motor
{
    [Serializable]
    public struct PlayerMotorResult
    {
        public PlayerMotorExecutionStatus status;
        public PlayerMotorDashDecision dashDecision;
        public PlayerMotorFailure failure;
        public PlayerMotorState state;
        public UnityEngine.Vector2 positionDelta;
        public UnityEngine.Vector2 velocityDelta;
        public float orientationDelta;
        public PlayerMotorContaminationFlags observedContamination;
        public PlayerMotorOverlapResult overlap;
        public PlayerMotorSweepResult firstSweep;
        public PlayerMotorSweepResult secondSweep;
        public PlayerMotorSweepResult dashSafetyFirstSweep;
        public PlayerMotorSweepResult dashSafetySecondSweep;
        public UnityEngine.Vector2 dashFloorAtHitPosition;
        public UnityEngine.Vector2 dashFloorBehindHitPosition;
        public PlayerMotorBooleanQuery dashFloorAtHit;
        public PlayerMotorBooleanQuery dashFloorBehindHit;
        public UnityEngine.Vector2 dashHazardFirstPosition;
        public UnityEngine.Vector2 dashHazardMiddlePosition;
        public UnityEngine.Vector2 dashHazardEndPosition;
        public PlayerMotorBooleanQuery dashHazardFirst;
        public PlayerMotorBooleanQuery dashHazardMiddle;
        public PlayerMotorBooleanQuery dashHazardEnd;
        public uint stateChecksum;

        public bool Succeeded => status == PlayerMotorExecutionStatus.Success;
    }
}
