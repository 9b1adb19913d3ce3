/*
 * Pure arithmetic for the online disc's startup cue and launch offset, using Unity only for vector
 * math. The static policy turns a confirmation budget and a presentation delay into timeouts,
 * corridor radii and maximum offsets. It also sizes the short head bridge, clamps it against
 * static clearance, and schedules the two-frame crossfade from cue to authority. The launch-offset
 * model is armed once with TryBegin, may have its pending origin refreshed, and is then advanced
 * once per rendered frame by Step. Step captures the offset against the first authority position
 * and fades it out, using the policy's anchor factor to hold it during handoff. Non-finite float
 * inputs are mapped to fallback results rather than propagated.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Shared cue geometry, validation duration, and fail-safe eligibility used by the
    /// online disc and its private anticipation prediction. Unity owns only presentation.
    /// </summary>
    public static class PlayableOnlineDiscCuePolicy
    {
        /// <summary>
        /// Used here only to turn AuthorityCrossfadeFrames into seconds: 2 / 60 ≈ 0.033 s is added
        /// to the cue lifetime.
        /// </summary>
        public const float TickRate = 60.0f;
        /// <summary>
        /// Length of the head bridge: EvaluateHeadTravel reaches the full head distance after 0.14
        /// s.
        /// </summary>
        public const float VisualBridgeDuration = 0.14f;
        /// <summary>
        /// Head distance range that CalculateMaximumHeadDistance maps aim power 0..1 onto; for
        /// example, power 0.5 gives 1.875.
        /// </summary>
        public const float MinimumHeadDistance = 1.5f;
        public const float MaximumHeadDistance = 2.25f;
        /// <summary>
        /// Gap kept between the disc radius and the measured clearance, so the clamped head stops
        /// just short of contact.
        /// </summary>
        public const float HeadSafetyEpsilon = 0.001f;
        /// <summary>
        /// Crossfade length; EvaluateAuthorityAnchorFactor lags it by one frame, so the anchor only
        /// reaches zero at frame 3.
        /// </summary>
        public const int AuthorityCrossfadeFrames = 2;
        /// <summary>
        /// Worst-case speeds that turn time windows into distance bounds: owner speed times the
        /// hard timeout and disc speed times the presentation delay for the launch offset, and
        /// their relative speed times the delay for the return corridor.
        /// </summary>
        public const float MaximumOwnerPresentationSpeed = 80.0f;
        public const float MaximumDiscPresentationSpeed = 90.0f;
        public const float MaximumRelativePresentationSpeed = 170.0f;
        public const float ReturnCorridorGeometricMargin = 2.0f;
        public const float LaunchOffsetGeometricMargin = 6.0f;
        public const float DisabledCueReturnCorridorRadius = 18.0f;
        /// <summary>
        /// Used by PlayableOnlineDiscReturnOffsetModel: the return offset moves at most 30 units
        /// per second and unwinds over the last 6 ticks before a discontinuity.
        /// </summary>
        public const float ReturnOffsetSpeed = 30.0f;
        public const float ReturnUnwindTicks = 6.0f;
        /// <summary>
        /// Distance the rendered authority must move away from its initial sample before a deferred
        /// handoff begins.
        /// </summary>
        public const float DeferredHandoffDepartureEpsilon = 0.2f;

        /// <summary>
        /// A non-finite, zero or negative budget yields 0, which IsTimedOut treats as already
        /// expired.
        /// </summary>
        public static float CalculateHardTimeoutSeconds(float confirmationBudgetSeconds)
        {
            if (!Finite(confirmationBudgetSeconds) || confirmationBudgetSeconds <= 0.0f) return 0.0f;
            return confirmationBudgetSeconds;
        }

        /// <summary>
        /// Hard timeout plus the crossfade time; a 0.25 s budget gives 0.25 + 2/60 ≈ 0.283 s.
        /// </summary>
        public static float CalculateMaximumCueLifetimeWithHandoffSeconds(float confirmationBudgetSeconds)
        {
            return CalculateHardTimeoutSeconds(confirmationBudgetSeconds) + (AuthorityCrossfadeFrames / TickRate);
        }

        /// <summary>
        /// The margin grows with delay at the relative speed, and a negative or non-finite delay
        /// counts as zero; a delay of 0.1 s gives 2 + 170 × 0.1 = 19.
        /// </summary>
        public static float CalculateReturnCorridorRadius(float realPresentationDelaySeconds)
        {
            var delay = Finite(realPresentationDelaySeconds) ? Mathf.Max(0.0f, realPresentationDelaySeconds) : 0.0f;
            return ReturnCorridorGeometricMargin + MaximumRelativePresentationSpeed * delay;
        }

        /// <summary>
        /// Bound on how far the predicted origin may sit from the first authority sample, which the
        /// launch-offset model's first Step checks. With a 0.2 s budget and a 0.1 s delay this
        /// gives 6 + 80 × 0.2 + 90 × 0.1 = 31.
        /// </summary>
        public static float CalculateMaximumLaunchOffsetDistance(
            float confirmationBudgetSeconds,
            float realPresentationDelaySeconds)
        {
            var timeout = CalculateHardTimeoutSeconds(confirmationBudgetSeconds);
            var delay = Finite(realPresentationDelaySeconds) ? Mathf.Max(0.0f, realPresentationDelaySeconds) : 0.0f;
            return LaunchOffsetGeometricMargin
                + MaximumOwnerPresentationSpeed * timeout
                + MaximumDiscPresentationSpeed * delay;
        }

        /// <summary>
        /// Non-finite power gives 0, a distance that CalculateSafeHeadDistance and
        /// EvaluateHeadTravel both turn into no travel; out-of-range power is clamped to 0..1
        /// first.
        /// </summary>
        public static float CalculateMaximumHeadDistance(float visualAimPower)
        {
            if (!Finite(visualAimPower)) return 0.0f;
            return Mathf.Lerp(MinimumHeadDistance, MaximumHeadDistance, Mathf.Clamp01(visualAimPower));
        }

        /// <summary>
        /// Carries the hand's planar offset from the rendered player over to the predicted player
        /// position and keeps the rendered depth. Rendered player (10, 0), hand (10.5, 1) and
        /// predicted player (12, 0) give (12.5, 1). If any input is non-finite, the rendered hand
        /// origin is returned unchanged.
        /// </summary>
        public static Vector3 ResolvePredictedThrowOrigin(
            Vector2 predictedPlayerPosition,
            Vector2 renderedPlayerPosition,
            Vector3 renderedHandOrigin)
        {
            if (!Finite(predictedPlayerPosition) || !Finite(renderedPlayerPosition) || !Finite(renderedHandOrigin))
            {
                return renderedHandOrigin;
            }
            var localOffset = (Vector2)renderedHandOrigin - renderedPlayerPosition;
            var predictedOrigin = predictedPlayerPosition + localOffset;
            return new Vector3(predictedOrigin.x, predictedOrigin.y, renderedHandOrigin.z);
        }

        /// <summary>
        /// Clamps the prediction to the connected-body clearance of already-discovered
        /// non-pass-through static geometry. Dynamic peers and unknown/rejected casts keep
        /// the full short bridge and rely on bounded, damped authority reconciliation.
        /// </summary>
        public static float CalculateSafeHeadDistance(
            float maximumDistance,
            bool obstacleHit,
            bool confirmedStatic,
            float clearance,
            float discRadius)
        {
            if (!Finite(maximumDistance) || !Finite(clearance) || !Finite(discRadius)
                || maximumDistance <= 0.0f || discRadius < 0.0f)
            {
                return 0.0f;
            }

            // No obstacle in the cast: the full maximum distance is allowed.
            if (!obstacleHit) return maximumDistance;
            // A hit that is not confirmed static, or leaves too little room for the disc, allows
            // no head travel at all.
            if (!confirmedStatic || clearance <= discRadius + HeadSafetyEpsilon) return 0.0f;
            // Maximum 2.0, clearance 1.2 and radius 0.3 give min(2.0, 1.2 − 0.3 − 0.001) = 0.899.
            return Mathf.Min(maximumDistance, clearance - discRadius - HeadSafetyEpsilon);
        }

        /// <summary>
        /// Linear ramp over VisualBridgeDuration, then held at the full distance; a distance of 2
        /// at 0.07 s gives 1.
        /// </summary>
        public static float EvaluateHeadTravel(float headDistance, float elapsedSeconds)
        {
            if (!Finite(headDistance) || !Finite(elapsedSeconds) || headDistance <= 0.0f || elapsedSeconds <= 0.0f)
            {
                return 0.0f;
            }
            return headDistance * Mathf.Clamp01(elapsedSeconds / VisualBridgeDuration);
        }

        /// <summary>
        /// Non-finite elapsed time or an invalid budget counts as timed out, so a bad clock ends
        /// the cue instead of keeping it alive.
        /// </summary>
        public static bool IsTimedOut(float elapsedSeconds, float confirmationBudgetSeconds)
        {
            var timeout = CalculateHardTimeoutSeconds(confirmationBudgetSeconds);
            return !Finite(elapsedSeconds) || timeout <= 0.0f || elapsedSeconds >= timeout;
        }

        public static bool ShouldApplyHardTimeout(
            float elapsedSeconds,
            bool handoffStarted,
            float confirmationBudgetSeconds)
        {
            // Once authority is rendered, the timeout no longer applies.
            return !handoffStarted && IsTimedOut(elapsedSeconds, confirmationBudgetSeconds);
        }

        /// <summary>
        /// Frame 0 gives cue 1 and authority 0, frame 1 gives 0.5 each, and frame 2 or later gives
        /// cue 0 and authority 1. The two alphas always sum to 1, and negative frame counts clamp
        /// to frame 0.
        /// </summary>
        public static void CalculateCrossfade(
            int completedFrames,
            out float cueAlpha,
            out float authorityAlpha)
        {
            var linear = Mathf.Clamp01(completedFrames / (float)AuthorityCrossfadeFrames);
            authorityAlpha = linear;
            cueAlpha = 1.0f - linear;
        }

        /// <summary>
        /// During crossfade the rendered sum is still the proven launch offset. The factor
        /// is the render-time remainder subtracted from the authority object, independent
        /// of the private model's smaller validation wait.
        /// </summary>
        public static float EvaluateAuthorityAnchorFactor(int completedHandoffFrames)
        {
            // Frames 0 and 1 keep the full anchor, frame 2 gives 1 − 1/2 = 0.5, and frame 3 onward
            // gives 0, one frame behind CalculateCrossfade.
            if (completedHandoffFrames <= 1) return 1.0f;
            return 1.0f - Mathf.Clamp01((completedHandoffFrames - 1)
                / (float)AuthorityCrossfadeFrames);
        }

        /// <summary>
        /// The head is drawn only while it is mobile and, once handoff has started, only for the
        /// first two handoff frames, which matches the cue alpha reaching 0 at frame 2.
        /// </summary>
        public static bool ShouldRenderCueHead(
            bool mobileHead,
            bool handoffStarted,
            int completedHandoffFrames)
        {
            return mobileHead && (!handoffStarted || completedHandoffFrames < AuthorityCrossfadeFrames);
        }

        /// <summary>
        /// Handoff may be decided some frames after the disc cue spawned. Rebase the
        /// private anchor to startup only after the rendered authority object has begun
        /// to walk toward its initial cue sample. While it is still at/near that sample,
        /// the head visibly remains a continuation of the disc, and the launch-corridor
        /// invariant is therefore still evaluated at a consistent coordinate system.
        /// </summary>
        public static bool ShouldBeginDeferredCueHandoff(
            Vector2 renderedAuthorityPosition,
            Vector2 initialAuthoritySample)
        {
            // Non-finite positions begin the handoff at once, because a NaN distance would never
            // compare greater than the epsilon and the handoff would never start.
            if (!Finite(renderedAuthorityPosition) || !Finite(initialAuthoritySample)) return true;
            return Vector2.Distance(renderedAuthorityPosition, initialAuthoritySample) > DeferredHandoffDepartureEpsilon;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool Finite(Vector2 value)
        {
            return Finite(value.x) && Finite(value.y);
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }
    }

    /// <summary>
    /// Visual launch-point model, separated from UnityEngine so its arithmetic and
    /// lifetime are exact EditMode contracts. The received network sample remains
    /// the collider/scoring authority; this owns only the projected startup head.
    /// </summary>
    public sealed class PlayableOnlineDiscLaunchOffsetModel
    {
        /// <summary>
        /// Fade length of the launch offset; it equals VisualBridgeDuration, so the offset and the
        /// head bridge share the same 0.14 s window.
        /// </summary>
        public const float ConvergenceSeconds = 0.14f;
        /// <summary>
        /// Offsets shorter than 0.2 units (0.04 squared) are rejected in the first Step.
        /// </summary>
        private const float MinimumOffsetSquared = 0.04f;

        /// <summary>
        /// Predicted launch point; the first Step compares it with the authority position to form
        /// launchOffset.
        /// </summary>
        private Vector2 visualOrigin;
        private Vector2 launchOffset;
        private float maximumOffsetSquared;
        /// <summary>
        /// Time left in the fade and its starting value; Step uses their ratio as the fade weight.
        /// </summary>
        private float remainingSeconds;
        private float initialRemainingSeconds;
        /// <summary>
        /// Counts every Step after the anchor is captured and feeds EvaluateAuthorityAnchorFactor
        /// while the handoff guard is on.
        /// </summary>
        private int completedHandoffFrames;
        /// <summary>
        /// Set by TryBegin with a locked origin; it holds the offset at full or half strength for
        /// the first three Steps, whatever the time fade says.
        /// </summary>
        private bool handoffGuardActive;
        private bool pendingOriginLocked;
        /// <summary>
        /// True from TryBegin until the first Step captures the offset; while it is true, the
        /// origin may still be updated.
        /// </summary>
        private bool anchorPending;

        /// <summary>
        /// Stays true even when the fade time is already zero, as long as the anchor is pending or
        /// the guard is on, so the first Step still runs.
        /// </summary>
        public bool Active => anchorPending || remainingSeconds > 0.0f || handoffGuardActive;

        public bool TryBegin(Vector2 predictedVisualOrigin, float maximumOffsetDistance)
        {
            return TryBegin(predictedVisualOrigin, 0.0f, false, maximumOffsetDistance);
        }

        public bool TryBegin(
            Vector2 predictedVisualOrigin,
            float elapsedVisualBridgeSeconds,
            float maximumOffsetDistance)
        {
            return TryBegin(predictedVisualOrigin, elapsedVisualBridgeSeconds, false, maximumOffsetDistance);
        }

        public bool TryBegin(
            Vector2 predictedVisualOrigin,
            float elapsedVisualBridgeSeconds,
            bool lockPendingOrigin,
            float maximumOffsetDistance)
        {
            // A running model refuses a new start, so call Reset first. The squared maximum is
            // also checked for overflow, because the size test uses squared lengths.
            if (Active || !Finite(predictedVisualOrigin) || !Finite(elapsedVisualBridgeSeconds)
                || !Finite(maximumOffsetDistance) || maximumOffsetDistance <= 0.0f
                || !Finite(maximumOffsetDistance * maximumOffsetDistance))
            {
                return false;
            }
            visualOrigin = predictedVisualOrigin;
            launchOffset = Vector2.zero;
            maximumOffsetSquared = maximumOffsetDistance * maximumOffsetDistance;
            // Elapsed bridge time shortens the fade: 0.05 s already spent leaves 0.14 − 0.05 =
            // 0.09 s, and 0.14 s or more leaves 0, so only the handoff guard can then keep the
            // offset visible.
            remainingSeconds = Mathf.Clamp(
                ConvergenceSeconds - Mathf.Max(0.0f, elapsedVisualBridgeSeconds),
                0.0f,
                ConvergenceSeconds);
            initialRemainingSeconds = remainingSeconds;
            completedHandoffFrames = 0;
            // A locked origin both turns on the handoff guard and blocks TryUpdatePendingOrigin.
            handoffGuardActive = lockPendingOrigin;
            pendingOriginLocked = lockPendingOrigin;
            anchorPending = true;
            return true;
        }

        /// <summary>
        /// Chases the deterministic disc intercept until the first authority frame. This avoids
        /// baking one speculative ground sample into a long arrival, while retaining the first
        /// received packet as the immutable collider/scoring/crossfade anchor.
        /// </summary>
        public bool TryUpdatePendingOrigin(Vector2 predictedVisualOrigin)
        {
            // Ignored once the first Step has consumed the anchor, when TryBegin locked the
            // origin, or for non-finite input.
            if (!anchorPending || pendingOriginLocked || !Finite(predictedVisualOrigin)) return false;
            visualOrigin = predictedVisualOrigin;
            return true;
        }

        /// <summary>
        /// Returns the offset to add to the authority position this frame. Invalid input or a
        /// negative delta resets the whole model and returns zero.
        /// </summary>
        public Vector2 Step(Vector2 authoritativeVisualPosition, float unscaledDeltaTime)
        {
            if (!Active) return Vector2.zero;
            if (!Finite(authoritativeVisualPosition) || !Finite(unscaledDeltaTime)
                || unscaledDeltaTime < 0.0f)
            {
                Reset();
                return Vector2.zero;
            }

            if (anchorPending)
            {
                anchorPending = false;
                // The offset is measured once, against the first authority position seen, and
                // stays fixed from then on.
                launchOffset = visualOrigin - authoritativeVisualPosition;
                var squaredMagnitude = launchOffset.sqrMagnitude;
                // An offset under 0.2 units or beyond the maximum launch distance cancels the
                // model.
                if (squaredMagnitude < MinimumOffsetSquared || squaredMagnitude > maximumOffsetSquared)
                {
                    Reset();
                    return Vector2.zero;
                }
                initialRemainingSeconds = remainingSeconds;
            }

            // Linear fade from 1: with 0.14 s remaining and 1/60 s frames, the weights are 1,
            // about 0.88, about 0.76 and so on; the model goes inactive after the ninth frame.
            var baseAlpha = initialRemainingSeconds > 0.0f
                ? remainingSeconds / initialRemainingSeconds
                : 0.0f;
            var handoffAuthorityFactor = handoffGuardActive
                ? PlayableOnlineDiscCuePolicy.EvaluateAuthorityAnchorFactor(completedHandoffFrames)
                : 0.0f;
            // Once the authority object drifts off its blended origin, keep subtracting the
            // rendered remainder rather than restoring the original startup offset.
            var alpha = Mathf.Max(baseAlpha, handoffAuthorityFactor);
            var offset = launchOffset * Mathf.Clamp01(alpha);
            // Timers advance only after the offset is taken, so the first Step returns the full
            // launch offset whenever any fade time remains.
            remainingSeconds = Mathf.Max(0.0f, remainingSeconds - unscaledDeltaTime);
            completedHandoffFrames++;
            // The guard switches off once the anchor factor reaches 0, which happens when the
            // frame count reaches 3.
            if (handoffGuardActive
                && PlayableOnlineDiscCuePolicy.EvaluateAuthorityAnchorFactor(completedHandoffFrames) <= 0.0f)
            {
                handoffGuardActive = false;
            }
            // Clearing the offset here leaves Active false, so later Steps return zero until the
            // next TryBegin.
            if (remainingSeconds <= 0.0f && !handoffGuardActive) launchOffset = Vector2.zero;
            return offset;
        }

        /// <summary>
        /// Returns every field to its initial value, leaving the model inactive and ready for
        /// TryBegin.
        /// </summary>
        public void Reset()
        {
            visualOrigin = Vector2.zero;
            launchOffset = Vector2.zero;
            maximumOffsetSquared = 0.0f;
            remainingSeconds = 0.0f;
            initialRemainingSeconds = 0.0f;
            completedHandoffFrames = 0;
            handoffGuardActive = false;
            pendingOriginLocked = false;
            anchorPending = false;
        }

        private static bool Finite(Vector2 value)
        {
            return Finite(value.x) && Finite(value.y);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
