using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.ESM.Geometry;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Re-anchors a blueprint: the SBP NIF stores absolute local-space positions for every object, so
/// pasting us verbatim carries any distance off between the save's origin and where the player
/// stands. These are the only two pure ops the snap-match needs, kept here so they can be proven.
/// </summary>
public static class BlueprintLayout
{
    /// <summary>
    /// Origin that preserves relative offsets: X/Y the midpoint of the extent, Z the lowest point,
    /// so a blueprint seats on the ground rather than floating by its positions' absolute height.
    /// </summary>
    public static Vector3 OriginOf(IReadOnlyCollection<Vector3> positions)
    {
        // An empty set has no extent, and LINQ Min/Max throw on an empty sequence; a zero origin
        // leaves positions unchanged under Relative.
        if (positions.Count == 0)
        {
            return Vector3.Zero;
        }

        var lower = new Vector3(positions.Min(p => p.X), positions.Min(p => p.Y), positions.Min(p => p.Z));
        var upper = new Vector3(positions.Max(p => p.X), positions.Max(p => p.Y), positions.Max(p => p.Z));
        // Example: X spanning 2..10, Y -4..4 and Z 3..8 give origin (6, 0, 3).
        return new Vector3((lower.X + upper.X) / 2f, (lower.Y + upper.Y) / 2f, lower.Z);
    }

    /// <summary>Position with <paramref name="origin"/> subtracted, i.e. the form worth storing.</summary>
    public static Piece Relative(Vector3 origin, Vector3 position, float zRotation)
        => new(position - origin, zRotation);

    /// <summary>
    /// Inverse of <see cref="Relative"/>: rotates the stored offset about Z — the same matrix the
    /// pipeline applies, built through the same <see cref="NifGeometryExtractor.ReferenceMatrix"/>
    /// so a NIF offset and the blueprint's agree exactly — scales it (<paramref name="scale"/> falls
    /// back to 1 when not positive) and translates it onto the snapped point.
    /// </summary>
    public static Piece Place(Piece stored, Vector3 at, float zRotation, float scale)
    {
        if (scale <= 0f)
        {
            scale = 1f;
        }

        // Zero translation and unit scale leave only the Z rotation. The offset is scaled first,
        // and adding at comes last, so the piece turns about the snapped point.
        var rotation = NifGeometryExtractor.ReferenceMatrix(Vector3.Zero, new Vector3(0f, 0f, zRotation), 1f);
        return new Piece(
            at + Vector3.Transform(stored.Position * scale, rotation),
            stored.ZRotation + zRotation);
    }

    public readonly record struct Piece(Vector3 Position, float ZRotation);
}
