/*
 * Advances a player motor by fixed ticks on copies of its state, so each call depends only on
 * config, state, input and the environment's answers. TryDash validates a dash request, predicts
 * the landing through EvaluateDashSafety and arms the dash. StepFixed applies walk force, the
 * eased dash push, cooldown, turning and drag, then resolves overlap and swept collision through
 * ResolveCollision before moving. Both require input.fixedTick to equal state.fixedTick; only
 * StepFixed advances the tick, and it refuses dash requests, so a dash has to be decided by
 * TryDash, whose state keeps the same tick. Every rejection returns the unchanged input state with
 * a status and failure code, and every result carries an FNV-1a checksum of its state.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor {
    /// <summary>
    /// Holds no state of its own; every method works on the values passed in and returns new
    /// results.
    /// </summary>
    public static class PlayerMotorStep {
        /// <summary>
        /// Outcome of ResolveCollision: completed is false when a sweep was unsupported, malformed
        /// or hit a non-static collider, with failure giving the reason; firstSweep keeps cast 1
        /// and secondSweep the last later cast that ran.
        /// </summary>
        private struct CollisionEvaluation {
            public bool completed;
            public Vector2 resolvedVelocity;
            public PlayerMotorFailure failure;
            public PlayerMotorSweepResult firstSweep;
            public PlayerMotorSweepResult secondSweep;
        }

        /// <summary>
        /// Outcome of the dash pre-check. completed is false only when an environment query could
        /// not be read; safe is true only when all three hazard probes answered no hazard. The
        /// positions and raw query results are kept for diagnostics even on the early returns.
        /// </summary>
        private struct DashSafetyEvaluation {
            public bool completed;
            public bool safe;
            public PlayerMotorFailure failure;
            public PlayerMotorSweepResult firstSweep;
            public PlayerMotorSweepResult secondSweep;
            public Vector2 floorAtHitPosition;
            public Vector2 floorBehindHitPosition;
            public PlayerMotorBooleanQuery floorAtHit;
            public PlayerMotorBooleanQuery floorBehindHit;
            public Vector2 hazardFirstPosition;
            public Vector2 hazardMiddlePosition;
            public Vector2 hazardEndPosition;
            public PlayerMotorBooleanQuery hazardFirst;
            public PlayerMotorBooleanQuery hazardMiddle;
            public PlayerMotorBooleanQuery hazardEnd;
        }

        /// <summary>
        /// Decides a dash request for the current tick without advancing fixedTick. On acceptance
        /// the returned state has walking, rotation and further dashes locked, the dash and
        /// cooldown timers armed, and an impulse added to velocity; StepFixed then plays the dash
        /// out over the following ticks.
        /// </summary>
        public static PlayerMotorResult TryDash(
            in PlayerMotorConfig config,
            in PlayerMotorState state,
            in PlayerMotorInput input,
            IPlayerMotorEnvironment environment) {
            // These five checks mirror StepFixed and run before dashRequested is read, so a
            // malformed call fails even when no dash was requested; they all report
            // RejectedInvalidState as the decision.
            if (!config.TryValidate(out _)) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidConfig,
                    PlayerMotorDashDecision.RejectedInvalidState,
                    PlayerMotorFailure.ConfigValidation,
                    state.GetObservedContamination());
            }
            if (!state.HasFiniteCoreValues()) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidState,
                    PlayerMotorDashDecision.RejectedInvalidState,
                    PlayerMotorFailure.NonFiniteState,
                    state.GetObservedContamination());
            }
            if (state.timeScaler <= 0f) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidState,
                    PlayerMotorDashDecision.RejectedInvalidState,
                    PlayerMotorFailure.NonPositiveTimeScaler,
                    state.GetObservedContamination());
            }
            if (!input.HasFiniteMove) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidInput,
                    PlayerMotorDashDecision.RejectedInvalidState,
                    PlayerMotorFailure.NonFiniteInput,
                    state.GetObservedContamination());
            }
            if (input.fixedTick != state.fixedTick) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InputPhaseMismatch,
                    PlayerMotorDashDecision.RejectedInvalidState,
                    PlayerMotorFailure.InputTickMismatch,
                    state.GetObservedContamination());
            }
            // No request is a success that returns the state unchanged, with no environment query
            // made.
            if (!input.dashRequested) {
                return Success(state, state, PlayerMotorDashDecision.NotRequested);
            }

            PlayerMotorContaminationFlags observed = state.GetObservedContamination();
            // Falling and frozen get their own decisions and are rejected whether or not any
            // contamination flag is set.
            if (state.actorState == PlayerMotorActorState.Falling || state.isFalling) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedContamination,
                    PlayerMotorDashDecision.RejectedFalling,
                    PlayerMotorFailure.ContaminatedState,
                    observed);
            }
            if (state.isFrozen) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedContamination,
                    PlayerMotorDashDecision.RejectedFrozen,
                    PlayerMotorFailure.ContaminatedState,
                    observed);
            }

            // Picks the most specific reason to report if contamination is present, in the
            // priority cannot-dash, stunned, lunging, showing off, then the generic reason; the
            // choice is used only by the failure just below.
            PlayerMotorDashDecision contaminatedDecision = PlayerMotorDashDecision.RejectedUnsupportedContamination;
            if (!state.canDash) {
                contaminatedDecision = PlayerMotorDashDecision.RejectedCannotDash;
            } else if (state.isStunned) {
                contaminatedDecision = PlayerMotorDashDecision.RejectedStunned;
            } else if (state.isLunging) {
                contaminatedDecision = PlayerMotorDashDecision.RejectedLunging;
            } else if (state.isShowingOff) {
                contaminatedDecision = PlayerMotorDashDecision.RejectedShowingOff;
            }
            if (observed != PlayerMotorContaminationFlags.None) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedContamination,
                    contaminatedDecision,
                    PlayerMotorFailure.ContaminatedState,
                    observed);
            }

            // With clean state, a dash still on cooldown is a success with an unchanged state and
            // a RejectedCannotDash decision, not an error; it is reached before the environment
            // check, so it needs no environment.
            if (!state.canDash) {
                return Success(state, state, PlayerMotorDashDecision.RejectedCannotDash, observed);
            }
            if (environment == null) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedEnvironment,
                    PlayerMotorDashDecision.RejectedUnsupportedEnvironment,
                    PlayerMotorFailure.NullEnvironment,
                    observed);
            }

            // Direction priority: the clamped move if non-zero, else the explicit aim if its
            // squared length exceeds 0.0001, else the last facing. Example: move (0,0) with
            // explicit aim (0.005,0) gives 0.000025, below the threshold, so lastRotation is used;
            // a zero lastRotation normalizes to a zero direction.
            Vector2 selectedDirection = input.ClampedMove.magnitude > 0f
                ? input.ClampedMove.normalized
                : (input.aimExplicit && input.aim.sqrMagnitude > 0.0001f
                    ? input.aim.normalized
                    : state.lastRotation.normalized);
            DashSafetyEvaluation safety = EvaluateDashSafety(
                config,
                state,
                selectedDirection,
                environment);
            // A query that could not be read rejects the dash, but the sweeps and probe results
            // gathered up to that point still go into the result.
            if (!safety.completed) {
                PlayerMotorResult unsupported = Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedEnvironment,
                    PlayerMotorDashDecision.RejectedUnsupportedEnvironment,
                    safety.failure,
                    observed);
                unsupported.dashSafetyFirstSweep = safety.firstSweep;
                unsupported.dashSafetySecondSweep = safety.secondSweep;
                CopyDashDiagnostics(ref unsupported, safety);
                return unsupported;
            }

            // Builds the dashing state from a copy. An unsafe landing does not reject the dash: it
            // sets stopDashOnHazards, which makes StepFixed fail the tick once the dash passes
            // half its duration under the conditions checked there.
            PlayerMotorState after = state;
            after.dashDirection = selectedDirection;
            after.canWalk = false;
            after.canRotate = false;
            after.canDash = false;
            after.isAiming = false;
            // A zero dashTimer and a full cooldown start the easing and cooldown branches in
            // StepFixed on the following ticks.
            after.dashTimer = 0f;
            after.dashCooldownTimer = config.dashCooldown;
            after.dashForce = config.dashSpeed;
            after.stopDashOnHazards = !safety.safe;
            after.isDashing = true;
            // Impulse of 1.5 × speedLimit along the direction, scaled by timeScaler; e.g.
            // speedLimit 10, timeScaler 1, direction (1,0) adds (15,0). velocityStored previews
            // one tick of drag: drag 5 and fixedDelta 0.02 keep 0.9 of it.
            after.velocity += config.speedLimit * 1.5f * selectedDirection * after.timeScaler;
            after.velocityStored = after.velocity * Mathf.Clamp01(1f - after.drag * config.fixedDelta);
            after.lastRotation = selectedDirection;
            after.rotation = RotationFor(selectedDirection);
            after.lastInputMove = selectedDirection;
            PlayerMotorResult result = Success(state, after, PlayerMotorDashDecision.Accepted);
            result.dashSafetyFirstSweep = safety.firstSweep;
            result.dashSafetySecondSweep = safety.secondSweep;
            CopyDashDiagnostics(ref result, safety);
            return result;
        }

        // Mutates copied authoritative state only.
        public static PlayerMotorResult StepFixed(
            in PlayerMotorConfig config,
            in PlayerMotorState state,
            in PlayerMotorInput input,
            IPlayerMotorEnvironment environment) {
            // Validation runs in the same order as TryDash but reports NotRequested as the
            // decision; any failure returns the untouched input state.
            if (!config.TryValidate(out _)) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidConfig,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.ConfigValidation,
                    state.GetObservedContamination());
            }
            if (!state.HasFiniteCoreValues()) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidState,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.NonFiniteState,
                    state.GetObservedContamination());
            }
            if (state.timeScaler <= 0f) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidState,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.NonPositiveTimeScaler,
                    state.GetObservedContamination());
            }
            if (!input.HasFiniteMove) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InvalidInput,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.NonFiniteInput,
                    state.GetObservedContamination());
            }
            if (input.fixedTick != state.fixedTick) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InputPhaseMismatch,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.InputTickMismatch,
                    state.GetObservedContamination());
            }
            // Dashes are never accepted here: an input with dashRequested fails with
            // DashMustUseTryDash, whatever the state.
            if (input.dashRequested) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.InputPhaseMismatch,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.DashMustUseTryDash,
                    state.GetObservedContamination());
            }

            // Unlike TryDash, any contamination flag at all fails the tick, with no per-flag
            // reason.
            PlayerMotorContaminationFlags observed = state.GetObservedContamination();
            if (observed != PlayerMotorContaminationFlags.None) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedContamination,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.ContaminatedState,
                    observed);
            }
            if (environment == null) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedEnvironment,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.NullEnvironment,
                    observed);
            }

            PlayerMotorState after = state;
            Vector2 clampedMove = input.ClampedMove;

            // While rotation is allowed, a non-zero move becomes the facing target; a released
            // stick keeps the old lastInputMove and only resets aimMoveLag.
            if (after.canRotate) {
                if (clampedMove.magnitude > 0f) {
                    after.lastInputMove = clampedMove;
                } else {
                    after.aimMoveLag = 0f;
                }
            }

            // Walk force applies only to a live, walk-enabled actor free of every lock listed. The
            // speed multiplier uses timeScaler clamped to [1, 1.75], and the force is scaled again
            // by the raw timeScaler and by slideFactor. Example: walkSpeed 6, timeScaler 2,
            // forceMass 1, fixedDelta 0.02, move (1,0), slideFactor 1: 6 × 1.75 = 10.5, AddForce
            // gives 0.21, and times 2 this adds 0.42.
            if (after.canWalk
                && !after.isStunned
                && !after.isShowingOff
                && !after.isFrozen
                && !after.isLunging
                && after.actorState == PlayerMotorActorState.Alive
                && !after.isSpawningIn) {
                float walkSpeed = after.isDisarmed ? config.walkSpeedUnarmed : config.walkSpeed;
                walkSpeed *= Mathf.Clamp(after.timeScaler, 1f, 1.75f);
                after.velocity += AddForce(clampedMove * walkSpeed, config)
                    * after.timeScaler
                    * after.slideFactor;
            }

            // The dash push runs whenever dashTimer is below dashDuration, using progress from
            // before this tick's increment, so force falls from dashForce toward zero along
            // EaseIn. Example: dashForce 20 at progress 0.5 gives ease ≈ 0.293 and currentDashAmt
            // ≈ 14.14. The tick after the timer reaches the duration clears isDashing and pins
            // dashTimer to dashDuration.
            if (after.dashTimer < config.dashDuration) {
                float progress = after.dashTimer / config.dashDuration;
                after.currentDashAmt = Mathf.Lerp(after.dashForce, 0f, EaseIn(progress));
                after.dashTimer += config.fixedDelta * after.timeScaler;
                after.velocity += AddForce(
                    after.dashDirection * after.currentDashAmt,
                    config) * after.timeScaler * after.slideFactor;
            } else if (after.isDashing) {
                after.isDashing = false;
                after.dashTimer = config.dashDuration;
            }

            // A dash that TryDash found unsafe fails the whole tick once the timer passes half the
            // duration while walking stays locked and the actor is not stunned; nothing from this
            // tick is applied.
            if (after.stopDashOnHazards
                && !after.canWalk
                && !after.isStunned
                && after.dashTimer > config.dashDuration * 0.5f) {
                return Failure(
                    state,
                    PlayerMotorExecutionStatus.UnsupportedEnvironment,
                    PlayerMotorDashDecision.NotRequested,
                    PlayerMotorFailure.HazardStopUnsupported,
                    observed);
            }

            // Cooldown counts down by scaled fixedDelta. Above dashCooldownMoveThreshold ×
            // dashCooldown, walking and turning stay locked; below dashDuration, walking, turning
            // and dashing reopen; between the two, the flags keep whatever they were. Example:
            // dashCooldown 1, threshold 0.7, dashDuration 0.2: locked above 0.7, free below 0.2. A
            // timer already at or below zero when the tick starts is snapped to zero.
            if (after.dashCooldownTimer > 0f) {
                after.dashCooldownTimer -= config.fixedDelta * after.timeScaler;
                if (after.dashCooldownTimer > config.dashCooldownMoveThreshold * config.dashCooldown) {
                    after.canWalk = false;
                    after.canRotate = false;
                } else if (after.dashCooldownTimer < config.dashDuration) {
                    after.canWalk = true;
                    after.canRotate = true;
                    after.canDash = true;
                }
            } else {
                after.dashCooldownTimer = 0f;
            }

            // lastRotation jumps straight to lastInputMove while the quaternion eases toward it;
            // the Slerp fraction is fixedDelta × timeScaler × turningSpeed, which Slerp clamps to
            // 1.
            if (after.canRotate && !after.isLunging && !after.isFrozen
                && after.actorState == PlayerMotorActorState.Alive) {
                after.lastRotation = after.lastInputMove;
                Quaternion target = RotationFor(after.lastInputMove);
                after.rotation = Quaternion.Slerp(
                    after.rotation,
                    target,
                    config.fixedDelta * after.timeScaler * config.turningSpeed);
            }

            // Velocity is scaled by timeScaler for this tick's drag, clamp, collision and move,
            // then divided back out at the end, so the stored velocity stays in unscaled units.
            // Drag uses timeScaler clamped to [1, 4]; e.g. drag 5, fixedDelta 0.02, timeScaler 2
            // keeps 1 − 0.2 = 0.8 of the velocity.
            after.velocity *= after.timeScaler;
            if (after.velocity.magnitude > 0f) {
                after.velocity *= Mathf.Clamp01(
                    1f - after.drag * config.fixedDelta * Mathf.Clamp(after.timeScaler, 1f, 4f));
            } else {
                after.velocity = Vector2.zero;
            }

            // Overlap is resolved at the pre-move position with the radius shrunk by
            // overlapRadiusInset; a Resolved answer replaces the position outright.
            PlayerMotorOverlapResult overlap = environment.ResolveStaticOverlap(
                after.position,
                config.physicsRadius - config.overlapRadiusInset,
                config.obstacleMask);
            // An Unsupported overlap maps to UnsupportedEnvironment and every other rejected
            // overlap to OverlapFailure; the raw overlap answer is attached for diagnostics.
            if (!TryApplyOverlap(config, overlap, ref after.position, out PlayerMotorFailure overlapFailure)) {
                PlayerMotorExecutionStatus status = overlap.status == PlayerMotorOverlapStatus.Unsupported
                    ? PlayerMotorExecutionStatus.UnsupportedEnvironment
                    : PlayerMotorExecutionStatus.OverlapFailure;
                PlayerMotorResult result = Failure(
                    state,
                    status,
                    PlayerMotorDashDecision.NotRequested,
                    overlapFailure,
                    observed);
                result.overlap = overlap;
                return result;
            }

            // Speed cap doubles while dashing; e.g. speedLimit 10 and timeScaler 1.5 cap at 15
            // when walking and 30 when dashing.
            after.velocity = Vector2.ClampMagnitude(
                after.velocity,
                config.speedLimit * (after.isDashing ? 2f : 1f) * after.timeScaler);

            // A stationary tick does no sweep and reports both sweeps as no-hit.
            CollisionEvaluation collision = new CollisionEvaluation {
                completed = true,
                resolvedVelocity = after.velocity,
                firstSweep = PlayerMotorSweepResult.NoHit(),
                secondSweep = PlayerMotorSweepResult.NoHit()
            };
            if (after.velocity.magnitude > 0f) {
                collision = ResolveCollision(
                    config,
                    environment,
                    after.position,
                    after.velocity,
                    castNumber: 1);
                // A non-static hit maps to UnsupportedCollision; unsupported or malformed sweeps
                // map to UnsupportedEnvironment.
                if (!collision.completed) {
                    PlayerMotorExecutionStatus status = collision.failure
                        == PlayerMotorFailure.ColliderKindUnsupported
                        ? PlayerMotorExecutionStatus.UnsupportedCollision
                        : PlayerMotorExecutionStatus.UnsupportedEnvironment;
                    PlayerMotorResult result = Failure(
                        state,
                        status,
                        PlayerMotorDashDecision.NotRequested,
                        collision.failure,
                        observed);
                    result.overlap = overlap;
                    result.firstSweep = collision.firstSweep;
                    result.secondSweep = collision.secondSweep;
                    return result;
                }
                after.velocity = collision.resolvedVelocity;
            }
            // Moves by the resolved velocity, which may have been slid along walls or zeroed, over
            // one fixedDelta.
            after.position += after.velocity * config.fixedDelta;

            // velocityStored keeps this tick's time-scaled velocity; timeScaler was checked
            // positive above, so the division never divides by zero.
            after.velocityStored = after.velocity;
            after.velocity /= after.timeScaler;
            // Only a successful step advances the tick, so the next input must carry the new value
            // or fail with InputTickMismatch.
            after.fixedTick += 1;

            PlayerMotorResult success = Success(state, after, PlayerMotorDashDecision.NotRequested);
            success.overlap = overlap;
            success.firstSweep = collision.firstSweep;
            success.secondSweep = collision.secondSweep;
            return success;
        }

        /// <summary>
        /// Predicts where a dash would end and checks that endpoint, its invulnerable point and
        /// their midpoint for hazards. Any slideFactor below 1 skips every query and reports not
        /// safe, as does a wall hit without floor at and behind the hit point; both still let
        /// TryDash accept the dash.
        /// </summary>
        private static DashSafetyEvaluation EvaluateDashSafety(
            in PlayerMotorConfig config,
            in PlayerMotorState state,
            Vector2 selectedDirection,
            IPlayerMotorEnvironment environment) {
            DashSafetyEvaluation evaluation = new DashSafetyEvaluation {
                completed = true,
                safe = false,
                failure = PlayerMotorFailure.None,
                firstSweep = PlayerMotorSweepResult.NoHit(),
                secondSweep = PlayerMotorSweepResult.NoHit()
            };
            if (state.slideFactor < 1f) {
                return evaluation;
            }

            Vector2 direction = selectedDirection.normalized;
            // Approximates per-tick drag over the dash as (1 −
            // drag·fixedDelta)^(dashDuration/fixedDelta). Example: drag 5, fixedDelta 0.02,
            // dashDuration 0.2 gives 0.9^10 ≈ 0.349, so 80% of that carries about 0.28 × current
            // velocity into both predicted points.
            float dashVelocityDecay = Mathf.Pow(
                Mathf.Clamp01(1f - state.drag * config.fixedDelta),
                config.dashDuration / config.fixedDelta);
            Vector2 dashMomentum = state.velocity * dashVelocityDecay * 0.8f;
            Vector2 dashInvulnerablePosition = state.position
                + direction * config.dashDistanceInvulnerable
                + dashMomentum;
            Vector2 dashPosition = state.position
                + direction * config.dashDistance
                + dashMomentum;
            // The sweep keeps the dash direction but takes the length of the whole predicted
            // offset, momentum included. Example: direction (1,0), dashDistance 4, momentum (0,3)
            // gives length 5 and a sweep of (5,0).
            Vector2 dashDirection = direction * (dashPosition - state.position).magnitude;

            // This sweep uses obstacleMask, while the per-tick collision in ResolveCollision uses
            // collisionMask and destructablesMask.
            evaluation.firstSweep = environment.SweepStaticCircle(
                state.position,
                config.physicsRadius,
                dashDirection,
                config.obstacleMask);
            if (!ValidateSweep(evaluation.firstSweep, out evaluation.failure)) {
                evaluation.completed = false;
                return evaluation;
            }

            // On a wall hit, floor must exist at the hit point and one unit back along the dash
            // direction; if either is missing the dash is reported unsafe without any hazard
            // query.
            if (evaluation.firstSweep.hit) {
                evaluation.floorAtHitPosition = evaluation.firstSweep.point;
                evaluation.floorBehindHitPosition = evaluation.firstSweep.point - direction;
                evaluation.floorAtHit = environment.IsFloorAt(
                    evaluation.floorAtHitPosition,
                    0f);
                evaluation.floorBehindHit = environment.IsFloorAt(
                    evaluation.floorBehindHitPosition,
                    0f);
                // Both floor queries are issued before either is read; the failure reported is
                // that of the first unreadable one.
                if (!TryReadBoolean(evaluation.floorAtHit, out bool floorAtHit, out evaluation.failure)
                    || !TryReadBoolean(evaluation.floorBehindHit, out bool floorBehindHit, out evaluation.failure)) {
                    evaluation.completed = false;
                    return evaluation;
                }
                if (!floorAtHit || !floorBehindHit) {
                    return evaluation;
                }

                // Rebuilds the landing along the wall. The contact center backs off 1.05 radii
                // from the hit point along the average of the negated normal and the velocity
                // direction. The leftover invulnerable move loses its normal component to slide
                // along the wall, and the end point continues along that slide by dashDistance −
                // dashDistanceInvulnerable, or stays at the invulnerable point if the slide is
                // zero. Example: zero velocity, normal (−1,0), point (5,0), radius 0.5: the
                // average is (0.5,0), so the contact center is (4.7375,0).
                Vector2 desiredMove = dashInvulnerablePosition - state.position;
                Vector2 correctionNormal = Vector2.Lerp(
                    -evaluation.firstSweep.normal,
                    state.velocity.normalized,
                    0.5f);
                Vector2 contactCenter = evaluation.firstSweep.point
                    - correctionNormal * config.physicsRadius * 1.05f;
                Vector2 usedMove = contactCenter - state.position;
                Vector2 remainingMove = desiredMove - usedMove;
                Vector2 wallSlideMove = remainingMove
                    - evaluation.firstSweep.normal
                        * Vector2.Dot(remainingMove, evaluation.firstSweep.normal);
                dashInvulnerablePosition = contactCenter + wallSlideMove;
                dashPosition = dashInvulnerablePosition
                    + wallSlideMove.normalized
                        * (config.dashDistance - config.dashDistanceInvulnerable);
            } else {
                // Without a first hit, a hit on this sweep moves the end point to 1.5 radii from
                // the hit point along the dash direction reflected off the surface; the
                // invulnerable point is left as predicted.
                evaluation.secondSweep = environment.SweepStaticCircle(
                    state.position,
                    config.physicsRadius,
                    dashDirection,
                    config.obstacleMask);
                if (!ValidateSweep(evaluation.secondSweep, out evaluation.failure)) {
                    evaluation.completed = false;
                    return evaluation;
                }
                if (evaluation.secondSweep.hit) {
                    dashPosition = evaluation.secondSweep.point
                        + Vector2.Reflect(direction, evaluation.secondSweep.normal)
                            * config.physicsRadius
                            * 1.5f;
                }
            }

            // Hazard probes use 1.15 × the physics radius at the invulnerable point, the midpoint
            // and the end. All three are queried before any is read, so diagnostics hold every
            // answer even when one cannot be read.
            Vector2 hazardMiddle = (dashInvulnerablePosition + dashPosition) * 0.5f;
            evaluation.hazardFirstPosition = dashInvulnerablePosition;
            evaluation.hazardMiddlePosition = hazardMiddle;
            evaluation.hazardEndPosition = dashPosition;
            float hazardRadius = config.physicsRadius * 1.15f;
            evaluation.hazardFirst = environment.IsHazardAt(
                dashInvulnerablePosition,
                hazardRadius);
            evaluation.hazardMiddle = environment.IsHazardAt(hazardMiddle, hazardRadius);
            evaluation.hazardEnd = environment.IsHazardAt(dashPosition, hazardRadius);
            if (!TryReadBoolean(evaluation.hazardFirst, out bool firstHazard, out evaluation.failure)
                || !TryReadBoolean(evaluation.hazardMiddle, out bool middleHazard, out evaluation.failure)
                || !TryReadBoolean(evaluation.hazardEnd, out bool endHazard, out evaluation.failure)) {
                evaluation.completed = false;
                return evaluation;
            }
            // Safe only when none of the three probes reports a hazard.
            evaluation.safe = !firstHazard && !middleHazard && !endHazard;
            return evaluation;
        }

        /// <summary>
        /// Slides the tick's movement along static obstacles. Each hit removes the velocity's
        /// component along the normal plus collisionSlideEpsilon along the old direction, then
        /// re-sweeps from the same start; once castNumber reaches collisionMaxCasts, a hit zeroes
        /// velocity. Example: velocity (6,8), normal (0,−1), epsilon 0.1: removing the normal part
        /// leaves (6,0), and the epsilon makes it (5.94,−0.08).
        /// </summary>
        private static CollisionEvaluation ResolveCollision(
            in PlayerMotorConfig config,
            IPlayerMotorEnvironment environment,
            Vector2 start,
            Vector2 moveVelocity,
            int castNumber) {
            CollisionEvaluation evaluation = new CollisionEvaluation {
                completed = true,
                resolvedVelocity = moveVelocity,
                failure = PlayerMotorFailure.None,
                firstSweep = PlayerMotorSweepResult.NoHit(),
                secondSweep = PlayerMotorSweepResult.NoHit()
            };
            // The sweep length is one tick of movement, and the mask adds destructables to the
            // collision layers; ValidateSweep fails any hit that is not a static obstacle.
            PlayerMotorSweepResult sweep = environment.SweepStaticCircle(
                start,
                config.physicsRadius,
                moveVelocity * config.fixedDelta,
                config.collisionMask | config.destructablesMask);
            // Cast 1 fills firstSweep and deeper casts fill secondSweep; the parent copies only
            // secondSweep back, so the final secondSweep is the last cast made.
            if (castNumber == 1) {
                evaluation.firstSweep = sweep;
            } else {
                evaluation.secondSweep = sweep;
            }
            if (!ValidateSweep(sweep, out evaluation.failure)) {
                evaluation.completed = false;
                return evaluation;
            }
            if (!sweep.hit) {
                return evaluation;
            }
            // With collisionMaxCasts 1, the first hit stops the actor outright.
            if (castNumber >= config.collisionMaxCasts) {
                evaluation.resolvedVelocity = Vector2.zero;
                return evaluation;
            }

            // ValidateSweep has already proven a finite non-zero normal and hit point.
            Vector2 remainingVelocity = moveVelocity
                - sweep.normal * Vector2.Dot(moveVelocity, sweep.normal)
                - moveVelocity.normalized * config.collisionSlideEpsilon;
            CollisionEvaluation next = ResolveCollision(
                config,
                environment,
                start,
                remainingVelocity,
                castNumber + 1);
            evaluation.completed = next.completed;
            evaluation.resolvedVelocity = next.resolvedVelocity;
            evaluation.failure = next.failure;
            evaluation.secondSweep = next.secondSweep;
            return evaluation;
        }

        /// <summary>
        /// Maps an overlap answer to an accept or a failure code. Clear leaves position alone.
        /// Resolved is accepted only with processedDepth in [0, overlapMaxProcessedDepth] and a
        /// finite resolved position, and only then writes position. Any other status fails.
        /// </summary>
        private static bool TryApplyOverlap(
            in PlayerMotorConfig config,
            PlayerMotorOverlapResult overlap,
            ref Vector2 position,
            out PlayerMotorFailure failure) {
            switch (overlap.status) {
                case PlayerMotorOverlapStatus.Clear:
                    failure = PlayerMotorFailure.None;
                    return true;
                case PlayerMotorOverlapStatus.Resolved:
                    if (overlap.processedDepth < 0
                        || overlap.processedDepth > config.overlapMaxProcessedDepth
                        || !IsFinite(overlap.resolvedPosition)) {
                        failure = PlayerMotorFailure.OverlapInvalid;
                        return false;
                    }
                    position = overlap.resolvedPosition;
                    failure = PlayerMotorFailure.None;
                    return true;
                case PlayerMotorOverlapStatus.Unsupported:
                    failure = PlayerMotorFailure.OverlapUnsupported;
                    return false;
                case PlayerMotorOverlapStatus.Overflow:
                    failure = PlayerMotorFailure.OverlapOverflow;
                    return false;
                default:
                    failure = PlayerMotorFailure.OverlapInvalid;
                    return false;
            }
        }

        /// <summary>
        /// Checks run in order: Unsupported status, any other non-Supported status, then a miss
        /// passes without looking at its other fields. A hit must be on a static obstacle with
        /// non-zero colliderId, a finite non-zero normal (not necessarily unit length), finite
        /// centroid and point, and a finite non-negative distance.
        /// </summary>
        private static bool ValidateSweep(
            PlayerMotorSweepResult sweep,
            out PlayerMotorFailure failure) {
            if (sweep.status == PlayerMotorEnvironmentQueryStatus.Unsupported) {
                failure = PlayerMotorFailure.SweepUnsupported;
                return false;
            }
            if (sweep.status != PlayerMotorEnvironmentQueryStatus.Supported) {
                failure = PlayerMotorFailure.SweepInvalid;
                return false;
            }
            if (!sweep.hit) {
                failure = PlayerMotorFailure.None;
                return true;
            }
            if (sweep.colliderKind != PlayerMotorColliderKind.StaticObstacle) {
                failure = PlayerMotorFailure.ColliderKindUnsupported;
                return false;
            }
            if (sweep.colliderId == 0
                || !IsFinite(sweep.normal)
                || sweep.normal.sqrMagnitude <= 0f
                || !IsFinite(sweep.centroid)
                || !IsFinite(sweep.point)
                || float.IsNaN(sweep.distance)
                || float.IsInfinity(sweep.distance)
                || sweep.distance < 0f) {
                failure = PlayerMotorFailure.SweepInvalid;
                return false;
            }
            failure = PlayerMotorFailure.None;
            return true;
        }

        /// <summary>
        /// Only a Supported answer yields a value; otherwise value is false and failure separates
        /// Unsupported from every other status.
        /// </summary>
        private static bool TryReadBoolean(
            PlayerMotorBooleanQuery query,
            out bool value,
            out PlayerMotorFailure failure) {
            if (query.status == PlayerMotorEnvironmentQueryStatus.Supported) {
                value = query.value;
                failure = PlayerMotorFailure.None;
                return true;
            }
            value = false;
            failure = query.status == PlayerMotorEnvironmentQueryStatus.Unsupported
                ? PlayerMotorFailure.BooleanQueryUnsupported
                : PlayerMotorFailure.BooleanQueryInvalid;
            return false;
        }

        /// <summary>
        /// Turns a force into one tick's velocity change, amount / forceMass × fixedDelta. Example:
        /// 10 with forceMass 2 and fixedDelta 0.02 gives 0.1.
        /// </summary>
        private static Vector2 AddForce(Vector2 amount, in PlayerMotorConfig config) {
            float reciprocalMass = 1f / config.forceMass;
            return amount * reciprocalMass * config.fixedDelta;
        }

        /// <summary>
        /// Maps 0 to 0, 0.5 to about 0.293 and 1 to 1, rising slowly at the start and steeply at
        /// the end.
        /// </summary>
        private static float EaseIn(float value) {
            return 1f - Mathf.Cos((value * Mathf.PI) * 0.5f);
        }

        /// <summary>
        /// Takes the angle about z of the direction minus 90°, so (0,1) faces 0° and (1,0) faces
        /// −90°; a zero vector gives Atan2(0,0) = 0 and so −90°.
        /// </summary>
        private static Quaternion RotationFor(Vector2 direction) {
            return Quaternion.AngleAxis(
                Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f,
                Vector3.forward);
        }

        /// <summary>
        /// orientationDelta is the shortest signed z-angle change from DeltaAngle, in [−180, 180].
        /// The sweep fields start as no-hit for callers to overwrite, and observed defaults to
        /// None.
        /// </summary>
        private static PlayerMotorResult Success(
            in PlayerMotorState before,
            in PlayerMotorState after,
            PlayerMotorDashDecision dashDecision,
            PlayerMotorContaminationFlags observed = PlayerMotorContaminationFlags.None) {
            return new PlayerMotorResult {
                status = PlayerMotorExecutionStatus.Success,
                dashDecision = dashDecision,
                failure = PlayerMotorFailure.None,
                state = after,
                positionDelta = after.position - before.position,
                velocityDelta = after.velocity - before.velocity,
                orientationDelta = Mathf.DeltaAngle(before.rotation.eulerAngles.z, after.rotation.eulerAngles.z),
                observedContamination = observed,
                stateChecksum = ComputeStateChecksum(after),
                firstSweep = PlayerMotorSweepResult.NoHit(),
                secondSweep = PlayerMotorSweepResult.NoHit(),
                dashSafetyFirstSweep = PlayerMotorSweepResult.NoHit(),
                dashSafetySecondSweep = PlayerMotorSweepResult.NoHit()
            };
        }

        /// <summary>
        /// Carries the given state unchanged, so positionDelta, velocityDelta and orientationDelta
        /// stay zero and the checksum is that of the input state.
        /// </summary>
        private static PlayerMotorResult Failure(
            in PlayerMotorState state,
            PlayerMotorExecutionStatus status,
            PlayerMotorDashDecision dashDecision,
            PlayerMotorFailure failure,
            PlayerMotorContaminationFlags observed) {
            return new PlayerMotorResult {
                status = status,
                dashDecision = dashDecision,
                failure = failure,
                state = state,
                observedContamination = observed,
                stateChecksum = ComputeStateChecksum(state),
                firstSweep = PlayerMotorSweepResult.NoHit(),
                secondSweep = PlayerMotorSweepResult.NoHit(),
                dashSafetyFirstSweep = PlayerMotorSweepResult.NoHit(),
                dashSafetySecondSweep = PlayerMotorSweepResult.NoHit()
            };
        }

        /// <summary>
        /// Order matters: reordering or adding fields changes every checksum. Floats are hashed by
        /// bit pattern, so 0f and −0f hash differently, and each value is folded in as one 32-bit
        /// word rather than byte by byte; enums are cast to uint first.
        /// </summary>
        public static uint ComputeStateChecksum(in PlayerMotorState state) {
            // FNV-1a over raw float bits and declared fields.
            uint hash = 2166136261u;
            Hash(ref hash, state.fixedTick);
            Hash(ref hash, state.position);
            Hash(ref hash, state.velocity);
            Hash(ref hash, state.velocityStored);
            Hash(ref hash, state.rotation.x);
            Hash(ref hash, state.rotation.y);
            Hash(ref hash, state.rotation.z);
            Hash(ref hash, state.rotation.w);
            Hash(ref hash, state.lastInputMove);
            Hash(ref hash, state.lastRotation);
            Hash(ref hash, (uint)state.actorState);
            Hash(ref hash, state.colliderEnabled);
            Hash(ref hash, state.canWalk);
            Hash(ref hash, state.canDash);
            Hash(ref hash, state.canRotate);
            Hash(ref hash, state.isDashing);
            Hash(ref hash, state.dashTimer);
            Hash(ref hash, state.dashCooldownTimer);
            Hash(ref hash, state.dashForce);
            Hash(ref hash, state.dashDirection);
            Hash(ref hash, state.currentDashAmt);
            Hash(ref hash, state.stopDashOnHazards);
            Hash(ref hash, state.drag);
            Hash(ref hash, state.slideFactor);
            Hash(ref hash, state.timeScaler);
            Hash(ref hash, state.aimMoveLag);
            Hash(ref hash, state.isDisarmed);
            Hash(ref hash, state.isStunned);
            Hash(ref hash, state.isFrozen);
            Hash(ref hash, state.isLunging);
            Hash(ref hash, state.isShowingOff);
            Hash(ref hash, state.isSpawningIn);
            Hash(ref hash, state.isAiming);
            Hash(ref hash, state.isWading);
            Hash(ref hash, state.isSlimed);
            Hash(ref hash, state.isFalling);
            Hash(ref hash, state.fallTimer);
            Hash(ref hash, state.fallAffordance);
            Hash(ref hash, (uint)state.fallsSaved);
            Hash(ref hash, (uint)state.contaminationFlags);
            return hash;
        }

        /// <summary>
        /// x is folded in before y.
        /// </summary>
        private static void Hash(ref uint hash, Vector2 value) {
            Hash(ref hash, value.x);
            Hash(ref hash, value.y);
        }

        /// <summary>
        /// Reinterprets the float's bits as an integer without numeric conversion, so NaN payloads
        /// and signed zeros stay distinct.
        /// </summary>
        private static void Hash(ref uint hash, float value) {
            Hash(ref hash, unchecked((uint)BitConverter.SingleToInt32Bits(value)));
        }

        private static void Hash(ref uint hash, bool value) {
            Hash(ref hash, value ? 1u : 0u);
        }

        /// <summary>
        /// Performs one FNV-1a round: xor the word in, then multiply by the FNV 32-bit prime;
        /// unchecked keeps the multiply wrapping modulo 2^32.
        /// </summary>
        private static void Hash(ref uint hash, uint value) {
            unchecked {
                hash ^= value;
                hash *= 16777619u;
            }
        }

        /// <summary>
        /// True only when neither component is NaN or infinite.
        /// </summary>
        private static bool IsFinite(Vector2 value) {
            return !float.IsNaN(value.x)
                && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y)
                && !float.IsInfinity(value.y);
        }

        /// <summary>
        /// Copies the floor and hazard probes; the two dash sweeps are copied by the callers just
        /// before.
        /// </summary>
        private static void CopyDashDiagnostics(
            ref PlayerMotorResult result,
            in DashSafetyEvaluation evaluation) {
            result.dashFloorAtHitPosition = evaluation.floorAtHitPosition;
            result.dashFloorBehindHitPosition = evaluation.floorBehindHitPosition;
            result.dashFloorAtHit = evaluation.floorAtHit;
            result.dashFloorBehindHit = evaluation.floorBehindHit;
            result.dashHazardFirstPosition = evaluation.hazardFirstPosition;
            result.dashHazardMiddlePosition = evaluation.hazardMiddlePosition;
            result.dashHazardEndPosition = evaluation.hazardEndPosition;
            result.dashHazardFirst = evaluation.hazardFirst;
            result.dashHazardMiddle = evaluation.hazardMiddle;
            result.dashHazardEnd = evaluation.hazardEnd;
        }
    }
}
