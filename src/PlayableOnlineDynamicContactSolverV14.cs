/*
 * Resolves an actor circle against a posed obstacle collider, and keeps a short time history of
 * obstacle states that can be sampled at fractional server ticks. The obstacle pose is the wire
 * state's position plus its rotation in degrees. A contact yields a correction that pushes the
 * circle out, the contact normal and a contact midpoint. MovingObstacleVelocityDelta turns that
 * contact into a velocity the obstacle imparts. The history is a 16-slot ring buffer fed through
 * Observe with strictly increasing non-zero ticks. It interpolates between neighbouring samples,
 * holds or briefly extrapolates past the newest, and only clamps to the oldest once a sample has
 * been evicted.
 */
using System;
using UnityEngine;

/// <summary>
///     Pure client resolution for the additive collider contract. Circle geometry
///     is rigid-root specific; polygon paths remain available for the compatible
///     static legacy shape catalog.
/// </summary>
public static class PlayableOnlineDynamicContactSolverV14
{
    /// <summary>
    /// Added to every correction so the moved circle ends just outside the obstacle. Without it,
    /// the circle would sit exactly on the boundary, where rounding can still report overlap.
    /// </summary>
    const float SeparationEpsilon = 0.001f;

    /// <summary>
    /// Returns false for null geometry, a non-finite center or radius, or a radius of zero or less.
    /// Circle geometry takes the analytic test, and every other kind is tested against its polygon
    /// paths.
    /// </summary>
    public static bool TryCirclePenetration(
        PlayableOnlineDynamicColliderGeometryV14 geometry,
        in PlayableOnlineDynamicStateWireV14 state,
        Vector2 center,
        float radius,
        out PlayableOnlineDynamicPenetrationV14 penetration)
    {
        penetration = default;
        if (geometry == null || !IsFinite(center) || !IsFinite(radius) || radius <= 0f)
            return false;
        if (geometry.Kind == PlayableOnlineDynamicColliderKindV14.Circle)
            return TryCircleAgainstCircle(geometry, state, center, radius, out penetration);
        return TryCircleAgainstPaths(geometry.Paths, state, center, radius, out penetration);
    }

    /// <summary>
    /// Velocity the obstacle hands to the actor at a contact, and zero unless the Moving flag is
    /// set. A rotating obstacle gives only the tangential velocity of the contact midpoint about
    /// the state position, ignoring linear velocity: at 90°/s with offset (1,0), radians ≈ 1.571
    /// and the result is (0, 1.571). Otherwise the full linear velocity is scaled by the clamped
    /// cosine between its direction and the normal. With velocity (2,0), normal (1,0) gives (2,0),
    /// while normals (0,1) and (-1,0) give zero.
    /// </summary>
    public static Vector2 MovingObstacleVelocityDelta(
        in PlayableOnlineDynamicStateWireV14 state,
        in PlayableOnlineDynamicPenetrationV14 penetration)
    {
        if ((state.Flags & PlayableOnlineDynamicStateFlagsV14.Moving) == 0)
            return Vector2.zero;

        if ((state.Flags & PlayableOnlineDynamicStateFlagsV14.Rotating) != 0)
        {
            var offset = penetration.ContactMidpoint - (Vector2)state.Position;
            var radians = state.AngularVelocityDegrees * Mathf.Deg2Rad;
            return new Vector2(-radians * offset.y, radians * offset.x);
        }

        // Skips a near-zero velocity, whose normalized direction would carry no meaning.
        if (state.LinearVelocity.sqrMagnitude <= 0.000001f)
            return Vector2.zero;
        var toward = Mathf.Clamp01(Vector2.Dot(state.LinearVelocity.normalized, penetration.Normal));
        return state.LinearVelocity * toward;
    }

    /// <summary>
    /// The obstacle center is its root-pose offset rotated by the state rotation and then moved by
    /// the state position. With CircleCenter (1,0), 90° and position (5,5), that gives (5,6).
    /// Touching exactly counts as no contact. With radii 1 and 0.5 at distance 1, the correction is
    /// 0.5 + 0.001 along the normal.
    /// </summary>
    static bool TryCircleAgainstCircle(
        PlayableOnlineDynamicColliderGeometryV14 geometry,
        in PlayableOnlineDynamicStateWireV14 state,
        Vector2 center,
        float radius,
        out PlayableOnlineDynamicPenetrationV14 penetration)
    {
        penetration = default;
        var obstacleCenter = (Vector2)state.Position +
                             Rotate(geometry.CircleCenter, state.RotationDegrees);
        var delta = center - obstacleCenter;
        var distance = delta.magnitude;
        var minimum = geometry.CircleRadius + radius;
        if (distance >= minimum)
            return false;

        // Coincident centers have no direction, so up is used to keep the correction finite.
        var normal = distance > 0.000001f ? delta / distance : Vector2.up;
        var obstaclePoint = obstacleCenter + normal * geometry.CircleRadius;
        var actorPoint = center - normal * radius;
        penetration = new PlayableOnlineDynamicPenetrationV14
        {
            Correction = normal * (minimum - distance + SeparationEpsilon),
            Normal = normal,
            ContactMidpoint = (obstaclePoint + actorPoint) * 0.5f
        };
        return true;
    }

