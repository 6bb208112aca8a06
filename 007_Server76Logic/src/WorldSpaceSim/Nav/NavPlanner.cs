/*
 * Plans a footpath for an agent across a nav mesh split into cells. Plan finds the start and goal
 * triangles through the space's cells and runs a time-budgeted A* in a per-thread Worker, whose
 * dictionary and heap are cleared and reused on each call. It then passes the resulting triangle
 * chain to PathSmoother, using a raised movement-blocked test as the segment check. The search
 * expands in-cell edges, per-triangle step links and portals into loaded neighbour cells. Each
 * neighbour is filtered by agent size, headroom, climb slope and door state. When the goal is off
 * the mesh or the budget runs out, the node closest to the goal ends the chain, so callers still
 * get a partial path with Success false.
 */
using System.Diagnostics;
using System.Numerics;
using Server76.Logic.WorldSpaceSim.Entities;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.WorldSpaceSim.Space;

namespace Server76.Logic.WorldSpaceSim.Nav
{
    public static class NavPlanner
    {
        public const double DefaultBudgetMs = 4.0;

        public const double MaxBudgetMs = 16.0;

        private const double BudgetMsPerUnit = 0.004;

        /// <summary>
        /// Adds 0.004 ms per unit of distance to the 4 ms base, then clamps. For example, 1000
        /// units gives 8 ms, and 3000 units or more hits the 16 ms cap.
        /// </summary>
        public static double BudgetForDistance(float dist) =>
            Math.Clamp(DefaultBudgetMs + dist * BudgetMsPerUnit, DefaultBudgetMs, MaxBudgetMs);

        /// <summary>
        /// Rises up to this height, or up to the agent's JumpUp if that is larger, skip the slope
        /// test in Relax.
        /// </summary>
        private const float MaxStepUp = 64f;

        /// <summary>
        /// A rise steeper than twice its horizontal run is rejected once it exceeds the free
        /// step-up.
        /// </summary>
        private const float MaxClimbSlope = 2f;

        /// <summary>
        /// Tolerance for FindContainedTriangle on the goal; a goal outside it is searched as
        /// off-mesh.
        /// </summary>
        private const float GoalContainTolerance = 72f;

        /// <summary>
        /// Also scales the heuristic, so the estimate stays at or below the cost of a route made
        /// entirely of preferred triangles.
        /// </summary>
        private const float PreferredCost = 0.8f;

        /// <summary>
        /// Both ends of each smoothing segment are raised by this much before MovementBlocked is
        /// queried.
        /// </summary>
        private const float WalkProbeHeight = 40f;

        /// <summary>
        /// Each thread gets its own Worker, created lazily in Plan, so concurrent plans never share
        /// scratch buffers.
        /// </summary>
        [ThreadStatic]
        private static Worker? _worker;

        public struct PlanResult
        {
            /// <summary>
            /// True only when the goal lies on the mesh and the search reached its triangle.
            /// </summary>
            public bool Success;

            /// <summary>
            /// Set whenever the deadline passed, whether or not a partial chain was returned.
            /// </summary>
            public bool TimedOut;

            /// <summary>One triangle per visited node, start triangle first.</summary>
            public List<Server76.Common.Triangle> Chain;

            /// <summary>
            /// Never null; it is empty on failure, and in that case Chain stays null.
            /// </summary>
            public List<Vector3> Waypoints;
        }

