using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers.Cells;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.WorldSpaceSim.Nav;

namespace Server76.Logic.WorldSpaceSim.Space
{
    // -----------------------------------------------------------------
    // World query service.
    //
    // SimSpace owns the world model: the map of resident SimCells and the queries that run
    // against it. Every lookup keys cells under the canonical CellGrid of their section
    // (exterior: CellSpaceHelper.ToCell of their position; interior: CellGrid.zero).
    // -----------------------------------------------------------------
    public sealed class SimSpace : IDisposable
    {
        private ESMDataService _esm;
        int _slotCounter;

        /// <summary>
        /// Fetched from the service host on first use when the constructor was given null.
        /// </summary>
        private ESMDataService Esm => _esm ??= ServiceHost.GetService<ESMDataService>(true, false);

        // Background builder: drains _buildQueue for the lifetime of this instance.
        private readonly Thread _buildThread;
        private volatile bool _disposed;

        // ---- Bumped whenever a cell becomes resident, is evicted or has its nav rebuilt. Lets an
        //      observer detect that it must re-request data that was previously None.
        public int Generation => Volatile.Read(ref _generation);
        int _generation;

        // ---- One lock-free map holds every resident cell. Interior cells are keyed
        //      (locationId, CellGrid.zero) so two different interiors cannot share a key.
        private readonly ConcurrentDictionary<(uint locationId, CellGrid gridId), SimCell> _cells = new();
        private readonly ConcurrentDictionary<uint, uint> _instanceToInterior = new();

        // ---- The exterior adjacency stitch is a non-local multi-step mutation and stays
        //      serialised, but its surface (ResolveLocation / IsReady / CellAt and every World
        //      query) is lock-free.
        private readonly object _topologyLock = new();
        private readonly Stack<int>            _freeSlots = new Stack<int>();

        public SimSpace(ESMDataService esm)
        {
            _esm = esm;

            // As a background thread it does not keep the process alive; it runs at below-normal
            // priority.
            _buildThread = new Thread(ProcessBuilds) { IsBackground = true,
                Name = "SimGeometryBuilder", Priority = ThreadPriority.BelowNormal };
            _buildThread.Start();
        }

        // ---- Pending cell builds, keyed as in LoadCell so IsReady/CellAt agree a queued cell
        //      is not yet resident.
        private readonly BlockingCollection<(uint locationId, CellGrid grid, Cell cellReference)> _buildQueue = new();
        private readonly ConcurrentDictionary<(uint, CellGrid), byte> _building = new();

        // ---- Server-authoritative built-object overlays. Keyed like IsReady/CellAt so an
        //      object is registered under the same cell its position resolves to. Each entry holds
        //      one object's world-space triangles; its walkable surfaces are derived from them
        //      whenever the cell's nav mesh is rebuilt.
        private readonly ConcurrentDictionary<(uint, CellGrid), ConcurrentDictionary<uint, Triangle[]>> _builtObjects = new();
        // Cells whose nav mesh needs re-synthesis after built-object edits accumulate, so a bulk
        // placement pass coalesces into one nav rebuild per cell instead of one per object. A set
        // (value unused): ConcurrentDictionary has no concurrent-set type.
        private readonly ConcurrentDictionary<(uint, CellGrid), byte> _navDirty = new();

        // Built doors that are currently open; their collision is withheld from the cell.
        private readonly ConcurrentDictionary<uint, byte> _openBuiltDoors = new();

        public void AddInstancedMapping(uint instanceId, uint parentCell)
            => _instanceToInterior[instanceId] = parentCell;

        public void RemoveInstancedMapping(uint instanceId)
            => _instanceToInterior.TryRemove(instanceId, out _);

        /// <summary>
        /// Resolution is one level deep: an unmapped id, including a parent, comes back unchanged.
        /// </summary>
        public uint ResolveLocation(uint locationId)
            => _instanceToInterior.TryGetValue(locationId, out var parent) ? parent : locationId;

        /// <summary>
        /// Exactly one location id counts as exterior; every other id is an interior keyed by
        /// CellGrid.zero.
        /// </summary>
        private static bool IsExterior(uint locationId) => locationId == WorldStateService.Appalachia;

        // ==============================================================
        // Residency: resolve the cell, remap an instanced id to its parent
        // interior and key it by CellGrid.zero.
        // ==============================================================

