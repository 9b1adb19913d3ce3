/*
 * Holds the whole simulated motor state of one player at a fixed tick: kinematics, facing, ability
 * gates, dash timers, movement modifiers, status flags and fall data. CreateReference builds a
 * starting state from a position, a facing and a config, taking dash duration and drag from the
 * config. GetObservedContamination folds the status fields into a flag set, and
 * HasFiniteCoreValues screens every float for NaN or infinity.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    [Serializable]
    public struct PlayerMotorState
    {
        public uint fixedTick;
        public Vector2 position;
        public Vector2 velocity;
        public Vector2 velocityStored;
        public Quaternion rotation;
        public Vector2 lastInputMove;
        public Vector2 lastRotation;
        public PlayerMotorActorState actorState;
        public bool colliderEnabled;
        public bool canWalk;
        public bool canDash;
        public bool canRotate;
        public bool isDashing;
        public float dashTimer;
        public float dashCooldownTimer;
        public float dashForce;
        public Vector2 dashDirection;
        public float currentDashAmt;
        public bool stopDashOnHazards;
        public float drag;
        public float slideFactor;
        public float timeScaler;
        public float aimMoveLag;
        public bool isDisarmed;
        public bool isStunned;
        public bool isFrozen;
        public bool isLunging;
        public bool isShowingOff;
        public bool isSpawningIn;
        public bool isAiming;
        public bool isWading;
        public bool isSlimed;

        public bool isFalling;
        public float fallTimer;
        public float fallAffordance;
        public int fallsSaved;

        public PlayerMotorContaminationFlags contaminationFlags;

        /// <summary>
        /// Uses a config built by CreateLegacyDefaults from the legacy fixed delta and collider
        /// constants.
        /// </summary>
        public static PlayerMotorState CreateReference(Vector2 position, Vector2 facing) =>
            CreateReference(position, facing, PlayerMotorConfig.CreateLegacyDefaults(PlayerMotorConfig.LegacyFixedDelta, PlayerMotorConfig.LegacyColliderLocalRadius, PlayerMotorConfig.LegacyColliderLossyScaleX));

        /// <summary>
        /// Fields missing from the initializer keep their defaults, so isFalling, fallTimer and
        /// fallsSaved start at false or 0 and the status flags are off. lastInputMove and
        /// lastRotation take the facing exactly as given, without normalising, and rotation is
        /// derived from it.
        /// </summary>
        public static PlayerMotorState CreateReference(
            Vector2 position,
            Vector2 facing,
            in PlayerMotorConfig config) => new PlayerMotorState
        {
            fixedTick = 0u,
            position = position,
            velocity = Vector2.zero,
            velocityStored = Vector2.zero,
            rotation = RotationFor(facing),
            lastInputMove = facing,
            lastRotation = facing,
            actorState = PlayerMotorActorState.Alive,
            colliderEnabled = true,
            canWalk = true,
            canDash = true,
            canRotate = true,
            isDashing = false,
            dashTimer = config.dashDuration,
            dashCooldownTimer = 0f,
            dashForce = 0f,
            dashDirection = Vector2.zero,
            currentDashAmt = 0f,
            stopDashOnHazards = false,
            drag = config.defaultDrag,
            slideFactor = 1f,
            timeScaler = 1f,
            aimMoveLag = 0f,
            isDisarmed = false,
            fallAffordance = 0.33f,
            contaminationFlags = PlayerMotorContaminationFlags.None,
        };

        /// <summary>
        /// Starts from the stored flags and ORs in a bit for each condition the live fields imply,
        /// so a flag is reported if either source has it; for example, a stunned, wading state adds
        /// Stunned and Wading.
        /// </summary>
        public PlayerMotorContaminationFlags GetObservedContamination()
        {
            var flags = contaminationFlags;
            if (!colliderEnabled) flags |= PlayerMotorContaminationFlags.ColliderDisabled;
            if (actorState == PlayerMotorActorState.Dead) flags |= PlayerMotorContaminationFlags.Dead;
            // Falling is reported from either the actor state or the isFalling field.
            if (actorState == PlayerMotorActorState.Falling || isFalling) flags |= PlayerMotorContaminationFlags.Falling;
            if (isStunned) flags |= PlayerMotorContaminationFlags.Stunned;
            if (isFrozen) flags |= PlayerMotorContaminationFlags.Frozen;
            if (isLunging) flags |= PlayerMotorContaminationFlags.Lunging;
            if (isShowingOff) flags |= PlayerMotorContaminationFlags.ShowingOff;
            if (isSpawningIn) flags |= PlayerMotorContaminationFlags.SpawningIn;
            if (isAiming) flags |= PlayerMotorContaminationFlags.Aiming;
            if (aimMoveLag > 0f) flags |= PlayerMotorContaminationFlags.AimMoveLag;
            if (isWading) flags |= PlayerMotorContaminationFlags.Wading;
            if (isSlimed) flags |= PlayerMotorContaminationFlags.Slimed;
            // The comparison is exact: any slideFactor other than exactly 1, even 0.9999, sets the
            // flag.
            if (!slideFactor.Equals(1f)) flags |= PlayerMotorContaminationFlags.NonUnitSlideFactor;
            return flags;
        }

        /// <summary>
        /// Covers every float field, including all four quaternion components; the bool, int and
        /// enum fields cannot hold NaN and are not checked.
        /// </summary>
        public bool HasFiniteCoreValues() =>
            IsFinite(position.x) && IsFinite(position.y) &&
            IsFinite(velocity.x) && IsFinite(velocity.y) &&
            IsFinite(velocityStored.x) && IsFinite(velocityStored.y) &&
            IsFinite(rotation.x) && IsFinite(rotation.y) && IsFinite(rotation.z) && IsFinite(rotation.w) &&
            IsFinite(lastInputMove.x) && IsFinite(lastInputMove.y) &&
            IsFinite(lastRotation.x) && IsFinite(lastRotation.y) &&
            IsFinite(dashTimer) && IsFinite(dashCooldownTimer) && IsFinite(dashForce) &&
            IsFinite(dashDirection.x) && IsFinite(dashDirection.y) && IsFinite(currentDashAmt) &&
            IsFinite(drag) && IsFinite(slideFactor) && IsFinite(timeScaler) && IsFinite(aimMoveLag) &&
            IsFinite(fallTimer) && IsFinite(fallAffordance);

        /// <summary>
        /// Turns a 2D direction into a rotation about Z, offset by -90 degrees, so (0, 1) gives 0
        /// and (1, 0) gives -90. A zero vector gives Atan2(0, 0) = 0, and so -90.
        /// </summary>
        static Quaternion RotationFor(Vector2 direction) =>
            Quaternion.AngleAxis(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f, Vector3.forward);
        static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
