using System;
using System.Collections.Generic;
using System.Numerics;
namespace Server76.Common.Common;

public static class Maths
{
    /// <summary>
    /// t isn't clamped. Values outside [0,1] extrapolate: Lerp(2, 10, 0.25) is 4 and Lerp(2, 10,
    /// 1.5) is 14.
    /// </summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

/// <summary>
/// default(BoundingBox) is a zero-size box at the origin, since the constructor's ordering only
/// runs when the constructor is called.
/// </summary>
public readonly struct BoundingBox
{
    public readonly Vector3 Min;
    public readonly Vector3 Max;

    /// <summary>
    /// Corners may come in any order because each axis is sorted: (1,5,0) and (3,2,4) give Min
    /// (1,2,0) and Max (3,5,4).
    /// </summary>
    public BoundingBox(Vector3 min, Vector3 max)
    {
        Min = Vector3.Min(min, max);
        Max = Vector3.Max(min, max);
    }

    public Vector3 Center () => (Min + Max) * 0.5f;
    public Vector3 Size() => Max - Min;

    /// <summary>
    /// Inclusive, so a point on a face counts as inside.
    /// </summary>
    public bool Contains(Vector3 point)
        => point.X >= Min.X && point.X <= Max.X
        && point.Y >= Min.Y && point.Y <= Max.Y
        && point.Z >= Min.Z && point.Z <= Max.Z;

    /// <summary>
    /// Boxes that only share a face or an edge count as intersecting.
    /// </summary>
    public bool Intersects(BoundingBox other)
        => Min.X <= other.Max.X && Max.X >= other.Min.X
        && Min.Y <= other.Max.Y && Max.Y >= other.Min.Y
        && Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;

    /// <summary>
    /// Slab test of the segment p0 to p1 against this box, parameterising the
    /// segment as p(t) = p0 + (p1 - p0) * t with t in [0,1]. Returns true if
    /// any portion of the segment lies within the box (within eps), including
    /// when it merely touches a face. An axis along which the segment barely
    /// moves is checked directly instead of dividing by its tiny extent.
    /// </summary>
    public bool Intersects(Vector3 p0, Vector3 p1, float eps = 1e-4f)
    {
        // An endpoint within eps of the box is an early hit. This also covers a segment whose two
        // endpoints coincide.
        if (Inflated(eps).Contains(p0) || Inflated(eps).Contains(p1)) return true;
        var d = p1 - p0;
        float tmin = 0f, tmax = 1f;
        if (MathF.Abs(d.X) < eps)
        { if (p0.X < Min.X - eps || p0.X > Max.X + eps) return false; }
        else
        {
            var inv = 1f / d.X;
            var t1 = (Min.X - p0.X) * inv;  // which slab we enter/exit at depends on the
            var t2 = (Max.X - p0.X) * inv;  // sign of d.X
            if (t1 > t2) (t1, t2) = (t2, t1);
            // Keeps the latest entry and the earliest exit. With Min.X 0, Max.X 10, p0.X -5 and
            // d.X 10, t1 is 0.5 and t2 is 1.5, which leaves [0.5, 1].
            tmin = MathF.Max(tmin, t1);
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }

        if (MathF.Abs(d.Y) < eps)
        { if (p0.Y < Min.Y - eps || p0.Y > Max.Y + eps) return false; }
        else
        {
            var inv = 1f / d.Y;
            var t1 = (Min.Y - p0.Y) * inv;
            var t2 = (Max.Y - p0.Y) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = MathF.Max(tmin, t1);
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }

        if (MathF.Abs(d.Z) < eps)
        { if (p0.Z < Min.Z - eps || p0.Z > Max.Z + eps) return false; }
        else
        {
            var inv = 1f / d.Z;
            var t1 = (Min.Z - p0.Z) * inv;
            var t2 = (Max.Z - p0.Z) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = MathF.Max(tmin, t1);
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }

        // The remaining interval has to overlap the segment itself, t in [0,1].
        return tmax >= 0f && tmin <= 1f;
    }

    /// <summary>
    /// Grows the box by eps on every side, so each dimension grows by 2 * eps.
    /// </summary>
    public BoundingBox Inflated(float eps) => new(Min - new Vector3(eps), Max + new Vector3(eps));

    public static BoundingBox CreateFromPoints(IEnumerable<Vector3> points)
    {
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        
        return new BoundingBox(min, max);
    }

    public static BoundingBox CreateMerged(IEnumerable<BoundingBox> boxes)
    {
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var b in boxes) { min = Vector3.Min(min, b.Min); max = Vector3.Max(max, b.Max); }
        return new BoundingBox(min, max);
    }
}
