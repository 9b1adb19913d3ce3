/*
 * Carries one fixed tick's worth of player motor input: a move vector, dash request flags, an aim
 * vector with its explicit flag, and the sequence and tick numbers that place it in order. The two
 * computed properties let a consumer cap the move at unit length and reject NaN or infinite
 * components before using it.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    [Serializable]
    public struct PlayerMotorInput
    {
        public Vector2 move;
        public bool dashRequested;
        public uint sequence;
        public uint fixedTick;
        public bool rawDashPressed;
        public bool bufferedDashAttempt;
        public bool legacyDashAccepted;
        public Vector2 aim;
        public bool aimExplicit;

        public PlayerMotorInput(
            Vector2 move,
            bool dashRequested,
            uint sequence,
            uint fixedTick,
            bool rawDashPressed = false,
            bool bufferedDashAttempt = false,
            bool legacyDashAccepted = false,
            Vector2 aim = default,
            bool aimExplicit = false)
        {
            this.move = move;
            this.dashRequested = dashRequested;
            this.sequence = sequence;
            this.fixedTick = fixedTick;
            this.rawDashPressed = rawDashPressed;
            this.bufferedDashAttempt = bufferedDashAttempt;
            this.legacyDashAccepted = legacyDashAccepted;
            this.aim = aim;
            this.aimExplicit = aimExplicit;
        }

        /// <summary>
        /// ClampMagnitude keeps the direction but caps the length at 1, so (3, 4) becomes (0.6,
        /// 0.8), while shorter vectors pass through unchanged.
        /// </summary>
        public Vector2 ClampedMove => Vector2.ClampMagnitude(move, 1f);
        public bool HasFiniteMove =>
            !float.IsNaN(move.x) && !float.IsInfinity(move.x) &&
            !float.IsNaN(move.y) && !float.IsInfinity(move.y);
    }
}
