using Server76.Common;
using System.Numerics;

namespace Server76.Logic.WorldSpaceSim.Nav
{
    public static class PathSmoother
    {
        /// <summary>
        /// Squared tolerance, so points within 2 units count as equal.
        /// </summary>
        private const float VertexMatchToleranceSq = 4f;

        /// <summary>Funnel the A* triangle chain into an agent-walkable polyline from
        /// <paramref name="start"/> to <paramref name="end"/>.</summary>
        public static List<Vector3> Smooth(IReadOnlyList<Triangle> tris, Vector3 start, Vector3 end,
            System.Func<Vector3, Vector3, bool> segmentClear = null, float agentRadius = 0f)
        {
            if (tris == null || tris.Count == 0)
                return new List<Vector3>();

            var portals = Funnel(tris, start, end, agentRadius);
            if (portals.Count == 0)
                return CorridorChain(tris, start, end);

            // Where the straight segment between two funnel corners is blocked, fall back to the
            // centroids of the chain triangles that segment spans.
            var path = new List<Vector3>(portals.Count) { portals[0].Pos };
            for (int p = 1; p < portals.Count; p++)
            {
                var prev = portals[p - 1];
                var cur = portals[p];
                // A corner at portal p lies between tris[p-1] and tris[p]. For example, with
                // corners at portals 2 and 5, a blocked segment inserts the centers of tris 2, 3
                // and 4.
                if (segmentClear != null && !segmentClear(prev.Pos, cur.Pos))
                {
                    for (int ti = Math.Max(0, prev.TriIndex); ti < cur.TriIndex && ti < tris.Count; ti++)
                        AddIfDistinct(path, tris[ti].Center);
                }
                AddIfDistinct(path, cur.Pos);
            }
            return path;
        }

        private static void AddIfDistinct(List<Vector3> path, Vector3 p)
        {
            // Skips points within 2 units of the previous one.
            if (path.Count == 0 || !VEq(path[path.Count - 1], p))
                path.Add(p);
        }

        /// <summary>Fallback when the funnel yields no corners: walk the chain's centroids from
        /// start to end.</summary>
        private static List<Vector3> CorridorChain(IReadOnlyList<Triangle> tris, Vector3 start, Vector3 end)
        {
            var path = new List<Vector3>(tris.Count + 2) { start };
            for (int i = 0; i < tris.Count; i++)
                path.Add(tris[i].Center);
            path.Add(end);
            return path;
        }

