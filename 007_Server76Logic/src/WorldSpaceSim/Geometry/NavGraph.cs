using System.Numerics;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.WorldSpaceSim.Geometry;

/// <summary>
/// Region-wide navmesh connectivity: cross-cell adjacency by exact edge key, per-edge
/// cover and door flags, stepped-stretch links and spatial queries over the triangles.
/// </summary>
/// <remarks>
/// The parser's <see cref="Triangle.Links"/> are honoured where they resolve; otherwise
/// adjacency is recovered by matching quantized edge keys across all loaded triangles.
/// </remarks>
public sealed class NavGraph
{
    public readonly Triangle[] Source;
    public readonly Vector3[] Centroid;
    /// <summary>
    /// Largest height gap a step link bridges, both along shared edges and below a stair centroid.
    /// </summary>
    private const float StepBand = 64f;
    /// <summary>
    /// Three slots per triangle, at tri * 3 + edge, where -1 means no neighbour. EdgeCover and
    /// EdgeFlags use the same layout.
    /// </summary>
    internal readonly int[] Adj;

    internal readonly byte[] EdgeCover;

    internal readonly byte[] EdgeFlags;

    /// <summary>
    /// Stays null until AttachHeadroom receives one entry per triangle.
    /// </summary>
    internal float[] Headroom;

    private readonly Dictionary<(int, int), List<int>> _spatial;
    /// <summary>
    /// Point lookups scan only the 3x3 ring of cells around the probe's cell.
    /// </summary>
    private const float SpatialCellSize = 512f;

    [Flags]
    internal enum EdgeBits : byte { None = 0, Passable = 1, Door = 2 }
    public int Count { get; }

    /// <summary>
    /// Open boundary edges (no neighbour and not walled off), keyed by edge, mapped to
    /// the triangle that owns them.
    /// </summary>
    internal readonly Dictionary<(long, long), int> Border = [];

    /// <summary>
    /// Stepped-stretch adjacency: a stretch triangle ↔ the surfaces sharing one of its
    /// edges in XY within a step height, plus the highest surface within a step below
    /// its centroid. Symmetric.
    /// </summary>
    internal readonly Dictionary<int, int[]> StepLinks = [];

    // ── Constructor ──────────────────────────────────────────────

