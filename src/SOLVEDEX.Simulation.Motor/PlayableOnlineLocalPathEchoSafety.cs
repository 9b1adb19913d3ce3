/*
 * Tests whether an opponent could cross the local path echo's short forward path. The opponent's
 * last server sample is projected forward by its network age and widened into an uncertainty
 * circle, bounded by the motor config's speed and acceleration limits. The check measures that
 * circle against the segment from start to start plus delta, which ForwardProbeDelta can supply.
 * Non-finite input, bad config, or a zero or backward tick reports the opponent as near. A
 * non-collidable opponent never counts.
 */
using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public static class PlayableOnlineLocalPathEchoSafety
    {
        public const float ForwardMarginDistance = 2f;
        public const float OpponentExtraMargin = 1.25f;

        public static Vector2 ForwardProbeDelta(
            in PlayerMotorState state,
            Vector2 intendedMove,
            in PlayerMotorConfig config)
        {
            if (!IsFinite(state.velocity) ||
                !IsFinite(intendedMove) ||
                !IsFinite(config.fixedDelta) ||
                config.fixedDelta <= 0f)
            {
                return Vector2.zero;
            }

            // Two fixed steps of current velocity: velocity (5,0) at fixedDelta 0.02 gives
            // (0.2,0), and adding the 2-unit margin along an intended move of (1,0) yields
            // (2.2,0).
            Vector2 stoppingDistance = state.velocity * config.fixedDelta * 2f;
            // Prefers the intended move, then velocity; when both are near zero only the stopping
            // distance remains.
            Vector2 marginDirection = intendedMove.sqrMagnitude > 0.000001f
                ? intendedMove.normalized
                : state.velocity.sqrMagnitude > 0.000001f
                    ? state.velocity.normalized
                    : Vector2.zero;
            return stoppingDistance + marginDirection * ForwardMarginDistance;
        }

        public static bool IsOpponentNearPath(
            Vector2 start,
            Vector2 delta,
            float playerRadius,
            Vector2 opponentPosition,
            Vector2 opponentVelocity,
            bool opponentCollidable,
            uint remoteSampleServerTick,
            uint probeServerTick,
            in PlayerMotorConfig config)
        {
            if (!opponentCollidable)
            {
                return false;
            }

            if (!IsFinite(start) ||
                !IsFinite(delta) ||
                !IsFinite(playerRadius) ||
                playerRadius <= 0f ||
                !IsFinite(opponentPosition) ||
                !IsFinite(opponentVelocity))
            {
                // Unusable inputs resolve to "near" rather than "clear".
                return true;
            }

            if (!TryBuildOpponentEnvelope(
                    opponentPosition,
                    opponentVelocity,
                    remoteSampleServerTick,
                    probeServerTick,
                    config,
                    out PlayableOnlineLocalPathEchoOpponentEnvelope envelope))
            {
                return true;
            }

            // With playerRadius 0.5 and uncertainty 1, the threshold is 1 + 1.25 + 1 = 3.25.
            float threshold = playerRadius * 2f +
                              OpponentExtraMargin +
                              envelope.uncertaintyRadius;
            return DistanceToSegment(
                       envelope.projectedPosition,
                       start,
                       start + delta) <= threshold;
        }

        public static bool TryBuildOpponentEnvelope(
            Vector2 opponentPosition,
            Vector2 opponentVelocity,
            uint remoteSampleServerTick,
            uint probeServerTick,
            in PlayerMotorConfig config,
            out PlayableOnlineLocalPathEchoOpponentEnvelope envelope)
        {
            envelope = default;
            // Rejects a reported speed above the limit (0.0001 tolerance) and ages within 12 of
            // uint.MaxValue, so adding 12 below cannot wrap.
            if (!IsFinite(opponentPosition) ||
                !IsFinite(opponentVelocity) ||
                !TryGetOpponentMotionBounds(
                    config,
                    out float maxSpeed,
                    out float maxAcceleration) ||
                opponentVelocity.magnitude >
                maxSpeed + 0.0001f ||
                !TryForwardTickDelta(
                    remoteSampleServerTick,
                    probeServerTick,
                    out uint networkAgeTicks) ||
                networkAgeTicks >
                uint.MaxValue - 12u)
            {
                return false;
            }

            uint protectedTicks = networkAgeTicks + 12u;
            float networkAgeSeconds = networkAgeTicks * config.fixedDelta;
            float protectedSeconds = protectedTicks * config.fixedDelta;
            Vector2 projection = opponentPosition +
                                 opponentVelocity * networkAgeSeconds;
            // Radius is the larger of two bounds. With maxSpeed 10, maxAcceleration 5, speed 4,
            // fixedDelta 0.02 and age 3, the spans are 0.06 s and 0.3 s: velocityError = 3 + 0.24
            // = 3.24, accelerationError = 1.2 + 0.225 = 1.425, radius 3.24.
            float velocityError = maxSpeed * protectedSeconds +
                                  opponentVelocity.magnitude *
                                  networkAgeSeconds;
            float accelerationError = opponentVelocity.magnitude * protectedSeconds +
                                      0.5f * maxAcceleration *
                                      protectedSeconds * protectedSeconds;
            float uncertaintyRadius = Mathf.Max(
                velocityError,
                accelerationError);
            // Large ages times fixedDelta can reach infinity, so results are checked after
            // computing.
            if (!IsFinite(projection) ||
                !IsFinite(networkAgeSeconds) ||
                !IsFinite(protectedSeconds) ||
                !IsFinite(uncertaintyRadius))
            {
                return false;
            }

            envelope = new PlayableOnlineLocalPathEchoOpponentEnvelope
            {
                projectedPosition = projection,
                uncertaintyRadius = uncertaintyRadius,
                maximumSpeed = maxSpeed,
                maximumAcceleration = maxAcceleration,
                networkAgeTicks = networkAgeTicks,
                protectedTicks = protectedTicks
            };
            return true;
        }

        private static bool TryGetOpponentMotionBounds(
            in PlayerMotorConfig config,
            out float maximumSpeed,
            out float maximumAcceleration)
        {
            maximumSpeed = config.speedLimit;
            // The larger walk speed divided by forceMass; a non-positive forceMass yields zero,
            // which fails the check below.
            maximumAcceleration = config.forceMass > 0f
                ? Mathf.Max(config.walkSpeed, config.walkSpeedUnarmed) /
                  config.forceMass
                : 0f;
            return IsFinite(config.fixedDelta) &&
                   config.fixedDelta > 0f &&
                   IsFinite(maximumSpeed) &&
                   maximumSpeed > 0f &&
                   IsFinite(maximumAcceleration) &&
                   maximumAcceleration > 0f;
        }

        private static bool TryForwardTickDelta(uint from, uint to, out uint delta)
        {
            // Wrapping subtraction with a signed cast accepts ticks across the uint wrap: from
            // 4294967290 to 5 gives 11. Tick 0 on either side is rejected.
            delta = unchecked(to - from);
            return from != 0 && to != 0 && (int)delta >= 0;
        }

        private static float DistanceToSegment(Vector2 point, Vector2 from, Vector2 to)
        {
            Vector2 segment = to - from;
            float lengthSqr = segment.sqrMagnitude;
            // A near-zero-length segment is treated as a point, avoiding division by almost zero.
            if (lengthSqr <= 0.000001f)
            {
                return Vector2.Distance(point, from);
            }

            // Clamping t to [0,1] makes points beyond either end measure to the nearer endpoint.
            float t = Mathf.Clamp01(
                Vector2.Dot(point - from, segment) / lengthSqr);
            return Vector2.Distance(point, from + segment * t);
        }

        private static bool IsFinite(Vector2 value)
            => IsFinite(value.x) && IsFinite(value.y);

        private static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
