/*
 * Loads and unloads world cells kept in loadedCells, keyed by (isInterior, id, grid). LoadCell
 * registers a Cell, gives it a pooled CELL entity, and fills it through LoadCellObjects,
 * PopulateCell and LoadObjects, which read references from the ESM data. It then hands the cell to
 * WorldSim. Unload reverses this: it removes the dictionary entry, deletes created objects,
 * despawns actors, releases sim geometry and returns the pooled id. Peer-proximity checks only
 * gate a throttled warning. ReconcileSimCells and RefreshExteriorCellsInArea remove sim geometry
 * or exterior cells that fall outside their rules.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Runtime;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

public partial class CellManager
{
    /// <summary>
    /// Forces a blocking, compacting gen-2 collection, with the large object heap also compacted
    /// for this one collection. It then logs the managed heap size before and after, in whole MB
    /// because of integer division, plus how many cells remain loaded.
    /// </summary>
    private void ReclaimNow()
    {
        var before = GC.GetTotalMemory(false);
        var sw = Stopwatch.StartNew();
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        Logging.Write(LogLevel.Info,
            "Cell unload reclaim: compacting gen2 took {0:0}ms, managed heap {1:N0} -> {2:N0} MB, {3} cell(s) resident",
            sw.Elapsed.TotalMilliseconds, before / (1024 * 1024),
            GC.GetTotalMemory(false) / (1024 * 1024), loadedCells.Count);
    }

    /// <summary>
    /// Removes sim geometry whose owning cell is gone. An exterior sim cell counts as owned when
    /// loadedCells has an exterior key with the Appalachia id and the same grid. An interior sim
    /// cell counts as owned when any loaded interior resolves to the same sim location. When there
    /// is no sim space, nothing happens.
    /// </summary>
    private void ReconcileSimCells()
    {
        var sim = world.WorldSim?.Space;
        if (sim == null)
        {
            return;
        }
        // The loop walks a snapshot, because UnloadCell changes the sim's loaded-cell collection
        // while it runs.
        foreach (var sc in sim.LoadedCells.ToList())
        {
            var owned = sc.IsExterior
                ? loadedCells.ContainsKey((false, WorldStateService.Appalachia, sc.Grid))
                : loadedCells.Values.Any(c => c.IsInterior &&
                                              world.WorldSim!.ResolveLocation(c.CellId) == sc.LocationId);
            if (owned)
            {
                continue;
            }
            Logging.Write(LogLevel.Info,
                "Dropping orphaned sim geometry for {0} {1} (owning cell is not loaded)",
                sc.LocationId.ToHex(), sc.Grid);
            sim.UnloadCell(sc.LocationId, sc.Grid);
        }
    }

    /// <summary>
    /// Returns true when any peer's enabled active actor is in the interior with this id. For an
    /// exterior, the actor must be in Appalachia within cellRadius cells on both axes, which makes
    /// a square and not a circle. For example, with radius 2 around (10,5), an actor at (12,3)
    /// matches but one at (13,5) does not.
    /// </summary>
    public bool IsPeerNear(bool isInterior, uint cellID, CellGrid cellGrid, int cellRadius = 2)
    {
        bool Matches(uint peerLocation, CellGrid peerCell)
        {
            if (isInterior)
            {
                return peerLocation == cellID;
            }
            return peerLocation == WorldStateService.Appalachia &&
                   Math.Abs(peerCell.X - cellGrid.X) <= cellRadius &&
                   Math.Abs(peerCell.Y - cellGrid.Y) <= cellRadius;
        }

        foreach (var peer in world.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor == null || actor.Disabled)
            {
                continue;
            }
            if (Matches(actor.LocationId, actor.CurrentCell))
            {
                return true;
            }
            // An actor still on a loading screen is also tested against its initial location and
            // the cell of its initial position, so a destination counts as occupied before the
            // player arrives.
            if (actor.LoadingScreenWaitState != LoadingScreenWaitStates.None &&
                Matches(actor.InitialLocationId, CellSpaceHelper.ToCell(actor.InitialPosition)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses a wider radius of 3 than the default. Exterior loads also pass when IsOwnCellAnchorNear
    /// succeeds within 2 cells.
    /// </summary>
    private void WarnIfNoPeerNear(bool isInterior, uint cellID, CellGrid cellGrid)
    {
        if (IsPeerNear(isInterior, cellID, cellGrid, 3))
        {
            return;
        }
        if (!isInterior && IsOwnCellAnchorNear(cellGrid, 2))
        {
            return;
        }
        // Limits the warning to one per second across all cells through the shared lastNoPeerWarn
        // timestamp. The log includes the caller's stack.
        if (DateTime.Now - lastNoPeerWarn < TimeSpan.FromSeconds(1))
        {
            return;
        }
        lastNoPeerWarn = DateTime.Now;
        Logging.Write(LogLevel.Info,
            "Cell load with NO peer nearby - Interior: {0}, ID: {1}, Grid: {2}. Caller:\n{3}",
            isInterior, cellID.ToHex(), cellGrid, Server76.Logic.Common.StackTrace.WhoCalledFull());
    }

    /// <summary>
    /// Removes every entry with the actor's entity id from the actor lists of all loaded and
    /// instanced cells. A null actor is ignored.
    /// </summary>
    private void DropActorFromCells(Actor? actor)
    {
        if (actor == null)
        {
            return;
        }
        var id = actor.EntityId;

        // Builds a replacement list instead of removing items in place. Null entries are dropped
        // as well, so a list holding a null also gets replaced. Because the list is non-empty,
        // kept is allocated on the first pass and is never null after the loop.
        static void Drop(Cell cell, uint id)
        {
            var list = cell.Actors;
            if (list == null || list.Count == 0)
            {
                return;
            }
            List<Actor>? kept = null;
            for (var i = 0; i < list.Count; i++)
            {
                var ac = list[i];
                kept ??= new List<Actor>(list.Count);
                if (ac != null && ac.EntityId != id)
                {
                    kept.Add(ac);
                }
            }
            if (kept != null && kept.Count != list.Count)
            {
                cell.Actors = kept;
            }
        }

        foreach (var kvp in loadedCells.Values)
        {
            Drop(kvp, id);
        }

        foreach (var kvp in instancedCells.Values)
        {
            Drop(kvp, id);
        }
    }

    /// <summary>
    /// The log line runs before TryRemove, so it appears even when the key is not loaded, and the
    /// method then returns without doing anything else.
    /// </summary>
    private void Unload((bool, uint, CellGrid) key)
    {
        Logging.Write(LogLevel.Info, "Unloading cell (Expired) - Interior: {0}, ID: {1}, Grid: {2}",
            key.Item1, key.Item2.ToHex(), key.Item3);
        if (!loadedCells.TryRemove(key, out var cell))
        {
            return;
        }
        // Flags the cell as unloaded before teardown starts.
        cell.Unloaded = true;
        try
        {
            foreach (var objId in cell.CreatedObjects)
            {
                var obj = world.ObjectManager.TryGet(objId);
                // Water objects are left in place while the other objects the cell created are
                // deleted.
                if (obj != null && !obj.IsWater)
                {
                    obj.Delete();
                }
            }

            // Ambush membership is cleared before the actors are despawned.
            world.AmbushManager.RemoveMembers(cell.Actors);
            foreach (var actor in cell.Actors)
            {
                world.DespawnActor(actor);
            }

            UnregisterCellHazards(key);
        }
        catch (Exception ex)
        {
            // A failure in deletion, despawn or hazard removal is logged. Sim release, clearing
            // and pool return still run afterwards.
            Logging.Write(LogLevel.Error, "Error unloading cell {0}, {1}, {2}: {3}",
                key.Item1, key.Item2.ToHex(), key.Item3, ex);
        }

        // drop sim geometry unless another loaded interior resolves to the same location
        if (world.WorldSim is { } simU)
        {
            var simLoc = simU.ResolveLocation(key.Item2);
            // The sibling check applies only to interiors, and it can only see other cells because
            // this one was already removed from loadedCells.
            var siblingOpen = key.Item1 && loadedCells.Values.Any(c =>
                c.IsInterior && simU.ResolveLocation(c.CellId) == simLoc);
            if (!siblingOpen)
            {
                simU.Unload(key.Item2, key.Item3);
            }
        }

        // The collections are cleared only after the actors and objects in them have been handled
        // above.
        cell.Actors.Clear();
        cell.CreatedObjects.Clear();
        cell.CreatedTimer.Clear();
        cell.RespawnActorGroups.Clear();
        cell.WhitespringRespawnActors.Clear();
        cell.ObjectReferences = null;
        // The CELL entity is removed from peers, and its id goes back to the CELL pool.
        if (cell.ObjectBase != null)
        {
            world.DeleteEntityFromPeerBase(cell.ObjectBase.EntityId);
            world.PoolService.MarkAvailable(PoolTypes.CELL, cell.ObjectBase.EntityId);
            cell.ObjectBase = null;
        }
    }

    /// <summary>
    /// Unloads each loaded exterior cell whose grid center lies inside a circle around center, with
    /// the radius enlarged by a fixed 2897. Cells matching an excluded cell id, or whose location
    /// chain reaches an excluded root, are kept. Returns the number of cells unloaded.
    /// </summary>
    public int RefreshExteriorCellsInArea(Vector2 center, float radius, IReadOnlyCollection<uint>? excludeCellIds = null, IReadOnlyCollection<uint>? excludeLocationRoots = null)
    {
        var circle = new Circle(center, radius + 2897f);
        var hasExcludes = excludeCellIds != null && excludeCellIds.Count > 0;
        var hasLocationExcludes = excludeLocationRoots != null && excludeLocationRoots.Count > 0;
        var unloaded = 0;
        // The keys are copied first because Unload removes entries from loadedCells during the
        // loop.
        foreach (var key in loadedCells.Keys.ToArray())
        {
            if (key.Item1)
            {
                continue;
            }
            if (!circle.PointWithinCircle(key.Item3.ToCenterWorldSpace().ToVector2()))
            {
                continue;
            }
            if (hasExcludes || hasLocationExcludes)
            {
                var cellId = world.DataService.GetExteriorCellId(WorldStateService.Appalachia, key.Item3.X, key.Item3.Y);
                // An exterior id of 0 skips both exclusion tests, so that cell is unloaded.
                if (cellId != 0 && ((hasExcludes && excludeCellIds!.Contains(cellId)) ||
                    (hasLocationExcludes && CellLocationChainContains(cellId, excludeLocationRoots!))))
                {
                    continue;
                }
            }
            Unload(key);
            unloaded++;
        }
        if (unloaded > 0)
        {
            Logging.Write(LogLevel.Info, "NukeZone: refreshed {0} exterior cell(s) around ({1},{2}) r={3}",
                unloaded, center.X, center.Y, radius);
        }
        return unloaded;
    }

    /// <summary>
    /// Walks from the cell's location up through parent locations until it reaches 0 or has made 16
    /// steps. For example, with location A, parent B and root R, it tests A, then B, then R. The
    /// step cap also ends a parent chain that loops.
    /// </summary>
    private bool CellLocationChainContains(uint cellId, IReadOnlyCollection<uint> roots)
    {
        var location = world.DataService.Get<CELL>(cellId)?.Location ?? 0;
        for (var guard = 0; location != 0 && guard < 16; guard++)
        {
            if (roots.Contains(location))
            {
                return true;
            }
            location = world.DataService.Get<LCTN>(location)?.Parentlocation ?? 0;
        }
        return false;
    }

    /// <summary>
    /// Returns true only when a new cell was registered and loading started. An id of 0, a cell
    /// that is already loaded, or a lost TryAdd all return false.
    /// </summary>
    public bool LoadCell(bool isInterior, uint cellID, CellGrid cellGrid, bool blockOnGeometry = false)
    {
        if (cellID == 0)
        {
            return false;
        }
        // This is a linear scan, because the key holds both id and grid. Interiors match on id,
        // and exteriors match on grid regardless of id.
        if (loadedCells.Any(item => item.Value.IsInterior == isInterior &&
                                    (isInterior ? item.Value.CellId == cellID : item.Value.CellGrid == cellGrid)))
        {
            return false;
        }

        var data = (isInterior, cellID, cellGrid);
        var cell = new Cell
        {
            CellId = data.cellID,
            CellGrid = data.cellGrid,
            IsInterior = data.isInterior,
            locationId = data.isInterior ? data.cellID : WorldStateService.Appalachia,
            LastTouched = DateTime.Now
        };
        // TryAdd also fails if another caller added the same key between the scan and this line.
        if (!loadedCells.TryAdd(data, cell))
        {
            return false;
        }
        Logging.Write(LogLevel.Info, "Loading cell - Interior: {0}, ID: {1}, Grid: {2}",
            isInterior, cellID.ToHex(), cellGrid);

        WarnIfNoPeerNear(isInterior, cellID, cellGrid);
        cell.ObjectBase = new TesObject(world.PoolService.GetFreeID(PoolTypes.CELL), data.cellID, PoolTypes.CELL,
            nonRefrComponents)
        {
            FormType = WorldSpaceSignature.CELL,
            LocationId = data.cellID,
            InitialLocationId = data.cellID
        };

        LoadCellObjects(cell, data.cellGrid, data.isInterior, data.cellID);
        if (!data.isInterior)
        {
            // Only exteriors refresh the bulldoze component for their grid.
            RefreshBulldozeComponent(data.cellGrid);
        }
        // blockOnGeometry is passed to the sim unchanged, after the objects have been populated.
        world.WorldSim!.Load(data.cellID, data.cellGrid, cell, blockOnGeometry);
        return true;
    }

    /// <summary>
    /// Returns the first loaded cell at the grid, whether interior or exterior, or null when there
    /// is none.
    /// </summary>
    public Cell GetCellByGrid(CellGrid grid)
    {
        return loadedCells.Where(item => item.Value.CellGrid == grid).Select(item => item.Value).FirstOrDefault();
    }

    /// <summary>
    /// Chooses the CELL record to populate from. Interiors use the record for cellId, unless cellId
    /// is in instancedCells, in which case the parent cell's record is used. If neither exists, the
    /// load is treated as exterior, taking the grid from a record for the id when one exists. When
    /// no record is found at all, the method logs and returns, and cellReference is never marked
    /// loaded.
    /// </summary>
    public void LoadCellObjects(Cell cellReference, CellGrid cellGrid, bool interior = false,
        uint cellId = uint.MaxValue)
    {
        var cell = interior
            ? world.DataService.Get<CELL>(cellId)
            : world.ESM.GetExteriorCellAtGrid(cellGrid.X, cellGrid.Y);
        CELL? parentCellRecord = null;
        InstancedCell? checkInstancedCells = null;
        if (interior)
        {
            if (instancedCells.TryGetValue(cellId, out var instancedCell))
            {
                checkInstancedCells = instancedCell;
            }
            if (checkInstancedCells != null)
            {
                parentCellRecord = world.DataService.Get<CELL>(checkInstancedCells.ParentCell);
            }
            if (cell == null && parentCellRecord == null)
            {
                interior = false;
                var fallbackCell = world.DataService.Get<CELL>(cellId);
                if (fallbackCell != null)
                {
                    cellGrid = new CellGrid(fallbackCell.CellX, fallbackCell.CellY);
                }
            }
        }

        if (cell == null && parentCellRecord == null)
        {
            Logging.Write(LogLevel.Error, "No CELL data found for CellID: {0}, CellGrid: {1}, Interior: {2}",
                cellId.ToHex(), cellGrid, interior);
            return;
        }
        if (interior && parentCellRecord != null)
        {
            cell = parentCellRecord;
        }

        if (interior)
        {
            // Instanced and subdivided interiors work on a shallow clone, so later steps act on a
            // copy and not on the record held by the data service.
            if (checkInstancedCells != null || cell.Flags.HasFlag(CellFlags.subdivided))
            {
                cell = cell.ShallowClone();
            }
        }

        if (!interior)
        {
            LoadCellWater(cellReference, cellGrid, cell);
        }

        PopulateCell(cellReference, cell, cellGrid, interior, checkInstancedCells);
    }

    /// <summary>
    /// Gathers the cell's references and runs each one through ProcessObject. It then stores the
    /// full list on cellReference and marks it loaded.
    /// </summary>
    private void PopulateCell(Cell cellReference, CELL cell, CellGrid cellGrid, bool interior,
        InstancedCell? checkInstancedCells)
    {
        if (cell != null)
        {
            List<REFR> worldSpaceReferences = LoadObjects(cell);
            if (!interior && !cell.Flags.HasFlag(CellFlags.subdivided) && checkInstancedCells == null)
            {
                // Exterior cells also pull in the persistent references placed at this grid.
                worldSpaceReferences.AddRange(world.ESM.GetPersistentRefsAtGrid(cellGrid.X, cellGrid.Y));
            }
            List<REFR>? referencedObjects = null;
            if (cell.Enablestateparents != null)
            {
                // References listed as enable-state parents are held back from ProcessObject but
                // are appended at the end of ObjectReferences.
                var xcrp = new HashSet<uint>(cell.Enablestateparents.References);
                referencedObjects = worldSpaceReferences.Where(item => xcrp.Contains(item.FormID)).ToList();
                worldSpaceReferences = worldSpaceReferences.Where(item => !xcrp.Contains(item.FormID)).ToList();
            }
            // Subdivided cells are pre-filled with 16384 ids from the INSTANCEDENTITY pool, each
            // one plus 1. Instanced cells instead use the id map from BuildInstancedIdMap.
            var freeInstances = new ConcurrentQueue<uint>();
            Dictionary<uint, uint>? instanceIdMap = null;
            if (checkInstancedCells != null)
            {
                cellReference.IsInstance = true;
                instanceIdMap = BuildInstancedIdMap(checkInstancedCells, cellReference.CellId);
            }
            else if (cell.Flags.HasFlag(CellFlags.subdivided))
            {
                cellReference.IsInstance = true;
                for (var i = 0; i < 16384; i++)
                {
                    freeInstances.Enqueue((1 + world.PoolService.GetFreeID(PoolTypes.INSTANCEDENTITY)));
                }
            }
            // This block only runs for this cell id, in Free mode, with RestoreWhitespringRooms
            // on.
            if (cell.FormID == 0x00098971 &&
                Settings.Instance.ServerMode == WorldTypes.Free &&
                Settings.Instance.RestoreWhitespringRooms)
            {
                try
                {
                    // Merge the room placements from the holding cells into this cell.
                    var restoredRefs = new List<REFR>();
                    foreach (var restoredCellId in new uint[] { 0x00378AAE, 0x0050E1D4 })
                    {
                        var restoredCell = dataService.Get<CELL>(restoredCellId)
                            ?? throw new InvalidOperationException($"Whitespring holding cell {restoredCellId:X8} is missing.");
                        restoredRefs.AddRange(LoadObjects(restoredCell));
                    }

                    // HashSet.Add returns false for an id already present, so only holding-cell
                    // references with new FormIDs are appended, each at most once.
                    var existing = worldSpaceReferences.Select(r => r.FormID).ToHashSet();
                    worldSpaceReferences.AddRange(restoredRefs.Where(r => existing.Add(r.FormID)));

                    // Drop the placements on the cut-area layer from both lists.
                    var blockerIds = world.DataService.QueryObjectsByLayer(0x00378BA3)
                        .Select(r => r.FormID)
                        .ToHashSet();
                    worldSpaceReferences.RemoveAll(r => blockerIds.Contains(r.FormID));
                    referencedObjects?.RemoveAll(r => blockerIds.Contains(r.FormID));
                    RemoveWhitespringCollisionObjects(cellReference);

                    Logging.Write(LogLevel.Info, "Whitespring rooms: loaded {0} holding-cell placements.", restoredRefs.Count);
                }
                catch (Exception ex)
                {
                    // A failure here can leave the lists partly merged or filtered. Spawning then
                    // goes on with them as they are.
                    Logging.Write(LogLevel.Error, "Whitespring cut-area/collision prep for cell {0} failed; continuing with actor spawn: {1}",
                        cell.FormID.ToHex(), ex);
                }
            }
            // Each reference has its own try block, so a failure skips only that reference.
            foreach (var reference in worldSpaceReferences)
            {
                try
                {
                    ProcessObject(cellReference, interior, checkInstancedCells, reference, cell, freeInstances,
                        instanceIdMap);
                }
                catch (Exception ex)
                {
                    // A single broken record shouldn't blank the whole cell. Skip it and keep going.
                    Logging.Write(LogLevel.Error,
                        "ProcessObject failed for {0} '{1}' (base {2} sig {3}) in cell {4}; skipping so the rest of the cell still spawns: {5}",
                        reference.FormID.ToHex(), reference.EditorId, reference.Reference.ToHex(), reference.Signature,
                        cell.FormID.ToHex(), ex);
                }
            }
            cellReference.ObjectReferences = referencedObjects is { Count: > 0 }
                ? [..worldSpaceReferences, ..referencedObjects]
                : worldSpaceReferences;
        }

        // Linked references are created for both subdivided and instanced cells.
        if ((cell != null && cell.Flags.HasFlag(CellFlags.subdivided)) || checkInstancedCells != null)
        {
            world.ObjectManager.CreateLinkedRefsForInstance(cell.FormID);
        }
        cellReference.IsLoaded = true;
    }

    /// <summary>
    /// Reads the cell's raw child records, skipping deleted records and tags not in
    /// InstancedRefRecordTypes. ACHR records are read with their own type and stored as REFR.
    /// References on layer 0x3C3E41 are kept only in SP mode, and each kept reference is a shallow
    /// clone.
    /// </summary>
    private List<REFR> LoadObjects(CELL cell)
    {
        var refrObjs = new List<REFR>();
        foreach (var raw in world.ESM.GetRawCellChildren(cell.FormID))
        {
            if (raw.Deleted || !InstancedRefRecordTypes.Contains(raw.RecordTag))
            {
                continue;
            }
            var refr = raw.RecordTag == nameof(ACHR)
                ? world.ESM.GetRawTyped<ACHR>(raw.FormId, nameof(ACHR))
                : world.ESM.GetRawTyped<REFR>(raw.FormId, raw.RecordTag);
            if (refr != null && (refr.Layer != 0x3C3E41 || Settings.Instance.ServerMode == WorldTypes.SP))
            {
                refrObjs.Add(refr.ShallowClone());
            }
        }

        return refrObjs;
    }
}