    public NavGraph(IReadOnlyList<Triangle> navTris, NavmeshSource? source = null)
    {
        // A null list yields an empty graph, and the loops below never index into it.
        int count = navTris?.Count ?? 0;
        Count = count;
        Source = new Triangle[count];
        Centroid = new Vector3[count];
        Adj = new int[count * 3];
        EdgeCover = new byte[count * 3];
        EdgeFlags = new byte[count * 3];

        // At least 1, so an empty graph still gets a valid capacity.
        _spatial = new Dictionary<(int, int), List<int>>(Math.Max(1, count / 8));

        for (int t = 0; t < count; t++)
        {
            Source[t] = navTris![t];
            Centroid[t] = navTris[t].Center;
        }

        var indexOf = new Dictionary<Triangle, int>(count);
        // First holder of each edge key wins; later holders go to `ambiguous`.
        var halfEdgeOf = new Dictionary<EdgeKey, int>(count * 3);
        // Keys held by ≥2 triangles → the last extra holder, used as the fallback
        // neighbour for the first holder.
        var ambiguous = new Dictionary<EdgeKey, int>();
        // Edges carrying any cover level: never passable.
        var occludedEdge = new HashSet<EdgeKey>();
        for (int i = 0; i < count; i++)
        {
            // If two entries compare equal as triangles, the later index wins.
            indexOf[Source[i]] = i;
            for (int e = 0; e < 3; e++)
            {
                var key = EdgeKey.Of(Source[i], e);
                // Packs triangle and edge into one int. The edge uses the low two bits, so
                // triangle 5 edge 2 gives 22, and 22 >> 2 gives back 5. This holds only while the
                // triangle index stays below 2^29.
                int half = (i << 2) | e;
                if (!halfEdgeOf.TryAdd(key, half))
                {
                    // With three or more holders of one key, only the last extra holder is kept,
                    // so the middle holders are never offered as a neighbour.
                    ambiguous[key] = half;
                }

                // Keyed by the shared edge key, so cover on either triangle blocks the edge from
                // both sides.
                if (GetEdgeCover(Source[i], e) != CoverLevel.None)
                    occludedEdge.Add(key);
            }
        }

        bool anyStairs = false;
        for (int i = 0; i < count; i++)
        {
            var tri = Source[i];
            bool door = tri.Flags.HasFlag(TriFlags.DoorTri);
            anyStairs |= tri.Flags.HasFlag(TriFlags.Stairs);
            Triangle[] links = tri.Links;
            for (int e = 0; e < 3; e++)
            {
                int idx = i * 3 + e;
                EdgeCover[idx] = (byte)GetEdgeCover(tri, e);

                var key = EdgeKey.Of(tri, e);
                int linked = -1;
                // A parser link counts only when its target triangle is in this graph.
                if (links != null && links[e] != null && indexOf.TryGetValue(links[e], out int li))
                    linked = li;

                // Recovered neighbour: another triangle holding the same exact edge key.
                int adj = -1;
                // The first holder finds its neighbour in `ambiguous`. Every later holder gets the
                // first holder, so all later holders point at the same triangle.
                if (halfEdgeOf.TryGetValue(key, out var first) && first >> 2 != i)
                {
                    adj = first >> 2;
                }
                else if (ambiguous.TryGetValue(key, out var amb) && amb >> 2 != i)
                {
                    adj = amb >> 2;
                }

                bool blocked = IsEdgeVoid(tri, e) || occludedEdge.Contains(key);
                bool otherNavmesh = adj >= 0 && Source[adj].NavmeshId != tri.NavmeshId;
                // When the parser supplied links, a recovered neighbour in the same navmesh is not
                // used. Edge keys only join seams into another navmesh.
                bool passable = adj >= 0
                                && !blocked
                                && (links == null || otherNavmesh);

                int next;
                bool link;
                // A resolved parser link wins even over a void or covered edge, and that edge is
                // then flagged passable.
                if (linked >= 0)
                {
                    next = linked;
                    link = true;
                }
                else if (passable)
                {
                    next = adj;
                    link = true;
                }
                else
                {
                    next = -1;
                    link = false;
                }
                var bits = link ? EdgeBits.Passable : EdgeBits.None;
                // Door if either side of the edge is a door triangle.
                if (link && next >= 0
                         && (door || Source[next].Flags.HasFlag(TriFlags.DoorTri)))
                    bits |= EdgeBits.Door;

                Adj[idx] = next;
                EdgeFlags[idx] = (byte)bits;

                // Covered and void edges never become border. When two open edges share a key, the
                // later triangle overwrites the entry.
                if (next < 0 && !blocked)
                    Border[key.Tuple] = i;
            }

            InsertSpatial(i);
        }

        // Without stair triangles no step link can form, so the XY edge map is not built.
        if (anyStairs)
            BuildStepLinks();

        if (source != null)
            BindSource(source, indexOf);
    }

    // ── Navmesh source wiring ────────────────────────────────────

    private Dictionary<uint, int[]> _navmeshLocal;

    /// <summary>
    /// Portal rows resolved to local triangle indices. Populated by
    /// <see cref="BindSource"/> when a navmesh source is supplied; empty otherwise.
    /// </summary>
    internal (int Tri, uint Navmesh, int TargetTriangle)[] Portals { get; private set; } =
        [];

    private void BindSource(NavmeshSource source, Dictionary<Triangle, int> indexOf)
    {
        _navmeshLocal = new Dictionary<uint, int[]>(source.Meshes.Count);
        foreach (var (id, tris) in source.Meshes)
        {
            var map = new int[tris.Length];
            for (int i = 0; i < tris.Length; i++)
                map[i] = indexOf.TryGetValue(tris[i], out int li) ? li : -1;
            _navmeshLocal[id] = map;
        }

        var portals = new List<(int, uint, int)>(source.Portals.Count);
        foreach (var p in source.Portals)
            if (p.From != null && indexOf.TryGetValue(p.From, out int li))
                portals.Add((li, p.Navmesh, p.TargetTriangle));
        Portals = portals.ToArray();
    }