        /// <summary>Stream a cell resident, either queued for the background builder or built
        /// inline when <paramref name="blocking"/> is set.</summary>
        public void LoadCell(uint locationId, CellGrid cellGrid, Cell cellReference, bool blocking = false)
        {
            // Interiors are keyed (resolvedParent, CellGrid.zero) so two different
            // interiors cannot share a key. Exteriors keep their section CellGrid.
            var resolvedLocationId = IsExterior(locationId) ? locationId : ResolveLocation(locationId);
            // Only interior ids are remapped through the instance map; exterior grids keep their
            // section CellGrid.
            var resolvedGrid = IsExterior(locationId) ? cellGrid : CellGrid.zero;
            if (blocking) EnsureBuilt(resolvedLocationId, resolvedGrid, cellReference);
            else RequestBuild(resolvedLocationId, resolvedGrid, cellReference);
        }

        public void UnloadCell(uint locationId, CellGrid cellGrid)
        {
            var resolvedLocationId = IsExterior(locationId) ? locationId : ResolveLocation(locationId);
            var resolvedGrid = IsExterior(locationId) ? cellGrid : CellGrid.zero;

            // Only a resident cell is evicted. A key still queued or building is not touched here;
            // its result is dropped in Publish only if its Cell reports Unloaded.
            if (_cells.TryRemove((resolvedLocationId, resolvedGrid), out var evicted))
            {
                // Free the snapshot slot and unstitch only if this cell is actually resident,
                // so Resident cells keep a stable slot and a failed lookup cannot free one.
                OnCellEvicted(evicted);
                // Observers comparing Generation learn that a cell has left.
                Interlocked.Increment(ref _generation);
            }
        }

        /// <summary>
        /// Inserts a freshly built cell, first applying the built-object overlays registered under
        /// its key. Exterior cells are keyed by their <see cref="CellGrid"/>, interiors by CellGrid.zero.
        /// </summary>
        private void AddResident((uint locationId, CellGrid gridId) key, SimCell cell)
        {
            if (_builtObjects.TryGetValue(key, out var built))
            {
                // Doors recorded as open stay out of collision, even when the cell is built after
                // they were opened.
                foreach (var (objectId, triangles) in built)
                    if (!_openBuiltDoors.ContainsKey(objectId))
                        cell.Collision.AddOverlayGroup(objectId, triangles);
                var overlay = SynthesizeNav(built);
                if (overlay.Count > 0)
                    cell.RebuildNav(overlay);
            }
            // Overlays are applied before TryAdd, so once the cell is in the map its built objects
            // and nav are already in place. When the key is already taken, this build is dropped
            // without a slot, stitching or a generation bump.
            if (!_cells.TryAdd(key, cell)) return;   // residency is exclusive per key

            OnCellResident(cell);
            Interlocked.Increment(ref _generation);
        }

        /// <summary>
        /// Drop a cell into residency without building its geometry, keyed like <see cref="LoadCell"/>.
        /// </summary>
        internal void InjectCell(SimCell cell)
        {
            var key = (cell.LocationId, cell.IsExterior ? cell.Grid : CellGrid.zero);
            AddResident(key, cell);
        }

        private void OnCellResident(SimCell cell)
        {
            cell.Slot = AllocSlot();
            if (!cell.IsExterior) return;
            lock (_topologyLock) Stitch(cell);
        }

        private void OnCellEvicted(SimCell cell)
        {
            // The cell is already out of _cells, so no neighbour's Stitch can link to it again.
            // Unstitch removes the links that still point at it before its slot is reused.
            if (cell.IsExterior) { lock (_topologyLock) Unstitch(cell); }
            if (cell.Slot >= 0) { FreeSlot(cell.Slot); cell.Slot = -1; }
            cell.IsLoaded = false;
        }

        // ---- stable mirror slots (a cell keeps its slot for its whole residency)
        private int AllocSlot()
        {
            // Freed slots are reused last-in first-out, and the counter only grows when none are
            // free. Slot numbers therefore stay below the peak count of resident cells. Example:
            // with 0, 1 and 2 taken and 1 freed, the next cell gets 1.
            lock (_freeSlots)
                return _freeSlots.Count > 0 ? _freeSlots.Pop() : _slotCounter++;
        }

        private void FreeSlot(int s) { lock (_freeSlots) _freeSlots.Push(s); }

        // ==============================================================
        // Portal graph stitching across orthogonal exterior grid neighbours.
        //
        // Each resident exterior cell's PortalMap holds, per local triangle, the links into
        // its neighbours. Stitch adds both halves of every link between a cell and its
        // loaded neighbours; Unstitch removes every link that points at the cell.
        // ==============================================================