        /// <summary>
        /// Plan a footpath on the hierarchical mesh. The A* runs over the in-cell edges, step links and
        /// <see cref="NavPortal"/> links, so it threads doorways and crosses cells without ever stitching
        /// the meshes together. Searches within a time budget but always returns the best path found so
        /// far, completing or not (the partial path is what lets an off-mesh goal degrade gracefully).
        /// <paramref name="budgetMs"/> defaults to <see cref="DefaultBudgetMs"/>;
        /// scale it with <see cref="BudgetForDistance"/> for long trips that would
        /// otherwise exhaust the budget early and drop the whole path.
        /// </summary>
        public static PlanResult Plan(SimSpace space, uint loc, Vector3 start, Vector3 goal, AgentProfile agent = default,
            double budgetMs = DefaultBudgetMs)
        {
            var result = new PlanResult { Waypoints = new List<Vector3>() };
            if (space == null)
                return result;

            // A missing cell, an empty nav graph or no triangle within 512 units of the start
            // returns the empty result.
            var startCell = space.CellAt(loc, start);
            var startNav = startCell?.Nav;
            if (startNav == null || startNav.Count == 0)
                return result;

            int startTri = startNav.FindTriangle(start, 512f);
            if (startTri < 0)
                return result;

            var goalCell = space.CellAt(loc, goal);
            var goalNav = goalCell?.Nav;
            int goalTri = -1;
            bool goalOnMesh = false;
            if (goalNav != null && goalNav.Count > 0)
            {
                // An off-mesh goal still gets searched: Worker aims at the raw position and
                // returns the closest partial chain.
                goalTri = goalNav.FindContainedTriangle(goal, GoalContainTolerance);
                goalOnMesh = goalTri >= 0;
            }

            var worker = _worker ??= new Worker();
            var (chain, success, timedOut) = worker.Search(
                startCell, startNav, startTri, goalCell, goalNav, goalTri, goal, goalOnMesh, agent, budgetMs);

            if (chain == null || chain.Count == 0)
            {
                result.Success = false;
                result.TimedOut = timedOut;
                return result;
            }

            // A path that did not reach an on-mesh goal is smoothed toward the last chain
            // triangle's center, not toward the goal itself.
            var searchGoal = success && goalOnMesh ? goal : chain[chain.Count - 1].Center;
            var lift = new Vector3(0, 0, WalkProbeHeight);
            var waypoints = PathSmoother.Smooth(chain, start, searchGoal,
                (a, b) => !space.MovementBlocked(loc, a + lift, b + lift), agent.Radius);
            result.Success = success && goalOnMesh;
            result.TimedOut = timedOut;
            result.Chain = chain;
            result.Waypoints = waypoints;
            return result;
        }

        /// <summary>Reusable A* scratch so repeated searches reuse their buffers.</summary>
        private sealed class Worker
        {
            /// <summary>
            /// One A* node. Parent is -1 for the start, and Closed marks a node as expanded.
            /// </summary>
            private struct Rec
            {
                public float G;
                public long Parent;
                public SimCell Cell;
                public NavGraph Nav;
                public int Tri;
                public bool Closed;
            }

            private readonly Dictionary<long, Rec> _rec = new Dictionary<long, Rec>();
            /// <summary>
            /// Binary min-heap ordered by f = G + heuristic. A node can appear more than once;
            /// stale entries are skipped when popped because their node is already closed.
            /// </summary>
            private readonly List<(float Prio, long H)> _heap = new List<(float, long)>();

            /// <summary>A node key: the cell's slot in the high bits, the triangle index in the low 21 bits.</summary>
            private static long Handle(SimCell c, int tri) => ((long)c.Slot << 21) | (uint)tri;

