/*
 * Defines the motor's tuning record: speeds, dash timing and distances, collider radius, layer
 * masks, collision and overlap limits, and three provenance strings. CreateLegacyDefaults fills
 * every field from the Legacy constants plus three caller values. TryValidate accepts a record
 * only if each field matches those constants exactly, and ComputeCanonicalHash turns all fields
 * into a SHA-256 fingerprint. A field added to the struct is compared and fingerprinted only if it
 * is also added to TryValidate, AllFinite and ComputeCanonicalHash.
 */
namespace SOLVEDEX.Simulation.Motor
{
    using System;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Fields are public and can hold anything; TryValidate reports whether a record matches the
    /// Legacy constants.
    /// </summary>
    [Serializable]
    public struct PlayerMotorConfig
    {
        /// <summary>
        /// TryValidate rejects any other schemaVersion before checking anything else.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Compared with float.Equals, so the value must be exactly this float; 1f / 60f is a
        /// different float and fails with FixedDelta.
        /// </summary>
        public const float LegacyFixedDelta = 0.016666f;
        public const float LegacyForceMass = 1f;
        public const float LegacyDefaultDrag = 11f;
        public const float LegacySpeedLimit = 40f;
        public const float LegacyTurningSpeed = 12f;
        public const float LegacyWalkSpeed = 200f;
        public const float LegacyWalkSpeedUnarmed = 230f;
        public const float LegacyDashSpeed = 660f;
        public const float LegacyDashDuration = 0.2f;
        public const float LegacyDashCooldown = 0.55f;
        public const float LegacyDashCooldownMoveThreshold = 0f;
        /// <summary>
        /// With the scale below, the effective radius is 0.66 × 1.33 ≈ 0.878, which also bounds
        /// overlapRadiusInset.
        /// </summary>
        public const float LegacyColliderLocalRadius = 0.66f;
        public const float LegacyColliderLossyScaleX = 1.33f;
        public const float LegacyDashDistanceInvulnerable = 9.45f;
        public const float LegacyDashDistance = 11.06f;
        /// <summary>
        /// Bit masks; hazard and floor share bit 30, and the collision mask is obstacle | player,
        /// bits 8 and 9.
        /// </summary>
        public const int LegacyObstacleMask = 1 << 8;
        public const int LegacyPlayerMask = 1 << 9;
        public const int LegacyHazardMask = (1 << 17) + (1 << 30);
        public const int LegacyFloorMask = (1 << 16) + (1 << 29) + (1 << 30);
        public const int LegacyDestructablesMask = 1 << 15;
        public const int LegacyTriggerMask = (1 << 20) + (1 << 21);
        /// <summary>
        /// Exact-match limits checked under CollisionContract and OverlapContract.
        /// </summary>
        public const int LegacyCollisionMaxCasts = 2;
        public const float LegacyCollisionSlideEpsilon = 0.01f;
        public const int LegacyOverlapMaxProcessedDepth = 5;
        public const float LegacyOverlapRadiusInset = 0.01f;
        /// <summary>
        /// Text that TryValidate requires verbatim by ordinal comparison and that the hash
        /// includes, so changing one character changes both outcomes.
        /// </summary>
        public const string LegacyLiteralProvenance = "Actor.cs:79-196,807-845,951-995,1936-2193;Player.cs:1263-1401;VectorExt.cs:35-42;Easing.cs:21-29";
        public const string LegacyFixedDeltaProvenance = "Time.fixedDeltaTime runtime capture; ProjectSettings/TimeManager.asset:6";
        public const string LegacyPhysicsRadiusProvenance = "Actor.Start:572 = CircleCollider2D.radius * Transform.lossyScale.x";

        public int schemaVersion;
        /// <summary>
        /// Taken from the caller by CreateLegacyDefaults but still required to equal
        /// LegacyFixedDelta.
        /// </summary>
        public float fixedDelta;
        public float forceMass;
        public float defaultDrag;
        public float speedLimit;
        public float turningSpeed;
        public float walkSpeed;
        public float walkSpeedUnarmed;
        public float dashSpeed;
        public float dashDuration;
        public float dashCooldown;
        public float dashCooldownMoveThreshold;
        public float colliderLocalRadius;
        public float colliderLossyScaleX;
        /// <summary>
        /// Must be positive and exactly equal to the float product colliderLocalRadius ×
        /// colliderLossyScaleX.
        /// </summary>
        public float physicsRadius;
        public float dashDistanceInvulnerable;
        public float dashDistance;
        public int obstacleMask;
        public int playerMask;
        public int hazardMask;
        public int floorMask;
        public int destructablesMask;
        public int triggerMask;
        /// <summary>
        /// Must equal obstacleMask | playerMask.
        /// </summary>
        public int collisionMask;
        public int collisionMaxCasts;
        public float collisionSlideEpsilon;
        public int overlapMaxProcessedDepth;
        public float overlapRadiusInset;
        /// <summary>
        /// Null fails validation and hashes the same as an empty string.
        /// </summary>
        public string literalProvenance;
        public string fixedDeltaProvenance;
        public string physicsRadiusProvenance;