    private void BuildStepLinks()
    {
        var acc = new Dictionary<int, HashSet<int>>();

        void Link(int a, int b)
        {
            // Self-links are ignored, and the sets drop repeats. Every link is added in both
            // directions.
            if (a == b)
                return;
            if (!acc.TryGetValue(a, out var setA))
                acc[a] = setA = new HashSet<int>();
            setA.Add(b);
            if (!acc.TryGetValue(b, out var setB))
                acc[b] = setB = new HashSet<int>();
            setB.Add(a);
        }

        // Every edge by its XY footprint alone, with the edge's mid height.
        var byXy = new Dictionary<(long, long), List<(int Tri, float MidZ)>>(Count * 3);
        for (int t = 0; t < Count; t++)
        {
            for (int e = 0; e < 3; e++)
            {
                var (v0, v1) = EdgeVerts(Source[t], e);
                var key = XyEdgeKey(v0, v1);
                if (!byXy.TryGetValue(key, out var list))
                    byXy[key] = list = new List<(int, float)>(2);
                list.Add((t, 0.5f * (v0.Z + v1.Z)));
            }
        }

        for (int i = 0; i < Count; i++)
        {
            if (!Source[i].Flags.HasFlag(TriFlags.Stairs))
                continue;

            int below = BestSurfaceWithinStep(i, Centroid[i]);
            if (below >= 0)
                Link(i, below);

            for (int e = 0; e < 3; e++)
            {
                var (v0, v1) = EdgeVerts(Source[i], e);
                float midZ = 0.5f * (v0.Z + v1.Z);
                if (!byXy.TryGetValue(XyEdgeKey(v0, v1), out var list))
                    continue;
                foreach (var (other, otherZ) in list)
                {
                    if (other == i)
                        continue;
                    float dz = MathF.Abs(otherZ - midZ);
                    // The lower bound skips edges at the same height, which are ordinary
                    // adjacency. Only gaps up to one step are linked.
                    if (dz > 0.001f && dz <= StepBand)
                        Link(i, other);
                }
            }
        }

        // Only triangles with at least one link get an entry. StepLinksFor returns null for the
        // rest.
        foreach (var (tri, set) in acc)
        {
            var arr = new int[set.Count];
            set.CopyTo(arr);
            StepLinks[tri] = arr;
        }
    }

    /// <summary>Highest other surface under the probe's XY, at most one step below it.</summary>
    private int BestSurfaceWithinStep(int self, Vector3 probe)
    {
        var key = SpatialKey(probe);
        int best = -1;
        float bestZ = float.NegativeInfinity;

        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (!_spatial.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var bucket)) continue;