        private static IEnumerable<CellGrid> Orthogonal(CellGrid g)
        {
            yield return new CellGrid(g.X + 1, g.Y);
            yield return new CellGrid(g.X - 1, g.Y);
            yield return new CellGrid(g.X, g.Y + 1);
            yield return new CellGrid(g.X, g.Y - 1);
        }

        // ---- called under _topologyLock
        private void Stitch(SimCell cell)
        {
            // This cell's new portals, indexed by its own local triangle
            var mine = new Dictionary<int, List<NavPortal>>();

            foreach (var gid in Orthogonal(cell.Grid))
            {
                if (!_cells.TryGetValue((cell.LocationId, gid), out var other)) continue;
                // A neighbour that is not marked loaded, or has no nav, gets no links from this
                // pass.
                if (!other.IsLoaded || ReferenceEquals(other, cell)) continue;
                if (cell.Nav == null || other.Nav == null) continue;

                // Links are (index in this cell, index in the neighbour). The HashSet collapses a
                // link that is found both as authored and as a border match.
                var portals = AuthoredPortals(cell.Nav, other.Nav);

                // Union in the canonical border matches for this pair.
                portals.UnionWith(MatchBorders(cell.Nav, other.Nav));

                if (portals.Count == 0) continue;

                // Record each link in both directions from the same set, so the two cells agree.
                foreach (var (l, o) in portals)
                {
                    Bucket(mine, l).Add(new NavPortal(other, o));
                }

                // The neighbour's map is copied, extended and swapped in whole, never edited in
                // place. Lock-free readers therefore see either the old links or the new ones,
                // never a half-written list.
                var theirs = Thaw(other.PortalMap);
                foreach (var (l, o) in portals)
                {
                    Bucket(theirs, o).Add(new NavPortal(cell, l));
                }
                other.PortalMap = Freeze(theirs);
            }

            // This replaces the cell's whole map, so any links it held before are dropped. A cell
            // with no neighbour links gets null rather than an empty map.
            cell.PortalMap = mine.Count > 0 ? Freeze(mine) : null;
        }

        private void Unstitch(SimCell cell)
        {
            foreach (var gid in Orthogonal(cell.Grid))
            {
                if (!_cells.TryGetValue((cell.LocationId, gid), out var other)) continue;
                if (!other.IsLoaded || other.PortalMap == null) continue;

                var theirs = Thaw(other.PortalMap);
                bool changed = false;
                // The keys are copied first because removing an emptied bucket while enumerating
                // the dictionary would throw.
                foreach (var k in new List<int>(theirs.Keys))
                {
                    var list = theirs[k];
                    if (list.RemoveAll(p => ReferenceEquals(p.Cell, cell)) > 0)
                    {
                        changed = true;
                        if (list.Count == 0) theirs.Remove(k);
                    }
                }
                // The map is written back only when something changed. A map left empty becomes
                // null, matching what Stitch leaves for a cell with no links.
                if (changed) other.PortalMap = theirs.Count > 0 ? Freeze(theirs) : null;
            }
            cell.PortalMap = null;
        }

        /// <summary>
        /// Authored portal links between two cells across their shared seam.
        ///
        /// <para>Every authored portal of either cell whose destination resolves to a local index in
        /// the other cell becomes a link (indexA, indexB); each link is returned once, independent of
        /// which cell authors it.</para>
        /// </summary>
        internal static HashSet<(int, int)> AuthoredPortals(NavGraph a, NavGraph b)
        {
            var links = new HashSet<(int, int)>();

            foreach (var (l, dest, dl) in a.Portals)
            {
                int o = b.LocalIndex(dest, dl);
                if (o >= 0) links.Add((l, o));
            }

            foreach (var (o, dest, dl) in b.Portals)
            {
                int l = a.LocalIndex(dest, dl);
                if (l >= 0) links.Add((l, o));
            }

            return links;
        }

        /// <summary>
        /// Match the two cells' canonical borders by key: the smaller border is walked and each
        /// key is looked up in the other, and every shared key yields a link (indexA, indexB).
        /// </summary>
        private static List<(int, int)> MatchBorders(NavGraph a, NavGraph b)
        {
            var links = new List<(int, int)>();

            // The smaller border is walked to save lookups, but the tuple is flipped back so every
            // link is still (index in a, index in b). When counts are equal, a's border is walked.
            // Example: a with 3 entries and b with 10 costs 3 lookups.
            bool aIsEastWest = a.Border.Count <= b.Border.Count;
            var ew = aIsEastWest ? a.Border : b.Border;
            var ns = aIsEastWest ? b.Border : a.Border;

            foreach (var kv in ew)
            {
                if (ns.TryGetValue(kv.Key, out int other))
                    links.Add(aIsEastWest ? (kv.Value, other) : (other, kv.Value));
            }
            return links;
        }

