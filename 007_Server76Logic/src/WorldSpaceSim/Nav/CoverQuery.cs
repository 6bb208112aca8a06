using System.Numerics;
using Server76.Common;
using Server76.Logic.WorldSpaceSim.Geometry;

namespace Server76.Logic.WorldSpaceSim.Nav;

/// <summary>A cover position: stand here, peek around <see cref="PeekDirection"/> to shoot.</summary>
public readonly struct CoverSpot
{
    public readonly Vector3 Position;
    public readonly CoverLevel Coverage;
    /// <summary>Unit direction from the cover position towards the threat.</summary>
    public readonly Vector3 PeekDirection;
    /// <summary>Triangle the spot was derived from.</summary>
    public readonly Triangle SourceTriangle;

    public CoverSpot(Vector3 position, CoverLevel coverage, Vector3 peekDirection, Triangle sourceTriangle)
    {
        Position = position;
        Coverage = coverage;
        PeekDirection = peekDirection;
        SourceTriangle = sourceTriangle;
    }
}

/// <summary>Cover/peek query over a local <see cref="NavGraph"/>: find a triangle edge that shields
/// the agent from the threat, score by exposure and coverage quality.</summary>
public static class CoverQuery
{
    /// <summary>Find a cover spot near <paramref name="agentPos"/> shielded from
    /// <paramref name="threatPos"/>. Flood-fills the nav graph within
    /// <paramref name="searchRadius"/>, scores every covering edge by coverage quality and
    /// alignment/distance, and returns the best.
    /// <paramref name="los"/> optionally filters to spots with a clear line-of-sight from the peek
    /// position to the threat; <paramref name="accept"/> filters by hazard/avoidance.</summary>
    public static CoverSpot? FindCover(NavGraph mesh, Vector3 agentPos, Vector3 threatPos,
        float searchRadius, Func<Vector3, Vector3, bool>? los = null, Func<Vector3, bool>? accept = null)
    {
        if (mesh == null || mesh.Count == 0) return null;
        // If no triangle is found near the agent, there is no search and the result is null.
        int start = mesh.FindTriangle(agentPos, 512f);
        if (start < 0) return null;

        float radiusSq = searchRadius * searchRadius;
        var q = new Queue<int>();
        var seen = new HashSet<int> { start };
        q.Enqueue(start);
        CoverSpot? best = null;
        float bestScore = float.NegativeInfinity;

        while (q.Count > 0)
        {
            int ti = q.Dequeue();
            var tri = mesh.Source[ti];
            // Range is tested on dequeue, so a triangle beyond the radius is neither scored nor
            // expanded. If the start triangle's centroid is out of range, the result is null.
            if (Vector3.DistanceSquared(mesh.Centroid[ti], agentPos) > radiusSq) continue;

            // Each edge on this triangle is a potential bounding wall.
            for (int e = 0; e < 3; e++)
            {
                var cov = NavGraph.GetEdgeCover(tri, e);
                if (cov == CoverLevel.None) continue;

                var mid = EdgeMidpoint(tri, e);
                var outward = EdgeOutwardNormal(tri, e);
                var toThreat = threatPos - mid;
                if (toThreat.LengthSquared() < 1e-6f) continue;
                // This is the cosine between the edge's horizontal outward normal and the threat
                // direction, so a threat well above or below lowers it.
                float exposure = Vector3.Dot(Vector3.Normalize(toThreat), outward);   // +1 = facing the threat
                if (exposure <= 0f) continue;  // threat is on the interior side; this edge gives no cover

                // Stand a bit off the edge midpoint along -outward, so the wall is between the
                // agent and the threat.
                var cover = mid - outward * 64f;  // stand ~64 units off the wall plane
                // On a sloped triangle the spot takes the height of the triangle's Center, not the
                // surface height directly under it.
                cover.Z = tri.Center.Z;           // grounded to the covering triangle's plane

                // Score: higher coverage + greater exposure (peeking access) + closer is better.
                float qual = ((byte)cov) * 10f + exposure * 5f - Vector3.Distance(agentPos, cover) * 0.01f;
                // The score is checked before the callbacks so accept and LOS run only for spots
                // that would win. Equal scores keep the earlier spot.
                if (qual <= bestScore) continue;
                if (accept != null && !accept(cover)) continue;

                // If LOS-gated, require a sightline from the peek position to the threat.
                if (los != null)
                {
                    // The peek eye is 48 units out past the wall, at the height the cover level
                    // allows.
                    var eye = mid + outward * 48f;
                    eye.Z = cover.Z + EyeHeight(cov);
                    if (!los(eye, threatPos)) continue;
                }

                // The direction is taken from the stand point, not the edge midpoint, and keeps
                // any height difference.
                var dir = Vector3.Normalize(threatPos - cover);
                best = new CoverSpot(cover, cov, dir, tri);
                bestScore = qual;
            }

            for (int e = 0; e < 3; e++)
            {
                int ni = mesh.Adj[ti * 3 + e];
                // Only edges with flag bit 0 set are crossed, and seen keeps each triangle
                // enqueued once.
                if (ni >= 0 && (mesh.EdgeFlags[ti * 3 + e] & 1) != 0 && seen.Add(ni)) q.Enqueue(ni);
            }
        }

        return best;
    }

    /// <summary>Outward (away from triangle interior) horizontal normal of an edge. Defaults to +X
    /// for degenerate near-zero-length edges so the result is always usable.</summary>
    private static Vector3 EdgeOutwardNormal(Triangle t, int edgeIndex)
    {
        var (pa, pb) = edgeIndex switch { 0 => (t.A, t.B), 1 => (t.B, t.C), _ => (t.C, t.A) };
        var dir = pb - pa;
        var nrm = new Vector3(-dir.Y, dir.X, 0);   // horizontal normal to edge
        if (nrm.LengthSquared() < 1e-12f) return Vector3.UnitX;
        nrm = Vector3.Normalize(nrm);
        var toInterior = t.Center - (pa + pb) * 0.5f;
        // Which side the raw normal points to depends on winding. The flip makes the result
        // independent of vertex order.
        if (Vector3.Dot(nrm, toInterior) > 0) nrm = -nrm;   // flip so it points away from interior
        return nrm;
    }

    private static Vector3 EdgeMidpoint(Triangle t, int e)
    {
        var (pa, pb) = e switch { 0 => (t.A, t.B), 1 => (t.B, t.C), _ => (t.C, t.A) };
        return (pa + pb) * 0.5f;
    }

    private static float EyeHeight(CoverLevel level) => level switch
    {
        CoverLevel.ThreeQuarter => 100f,   // partial height
        CoverLevel.Half => 64f,            // crouching
        CoverLevel.Quarter => 32f,         // prone
        _ => 128f,                         // standing
    };
}