        /// <summary>
        /// Takes fixed delta, collider radius and scale from the caller and derives physicsRadius
        /// from the last two. The local is declared without new, so C# definite assignment requires
        /// every field to be set here before return. The result validates only when the arguments
        /// equal the matching Legacy constants, e.g. (0.016666f, 0.66f, 1.33f).
        /// </summary>
        public static PlayerMotorConfig CreateLegacyDefaults(float fixedDelta, float colliderLocalRadius, float colliderLossyScaleX)
        {
            PlayerMotorConfig config;
            config.schemaVersion = CurrentSchemaVersion;
            config.fixedDelta = fixedDelta;
            config.forceMass = LegacyForceMass;
            config.defaultDrag = LegacyDefaultDrag;
            config.speedLimit = LegacySpeedLimit;
            config.turningSpeed = LegacyTurningSpeed;
            config.walkSpeed = LegacyWalkSpeed;
            config.walkSpeedUnarmed = LegacyWalkSpeedUnarmed;
            config.dashSpeed = LegacyDashSpeed;
            config.dashDuration = LegacyDashDuration;
            config.dashCooldown = LegacyDashCooldown;
            config.dashCooldownMoveThreshold = LegacyDashCooldownMoveThreshold;
            config.colliderLocalRadius = colliderLocalRadius;
            config.colliderLossyScaleX = colliderLossyScaleX;
            config.physicsRadius = colliderLocalRadius * colliderLossyScaleX;
            config.dashDistanceInvulnerable = LegacyDashDistanceInvulnerable;
            config.dashDistance = LegacyDashDistance;
            config.obstacleMask = LegacyObstacleMask;
            config.playerMask = LegacyPlayerMask;
            config.hazardMask = LegacyHazardMask;
            config.floorMask = LegacyFloorMask;
            config.destructablesMask = LegacyDestructablesMask;
            config.triggerMask = LegacyTriggerMask;
            config.collisionMask = LegacyObstacleMask | LegacyPlayerMask;
            config.collisionMaxCasts = LegacyCollisionMaxCasts;
            config.collisionSlideEpsilon = LegacyCollisionSlideEpsilon;
            config.overlapMaxProcessedDepth = LegacyOverlapMaxProcessedDepth;
            config.overlapRadiusInset = LegacyOverlapRadiusInset;
            config.literalProvenance = LegacyLiteralProvenance;
            config.fixedDeltaProvenance = LegacyFixedDeltaProvenance;
            config.physicsRadiusProvenance = LegacyPhysicsRadiusProvenance;
            return config;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets error and returns false, so a
        /// record with several mismatches reports only the earliest group; on success error is
        /// None. Floats are compared exactly, with no tolerance.
        /// </summary>
        public bool TryValidate(out PlayerMotorConfigValidationError error)
        {
            if (this.schemaVersion != CurrentSchemaVersion)
            {
                error = PlayerMotorConfigValidationError.SchemaVersion;
                return false;
            }

            // Runs before the equality checks, so NaN or infinity in any float field reports
            // NonFiniteValue rather than that field's own group.
            if (!AllFinite())
            {
                error = PlayerMotorConfigValidationError.NonFiniteValue;
                return false;
            }

            if (!this.fixedDelta.Equals(LegacyFixedDelta))
            {
                error = PlayerMotorConfigValidationError.FixedDelta;
                return false;
            }

            if (!this.forceMass.Equals(LegacyForceMass))
            {
                error = PlayerMotorConfigValidationError.ForceMass;
                return false;
            }

            if (!this.defaultDrag.Equals(LegacyDefaultDrag))
            {
                error = PlayerMotorConfigValidationError.Drag;
                return false;
            }

            // Five fields share one code, so Speed alone does not say which differed.
            if (!this.speedLimit.Equals(LegacySpeedLimit) ||
                !this.turningSpeed.Equals(LegacyTurningSpeed) ||
                !this.walkSpeed.Equals(LegacyWalkSpeed) ||
                !this.walkSpeedUnarmed.Equals(LegacyWalkSpeedUnarmed) ||
                !this.dashSpeed.Equals(LegacyDashSpeed))
            {
                error = PlayerMotorConfigValidationError.Speed;
                return false;
            }

            if (!this.dashDuration.Equals(LegacyDashDuration) ||
                !this.dashCooldown.Equals(LegacyDashCooldown) ||
                !this.dashCooldownMoveThreshold.Equals(LegacyDashCooldownMoveThreshold))
            {
                error = PlayerMotorConfigValidationError.DashTiming;
                return false;
            }

            if (!this.dashDistanceInvulnerable.Equals(LegacyDashDistanceInvulnerable) ||
                !this.dashDistance.Equals(LegacyDashDistance))
            {
                error = PlayerMotorConfigValidationError.DashDistance;
                return false;
            }

            if (!this.colliderLocalRadius.Equals(LegacyColliderLocalRadius) ||
                !this.colliderLossyScaleX.Equals(LegacyColliderLossyScaleX) ||
                this.physicsRadius <= 0f)
            {
                error = PlayerMotorConfigValidationError.ColliderRadius;
                return false;
            }

            // Recomputes the product in float; a radius typed another way, such as 0.8778f, may
            // differ in the last bit and fail.
            if (!this.physicsRadius.Equals(this.colliderLocalRadius * this.colliderLossyScaleX))
            {
                error = PlayerMotorConfigValidationError.EffectiveRadiusMismatch;
                return false;
            }

            // collisionMask is compared with the record's own masks, which by then equal the
            // constants.
            if (this.obstacleMask != LegacyObstacleMask ||
                this.playerMask != LegacyPlayerMask ||
                this.hazardMask != LegacyHazardMask ||
                this.floorMask != LegacyFloorMask ||
                this.destructablesMask != LegacyDestructablesMask ||
                this.triggerMask != LegacyTriggerMask ||
                this.collisionMask != (this.obstacleMask | this.playerMask))
            {
                error = PlayerMotorConfigValidationError.LayerMask;
                return false;
            }

            if (this.collisionMaxCasts != LegacyCollisionMaxCasts ||
                !this.collisionSlideEpsilon.Equals(LegacyCollisionSlideEpsilon))
            {
                error = PlayerMotorConfigValidationError.CollisionContract;
                return false;
            }

            // The inset must also be smaller than physicsRadius: 0.01 against about 0.878 with the
            // constants.
            if (this.overlapMaxProcessedDepth != LegacyOverlapMaxProcessedDepth ||
                !this.overlapRadiusInset.Equals(LegacyOverlapRadiusInset) ||
                this.overlapRadiusInset >= this.physicsRadius)
            {
                error = PlayerMotorConfigValidationError.OverlapContract;
                return false;
            }

            // Ordinal comparison, so null or any difference in case or spacing fails.
            if (!string.Equals(this.literalProvenance, LegacyLiteralProvenance, StringComparison.Ordinal))
            {
                error = PlayerMotorConfigValidationError.LiteralProvenance;
                return false;
            }

            if (!string.Equals(this.fixedDeltaProvenance, LegacyFixedDeltaProvenance, StringComparison.Ordinal))
            {
                error = PlayerMotorConfigValidationError.FixedDeltaProvenance;
                return false;
            }

            if (!string.Equals(this.physicsRadiusProvenance, LegacyPhysicsRadiusProvenance, StringComparison.Ordinal))
            {
                error = PlayerMotorConfigValidationError.PhysicsRadiusProvenance;
                return false;
            }

            error = PlayerMotorConfigValidationError.None;
            return true;
        }

        /// <summary>
        /// Writes each field on its own line, in a fixed order, labelled with its name, then hashes
        /// the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters. Equal records give
        /// equal hashes whatever the machine's culture; reordering these calls or renaming a label
        /// changes every hash. No validation happens first, so invalid records hash too.
        /// </summary>
        public string ComputeCanonicalHash()
        {
            StringBuilder canonical = new StringBuilder(1024);
            Append(canonical, "schemaVersion", this.schemaVersion);
            Append(canonical, "fixedDelta", this.fixedDelta);
            Append(canonical, "forceMass", this.forceMass);
            Append(canonical, "defaultDrag", this.defaultDrag);
            Append(canonical, "speedLimit", this.speedLimit);
            Append(canonical, "turningSpeed", this.turningSpeed);
            Append(canonical, "walkSpeed", this.walkSpeed);
            Append(canonical, "walkSpeedUnarmed", this.walkSpeedUnarmed);
            Append(canonical, "dashSpeed", this.dashSpeed);
            Append(canonical, "dashDuration", this.dashDuration);
            Append(canonical, "dashCooldown", this.dashCooldown);
            Append(canonical, "dashCooldownMoveThreshold", this.dashCooldownMoveThreshold);
            Append(canonical, "colliderLocalRadius", this.colliderLocalRadius);
            Append(canonical, "colliderLossyScaleX", this.colliderLossyScaleX);
            Append(canonical, "physicsRadius", this.physicsRadius);
            Append(canonical, "dashDistanceInvulnerable", this.dashDistanceInvulnerable);
            Append(canonical, "dashDistance", this.dashDistance);
            Append(canonical, "obstacleMask", this.obstacleMask);
            Append(canonical, "playerMask", this.playerMask);
            Append(canonical, "hazardMask", this.hazardMask);
            Append(canonical, "floorMask", this.floorMask);
            Append(canonical, "destructablesMask", this.destructablesMask);
            Append(canonical, "triggerMask", this.triggerMask);
            Append(canonical, "collisionMask", this.collisionMask);
            Append(canonical, "collisionMaxCasts", this.collisionMaxCasts);
            Append(canonical, "collisionSlideEpsilon", this.collisionSlideEpsilon);
            Append(canonical, "overlapMaxProcessedDepth", this.overlapMaxProcessedDepth);
            Append(canonical, "overlapRadiusInset", this.overlapRadiusInset);
            Append(canonical, "literalProvenance", this.literalProvenance);
            Append(canonical, "fixedDeltaProvenance", this.fixedDeltaProvenance);
            Append(canonical, "physicsRadiusProvenance", this.physicsRadiusProvenance);
            byte[] bytes = Encoding.UTF8.GetBytes(canonical.ToString());
            byte[] hash;
            // using disposes the hash object even if ComputeHash throws.
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(bytes);
            }

            StringBuilder hex = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                // Two lowercase hex digits per byte with a leading zero, e.g. 10 becomes "0a".
                hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            return hex.ToString();
        }