    /// <summary>
    /// Treats each path as a closed polygon and, in one pass over its edges, finds both even-odd
    /// containment of the center and the nearest edge point. A path counts when it contains the
    /// center or its nearest edge lies within the radius. Across all paths, the candidate with the
    /// shortest correction wins, and an empty path array returns false.
    /// </summary>
    static bool TryCircleAgainstPaths(
        Vector2[][] paths,
        in PlayableOnlineDynamicStateWireV14 state,
        Vector2 center,
        float radius,
        out PlayableOnlineDynamicPenetrationV14 penetration)
    {
        penetration = default;
        var bestLengthSquared = float.PositiveInfinity;
        for (var pathIndex = 0; pathIndex < paths.Length; ++pathIndex)
        {
            var path = paths[pathIndex];
            var contains = false;
            var closestDistanceSquared = float.PositiveInfinity;
            var closestPoint = Vector2.zero;
            // Starting from the last vertex closes the polygon, so the first edge runs from the
            // last point back to the first.
            var previous = WorldPoint(path[path.Length - 1], state);
            for (var index = 0; index < path.Length; ++index)
            {
                var current = WorldPoint(path[index], state);
                // Ray-cast crossing test toward +x: the edge must straddle the center's y, and the
                // intersection x must lie to the right of the center. Because of the straddle, the
                // two y values differ and the division has a non-zero divisor.
                if ((current.y > center.y) != (previous.y > center.y) &&
                    center.x < (previous.x - current.x) * (center.y - current.y) /
                    (previous.y - current.y) + current.x)
                    contains = !contains;
                var edge = current - previous;
                var edgeLengthSquared = edge.sqrMagnitude;
                // A zero-length edge projects to its start point rather than dividing by nearly
                // zero.
                var amount = edgeLengthSquared > 0.000001f
                    ? Mathf.Clamp01(Vector2.Dot(center - previous, edge) /
                                    edgeLengthSquared)
                    : 0f;
                var point = previous + edge * amount;
                var distanceSquared = (center - point).sqrMagnitude;
                if (distanceSquared < closestDistanceSquared)
                {
                    closestDistanceSquared = distanceSquared;
                    closestPoint = point;
                }
                previous = current;
            }

            // Outside the polygon and at least a radius away from every edge means no contact with
            // this path.
            if (!contains &&
                closestDistanceSquared >= radius * radius)
                continue;

            var distance = Mathf.Sqrt(Mathf.Max(closestDistanceSquared, 0f));
            // Inside, the normal points from the center toward the nearest edge so the whole
            // circle exits through it. Outside, it points away from the edge.
            var normal = contains
                ? closestPoint - center
                : center - closestPoint;
            // When the center lies on an edge, the direction falls back to pointing away from the
            // obstacle position, and then to up.
            if (normal.sqrMagnitude <= 0.000001f)
                normal = center - (Vector2)state.Position;
            if (normal.sqrMagnitude <= 0.000001f)
                normal = Vector2.up;
            normal.Normalize();
            // Inside, the circle must travel past the edge plus its full radius. With distance 0.2
            // and radius 0.5, that is 0.701 inside but 0.301 outside.
            var magnitude = contains
                ? distance + radius + SeparationEpsilon
                : radius - distance + SeparationEpsilon;
            var candidate = normal * magnitude;
            if (candidate.sqrMagnitude >= bestLengthSquared)
                continue;
            bestLengthSquared = candidate.sqrMagnitude;
            // The circle's surface point facing the edge: along +normal when inside, since the
            // normal points at the edge, and along −normal when outside.
            var actorPoint = center + normal *
                (contains ? radius : -radius);
            penetration = new PlayableOnlineDynamicPenetrationV14
            {
                Correction = candidate,
                Normal = normal,
                ContactMidpoint = (closestPoint + actorPoint) * 0.5f
            };
        }

        return bestLengthSquared < float.PositiveInfinity;
    }

