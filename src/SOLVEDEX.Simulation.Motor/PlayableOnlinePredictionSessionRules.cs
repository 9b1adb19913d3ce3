/*
 * Keeps the presented state of online play visually steady without touching the simulation itself.
 * PlayableOnlinePresentationContinuity turns a raw pose into a drawn pose, carrying an offset that
 * fades out so the picture does not jump when the pose source switches.
 * PlayableOnlineDashPresentationGate merges local dash input, predicted state and buffered
 * snapshots into one dashing flag, and it tracks epochs by input tick. PlayableOnlineDiscParity
 * holds stateless disc formulas; StepThrow alone carries state between calls, through a ref timer
 * the caller keeps.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Output of one continuity step. It holds the pose to draw plus raw and rendered jump sizes,
    /// so a caller can compare how far the source moved with how far the picture moved.
    /// </summary>
    public readonly struct PlayableOnlinePresentationContinuityResult
    {
        public readonly Vector2 position;
        public readonly float rotationDegrees;
        public readonly PlayableOnlinePresentationPoseSource previousSource;
        public readonly PlayableOnlinePresentationPoseSource source;
        public readonly bool sourceChanged;
        public readonly bool reset;
        /// <summary>
        /// Distance from the previously rendered position to the new raw position, not from the
        /// previous raw position. It is zero on an initializing or reset step.
        /// </summary>
        public readonly float rawPositionDelta;
        public readonly float rawAngleDelta;
        /// <summary>
        /// Distance from the previously rendered position to the newly rendered one, which is the
        /// jump the viewer actually sees.
        /// </summary>
        public readonly float renderedPositionDelta;
        public readonly float renderedAngleDelta;

        internal PlayableOnlinePresentationContinuityResult(
            Vector2 position,
            float rotationDegrees,
            PlayableOnlinePresentationPoseSource previousSource,
            PlayableOnlinePresentationPoseSource source,
            bool sourceChanged,
            bool reset,
            float rawPositionDelta,
            float rawAngleDelta,
            float renderedPositionDelta,
            float renderedAngleDelta)
        {
            this.position = position;
            this.rotationDegrees = rotationDegrees;
            this.previousSource = previousSource;
            this.source = source;
            this.sourceChanged = sourceChanged;
            this.reset = reset;
            this.rawPositionDelta = rawPositionDelta;
            this.rawAngleDelta = rawAngleDelta;
            this.renderedPositionDelta = renderedPositionDelta;
            this.renderedAngleDelta = renderedAngleDelta;
        }
    }

    /// <summary>
    /// Preserves a continuous presented pose when the pose source changes, by storing the
    /// difference between the last rendered pose and the new raw pose as an offset.
    /// The stored offsets only affect presentation; the raw pose is left untouched.
    /// Offsets decay by 0.75 per sixtieth of a second, with position decay capped at 60 units per second.
    /// </summary>
    public sealed class PlayableOnlinePresentationContinuity
    {
        /// <summary>
        /// Retention is raised to the power deltaTime * 60, so 1/60 s keeps 75% of the offset and
        /// 1/30 s keeps 0.75² = 56.25%.
        /// </summary>
        public const float OffsetRetentionPerSixtieth = 0.75f;

        private bool initialized;
        /// <summary>
        /// Last pose actually returned, kept so that a source switch can continue from what was on
        /// screen.
        /// </summary>
        private Vector2 lastRenderedPosition;
        private float lastRenderedRotation;
        /// <summary>
        /// Offsets are added to the raw pose on every step; they are set on a source change, grown
        /// by InjectOffset and shrunk by decay.
        /// </summary>
        private Vector2 positionOffset;
        private float rotationOffset;
        private PlayableOnlinePresentationPoseSource source;
        /// <summary>
        /// Set by InjectOffset and cleared by the next non-reset Step, so exactly one step skips
        /// decay after an injection.
        /// </summary>
        private bool offsetInjectedSinceStep;

        public bool IsInitialized => initialized;
        public PlayableOnlinePresentationPoseSource Source => source;

        public PlayableOnlinePresentationContinuityResult Step(
            Vector2 rawPosition,
            float rawRotationDegrees,
            PlayableOnlinePresentationPoseSource nextSource,
            float deltaTime,
            bool reset = false)
        {
            // Any NaN or infinite input throws ArgumentOutOfRangeException before state changes,
            // so a bad frame cannot poison the stored pose.
            RequireFinite(rawPosition, nameof(rawPosition));
            RequireFinite(rawRotationDegrees, nameof(rawRotationDegrees));
            RequireFinite(deltaTime, nameof(deltaTime));
            // A None source is refused with the same exception as a negative deltaTime, because
            // None marks the cleared state. A deltaTime of zero is allowed and leaves the offsets
            // undecayed.
            if (deltaTime < 0f || nextSource == PlayableOnlinePresentationPoseSource.None)
                throw new ArgumentOutOfRangeException(nameof(deltaTime));

            // Captured before any assignment, so the result can report the transition that this
            // step caused.
            var previousSource = source;
            // The first step after construction or Clear, and any reset, snaps straight to the raw
            // pose and drops all offsets.
            if (!initialized || reset)
            {
                initialized = true;
                source = nextSource;
                positionOffset = Vector2.zero;
                rotationOffset = 0f;
                lastRenderedPosition = rawPosition;
                lastRenderedRotation = NormalizeAngle(rawRotationDegrees);
                // The change flag is true only when a real earlier source existed and differs, so
                // the very first step never reports a change.
                return new PlayableOnlinePresentationContinuityResult(
                    lastRenderedPosition, lastRenderedRotation,
                    previousSource, source, previousSource != PlayableOnlinePresentationPoseSource.None && previousSource != source,
                    reset, 0f, 0f, 0f, 0f);
            }

            // Both raw deltas use the last rendered pose as their reference, so they include any
            // offset that was in effect on the previous frame.
            var rawPositionDelta = Vector2.Distance(lastRenderedPosition, rawPosition);
            var rawAngleDelta = Mathf.Abs(Mathf.DeltaAngle(lastRenderedRotation, rawRotationDegrees));
            bool sourceChanged = source != nextSource;
            if (sourceChanged)
            {
                // The offsets are chosen so that this frame renders exactly the previous rendered
                // pose. With raw (10,0) and last rendered (8,0), the offset is (-2,0) and the
                // drawn position stays (8,0). With raw 350° and last 10°, DeltaAngle gives 20, and
                // 370 normalizes to 10. This replaces any injected offset and skips decay for the
                // frame.
                positionOffset = lastRenderedPosition - rawPosition;
                rotationOffset = Mathf.DeltaAngle(rawRotationDegrees, lastRenderedRotation);
                source = nextSource;
            }
            else if (deltaTime > 0f && !offsetInjectedSinceStep)
            {
                // The decay is exponential and independent of frame rate: two steps of 1/120 s
                // give the same retention as one step of 1/60 s.
                var retention = Mathf.Pow(OffsetRetentionPerSixtieth, deltaTime * 60f);
                var decayedOffset = positionOffset * retention;
                var decayDelta = positionOffset - decayedOffset;
                // The decay is capped at 60 units per second. With an offset of length 10 at 1/60
                // s, exponential decay would remove 2.5 units but the cap allows 1, leaving a
                // length of 9. Large offsets therefore shrink linearly at first, then
                // exponentially.
                var decayLimit = 60f * deltaTime;
                // The squared-length check avoids normalizing a near-zero vector.
                if (decayDelta.magnitude > decayLimit && decayDelta.sqrMagnitude > 1e-6f)
                {
                    decayedOffset = positionOffset - decayDelta.normalized * decayLimit;
                }
                positionOffset = decayedOffset;
                // Rotation decays only exponentially, with no per-second cap.
                rotationOffset *= retention;
                // Tiny residues are snapped to zero: positions shorter than 1e-4 and angles under
                // 0.0001°, so the offsets settle to exactly zero.
                if (positionOffset.sqrMagnitude < 1e-8f) positionOffset = Vector2.zero;
                if (Mathf.Abs(rotationOffset) < 0.0001f) rotationOffset = 0f;
            }
            offsetInjectedSinceStep = false;

            var renderedPosition = rawPosition + positionOffset;
            // Rotation is kept in [0, 360), matching how the stored rotation is normalized on
            // reset.
            var renderedRotation = NormalizeAngle(rawRotationDegrees + rotationOffset);
            var renderedPositionDelta = Vector2.Distance(lastRenderedPosition, renderedPosition);
            var renderedAngleDelta = Mathf.Abs(Mathf.DeltaAngle(lastRenderedRotation, renderedRotation));
            // Storing the rendered pose, not the raw one, is what lets the next source switch
            // continue from what was drawn.
            lastRenderedPosition = renderedPosition;
            lastRenderedRotation = renderedRotation;
            return new PlayableOnlinePresentationContinuityResult(
                renderedPosition, renderedRotation,
                previousSource, source, sourceChanged, false,
                rawPositionDelta, rawAngleDelta, renderedPositionDelta, renderedAngleDelta);
        }

        /// <summary>
        /// Adds an authoritative rebase to the presentation offsets. The next step skips decay,
        /// so the injected offset is carried through one presented frame.
        /// </summary>
        public void InjectOffset(Vector2 positionDelta, float rotationDeltaDegrees)
        {
            // Before the first Step this call does nothing, since that step would zero the offsets
            // anyway.
            if (!initialized) return;
            RequireFinite(positionDelta, nameof(positionDelta));
            RequireFinite(rotationDeltaDegrees, nameof(rotationDeltaDegrees));
            positionOffset += positionDelta;
            rotationOffset += rotationDeltaDegrees;
            offsetInjectedSinceStep = true;
        }

        /// <summary>
        /// Returns to the uninitialized state. The next Step snaps to the raw pose and reports no
        /// source change, because the previous source is None.
        /// </summary>
        public void Clear()
        {
            initialized = false;
            offsetInjectedSinceStep = false;
            lastRenderedPosition = Vector2.zero;
            lastRenderedRotation = 0f;
            positionOffset = Vector2.zero;
            rotationOffset = 0f;
            source = PlayableOnlinePresentationPoseSource.None;
        }

        private static float NormalizeAngle(float degrees)
        {
            // Mathf.Repeat wraps into [0, 360): -30 becomes 330 and 720 becomes 0.
            return Mathf.Repeat(degrees, 360f);
        }

        private static void RequireFinite(Vector2 value, string name)
        {
            RequireFinite(value.x, name);
            RequireFinite(value.y, name);
        }

        private static void RequireFinite(float value, string name)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(name);
        }
    }

    /// <summary>
    /// Dash state after one gate call. started and stopped are the rising and falling edges of
    /// dashing across that call.
    /// </summary>
    public readonly struct PlayableOnlineDashPresentationResult
    {
        public readonly bool dashing;
        public readonly bool started;
        public readonly bool stopped;
        /// <summary>
        /// True when the call ignored a dash report as a replay of an epoch already begun or
        /// completed.
        /// </summary>
        public readonly bool suppressedReplay;
        public readonly bool overrideActive;
        public readonly uint causalInputTick;

        internal PlayableOnlineDashPresentationResult(
            bool dashing, bool started, bool stopped, bool suppressedReplay, bool overrideActive, uint causalInputTick)
        {
            this.dashing = dashing;
            this.started = started;
            this.stopped = stopped;
            this.suppressedReplay = suppressedReplay;
            this.overrideActive = overrideActive;
            this.causalInputTick = causalInputTick;
        }
    }

    /// <summary>
    /// Keeps the presented dash state stable while snapshots lag behind the local input.
    /// Once a dash epoch has completed, a delayed snapshot that still reports dashing for the
    /// same causal input tick is suppressed as a replay. A begin with a new input tick opens a
    /// fresh epoch; repeating the current tick while it is active or completed is a replay.
    /// </summary>
    public sealed class PlayableOnlineDashPresentationGate
    {
        public bool OverrideActive => overrideActive;
        public bool PresentationDashing => presentationDashing;
        public uint CausalInputTick => causalInputTick;

        /// <summary>
        /// Input tick of the current dash epoch; 0 means no epoch has begun since construction or
        /// Reset.
        /// </summary>
        private uint causalInputTick;
        /// <summary>
        /// Input tick of the last epoch that finished. When it equals causalInputTick, the current
        /// epoch is over and later dash reports for it are replays.
        /// </summary>
        private uint completedInputTick;
        /// <summary>
        /// While set, the local Begin decides the presentation until the snapshot acknowledges the
        /// epoch's input tick.
        /// </summary>
        private bool overrideActive;
        private bool presentationDashing;
        /// <summary>
        /// Records that an acknowledged snapshot reported dashing for this epoch, so that a later
        /// non-dashing snapshot can end the epoch.
        /// </summary>
        private bool authoritativeDashSeen;

        public PlayableOnlineDashPresentationResult Begin(uint inputTick)
        {
            // Tick 0 is refused because 0 is the "no epoch" marker.
            if (inputTick == 0u)
                throw new ArgumentOutOfRangeException(nameof(inputTick));
            // A repeated Begin for a tick that is still overriding or already completed changes
            // nothing; it is flagged as a replay, and both edges are false.
            if (causalInputTick == inputTick && (overrideActive || completedInputTick == inputTick))
                return BuildResult(presentationDashing, presentationDashing, true);

            // Opening an epoch leaves completedInputTick untouched; because the ticks now differ,
            // the new epoch counts as not completed.
            bool before = presentationDashing;
            causalInputTick = inputTick;
            overrideActive = true;
            authoritativeDashSeen = false;
            presentationDashing = true;
            return BuildResult(before, presentationDashing, false);
        }

        public PlayableOnlineDashPresentationResult ObservePredicted(bool dashing)
        {
            bool before = presentationDashing;
            // A predicted dash for an epoch already completed is a stale replay: it is shown as
            // not dashing, and stopped is raised if the gate was dashing.
            bool suppressed = dashing && causalInputTick != 0u && completedInputTick == causalInputTick;
            if (suppressed)
            {
                presentationDashing = false;
            }
            else
            {
                presentationDashing = dashing;
                // Only a falling edge from predicted dashing to not dashing completes the epoch. A
                // prediction that never dashed completes nothing.
                if (!dashing && before && causalInputTick != 0u)
                    CompleteCurrentEpoch();
            }
            return BuildResult(before, presentationDashing, suppressed);
        }

        public PlayableOnlineDashPresentationResult ObserveBuffered(
            uint acknowledgedInputTick, bool snapshotDashing, bool terminal, bool deadlineExpired,
            bool predictedPoseOwnsPresentation = false)
        {
            bool before = presentationDashing;
            // While the predicted pose owns the presentation, only a terminal snapshot is allowed
            // to change the dash state.
            if (predictedPoseOwnsPresentation && !terminal)
                return BuildResult(before, before, false);

            bool suppressed = false;
            // The acknowledgement test wraps around, and an acknowledged tick of 0 never
            // acknowledges, so snapshots that predate the input cannot end the local override.
            bool epochAcknowledged = causalInputTick != 0u
                && IsAtOrAfter(acknowledgedInputTick, causalInputTick);

            if (overrideActive)
            {
                // A terminal snapshot or an expired deadline ends the override epoch even if it
                // was never acknowledged.
                if (terminal || deadlineExpired)
                {
                    CompleteCurrentEpoch();
                    presentationDashing = false;
                }
                else if (!epochAcknowledged)
                {
                    presentationDashing = true;
                }
                else
                {
                    // Once the input is acknowledged, the snapshot takes over. It confirms the
                    // dash if it is dashing, and otherwise the epoch ends at once.
                    overrideActive = false;
                    if (snapshotDashing && completedInputTick != causalInputTick)
                    {
                        authoritativeDashSeen = true;
                        presentationDashing = true;
                    }
                    else
                    {
                        CompleteCurrentEpoch();
                        presentationDashing = false;
                    }
                }
            }
            else if (epochAcknowledged && completedInputTick == causalInputTick)
            {
                suppressed = snapshotDashing;
                presentationDashing = false;
            }
            else
            {
                // Without an override, the snapshot is followed directly. An acknowledged epoch
                // completes only after a dashing snapshot has been followed by a non-dashing one.
                presentationDashing = snapshotDashing;
                if (epochAcknowledged && snapshotDashing)
                    authoritativeDashSeen = true;
                else if (epochAcknowledged && authoritativeDashSeen && !snapshotDashing)
                    CompleteCurrentEpoch();
            }
            return BuildResult(before, presentationDashing, suppressed);
        }

        public void Reset()
        {
            causalInputTick = 0u;
            completedInputTick = 0u;
            overrideActive = false;
            presentationDashing = false;
            authoritativeDashSeen = false;
        }

        private void CompleteCurrentEpoch()
        {
            completedInputTick = causalInputTick;
            overrideActive = false;
            authoritativeDashSeen = false;
        }

        private PlayableOnlineDashPresentationResult BuildResult(bool before, bool after, bool suppressed)
        {
            return new PlayableOnlineDashPresentationResult(
                after, !before && after, before && !after, suppressed, overrideActive, causalInputTick);
        }

        private static bool IsAtOrAfter(uint candidate, uint reference)
        {
            // The comparison survives wraparound: with a candidate of 5 and a reference of
            // 0xFFFFFFFE, the unsigned difference is 7, which is non-negative as an int, so the
            // candidate counts as after. A candidate of 0 never qualifies.
            return candidate != 0u && (int)(candidate - reference) >= 0;
        }
    }

    /// <summary>
    /// Values fixed at release time that StepThrow later consumes. default(...) means the inputs
    /// were invalid.
    /// </summary>
    public readonly struct PlayableOnlineDiscThrowParameters
    {
        public readonly Vector2 direction;
        public readonly Vector2 initialVelocity;
        public readonly float throwStrength;
        public readonly float speedLimit;
        public readonly float throwDuration;
        public readonly float timeScaler;

        internal PlayableOnlineDiscThrowParameters(
            Vector2 direction, Vector2 initialVelocity, float throwStrength, float speedLimit,
            float throwDuration, float timeScaler)
        {
            this.direction = direction;
            this.initialVelocity = initialVelocity;
            this.throwStrength = throwStrength;
            this.speedLimit = speedLimit;
            this.throwDuration = throwDuration;
            this.timeScaler = timeScaler;
        }
    }

    /// <summary>
    /// Result of splitting a disc's position error into a lead along its velocity and a lateral
    /// rest. valid is false when there is no usable forward lead.
    /// </summary>
    public readonly struct PlayableOnlineDiscAdoptionProjection
    {
        public readonly bool valid;
        public readonly Vector2 direction;
        public readonly float leadDistance;
        public readonly float rawDistance;
        public readonly float lateralDistance;
        public readonly float maximumDistance;

        internal PlayableOnlineDiscAdoptionProjection(
            bool valid, Vector2 direction, float leadDistance,
            float rawDistance, float lateralDistance, float maximumDistance)
        {
            this.valid = valid;
            this.direction = direction;
            this.leadDistance = leadDistance;
            this.rawDistance = rawDistance;
            this.lateralDistance = lateralDistance;
            this.maximumDistance = maximumDistance;
        }
    }

    /// <summary>
    /// Presentation-only disc formulas. These functions are pure and mutate no
    /// predicted movement, collision, reliable-action, or authoritative entity state.
    /// </summary>
    public static class PlayableOnlineDiscParity
    {
        /// <summary>
        /// Returns 0 for non-finite inputs or elapsed &lt;= 0. Otherwise the power rises with an
        /// ease-in curve over the aim duration.
        /// </summary>
        public static float CalculateAimPower(
            float elapsedSeconds, float aimStartSeconds, float aimDurationSeconds, float aimMaxPower)
        {
            if (!IsFinite(elapsedSeconds) || !IsFinite(aimStartSeconds) || !IsFinite(aimDurationSeconds)
                || !IsFinite(aimMaxPower) || elapsedSeconds <= 0f)
                return 0f;
            // rate is the clamped fraction of the aim duration that has passed. The duration floor
            // of 0.001 s avoids division by zero.
            float rate = Mathf.Clamp01((elapsedSeconds - aimStartSeconds) / Mathf.Max(aimDurationSeconds, 0.001f));
            // 1 - cos(π/2 · rate) starts slowly and ends steeply: with a max power of 1, rate 0.5
            // gives about 0.293 and rate 1 gives 1.
            float curve = 1f - Mathf.Cos((Mathf.PI / 2f) * rate);
            // The outer clamp keeps the power within [0, 1] even when aimMaxPower is above 1.
            return Mathf.Clamp01(Mathf.Lerp(0f, aimMaxPower, curve));
        }

        public static float CalculateTrailAlpha(float aimPower)
        {
            aimPower = Mathf.Clamp01(aimPower);
            // Gives only two values: 0.15 below full power and 0.55 at full power.
            return 1f - (0.85f - (aimPower >= 1f ? 0.4f : 0f));
        }

        public static float CalculateSpinAlpha(float aimPower)
        {
            // Linear from 0.1 at no power to 0.6 at full power.
            return Mathf.Clamp01(aimPower) * 0.5f + 0.1f;
        }

        public static PlayableOnlineDiscThrowParameters CalculateInitialThrow(
            Vector2 direction, float aimPower, float throwSpeed, float baseSpeedLimit, float mass,
            float timeScaler, Vector2 ownerVelocity, float fixedDeltaTime)
        {
            // Any non-finite value, a near-zero direction, a non-positive mass or a non-positive
            // step returns default, so all fields are zero.
            if (!IsFinite(direction) || direction.sqrMagnitude <= 0.0001f || !IsFinite(aimPower)
                || !IsFinite(throwSpeed) || !IsFinite(baseSpeedLimit) || !IsFinite(mass) || mass <= 0f
                || !IsFinite(timeScaler) || !IsFinite(ownerVelocity) || !IsFinite(fixedDeltaTime)
                || fixedDeltaTime <= 0f)
                return default;

            float power = Mathf.Clamp01(aimPower);
            Vector2 normalized = direction.normalized;
            // More power means a stronger and faster throw with a shorter thrust. At power 1,
            // strength doubles, the speed limit grows by half and the duration drops from 0.45 s
            // to 0.30 s.
            float strength = throwSpeed * (1f + power);
            float limit = baseSpeedLimit * (1f + power * 0.5f);
            float duration = 0.45f - power * 0.15f;
            // The time scaler is floored at 0.01 so it can never zero out or reverse the launch.
            float bounded = Mathf.Max(timeScaler, 0.01f);
            // Launch impulse plus the owner's velocity. With strength 20, mass 1, a step of 0.02
            // and a scaler of 1, that is 20 · 0.02 · 9 = 3.6 units along the direction.
            Vector2 velocity = normalized * strength * (1f / mass) * fixedDeltaTime * 9f * bounded + ownerVelocity;
            // Only the wire safety cap bounds the launch here; the computed speed limit is applied
            // later by StepThrow.
            if (velocity.magnitude > PlayableOnlineDiscFlightModel.WireSafetySpeedCap)
                velocity = Vector2.ClampMagnitude(velocity, PlayableOnlineDiscFlightModel.WireSafetySpeedCap);
            return new PlayableOnlineDiscThrowParameters(
                normalized, velocity, strength, limit, duration, bounded);
        }

        public static Vector2 StepThrow(
            Vector2 velocity, Vector2 direction, ref float throwTimer, float throwStrength,
            float throwDuration, float speedLimit, float timeScaler, float mass,
            float drag, float fixedDeltaTime)
        {
            // The caller keeps throwTimer across steps. Thrust is applied only while the timer is
            // below the duration, so the thrust phase ends on its own.
            if (throwTimer < throwDuration)
            {
                throwTimer += fixedDeltaTime;
                float curve = 1f - Mathf.Cos((Mathf.PI / 2f) * (throwTimer / throwDuration));
                // Thrust fades from full strength to zero along the same ease-in curve. Mathf.Lerp
                // clamps its factor, so if the timer overshoots, the last step adds nothing.
                float strength = Mathf.Lerp(throwStrength, 0f, curve);
                velocity += direction * strength * (1f / mass) * fixedDeltaTime * timeScaler;
            }
            if (velocity.magnitude > 0f)
                velocity *= Mathf.Clamp01(1f - drag * fixedDeltaTime * Mathf.Clamp(timeScaler, 1f, 2f));
            // The speed limit is enforced after thrust and drag on every step.
            if (velocity.magnitude > speedLimit)
                velocity = Vector2.ClampMagnitude(velocity, speedLimit);
            return velocity;
        }

        public static PlayableOnlineDiscAdoptionProjection ProjectAdoptionLead(
            Vector2 rawOffset, Vector2 authoritativeVelocity, float maximumLeadSeconds,
            float absoluteMaximumDistance)
        {
            if (!IsFinite(rawOffset) || !IsFinite(authoritativeVelocity)
                || !IsFinite(maximumLeadSeconds) || maximumLeadSeconds <= 0f
                || !IsFinite(absoluteMaximumDistance) || absoluteMaximumDistance <= 0f)
                return default;

            float speed = authoritativeVelocity.magnitude;
            float rawDistance = rawOffset.magnitude;
            // When there is no motion, no error, or an error beyond the absolute maximum, the
            // result is invalid and the whole error is reported as lateral.
            if (speed <= 0.0001f || rawDistance <= 0.0001f || rawDistance > absoluteMaximumDistance)
                return new PlayableOnlineDiscAdoptionProjection(false, Vector2.zero, 0f, rawDistance, rawDistance, 0f);

            Vector2 direction = authoritativeVelocity / speed;
            // Splits the offset along the velocity. With offset (3,1), velocity (10,0), a 0.2 s
            // lead and an absolute maximum of 5: along = 3, lateral = 1, maximum = min(5, 2) = 2,
            // so the lead is 2 and the result is valid.
            float along = Vector2.Dot(rawOffset, direction);
            Vector2 lateralVector = rawOffset - direction * along;
            float maximum = Mathf.Min(absoluteMaximumDistance, speed * maximumLeadSeconds);
            // An offset pointing against the velocity clamps to a lead of 0, which makes the
            // result invalid.
            float lead = Mathf.Clamp(along, 0f, maximum);
            return new PlayableOnlineDiscAdoptionProjection(
                lead > 0.0001f, direction, lead, rawDistance, lateralVector.magnitude, maximum);
        }

        public static float CalculateAdoptionDecayDistance(float authoritativeSpeed, float deltaTime, float decayFactor)
        {
            if (!IsFinite(authoritativeSpeed) || authoritativeSpeed <= 0f || !IsFinite(deltaTime)
                || deltaTime <= 0f || !IsFinite(decayFactor) || decayFactor <= 0f)
                return 0f;
            // Distance removed per step: speed times the factor capped at 1, times the step. For
            // example, 10 · 0.5 · 0.02 = 0.1. Any invalid or non-positive input gives 0.
            return authoritativeSpeed * Mathf.Min(decayFactor, 1f) * deltaTime;
        }

        private static bool IsFinite(Vector2 value) => IsFinite(value.x) && IsFinite(value.y);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