            /// <returns>(chain, reachedGoal, timedOut). <c>chain</c> is null if no progress was made past the start.</returns>
            public (List<Server76.Common.Triangle> chain, bool success, bool timedOut) Search(
                SimCell startCell, NavGraph startNav, int startTri,
                SimCell goalCell, NavGraph goalNav, int goalTri,
                Vector3 goalPos, bool goalOnMesh, AgentProfile agent, double budgetMs)
            {
                _rec.Clear();
                _heap.Clear();

                var canClimb = !agent.CanFly;
                var gateLarge = agent.IsLarge;
                var useHeadroom = !agent.CanFly && agent.Height > 0f;
                var freeStepUp = MathF.Max(MaxStepUp, agent.JumpUp);

                // long.MinValue stands for "no goal node"; every comparison with it is also
                // guarded by goalOnMesh.
                long goalH = goalOnMesh && goalCell != null ? Handle(goalCell, goalTri) : long.MinValue;
                var searchGoal = goalOnMesh ? goalNav.Centroid[goalTri] : goalPos;

                long startH = Handle(startCell, startTri);
                _rec[startH] = new Rec { G = 0f, Parent = -1, Cell = startCell, Nav = startNav, Tri = startTri };
                HeapPush(Heuristic(startNav.Centroid[startTri], searchGoal), startH);

                // Converts milliseconds to Stopwatch ticks. For example, 4 ms at a frequency of
                // 10,000,000 Hz is 40,000 ticks.
                long deadline = Stopwatch.GetTimestamp() + (long)(budgetMs * Stopwatch.Frequency / 1000.0);
                int probe = 0;
                bool timedOut = false;

                // The closest node is measured by squared centroid distance to the raw goal
                // position, even when the heuristic targets the goal centroid.
                long bestPartial = startH;
                float bestPartialSq = Vector3.DistanceSquared(startNav.Centroid[startTri], goalPos);

                // Start and goal share a triangle, so a one-triangle chain is returned without
                // searching.
                if (goalOnMesh && startH == goalH)
                    return (new List<Server76.Common.Triangle> { startNav.Source[startTri] }, true, false);

                while (_heap.Count > 0)
                {
                    // The clock is read only once every 256 pops, so the deadline can be overshot
                    // by up to that many expansions.
                    if (++probe >= 256)
                    {
                        probe = 0;
                        if (Stopwatch.GetTimestamp() > deadline)
                        {
                            timedOut = true;
                            break;
                        }
                    }

                    long curH = HeapPop();
                    // A null ref cannot normally occur; closed nodes are the stale duplicates left
                    // in the heap by Relax.
                    ref Rec cur = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(_rec, curH);
                    if (System.Runtime.CompilerServices.Unsafe.IsNullRef(ref cur) || cur.Closed)
                        continue;
                    cur.Closed = true;

                    if (goalOnMesh && curH == goalH)
                        return (Reconstruct(curH), true, false);

                    // Copy the node out before relaxing: adding entries may rehash the dictionary and
                    // invalidate the ref.
                    var curCell = cur.Cell;
                    var curNav = cur.Nav;
                    int curTri = cur.Tri;
                    float curG = cur.G;
                    // A triangle index past the graph's count is skipped rather than indexed.
                    if (curTri >= curNav.Count)
                        continue;
                    var curC = curNav.Centroid[curTri];
                    // Adj and EdgeFlags hold three entries per triangle, one for each edge.
                    int o = curTri * 3;

                    // In-cell edges.
                    for (int e = 0; e < 3; e++)
                    {
                        int nb = curNav.Adj[o + e];
                        // Adjacency entries that are not passable in-cell links are not followed here.
                        if (nb < 0 || (curNav.EdgeFlags[o + e] & (byte)NavGraph.EdgeBits.Passable) == 0)
                            continue;
                        Relax(curH, curG, curC, curCell, curNav, nb, goalPos, searchGoal,
                            agent, canClimb, gateLarge, useHeadroom, freeStepUp, ref bestPartial, ref bestPartialSq);
                    }

                    // Graph-owned jumps and drops between co-navigable triangles in this cell.
                    var links = curNav.StepLinksFor(curTri);
                    if (links != null)
                    {
                        foreach (var nb in links)
                            Relax(curH, curG, curC, curCell, curNav, nb, goalPos, searchGoal,
                                agent, canClimb, gateLarge, useHeadroom, freeStepUp, ref bestPartial, ref bestPartialSq);
                    }

                    // Portal hops to the neighbouring cell.
                    var portals = curCell.PortalsFor(curTri);
                    if (portals != null)
                    {
                        foreach (var p in portals)
                        {
                            // Portals into cells that are unloaded or have a negative slot are not
                            // followed.
                            if (p.Cell.IsLoaded && p.Cell.Slot >= 0)
                                Relax(curH, curG, curC, p.Cell, p.Cell.Nav, p.Tri, goalPos, searchGoal,
                                    agent, canClimb, gateLarge, useHeadroom, freeStepUp, ref bestPartial, ref bestPartialSq);
                        }
                    }
                }

                // Nothing got closer to the goal than the start, so no chain is returned.
                if (startH == bestPartial)
                    return (null, false, timedOut);

                return (Reconstruct(bestPartial), false, timedOut);
            }

