/*
 * Pure static rules for showing a moving obstacle on a client. They pick one of four presented
 * states, expire pre-move and spring-pause pending flags, and predict a course in 60 Hz ticks
 * after a toggle. StepPresentedMotion combines per-frame flags through ResolvePresentedState and
 * IsPendingExpired. CourseAfterToggle builds a CourseTimeline that PercentAt,
 * ShouldSynthesizeArrivalBeforeToggle, IsSpringPauseOverAtToggle and ResolveArrivalTick then read.
 * The inverse-ease and TryEstimate methods turn a presented position or angle back into a move
 * percent, and FindArrivalWaypoint matches a presented pose against waypoints within tolerance. No
 * state is kept between calls, so each result depends only on the arguments.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineMovingObstaclePresentationPolicy
    {
        public const int StateStatic = 0;
        public const int StateMoving = 1;
        public const int StatePreMoving = 2;
        public const int StateSpringPausing = 3;
        public const float ReachedEndAudioThreshold = 0.9f;
        public const float ArrivalShakeIntensity = 0.2f;
        public const float ArrivalShakeDuration = 0.25f;
        /// <summary>
        /// Compared squared against squared distances, so the 0.05 radius becomes a 0.0025
        /// threshold.
        /// </summary>
        public const float WaypointTolerance = 0.05f;
        public const float RotationToleranceDegrees = 1f;
        /// <summary>
        /// Grace period added on top of a configured pause before a pending flag counts as expired.
        /// </summary>
        public const float PendingMarginSeconds = 0.5f;
        public const float MinimumSegmentLength = 0.01f;
        public const float MinimumRotationDegrees = 0.5f;
        /// <summary>
        /// Length of one tick in the 60 Hz step; every tick count below is in these units.
        /// </summary>
        public const float LegacyTickSeconds = 1f / 60f;

        /// <summary>
        /// A default instance has Known false and all ticks zero, meaning no prediction; readers
        /// check Known before using any other field.
        /// </summary>
        public struct CourseTimeline
        {
            public bool Known;
            public uint StartTick;
            public float StartPercent;
            public float CourseSeconds;
            public uint ArrivalTick;
        }

        public struct PresentedMotionStep
        {
            public bool EstimateMovePercent;
            public bool Arrived;
            public bool ExtinguishCells;
            public bool PreMovePending;
            public bool SpringPausePending;
            public int State;
        }

        /// <summary>
        /// Priority order is moving, then pre-moving, then spring-pausing, then static, so several
        /// true flags resolve to the first one.
        /// </summary>
        public static int ResolvePresentedState(bool frameMoving, bool preMovePending, bool springPausePending)
        {
            if (frameMoving) return StateMoving;
            if (preMovePending) return StatePreMoving;
            if (springPausePending) return StateSpringPausing;
            return StateStatic;
        }

        /// <summary>
        /// A non-finite elapsed time counts as expired so a pending flag cannot stick forever; a
        /// non-finite or negative pause is treated as 0. Example: pause 1 s expires once elapsed
        /// exceeds 1.5 s.
        /// </summary>
        public static bool IsPendingExpired(float secondsSinceToggle, float legacyPauseSeconds)
        {
            if (float.IsNaN(secondsSinceToggle) || float.IsInfinity(secondsSinceToggle)) return true;
            float normalizedPause = float.IsNaN(legacyPauseSeconds) || float.IsInfinity(legacyPauseSeconds)
                ? 0f
                : Math.Max(0f, legacyPauseSeconds);
            return secondsSinceToggle > normalizedPause + PendingMarginSeconds;
        }

        /// <summary>
        /// Cases are tried in order: rotating, moving this frame, just stopped on an arrival
        /// waypoint, then idle with pending flags aging out.
        /// </summary>
        public static PresentedMotionStep StepPresentedMotion(
            bool rotating,
            bool extinguishesCells,
            bool wasFrameMoving,
            bool frameMoving,
            bool preMovePending,
            bool springPausePending,
            int arrivalWaypoint,
            float secondsSinceToggle,
            float preMoveSeconds,
            float springPauseSeconds)
        {
            PresentedMotionStep step = default;
            // Rotating obstacles carry no pending flags or percent estimate, only moving versus
            // static.
            if (rotating)
            {
                step.State = frameMoving ? StateMoving : StateStatic;
                return step;
            }

            if (frameMoving)
            {
                // On the first moving frame the pending flags are dropped because the move they
                // preceded has begun; on later moving frames they are carried through unchanged.
                bool startsThisReveal = !wasFrameMoving;
                step.EstimateMovePercent = true;
                step.ExtinguishCells = extinguishesCells;
                step.PreMovePending = !startsThisReveal && preMovePending;
                step.SpringPausePending = !startsThisReveal && springPausePending;
                step.State = StateMoving;
                return step;
            }

            // Movement stopped this frame on a matched waypoint (index 0 or more), so the step
            // reports an arrival and clears both pending flags.
            if (wasFrameMoving && arrivalWaypoint >= 0)
            {
                step.Arrived = true;
                step.ExtinguishCells = extinguishesCells;
                step.State = StateStatic;
                return step;
            }

            // Each flag survives only while its own pause plus the margin has not elapsed, and the
            // state is derived from the surviving flags.
            step.PreMovePending = preMovePending && !IsPendingExpired(secondsSinceToggle, preMoveSeconds);
            step.SpringPausePending = springPausePending && !IsPendingExpired(secondsSinceToggle, springPauseSeconds);
            step.State = ResolvePresentedState(false, step.PreMovePending, step.SpringPausePending);
            return step;
        }

        /// <summary>
        /// Rounds up to whole ticks, with 0.001 slack so float error does not add a tick: 0.5 s
        /// gives 30, 0.51 s gives 31. Zero, negative, NaN or infinite gives 0, and any positive
        /// value gives at least 1.
        /// </summary>
        public static uint LegacyTicksFor(float seconds)
        {
            if (!(seconds > 0f) || float.IsInfinity(seconds)) return 0u;
            double ticks = Math.Ceiling(seconds / LegacyTickSeconds - 0.001d);
            return ticks < 1d ? 1u : (uint)ticks;
        }

        public static CourseTimeline CourseAfterToggle(
            uint toggleTick,
            bool serverSimulationMayFreeze,
            int stateAfterToggle,
            float movePercentAfterToggle,
            bool springingBack,
            float preMoveSeconds,
            float springPauseSeconds,
            float moveSeconds,
            float springWindBackSeconds)
        {
            CourseTimeline course = default;
            // Tick 0 stands for an unknown toggle time, and a possibly frozen server simulation
            // makes prediction unreliable; both return an unknown course.
            if (toggleTick == 0u || serverSimulationMayFreeze) return course;
            uint startDelayTicks;
            // The delay before motion starts comes from the pre-move or spring pause, or is one
            // tick for an immediate move; a static state gives no course.
            if (stateAfterToggle == StatePreMoving)
                startDelayTicks = LegacyTicksFor(preMoveSeconds);
            else if (stateAfterToggle == StateSpringPausing)
                startDelayTicks = LegacyTicksFor(springPauseSeconds);
            else if (stateAfterToggle == StateMoving)
                startDelayTicks = 1u;
            else
                return course;

            float courseSeconds = springingBack ? springWindBackSeconds : moveSeconds;
            if (!(courseSeconds > 0f) || float.IsInfinity(courseSeconds)) return course;
            float startPercent = Clamp01(movePercentAfterToggle);
            course.Known = true;
            // Max keeps the start at least one tick after the toggle even when a zero pause made
            // LegacyTicksFor return 0.
            course.StartTick = toggleTick + Math.Max(1u, startDelayTicks);
            course.StartPercent = startPercent;
            course.CourseSeconds = courseSeconds;
            // Only the remaining fraction is travelled. Example: toggle at 100, moving, percent
            // 0.25, moveSeconds 2 gives StartTick 101 and 1.5 s = 90 ticks, so ArrivalTick is 191.
            course.ArrivalTick = course.StartTick + LegacyTicksFor((1f - startPercent) * courseSeconds);
            return course;
        }

        /// <summary>
        /// Unknown courses give 0 and ticks before the start give StartPercent. The start tick
        /// itself counts as one elapsed tick, so with the course above tick 101 gives 0.25 + 1/120,
        /// about 0.258.
        /// </summary>
        public static float PercentAt(CourseTimeline course, uint tick)
        {
            if (!course.Known) return 0f;
            if (tick < course.StartTick) return course.StartPercent;
            double elapsed = checked((double)tick - course.StartTick + 1d);
            return Clamp01((float)(course.StartPercent + elapsed * LegacyTickSeconds / course.CourseSeconds));
        }

        /// <summary>
        /// True when a toggle event arrives at or after the predicted arrival tick while the
        /// obstacle is still shown as non-static; event tick 0 is treated as unknown and never
        /// qualifies.
        /// </summary>
        public static bool ShouldSynthesizeArrivalBeforeToggle(
            CourseTimeline course,
            int presentedState,
            uint eventTick)
        {
            return course.Known
                && presentedState != StateStatic
                && eventTick != 0u
                && eventTick >= course.ArrivalTick;
        }

        /// <summary>
        /// The spring pause counts as over once the event tick reaches the course start tick, which
        /// CourseAfterToggle set as the end of that pause.
        /// </summary>
        public static bool IsSpringPauseOverAtToggle(CourseTimeline course, int presentedState, uint eventTick)
        {
            return course.Known
                && presentedState == StateSpringPausing
                && eventTick != 0u
                && eventTick >= course.StartTick;
        }

        /// <summary>
        /// The render tick is floored, and NaN, infinity or values outside 1..uint.MaxValue become
        /// 0. The predicted arrival wins when it is known and no later than the render tick, or
        /// when the render tick is 0. Example: arrival 191 with render 200.7 gives 191; render 150
        /// gives 150.
        /// </summary>
        public static uint ResolveArrivalTick(CourseTimeline course, double renderServerTick)
        {
            uint renderTick = double.IsNaN(renderServerTick) || double.IsInfinity(renderServerTick)
                || renderServerTick < 1d || renderServerTick > uint.MaxValue
                ? 0u
                : (uint)Math.Floor(renderServerTick);
            return course.Known && course.ArrivalTick != 0u && (renderTick == 0u || course.ArrivalTick <= renderTick)
                ? course.ArrivalTick
                : renderTick;
        }

        public static bool IsRotationAtTarget(float targetDegrees, float presentedDegrees)
        {
            if (float.IsNaN(targetDegrees) || float.IsInfinity(targetDegrees)
                || float.IsNaN(presentedDegrees) || float.IsInfinity(presentedDegrees)) return false;
            // DeltaAngle takes wrap-around into account: 359.5 against 0.2 differs by 0.7 and
            // matches, while 359 against 0.5 differs by 1.5 and does not.
            return Math.Abs(Mathf.DeltaAngle(presentedDegrees, targetDegrees)) <= RotationToleranceDegrees;
        }

        /// <summary>
        /// Inverts sin(πt/2) after clamping to 0..1; fraction 0.5 gives asin(0.5)·2/π = 1/3.
        /// </summary>
        public static float InverseEaseOut(float fraction)
        {
            return (float)(2.0 / Math.PI * Math.Asin(Clamp01(fraction)));
        }

        /// <summary>
        /// Inverts 1 − cos(πt/2); fraction 0.5 gives acos(0.5)·2/π = 2/3.
        /// </summary>
        public static float InverseEaseIn(float fraction)
        {
            return (float)(2.0 / Math.PI * Math.Acos(1d - Clamp01(fraction)));
        }

        /// <summary>
        /// Inverts (1 − cos(πt))/2; fraction 0.5 gives 0.5, and the ends map to 0 and 1.
        /// </summary>
        public static float InverseEaseInOut(float fraction)
        {
            return (float)(Math.Acos(1d - 2d * Clamp01(fraction)) / Math.PI);
        }

        /// <summary>
        /// Projects the presented position onto the start-to-target segment, and the inverse ease
        /// then clamps the result to 0..1. Reverse travel uses the ease-in inverse. Example: start
        /// (0,0), target (4,0), presented (2,1) gives progress 0.5 and a forward percent of 1/3.
        /// </summary>
        public static bool TryEstimateTranslationMovePercent(
            Vector2 startPosition,
            Vector2 targetPosition,
            Vector2 presentedPosition,
            bool reverse,
            out float movePercent)
        {
            movePercent = 0f;
            if (!IsFinite(startPosition) || !IsFinite(targetPosition) || !IsFinite(presentedPosition)) return false;
            Vector2 segment = targetPosition - startPosition;
            float lengthSquared = segment.sqrMagnitude;
            // Segments shorter than 0.01 would divide by a near-zero length, so no estimate is
            // returned.
            if (lengthSquared < MinimumSegmentLength * MinimumSegmentLength) return false;
            float progress = Vector2.Dot(presentedPosition - startPosition, segment) / lengthSquared;
            movePercent = reverse ? InverseEaseIn(progress) : InverseEaseOut(progress);
            return true;
        }

        public static bool TryEstimateRotationMovePercent(
            float startDegrees,
            float targetDegrees,
            float presentedDegrees,
            out float movePercent)
        {
            movePercent = 0f;
            if (float.IsNaN(startDegrees) || float.IsInfinity(startDegrees)
                || float.IsNaN(targetDegrees) || float.IsInfinity(targetDegrees)
                || float.IsNaN(presentedDegrees) || float.IsInfinity(presentedDegrees)) return false;
            // Uses the shortest signed travel, so 350° to 10° is +20°. A presented angle of 0° has
            // progressed 10°, giving ratio 0.5 and percent 0.5.
            float signedTravel = Mathf.DeltaAngle(startDegrees, targetDegrees);
            if (Math.Abs(signedTravel) < MinimumRotationDegrees) return false;
            float progressedTravel = Mathf.DeltaAngle(startDegrees, presentedDegrees);
            movePercent = InverseEaseInOut(progressedTravel / signedTravel);
            return true;
        }

        /// <summary>
        /// Returns the closest waypoint within tolerance. It returns -1 when none matches or when
        /// the match is the waypoint the travel started from, so the starting point is never
        /// reported as an arrival; a non-finite travelStart skips that exclusion.
        /// </summary>
        public static int FindArrivalWaypoint(Vector2[] waypoints, Vector2 travelStart, Vector2 presentedPosition)
        {
            if (waypoints == null) return -1;
            int waypoint = FindWaypointIndex(waypoints, waypoints.Length, presentedPosition);
            if (waypoint < 0) return -1;
            if (IsFinite(travelStart) && (waypoints[waypoint] - travelStart).sqrMagnitude <= WaypointTolerance * WaypointTolerance)
                return -1;
            return waypoint;
        }

        /// <summary>
        /// The z component holds an angle in degrees. With compareRotation set, a waypoint also
        /// needs the presented angle within 1° of it, and the start exclusion then needs the start
        /// angle to match too.
        /// </summary>
        public static int FindArrivalWaypoint(Vector3[] waypoints, bool compareRotation, Vector2 travelStartPosition,
            float travelStartDegrees, Vector2 presentedPosition, float presentedDegrees)
        {
            if (waypoints == null || !IsFinite(presentedPosition)) return -1;
            int best = -1;
            float bestDistance = WaypointTolerance * WaypointTolerance;
            for (int i = 0; i < waypoints.Length; i++)
            {
                Vector2 waypoint = new Vector2(waypoints[i].x, waypoints[i].y);
                if (!IsFinite(waypoint)) continue;
                if (compareRotation && !IsRotationAtTarget(waypoints[i].z, presentedDegrees)) continue;
                float distance = (waypoint - presentedPosition).sqrMagnitude;
                // With <=, a later waypoint at exactly equal distance replaces an earlier one.
                if (distance <= bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }

            if (best < 0) return -1;
            Vector2 matched = new Vector2(waypoints[best].x, waypoints[best].y);
            bool reached = IsFinite(travelStartPosition)
                && (matched - travelStartPosition).sqrMagnitude <= WaypointTolerance * WaypointTolerance
                && (!compareRotation || IsRotationAtTarget(travelStartDegrees, waypoints[best].z));
            return reached ? -1 : best;
        }

        private static int FindWaypointIndex(Vector2[] waypoints, int count, Vector2 presentedPosition)
        {
            // Only the first count entries are searched; a count outside 1..Length, or a
            // non-finite presented position, finds nothing.
            if (waypoints == null || count <= 0 || count > waypoints.Length || !IsFinite(presentedPosition)) return -1;
            int best = -1;
            float bestDistance = WaypointTolerance * WaypointTolerance;
            for (int i = 0; i < count; i++)
            {
                if (!IsFinite(waypoints[i])) continue;
                float distance = (waypoints[i] - presentedPosition).sqrMagnitude;
                if (distance <= bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static float Clamp01(float value)
        {
            // NaN maps to 0, so later arithmetic never carries NaN forward.
            return float.IsNaN(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
        }

        private static bool IsFinite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }
    }
}