        private static List<NavPortal> Bucket(Dictionary<int, List<NavPortal>> map, int tri)
        {
            if (!map.TryGetValue(tri, out var list)) map[tri] = list = new List<NavPortal>();
            return list;
        }

        private static Dictionary<int, List<NavPortal>> Thaw(Dictionary<int, NavPortal[]> frozen)
        {
            var dict = new Dictionary<int, List<NavPortal>>();
            if (frozen != null)
                foreach (var kv in frozen)
                    dict[kv.Key] = new List<NavPortal>(kv.Value);
            return dict;
        }

        private static Dictionary<int, NavPortal[]> Freeze(Dictionary<int, List<NavPortal>> m)
        {
            var dict = new Dictionary<int, NavPortal[]>(m.Count);
            foreach (var kv in m) dict[kv.Key] = kv.Value.ToArray();
            return dict;
        }

        // ==============================================================
        // Query surface: every query resolves against the lock-free map at this
        // instant; none of this takes a lock.
        // ==============================================================

        public bool IsReady(uint locationId, Vector3 position)
        {
            // A queued or building cell is not yet in _cells, so this stays false until Publish
            // lands it.
            locationId = ResolveLocation(locationId);
            var grid = IsExterior(locationId) ? CellSpaceHelper.ToCell(position) : CellGrid.zero;
            return _cells.TryGetValue((locationId, grid), out var cell) && cell.IsLoaded;
        }

        // Queues a background build unless the cell is already resident or building; in that case
        // the reference's object list is released straight away.
        private void RequestBuild(uint locationId, CellGrid grid, Cell cellReference)
        {
            var key = (locationId, grid);
            // TryAdd on _building is the claim. Only the caller that wins it enqueues, so a key is
            // queued at most once while it is in flight.
            if (_cells.ContainsKey(key) || !_building.TryAdd(key, 0))
            {
                if (cellReference != null) cellReference.ObjectReferences = null;
                return;
            }
            _buildQueue.Add((locationId, grid, cellReference));
        }

        /// <summary>
        /// Builds <paramref name="cellReference"/>'s record inline unless one is already resident
        /// or in flight, otherwise blocks until the background builder has finished it. Like
        /// <see cref="RequestBuild"/> but waits for the result.
        /// </summary>
        public void EnsureBuilt(uint locationId, CellGrid grid, Cell cellReference)
        {
            var key = (locationId, grid);
            if (_cells.ContainsKey(key)) { if (cellReference != null) cellReference.ObjectReferences = null; return; }
            // The build runs on the caller's thread. While this call holds the claim, RequestBuild
            // will not queue the same key.
            if (_building.TryAdd(key, 0))
            {
                // A failed inline build is only logged. The finally releases the claim and the
                // cell stays absent.
                try
                {
                    var built = GeometrySource.Build(locationId, grid, Esm, cellReference);
                    Publish(key, built, cellReference);
                }
                catch (Exception e) { Logging.Write(LogLevel.Error, "SimSpace: blocking build failed for {0} {1}: {2}", locationId.ToHex(), grid, e); }
                finally { _building.TryRemove(key, out _); }
                return;
            }

            // A background build owns this key; wait for it to finish.
            while (!_cells.ContainsKey(key) && _building.ContainsKey(key)) Thread.Sleep(2);
            // The loop above polls every 2 ms until the cell is resident or the builder releases
            // the key. A failed or discarded build also releases the key, so the cell may still be
            // absent here.
            if (cellReference != null) cellReference.ObjectReferences = null;
        }

        // ---- The single build consumer. It blocks on the queue for the instance's whole
        //      lifetime, so it drains as items arrive, and Publish lands each build.
        private void ProcessBuilds()
        {
            foreach (var (locationId, grid, cellReference) in _buildQueue.GetConsumingEnumerable())
            {
                try
                {
                    if (cellReference != null && cellReference.Unloaded) // never build already-dead geometry
                    {
                        Logging.Write(LogLevel.Verbose, "SimSpace: skipping queued build for {0} {1} - cell unloaded before it started", locationId.ToHex(), grid);
                        // A continue inside try still runs the finally below, so a skipped item
                        // also releases its _building claim.
                        continue;
                    }
                    var built = GeometrySource.Build(locationId, grid, Esm, cellReference);
                    Publish((locationId, grid), built, cellReference);
                }
                catch (Exception e) { Logging.Write(LogLevel.Error, "SimSpace: build failed for {0} {1}: {2}", locationId.ToHex(), grid, e); }
                finally { _building.TryRemove((locationId, grid), out _); }
            }
        }

