using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using static Server76.Logic.Data.Snapshots.Messages.CreateInstancedCellInLocationMsg;
using Extensions = Server76.Common.Extensions;
using Transformer = Server76.Logic.Data.Snapshots.MessageTransformer;

namespace Server76.Logic.World.Managers;

public partial class CellManager
{
    // Creates a new instanced cell and returns its ID. Instance IDs start at 0xFC000000,
    // the instance index sits above bit 14 and the low 14 bits index the instanced refs.
    private uint CreateInstancedCell(AccountSession session, InstancedCell cell)
    {
        uint cellinstanceID = world.PoolService.GetFreeID(PoolTypes.INSTANCEDINSTANCE);
        
        // The instance index occupies bit 14 and up, which leaves 16384 ref IDs per instance. For
        // example, index 3 gives 0xFC000000 + 0xC000 = 0xFC00C000.
        uint instancedCellID = 0xFC000000 + (cellinstanceID << 14);
        
        world.QueueService.Queue(session, Transformer.New<CreateInstancedCellInLocationMsg>(item =>
            {
                item.DisallowPrimeCells = false;
                item.LocationId = cell.LocationID;
                item.CellInstances = [new CellInstance
                {
                    CellInstanceID = cellinstanceID,
                    NewCellId = instancedCellID,
                    OriginalCellId = cell.ParentCell
                }];
                item.OwningPlayerId = session.ActiveActor.EntityId;
            }
        ));
        
        Logging.Write(LogLevel.Trace, "Create an instanced cell {0} from cell {1} for player {2}", instancedCellID.ToHex(), cell.ParentCell.ToHex(), session.ActiveActor.EntityId.ToHex());
        
        // The instance is registered before the load starts, so lookups by instance ID already
        // succeed while it loads.
        instancedCells.TryAdd(instancedCellID, cell);
        world.WorldSim.AddInstancedMapping(instancedCellID, cell.ParentCell);

        PointPendingTeleportAt(session.ActiveActor, instancedCellID, cell);

        uint instanceId = instancedCellID;
            // The ID is returned before this load finishes. A load failure is only logged and
            // leaves the instance registered.
            Task.Run(() =>
            {
                try
                {
                    LoadCell(true, instanceId, CellGrid.zero);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, "Background instanced cell load failed for instance {0}: {1}", instanceId.ToString(), ex);
                }
            });
        
