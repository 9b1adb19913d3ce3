/*
 * Deterministic per-tick flight of the online disc, held as a value state and advanced by static
 * functions. Begin builds the launch state from aim direction, power and owner velocity. Step
 * first applies the force of the current phase: homing while thrown, a ramped pull toward the
 * owner while returning, a decaying push while free, and re-entry to returning once dropped. It
 * then applies spin, the retrieve pull, the throw force, drag and the speed limit, in that order.
 * ApplyBounce is called separately on a collision to reflect and damp the velocity, and it can
 * move a returning disc into free flight. Each force added in Step is scaled by 1/Mass, the fixed
 * step and the time scaler.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Complete mutable flight state, copied by value; HasFiniteValues checks every float and
    /// vector field, so non-finite values can be detected.
    /// </summary>
    [System.Serializable]
    public struct PlayableOnlineDiscFlightState
    {
        public PlayableOnlineDiscFlightPhase phase;
        public Vector2 velocity;
        /// <summary>
        /// Velocity at the end of the last Step or ApplyBounce; the dropped phase tests it to
        /// decide whether to start returning.
        /// </summary>
        public Vector2 velocityStored;
        public Vector2 throwDirection;
        /// <summary>
        /// The throw timer runs on unscaled fixed steps, unlike returnTimer and spinTimer, which
        /// are multiplied by the time scaler.
        /// </summary>
        public float throwTimer;
        public float throwStrength;
        public float throwDuration;
        /// <summary>
        /// Cap applied at the end of each Step; the launch velocity set by Begin can start above
        /// it.
        /// </summary>
        public float speedLimit;
        public float timeScaler;
        public float aimPower;
        public float spinAngle;
        public float spinTimer;
        public bool isSpinning;
        public bool canHome;
        public float homingRadius;
        /// <summary>
        /// Blend of the current heading and the direction to the owner. The return and retrieve
        /// forces refresh it, and spin after windup and the bounce retrieve pulse both reuse it.
        /// </summary>
        public Vector2 returnDirection;
        public float returnTimer;
        public Vector2 freeDirection;
        public float freeStrength;
        /// <summary>
        /// When set, Step skips the retrieve pull.
        /// </summary>
        public bool wasJustDeflected;

        public bool HasFiniteValues()
        {
            return IsFinite(velocity) && IsFinite(velocityStored) && IsFinite(throwDirection)
                && IsFinite(throwTimer) && IsFinite(throwStrength) && IsFinite(throwDuration)
                && IsFinite(speedLimit) && IsFinite(timeScaler) && IsFinite(aimPower)
                && IsFinite(spinAngle) && IsFinite(spinTimer) && IsFinite(homingRadius)
                && IsFinite(returnDirection) && IsFinite(returnTimer)
                && IsFinite(freeDirection) && IsFinite(freeStrength);
        }

        private static bool IsFinite(Vector2 value)
        {
            return IsFinite(value.x) && IsFinite(value.y);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// UnityEngine-free transcription of the online disc trajectory branches.
    /// Input, obstacle probing, arsenal, and generic collision ownership
    /// intentionally remain outside this pure state transition.
    /// </summary>
    public static class PlayableOnlineDiscFlightModel
    {
        /// <summary>
        /// Base throw force; power 0..1 scales it to 190..380.
        /// </summary>
        public const float ThrowSpeed = 190.0f;
        public const float Mass = 0.6f;
        /// <summary>
        /// Drag per second; at 60 Hz and scale 1, each Step keeps 1 − 2.8/60 ≈ 95.3% of the speed.
        /// </summary>
        public const float Drag = 2.8f;
        /// <summary>
        /// Used as restitution on bounces, and also as a weight in homing and in the freeform
        /// strength.
        /// </summary>
        public const float Bounciness = 0.8f;
        public const float BaseSpeedLimit = 45.0f;
        public const float ReturnStrength = 190.0f;
        public const float OnlineHomingRadius = 7.0f;
        /// <summary>
        /// Cap on the launch velocity, owner velocity included.
        /// </summary>
        public const float WireSafetySpeedCap = 192.0f;

        public static PlayableOnlineDiscFlightState Begin(
            Vector2 direction,
            float aimPower,
            Vector2 ownerVelocity,
            float timeScaler,
            float spinAngle,
            bool homingEnabled,
            float fixedDeltaTime)
        {
            var state = default(PlayableOnlineDiscFlightState);
            // A direction of length 0.01 or less, or a non-positive step, returns the default
            // state.
            if (direction.sqrMagnitude <= 0.0001f || fixedDeltaTime <= 0.0f) return state;

            var normalizedPower = Mathf.Clamp01(aimPower);
            var scale = timeScaler > 0.0f ? timeScaler : 1.0f;
            state.phase = PlayableOnlineDiscFlightPhase.Throwing;
            state.throwDirection = direction.normalized;
            state.throwTimer = 0.0f;
            // Power 0 gives strength 190, homing radius 7, duration 0.45 s and speed limit 45;
            // power 1 gives 380, 14, 0.30 s and 67.5.
            state.throwStrength = ThrowSpeed * (1.0f + normalizedPower);
            state.homingRadius = OnlineHomingRadius * (1.0f + normalizedPower);
            state.throwDuration = 0.45f - normalizedPower * 0.15f;
            state.speedLimit = BaseSpeedLimit * (1.0f + normalizedPower * 0.5f);
            state.spinAngle = spinAngle;
            state.spinTimer = 0.0f;
            state.isSpinning = true;
            state.canHome = homingEnabled;
            state.aimPower = normalizedPower;
            state.timeScaler = scale;
            // Initial impulse: at power 0, a 1/60 s step and scale 1, this is 190 / 0.6 × (1/60) ×
            // 9 ≈ 47.5, already above the 45 speed limit that Step enforces.
            state.velocity = state.throwDirection * state.throwStrength * (1.0f / Mass)
                * fixedDeltaTime * 9.0f * scale;
            // velocityStored holds the disc's own impulse without the owner's velocity until the
            // first Step overwrites it.
            state.velocityStored = state.velocity;
            state.velocity += ownerVelocity;
            // Only the wire cap applies here; the speed limit is left to Step.
            if (state.velocity.magnitude > WireSafetySpeedCap)
            {
                state.velocity = Vector2.ClampMagnitude(state.velocity, WireSafetySpeedCap);
            }
            state.returnDirection = Vector2.zero;
            state.returnTimer = 0.0f;
            state.freeDirection = Vector2.zero;
            state.freeStrength = 0.0f;
            state.wasJustDeflected = false;
            return state;
        }

        public static void Step(
            ref PlayableOnlineDiscFlightState state,
            in PlayableOnlineDiscFlightEnvironment environment,
            float fixedDeltaTime)
        {
            if (fixedDeltaTime <= 0.0f) return;
            var scale = state.timeScaler > 0.0f ? state.timeScaler : 1.0f;

            // The phase force comes before spin, retrieve and throw. When CalculateThrow switches
            // to returning later in this call, the return force first applies on the next Step.
            switch (state.phase)
            {
                case PlayableOnlineDiscFlightPhase.Throwing:
                    ApplyHoming(ref state, environment, fixedDeltaTime, scale);
                    break;
                case PlayableOnlineDiscFlightPhase.Returning:
                    state.velocity += CalculateReturn(ref state, environment, fixedDeltaTime)
                        * (1.0f / Mass) * fixedDeltaTime * scale;
                    break;
                case PlayableOnlineDiscFlightPhase.Free:
                    state.velocity += CalculateFreeform(ref state, fixedDeltaTime)
                        * (1.0f / Mass) * fixedDeltaTime * scale;
                    // Free flight ends when the speed falls below 10 per unit of time scale.
                    if (state.velocity.magnitude < 10.0f * scale)
                    {
                        state.phase = PlayableOnlineDiscFlightPhase.Dropped;
                    }
                    break;
                case PlayableOnlineDiscFlightPhase.Dropped:
                    // A dropped disc starts returning again only if its last stored speed exceeds
                    // 22.5 (half the base limit) and the retrieve charge is above 0.1.
                    if (state.velocityStored.magnitude > BaseSpeedLimit * 0.5f
                        && environment.retrieveCharge > 0.1f)
                    {
                        state.phase = PlayableOnlineDiscFlightPhase.Returning;
                    }
                    break;
            }

            if (state.isSpinning) ApplySpin(ref state, fixedDeltaTime, scale);

            // The retrieve pull applies in every phase while any charge is held, on top of the
            // phase's own force.
            if (environment.retrieveCharge > 0.0f && !state.wasJustDeflected)
            {
                state.velocity += CalculateRetrieve(ref state, environment, fixedDeltaTime)
                    * (1.0f / Mass) * fixedDeltaTime * scale;
            }

            if (state.phase == PlayableOnlineDiscFlightPhase.Throwing)
            {
                state.velocity += CalculateThrow(ref state, fixedDeltaTime)
                    * (1.0f / Mass) * fixedDeltaTime * scale;
            }

            if (state.velocity.magnitude > 0.0f)
            {
                // The factor is clamped to 0..1, so a large step can stop the disc but never
                // reverse it; the scale inside it is limited to 1..2.
                state.velocity *= Mathf.Clamp01(1.0f - Drag * fixedDeltaTime * Mathf.Clamp(scale, 1.0f, 2.0f));
            }
            if (state.velocity.magnitude > state.speedLimit)
            {
                state.velocity = Vector2.ClampMagnitude(state.velocity, state.speedLimit);
            }
            // Snapshot that the dropped-phase check reads on the next Step.
            state.velocityStored = state.velocity;
        }

        public static void ApplyBounce(
            ref PlayableOnlineDiscFlightState state,
            Vector2 collisionVelocity,
            Vector2 collisionNormal,
            bool interactiveObstacle,
            float retrieveCharge,
            float fixedDeltaTime)
        {
            var scale = state.timeScaler > 0.0f ? state.timeScaler : 1.0f;
            // Fast hits on interactive obstacles lose 20% before the reflection; with the
            // reflection's own factor they keep 0.8 × 0.8 = 64% of the speed.
            if (interactiveObstacle
                && state.phase != PlayableOnlineDiscFlightPhase.Dropped
                && collisionVelocity.magnitude > 15.0f)
            {
                collisionVelocity *= Bounciness;
            }

            // Slow impacts are raised to 5% of the speed limit (2.25 at limit 45) so the disc
            // leaves the surface; a zero velocity has no direction and stays zero.
            var minEscape = state.speedLimit * 0.05f;
            if (collisionVelocity.magnitude < minEscape)
            {
                collisionVelocity = collisionVelocity.normalized * minEscape;
            }

            state.velocity = Vector2.Reflect(collisionVelocity, collisionNormal) * Bounciness;
            // While thrown, the remaining throw time grows by 0.01 s once past the first 10% of
            // the duration, and the throw force now pushes along the bounce direction.
            if (state.phase == PlayableOnlineDiscFlightPhase.Throwing)
            {
                if (state.throwTimer > state.throwDuration * 0.1f) state.throwTimer -= 0.01f;
                state.throwDirection = state.velocity.normalized;
            }

            // A returning disc that struck while moving along its return direction switches to
            // free flight, keeping 0.8 of its current speed as push strength.
            if (state.phase == PlayableOnlineDiscFlightPhase.Returning
                && Vector2.Dot(state.returnDirection, collisionVelocity.normalized) > 0.01f)
            {
                StartFreeform(ref state);
            }

            // isSpinning is set true only in Begin, so any bounce ends spin for the rest of the
            // flight.
            state.isSpinning = false;
            if (retrieveCharge > 0.0f)
            {
                // With retrieve charge held, a pulse along returnDirection is subtracted: a third
                // of the full strength when dropped and two thirds otherwise, using whatever
                // direction the last return or retrieve force left.
                var savedReturnStrength = state.phase == PlayableOnlineDiscFlightPhase.Dropped
                    ? 0.33f
                    : 0.66f;
                state.velocity -= state.returnDirection * ReturnStrength
                    * QuartOut(retrieveCharge) * savedReturnStrength * (1.0f / Mass) * fixedDeltaTime * scale;
            }
            state.velocityStored = state.velocity;
        }

        private static void ApplyHoming(
            ref PlayableOnlineDiscFlightState state,
            in PlayableOnlineDiscFlightEnvironment environment,
            float fixedDeltaTime,
            float scale)
        {
            if (!state.canHome) return;

            // Picks the nearest candidate inside homingRadius that lies within about 41 degrees of
            // the heading (cosine above 0.75).
            var bestIndex = -1;
            var bestDistance = state.homingRadius;
            var velocityDirection = state.velocity.normalized;
            for (var index = 0; index < environment.homingCandidateCount; index++)
            {
                var offset = environment.homingCandidates[index] - environment.discPosition;
                var distance = offset.magnitude;
                if (distance < bestDistance
                    && Vector2.Dot(offset.normalized, velocityDirection) > 0.75f)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }
            if (bestIndex < 0) return;

            var direction = environment.homingCandidates[bestIndex] - environment.discPosition;
            // forwardness uses the unnormalized offset, so it equals distance times the cosine to
            // the throw direction. When it is under 0.75, the obstacle probe shrinks to 75–95% of
            // the distance, depending on aim power.
            var forwardness = Vector2.Dot(direction, state.throwDirection);
            if (direction.magnitude <= state.homingRadius)
            {
                if (forwardness < 0.75f)
                {
                    direction = direction.magnitude * (direction.normalized
                        * (0.75f + Mathf.Clamp(state.aimPower * Bounciness, 0.0f, 1.0f) * 0.25f));
                }
                // With no obstacle test supplied, steering is always applied.
                if (environment.hasObstacleBetween == null
                    || !environment.hasObstacleBetween(
                        environment.discPosition,
                        environment.discPosition + direction))
                {
                    var speed = state.velocity.magnitude;
                    // The steering impulse is 237.5 + 570 × aim power, but the clamp to the
                    // earlier speed means homing only turns the disc and never speeds it up.
                    state.velocity += direction.normalized
                        * ((ThrowSpeed * 1.25f) + ThrowSpeed * state.aimPower * 3.0f)
                        * (1.0f / Mass) * fixedDeltaTime * scale;
                    state.velocity = Vector2.ClampMagnitude(state.velocity, speed);
                }
            }
        }

        private static void ApplySpin(
            ref PlayableOnlineDiscFlightState state,
            float fixedDeltaTime,
            float scale)
        {
            state.spinTimer += fixedDeltaTime * scale;
            // Spin ramps in with CubicOut over 1.2 times the throw duration (0.54 s at power 0),
            // and its strength is 190 × |spinAngle| / 90, so 45 degrees gives 95.
            var spinWindup = state.throwDuration * 1.2f;
            var spinStrength = ThrowSpeed * (Mathf.Abs(state.spinAngle) / 90.0f);
            var speed = state.velocity.magnitude;
            // Before windup the push is perpendicular to the throw direction, on a side set by the
            // spin sign; after windup it is perpendicular to returnDirection with the opposite
            // rotation.
            var rotation = (Vector2)(Quaternion.AngleAxis(Mathf.Sign(state.spinAngle) * -90.0f, Vector3.forward)
                * (Vector3)(state.throwDirection.normalized * spinStrength));
            if (state.spinTimer > spinWindup)
            {
                rotation = (Vector2)(Quaternion.AngleAxis(Mathf.Sign(state.spinAngle) * 90.0f, Vector3.forward)
                    * (Vector3)(state.returnDirection.normalized * spinStrength));
            }
            if (state.spinTimer < spinWindup)
            {
                state.velocity += rotation * CubicOut(state.spinTimer / spinWindup)
                    * (1.0f / Mass) * fixedDeltaTime * scale;
            }
            else
            {
                state.velocity += rotation * (1.0f / Mass) * fixedDeltaTime * scale;
            }
            // Clamping to the speed from before the push makes spin bend the path without adding
            // speed.
            state.velocity = Vector2.ClampMagnitude(state.velocity, speed);
        }

        private static Vector2 CalculateReturn(
            ref PlayableOnlineDiscFlightState state,
            in PlayableOnlineDiscFlightEnvironment environment,
            float fixedDeltaTime)
        {
            var direction = (environment.ownerPosition - environment.discPosition).normalized;
            // Lerp clamps its weight, so at 60 Hz (1/60 × 60 = 1) the direction snaps fully toward
            // the owner; shorter steps blend it with the current heading and can give a vector
            // shorter than 1.
            state.returnDirection = Vector2.Lerp(
                state.velocity.normalized,
                direction,
                fixedDeltaTime * 60.0f);

            float strength;
            // Strength eases in from 0 to 190 over throwDuration of scaled return time and then
            // holds at 190; halfway through it is 190 × (1 − cos 45°) ≈ 55.6.
            if (state.returnTimer < state.throwDuration)
            {
                strength = Mathf.Lerp(0.0f, ReturnStrength, EaseIn(state.returnTimer / state.throwDuration));
                state.returnTimer += fixedDeltaTime * (state.timeScaler > 0.0f ? state.timeScaler : 1.0f);
            }
            else
            {
                state.returnTimer = state.throwDuration;
                strength = ReturnStrength;
            }
            return state.returnDirection * strength;
        }

        private static Vector2 CalculateRetrieve(
            ref PlayableOnlineDiscFlightState state,
            in PlayableOnlineDiscFlightEnvironment environment,
            float fixedDeltaTime)
        {
            var ownerDirection = (environment.ownerPosition - environment.discPosition).normalized;
            state.returnDirection = Vector2.Lerp(
                state.velocity.normalized,
                ownerDirection,
                fixedDeltaTime * 60.0f);
            // The charge is eased with QuartOut and then reduced by 0.2: a charge of 0.5 gives
            // 0.9375 − 0.2 = 0.7375, and charges below about 0.054 give no pull.
            var retrieveStrength = Mathf.Clamp01(QuartOut(environment.retrieveCharge) - 0.2f);
            return state.returnDirection * ReturnStrength * retrieveStrength;
        }

        private static Vector2 CalculateThrow(ref PlayableOnlineDiscFlightState state, float fixedDeltaTime)
        {
            // The timer advances before the strength is read, and the strength falls from
            // throwStrength to 0 along EaseIn.
            if (state.throwTimer < state.throwDuration)
            {
                state.throwTimer += fixedDeltaTime;
                var strength = Mathf.Lerp(
                    state.throwStrength,
                    0.0f,
                    EaseIn(state.throwTimer / state.throwDuration));
                return state.throwDirection * strength;
            }

            // Once the throw time is used up, the phase switches to returning with a fresh return
            // timer, and the throw strength is zeroed for good.
            state.phase = PlayableOnlineDiscFlightPhase.Returning;
            state.returnTimer = 0.0f;
            state.throwTimer = state.throwDuration;
            state.throwStrength = 0.0f;
            return Vector2.zero;
        }

        private static Vector2 CalculateFreeform(
            ref PlayableOnlineDiscFlightState state,
            float fixedDeltaTime)
        {
            // At 60 Hz the weight is 1/3, so the push keeps two thirds of its strength each step
            // and acts along the current heading.
            state.freeStrength = Mathf.Lerp(state.freeStrength, 0.0f, fixedDeltaTime * 20.0f);
            return state.velocity.normalized * state.freeStrength;
        }

        private static void StartFreeform(ref PlayableOnlineDiscFlightState state)
        {
            state.freeDirection = state.velocity.normalized;
            state.freeStrength = state.velocity.magnitude * Bounciness;
            state.phase = PlayableOnlineDiscFlightPhase.Free;
        }

        /// <summary>
        /// Easing curves on 0..1 that map 0 to 0 and 1 to 1: EaseIn(0.5) ≈ 0.293, CubicOut(0.5) =
        /// 0.875 and QuartOut(0.5) = 0.9375.
        /// </summary>
        private static float EaseIn(float t)
        {
            return 1.0f - Mathf.Cos(t * Mathf.PI * 0.5f);
        }

        private static float CubicOut(float t)
        {
            t -= 1.0f;
            return 1.0f + t * t * t;
        }

        private static float QuartOut(float t)
        {
            t -= 1.0f;
            return 1.0f - t * t * t * t;
        }
    }
}