        private void Publish((uint locationId, CellGrid gridId) key, SimCell built, Cell owner)
        {
            // Not needed past this point either, and a discarded build must not
            // retain the ObjectReference set it captured.
            if (owner != null) owner.ObjectReferences = null;

            // A deactivation can land while the record builds. A build whose owning cell
            // has since unloaded is discarded, so it can never be stitched against by a
            // neighbour and then left behind.
            //
            // Injected cells bypass Publish.
            if (owner != null && owner.Unloaded)
            {
                Logging.Write(LogLevel.Verbose,
                    "SimSpace: discarding geometry for {0} {1} - owning cell unloaded during the build", key.locationId.ToHex(), key.gridId);
                return;
            }

            AddResident(key, built);
        }

        public SimCell CellAt(uint locationId, Vector3 position)
        {
            locationId = ResolveLocation(locationId);
            var grid = IsExterior(locationId) ? CellSpaceHelper.ToCell(position) : CellGrid.zero;
            return _cells.TryGetValue((locationId, grid), out var cell) && cell.IsLoaded ? cell : null;
        }

        /// <summary>The resident cell held under the canonical-grid key.</summary>
        public SimCell CellAtGrid(uint locationId, CellGrid grid)
        {
            var resolved = ResolveLocation(locationId);
            return _cells.TryGetValue((resolved, IsExterior(resolved) ? grid : CellGrid.zero), out var cell) && cell.IsLoaded ? cell : null;
        }

        /// <summary>Resident cells.</summary>
        public IEnumerable<SimCell> LoadedCells => _cells.Values.Where(c => c.IsLoaded);

        /// <summary>
        /// Resident cells within <paramref name="radius"/> of <paramref name="position"/>.
        /// An interior is a single cell (its location root); exterior cells are those in the
        /// square of grid cells that covers the radius around the position's cell.
        /// </summary>
        public IEnumerable<SimCell> CellsInRadius(uint locationId, Vector3 position, float radius)
        {
            locationId = ResolveLocation(locationId);

            if (!IsExterior(locationId))
            {
                // An interior ignores the radius and yields at most its single cell.
                if (_cells.TryGetValue((locationId, CellGrid.zero), out var interior) && interior.IsLoaded)
                    yield return interior;
                yield break;
            }

            // The radius is counted in steps of 4096 and rounded up. 5000 gives 2, a 5 by 5 block
            // of 25 cells; 0 gives only the centre cell. A radius at or below -4096 gives a
            // negative count and no cells.
            int cellRadius = (int)MathF.Ceiling(radius / 4096f);
            var center = CellSpaceHelper.ToCell(position);

            for (int dx = -cellRadius; dx <= cellRadius; dx++)
            {
                for (int dy = -cellRadius; dy <= cellRadius; dy++)
                {
                    var grid = new CellGrid(center.X + dx, center.Y + dy);
                    if (_cells.TryGetValue((locationId, grid), out var cell) && cell.IsLoaded)
                        yield return cell;
                }
            }
        }

        public bool LineOfSight(uint locationId, Vector3 a, Vector3 b)
        {
            locationId = ResolveLocation(locationId);

            if (!IsExterior(locationId))
            {
                var cell = CellAtGrid(locationId, CellGrid.zero);
                return cell != null && cell.LineOfSight(a, b);
            }

            bool anyLoaded = false;
            foreach (var gid in GetCellsAlongLine(a, b))
            {
                // Fail-closed: an unloaded cell anywhere on the path counts as blocked sight.
                if (!_cells.TryGetValue((locationId, gid), out var cell) || !cell.IsLoaded) return false;
                anyLoaded = true;
                if (!cell.LineOfSight(a, b)) return false;
            }
            return anyLoaded;
        }

        /// <summary>
        /// The name of the first wall between <paramref name="a"/> and <paramref name="b"/>, or
        /// "clear". Walks the same swept cells as <see cref="LineOfSight"/> and stops at the first
        /// blocking one.
        /// </summary>
        public string LineOfSightBlocker(uint locationId, Vector3 a, Vector3 b)
        {
            locationId = ResolveLocation(locationId);

            if (!IsExterior(locationId))
                return CellAtGrid(locationId, CellGrid.zero)?.LineOfSightBlocker(a, b) ?? "unloaded";

            foreach (var gid in GetCellsAlongLine(a, b))
            {
                if (!_cells.TryGetValue((locationId, gid), out var cell) || !cell.IsLoaded)
                    return $"unloaded:{gid.X},{gid.Y}";          // fail-closed, as LineOfSight does
                var blocker = cell.LineOfSightBlocker(a, b);
                if (blocker != "clear") return blocker;          // first wall wins
            }
            return "clear";
        }