        /// <summary>
        /// Simple Stupid Funnel Algorithm. Emits only the real corners of the string-pulled corridor,
        /// each tagged with the portal index it sits at (start is 0, end is the last).
        /// </summary>
        private static List<(Vector3 Pos, int TriIndex)> Funnel(IReadOnlyList<Triangle> tris, Vector3 start, Vector3 end,
            float agentRadius)
        {
            var leftArc = new List<Vector3>(tris.Count + 2) { start };
            var rightArc = new List<Vector3>(tris.Count + 2) { start };

            // Arcs hold the start, one portal per consecutive triangle pair, and the end:
            // tris.Count + 1 entries in all.
            for (int i = 0; i < tris.Count - 1; i++)
            {
                if (!SharedEdge(tris[i], tris[i + 1], out var v0, out var v1))
                {
                    // Non-adjacent corridor: midpoint edge, no orientation.
                    var mid = (tris[i].Center + tris[i + 1].Center) * 0.5f;
                    leftArc.Add(mid);
                    rightArc.Add(mid);
                    continue;
                }

                var cur = tris[i].Center;
                // Orders each pair by the side of travel it lies on, so leftArc and rightArc stay
                // consistent for the TriArea2 tests below.
                if (Cross2D(tris[i + 1].Center - cur, v0 - cur) > 0f)
                {
                    var t = v0;
                    v0 = v1;
                    v1 = t;
                }

                Inset(ref v0, ref v1, agentRadius);
                leftArc.Add(v0);
                rightArc.Add(v1);
            }
            leftArc.Add(end);
            rightArc.Add(end);

            int n = leftArc.Count;
            // Each corner keeps its portal index so blocked segments can be mapped back to chain
            // triangles.
            var path = new List<(Vector3 Pos, int TriIndex)>(n) { (start, 0) };

            var portalApex = start;
            var portalLeft = leftArc[0];
            var portalRight = rightArc[0];
            int leftIdx = 0;
            int rightIdx = 0;

            for (int i = 1; i < n; i++)
            {
                var left = leftArc[i];
                var right = rightArc[i];

                // Update right vertex
                if (TriArea2(portalApex, portalRight, right) <= 0f)
                {
                    // The apex equals portalRight right after a restart, so the funnel reopens
                    // from there.
                    if (VEq(portalApex, portalRight) || TriArea2(portalApex, portalLeft, right) > 0f)
                    {
                        portalRight = right;
                        rightIdx = i;
                    }
                    else
                    {
                        // Right vertex crossed over left vertex, insert left vertex as new apex corner
                        path.Add((portalLeft, leftIdx));
                        portalApex = portalLeft;
                        int newApexIdx = leftIdx;
                        portalLeft = portalApex;
                        portalRight = portalApex;
                        leftIdx = newApexIdx;
                        rightIdx = newApexIdx;
                        // Restarts from the new apex. The loop increment resumes at the next
                        // portal, and continue skips the left-side update for this portal.
                        i = newApexIdx;
                        continue;
                    }
                }

                // Update left vertex
                if (TriArea2(portalApex, portalLeft, left) >= 0f)
                {
                    if (VEq(portalApex, portalLeft) || TriArea2(portalApex, portalRight, left) < 0f)
                    {
                        portalLeft = left;
                        leftIdx = i;
                    }
                    else
                    {
                        // Left vertex crossed over right vertex, insert right vertex as new apex corner
                        path.Add((portalRight, rightIdx));
                        portalApex = portalRight;
                        int newApexIdx = rightIdx;
                        portalLeft = portalApex;
                        portalRight = portalApex;
                        leftIdx = newApexIdx;
                        rightIdx = newApexIdx;
                        i = newApexIdx;
                    }
                }
            }

            // Bind end to true goal
            if (path.Count > 1 && VEq(path[path.Count - 1].Pos, end))
                path[path.Count - 1] = (end, n - 1);
            else
                path.Add((end, n - 1));

            return path;
        }

        /// <summary>Moves a portal's endpoints toward each other so a path hugging it keeps
        /// <paramref name="radius"/> of clearance from its two bounding walls. Degenerates to a
        /// point when the gap is no wider than the agent.</summary>
        private static void Inset(ref Vector3 l, ref Vector3 r, float radius)
        {
            if (radius <= 0f)
                return;

            // Width is measured on the floor plane only, and the shift has no Z, so endpoint
            // heights are kept.
            var across = new Vector3(r.X - l.X, r.Y - l.Y, 0f);
            float width = across.Length();
            if (width < 0.001f)
                return;

            // Example with radius 20: a width of 30 (not more than 40) collapses to the midpoint;
            // a width of 100 moves each end 20 inward, leaving 60.
            if (width <= radius * 2f)
            {
                var mid = (l + r) * 0.5f;
                l = mid;
                r = mid;
                return;
            }

            var shift = (across / width) * radius;
            l = l + shift;
            r = r - shift;
        }

        /// <summary>Shared edge of two adjacent triangles. An exact 3D vertex match is tried first,
        /// then a match on the floor plane only (cells on inclined floors disagree in Z), then a
        /// geometric overlap of collinear edges.</summary>
        internal static bool SharedEdge(Triangle a, Triangle b, out Vector3 v0, out Vector3 v1)
        {
            // Order matters: the exact 3D match is preferred, and the looser tests are reached
            // only if it fails.
            return MatchEdge(a, b, xyOnly: false, out v0, out v1)
                || MatchEdge(a, b, xyOnly: true, out v0, out v1)
                || OverlapEdge(a, b, out v0, out v1);
        }