    /// <summary>
    /// Maps a root-pose point to world space by rotating about the root, then translating. The cast
    /// drops Position.z.
    /// </summary>
    static Vector2 WorldPoint(
        Vector2 rootPosePoint,
        in PlayableOnlineDynamicStateWireV14 state)
    {
        return (Vector2)state.Position +
               Rotate(rootPosePoint, state.RotationDegrees);
    }

    /// <summary>
    /// Counter-clockwise rotation by degrees. For example, (1,0) at 90° becomes (0,1).
    /// </summary>
    static Vector2 Rotate(Vector2 value, float degrees)
    {
        var radians = degrees * Mathf.Deg2Rad;
        var sine = Mathf.Sin(radians);
        var cosine = Mathf.Cos(radians);
        return new Vector2(
            value.x * cosine - value.y * sine,
            value.x * sine + value.y * cosine);
    }

    static bool IsFinite(Vector2 value)
    {
        return IsFinite(value.x) && IsFinite(value.y);
    }

    static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
///     A camera may lag behind the server tick. Presentation sampling therefore
///     uses a retained bounded history rather than requiring the render frame to
///     receive the latest snapshot exactly on its leading edge.
/// </summary>
public sealed class PlayableOnlineDynamicStateHistoryV14
{
    /// <summary>
    /// Extrapolation is capped at 6 ticks, which TrySample converts at 60 ticks per second, giving
    /// at most 0.1 s.
    /// </summary>
    public const int Capacity = 16;
    public const uint MaximumExtrapolationTicks = 6;

    struct Sample
    {
        public uint ServerTick;
        public PlayableOnlineDynamicStateWireV14 State;
    }

    /// <summary>
    /// Ring buffer: head is the physical slot of the oldest sample and count is the number
    /// retained. evicted latches true on the first overwrite and is cleared only by Clear.
    /// </summary>
    readonly Sample[] samples = new Sample[Capacity];
    int head;
    int count;
    bool evicted;

    public int Count => count;

    /// <summary>
    /// Reads 0 when empty; Observe rejects tick 0, so that value cannot clash with a stored sample.
    /// </summary>
    public uint OldestServerTick => count == 0 ? 0u : samples[head].ServerTick;

    public uint NewestServerTick =>
        count == 0 ? 0u : samples[Index(count - 1)].ServerTick;

    public bool HasEvictedSample => evicted;

    public void Clear()
    {
        Array.Clear(samples, 0, samples.Length);
        head = 0;
        count = 0;
        evicted = false;
    }

    /// <summary>
    /// Ticks must be non-zero and strictly increasing, otherwise this throws. On a full buffer,
    /// head advances to drop the oldest sample, so after ticks 1 through 17 the oldest retained
    /// tick is 2.
    /// </summary>
    public void Observe(
        uint serverTick,
        in PlayableOnlineDynamicStateWireV14 state)
    {
        if (serverTick == 0)
            throw new ArgumentOutOfRangeException(nameof(serverTick));
        if (count > 0 && serverTick <= NewestServerTick)
            throw new InvalidOperationException("dynamic-history-tick-order");
        if (count == samples.Length)
        {
            head = (head + 1) % samples.Length;
            --count;
            evicted = true;
        }

        samples[Index(count)] = new Sample
        {
            ServerTick = serverTick,
            State = state
        };
        ++count;
    }

    /// <summary>
    /// Unlike TrySample, any request past the newest tick fails here unless extrapolation is
    /// allowed and within 6 ticks. With newest 100, 106 is accepted and 106.5 is rejected.
    /// </summary>
    public bool TrySampleWithinHorizon(
        double serverTick,
        bool allowShortExtrapolation,
        out PlayableOnlineDynamicStateWireV14 state)
    {
        state = default;
        if (count == 0 || double.IsNaN(serverTick) ||
            double.IsInfinity(serverTick))
            return false;

        var newest = NewestServerTick;
        if (serverTick > newest &&
            (!allowShortExtrapolation ||
             serverTick - newest > MaximumExtrapolationTicks))
            return false;

        return TrySample(serverTick, allowShortExtrapolation, out state);
    }