        return instancedCellID;
    }
    
    // A cell is instanceable when an instance mapping exists for it as parent cell
    public bool IsInstanceableCell(uint parentCell) =>
        parentCell != 0 && instancedCellMappings.Any(item => item.ParentCell == parentCell);

    // Creates a shared instance of a cell for the player
    public uint CreateSharedInstance(AccountSession session, uint cellId)
    {
        var map = instancedCellMappings.FirstOrDefault(item => item.ParentCell == cellId);
        // A result of 0 means no instance was created: either the cell has no instance mapping or
        // the session has no active actor.
        if (map == null || session?.ActiveActor == null) return 0;

        // Shared instances are skipped by ReleasePlayerInstances, so they outlive their creator's
        // session.
        var instanceId = CreateInstancedCell(session, map.CopyForInstance(session.ActiveActor.EntityId, shared: true));

        // Let the story manager know about the new instanced location
        var cell = world.DataService.Get<CELL>(cellId);
        // The story event fires only when the CELL record exists. The instance is created either
        // way.
        if (cell != null)
            world.StoryManager.InvokeInstancedLocationCreatedEvent(session.ActiveActor,
                new StoryManagerEventData { actor = session.ActiveActor, LCTNRecord = cell.Location,
                    locationId = cellId, instancedLocationId = instanceId });
        return instanceId;
    }

    // Sends an existing instanced cell to a player and points the pending teleport at it
    public bool JoinInstancedCell(AccountSession session, uint instancedCellID)
    {
        if (session?.ActiveActor == null || !instancedCells.TryGetValue(instancedCellID, out var cell))
            return false;
        
        // This is the inverse of the ID layout: (0xFC00C000 - 0xFC000000) >> 14 gives index 3.
        uint cellinstanceID = (instancedCellID - 0xFC000000) >> 14;
        
        world.QueueService.Queue(session, Transformer.New<CreateInstancedCellInLocationMsg>(item =>
            {
                item.DisallowPrimeCells = false;
                item.LocationId = cell.LocationID;
                item.CellInstances = [new CellInstance
                {
                    CellInstanceID = cellinstanceID,
                    NewCellId = instancedCellID,
                    OriginalCellId = cell.ParentCell
                }];
                // Shared quests/places belong to the instance creator
                item.OwningPlayerId = cell.Owner != 0 ? cell.Owner : session.ActiveActor.EntityId;
            }
        ));

        PointPendingTeleportAt(session.ActiveActor, instancedCellID, cell);

        Logging.Write(LogLevel.Trace, "Player {0} joins instanced cell {1} (of {2})", session.ActiveActor.EntityId.ToHex(), instancedCellID.ToHex(), cell.ParentCell.ToHex());
        return true;
    }

    // Unloads an instance's REFR tree and removes it from the world
    public void ReleaseInstance(uint instancedCellID)
    {
        // Removing first means teardown runs once per instance, even when ReleaseInstance and
        // ReleasePlayerInstances race for the same key. The pool slot is therefore not returned
        // twice.
        if (!instancedCells.TryRemove(instancedCellID, out _)) return;

        RemoveInstanceEnableEdges(instancedCellID);

        Unload((true, instancedCellID, CellGrid.zero));

        // The pool slot is returned only after unload and unmapping. This keeps a new instance
        // from taking this index while the old one is still being torn down.
        world.WorldSim.RemoveInstancedMapping(instancedCellID);

        // Give the instance ID slot back to the pool
        world.PoolService.MarkAvailable(PoolTypes.INSTANCEDINSTANCE,
            (instancedCellID - 0xFC000000) >> 14);

        Logging.Write(LogLevel.Trace, "Released instance {0}", instancedCellID.ToHex());
    }

    // Clears every instance owned by a player (on session close) so the next client
    // session starts clean - instances would otherwise never be released
    public void ReleasePlayerInstances(uint ownerEntityId)
    {
        // Enumerating a ConcurrentDictionary while removing from it does not throw. TryRemove
        // decides which caller owns each teardown. Shared instances are left registered.
        foreach (var pair in instancedCells)
            if (pair.Value.Owner == ownerEntityId && !pair.Value.Shared &&
                instancedCells.TryRemove(pair.Key, out _))
            {
                RemoveInstanceEnableEdges(pair.Key);

                Unload((true, pair.Key, CellGrid.zero));

                world.WorldSim.RemoveInstancedMapping(pair.Key);

                // Back to the pool for the next session
                uint instanceIndex = (pair.Key - 0xFC000000) >> 14;
                world.PoolService.MarkAvailable(PoolTypes.INSTANCEDINSTANCE, instanceIndex);
                Logging.Write(LogLevel.Trace, "Released instance {0} (index {1}) owned by {2}", pair.Key.ToHex(), instanceIndex, ownerEntityId.ToHex());
            }
    }
    
    // Radius in engine units for a hazard circle
    private static float HazardWorldRadius(HAZD hazard) => hazard.Data.Radius * HazardUnitsPerFoot;

    private HazardInstance BuildHazard(Circle circle, HAZD hazard, uint location, uint owner = 0,
        float centerZ = float.NaN)
    {
        var taper = hazard.Data.Tapereffectiveness;
        // A non-positive target interval falls back to one second, and an interval of 2.5 becomes
        // 2500 ms. Without taper data, the inner radius is 0 and the weight and curve are 1.
        return new HazardInstance
        {
            Circle = circle,
            Hazard = hazard,
            Location = location,
            Owner = owner,
            IntervalMs = (hazard.Data.Targetinterval > 0 ? hazard.Data.Targetinterval : 1f) * 1000f,
            OuterRadius = circle.Radius,
            InnerRadius = (taper?.Fulleffectradius ?? 0f) * HazardUnitsPerFoot,
            TaperWeight = taper?.Taperweight ?? 1f,
            TaperCurve = taper?.Tapercurse ?? 1f,
            CenterZ = centerZ
        };
    }

    // Only the Appalachia worldspace uses grid buckets; other locations key by location alone
    private static bool IsGridIndexed(uint location) => location == WorldStateService.Appalachia;

    // Every bucket a hazard circle overlaps, so an actor is tested against all storms whose
    // influence volume touches its grid cell (exteriors; interiors use a single key)
    private IEnumerable<(uint location, int gridX, int gridY)> HazardKeys(HazardInstance inst)
    {
        if (!IsGridIndexed(inst.Location))
        {
            yield return (inst.Location, 0, 0);
            yield break;
        }

        // The circle's bounding square is converted to cells. A circle straddling one cell corner
        // yields a 2x2 block of four keys.
        var min = CellSpaceHelper.ToCell(new Vector3(inst.Circle.Center.X - inst.Circle.Radius,
            inst.Circle.Center.Y - inst.Circle.Radius, 0));
        var max = CellSpaceHelper.ToCell(new Vector3(inst.Circle.Center.X + inst.Circle.Radius,
            inst.Circle.Center.Y + inst.Circle.Radius, 0));
        for (int gx = min.X; gx <= max.X; gx++)
            for (int gy = min.Y; gy <= max.Y; gy++)
                yield return (inst.Location, gx, gy);
    }

    /// <summary>
    /// This must produce keys in the same form as HazardKeys: grid cells for Appalachia, and
    /// (location, 0, 0) everywhere else.
    /// </summary>
    private static (uint location, int gridX, int gridY) ActorHazardKey(Actor actor) =>
        IsGridIndexed(actor.LocationId)
            ? (actor.LocationId, actor.CurrentCell.X, actor.CurrentCell.Y)
            : (actor.LocationId, 0, 0);

    // Adds a hazard to every grid bucket it overlaps
    private void RegisterHazard(HazardInstance inst)
    {
        foreach (var key in HazardKeys(inst))
        {
            var bucket = hazardsByGrid.GetOrAdd(key, _ => new List<HazardInstance>());
            // This bucket lock pairs with the snapshot taken in ApplyHazardsForActor.
            lock (bucket) bucket.Add(inst);
        }
    }

    private void RemoveHazard(HazardInstance inst)
    {
        // Keys are recomputed from the instance, so they reach the same buckets as registration as
        // long as Circle and Location are unchanged. List.Remove drops a single occurrence, so
        // every RegisterHazard needs exactly one matching RemoveHazard.
        foreach (var key in HazardKeys(inst))
            if (hazardsByGrid.TryGetValue(key, out var bucket))
                lock (bucket) bucket.Remove(inst);
    }

    // Enable/disable all registered hazards spawned from one placed (authored) REFR
    private void SetPlacedHazardActive(uint placedRefId, bool active)
    {
        foreach (var list in cellHazards.Values)
        {
            (uint placedRefId, HazardInstance inst)[] entries;
            // Matches are copied under the list lock, so the bucket locks are taken after it is
            // released.
            lock (list)
                entries = list.Where(entry => entry.placedRefId == placedRefId).ToArray();
            foreach (var entry in entries)
                lock (inactiveHazardRefs)
                {
                    // Registration changes only on a state transition, so repeating an enable or
                    // disable does not add or remove the hazard twice.
                    bool wasInactive = inactiveHazardRefs.Contains(placedRefId);
                    if (active && wasInactive)
                    {
                        RegisterHazard(entry.inst);
                        inactiveHazardRefs.Remove(placedRefId);
                    }
                    else if (!active && !wasInactive)
                    {
                        RemoveHazard(entry.inst);
                        inactiveHazardRefs.Add(placedRefId);
                    }
                }
        }
    }

    private void TrackCellHazard(Cells.Cell cellReference, uint placedRefId, HazardInstance inst)
    {
        // This is the same key shape that UnregisterCellHazards removes on unload.
        var key = (cellReference.IsInterior, cellReference.CellId, cellReference.CellGrid);
        var list = cellHazards.GetOrAdd(key, _ => new List<(uint placedRefId, HazardInstance inst)>());
        lock (list)
            list.Add((placedRefId, inst));
    }

    // Drop the registered hazard of an unloaded cell so that a reload re-registers it
    // instead of being treated as duplicate and leaving the placed storm registration-less
    private void UnregisterCellHazards((bool isInterior, uint cellId, CellGrid cellGrid) key)
    {
        // A second unload of the same cell finds no list and returns.
        if (!cellHazards.TryRemove(key, out var list))
            return;

        lock (list)
        {
            foreach (var (placedRefId, inst) in list)
            {
                // Removing a hazard that is currently inactive finds it in no bucket and changes
                // nothing.
                RemoveHazard(inst);
                // ReSharper disable once InconsistentlySynchronizedField
                lock (registeredHazardRefs)
                    // ReSharper disable once InconsistentlySynchronizedField
                    registeredHazardRefs.Remove(placedRefId);
                // Clearing the off state lets CreateHazard read the authored enable state afresh
                // on reload.
                lock (inactiveHazardRefs)
                    inactiveHazardRefs.Remove(placedRefId);
            }
            list.Clear();
        }
    }

    // Apply all hazards covering this actor. Bucket keys are (location, grid), so only the
    // bucket of the actor's current grid cell is scanned.
    public void ApplyHazardsForActor(Actor actor)
    {
        // IsEmpty is a quick exit before any key is built.
        if (hazardsByGrid.IsEmpty || actor == null || actor.Disabled || actor.IsDead)
            return;

        // Only the actor's own bucket is read. This still finds every covering hazard because
        // HazardKeys places each one in every cell its circle overlaps.
        if (!hazardsByGrid.TryGetValue(ActorHazardKey(actor), out var bucket))
            return;

        HazardInstance[] snapshot;
        lock (bucket)
        {
            if (bucket.Count == 0)
                return;
            // The bucket is copied so the lock is not held while effects are applied.
            snapshot = bucket.ToArray();
        }

        var position = actor.Position.ToVector2();
        var now = world.Timestamp;
        foreach (var inst in snapshot)
        {
            // Horizontal containment plus the height cylinder, then the per-hazard
            // targetInterval gate drives cadence
            if (!inst.Circle.PointWithinCircle(position) || !inst.WithinHeight(actor.Position.Z) ||
                !inst.DueFor(actor.EntityId, now)) continue;

            var scale = inst.TaperScale(position);
            // A non-positive taper scale means no effect at this distance. A taper of 0.5 on a
            // hazard whose IntervalSeconds is 2 ends up as a magnitude scale of 1.0.
            if (scale <= 0) continue;

            // Constant damage over the interval: the on-target effect is instantaneous,
            // so damage over time rides on the magnitude scale
            scale *= inst.IntervalSeconds;

            if (Logging.IsEnabled(LogLevel.Trace))
                Logging.Write(LogLevel.Trace, "Hazard {0} on actor {1}: dist {2:0}/{3:0}u taper {4:0.00} effect {5}",
                    inst.Hazard.FormID.ToHex(), actor.EntityId.ToHex(), Vector2.Distance(inst.Circle.Center, position), inst.OuterRadius,
                    scale, inst.Hazard.Data.Effect.ToHex());

            // The hazard's owner, if any, is the source of the effect
            var source = inst.Owner != 0 ? world.ActorManager.GetActor(inst.Owner) : null;
            // The source is null when there is no owner or when the owner actor is not found.
            world.PerkHandler.ApplyMagicEffectsFromSPEL(actor, inst.Hazard.Data.Effect, source, scale);
        }
    }

    // Creates a radioactive hazard at a location and tracks it against the cell so it is
    // removed when the cell is unloaded (grid or interior)
    private uint CreateHazard(Cells.Cell cellReference, REFR obj, uint location)
    {
        var hazard = world.DataService.Get<HAZD>(obj.Reference);
        if (hazard == null)
            return 0;

        // Placed refs get registered only once; a reload of the same cell skips them
        // until the cell's hazards are unregistered again
        lock (registeredHazardRefs)
        {
            // HashSet.Add returns false when this placed ref is already registered.
            if (!registeredHazardRefs.Add(obj.FormID))
                return 0;
        }

        float radius = HazardWorldRadius(hazard);
        // centerZ is NaN when the placed position has fewer than three components.
        var inst = BuildHazard(new Circle(obj.Position.ToVector3().ToVector2(), radius), hazard, location,
            centerZ: obj.Position is { Length: >= 3 } p ? p[2] : float.NaN);

        // Honour the storm's authored off state from the first frame
        if (IsReferenceEnabled(obj.FormID))
            RegisterHazard(inst);
        else
            lock (inactiveHazardRefs)
                inactiveHazardRefs.Add(obj.FormID);

        // Track the hazard against its authored REFR so it is removed when the cell unloads
        TrackCellHazard(cellReference, obj.FormID, inst);

        Logging.Write(LogLevel.Trace, "Creating Hazard {0} - {1}. Radius {2}ft->{3:0}u (inner {4:0}u) interval {5}s @ {6} loc {7}",
            obj.Reference.ToHex(), obj.EditorId, hazard.Data.Radius, radius, inst.InnerRadius, inst.IntervalMs / 1000f,
            obj.Position.ToVector3().ToVector2(), location.ToHex());
        return 0;
    }

    // Spawns a temporary hazard at a position that applies its effect in radius for its
    // lifetime (5 seconds when none is authored) and is removed afterwards
    public void TriggerHazard(uint hazdFormId, System.Numerics.Vector3 position, uint location, uint owner = 0)
    {
        var hazard = world.DataService.Get<HAZD>(hazdFormId);
        if (hazard == null) return;

        var inst = BuildHazard(new Circle(position.ToVector2(), HazardWorldRadius(hazard)), hazard,
            location, owner, centerZ: position.Z);
        RegisterHazard(inst);

        Logging.Write(LogLevel.Trace, "Trap hazard {0} spawned at {1} (loc {2}) for {3}s",
            hazdFormId.ToHex(), position, location.ToHex(), hazard.Data.Lifetime);

        // Trap hazards are not tracked against a cell, so this timer is their only removal. A
        // non-positive lifetime falls back to 5 seconds.
        float lifetime = hazard.Data.Lifetime > 0 ? hazard.Data.Lifetime : 5f;
        world.TimerService.CreateTimer(lifetime, _ => RemoveHazard(inst), false);
    }

    // Resolves an instanced ref id (in an instanced cell block) back to its authored ref ID
    public bool TryResolveInstancedForm(uint instancedId, out uint originalFormId)
    {
        originalFormId = 0;
        // This window holds instance indices 0 through 511, since 0x7FFFFF >> 14 is 511. IDs
        // outside it are never resolved.
        if (instancedId < 0xFC000000 || instancedId > 0xFC7FFFFF) return false;

        // Clearing the low 14 bits yields the owning instance cell ID. For example, 0xFC00C123
        // becomes 0xFC00C000.
        uint instancedCellId = instancedId & 0xFFFFC000;

        if (instancedCells.TryGetValue(instancedCellId, out var cell) && cell.ObjectMap.TryGetValue(instancedId, out var info))
        {
            originalFormId = info.OriginalFormID;
            return true;
        }
        return false;
    }

    // Authored reference -> instanced reference id
    public bool TryGetInstancedId(uint instancedCellId, uint originalFormId, out uint instancedId)
    {
        instancedId = 0;
        // Masking accepts either the instance cell ID or any ref ID inside its block. An original
        // ID of 0 always fails.
        if (originalFormId == 0 || !instancedCells.TryGetValue(instancedCellId & 0xFFFFC000, out var cell))
            return false;

        return cell.InstancedIdByOriginal.TryGetValue(originalFormId, out instancedId);
    }

    // Enables or disables an authored reference inside an instance, materializing it
    // when it was not tracked at cell load
    public bool TrySetInstancedReferenceEnabled(uint instancedCellId, uint originalFormId, bool enabled)
    {
        uint instanceBlock = instancedCellId & 0xFFFFC000;
        if (!instancedCells.TryGetValue(instanceBlock, out var cell))
        {
            Logging.Write(LogLevel.Error, "Instance alias toggle: instance {0} is not registered (ref {1}, enabled={2})",
                instancedCellId.ToHex(), originalFormId.ToHex(), enabled);
            return false;
        }

        var resolved = cell.InstancedIdByOriginal.TryGetValue(originalFormId, out var byOriginal)
                       && cell.ObjectMap.TryGetValue(byOriginal, out var info)
            ? new KeyValuePair<uint, InstancedObjectInfo>(byOriginal, info)
            : default;

        // The default pair has key 0 and a null value, which marks an authored ref that is not
        // mapped in this instance.
        if (resolved.Key == 0 || resolved.Value == null)
        {
            Logging.Write(LogLevel.Error, "Instance alias toggle: authored ref {0} is not in instance {1} (parent {2}) ObjectMap",
                originalFormId.ToHex(), instanceBlock.ToHex(), cell.ParentCell.ToHex());
            return false;
        }

        uint entityId = resolved.Key;
        var actor = world.ActorManager.GetActor(entityId);
        if (actor != null)
        {
            SetActorEnabled(actor, enabled);
            return true;
        }

        // Lookup order is the actor, then an object tracked under the instanced ID, then one
        // tracked by authored ID within this block. Materializing from the raw record comes last.
        var tracked = world.ObjectManager[entityId]
                      ?? world.ObjectManager.GetByOriginalFormId(originalFormId, instanceBlock);
        if (tracked != null)
        {
            SetObjectEnabled(tracked, resolved.Value.RealFormID, enabled);
            return true;
        }

        // Not tracked at cell load: materialize the placed ref from its raw record
        var raw = world.ESM.GetRawNode(originalFormId);
        string? rawTypeTag = raw?.Tag;
        if (string.Equals(rawTypeTag, "ACHR", StringComparison.OrdinalIgnoreCase))
        {
            // Placed actors go through the actor pipeline like cell-load ACHRs;
            // a disabled one does not need to be spawned
            if (!enabled)
                return true;

            // Spawning needs the instance cell to be loaded and not unloaded. While the background
            // load is still running, this path returns false.
            var loadedCell = loadedCells.Values.FirstOrDefault(cell =>
                cell.IsInterior && cell.CellId == instanceBlock && !cell.Unloaded);
            var parentCell = world.DataService.Get<CELL>(cell.ParentCell);
            var achr = world.ESM.GetRawTyped<ACHR>(originalFormId, "ACHR")?.ShallowClone();
            if (loadedCell == null || parentCell == null || achr == null)
            {
                Logging.Write(LogLevel.Error,
                    "Instance alias toggle: cannot materialize ACHR {0} in instance {1} (liveCell={2}, cellData={3}, placement={4})",
                    originalFormId.ToHex(), instanceBlock.ToHex(), loadedCell != null,
                    parentCell != null, achr != null);
                return false;
            }

            // The actor is spawned under the instanced ID so that the GetActor lookup below finds
            // it.
            achr.FormID = resolved.Key;
            achr.ResourceId = cell.ParentCell;
            achr.LocationReference = cell.LocationID;
            if (SpawnActor(loadedCell, achr, parentCell, instanceBlock, cell, true,
                    instanceBlock) && world.ActorManager.GetActor(resolved.Key) is { } spawned)
            {
                SetActorEnabled(spawned, true);
                return true;
            }

            return false;
        }

        var refr = world.ESM.GetRawTyped<REFR>(originalFormId, rawTypeTag ?? "REFR")?.ShallowClone();
        if (refr == null)
        {
            Logging.Write(LogLevel.Error, "Instance alias toggle: cannot read placed ref {0} ({1}) in instance {2}",
                originalFormId.ToHex(), rawTypeTag ?? "unknown", instanceBlock.ToHex());
            return false;
        }

        // A non-positive authored scale is treated as 1.0.
        float scale = refr.Scale <= 0 ? 1.0f : refr.Scale;
        var materialized = world.ObjectManager.TrackInstancedObject(resolved.Key, originalFormId,
            cell.ParentCell, resolved.Value.RealFormID, false, refr.Rotation.ToVector3(),
            refr.Position.ToVector3(), instanceBlock, resolved.Value.Signature, scale);
        if (materialized == null)
            return false;

        SetObjectEnabled(materialized, resolved.Value.RealFormID, enabled);
        return true;
    }

    // Enable-child edges of an instance's parent cell, cached per parent cell
    private Dictionary<uint, List<(uint child, bool invert)>> EnableChildrenOfCell(InstancedCell instance)
    {
        // An instance with no authored refs gets a fresh empty map, and that map is not cached.
        if (instance.InstancedIdByOriginal.Count == 0)
            return [];
        // The child map is built from the refs of the first instance seen for this parent cell.
        // Every later instance of that cell reuses it.
        return enableChildrenByParentCell.GetOrAdd(instance.ParentCell,
            _ => GetEnableChildren(instance.InstancedIdByOriginal.Keys, instance.ParentCell));
    }

    // Enable-parent edges among the given authored refs: parent -> (child, inverted). Bit 0 of a
    // child's XESP flags inverts the parent's state for it.
    private Dictionary<uint, List<(uint child, bool invert)>> GetEnableChildren(IEnumerable<uint> references, uint parentCell)
    {
        var children = new Dictionary<uint, List<(uint child, bool invert)>>();
        foreach (uint reference in references)
        {
            var parents = dataService.Get<REFR>(reference)?.EnableparentReferences;
            if (parents == null)
                continue;
            foreach (var parent in parents)
            {
                if (!children.TryGetValue(parent.Key, out var list))
                    children[parent.Key] = list = new List<(uint child, bool invert)>();
                list.Add((reference, (parent.Value & 1) != 0));
            }
        }
        Logging.Write(LogLevel.Debug, "Enable links of cell {0}: {1} parent(s)", parentCell.ToHex(), children.Count);
        return children;
    }

    // Apply a parent toggle and, recursively, its enable-linked children in one pass.
    // A child receives the parent's state, or its negation when the link is inverted.
    public bool TrySetInstancedEnableGroup(uint location, uint parent, bool enabled)
    {
        if (!instancedCells.TryGetValue(location & 0xFFFFC000, out var cell))
            return false;
        // The parent must be an authored ref mapped in this instance.
        if (!cell.InstancedIdByOriginal.ContainsKey(parent))
            return false;

        var children = EnableChildrenOfCell(cell);

        var visited = new HashSet<uint>();
        bool Apply(uint reference, bool state)
        {
            // The linked graph can be cyclic. Never re-enter a reference on this call.
            if (!visited.Add(reference))
                return true;

            // location is passed unmasked, and TrySetInstancedReferenceEnabled masks it itself.
            bool applied = TrySetInstancedReferenceEnabled(location, reference, state);
            if (children.TryGetValue(reference, out var c))
                foreach ((uint child, bool invert) in c)
                    applied &= Apply(child, invert ? !state : state);
            return applied;
        }
        return Apply(parent, enabled);
    }
}