                foreach (int t in bucket)
                {
                    if (t == self) continue;
                    var tri = Source[t];
                    // Accepts heights from 64 below the probe to 0.001 above it. Example: a
                    // centroid at Z 100 takes surfaces between 36 and 100.001, preferring the
                    // highest.
                    if (XyContains(in tri, probe.X, probe.Y)
                        && PlaneHeight(in tri, probe.X, probe.Y, out float z)
                        && !(z > probe.Z + 0.001f)
                        && !(z < probe.Z - StepBand)
                        && z > bestZ)
                    {
                        bestZ = z;
                        best = t;
                    }
                }
            }
        }

        return best;
    }

    private static (Vector3, Vector3) EdgeVerts(Triangle t, int e) => e switch
    {
        0 => (t.A, t.B),
        1 => (t.B, t.C),
        _ => (t.C, t.A),
    };

    private static (long, long) XyEdgeKey(Vector3 v0, Vector3 v1)
    {
        long a = PackXy(v0);
        long b = PackXy(v1);
        return a > b ? (b, a) : (a, b);
    }

    private static long PackXy(Vector3 v)
    {
        // Uses the same offset packing as the edge key, but drops Z so that edges at different
        // heights over one XY footprint share a key. Values outside -524288..524287 spill into the
        // neighbouring field.
        long x = (int)MathF.Round(v.X) + (1 << 19);
        long y = (int)MathF.Round(v.Y) + (1 << 19);
        return (x << 20) | y;
    }

    /// <summary>Local index of (navmesh, parser triangle index), or -1: targets
    /// are per-navmesh triangle-array indices.</summary>
    internal int LocalIndex(uint navmesh, int nvnmTri) =>
        _navmeshLocal != null && _navmeshLocal.TryGetValue(navmesh, out var map) && (uint)nvnmTri < (uint)map.Length
            ? map[nvnmTri]
            : -1;

    /// <summary>
    /// Stepped-stretch links for this triangle (stretch tri ↔ surface pairs),
    /// symmetric: the surface lists its stretch tri too. <c>null</c> if none.
    /// </summary>
    internal int[] StepLinksFor(int tri) => StepLinks.TryGetValue(tri, out var s) ? s : null;

    // Shares another graph's portal and navmesh-index wiring without rebuilding adjacency.
    internal void CopySourceFrom(NavGraph other)
    {
        if (other == null)
            return;
        // Shares the array and dictionary by reference. Their indices belong to the other graph,
        // so they hold here only if both graphs list the same triangles in the same order.
        Portals = other.Portals;
        _navmeshLocal = other._navmeshLocal;
    }

    // ── Queries ──────────────────────────────────────────────────

    /// <summary>Triangle containing the point in x/y (with tolerance in z), else the nearest centroid.</summary>
    public int FindTriangle(Vector3 position, float heightTolerance = 512f)
    {
        if (Count == 0) return -1;
        int contained = FindContainedTriangle(position, heightTolerance);
        if (contained >= 0) return contained;

        int best = -1;
        float bestDist = float.PositiveInfinity;
        for (int t = 0; t < Count; t++)
        {
            // Linear scan over all triangles. With Count > 0 it never returns -1.
            float d = Vector3.DistanceSquared(Centroid[t], position);
            if (d < bestDist) { bestDist = d; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Triangle that contains this position within the height tolerance, or <c>-1</c>.
    /// Among several, the one whose surface height is nearest the point wins.
    /// </summary>
    public int FindContainedTriangle(Vector3 position, float heightTolerance = 512f)
    {
        if (Count == 0) return -1;

        var key = SpatialKey(position);
        int best = -1;
        float bestDist = float.PositiveInfinity;

        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                var k = (key.Item1 + dx, key.Item2 + dy);
                if (!_spatial.TryGetValue(k, out var bucket)) continue;

                foreach (int t in bucket)
                {
                    var tri = Source[t];
                    if (!tri.ContainsPoint(position, heightTolerance, 1e-5f)) continue;

                    // Distance to the triangle's plane at this x/y; a vertical triangle
                    // falls back to its centroid height.
                    float d;
                    if (PlaneHeight(in tri, position.X, position.Y, out float ph))
                        d = MathF.Abs(position.Z - ph);
                    else
                        d = MathF.Abs(position.Z - Centroid[t].Z);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = t;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>Attaches per-triangle headroom; ignored unless it has one entry per triangle.</summary>
    public void AttachHeadroom(float[] headroom)
    {
        // An array of the wrong length is ignored, and any earlier headroom stays.
        if (headroom != null && headroom.Length == Count)
            Headroom = headroom;
    }

    private static bool PlaneHeight(in Triangle t, float x, float y, out float z)
    {
        var n = Vector3.Cross(t.B - t.A, t.C - t.A);
        // A near-zero n.Z means the triangle stands vertical in XY and has no single height there.
        // The threshold applies to the unnormalized cross product, so it scales with triangle
        // size.
        if (MathF.Abs(n.Z) < 0.0001f)
        {
            z = 0f;
            return false;
        }

        // Solves the plane equation for z. Example: A(0,0,0), B(1,0,0), C(0,1,1) give n =
        // (0,-1,1), so z = y and (0.2, 0.5) samples 0.5.
        z = t.A.Z - (n.X * (x - t.A.X) + n.Y * (y - t.A.Y)) / n.Z;
        return true;
    }

    /// <summary>
    /// Surface height under the x/y position. A non-zero Z picks the surface nearest it;
    /// a zero Z picks the highest surface.
    /// </summary>
    public bool SampleHeight(Vector3 xyz, out float z)
    {
        if (Count == 0)
        {
            z = 0f;
            return false;
        }

        // A position at exactly zero height counts as having no hint, so it gets the highest
        // surface rather than the one nearest zero.
        bool hasHint = MathF.Abs(xyz.Z) > 1e-6f;
        float hint = xyz.Z;
        float bestScore = float.PositiveInfinity;
        float bestZ = 0f;

        var key = SpatialKey(xyz);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (!_spatial.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var bucket)) continue;

                foreach (int t in bucket)
                {
                    var tri = Source[t];
                    if (XyContains(in tri, xyz.X, xyz.Y) && PlaneHeight(in tri, xyz.X, xyz.Y, out float h))
                    {
                        // Negating the height gives the highest surface the lowest score.
                        float score = hasHint ? MathF.Abs(h - hint) : -h;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestZ = h;
                        }
                    }
                }
            }
        }

        if (bestScore < float.PositiveInfinity)
        {
            z = bestZ;
            return true;
        }

        z = 0f;
        return false;
    }

    /// <summary>World-space AABB overlap query across the loaded triangles.</summary>
    public IEnumerable<Triangle> QueryBox(BoundingBox box)
    {
        // This is an iterator, so this check runs on first enumeration, not when QueryBox is
        // called.
        if (Count == 0) yield break;

        // Uses floor, not truncation. An X of -1 gives cell -1, where a plain cast would give 0
        // and merge the cells on either side of the origin.
        int minCx = (int)MathF.Floor(box.Min.X / SpatialCellSize);
        int maxCx = (int)MathF.Floor(box.Max.X / SpatialCellSize);
        int minCy = (int)MathF.Floor(box.Min.Y / SpatialCellSize);
        int maxCy = (int)MathF.Floor(box.Max.Y / SpatialCellSize);

        // A triangle spans several 512-unit cells; without this it'd be yielded once per
        // cell the box covers.
        var seen = new HashSet<int>();
        for (int cx = minCx; cx <= maxCx; cx++)
        {
            for (int cy = minCy; cy <= maxCy; cy++)
            {
                // A triangle over the spread cap sits only in its centroid's cell. It is yielded
                // only when the box covers that cell.
                if (!_spatial.TryGetValue((cx, cy), out var bucket)) continue;
                foreach (int t in bucket)
                {
                    if (!seen.Add(t)) continue;
                    var tri = Source[t];
                    var triBox = new BoundingBox(
                        Vector3.Min(tri.A, Vector3.Min(tri.B, tri.C)),
                        Vector3.Max(tri.A, Vector3.Max(tri.B, tri.C)));

                    if (box.Intersects(triBox)) yield return tri;
                }
            }
        }
    }

    // ── Helpers ──────────────────────────────────────────────────

    // Barycentric point-in-triangle test on the XY projection, with a small edge epsilon.
    private static bool XyContains(in Triangle t, float x, float y)
    {
        float p0x = t.A.X, p0y = t.A.Y;
        float p1x = t.B.X, p1y = t.B.Y;
        float p2x = t.C.X, p2y = t.C.Y;

        float denom = (p1y - p2y) * (p0x - p2x) + (p2x - p1x) * (p0y - p2y);
        // The triangle is collinear in XY and has no area to test against, so it is rejected.
        if (MathF.Abs(denom) < 1e-9f) return false;
        float inv = 1f / denom;

        float w0 = ((p1y - p2y) * (x - p2x) + (p2x - p1x) * (y - p2y)) * inv;
        float w1 = ((p2y - p0y) * (x - p2x) + (p0x - p2x) * (y - p2y)) * inv;
        float w2 = 1f - w0 - w1;

        const float e = 1e-6f;
        // The epsilon admits points lying on an edge, so a point on a shared edge is contained by
        // both triangles.
        return w0 >= -e && w1 >= -e && w2 >= -e;
    }

    private void InsertSpatial(int i)
    {
        var tri = Source[i];
        float minX = MathF.Min(tri.A.X, MathF.Min(tri.B.X, tri.C.X));
        float maxX = MathF.Max(tri.A.X, MathF.Max(tri.B.X, tri.C.X));
        float minY = MathF.Min(tri.A.Y, MathF.Min(tri.B.Y, tri.C.Y));
        float maxY = MathF.Max(tri.A.Y, MathF.Max(tri.B.Y, tri.C.Y));

        int cx0 = (int)MathF.Floor(minX / SpatialCellSize);
        int cx1 = (int)MathF.Floor(maxX / SpatialCellSize);
        int cy0 = (int)MathF.Floor(minY / SpatialCellSize);
        int cy1 = (int)MathF.Floor(maxY / SpatialCellSize);

        // A very large triangle would land in too many buckets. Past this cap, key it by
        // its centroid alone; lookups scan the 3x3 ring of buckets around the probe.
        const long SpreadCap = 256;
        // Example: a span of 16 × 16 cells is exactly 256 and is still inserted into every cell. A
        // 17 × 16 span goes to its centroid cell only.
        if ((long)(cx1 - cx0 + 1) * (cy1 - cy0 + 1) > SpreadCap)
        {
            AddToCell(SpatialKey(Centroid[i]), i);
            return;
        }

        for (int cx = cx0; cx <= cx1; cx++)
            for (int cy = cy0; cy <= cy1; cy++)
                AddToCell((cx, cy), i);
    }

    private void AddToCell((int cx, int cy) key, int i)
    {
        if (!_spatial.TryGetValue(key, out var bucket))
            _spatial[key] = bucket = new List<int>(2);
        bucket.Add(i);
    }

    /// <summary>A void-marked edge is walled off and never a boundary.</summary>
    private static bool IsEdgeVoid(Triangle t, int e) => e switch
    {
        0 => t.CoverFlags.HasFlag(CoverFlags.Edge0Blocked),
        1 => t.CoverFlags.HasFlag(CoverFlags.Edge1Blocked),
        _ => t.CoverFlags.HasFlag(CoverFlags.Edge2Blocked),
    };

    internal static CoverLevel GetEdgeCover(Triangle t, int e)
    {
        var cf = t.CoverFlags;
        switch (e)
        {
            case 0:
                // The strongest level is checked first, so an edge with several cover bits reports
                // the highest one.
                if (cf.HasFlag(CoverFlags.Edge0PartialCover)) return CoverLevel.ThreeQuarter;
                if (cf.HasFlag(CoverFlags.Edge0HalfCover)) return CoverLevel.Half;
                if (cf.HasFlag(CoverFlags.Edge0QuarterCover)) return CoverLevel.Quarter;
                break;
            case 1:
                if (cf.HasFlag(CoverFlags.Edge1PartialCover)) return CoverLevel.ThreeQuarter;
                if (cf.HasFlag(CoverFlags.Edge1HalfCover)) return CoverLevel.Half;
                if (cf.HasFlag(CoverFlags.Edge1QuarterCover)) return CoverLevel.Quarter;
                break;
            case 2:
                if (cf.HasFlag(CoverFlags.Edge2PartialCover)) return CoverLevel.ThreeQuarter;
                if (cf.HasFlag(CoverFlags.Edge2HalfCover)) return CoverLevel.Half;
                if (cf.HasFlag(CoverFlags.Edge2QuarterCover)) return CoverLevel.Quarter;
                break;
        }
        return CoverLevel.None;
    }

    private static (int, int) SpatialKey(Vector3 p) =>
        ((int)MathF.Floor(p.X / SpatialCellSize), (int)MathF.Floor(p.Y / SpatialCellSize));

    /// <summary>Order-independent quantized edge key.</summary>
    private readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        private readonly long _lo;
        private readonly long _hi;

        private EdgeKey(long lo, long hi)
        {
            _lo = lo;
            _hi = hi;
        }

        public (long, long) Tuple => (_lo, _hi);

        public static EdgeKey Of(Triangle t, int edgeIndex)
        {
            var (v0, v1) = edgeIndex switch
            {
                0 => (t.A, t.B),
                1 => (t.B, t.C),
                _ => (t.C, t.A)
            };

            long a = Pack(v0);
            long b = Pack(v1);
            return a <= b ? new EdgeKey(a, b) : new EdgeKey(b, a);
        }

        // 20 bits/axis, 1-unit cells, ±524288 range.
        private static long Pack(Vector3 v)
        {
            // MathF.Round rounds halves to even, so 0.5 and 2.5 map to 0 and 2. Vertices a
            // fraction apart can still land on different keys. Example: (1, 0, -1) packs as x
            // 524289, y 524288, z 524287.
            long x = (int)MathF.Round(v.X) + (1 << 19);
            long y = (int)MathF.Round(v.Y) + (1 << 19);
            long z = (int)MathF.Round(v.Z) + (1 << 19);
            return (x << 40) | (y << 20) | z;
        }

        public bool Equals(EdgeKey o) => _lo == o._lo && _hi == o._hi;
        public override bool Equals(object? o) => o is EdgeKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(_lo, _hi);
    }
}

public readonly struct RayHit
{
    public readonly bool Hit;
    public readonly float Distance;
    public readonly Vector3 Point;
    public readonly Vector3 Normal;
    public readonly SurfaceKind Kind;
    public readonly uint OwnerFormId;

    public RayHit(
        bool hit,
        float distance,
        Vector3 point,
        Vector3 normal,
        SurfaceKind kind,
        uint ownerFormId)
    {
        Hit = hit;
        Distance = distance;
        Point = point;
        Normal = normal;
        Kind = kind;
        OwnerFormId = ownerFormId;
    }

    /// <summary>
    /// A miss keeps the given distance. All other fields are zero or Unknown.
    /// </summary>
    public static RayHit Miss(float distance) =>
        new(false, distance, Vector3.Zero, Vector3.Zero, SurfaceKind.Unknown, 0);
}

public readonly struct NavPortal
{
    public readonly SimCell Cell;
    public readonly int Tri;

    public NavPortal(SimCell cell, int tri)
    {
        Cell = cell;
        Tri = tri;
    }
}