        public bool MovementBlocked(uint locationId, Vector3 a, Vector3 b)
        {
            locationId = ResolveLocation(locationId);

            if (!IsExterior(locationId))
            {
                var cell = CellAtGrid(locationId, CellGrid.zero);
                return cell != null && cell.MovementBlocked(a, b);
            }

            foreach (var gid in GetCellsAlongLine(a, b))
            {
                // Unlike LineOfSight, an unloaded cell does not block movement; only loaded cells
                // can report a block.
                if (_cells.TryGetValue((locationId, gid), out var cell) && cell.IsLoaded
                    && cell.MovementBlocked(a, b))
                    return true;
            }
            return false;
        }

        public RayHit Raycast(uint locationId, Vector3 from, Vector3 dir, float maxRange)
        {
            locationId = ResolveLocation(locationId);

            float len = dir.Length();
            // A near-zero direction cannot be normalised, so it returns a miss at full range.
            if (len < 1e-6f) return RayHit.Miss(maxRange);

            var nd = dir / len;
            var to = from + nd * maxRange;

            var best = RayHit.Miss(maxRange);
            float bestDist = maxRange;

            if (!IsExterior(locationId))
            {
                var interior = CellAtGrid(locationId, CellGrid.zero);
                return interior?.Raycast(from, nd, maxRange) ?? RayHit.Miss(maxRange);
            }

            foreach (var gid in GetCellsAlongLine(from, to))
            {
                // Unloaded cells are skipped, so a ray passes through them as a miss.
                if (!_cells.TryGetValue((locationId, gid), out var cell) || !cell.IsLoaded) continue;
                // Passing the best distance so far lets a later cell report only a nearer hit. The
                // nearest hit across all cells wins whatever the visiting order.
                var hit = cell.Raycast(from, nd, bestDist);
                if (hit.Hit && hit.Distance < bestDist)
                {
                    best = hit;
                    bestDist = hit.Distance;
                }
            }

            return best;
        }

        // Height/WalkHeight/CeilingDistance resolve only against a resident cell and never borrow
        // another one on a miss; a miss falls back to the position's own Z (or the probe limit).
        public float Height(uint locationId, Vector3 position)
        {
            var cell = CellAt(locationId, position);
            if (cell != null) return cell.Height(position);

            // Exterior miss: sample the terrain height field.
            var grid = CellSpaceHelper.ToCell(position);
            // The grid is used only on this exterior path. An interior miss returns the position's
            // own Z.
            if (IsExterior(ResolveLocation(locationId))
                && TerrainProvider.Instance.TrySampleHeight(grid.X, grid.Y, position.X, position.Y, out var z))
                return z;

            return position.Z;
        }

        public float WalkHeight(uint locationId, Vector3 position, float maxStepUp) =>
            CellAt(locationId, position)?.WalkHeight(position, maxStepUp) ?? position.Z;

        public float CeilingDistance(uint locationId, Vector3 position, float maxProbe) =>
            CellAt(locationId, position)?.CeilingDistance(position, maxProbe) ?? maxProbe;

        /// <summary>
        /// The key a built object is registered under: the same resolution IsReady/CellAt use, so the
        /// cell whose collision &amp; nav receive it is exactly the cell that resolves at its position.
        /// </summary>
        private (uint locationId, CellGrid gridId) BuiltKey(uint locationId, Vector3 position)
        {
            var resolved = ResolveLocation(locationId);
            return (resolved, IsExterior(resolved) ? CellSpaceHelper.ToCell(position) : CellGrid.zero);
        }

        /// <summary>
        /// Registers a server-authoritative built object's world-space triangles under the cell that
        /// resolves at its position; if that cell is resident its collision receives them at once and
        /// its nav mesh is marked for re-synthesis.
        /// </summary>
        public void AddBuiltObject(uint locationId, Vector3 position, uint entityId, Triangle[] triangles)
        {
            if (triangles == null || triangles.Length == 0) return;

            var key = BuiltKey(locationId, position);
            var built = _builtObjects.GetOrAdd(key, _ => new());
            // A later call with the same entityId replaces the stored triangles. When the cell is
            // not resident they wait here, and AddResident applies them once it is.
            built[entityId] = triangles;

            if (_cells.TryGetValue(key, out var cell) && cell.IsLoaded)
            {
                cell.Collision.AddOverlayGroup(entityId, triangles);
                // Nav is not rebuilt here; it waits for FlushDirtyNav, so many placements cost one
                // rebuild per cell.
                MarkNavDirty(key);
            }
        }