        /// <summary>Geometric fallback for the gaps <see cref="MatchEdge"/> can't bridge: finds the
        /// longest stretch of an edge of <paramref name="a"/> that overlaps a collinear edge of
        /// <paramref name="b"/> in the XY plane.</summary>
        private static bool OverlapEdge(Triangle a, Triangle b, out Vector3 v0, out Vector3 v1)
        {
            const float far = 2f;       // max perpendicular distance for edges to count as collinear
            const float minLen = 1f;    // a bare corner point is not a portal

            float Cross(Vector2 q, Vector3 v, Vector3 r) => q.X * (v.Y - r.Y) - q.Y * (v.X - r.X);
            float Along(Vector2 s, Vector3 v, Vector3 t) => s.X * (v.X - t.X) + s.Y * (v.Y - t.Y);

            v0 = v1 = default;
            // Starting at minLen means overlaps of 1 unit or less are never accepted.
            float best = minLen;
            for (int i = 0; i < 3; i++)
            {
                var pa = a[i];
                var pa1 = a[(i + 1) % 3];
                var dir = new Vector2(pa1.X - pa.X, pa1.Y - pa.Y);
                float len = dir.Length();
                if (len < minLen) continue;
                dir /= len;

                for (int k = 0; k < 3; k++)
                {
                    var pb = b[k];
                    var pb1 = b[(k + 1) % 3];
                    // Both endpoints of b's edge must lie within 2 units of the line through a's
                    // edge.
                    if (MathF.Abs(Cross(dir, pb, pa)) > far || MathF.Abs(Cross(dir, pb1, pa)) > far)
                        continue;

                    // b's endpoints on a's axis; clip a's edge to that interval and keep the best.
                    float t0 = Along(dir, pb, pa) / len;
                    float t1 = Along(dir, pb1, pa) / len;
                    float s = MathF.Max(0f, MathF.Min(t0, t1));
                    float e = MathF.Min(1f, MathF.Max(t0, t1));
                    float span = (e - s) * len;
                    if (span <= best) continue;
                    best = span;
                    v0 = Vector3.Lerp(pa, pa1, s);
                    v1 = Vector3.Lerp(pa, pa1, e);
                }
            }
            return best > minLen;
        }

        /// <param name="xyOnly">Match on the floor plane only, ignoring Z differences between
        /// cells at what is the same XY vertex.</param>
        private static bool MatchEdge(Triangle a, Triangle b, bool xyOnly, out Vector3 v0, out Vector3 v1)
        {
            v0 = v1 = default;
            int found = 0;
            // This mask stops one vertex of b from matching two vertices of a.
            int takenMask = 0; // vertices of b already matched
            for (int i = 0; i < 3 && found < 2; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    if ((takenMask & (1 << k)) != 0)
                        continue;
                    bool match = xyOnly ? VEqXY(a[i], b[k]) : VEq(a[i], b[k]);
                    if (!match)
                        continue;

                    takenMask |= 1 << k;
                    // Endpoints come from a, in a's vertex order.
                    if (found == 0) v0 = a[i]; else v1 = a[i];
                    found++;
                    break;
                }
            }
            return found >= 2;
        }

        /// <summary>
        /// Twice the signed XY area; the sign tells which side of a to b the point c lies on.
        /// </summary>
        private static float TriArea2(Vector3 a, Vector3 b, Vector3 c)
            => (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);

        private static float Cross2D(Vector3 u, Vector3 v) => u.X * v.Y - u.Y * v.X;

        private static bool VEq(Vector3 a, Vector3 b)
            => Vector3.DistanceSquared(a, b) < VertexMatchToleranceSq;

        private static bool VEqXY(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (dx * dx + dy * dy) < VertexMatchToleranceSq;
        }
    }
}