            /// <summary>
            /// Scores the step from the current node to the neighbour triangle nb in nbCell. It
            /// rejects the step when the neighbour is closed, large-creature-only for a large
            /// agent, too low for the agent's height, too steep, or a closed door the agent cannot
            /// open. On a new or cheaper G it rewrites the record, pushes the node and updates the
            /// closest partial.
            /// </summary>
            private void Relax(long parentHandle, float curG, Vector3 curC, SimCell nbCell, NavGraph nav, int nb,
                Vector3 goalPos, Vector3 searchGoal, AgentProfile agent, bool gateClimb, bool gateLarge,
                bool useHeadroom, float freeStepUp, ref long bestPartial, ref float bestPartialSq)
            {
                if (nav == null || nb < 0 || nb >= nav.Count)
                    return;

                // Keyed by the neighbour's cell, not ours.
                var h = Handle(nbCell, nb);
                bool got = _rec.TryGetValue(h, out var existingRef);
                if (got && existingRef.Closed)
                    return;

                var src = nav.Source[nb];
                if (gateLarge && (src.Flags & Server76.Common.TriFlags.LargeCreatureOnly) != 0)
                    return;

                if (useHeadroom && nav.Headroom != null && nav.Headroom[nb] < agent.Height)
                    return;

                var nbC = nav.Centroid[nb];
                var stepZ = nbC - curC;
                // Only genuinely vertical moves need a gate. A gentle ground slope always passes.
                if (gateClimb && stepZ.Z > freeStepUp)
                {
                    // For example, with freeStepUp at 64, a rise of 100 over a flat run of 40 is
                    // rejected (100 > 80), while the same rise over a run of 60 passes (100 <
                    // 120).
                    float flat = MathF.Sqrt(stepZ.X * stepZ.X + stepZ.Y * stepZ.Y);
                    if (stepZ.Z > flat * MaxClimbSlope)
                        return;
                }

                if ((src.Flags & Server76.Common.TriFlags.OpenableDoor) != 0 && !agent.CanOpenDoors
                    && !nbCell.IsDoorOpen(src))
                    return;

                // The step cost is the 3D distance between centroids, scaled by 0.8 on
                // monster-preferred triangles.
                float g = stepZ.Length();
                if ((src.Flags & Server76.Common.TriFlags.MonsterPreferred) != 0)
                    g *= PreferredCost;

                float newG = curG + g;
                // Overwriting leaves the old heap entry in place; the cheaper entry pops first and
                // closes the node, so the old one is skipped later.
                if (!got || newG < existingRef.G)
                {
                    _rec[h] = new Rec { G = newG, Parent = parentHandle, Cell = nbCell, Nav = nav, Tri = nb };
                    HeapPush(newG + Heuristic(nbC, searchGoal), h);

                    // The closest partial changes only when a node gets a new or improved record.
                    float distSq = Vector3.DistanceSquared(nbC, goalPos);
                    if (distSq < bestPartialSq)
                    {
                        bestPartialSq = distSq;
                        bestPartial = h;
                    }
                }
            }

            /// <summary>
            /// Walks Parent links back to -1, then reverses the list so the start triangle comes
            /// first.
            /// </summary>
            private List<Server76.Common.Triangle> Reconstruct(long goalHandle)
            {
                var list = new List<Server76.Common.Triangle>();
                long curH = goalHandle;

                while (curH != -1 && _rec.TryGetValue(curH, out var node))
                {
                    if (node.Tri < node.Nav.Count)
                        list.Add(node.Nav.Source[node.Tri]);
                    curH = node.Parent;
                }

                list.Reverse();
                return list;
            }

            private static float Heuristic(Vector3 a, Vector3 b) => PreferredCost * Vector3.Distance(a, b);

            /// <summary>
            /// Appends the entry, then sifts it up by swapping with parent (i - 1) / 2 while the
            /// parent's priority is higher.
            /// </summary>
            private void HeapPush(float prio, long handle)
            {
                _heap.Add((prio, handle));
                int i = _heap.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) >> 1;
                    if (_heap[parent].Prio <= _heap[i].Prio)
                        break;
                    (_heap[parent], _heap[i]) = (_heap[i], _heap[parent]);
                    i = parent;
                }
            }

            /// <summary>
            /// The heap must not be empty. The last entry moves to the root and sifts down toward
            /// the smaller child.
            /// </summary>
            private long HeapPop()
            {
                long root = _heap[0].H;
                int last = _heap.Count - 1;
                _heap[0] = _heap[last];
                _heap.RemoveAt(last);

                int i = 0;
                int n = _heap.Count;
                while (true)
                {
                    int left = (i << 1) + 1;
                    int right = left + 1;
                    int min = i;
                    if (left < n && _heap[left].Prio < _heap[min].Prio)
                        min = left;
                    if (right < n && _heap[right].Prio < _heap[min].Prio)
                        min = right;
                    if (min == i)
                        break;
                    (_heap[min], _heap[i]) = (_heap[i], _heap[min]);
                    i = min;
                }
                return root;
            }
        }
    }
}
