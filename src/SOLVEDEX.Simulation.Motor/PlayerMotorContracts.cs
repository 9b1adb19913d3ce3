/*
 * Enumerations shared by the player motor: archetype, actor state, execution status and failure
 * reason, dash decision, environment and overlap query results, collider kind, config validation
 * error, two flag sets, comparison class, and input drain and drop modes. Only the two flag sets,
 * the drain mode and the drop cause give explicit values, so every other enum here numbers its
 * members from 0 in declaration order, and its first member is its default.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public enum PlayerMotorArchetype
    {
        Default,
        Speedy,
        CannotAim,
        Kangaroo,
        StickyFeet,
        HopAround
    }

    /// <summary>
    /// Alive is 0, so a zero-initialized actor state reads as Alive rather than as unset.
    /// </summary>
    public enum PlayerMotorActorState
    {
        Alive,
        Dead,
        Falling
    }

    /// <summary>
    /// Success is 0, so a status field that was never written reads as Success; this field alone
    /// does not tell an unfilled result from a successful run.
    /// </summary>
    public enum PlayerMotorExecutionStatus
    {
        Success,
        InvalidConfig,
        InvalidState,
        InvalidInput,
        InputPhaseMismatch,
        UnsupportedContamination,
        UnsupportedEnvironment,
        UnsupportedCollision,
        OverlapFailure
    }

    /// <summary>
    /// Nineteen members with values 0 to 18; None is 0 and is the default.
    /// </summary>
    public enum PlayerMotorFailure
    {
        None,
        ConfigValidation,
        NonFiniteState,
        NonFiniteInput,
        NonPositiveTimeScaler,
        NullEnvironment,
        DashMustUseTryDash,
        ContaminatedState,
        HazardSafetyUnsupported,
        HazardStopUnsupported,
        SweepUnsupported,
        SweepInvalid,
        ColliderKindUnsupported,
        OverlapUnsupported,
        OverlapOverflow,
        OverlapInvalid,
        BooleanQueryUnsupported,
        BooleanQueryInvalid,
        InputTickMismatch
    }

    /// <summary>
    /// NotRequested is 0 and is the default; every member after Accepted begins with Rejected, nine
    /// in all.
    /// </summary>
    public enum PlayerMotorDashDecision
    {
        NotRequested,
        Accepted,
        RejectedCannotDash,
        RejectedStunned,
        RejectedFrozen,
        RejectedLunging,
        RejectedShowingOff,
        RejectedFalling,
        RejectedInvalidState,
        RejectedUnsupportedContamination,
        RejectedUnsupportedEnvironment
    }

    /// <summary>
    /// NotQueried is 0, so a zero-initialized status reads as never queried.
    /// </summary>
    public enum PlayerMotorEnvironmentQueryStatus
    {
        NotQueried,
        Supported,
        Unsupported,
        Invalid
    }

    /// <summary>
    /// Clear is 0 and is the default; Resolved through Invalid are 1 to 4.
    /// </summary>
    public enum PlayerMotorOverlapStatus
    {
        Clear,
        Resolved,
        Unsupported,
        Overflow,
        Invalid
    }

    /// <summary>
    /// None is 0 and Unknown is last, at 7.
    /// </summary>
    public enum PlayerMotorColliderKind
    {
        None,
        StaticObstacle,
        Destructable,
        Player,
        Decoy,
        Interactive,
        Dynamic,
        Unknown
    }

    /// <summary>
    /// None is 0; SchemaVersion through PhysicsRadiusProvenance take the values 1 to 16.
    /// </summary>
    public enum PlayerMotorConfigValidationError
    {
        None,
        SchemaVersion,
        NonFiniteValue,
        FixedDelta,
        ForceMass,
        Drag,
        Speed,
        DashTiming,
        DashDistance,
        ColliderRadius,
        EffectiveRadiusMismatch,
        LayerMask,
        CollisionContract,
        OverlapContract,
        LiteralProvenance,
        FixedDeltaProvenance,
        PhysicsRadiusProvenance
    }

    /// <summary>
    /// Int-backed bit flags, one bit per condition and combinable with bitwise OR; for example Dead
    /// | Falling is 6 and Stunned | Frozen is 24. The highest bit used is 27, which still fits in a
    /// signed int.
    /// </summary>
    [Flags]
    public enum PlayerMotorContaminationFlags
    {
        /// <summary>
        /// HasFlag(None) returns true for any value, so an empty set has to be tested by comparing
        /// for equality with None.
        /// </summary>
        None = 0,
        ColliderDisabled = 1 << 0,
        Dead = 1 << 1,
        Falling = 1 << 2,
        Stunned = 1 << 3,
        Frozen = 1 << 4,
        Lunging = 1 << 5,
        ShowingOff = 1 << 6,
        SpawningIn = 1 << 7,
        Aiming = 1 << 8,
        AimMoveLag = 1 << 9,
        Wading = 1 << 10,
        Slimed = 1 << 11,
        NonUnitSlideFactor = 1 << 12,
        ReverseInputs = 1 << 13,
        GoldenDisc = 1 << 14,
        MoveFaster = 1 << 15,
        Retrieve = 1 << 16,
        HideAndSeek = 1 << 17,
        Teleport = 1 << 18,
        DashThroughWalls = 1 << 19,
        Decoy = 1 << 20,
        MovingFloor = 1 << 21,
        DynamicCollision = 1 << 22,
        Pushback = 1 << 23,
        WetFloor = 1 << 24,
        InputPhaseAmbiguous = 1 << 25,
        InputFixedCadenceAmbiguous = 1 << 26,
        // Server-side anchor mark, outside the replicated motor bits (PlayableOnlineWireV28 accepts bits 0..26).
        SeatAbsent = 1 << 27
    }

    /// <summary>
    /// Backed by ulong because the bits run from 0 to 36, past the 32 bits of an int. The shifts
    /// use 1UL because for an int, 1 &lt;&lt; 32 masks the shift count to 0 and yields 1, the same
    /// value as FixedTick.
    /// </summary>
    [Flags]
    public enum PlayerMotorStateMismatch : ulong
    {
        None = 0,
        FixedTick = 1UL << 0,
        Position = 1UL << 1,
        Velocity = 1UL << 2,
        VelocityStored = 1UL << 3,
        Rotation = 1UL << 4,
        LastInputMove = 1UL << 5,
        LastRotation = 1UL << 6,
        ActorState = 1UL << 7,
        ColliderEnabled = 1UL << 8,
        CanWalk = 1UL << 9,
        CanDash = 1UL << 10,
        CanRotate = 1UL << 11,
        IsDashing = 1UL << 12,
        DashTimer = 1UL << 13,
        DashCooldownTimer = 1UL << 14,
        DashForce = 1UL << 15,
        DashDirection = 1UL << 16,
        CurrentDashAmount = 1UL << 17,
        StopDashOnHazards = 1UL << 18,
        Drag = 1UL << 19,
        SlideFactor = 1UL << 20,
        TimeScaler = 1UL << 21,
        AimMoveLag = 1UL << 22,
        IsDisarmed = 1UL << 23,
        IsStunned = 1UL << 24,
        IsFrozen = 1UL << 25,
        IsLunging = 1UL << 26,
        IsShowingOff = 1UL << 27,
        IsSpawningIn = 1UL << 28,
        IsAiming = 1UL << 29,
        IsWading = 1UL << 30,
        IsSlimed = 1UL << 31,
        IsFalling = 1UL << 32,
        FallTimer = 1UL << 33,
        FallAffordance = 1UL << 34,
        FallsSaved = 1UL << 35,
        /// <summary>
        /// Bit 36, the highest in this set; all 37 named bits together equal 2^37 - 1.
        /// </summary>
        ContaminationFlags = 1UL << 36
    }

    /// <summary>
    /// Match is 0, so a zero-initialized classification reads as Match.
    /// </summary>
    public enum PlayerMotorComparisonClassification
    {
        Match,
        Divergence,
        Unsupported
    }

    /// <summary>
    /// Byte-backed with explicit values, so each name keeps its number even if the members are
    /// reordered.
    /// </summary>
    public enum PlayerMotorInputDrainMode : byte
    {
        Rapide = 0,
        Historique = 1,
        Fraicheur = 2
    }

    /// <summary>
    /// Overflow is explicitly 0, so a zero-initialized drop cause reads as Overflow.
    /// </summary>
    public enum PlayerMotorInputDropCause : byte
    {
        Overflow = 0,
        Resync = 1,
        Decay = 2,
        Repetition = 3
    }
}