        public void RemoveBuiltObject(uint locationId, Vector3 position, uint entityId)
        {
            // The position must resolve to the same key as when the object was added, or the
            // record is not found.
            var key = BuiltKey(locationId, position);

            bool had = false;
            if (_builtObjects.TryGetValue(key, out var built))
            {
                had = built.TryRemove(entityId, out _);
                _openBuiltDoors.TryRemove(entityId, out _);      // door state follows the record
                // An empty per-cell map is dropped, so AddResident and RebuildResidentNav see no
                // entry rather than an empty one.
                if (built.IsEmpty) _builtObjects.TryRemove(key, out _);
            }
            if (_cells.TryGetValue(key, out var cell) && cell.IsLoaded)
            {
                cell.Collision.RemoveOverlayGroup(entityId);     // no-op when the id was never overlay'd
                if (had) MarkNavDirty(key);
            }
        }

        private void MarkNavDirty((uint locationId, CellGrid gridId) key) => _navDirty[key] = 0;

        /// <summary>
        /// Re-synthesises the nav mesh of every resident, dirty cell, once per cell rather than
        /// once per edited object.
        /// </summary>
        public void FlushDirtyNav()
        {
            if (_navDirty.IsEmpty) return;

            // The keys are snapshotted so cells marked during the flush do not change this
            // enumeration.
            foreach (var key in _navDirty.Keys.ToList())
            {
                // The key is removed before the rebuild, so a mark made while this cell rebuilds
                // stays for the next flush. A dirty key with no resident cell is simply dropped,
                // because AddResident applies its overlays when it loads.
                _navDirty.TryRemove(key, out _);

                if (!_cells.TryGetValue(key, out var cell) || !cell.IsLoaded) continue;
                RebuildResidentNav(key, cell);
            }
        }

        /// <summary>
        /// The walkable surfaces of every built object in a cell, as the overlay for its nav mesh.
        /// </summary>
        private static List<Triangle> SynthesizeNav(ConcurrentDictionary<uint, Triangle[]> built)
        {
            // Each object's walkable surfaces are derived together with its entity id. A null map
            // yields an empty overlay, which AddResident treats as nothing to rebuild.
            var overlay = new List<Triangle>();
            if (built == null) return overlay;
            foreach (var kv in built)
                overlay.AddRange(NavMeshSynthesizer.WalkableSurfaces(kv.Value, kv.Key));
            return overlay;
        }

        /// <summary>
        /// Re-synthesises one cell's nav mesh with the overlay of every built object placed in it.
        /// For a loaded exterior cell the portal links are then re-authored in both directions
        /// against the new mesh. Install and re-stitch happen inside one hold of the topology lock,
        /// so neighbours never observe the cell without its seams.
        /// </summary>
        private void RebuildResidentNav((uint locationId, CellGrid gridId) key, SimCell cell)
        {
            var overlay = _builtObjects.TryGetValue(key, out var built)
                ? SynthesizeNav(built)
                : new List<Triangle>();

            lock (_topologyLock)
            {
                cell.RebuildNav(overlay);

                if (cell.IsExterior && cell.IsLoaded)
                {
                    // Stitch appends to the neighbours' existing maps. Without this Unstitch,
                    // every rebuild would leave a second copy of each link in the neighbours.
                    Unstitch(cell);   // drop THIS cell's stale portal half
                    Stitch(cell);     // both directions re-authored from the new nav
                }
            }
            // Bumped once the new nav and its links are installed.
            Interlocked.Increment(ref _generation);
        }

        // Doors: a built door is toggled on the server copy of its object; any other door is
        // toggled in the resident cell at its position.
        public void ToggleDoor(uint locationId, Vector3 position, bool open, uint doorId = 0)
        {
            // An authored (ESM) door has no builtObjects record, so TryToggleBuiltDoor is always
            // false for it and it takes the cell path.
            if (doorId != 0 && TryToggleBuiltDoor(locationId, position, open, doorId)) return;

            // This is reached for doorId 0 and for any id with no built record at this key. With
            // no resident cell, the toggle is dropped.
            var cell = CellAt(locationId, position);
            cell?.ToggleDoor(doorId, position, open);
        }

