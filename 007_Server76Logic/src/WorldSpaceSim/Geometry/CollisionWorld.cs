/*
 * Answers raycast, line-of-sight, ground-height and box queries against a fixed triangle set plus
 * removable groups of extra triangles. The constructor copies the triangles and tags each with a
 * surface kind and an optional owner id. It then builds a bounding-volume tree and reorders the
 * triangle, kind and owner arrays so every leaf covers a contiguous index range. Raycast,
 * SegmentHitsAny, SegmentBlockerOwner and SampleHeight walk that tree with a small stack, testing
 * node boxes with SegmentHitsBox and triangles with RayTri; all but SegmentBlockerOwner then scan
 * the overlay groups linearly. Writers take one lock and publish fresh arrays or sets through
 * volatile fields, so each query reads a snapshot without locking.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.WorldSpaceSim.Geometry;

public sealed class CollisionWorld
{
    /// <summary>
    /// Nodes holding this many triangles or fewer become leaves; the value also sizes the node
    /// list's starting capacity.
    /// </summary>
    private const int LeafSize = 8;

    /// <summary>
    /// The triangle, owner and kind arrays are parallel and indexed by triangle, and BuildTree
    /// reorders all three together, so one index always means the same triangle in each.
    /// </summary>
    private readonly Tri[] _tris;
    /// <summary>
    /// Null when no owner list was given or every owner was zero; OwnerAt then reports 0.
    /// </summary>
    private readonly uint[] _owners;
    private readonly SurfaceKind[] _kinds;
    /// <summary>
    /// The root sits at index 0, and every child has a higher index than its parent.
    /// </summary>
    private readonly Node[] _nodes;
    /// <summary>
    /// Owner ids whose static triangles queries skip. A published set is never changed: MarkRemoved
    /// swaps in a new set, and each query reads the field once into a local.
    /// </summary>
    private volatile HashSet<uint> _removed;
    public int TriangleCount => _tris.Length;

    /// <summary>
    /// Snapshot of the overlay groups, replaced as a whole by RebuildOverlay and scanned linearly
    /// by queries after the tree walk.
    /// </summary>
    private volatile OverlayGroup[] _overlay = Array.Empty<OverlayGroup>();
    /// <summary>
    /// Map of overlay groups keyed by id, read and written only under _mutateLock.
    /// </summary>
    private readonly Dictionary<uint, OverlayGroup> _overlayGroups = new();
    private readonly object _mutateLock = new();

    /// <summary>
    /// A shorter owner list is padded with 0, and a longer one is read only up to the triangle
    /// count. A null or empty triangle list gives an empty tree, so only overlay groups can produce
    /// hits.
    /// </summary>
    public CollisionWorld(IReadOnlyList<Triangle> triangles,
                          IReadOnlyList<uint>? owners = null)
    {
        int n = triangles?.Count ?? 0;
        _tris = new Tri[n];
        _kinds = new SurfaceKind[n];
        bool any = false;
        _owners = owners != null ? new uint[n] : null;
        for (int i = 0; i < n; i++)
        {
            var t = triangles[i];
            _tris[i] = new Tri { A = t.A, B = t.B, C = t.C };
            _kinds[i] = ClassifyKind(t.Flags);
            if (_owners != null)
            {
                uint o = i < owners!.Count ? owners[i] : 0;
                _owners[i] = o;
                any |= o != 0;
            }
        }
        // The all-zero owner array must be dropped before BuildTree, which reorders _owners only
        // when it is non-null.
        if (_owners != null && !any) _owners = null;
        if (n == 0) { _nodes = Array.Empty<Node>(); return; }

        // BuildTree moves triangles to new indices, so ComputeNodeBounds must run afterwards to
        // read them at their final positions.
        _nodes = BuildTree();
        ComputeNodeBounds();
    }

    /// <summary>
    /// Flags are checked in a fixed priority: Door beats everything, and a triangle flagged both
    /// Tree and Foliage becomes Tree. No matching flag yields Model.
    /// </summary>
    private static SurfaceKind ClassifyKind(TriFlags f)
    {
        if (f.HasFlag(TriFlags.Door))     return SurfaceKind.Door;
        if (f.HasFlag(TriFlags.Terrain))  return SurfaceKind.Terrain;
        if (f.HasFlag(TriFlags.Water))    return SurfaceKind.Water;
        if (f.HasFlag(TriFlags.Tree))     return SurfaceKind.Tree;
        if (f.HasFlag(TriFlags.Foliage))  return SurfaceKind.Foliage;
        return SurfaceKind.Model;
    }

    private static bool IsVegetation(SurfaceKind kind) =>
        kind == SurfaceKind.Foliage || kind == SurfaceKind.Tree;

    /// <summary>
    /// With skipFoliage, Foliage is always ignored and Tree is ignored unless solidTrees is set;
    /// without skipFoliage nothing is ignored.
    /// </summary>
    private static bool Skips(SurfaceKind kind, bool skipFoliage, bool solidTrees) =>
        skipFoliage && (kind == SurfaceKind.Foliage || (kind == SurfaceKind.Tree && !solidTrees));

    private uint OwnerAt(int k) => _owners != null ? _owners[k] : 0u;

    /// <summary>
    /// Brute-force scan that does not use the tree. It covers every static triangle, including
    /// those whose owner is marked removed, then each overlay group whose box meets the query box.
    /// As an iterator, it reads _overlay only when enumeration reaches that part. Flags are rebuilt
    /// from the stored kind, so other original flag bits are not reproduced.
    /// </summary>
    public IEnumerable<Triangle> TrianglesInBox(BoundingBox box)
    {
        for (int i = 0; i < _tris.Length; i++)
        {
            var t = _tris[i];
            var tb = new BoundingBox(
                Vector3.Min(t.A, Vector3.Min(t.B, t.C)),
                Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
            if (box.Intersects(tb))
                yield return new Triangle(t.A, t.B, t.C, KindToFlags(_kinds[i]));
        }

        var overlay = _overlay;
        for (int gi = 0; gi < overlay.Length; gi++)
        {
            var grp = overlay[gi];
            // The group's box rejects the whole group before its triangles are tested.
            if (!box.Intersects(new BoundingBox(grp.Min, grp.Max))) continue;
            foreach (var t in grp.Tris)
            {
                var tb = new BoundingBox(
                    Vector3.Min(t.A, Vector3.Min(t.B, t.C)),
                    Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
                if (box.Intersects(tb))
                    yield return new Triangle(t.A, t.B, t.C, KindToFlags(grp.Kind));
            }
        }
    }

    /// <summary>
    /// Tree also carries Foliage and Model, and Foliage carries Model, so a caller testing for
    /// Foliage also matches trees.
    /// </summary>
    private static TriFlags KindToFlags(SurfaceKind kind) => kind switch
    {
        SurfaceKind.Terrain => TriFlags.Terrain,
        SurfaceKind.Door    => TriFlags.Door,
        SurfaceKind.Water   => TriFlags.Water,
        SurfaceKind.Foliage => TriFlags.Foliage | TriFlags.Model,
        SurfaceKind.Tree    => TriFlags.Tree | TriFlags.Foliage | TriFlags.Model,
        _                   => TriFlags.Model,
    };

    /// <summary>
    /// Blocked by any static triangle whose owner isn't marked removed, or by any overlay triangle,
    /// vegetation included.
    /// </summary>
    public bool SegmentClear(Vector3 a, Vector3 b)
        => !SegmentHitsAny(a, b);

    /// <summary>
    /// Returns the nearest hit within maxRange. The direction is normalized and the query becomes a
    /// segment of length maxRange, so the intersection parameter is a fraction of the range: with
    /// maxRange 50, a hit at t 0.2 lies at distance 10. A near-zero direction or a range of zero or
    /// less returns a miss, and an overlay hit reports the group id as its owner.
    /// </summary>
    public RayHit Raycast(Vector3 origin, Vector3 direction, float maxRange,
                          bool skipFoliage = false, bool solidTrees = false)
    {
        float rawLen = direction.Length();
        if (rawLen < 1e-6f || maxRange <= 0f) return RayHit.Miss(maxRange);
        Vector3 dir = direction / rawLen;
        Vector3 end = origin + dir * maxRange;
        Vector3 seg = end - origin;
        // Read once so the whole query sees the same removed set.
        var removed = _removed;

        float bestT = float.PositiveInfinity;
        Vector3 bestA = default, bestB = default, bestC = default;
        uint bestOwner = 0;
        SurfaceKind bestKind = SurfaceKind.Unknown;

        if (_nodes.Length > 0)
        {
            // Stack of node indices, starting with the root. Children are pushed only while two
            // free slots remain among the 64.
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                var n = _nodes[stack[--sp]];
                if (!SegmentHitsBox(n.Min, n.Max, origin, end)) continue;
                // A leaf has Count >= 0 and covers _tris[Start .. Start+Count). An interior node
                // holds its left child in Left and its right child in Start.
                if (n.Count >= 0)
                {
                    for (int i = n.Start; i < n.Start + n.Count; i++)
                    {
                        if (removed != null && removed.Contains(OwnerAt(i))) continue;
                        if (Skips(_kinds[i], skipFoliage, solidTrees)) continue;
                        ref var t = ref _tris[i];
                        // The ts < bestT test keeps only the closest crossing, so the order in
                        // which nodes are visited does not change the result.
                        if (RayTri(origin, seg, t.A, t.B, t.C, out float ts)
                            && ts >= 0f && ts <= 1f && ts < bestT)
                        {
                            bestT = ts; bestA = t.A; bestB = t.B; bestC = t.C; bestOwner = OwnerAt(i); bestKind = _kinds[i];
                        }
                    }
                }
                else if (sp + 2 <= stack.Length)
                {
                    stack[sp++] = n.Left;
                    stack[sp++] = n.Start;
                }
            }
        }

        var overlay = _overlay;
        for (int gi = 0; gi < overlay.Length; gi++)
        {
            ref var grp = ref overlay[gi];
            if (Skips(grp.Kind, skipFoliage, solidTrees)) continue;
            if (!SegmentHitsBox(grp.Min, grp.Max, origin, end)) continue;
            var arr = grp.Tris;
            for (int i = 0; i < arr.Length; i++)
            {
                ref var t = ref arr[i];
                if (RayTri(origin, seg, t.A, t.B, t.C, out float ts)
                    && ts >= 0f && ts <= 1f && ts < bestT)
                {
                    bestT = ts; bestA = t.A; bestB = t.B; bestC = t.C; bestOwner = grp.Id; bestKind = grp.Kind;
                }
            }
        }

        if (bestT == float.PositiveInfinity) return RayHit.Miss(maxRange);

        float dist = bestT * maxRange;
        Vector3 point = origin + dir * dist;
        // The normal faces back toward the ray origin whatever the triangle's winding.
        Vector3 normal = OrientedNormal(bestA, bestB, bestC, dir);
        return new RayHit(true, dist, point, normal, bestKind, bestOwner);
    }

    /// <summary>
    /// Returns the distance to the first hit, or maxRange on a miss. Trees count as non-solid here,
    /// so skipFoliage ignores them too.
    /// </summary>
    public float RayDistance(Vector3 from, Vector3 direction, float maxRange,
                             bool skipFoliage = false)
    {
        var hit = Raycast(from, direction, maxRange, skipFoliage);
        return hit.Hit ? hit.Distance : maxRange;
    }

    /// <summary>
    /// Returns the owner of the first static triangle that the tree walk finds crossing a→b, which
    /// need not be the closest one. Overlay groups are not tested. A result of 0 means either
    /// nothing blocks or the blocking triangle has no owner.
    /// </summary>
    public uint SegmentBlockerOwner(Vector3 a, Vector3 b)
    {
        Vector3 seg = b - a;
        var removed = _removed;
        if (_nodes.Length > 0)
        {
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                var n = _nodes[stack[--sp]];
                if (!SegmentHitsBox(n.Min, n.Max, a, b)) continue;
                if (n.Count >= 0)
                {
                    for (int i = n.Start; i < n.Start + n.Count; i++)
                    {
                        if (removed != null && removed.Contains(OwnerAt(i))) continue;
                        ref var t = ref _tris[i];
                        if (RayTri(a, seg, t.A, t.B, t.C, out float ts) && ts >= 0f && ts <= 1f)
                            return OwnerAt(i);
                    }
                }
                else if (sp + 2 <= stack.Length)
                {
                    stack[sp++] = n.Left;
                    stack[sp++] = n.Start;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Uses the same tree walk as Raycast but stops at the first crossing of any kind, then tries
    /// the overlay groups.
    /// </summary>
    private bool SegmentHitsAny(Vector3 a, Vector3 b)
    {
        Vector3 seg = b - a;
        var removed = _removed;
        if (_nodes.Length > 0)
        {
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                var n = _nodes[stack[--sp]];
                if (!SegmentHitsBox(n.Min, n.Max, a, b)) continue;
                if (n.Count >= 0)
                {
                    for (int i = n.Start; i < n.Start + n.Count; i++)
                    {
                        if (removed != null && removed.Contains(OwnerAt(i))) continue;
                        ref var t = ref _tris[i];
                        if (RayTri(a, seg, t.A, t.B, t.C, out float ts) && ts >= 0f && ts <= 1f)
                            return true;
                    }
                }
                else if (sp + 2 <= stack.Length)
                {
                    stack[sp++] = n.Left;
                    stack[sp++] = n.Start;
                }
            }
        }
        var overlay = _overlay;
        for (int gi = 0; gi < overlay.Length; gi++)
        {
            ref var grp = ref overlay[gi];
            if (!SegmentHitsBox(grp.Min, grp.Max, a, b)) continue;
            var arr = grp.Tris;
            for (int i = 0; i < arr.Length; i++)
            {
                ref var t = ref arr[i];
                if (RayTri(a, seg, t.A, t.B, t.C, out float ts) && ts >= 0f && ts <= 1f)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Bundles the query state so SampleHeightTri can update the best candidate through a single
    /// ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SampleHeightState
    {
        public Vector3 a, seg, b;
        public bool useTargetZ;
        public float targetZ, bestMetric, bestZ;
    }

    /// <summary>
    /// Casts a vertical segment from zMax down to zMin at the X and Y of xyz, ignoring vegetation.
    /// A nonzero xyz.Z picks the surface closest to that height; a Z of 0 picks the topmost
    /// surface, so height 0 itself can't be targeted. Example with zMax 100, zMin -100 and surfaces
    /// at 50 and 12: Z 10 gives 12 (distance 2 versus 40), while Z 0 gives 50 (t 0.25 versus 0.44).
    /// Returns false with z 0 when nothing is crossed.
    /// </summary>
    public bool SampleHeight(Vector3 xyz, float zMin, float zMax, out float z)
    {
        var st = new SampleHeightState
        {
            a = new Vector3(xyz.X, xyz.Y, zMax),
            b = new Vector3(xyz.X, xyz.Y, zMin),
        };
        st.seg = st.b - st.a;
        st.useTargetZ = MathF.Abs(xyz.Z) > 1e-6f;
        st.targetZ    = xyz.Z;
        var removed = _removed;

        st.bestMetric = float.PositiveInfinity; st.bestZ = 0f;

        if (_nodes.Length > 0)
        {
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                var n = _nodes[stack[--sp]];
                if (!SegmentHitsBox(n.Min, n.Max, st.a, st.b)) continue;
                if (n.Count >= 0)
                {
                    for (int i = n.Start; i < n.Start + n.Count; i++)
                    {
                        if (removed != null && removed.Contains(OwnerAt(i))) continue;
                        if (IsVegetation(_kinds[i])) continue;
                        ref var t = ref _tris[i];
                        SampleHeightTri(t.A, t.B, t.C, ref st);
                    }
                }
                else if (sp + 2 <= stack.Length)
                {
                    stack[sp++] = n.Left;
                    stack[sp++] = n.Start;
                }
            }
        }
        var overlay = _overlay;
        for (int gi = 0; gi < overlay.Length; gi++)
        {
            ref var grp = ref overlay[gi];
            if (IsVegetation(grp.Kind)) continue;
            if (!SegmentHitsBox(grp.Min, grp.Max, st.a, st.b)) continue;
            var arr = grp.Tris;
            for (int i = 0; i < arr.Length; i++)
            {
                ref var t = ref arr[i];
                SampleHeightTri(t.A, t.B, t.C, ref st);
            }
        }

        if (st.bestMetric < float.PositiveInfinity) { z = st.bestZ; return true; }
        z = 0f;
        return false;
    }

    /// <summary>
    /// Adds the group, or replaces one with the same id. The group's box spans all its vertices,
    /// and the whole group takes the surface kind of its first triangle. A null or empty list is
    /// ignored and leaves any existing group in place.
    /// </summary>
    public void AddOverlayGroup(uint id, IReadOnlyList<Triangle> tris)
    {
        if (tris == null || tris.Count == 0) return;
        lock (_mutateLock)
        {
            var arr = new Tri[tris.Count];
            var mn = new Vector3(float.PositiveInfinity);
            var mx = new Vector3(float.NegativeInfinity);
            for (int i = 0; i < arr.Length; i++)
            {
                var t = tris[i];
                arr[i] = new Tri { A = t.A, B = t.B, C = t.C };
                mn = Vector3.Min(mn, Vector3.Min(t.A, Vector3.Min(t.B, t.C)));
                mx = Vector3.Max(mx, Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
            }
            _overlayGroups[id] = new OverlayGroup
            {
                Id = id, Min = mn, Max = mx, Tris = arr,
                Kind = ClassifyKind(tris[0].Flags),
            };
            // Publishes a new snapshot array; queries already running keep scanning the old one.
            RebuildOverlay();
        }
    }

    /// <summary>
    /// An unknown id changes nothing and leaves the snapshot as it is.
    /// </summary>
    public void RemoveOverlayGroup(uint id)
    {
        lock (_mutateLock)
        {
            if (_overlayGroups.Remove(id)) RebuildOverlay();
        }
    }
    /// <summary>
    /// Copy-on-write: builds a new set that includes the id and swaps it in, because queries read
    /// the current set without locking. Only static triangles check this set. Marking 0 hides every
    /// static triangle that has no owner.
    /// </summary>
    public void MarkRemoved(uint owner)
    {
        lock (_mutateLock)
        {
            var nset = _removed == null
                ? new HashSet<uint>()
                : new HashSet<uint>(_removed);
            nset.Add(owner);
            _removed = nset;
        }
    }

    private void RebuildOverlay()
    {
        var arr = new OverlayGroup[_overlayGroups.Count];
        int i = 0;
        foreach (var g in _overlayGroups.Values) arr[i++] = g;
        _overlay = arr;
    }

    /// <summary>
    /// Builds the tree over an index permutation, then applies that permutation to _tris, _kinds
    /// and _owners so each leaf's range addresses the reordered arrays directly. Copying into the
    /// existing arrays keeps the readonly fields in place.
    /// </summary>
    private Node[] BuildTree()
    {
        int n = _tris.Length;
        var idx = new int[n];
        var centroid = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            idx[i] = i;
            centroid[i] = (_tris[i].A + _tris[i].B + _tris[i].C) / 3f;
        }
        // This is only a capacity guess; the list grows if more nodes are needed.
        var nodes = new List<Node>(Math.Max(1, 2 * (n / LeafSize + 1)));
        BuildRecursive(idx, centroid, 0, n, nodes);

        var sortedTris = new Tri[n]; var sortedKinds = new SurfaceKind[n];
        for (int i = 0; i < n; i++) { sortedTris[i] = _tris[idx[i]]; sortedKinds[i] = _kinds[idx[i]]; }
        Array.Copy(sortedTris, _tris, n);
        Array.Copy(sortedKinds, _kinds, n);
        if (_owners != null)
        {
            var sortedOwners = new uint[n];
            for (int i = 0; i < n; i++) sortedOwners[i] = _owners[idx[i]];
            Array.Copy(sortedOwners, _owners, n);
        }
        return nodes.ToArray();
    }

    /// <summary>
    /// Returns the index of the node it created. The slot is reserved before recursing, so a parent
    /// always precedes its children, which ComputeNodeBounds relies on. The split is at the
    /// midpoint of the centroid bounds on their longest axis: centroids with X from 0 to 10 split
    /// at 5.
    /// </summary>
    private static int BuildRecursive(int[] idx, Vector3[] centroid,
                                      int start, int count, List<Node> nodes)
    {
        int self = nodes.Count;
        nodes.Add(default);
        var node = new Node { Left = -1, Start = start, Count = count };
        if (count <= LeafSize) { nodes[self] = node; return self; }

        var mn = new Vector3(float.PositiveInfinity);
        var mx = new Vector3(float.NegativeInfinity);
        for (int i = start; i < start + count; i++)
        {
            var c = centroid[idx[i]];
            mn = Vector3.Min(mn, c); mx = Vector3.Max(mx, c);
        }
        int axis = LongestAxis(mx - mn);
        float split = (Axis(mn, axis) + Axis(mx, axis)) * 0.5f;

        // Partitions in place: indices whose centroid lies below the split are swapped to the
        // front.
        int w = start;
        for (int i = start; i < start + count; i++)
            if (Axis(centroid[idx[i]], axis) < split)
            {
                (idx[w], idx[i]) = (idx[i], idx[w]);
                w++;
            }
        int leftCount = w - start;
        // If every centroid lands on one side, for instance when all are equal, the range is split
        // by count instead. For example, 20 triangles become 10 and 10, so the recursion always
        // shrinks.
        if (leftCount == 0 || leftCount == count) leftCount = count / 2;

        int l = BuildRecursive(idx, centroid, start, leftCount, nodes);
        int r = BuildRecursive(idx, centroid, start + leftCount, count - leftCount, nodes);
        // Count -1 marks an interior node, and Start is reused to hold the right child.
        node.Left = l; node.Start = r; node.Count = -1;
        nodes[self] = node;
        return self;
    }

    /// <summary>
    /// Walks the nodes from last to first. Children have higher indices, so both child boxes are
    /// final before their parent reads them. Leaf boxes enclose whole triangles, not just their
    /// centroids.
    /// </summary>
    private void ComputeNodeBounds()
    {
        for (int k = _nodes.Length - 1; k >= 0; k--)
        {
            var n = _nodes[k];
            if (n.Count >= 0)
            {
                var mn = new Vector3(float.PositiveInfinity);
                var mx = new Vector3(float.NegativeInfinity);
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    var t = _tris[i];
                    mn = Vector3.Min(mn, Vector3.Min(t.A, Vector3.Min(t.B, t.C)));
                    mx = Vector3.Max(mx, Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
                }
                n.Min = mn; n.Max = mx;
            }
            else
            {
                var l = _nodes[n.Left]; var r = _nodes[n.Start];
                n.Min = Vector3.Min(l.Min, r.Min);
                n.Max = Vector3.Max(l.Max, r.Max);
            }
            _nodes[k] = n;
        }
    }

    /// <summary>
    /// Ties prefer X, then Y.
    /// </summary>
    private static int LongestAxis(Vector3 e)
        => e.X >= e.Y && e.X >= e.Z ? 0 : e.Y >= e.Z ? 1 : 2;

    private static float Axis(Vector3 v, int axis)
        => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    /// <summary>
    /// Returns the unit normal flipped to point against dir. A triangle with a near-zero cross
    /// product falls back to -dir.
    /// </summary>
    private static Vector3 OrientedNormal(Vector3 a, Vector3 b, Vector3 c, Vector3 dir)
    {
        var n = Vector3.Cross(b - a, c - a);
        float len = n.Length();
        if (len < 1e-12f) return -dir;
        n /= len;
        if (Vector3.Dot(n, dir) > 0f) n = -n;
        return n;
    }

    /// <summary>
    /// Tests segment-box overlap with a 1e-4 margin. An endpoint inside the box returns true at
    /// once. Otherwise a slab test clips the parameter range [0,1] on each axis; on an axis where
    /// the segment barely moves, it only checks that a lies within that slab.
    /// </summary>
    private static bool SegmentHitsBox(in Vector3 min, in Vector3 max,
                                       in Vector3 a, in Vector3 b)
    {
        const float EPS = 1e-4f;
        if (a.X >= min.X - EPS && a.X <= max.X + EPS &&
            a.Y >= min.Y - EPS && a.Y <= max.Y + EPS &&
            a.Z >= min.Z - EPS && a.Z <= max.Z + EPS) return true;
        if (b.X >= min.X - EPS && b.X <= max.X + EPS &&
            b.Y >= min.Y - EPS && b.Y <= max.Y + EPS &&
            b.Z >= min.Z - EPS && b.Z <= max.Z + EPS) return true;

        Vector3 d = b - a;
        float t0 = 0f, t1 = 1f;
        if (MathF.Abs(d.X) < EPS)
        {
            if (a.X < min.X - EPS || a.X > max.X + EPS) return false;
        }
        else
        {
            float inv = 1f / d.X;
            float ta = (min.X - a.X) * inv, tb = (max.X - a.X) * inv;
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = MathF.Max(t0, ta); t1 = MathF.Min(t1, tb);
            if (t0 > t1) return false;
        }
        if (MathF.Abs(d.Y) < EPS)
        {
            if (a.Y < min.Y - EPS || a.Y > max.Y + EPS) return false;
        }
        else
        {
            float inv = 1f / d.Y;
            float ta = (min.Y - a.Y) * inv, tb = (max.Y - a.Y) * inv;
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = MathF.Max(t0, ta); t1 = MathF.Min(t1, tb);
            if (t0 > t1) return false;
        }
        if (MathF.Abs(d.Z) < EPS)
        {
            if (a.Z < min.Z - EPS || a.Z > max.Z + EPS) return false;
        }
        else
        {
            float inv = 1f / d.Z;
            float ta = (min.Z - a.Z) * inv, tb = (max.Z - a.Z) * inv;
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = MathF.Max(t0, ta); t1 = MathF.Min(t1, tb);
            if (t0 > t1) return false;
        }
        return t1 >= 0f && t0 <= 1f;
    }

    /// <summary>
    /// Möller–Trumbore intersection. dir need not be unit length, because t is measured in
    /// multiples of dir, so with a segment vector t in [0,1] means a point on the segment. Both
    /// faces count, since only the size of det is checked, and the 1e-6 barycentric slack lets a
    /// ray along a shared edge hit either neighbour. Hits behind orig return false.
    /// </summary>
    private static bool RayTri(Vector3 orig, Vector3 dir,
                               Vector3 va, Vector3 vb, Vector3 vc, out float t)
    {
        t = 0f;
        var e1 = vb - va;
        var e2 = vc - va;
        var px = Vector3.Cross(dir, e2);
        float det = Vector3.Dot(e1, px);
        // A near-zero determinant means the ray runs parallel to the triangle's plane.
        if (MathF.Abs(det) < 1e-8f) return false;
        float inv = 1f / det;
        var tv = orig - va;
        float u = inv * Vector3.Dot(tv, px);
        if (u < -1e-6f || u > 1f + 1e-6f) return false;
        var q = Vector3.Cross(tv, e1);
        float v = inv * Vector3.Dot(dir, q);
        if (v < -1e-6f || u + v > 1f + 1e-6f) return false;
        t = inv * Vector3.Dot(e2, q);
        return t >= 0f;
    }

    /// <summary>
    /// Records this triangle's crossing height if it beats the best so far. The metric is the
    /// distance to targetZ when one is set, otherwise t, where a smaller t is higher up because the
    /// segment runs downward.
    /// </summary>
    private static void SampleHeightTri(in Vector3 va, in Vector3 vb, in Vector3 vc,
                                        ref SampleHeightState s)
    {
        if (!RayTri(s.a, s.seg, va, vb, vc, out float t) || t < 0f || t > 1f) return;
        float cz = s.a.Z + (s.b.Z - s.a.Z) * t;
        float metric = s.useTargetZ ? MathF.Abs(cz - s.targetZ) : t;
        if (metric < s.bestMetric) { s.bestMetric = metric; s.bestZ = cz; }
    }

    private struct Tri { public Vector3 A, B, C; }
    /// <summary>
    /// Holds a box plus either a leaf range or two child indices, encoded as described in
    /// BuildRecursive.
    /// </summary>
    private struct Node
    {
        public Vector3 Min, Max;
        public int Left, Start, Count;
    }
    /// <summary>
    /// Id is reported as the owner of hits on the group, and Min and Max bound all of its
    /// triangles.
    /// </summary>
    private struct OverlayGroup
    {
        public uint Id;
        public Vector3 Min, Max;
        public Tri[] Tris;
        public SurfaceKind Kind;
    }
}
