using System.Numerics;
using Server76.Common;
using Server76.Logic.WorldSpaceSim.Geometry;

namespace Server76.Logic.WorldSpaceSim.Nav;

/// <summary>Turns solid collidable geometry into a walkable nav mesh by classifying which surfaces
/// are floor and keeping only those. Floors come out tagged <see cref="TriFlags.NavmeshSourceOnly"/>.
/// <para>Works on plain <see cref="Triangle"/> lists, so locations get nav with zero authored data.
/// Classification: upward-facing triangles (angle to +Z within ~50°), dropping any whose centre
/// sits well under the column's top surface, so bridges, decks and ramps survive while
/// surfaces buried under others are dropped.</para></summary>
public static class NavMeshSynthesizer
{
    /// <summary>
    /// cos 50° ≈ 0.643, so surfaces steeper than about 50° are not floor.
    /// </summary>
    private const float MinUpNormalZ = 0.64f;      // ≈ cos(50°)
    private const float FootprintCell = 48f;       // HUU column size for "topmost surface" test
    private const float TopBand = 40f;             // drop tris this far under the column top (stairs/ledge rims)
    private const float MinAreaXy = 256f;          // skip degenerate slivers

    /// <summary>Walkable surfaces from a piece's solid triangles. Originals are never mutated.</summary>
    public static List<Triangle> WalkableSurfaces(IReadOnlyList<Triangle> solid, uint pieceId)
    {
        var floors = new List<Triangle>();
        if (solid == null || solid.Count == 0) return floors;

        // 1) Upward-facing, non-degenerate candidates.
        var up = new List<Triangle>(solid.Count);
        foreach (var t in solid)
        {
            if (t.Flags.HasFlag(TriFlags.NavmeshOnly)) continue;   // already navigation-only
            var n = t.Normal();
            // A degenerate triangle's NaN normal would pass the Z test, since every comparison
            // with NaN is false.
            if (float.IsNaN(n.X) || n.Z < MinUpNormalZ) continue;
            // The area is measured on the XY plane, so near-vertical slivers also fall below it.
            // 256 is, for example, a right triangle with legs 32 and 16.
            if (AreaXy(t) < MinAreaXy) continue;
            up.Add(t);
        }
        if (up.Count == 0) return floors;

        // 2) Highest such surface per 2D column.
        var topZ = new Dictionary<(int x, int y), float>(up.Count);
        foreach (var t in up)
        {
            // A triangle sets the top only for its centre column, even when it spans several
            // columns.
            var key = Column(t.Center);
            float z = t.Center.Z;
            if (!topZ.TryGetValue(key, out float cur) || z > cur) topZ[key] = z;
        }

        // 3) Keep only the ones at/near their column's top — true walkable tops.
        foreach (var t in up)
        {
            if (!NearTopOfAnyColumn(t, topZ)) continue;
            // The copy keeps the vertices but replaces the flags with NavmeshSourceOnly, so other
            // input flags are not carried over.
            var f = new Triangle(t.A, t.B, t.C, TriFlags.NavmeshSourceOnly)
            {
                NavmeshId = pieceId,
            };
            floors.Add(f);
        }
        return floors;
    }

    private static bool NearTopOfAnyColumn(Triangle t, Dictionary<(int x, int y), float> topZ)
    {
        // Check every column the triangle's footprint spans (big floor quads span several
        // columns; a tri slightly below its neighbours' max is still this surface).
        foreach (var key in ColumnsOf(t))
        {
            if (!topZ.TryGetValue(key, out float top)) continue;
            // E.g. with a column top of 300, a centre at Z 260 or higher is kept and 259 is
            // dropped. Passing in any one spanned column is enough.
            if (t.Center.Z >= top - TopBand) return true;
        }
        return false;
    }

    private static (int, int) Column(Vector3 p)
        => ((int)MathF.Floor(p.X / FootprintCell), (int)MathF.Floor(p.Y / FootprintCell));

    private static IEnumerable<(int, int)> ColumnsOf(Triangle t)
    {
        float minX = MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X));
        float maxX = MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X));
        float minY = MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y));
        float maxY = MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y));
        int x0 = (int)MathF.Floor(minX / FootprintCell), x1 = (int)MathF.Floor(maxX / FootprintCell);
        int y0 = (int)MathF.Floor(minY / FootprintCell), y1 = (int)MathF.Floor(maxY / FootprintCell);
        // Cap enumeration for giant quads (map-wide ground planes): > 256 cells → centre column only.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 256) { yield return Column(t.Center); yield break; }
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                yield return (x, y);
    }

    /// <summary>XY-plane area via cross product of the two edge vectors.</summary>
    private static float AreaXy(Triangle t)
    {
        float ax = t.B.X - t.A.X, ay = t.B.Y - t.A.Y;
        float bx = t.C.X - t.A.X, by = t.C.Y - t.A.Y;
        // Abs makes the area independent of winding.
        return 0.5f * MathF.Abs(ax * by - ay * bx);
    }
}
