/*
 * Compares a legacy motor state with a shadow motor state field by field and packages the result
 * with error sizes. Each field check sets its bit in a mismatch mask and records the name of the
 * first mismatching field, in the order the checks run. The classification is Unsupported whenever
 * the shadow step did not succeed; otherwise it is Match or Divergence, depending on whether the
 * mask is empty. Checksums of both states come from PlayerMotorStep.ComputeStateChecksum, and the
 * distances, per-axis errors and rotation angle are filled in whatever the classification.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public static class PlayerMotorComparator
    {
        /// <summary>
        /// The comparison is exact, with no tolerance: a position off by the smallest float step
        /// counts as a divergence, and the error fields show how large the difference is.
        /// </summary>
        public static PlayerMotorComparison Compare(
            in PlayerMotorState legacy,
            in PlayerMotorState shadow,
            PlayerMotorExecutionStatus shadowStatus,
            PlayerMotorFailure shadowFailure)
        {
            // first stays empty until a field differs; Add fills it once, and later mismatches
            // only set mask bits.
            var mask = PlayerMotorStateMismatch.None;
            var first = string.Empty;
            // The order of these calls decides which field firstMismatchField names; if both
            // velocity and drag differ, it reports velocity.
            Compare(legacy.fixedTick, shadow.fixedTick, PlayerMotorStateMismatch.FixedTick, nameof(PlayerMotorState.fixedTick), ref mask, ref first);
            Compare(legacy.position, shadow.position, PlayerMotorStateMismatch.Position, nameof(PlayerMotorState.position), ref mask, ref first);
            Compare(legacy.velocity, shadow.velocity, PlayerMotorStateMismatch.Velocity, nameof(PlayerMotorState.velocity), ref mask, ref first);
            Compare(legacy.velocityStored, shadow.velocityStored, PlayerMotorStateMismatch.VelocityStored, nameof(PlayerMotorState.velocityStored), ref mask, ref first);
            Compare(legacy.rotation, shadow.rotation, PlayerMotorStateMismatch.Rotation, nameof(PlayerMotorState.rotation), ref mask, ref first);
            Compare(legacy.lastInputMove, shadow.lastInputMove, PlayerMotorStateMismatch.LastInputMove, nameof(PlayerMotorState.lastInputMove), ref mask, ref first);
            Compare(legacy.lastRotation, shadow.lastRotation, PlayerMotorStateMismatch.LastRotation, nameof(PlayerMotorState.lastRotation), ref mask, ref first);
            // Enum fields and the int fallsSaved go through the uint overload by cast. A negative
            // value wraps, but equal values stay equal after the cast, so the check still works.
            Compare((uint)legacy.actorState, (uint)shadow.actorState, PlayerMotorStateMismatch.ActorState, nameof(PlayerMotorState.actorState), ref mask, ref first);
            Compare(legacy.colliderEnabled, shadow.colliderEnabled, PlayerMotorStateMismatch.ColliderEnabled, nameof(PlayerMotorState.colliderEnabled), ref mask, ref first);
            Compare(legacy.canWalk, shadow.canWalk, PlayerMotorStateMismatch.CanWalk, nameof(PlayerMotorState.canWalk), ref mask, ref first);
            Compare(legacy.canDash, shadow.canDash, PlayerMotorStateMismatch.CanDash, nameof(PlayerMotorState.canDash), ref mask, ref first);
            Compare(legacy.canRotate, shadow.canRotate, PlayerMotorStateMismatch.CanRotate, nameof(PlayerMotorState.canRotate), ref mask, ref first);
            Compare(legacy.isDashing, shadow.isDashing, PlayerMotorStateMismatch.IsDashing, nameof(PlayerMotorState.isDashing), ref mask, ref first);
            Compare(legacy.dashTimer, shadow.dashTimer, PlayerMotorStateMismatch.DashTimer, nameof(PlayerMotorState.dashTimer), ref mask, ref first);
            Compare(legacy.dashCooldownTimer, shadow.dashCooldownTimer, PlayerMotorStateMismatch.DashCooldownTimer, nameof(PlayerMotorState.dashCooldownTimer), ref mask, ref first);
            Compare(legacy.dashForce, shadow.dashForce, PlayerMotorStateMismatch.DashForce, nameof(PlayerMotorState.dashForce), ref mask, ref first);
            Compare(legacy.dashDirection, shadow.dashDirection, PlayerMotorStateMismatch.DashDirection, nameof(PlayerMotorState.dashDirection), ref mask, ref first);
            Compare(legacy.currentDashAmt, shadow.currentDashAmt, PlayerMotorStateMismatch.CurrentDashAmount, nameof(PlayerMotorState.currentDashAmt), ref mask, ref first);
            Compare(legacy.stopDashOnHazards, shadow.stopDashOnHazards, PlayerMotorStateMismatch.StopDashOnHazards, nameof(PlayerMotorState.stopDashOnHazards), ref mask, ref first);
            Compare(legacy.drag, shadow.drag, PlayerMotorStateMismatch.Drag, nameof(PlayerMotorState.drag), ref mask, ref first);
            Compare(legacy.slideFactor, shadow.slideFactor, PlayerMotorStateMismatch.SlideFactor, nameof(PlayerMotorState.slideFactor), ref mask, ref first);
            Compare(legacy.timeScaler, shadow.timeScaler, PlayerMotorStateMismatch.TimeScaler, nameof(PlayerMotorState.timeScaler), ref mask, ref first);
            Compare(legacy.aimMoveLag, shadow.aimMoveLag, PlayerMotorStateMismatch.AimMoveLag, nameof(PlayerMotorState.aimMoveLag), ref mask, ref first);
            Compare(legacy.isDisarmed, shadow.isDisarmed, PlayerMotorStateMismatch.IsDisarmed, nameof(PlayerMotorState.isDisarmed), ref mask, ref first);
            Compare(legacy.isStunned, shadow.isStunned, PlayerMotorStateMismatch.IsStunned, nameof(PlayerMotorState.isStunned), ref mask, ref first);
            Compare(legacy.isFrozen, shadow.isFrozen, PlayerMotorStateMismatch.IsFrozen, nameof(PlayerMotorState.isFrozen), ref mask, ref first);
            Compare(legacy.isLunging, shadow.isLunging, PlayerMotorStateMismatch.IsLunging, nameof(PlayerMotorState.isLunging), ref mask, ref first);
            Compare(legacy.isShowingOff, shadow.isShowingOff, PlayerMotorStateMismatch.IsShowingOff, nameof(PlayerMotorState.isShowingOff), ref mask, ref first);
            Compare(legacy.isSpawningIn, shadow.isSpawningIn, PlayerMotorStateMismatch.IsSpawningIn, nameof(PlayerMotorState.isSpawningIn), ref mask, ref first);
            Compare(legacy.isAiming, shadow.isAiming, PlayerMotorStateMismatch.IsAiming, nameof(PlayerMotorState.isAiming), ref mask, ref first);
            Compare(legacy.isWading, shadow.isWading, PlayerMotorStateMismatch.IsWading, nameof(PlayerMotorState.isWading), ref mask, ref first);
            Compare(legacy.isSlimed, shadow.isSlimed, PlayerMotorStateMismatch.IsSlimed, nameof(PlayerMotorState.isSlimed), ref mask, ref first);
            Compare(legacy.isFalling, shadow.isFalling, PlayerMotorStateMismatch.IsFalling, nameof(PlayerMotorState.isFalling), ref mask, ref first);
            Compare(legacy.fallTimer, shadow.fallTimer, PlayerMotorStateMismatch.FallTimer, nameof(PlayerMotorState.fallTimer), ref mask, ref first);
            Compare(legacy.fallAffordance, shadow.fallAffordance, PlayerMotorStateMismatch.FallAffordance, nameof(PlayerMotorState.fallAffordance), ref mask, ref first);
            Compare((uint)legacy.fallsSaved, (uint)shadow.fallsSaved, PlayerMotorStateMismatch.FallsSaved, nameof(PlayerMotorState.fallsSaved), ref mask, ref first);
            Compare((uint)legacy.contaminationFlags, (uint)shadow.contaminationFlags, PlayerMotorStateMismatch.ContaminationFlags, nameof(PlayerMotorState.contaminationFlags), ref mask, ref first);
            // A shadow status other than Success overrides the mask. The classification becomes
            // Unsupported, and firstMismatchField becomes "shadow:" followed by the status name,
            // "/" and the failure name, even when fields also differ; the mask is still returned.
            bool executionMismatch = shadowStatus != PlayerMotorExecutionStatus.Success;
            // The error fields are filled in every case: per-axis absolute differences, Euclidean
            // distances, Quaternion.Angle in degrees and absolute timer differences. For example,
            // positions (1, 2) and (4, 6) give an axis error of (3, 4) and a positionError of 5.
            return new PlayerMotorComparison
            {
                classification = executionMismatch
                    ? PlayerMotorComparisonClassification.Unsupported
                    : (mask == PlayerMotorStateMismatch.None ? PlayerMotorComparisonClassification.Match : PlayerMotorComparisonClassification.Divergence),
                mismatchMask = mask,
                firstMismatchField = executionMismatch ? "shadow:" + shadowStatus + "/" + shadowFailure : first,
                shadowStatus = shadowStatus,
                shadowFailure = shadowFailure,
                legacyChecksum = PlayerMotorStep.ComputeStateChecksum(in legacy),
                shadowChecksum = PlayerMotorStep.ComputeStateChecksum(in shadow),
                positionAxisError = Abs(legacy.position - shadow.position),
                velocityAxisError = Abs(legacy.velocity - shadow.velocity),
                velocityStoredAxisError = Abs(legacy.velocityStored - shadow.velocityStored),
                positionError = Vector2.Distance(legacy.position, shadow.position),
                velocityError = Vector2.Distance(legacy.velocity, shadow.velocity),
                velocityStoredError = Vector2.Distance(legacy.velocityStored, shadow.velocityStored),
                orientationError = Quaternion.Angle(legacy.rotation, shadow.rotation),
                dashTimerError = Mathf.Abs(legacy.dashTimer - shadow.dashTimer),
                dashCooldownError = Mathf.Abs(legacy.dashCooldownTimer - shadow.dashCooldownTimer),
            };
        }

        static Vector2 Abs(Vector2 value) => new Vector2(Mathf.Abs(value.x), Mathf.Abs(value.y));
        /// <summary>
        /// Uses float.Equals rather than !=, and NaN.Equals(NaN) is true, so two NaN values count
        /// as a match even though the matching error field would be NaN.
        /// </summary>
        static void Compare(float left, float right, PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { if (!left.Equals(right)) Add(bit, name, ref mask, ref first); }
        static void Compare(uint left, uint right, PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { if (left != right) Add(bit, name, ref mask, ref first); }
        static void Compare(bool left, bool right, PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { if (left != right) Add(bit, name, ref mask, ref first); }
        /// <summary>
        /// Vector2 and Quaternion Equals compare components exactly, unlike Unity's == operators,
        /// which allow a small tolerance. Rotations q and -q describe the same orientation yet set
        /// the Rotation bit, while Quaternion.Angle gives an orientationError of 0 for them.
        /// </summary>
        static void Compare(Vector2 left, Vector2 right, PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { if (!left.Equals(right)) Add(bit, name, ref mask, ref first); }
        static void Compare(Quaternion left, Quaternion right, PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { if (!left.Equals(right)) Add(bit, name, ref mask, ref first); }
        /// <summary>
        /// Sets the bit and keeps only the first name; IsNullOrEmpty is enough because every name
        /// passed in is non-empty nameof text.
        /// </summary>
        static void Add(PlayerMotorStateMismatch bit, string name, ref PlayerMotorStateMismatch mask, ref string first) { mask |= bit; if (string.IsNullOrEmpty(first)) first = name; }
    }
}