    /// <summary>
    ///     Presentation deliberately renders one fixed authoritative cadence behind
    ///     real elapsed time. A short ingress stall at the start of a match can
    ///     exhaust that nominal playout delay before the first dynamic snapshot
    ///     arrives. Holding the oldest retained frame is invalid for an unbounded
    ///     request after arbitrary retention, but exact only when history has
    ///     proven that an earlier generation was evicted; without that proof, a
    ///     delayed head is indistinguishable from a lost frame that will later be
    ///     recovered by a redundant protocol-v13 snapshot.
    /// </summary>
    public bool TrySampleForPresentation(
        double serverTick,
        out PlayableOnlineDynamicStateWireV14 state,
        out bool clampedToOldest)
    {
        // A request before the oldest tick returns the oldest state only after an eviction; a
        // request past the newest holds the newest without extrapolating.
        clampedToOldest = false;
        state = default;
        if (count == 0 || double.IsNaN(serverTick) ||
            double.IsInfinity(serverTick))
            return false;

        if (serverTick < samples[head].ServerTick)
        {
            if (!evicted)
                return false;

            state = samples[head].State;
            clampedToOldest = true;
            return true;
        }
        return TrySample(serverTick, false, out state);
    }

    /// <summary>
    /// Before the oldest tick this fails, at the oldest tick it returns that sample, and at or past
    /// the newest it holds or extrapolates. Between those, it scans for the first sample at or
    /// after the tick and interpolates from its predecessor.
    /// </summary>
    public bool TrySample(
        double serverTick,
        bool allowShortExtrapolation,
        out PlayableOnlineDynamicStateWireV14 state)
    {
        state = default;
        if (count == 0 || double.IsNaN(serverTick) ||
            double.IsInfinity(serverTick))
            return false;
        var oldest = samples[head];
        if (serverTick < oldest.ServerTick)
            return false;
        if (serverTick == oldest.ServerTick)
        {
            state = oldest.State;
            return true;
        }

        var newestSample = samples[Index(count - 1)];
        if (serverTick >= newestSample.ServerTick)
        {
            state = newestSample.State;
            if (!allowShortExtrapolation)
                return true;

            // With newest 100, a request at 103 advances 3/60 = 0.05 s, and 110 is capped at 6
            // ticks, i.e. 0.1 s. Only x, y and rotation move; velocities stay unchanged.
            var elapsedSeconds = (float)(Math.Min(
                serverTick - newestSample.ServerTick,
                MaximumExtrapolationTicks) /
                                         60.0);
            state.Position.x += state.LinearVelocity.x * elapsedSeconds;
            state.Position.y += state.LinearVelocity.y * elapsedSeconds;
            state.RotationDegrees +=
                state.AngularVelocityDegrees * elapsedSeconds;
            return true;
        }

        // Strictly increasing ticks keep the divisor positive and alpha in (0,1]. With samples at
        // 10 and 14, a request at 11 gives alpha 0.25.
        for (var logical = 1; logical < count; ++logical)
        {
            var later = samples[Index(logical)];
            if (serverTick > later.ServerTick)
                continue;
            var earlier = samples[Index(logical - 1)];
            var alpha = (float)((serverTick - earlier.ServerTick) /
                                (later.ServerTick - earlier.ServerTick));
            state = Interpolate(earlier.State, later.State, alpha);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Index always comes from the earlier sample, and Flags switch to the later ones only at alpha
    /// 1. Rotation follows the shortest signed arc, so 350° to 10° at 0.5 gives 360°, not 180°.
    /// </summary>
    static PlayableOnlineDynamicStateWireV14 Interpolate(
        in PlayableOnlineDynamicStateWireV14 from,
        in PlayableOnlineDynamicStateWireV14 to,
        float alpha)
    {
        return new PlayableOnlineDynamicStateWireV14
        {
            Index = from.Index,
            Flags = alpha < 1f ? from.Flags : to.Flags,
            Position = Vector3.LerpUnclamped(
                from.Position,
                to.Position,
                alpha),
            RotationDegrees = from.RotationDegrees +
                              Mathf.DeltaAngle(from.RotationDegrees,
                                               to.RotationDegrees) *
                              alpha,
            LinearVelocity = Vector2.LerpUnclamped(
                from.LinearVelocity,
                to.LinearVelocity,
                alpha),
            AngularVelocityDegrees = Mathf.LerpUnclamped(
                from.AngularVelocityDegrees,
                to.AngularVelocityDegrees,
                alpha)
        };
    }

    /// <summary>
    /// Converts a logical position, where 0 is the oldest, into a physical slot by wrapping from
    /// head.
    /// </summary>
    int Index(int logicalIndex)
    {
        return (head + logicalIndex) % samples.Length;
    }
}
