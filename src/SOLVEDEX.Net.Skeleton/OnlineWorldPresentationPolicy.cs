using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Deterministic event routing for authoritative online presentation. This has no Unity object references of its own:
    /// the caller supplies already-authoritative simulated data and retains playback ownership.
    /// </summary>
    public static class OnlineWorldPresentationPolicy
    {
        public const float SwitchSparkAttackReach = 4f;
        public const float TileSplashDepth = 1f;
        public const double TickRateHz = 60d;
        public const int MaximumSweepStepsPerFrame = 8;
        public const float MaximumSweepDistancePerTick = 2f;
        public const float MeleeDebrisWindowSeconds = 0.2f;
        public const float LegacySlimeDurationSeconds = 0.5f;
        public const float LegacySlimeRecoveryRate = 0.5f;
        public const float SlimeWindowSeconds = 1.5f; // LegacySlimeDurationSeconds + 0.5 / LegacySlimeRecoveryRate

        /// <summary>Only a hazard destruction plays the splash; a pickup time-out does not.</summary>
        public static bool ShouldPlayPowerupHazardSplash(PlayableOnlinePowerupDestroyReason reason)
        {
            return reason == PlayableOnlinePowerupDestroyReason.Hazard;
        }

        /// <summary>
        /// Direction of a switch spark. A finite activator offset between a tenth of a millimetre and the attack reach
        /// gives the direction from the switch to the activator; otherwise the switch's normalised up, or world up.
        /// </summary>
        public static UnityEngine.Vector2 ResolveSwitchSparkDirection(UnityEngine.Vector2 switchPosition,
                                                                      UnityEngine.Vector2 switchUp,
                                                                      UnityEngine.Vector2 activatorPosition,
                                                                      out bool fromAttack)
        {
            UnityEngine.Vector2 delta = activatorPosition - switchPosition;
            float distance = delta.magnitude;
            // An activator closer than 0.0001 gives no usable direction. One farther than 4 units
            // is not treated as an attack.
            fromAttack = IsFinite(delta) && distance > 0.0001f && distance <= SwitchSparkAttackReach;
            if (fromAttack) return delta / distance;
            // A zero-length or non-finite up vector falls back to world up.
            if (!IsFinite(switchUp) || !(switchUp.sqrMagnitude > 1e-8f))
                return UnityEngine.Vector2.up;
            return switchUp.normalized;
        }

        /// <summary>
        /// True only when the floor height crosses from below one to above one.
        /// </summary>
        public static bool ShouldPlayTileSplash(float previousFloorZ, float currentFloorZ)
        {
            // Both comparisons are strict, so 0.9 to 1.2 fires but 1.0 to 1.2 does not.
            return currentFloorZ > TileSplashDepth && previousFloorZ < TileSplashDepth;
        }

        /// <summary>
        /// Fixed whole-tick cursor. An invalid cursor or a sample that moves backward resyncs the cursor to the sample
        /// and consumes nothing; more than <see cref="MaximumSweepStepsPerFrame"/> whole ticks also resyncs.
        /// </summary>
        public static int ConsumeWholeTicks(ref double tickCursor, double renderServerTick, out bool resync)
        {
            resync = false;
            // A non-finite sample leaves the cursor alone and does not report a resync.
            if (double.IsNaN(renderServerTick) || double.IsInfinity(renderServerTick)) return 0;
            // A cursor of zero, a negative cursor or a NaN cursor counts as uninitialised, so the
            // first call always resyncs.
            if (!(tickCursor > 0.0) || double.IsInfinity(tickCursor) || renderServerTick < tickCursor)
            {
                tickCursor = renderServerTick;
                resync = true;
                return 0;
            }
            // The fractional remainder is kept. With the cursor at 100 and a sample of 103.7, 3
            // ticks are consumed and the cursor moves to 103.
            int whole = (int)Math.Floor(renderServerTick - tickCursor);
            if (whole <= 0) return 0;
            // A gap of 9 or more ticks is skipped, not swept.
            if (whole > MaximumSweepStepsPerFrame)
            {
                tickCursor = renderServerTick;
                resync = true;
                return 0;
            }
            tickCursor += whole;
            return whole;
        }

        /// <summary>
        /// True within <see cref="SlimeWindowSeconds"/> of the last recorded ice contact. No recorded contact keeps it closed;
        /// an unknown presented tick keeps it open.
        /// </summary>
        public static bool IsSlimeWindowOpen(double presentedServerTick, double lastIceContactServerTick)
        {
            // A contact tick of 0 means no contact has been recorded.
            if (!(lastIceContactServerTick > 0.0) || double.IsInfinity(lastIceContactServerTick)) return false;
            if (double.IsNaN(presentedServerTick) || double.IsInfinity(presentedServerTick)) return true;
            // The window is 1.5 × 60 = 90 ticks. It is symmetric, so a presented tick up to 90
            // before the contact still counts as open.
            double window = SlimeWindowSeconds * TickRateHz;
            double elapsed = presentedServerTick - lastIceContactServerTick;
            return elapsed <= window && elapsed >= -window;
        }

        /// <summary>Records contact while touching ice, then reports whether the slime window is open.</summary>
        public static bool ObserveSlimeWindow(ref double lastIceContactServerTick, bool touchingIce,
            uint fromServerTick, uint serverTickDelta, float poseAlpha)
        {
            double presented = PresentedServerTick(fromServerTick, serverTickDelta, poseAlpha);
            if (touchingIce)
            {
                // Tick 0 is not stored because it means "none". Touching ice reports open either
                // way.
                if (presented > 0.0 && !double.IsInfinity(presented)) lastIceContactServerTick = presented;
                return true;
            }
            return IsSlimeWindowOpen(presented, lastIceContactServerTick);
        }

        public static double PresentedServerTick(uint fromServerTick, uint serverTickDelta, float poseAlpha)
        {
            // Computed in double, so large uint ticks cannot overflow. From 100 with delta 2 and
            // alpha 0.25 the result is 100.5.
            return fromServerTick + (double)serverTickDelta * poseAlpha;
        }

        /// <summary>True for a finite, nonzero displacement no longer than the per-tick maximum times the steps.</summary>
        public static bool IsSweepableDisplacement(UnityEngine.Vector2 displacement, int steps)
        {
            if (steps <= 0) return false;
            if (float.IsNaN(displacement.x) || float.IsInfinity(displacement.x) ||
                float.IsNaN(displacement.y) || float.IsInfinity(displacement.y)) return false;
            float distance = displacement.magnitude;
            // The limit is 2 units per step, so 3 steps allow up to 6.
            return distance > 0f && distance <= MaximumSweepDistancePerTick * steps;
        }

        /// <summary>Closed convex polygon versus circle in supplied world coordinates; winding may be clockwise or counter-clockwise.</summary>
        public static bool CircleOverlapsConvexPolygon(UnityEngine.Vector2 center, float radius,
                                                       UnityEngine.Vector2[] polygon, int count)
        {
            if (polygon == null || count < 3 || count > polygon.Length ||
                float.IsNaN(center.x) || float.IsInfinity(center.x) ||
                float.IsNaN(center.y) || float.IsInfinity(center.y) ||
                float.IsNaN(radius) || float.IsInfinity(radius))
                return false;
            // A centre inside the polygon overlaps at any radius. Otherwise each edge's distance
            // is compared to the radius, with a negative radius clamped to 0.
            if (IsInsideConvexPolygon(center, polygon, count)) return true;
            float squared = Math.Max(0f, radius) * Math.Max(0f, radius);
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Vector2 a = polygon[i];
                // The modulo wraps the last vertex back to the first to close the polygon.
                UnityEngine.Vector2 b = polygon[(i + 1) % count];
                if (DistanceSquaredToSegment(center, a, b) <= squared) return true;
            }
            return false;
        }
        static bool IsInsideConvexPolygon(UnityEngine.Vector2 point, UnityEngine.Vector2[] polygon, int count)
        {
            int sign = 0;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Vector2 a = polygon[i];
                UnityEngine.Vector2 b = polygon[(i + 1) % count];
                float cross = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
                // A near-zero cross product means the point lies on an edge line. Skipping it
                // makes boundary points count as inside.
                if (Math.Abs(cross) < 1e-7f) continue;
                int side = cross > 0f ? 1 : -1;
                // The first clear side fixes the winding, which is why either orientation works.
                if (sign == 0) sign = side;
                else if (sign != side) return false;
            }
            return true;
        }
        static bool IsFinite(UnityEngine.Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }
        static float DistanceSquaredToSegment(UnityEngine.Vector2 point, UnityEngine.Vector2 a, UnityEngine.Vector2 b)
        {
            UnityEngine.Vector2 ab = b - a;
            float denominator = ab.sqrMagnitude;
            // A degenerate edge is treated as a single point.
            if (denominator <= 1e-12f) return (point - a).sqrMagnitude;
            float t = UnityEngine.Vector2.Dot(point - a, ab) / denominator;
            // Clamping t keeps the nearest point on the segment, not on the infinite line.
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            UnityEngine.Vector2 nearest = a + ab * t;
            return (point - nearest).sqrMagnitude;
        }
    }
}