        /// <summary>
        /// Only float fields can be non-finite, so int masks and counts and the strings are not
        /// listed.
        /// </summary>
        private bool AllFinite()
        {
            return IsFinite(this.fixedDelta) &&
                IsFinite(this.forceMass) &&
                IsFinite(this.defaultDrag) &&
                IsFinite(this.speedLimit) &&
                IsFinite(this.turningSpeed) &&
                IsFinite(this.walkSpeed) &&
                IsFinite(this.walkSpeedUnarmed) &&
                IsFinite(this.dashSpeed) &&
                IsFinite(this.dashDuration) &&
                IsFinite(this.dashCooldown) &&
                IsFinite(this.dashCooldownMoveThreshold) &&
                IsFinite(this.colliderLocalRadius) &&
                IsFinite(this.colliderLossyScaleX) &&
                IsFinite(this.physicsRadius) &&
                IsFinite(this.dashDistanceInvulnerable) &&
                IsFinite(this.dashDistance) &&
                IsFinite(this.collisionSlideEpsilon) &&
                IsFinite(this.overlapRadiusInset);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// e.g. "collisionMaxCasts=2\n"; invariant culture keeps the text the same on every
        /// machine.
        /// </summary>
        private static void Append(StringBuilder builder, string name, int value)
        {
            builder.Append(name).Append('=').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        private static void Append(StringBuilder builder, string name, float value)
        {
            // "R" round-trip formatting keeps enough digits that distinct floats give distinct
            // text, e.g. "dashSpeed=660\n"; invariant culture keeps '.' as the decimal separator.
            builder.Append(name).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        }

        private static void Append(StringBuilder builder, string name, string value)
        {
            // The length prefix marks where the value ends even if it contains '\n' or '=', e.g.
            // name "n" with "ab" is written "n#2=ab\n"; null becomes "", so null and empty give
            // the same text.
            value = value ?? string.Empty;
            builder.Append(name)
                .Append('#').Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append('=').Append(value).Append('\n');
        }
    }
}
