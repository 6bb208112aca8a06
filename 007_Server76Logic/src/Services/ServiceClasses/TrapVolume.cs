using System;
using System.Numerics;
using Server76.Common.Common;

namespace Server76.Logic.Services.ServiceClasses;

/// <summary>
/// Optional padding enlarges a box on every axis when testing whether a point lies in a trap zone.
/// </summary>
public sealed class TrapVolume
{
    /// <summary>Volume with a radius of zero.</summary>
    public static readonly TrapVolume Footprint = new() { Radius = 0f };

    public float Radius { get; init; }

    public float Padding { get; init; }

    /// <summary>Tests whether the position lies inside the box. When <see cref="Padding"/> is
    /// positive, the position is moved into the box's rotated local space and each half-extent
    /// is enlarged by the padding.</summary>
    public bool Contains(Box box, Vector3 position)
    {
        // A zero or negative padding never shrinks the box; it falls back to the plain box test.
        if (Padding <= 0f)
            return box.Contains(position);

        // This is the box's rotation, applied X, then Y, then Z. Its inverse maps world offsets
        // onto the box's local axes.
        Matrix4x4 inverseRotation
            = Matrix4x4.CreateRotationX(box.RotationX)
            * Matrix4x4.CreateRotationY(box.RotationY)
            * Matrix4x4.CreateRotationZ(box.RotationZ);
        // A pure rotation is always invertible, so the result is not checked.
        Matrix4x4.Invert(inverseRotation, out var inverse);

        Vector3 local = Vector3.Transform(position - box.Position, inverse);
        // Each half-extent grows by the padding: a box 4 units wide on X with padding 0.5 accepts
        // |local.X| up to 2.5.
        return MathF.Abs(local.X) <= (box.XSize / 2f) + Padding
            && MathF.Abs(local.Y) <= (box.YSize / 2f) + Padding
            && MathF.Abs(local.Z) <= (box.ZSize / 2f) + Padding;
    }

    /// <summary>Creates a volume with the given radius.</summary>
    public static TrapVolume Sphere(float radius) => new() { Radius = radius };
}