        // Toggles a built door: an open door's collision is withheld from its cell and restored when
        // it closes. Returns false when doorId is not a built object registered at this position.
        private bool TryToggleBuiltDoor(uint locationId, Vector3 position, bool open, uint doorId)
        {
            var key = BuiltKey(locationId, position);
            if (!_builtObjects.TryGetValue(key, out var built)
                || !built.TryGetValue(doorId, out var tris)) return false;

            // The open state is kept even when no cell is resident, so AddResident withholds the
            // door's collision once the cell loads.
            if (open) _openBuiltDoors[doorId] = 0; else _openBuiltDoors.TryRemove(doorId, out _);

            // Collision: an open built door is a doorway, walked through.
            if (_cells.TryGetValue(key, out var cell) && cell.IsLoaded)
            {
                if (open) cell.Collision.RemoveOverlayGroup(doorId);
                else      cell.Collision.AddOverlayGroup(doorId, tris);
            }
            return true;
        }

        public void AddDoor(uint locationId, Vector3 position, IReadOnlyList<Triangle> triangles) =>
            CellAt(locationId, position)?.AddDoor(0u, triangles);

        // Registers an authored door in the resident cell at its position, from its placement and
        // ESM bounds.
        public void AddDoor(uint locationId, Vector3 position, uint formId, uint baseFormId,
            Vector3 rotation, float scale, ObjectboundsStruct bounds) =>
            CellAt(locationId, position)?.AddDoor(formId, baseFormId, position, rotation, scale, bounds);

        /// <summary>
        /// Removes a destructible object from the resident cell at its position.
        /// </summary>
        public void RemoveDestructible(uint locationId, Vector3 position, uint formId) =>
            CellAt(locationId, position)?.RemoveDestructible(formId);

        /// <summary>
        /// Ordered cell coordinates crossed by the segment from
        /// <paramref name="start"/> to <paramref name="end"/>.
        /// <para>
        /// A grid traversal (Bresenham) enumerated in order from the start, so every
        /// cell on the path is reported. At an exact corner crossing the two cells the
        /// line grazes are reported as well.
        /// </para>
        /// </summary>
        public static IEnumerable<CellGrid> GetCellsAlongLine(Vector3 start, Vector3 end)
        {
            var sc = CellSpaceHelper.ToCell(start);
            var ec = CellSpaceHelper.ToCell(end);

            int x0 = sc.X, y0 = sc.Y;
            int x1 = ec.X, y1 = ec.Y;

            int dx = Math.Abs(x1 - x0);
            int dy = Math.Abs(y1 - y0);
            int sx = (x0 < x1) ? 1 : -1;
            int sy = (y0 < y1) ? 1 : -1;
            int err = dx - dy;

            // dx + dy + 1 cells is always sufficient; the cap only guards against a
            // pathological coordinate pair causing an unbounded loop.
            int guard = 0;
            while (true)
            {
                yield return new CellGrid(x0, y0);

                if (x0 == x1 && y0 == y1) break;
                // The guard counts loop steps, not yielded cells, so corner cells come on top of
                // the MaxCellsAlongLine + 1 main cells.
                if (++guard > MaxCellsAlongLine) break;

                // Worked example, cells (0,0) to (2,1): dx=2, dy=1, err starts at 1. It yields
                // (0,0) and steps X to (1,0). There both flags hold with err=0, so it yields (2,0)
                // and (1,1) before moving to (2,1). Corner cells are yielded whenever X and Y step
                // together, so each diagonal step reports three cells.
                int e2 = 2 * err;
                bool stepX = e2 > -dy;
                bool stepY = e2 < dx;

                if (stepX && stepY)
                {
                    // Exact corner crossing: also expose the two cells the line
                    // grazes on the way to the diagonal neighbour. Without this, a
                    // query that passes exactly through a grid intersection reports
                    // only two cells and a blocker in the third is silently missed.
                    yield return new CellGrid(x0 + sx, y0);
                    yield return new CellGrid(x0, y0 + sy);
                }

                if (stepX)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (stepY)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        private const int MaxCellsAlongLine = 4096;

        /// <summary>
        /// Completes the build queue so the worker thread ends, and drops this instance's
        /// resident cells.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // A second Dispose returns at once.
            _disposed = true;

            // CompleteAdding ends GetConsumingEnumerable, which lets the build thread leave
            // ProcessBuilds; the queue is disposed only once it has left.
            _buildQueue.CompleteAdding();
            _cells.Clear();
            _buildThread.Join();
            _buildQueue.Dispose();

            GC.SuppressFinalize(this);
        }
    }
}
