/*
 * Holds validated collider shape data that is either a set of polygon paths or a single circle,
 * built only through the two factory methods because the constructor is private. Each factory
 * rejects non-finite coordinates and degenerate shapes with ArgumentOutOfRangeException. Each also
 * fills the other kind's fields with neutral values (an empty path array, a zero center and a zero
 * radius), so readers can branch on Kind.
 */
using System;

/// <summary>
/// Immutable exact collider geometry for a moving dynamic registry slot.
/// </summary>
public sealed class PlayableOnlineDynamicColliderGeometryV14
{
    PlayableOnlineDynamicColliderGeometryV14() { }
    public PlayableOnlineDynamicColliderKindV14 Kind { get; private set; }
    public UnityEngine.Vector2[][] Paths { get; private set; }
    public UnityEngine.Vector2 CircleCenter { get; private set; }
    public float CircleRadius { get; private set; }

    public static PlayableOnlineDynamicColliderGeometryV14 Polygon(UnityEngine.Vector2[][] paths)
    {
        if (paths == null || paths.Length == 0) throw new ArgumentOutOfRangeException("paths");
        for (int path = 0; path < paths.Length; ++path) {
            // Each path needs at least three points to enclose an area, and a null path is
            // rejected the same way; one bad path fails the whole set.
            if (paths[path] == null || paths[path].Length < 3) throw new ArgumentOutOfRangeException("paths");
            for (int point = 0; point < paths[path].Length; ++point) {
                if (!IsFinite(paths[path][point])) throw new ArgumentOutOfRangeException("paths");
            }
        }
        return new PlayableOnlineDynamicColliderGeometryV14 {
            Kind = PlayableOnlineDynamicColliderKindV14.Polygon,
            Paths = paths,
            CircleCenter = UnityEngine.Vector2.zero,
            CircleRadius = 0f
        };
    }

    public static PlayableOnlineDynamicColliderGeometryV14 Circle(UnityEngine.Vector2 center, float radius)
    {
        // A zero or negative radius fails, and so does any NaN or infinite value in the center or
        // radius; all of these report the same parameter name.
        if (!IsFinite(center) || !IsFinite(radius) || radius <= 0f) throw new ArgumentOutOfRangeException("radius");
        return new PlayableOnlineDynamicColliderGeometryV14 {
            Kind = PlayableOnlineDynamicColliderKindV14.Circle,
            Paths = new UnityEngine.Vector2[0][],
            CircleCenter = center,
            CircleRadius = radius
        };
    }

    static bool IsFinite(UnityEngine.Vector2 value)
    {
        return IsFinite(value.x) && IsFinite(value.y);
    }

    static bool IsFinite(float value)
    {
        // float.IsInfinity covers both positive and negative infinity.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
