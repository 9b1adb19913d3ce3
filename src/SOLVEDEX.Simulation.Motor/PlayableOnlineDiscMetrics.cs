/*
 * Measures how far rendered disc positions sit from transmitted ones and how long authority took
 * to arrive, and keeps a visual offset for the returning disc. The metric helpers turn non-finite
 * input into positive infinity rather than a number that could pass for a small error. The
 * return-offset model is stepped once per frame. It moves its offset toward a requested value at a
 * bounded speed and eases it back to zero over the last ticks before an announced discontinuity.
 * It holds the offset when no corridor is available and clears it when the disc stops returning.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public static class PlayableOnlineDiscMetrics
    {
        public static float VectorDelta(Vector2 transmitted, Vector2 rendered)
        {
            if (!Finite(transmitted) || !Finite(rendered)) return float.PositiveInfinity;
            return Vector2.Distance(transmitted, rendered);
        }

        public static float PositionError(Vector2 transmitted, Vector2 rendered)
        {
            return VectorDelta(transmitted, rendered);
        }

        /// <summary>
        /// Elapsed wall-clock milliseconds from a local input/event start to a first valid
        /// authority sample. ServerTime remains a remote simulation clock only.
        /// </summary>
        public static float ElapsedMilliseconds(float startedAt, float completedAt)
        {
            // Negative spans clamp to 0; a start at 1.25 s and a completion at 1.31 s give 60 ms.
            if (!Finite(startedAt) || !Finite(completedAt)) return float.PositiveInfinity;
            return Mathf.Max(0.0f, completedAt - startedAt) * 1000.0f;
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

    /// <summary>
    /// Visual-only concession applied along the corridor accepted by the production guard. Its
    /// envelope is therefore never reused as a broader collider or as moving-target compensation.
    /// </summary>
    public sealed class PlayableOnlineDiscReturnOffsetModel
    {
        public Vector2 Offset => offset;

        public void Reset()
        {
            offset = Vector2.zero;
            unwindEventId = 0;
            offsetAtUnwindStart = Vector2.zero;
        }

        /// <summary>
        /// Overwrites the offset directly, without the speed limit; non-finite input clears it.
        /// </summary>
        public void ApplyPresentationConstraint(Vector2 constrainedOffset)
        {
            offset = Finite(constrainedOffset) ? constrainedOffset : Vector2.zero;
        }

        public Vector2 Step(
            bool returning,
            bool corridorAvailable,
            bool currentOwnerAvailable,
            Vector2 desiredOffset,
            float unscaledDeltaTime,
            uint upcomingDiscontinuityEventId,
            float ticksUntilDiscontinuity)
        {
            if (!returning)
            {
                Reset();
                return offset;
            }

            var maxDelta = PlayableOnlineDiscCuePolicy.ReturnOffsetSpeed * Mathf.Max(0.0f, unscaledDeltaTime);
            // Within 6 ticks of a new discontinuity, the offset held when that event was first
            // seen is scaled by SmoothStep of the remaining fraction, reaching zero at the event;
            // with 3 ticks left it is half the starting offset.
            if (upcomingDiscontinuityEventId != 0
                && ticksUntilDiscontinuity >= 0.0f
                && ticksUntilDiscontinuity <= PlayableOnlineDiscCuePolicy.ReturnUnwindTicks)
            {
                if (unwindEventId != upcomingDiscontinuityEventId)
                {
                    unwindEventId = upcomingDiscontinuityEventId;
                    offsetAtUnwindStart = offset;
                }
                var t = Mathf.Clamp01(ticksUntilDiscontinuity / PlayableOnlineDiscCuePolicy.ReturnUnwindTicks);
                offset = offsetAtUnwindStart * Mathf.SmoothStep(0.0f, 1.0f, t);
                return offset;
            }

            // Without a corridor the offset is held, not reset.
            if (!corridorAvailable)
            {
                unwindEventId = 0;
                return offset;
            }

            unwindEventId = 0;
            // A missing owner or a non-finite target clears the offset at once instead of easing
            // it.
            if (!currentOwnerAvailable || !Finite(desiredOffset))
            {
                offset = Vector2.zero;
                return offset;
            }

            // Moves at most ReturnOffsetSpeed × delta toward the target, which is 0.5 units per
            // 1/60 s frame.
            offset = Vector2.MoveTowards(offset, desiredOffset, maxDelta);
            return offset;
        }

        private static bool Finite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }

        private Vector2 offset;
        private uint unwindEventId;
        private Vector2 offsetAtUnwindStart;
    }
}
