/*
 * Keeps the server's registry of spawned world objects, keyed by entity id, along with secondary
 * indexes that are kept in step with it: containers, doors by location and cell, placed water by
 * bucket, tickable objects, triggers, trap volumes, furniture reservations and camp markers.
 * Objects enter through TrackObject, TrackInstancedObject or CreateAndSpawnObject, which add them
 * to the registry, the tick set and the indexes, and note them for scoping. Deletion has two
 * phases: RegisterPendingDeletion parks an object, and Tick later calls FinalizeDeletion to strip
 * every index. Tick also runs nearby scripted objects, then edge-detected trigger and trap
 * contacts. GetEntityObjectsList builds each peer's snapshot stream from a shared scope index that
 * is rebuilt at most every 250 ms.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.ObjectRefr;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Stopwatch = System.Diagnostics.Stopwatch;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Every collection here is a ConcurrentDictionary. Lookups and enumeration therefore tolerate
/// writes made by other threads, such as the tick pass and per-peer snapshot building, but
/// enumeration gives no fixed order and is not a point-in-time copy.
/// </summary>
public class ObjectManager
{
    /// <summary>
    /// Returns the live registry through a read-only interface. Callers see later additions and
    /// removals; they do not get a snapshot.
    /// </summary>
    public IReadOnlyDictionary<uint, TesObject> SpawnedObjects => spawnedObjects;

    /// <summary>
    /// Only container references are kept, keyed by entity id, so re-indexing the same object just
    /// overwrites its entry. GetContainers scans this small map instead of every spawned object.
    /// </summary>
    internal void IndexIfContainer(TesObject obj)
    {
        if (obj != null && obj.FormType == WorldSpaceSignature.REFR_CONT)
            containerObjects[obj.EntityId] = obj;
    }

    // Doors are a tiny fraction of spawned objects. Indexing them per cell lets the nearest-door scan look at a
    // few buckets instead of walking every spawned reference on every open
    private void IndexIfDoor(TesObject obj)
    {
        // Null objects and anything that is not a door reference are ignored.
        if (obj == null || obj.FormType != WorldSpaceSignature.REFR_DOOR) return;

        // The bucket is the door's location together with the cell its current position falls in,
        // which is the same key OpenNearestDoor probes.
        var bucket = (obj.LocationId, CellSpaceHelper.ToCell(obj.Position));
        // doorBuckets remembers where the door was filed last time. If it has moved to another
        // cell, the old entry is removed first, so the door never sits in two buckets.
        if (doorBuckets.TryGetValue(obj.EntityId, out var previous) && !previous.Equals(bucket)) UnindexDoor(obj.EntityId);
        // The bucket dictionary is created on first use. Writing by entity id makes re-indexing in
        // the same bucket idempotent.
        doorObjects.GetOrAdd(bucket, _ => new())[obj.EntityId] = obj;
        doorBuckets[obj.EntityId] = bucket;
    }

    /// <summary>
    /// Uses the reverse map to find the one bucket holding the door, so removal never scans. A door
    /// that was never indexed is a no-op. An emptied bucket dictionary stays in doorObjects.
    /// </summary>
    private void UnindexDoor(uint entityId)
    {
        if (!doorBuckets.TryRemove(entityId, out var formerBucket)) return;
        if (doorObjects.TryGetValue(formerBucket, out var bucket)) bucket.TryRemove(entityId, out _);
    }

    /// <summary>
    /// The value snapshot NearestOpenableDoor works on: position plus the open and locked flags
    /// read at gather time.
    /// </summary>
    public readonly record struct DoorCandidate(Vector3 Position, bool Open, bool Locked);

    // Pure core, so the test can prove which door it opens without building a manager
    public static int NearestOpenableDoor(Vector3 origin, float range, IReadOnlyList<DoorCandidate> doors)
    {
        // Returns an index into doors, or -1. bestSq starts at range squared, so nothing beyond
        // range is accepted, and it shrinks to each accepted door's distance. A later door at
        // exactly the current best distance still replaces it, because only strictly farther doors
        // are skipped. Example: range 10, doors at distance 6 (closed), 4 (open) and 8 (closed).
        // Door 0 sets bestSq to 36, door 1 is skipped because it is open, and door 2 gives 64 >
        // 36, so the result is 0.
        var best = -1;
        float bestSq = range * range;
        for (var i = 0; i < doors.Count; i++)
        {
            var door = doors[i];
            if (door.Open || door.Locked) continue;

            float distance = Vector3.DistanceSquared(door.Position, origin);
            if (distance > bestSq) continue;

            bestSq = distance;
            best = i;
        }
        return best;
    }

    /// <summary>
    /// Yields every cell in the square covering position ± range on X and Y; Z is carried through
    /// unchanged. It is a lazy iterator, recomputed on each enumeration.
    /// </summary>
    public static IEnumerable<CellGrid> BucketsInReach(Vector3 position, float range)
    {
        (CellGrid min, CellGrid max) = (CellSpaceHelper.ToCell(new Vector3(position.X - range, position.Y - range, position.Z)),
                                        CellSpaceHelper.ToCell(new Vector3(position.X + range, position.Y + range, position.Z)));
        for (int gx = min.X; gx <= max.X; gx++)
            for (int gy = min.Y; gy <= max.Y; gy++)
                yield return new CellGrid(gx, gy);
    }

    // Opens the nearest closed, unlocked door within range and reports whether one was opened. Only
    // the matching locId and the neighbouring buckets are walked
    public bool OpenNearestDoor(Vector3 position, float range, uint locationId, CellGrid cell)
    {
        // A NaN position or a non-positive range can reach no door, so the method returns before
        // touching the index.
        if (position.IsNan() || range <= 0f) return false;

        // Both lists are created on the first candidate and grow in step. Index i in geometry is
        // the door at candidates[i], which is how the index returned by NearestOpenableDoor maps
        // back to an object.
        List<TesObject> candidates = null;
        List<DoorCandidate> geometry = null;
        foreach (CellGrid bucket in BucketsInReach(position, range))
        {
            // Only buckets for the caller's location are read. Cells with no doors have no bucket
            // and are skipped.
            if (!doorObjects.TryGetValue((locationId, bucket), out var doors)) continue;
            foreach (KeyValuePair<uint, TesObject> entry in doors)
            {
                TesObject door = entry.Value;
                if (door == null || door.Deleted) continue;
                // The open state is read from the REFR core component, so a door without one
                // cannot be judged and is left out.
                TESObjectREFRCoreSnapshotComponent core = door.GetComponent<TESObjectREFRCoreSnapshotComponent>();
                if (core == null) continue;

                (candidates ??= []).Add(door);
                (geometry ??= []).Add(new DoorCandidate(door.Position, core.Open, door.IsLocked));
            }
        }
        // Still null here means no live door with a core component lay in any reachable bucket.
        if (geometry == null) return false;

        var best = NearestOpenableDoor(position, range, geometry);
        if (best < 0) return false;

        var nearest = candidates[best];
        // The component is marked open before the world sim is told. ToggleDoor is given the
        // caller's cell argument, not the door's own bucket.
        nearest.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(c => c.Open = true);
        world.WorldSim.ToggleDoor(locationId, cell, nearest.EntityId, nearest.Position, true);
        return true;
    }

    /// <summary>
    /// Collects objects spawned or re-enabled since the current scope index was built.
    /// BuildScopeIndex swaps in a fresh dictionary, so this field is not readonly.
    /// </summary>
    private ConcurrentDictionary<uint, TesObject> scopeAddedSink = new();

    /// <summary>
    /// Wiring runs once per manager. PeerRemoved is hooked so a departing actor's trigger and trap
    /// state is cleared. The silo in-use flags are seeded from global values. The nuclear winter
    /// layer list that TrackObject checks is filled here, before any object can be tracked.
    /// </summary>
    public ObjectManager(WorldStateService world, ESMDataService csvService)
    {
        this.world = world;
        csv = csvService;
        // The sender is discarded; only the removed entity id matters.
        world.ActorManager.PeerRemoved += (_, entityId) => ClearTriggerConsumptionsFor(entityId);

        // Resolve globals
        nukeAlphaInUse = Convert.ToBoolean(world.GlobalValues.GetValue(FormIDRemapper.FormIndexLists.Globals.NukeAlphaInUse));
        nukeBravoInUse = Convert.ToBoolean(world.GlobalValues.GetValue(FormIDRemapper.FormIndexLists.Globals.NukeBravoInUse));
        nukeCharlieInUse = Convert.ToBoolean(world.GlobalValues.GetValue(FormIDRemapper.FormIndexLists.Globals.NukeCharlieInUse));
        // Track all layers with "Babylon" in their name (nuclear winter worldspace)
        var layers = world.DataService.Query<LAYR>(item => item.EditorId.Contains("Babylon", StringComparison.OrdinalIgnoreCase));
        // Kept as a list of layer form ids; TrackObject tests record layers against it with a
        // linear Contains.
        nuclearWinterLayers = layers.Select(item => item.FormID).ToList();
        Logging.Write(LogLevel.INFO, $"Indexed {nuclearWinterLayers.Count} nuclear winter layers");
    }
    

    public bool Contains(uint entityId) => spawnedObjects.ContainsKey(entityId);

    /// <summary>
    /// Returns null when the id is not tracked, instead of throwing like a dictionary indexer
    /// would.
    /// </summary>
    public TesObject? TryGet(uint entityId) => spawnedObjects.TryGetValue(entityId, out var obj) ? obj : null;

    public bool TryGet(uint entityId, out TesObject obj)
    {
        if (spawnedObjects.TryGetValue(entityId, out var o))
        {
            obj = o;
            return true;
        }
        obj = null;
        return false;
    }

    /// <summary>
    /// A linear scan of every spawned object, returned as a list, so the caller can enumerate it
    /// while the registry changes.
    /// </summary>
    public List<KeyValuePair<uint, TesObject>> ObjectsOfBaseTypeInLocation(uint locationId, uint baseObject)
    {
        return spawnedObjects.Where((item) => (item.Value.LocationId == locationId) && (item.Value.ReferenceFormID == baseObject)).ToList();

    }

    public TesObject? GetByOriginalFormId(uint originalFormId, uint locationId)
    {
        // First match in enumeration order, which a ConcurrentDictionary does not fix. If two
        // objects share an original form id in one location, either may come back. With no match,
        // the default pair's Value gives null.
        return spawnedObjects.FirstOrDefault(item => item.Value.originalFormID == originalFormId && item.Value.LocationId == locationId).Value;
    }

    #region Map Furniture queue

    // Marker index that claims the whole piece of furniture
    private const int ExclusiveSlot = -1;

    /// <summary>
    /// Packs the furniture id into the upper 32 bits and the marker index into the lower 32.
    /// ExclusiveSlot (-1) casts to 0xFFFFFFFF, so it never clashes with a real marker. Example:
    /// entity 5, marker 2 gives 0x0000000500000002; entity 5, exclusive gives 0x00000005FFFFFFFF.
    /// </summary>
    private static ulong SlotKey(uint entityId, int markerIndex) => ((ulong)entityId << 32) | (uint)markerIndex;

    public bool AssignFurniture(uint furnitureId, uint actorId)
    {
        // Zero ids are refused. Since 0 never becomes a holder, IsFurnitureAssignedElsewhere can
        // treat actor 0 as "anyone".
        if (furnitureId == 0 || actorId == 0) return false;
        // The update delegate returns the existing holder, so an assignment is never stolen. The
        // result is true when this actor was just added or already held the furniture. Example:
        // actor 7 holds it, so actor 9 gets 7 back and false.
        return furnitureAssignments.AddOrUpdate(furnitureId, actorId, (_, existing) => existing) == actorId;
    }

    public void ClearFurnitureAssignment(uint furnitureId) => furnitureAssignments.TryRemove(furnitureId, out _);

    public void ClearFurnitureAssignmentsOf(uint actorId)
    {
        // The pair overload of TryRemove removes only while the value still equals this actor, so
        // an assignment handed to someone else during the loop survives.
        foreach (var pair in furnitureAssignments)
            if (pair.Value == actorId) furnitureAssignments.TryRemove(pair);
    }

    public bool IsFurnitureAssignedElsewhere(uint furnitureId, uint actorId)
        => furnitureAssignments.TryGetValue(furnitureId, out var holder) && holder != actorId;

    /// <summary>
    /// Free means no reservation of any kind: not the exclusive slot and not any single marker
    /// slot. Assignments do not count here.
    /// </summary>
    public bool IsFurnitureFree(uint entityId) => !furnitureSlotsHeld.ContainsKey(entityId);

    public IEnumerable<TesObject> AllObjects => spawnedObjects.Values;

    /// <summary>
    /// Any piece with even one marker slot reserved is excluded. FurnitureSlotsNear instead still
    /// offers its remaining slots.
    /// </summary>
    public List<TesObject> FurnitureNear(Vector3 position, uint locationId, float radius) =>
        spawnedObjects.Values.Where(o => o.FormType == WorldSpaceSignature.REFR_FURN
            && o.LocationId == locationId && IsFurnitureFree(o.EntityId)
            && Vector3.Distance(o.Position, position) <= radius).ToList();

    // The seat slots of one piece still free to hold.
    public List<FurnitureSlot> FreeFurnitureSlots(uint entityId, uint forActorId = 0)
    {
        List<FurnitureSlot> free = [];
        // Returns an empty list if the object is not spawned, the whole piece is exclusively
        // reserved, or another actor is assigned to it. With the default forActorId of 0, any
        // assignment at all counts as elsewhere.
        if (!spawnedObjects.TryGetValue(entityId, out var obj)
            || furnitureReservations.ContainsKey(SlotKey(entityId, ExclusiveSlot))
            || IsFurnitureAssignedElsewhere(entityId, forActorId)) return free;

        var furn = world.DataService.Get<FURN>(obj.ReferenceFormID);
        // Slots are resolved from the spawned reference and its base FURN record. Each slot is
        // checked against its own slot key, so partly reserved furniture still offers its other
        // markers.
        foreach (var slot in FurnitureSlots.Resolve(obj, furn))
            if (!furnitureReservations.ContainsKey(SlotKey(slot.EntityId, slot.MarkerIndex))) free.Add(slot);

        return free;
    }

    /// <summary>
    /// Filters by type, location and straight-line distance, then collects each piece's free slots.
    /// Unlike FurnitureNear, it keeps furniture that is only partly reserved.
    /// </summary>
    public List<FurnitureSlot> FurnitureSlotsNear(Vector3 position, uint locationId, float radius, uint forActorId = 0)
    {
        List<FurnitureSlot> slots = [];
        foreach (var o in spawnedObjects.Values)
        {
            if (o.FormType != WorldSpaceSignature.REFR_FURN || o.LocationId != locationId
                || Vector3.Distance(o.Position, position) > radius) continue;
            slots.AddRange(FreeFurnitureSlots(o.EntityId, forActorId));
        }
        return slots;
    }

    public bool TryReserveFurniture(uint furnitureId, uint actorId)
    {
        // An exclusive claim succeeds only when no slot at all is held. It then goes through the
        // same reservation path, so the held count becomes 1.
        return IsFurnitureFree(furnitureId) && TryReserveFurnitureSlot(furnitureId, ExclusiveSlot, actorId);
    }

    public bool TryReserveFurnitureSlot(uint furnitureId, int markerIndex, uint actorId)
    {
        // A per-marker reservation is refused while someone holds the whole piece.
        if (markerIndex != ExclusiveSlot && furnitureReservations.ContainsKey(SlotKey(furnitureId, ExclusiveSlot))) return false;
        // TryAdd fails if the same slot key is already reserved, so two actors cannot take one
        // marker.
        if (!furnitureReservations.TryAdd(SlotKey(furnitureId, markerIndex), actorId)) return false;
        // The held count rises by one for each reservation made here. IsFurnitureFree reads its
        // presence, and ReleaseFurnitureSlot counts it back down.
        furnitureSlotsHeld.AddOrUpdate(furnitureId, 1, (_, held) => held + 1);
        return true;
    }

    public void ReleaseFurniture(uint furnitureId)
        => ReleaseFurnitureSlot(furnitureId, ExclusiveSlot);

    public void ClearFurnitureState(uint furnitureId)
    {
        // Reservation keys are only scanned when a held count existed. The scan matches on the
        // upper 32 bits of each key. FinalizeDeletion calls this so a deleted piece leaves no
        // reservation or assignment behind.
        if (furnitureSlotsHeld.TryRemove(furnitureId, out _))
            foreach (var slot in furnitureReservations)
                if ((uint)(slot.Key >> 32) == furnitureId) furnitureReservations.TryRemove(slot);
        furnitureAssignments.TryRemove(furnitureId, out _);
    }

    public void ReleaseFurnitureSlot(uint furnitureId, int markerIndex)
    {
        // Releasing a slot that was not reserved changes nothing, which keeps the held count from
        // drifting below the real number of reservations.
        if (!furnitureReservations.TryRemove(SlotKey(furnitureId, markerIndex), out _)) return;
        // A compare-and-swap loop. At a count of 1, the entry is removed only if it still reads 1,
        // and at a higher count it is decremented only if unchanged; otherwise the loop rereads.
        // Example: held 2 becomes 1; held 1 removes the entry and the piece is free again.
        while (furnitureSlotsHeld.TryGetValue(furnitureId, out var held))
        {
            if (held <= 1)
            {
                if (furnitureSlotsHeld.TryRemove(new KeyValuePair<uint, int>(furnitureId, held))) return;
                continue;
            }
            if (furnitureSlotsHeld.TryUpdate(furnitureId, held - 1, held)) return;
        }
    }

    /// <summary>
    /// Counts every object of the type in range, reserved or not.
    /// </summary>
    public int CountOfFormTypeNear(Vector3 position, uint locationId, float radius, WorldSpaceSignature formType)
        => spawnedObjects.Values.Count(o => o.FormType == formType && o.LocationId == locationId
                                       && Vector3.Distance(o.Position, position) <= radius);

    /// <summary>
    /// Idle markers share the furniture reservation maps, so one that is reserved is left out.
    /// </summary>
    public List<TesObject> IdleMarkersNear(Vector3 position, uint locationId, float radius) =>
        spawnedObjects.Values.Where(o => o.FormType == WorldSpaceSignature.REFR_IDLM && o.LocationId == locationId
                                      && IsFurnitureFree(o.EntityId)
                                      && Vector3.Distance(o.Position, position) <= radius).ToList();

    /// <summary>
    /// Containers are also filtered by IsFurnitureFree, so a reserved container is not offered.
    /// </summary>
    public List<TesObject> ContainersNear(Vector3 position, uint locationId, float radius) =>
        spawnedObjects.Values.Where(o => o.FormType == WorldSpaceSignature.REFR_CONT && o.LocationId == locationId
                                      && IsFurnitureFree(o.EntityId)
                                      && Vector3.Distance(o.Position, position) <= radius).ToList();

    #endregion
    /// <summary>
    /// The primary registry; every other index here holds a subset of these entries.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TesObject> spawnedObjects = new();
    private readonly ConcurrentDictionary<uint, TesObject> containerObjects = new();
    /// <summary>
    /// Door buckets keyed by location and cell; doorBuckets below is the reverse map from a door to
    /// its bucket.
    /// </summary>
    private readonly ConcurrentDictionary<(uint Location, CellGrid cell), ConcurrentDictionary<uint, TesObject>> doorObjects = new();
    private readonly ConcurrentDictionary<uint, (uint Location, CellGrid cell)> doorBuckets = new();

    // Objects that currently require per-frame ticking. Kept separately from spawnedObjects so the main
    // sweep below is proportional to active scripted objects, not every REFR in the WorldSpace.
    private readonly ConcurrentDictionary<uint, TesObject> tickableObjects = new();

    /// <summary>
    /// Per-silo state. The in-use flags are overwritten from global values in the constructor;
    /// cooldowns and codes keep the initial values set here.
    /// </summary>
    public bool nukeAlphaInUse;
    public uint nukeAlphaCooldown = 60u;
    public uint nukeAlphaCode = 12345678u;
    public bool nukeBravoInUse;
    public uint nukeBravoCooldown = 60u;
    public uint nukeBravoCode = 12345678u;
    public bool nukeCharlieInUse;
    public uint nukeCharlieCooldown = 60u;
    public uint nukeCharlieCode = 12345678u;


    public List<uint> silos = [
        3051646, //Alpha
        2157870, //Bravo
        3051650, //Charlie
        ];


    /// <summary>
    /// Objects waiting out DeleteGraceMs. They stay in spawnedObjects until Tick finalizes them.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TesObject> pendingDeletions = new();
    /// <summary>
    /// Trigger objects swept by CheckTriggers each tick.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TesObject> activeTriggers = new();
    private readonly WorldStateService world;
    private readonly ESMDataService csv;
    /// <summary>
    /// Stops Tick from re-entering itself. It is a plain bool reset at the end of Tick.
    /// </summary>
    private bool inTick;

    private List<uint> nuclearWinterLayers = [];

    /// <summary>
    /// Slot key (see SlotKey) mapped to the reserving actor id.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, uint> furnitureReservations = new();
    /// <summary>
    /// Furniture id mapped to the number of slot reservations it currently has; no entry means
    /// free.
    /// </summary>
    private readonly ConcurrentDictionary<uint, int> furnitureSlotsHeld = new();
    /// <summary>
    /// Furniture id mapped to the one actor it is assigned to. This is separate from slot
    /// reservations.
    /// </summary>
    private readonly ConcurrentDictionary<uint, uint> furnitureAssignments = new();

    // Random encounters are instanced per player, a shared ref only tells us somebody was close. A story trigger
    // re-arms for the same player after this long
    private const double RETriggerRearmMs = 60000;
    /// <summary>
    /// Time, in world.Timestamp units, at which a trigger last fired for an actor. Only random
    /// encounter triggers read it back.
    /// </summary>
    private readonly ConcurrentDictionary<(uint triggerId, uint actorId), double> consumedStoryTriggerEntries = new();

    /// <summary>
    /// Presence set of actors currently inside a trigger; the byte value is unused. It turns
    /// continuous containment into single enter and leave events.
    /// </summary>
    private readonly ConcurrentDictionary<(uint triggerId, uint actorId), byte> triggerOccupants = new();

    // Contact tracking is pure data so tests can pin down when an actor enters and leaves a volume
    private readonly ConcurrentDictionary<uint, (TesObject Trap, float Radius)> activeTrapVolumes = new();
    /// <summary>
    /// Same presence pattern as triggerOccupants, for trap volumes.
    /// </summary>
    private readonly ConcurrentDictionary<(uint trapId, uint actorId), byte> trapOccupants = new();

    /// <summary>
    /// Keys are copied to lists before removing. Because the occupancy is simply dropped, no
    /// OnTriggerLeave is dispatched for the departed actor.
    /// </summary>
    public void ClearTriggerConsumptionsFor(uint actorId)
    {
        foreach (var key in consumedStoryTriggerEntries.Keys.Where(k => k.actorId == actorId).ToList())
            consumedStoryTriggerEntries.TryRemove(key, out _);
        foreach (var key in triggerOccupants.Keys.Where(k => k.actorId == actorId).ToList())
            triggerOccupants.TryRemove(key, out _);
        foreach (var key in trapOccupants.Keys.Where(k => k.actorId == actorId).ToList())
            trapOccupants.TryRemove(key, out _);
    }

    /// <summary>
    /// An object is finalized once DeleteTime + 30000 is less than world.Timestamp.
    /// </summary>
    private const uint DeleteGraceMs = 30000;

    public void RegisterPendingDeletion(TesObject obj)
    {
        // Registering again under the same id overwrites the earlier pending entry.
        pendingDeletions[obj.EntityId] = obj;
        // Leaves the tick set at once, so it stops running scripts during the grace period while
        // still being found in the registry.
        tickableObjects.TryRemove(obj.EntityId, out _);
    }

    private void FinalizeDeletion(uint entityId, TesObject obj)
    {
        // An id already taken by a newer object belongs to that object and is left alone.
        if (spawnedObjects.TryGetValue(entityId, out var current) && !ReferenceEquals(current, obj)) return;
        // The indexes are stripped by id, before the id is handed back to the pool below. If the
        // pool released the id first, a new object tracked under it could be removed by this
        // cleanup.
        spawnedObjects.TryRemove(entityId, out _);
        containerObjects.TryRemove(entityId, out _);
        UnindexDoor(entityId);

        tickableObjects.TryRemove(entityId, out _);
        activeTriggers.TryRemove(entityId, out _);
        UnregisterTrapVolume(entityId);

        // Set on the object itself, so code still holding the reference sees it as disabled.
        obj.Disabled = true;
        world.DeleteEntityFromPeerBase(entityId);
        world.Inventories.RemoveContainer(entityId);
        ClearFurnitureState(entityId);
        // The id becomes reusable only after the registry, the indexes, the inventory and the
        // furniture state are cleared.
        world.PoolService.MarkAvailable(obj.PoolType, entityId);

        Logging.Write(LogLevel.DEBUG, $"Removed deleted object {entityId.ToHex()} from tracking");

        // Each delete action runs in its own try, so one throwing action does not stop the rest.
        // The list is then cleared so no action runs twice.
        if (obj.DeleteActions.Count > 0)
        {
            foreach (var action in obj.DeleteActions)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.ERROR, $"Error during delete invoke - {ex}");
                }
            }
            obj.DeleteActions.Clear();
        }
    }

    /// <summary>
    /// Returns null for an unknown id, unlike the AnimateObject lookups, which throw.
    /// </summary>
    public TesObject? this[uint entity] => spawnedObjects.TryGetValue(entity, out var obj) ? obj: null;


    public TesObject? FindNearestInstancedActivatable(Vector3 position, uint locationId, float radius)
    {
        // The nearest activatable object within radius. radiusSq shrinks to each hit, so each
        // later candidate must be closer than the best found so far.
        TesObject? Search(bool scopeByLocation)
        {
            TesObject? nearest = null;
            float radiusSq = radius * radius;
            foreach (var pair in spawnedObjects)
            {
                var obj = pair.Value;
                if (obj == null || obj.Deleted || !obj.CanActivate) continue;
                // Only entity ids from 0xFC000000 to 0xFC7FFFFF are considered; every other object
                // is skipped.
                if (obj.EntityId < 0xFC000000 || obj.EntityId > 0xFC7FFFFF) continue;
                // Cell transitions can have LocationId 0 while the actor still carries the interior's key
                // so scope by location when known and fall back to the global scan only when it is not
                if (scopeByLocation && locationId != 0 && obj.LocationId != locationId) continue;
                float distSq = Vector3.DistanceSquared(obj.Position, position);
                if (distSq > radiusSq) continue;
                radiusSq = distSq;
                nearest = obj;
            }
            return nearest;
        }

        // The location-scoped pass runs first; the global pass runs only if it found nothing. When
        // locationId is 0, both passes test the same set.
        return Search(true) ?? Search(false);
    }

    public void PurgeLocationId(uint locationId)
    {
        // Ids are gathered into a list first. Each object is looked up again before deleting,
        // because it may already be gone.
        foreach (var objId in spawnedObjects.Where(item => item.Value.LocationId == locationId).Select(item => item.Key).ToList())
        {
            if (spawnedObjects.TryGetValue(objId, out var obj))
            {
                obj.Delete(null, false);
            }
        }
    }

    /// <summary>
    /// Raised with the object and the id that dealt the damage, when DamageDestructible reports a
    /// newly destroyed object.
    /// </summary>
    public event Action<TesObject, uint>? DestructibleDestroyed;

    public void RepairDestructible(TesObject obj)
    {
        // A null object, no destructible data for its base, or no destructible component makes
        // this a no-op.
        var info = obj == null ? null : csv.GetDestructibleInfo(obj.ReferenceFormID);
        if (info == null || !obj.HasComponent<DestructibleObjectSnapshotComponent>()) return;
        // Stage -1 means no stage entered, so the next damage walks the stages again from the
        // first.
        obj.DestructibleStage = -1;
        obj.CanActivate = true;
        obj.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
        {
            item.Health = info.Health;
            item.RefrDestroyed = false;
            item.IgnoreDamage = false;
        });
        return;
    }
    public bool DamageDestructible(uint damageBy, TesObject obj, float damage, bool selfInflicted = false)
    {
        var attacker = world?.ActorManager?.GetActor(damageBy);
        // Perk modifiers apply only to external damage from a known actor. Self damage from the
        // stage timer and nuke damage pass through unchanged.
        if (!selfInflicted && attacker?.CombatPerks is { } perks)
            damage = perks.Modify(EntryPoints.APPLY_WEAPON_DAMAGE, damage, new BabylonBotPerks.Context(
                attacker.Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0, null, 0, 0, null, obj));

        // Objects without destructible data take no damage and report false.
        if (csv.GetDestructibleInfo(obj.ReferenceFormID) is not { } info) return false;

        var locationId = obj.LocationId;
        // A base health of zero or below means the object cannot be damaged. It returns before any
        // component is created.
        if (info.Health <= 0) return false;

        // The first hit on an undamaged object creates its destructible component at full base
        // health, with no stage entered.
        if (!obj.HasComponent<DestructibleObjectSnapshotComponent>())
        {
            float objectHealth = info.Health;
            obj.EnableComponent<DestructibleObjectSnapshotComponent>();
            obj.IsDestructible = true;
            obj.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
            {
                item.Reference = obj.ReferenceFormID;
                item.RefrDestroyed = false;
                item.IgnoreDamage = false;
                item.Health = objectHealth;
            });
            obj.DestructibleStage = -1;
        }
        var snap = obj.GetComponent<DestructibleObjectSnapshotComponent>();
        // An object flagged to ignore damage still takes self-inflicted damage, so a burning stage
        // can finish it off.
        if (snap.IgnoreDamage && !selfInflicted) return false;

        // The current health and flags are copied into locals. The stage walk edits them, and the
        // component is written once at the end.
        float health = snap.Health - damage;
        bool destroyed = snap.RefrDestroyed;
        bool ignore = snap.IgnoreDamage;
        var stages = info.Stages;

        // Walks forward from the stage after the current one and stops at the first stage whose
        // threshold is below the new health, so it relies on stages running from the highest
        // threshold down. Example: thresholds 75, 50, 0, health 100, damage 60. Health becomes 40:
        // stages 0 and 1 are entered, stage 2 stops the walk (40 > 0), and DestructibleStage ends
        // at 1.
        for (var i = obj.DestructibleStage + 1; i < stages.Count; i++)
        {
            var stage = stages[i];
            if (health > stage.Health) break;
            obj.DestructibleStage = i;
            Logging.Write(LogLevel.INFO,
                $"Destructible {obj.EntityId.ToHex()} entered stage {i} (hp {health})");

            if (stage.Destroy) destroyed = true;
            if (stage.IgnoreExternalDamage) ignore = true;
            // An explosion is set off for each stage entered in this call, credited to the
            // damaging actor.
            if (stage.Explosion != 0)
                world.Projectiles.DetonateExplosion(stage.Explosion, obj.Position, locationId,
                    world.ActorManager.GetActor(damageBy));

            // At most one timer per object; a zero SelfDamageTimer means none is running.
            if (stage.SelfDamagePerSec > 0 && obj.SelfDamageTimer == 0)
            {
                Logging.Write(LogLevel.INFO, $"Self dmg timer started for obj {obj.EntityId.ToHex()}");
                // Every second, the timer applies the current stage's self damage as
                // self-inflicted. It deletes itself and clears the id once the stage deals none or
                // health reaches zero, so a later stage can start a new timer.
                obj.SelfDamageTimer = world.TimerService.CreateTimer(1.0, id =>
                {
                    var cur = obj.DestructibleStage >= 0 && obj.DestructibleStage < stages.Count
                        ? stages[obj.DestructibleStage]
                        : null;
                    if (cur is { SelfDamagePerSec: > 0 })
                        DamageDestructible(damageBy, obj, cur.SelfDamagePerSec, true);

                    if (cur is not { SelfDamagePerSec: > 0 } ||
                        obj.GetComponent<DestructibleObjectSnapshotComponent>().Health <= 0)
                    {
                        world.TimerService.Delete(id);
                        obj.SelfDamageTimer = 0U;
                    }
                });
            }

            // External damage cannot pass a capping stage in one hit. Health is clamped to that
            // stage's threshold and the walk stops. Example: threshold 50 and health 10 leaves
            // health at 50.
            if (stage.CapDamage && !selfInflicted)
            {
                health = stage.Health;
                break;
            }
        }

        // Health is floored at 0 and further external damage is ignored from then on.
        if (health <= 0)
        {
            health = 0;
            ignore = true;
            // Fully destroyed - always fire the final destroy, even if a stage already flagged destroyed
            if (stages.Any(stage => stage.Destroy)) destroyed = true;
        }

        // Health and both flags are written back together in one component update.
        obj.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
        {
            item.Health = health;
            item.RefrDestroyed = destroyed;
            item.IgnoreDamage = ignore;
        });

        // The world sim removal, the event and the return value all use the same test of the new
        // destroyed flag against the component's prior flag.
        if (destroyed && !snap.RefrDestroyed)
        {
            world.WorldSim?.RemoveDestructible(locationId, obj.Position, obj.EntityId);
            world.WorldSim?.RemoveBuiltObject(obj.EntityId, obj.Position, locationId);
        }

        if (destroyed && !snap.RefrDestroyed)
            DestructibleDestroyed?.Invoke(obj, damageBy);

        return destroyed && !snap.RefrDestroyed;
    }

    #region Destructibles

    // REFRs that can react to explosive damage
    public List<TesObject> DestructiblesWithinRange(Vector3 position, uint locationId, float radius)
    {
        // Squared distances, so no square root is taken per object.
        float radiusSq = radius * radius;
        List<TesObject> found = [];
        foreach (var pair in spawnedObjects)
        {
            var obj = pair.Value;
            if (obj == null || obj.Deleted || !obj.IsDestructible) continue;
            // A location id of 0 matches objects in any location.
            if (locationId != 0 && obj.LocationId != locationId) continue;
            if (Vector3.DistanceSquared(obj.Position, position) <= radiusSq) found.Add(obj);
        }
        return found;
    }

    private bool BaseIsDestructible(uint baseId)
    {
        // Id 0 is answered false without touching the cache.
        if (baseId == 0) return false;
        // Cached per base id. A base with no destructible data or zero health counts as not
        // destructible.
        return baseIsDestructible.GetOrAdd(baseId, id =>
        {
            var info = csv.GetDestructibleInfo(id);
            return info != null && info.Health > 0;
        });
    }

    /// <summary>
    /// What a cell's placed record says about a destructible reference that may not be spawned yet:
    /// its form id, base, position and signature.
    /// </summary>
    private readonly record struct PlacedDestructible(uint FormId, uint BaseId, Vector3 Position, WorldSpaceSignature Signature);

    private readonly ConcurrentDictionary<uint, bool> baseIsDestructible = [];
    /// <summary>
    /// One array per cell id, filled on first request and never refreshed.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PlacedDestructible[]> placedDestructiblesByCell = [];

    private PlacedDestructible[] PlacedDestructiblesInCell(uint cellId) =>
        placedDestructiblesByCell.GetOrAdd(cellId, id =>
        {
            // If the cell's children are unavailable, an empty array is cached, so that cell is
            // not read again.
            var children = world.ESM?.GetRawCellChildren(id);
            if (children == null) return [];

            List<PlacedDestructible> found = [];
            foreach (var child in children)
            {
                // Only non-deleted REFR children whose base is destructible are collected, and
                // only those whose model can be queried for a position.
                if (child.Deleted || child.RecordTag != "REFR") continue;
                if (!BaseIsDestructible(child.BaseObject)) continue;
                var model = csv.QueryByFormID(child.FormId);
                if (model != null) found.Add(new PlacedDestructible(child.FormId, child.BaseObject, model.GetPosition(), model.signature));
            }
            return found.ToArray();
        });

    // Dedups by entity: a REFR found both live and in its placed cell must not be counted twice
    public List<TesObject> DestructiblesInBlast(Vector3 center, uint locationId, float radius, bool horizontal = false)
    {
        // With horizontal set, only X and Y count, so a target above or below the centre is still
        // inside.
        bool Within(Vector3 p)
            => horizontal
                ? Vector2.DistanceSquared(new Vector2(p.X, p.Y), new Vector2(center.X, center.Y)) <= radius * radius
                : Vector3.DistanceSquared(p, center) <= radius * radius;

        // Keyed by entity id, so an object reached both live and through its placed cell appears
        // once.
        var found = new Dictionary<uint, TesObject>();
        foreach (var obj in spawnedObjects.Values)
        {
            if (obj == null || obj.Deleted || !obj.IsDestructible) continue;
            if (locationId != 0 && obj.LocationId != locationId) continue;
            if (Within(obj.Position)) found[obj.EntityId] = obj;
        }

        // Exterior cells the blast reaches that nobody is standing in yet. Radius 0 has no extent to cover.
        if (locationId == WorldStateService.Appalachia && radius > 0)
        {
            // Cell indexes covering the blast square, using floor so negative coordinates round
            // down. Example: centre X 5000 and radius 1000 give floor(4000 / 4096) = 0 to
            // floor(6000 / 4096) = 1.
            var minX = (int)MathF.Floor((center.X - radius) / ExteriorCellSize);
            var maxX = (int)MathF.Floor((center.X + radius) / ExteriorCellSize);
            var minY = (int)MathF.Floor((center.Y - radius) / ExteriorCellSize);
            var maxY = (int)MathF.Floor((center.Y + radius) / ExteriorCellSize);

            for (var gridX = minX; gridX <= maxX; gridX++)
                for (var gridY = minY; gridY <= maxY; gridY++)
                {
                    // An id of 0 means there is no exterior cell at that grid position.
                    var cellId = csv.GetExteriorCellId(WorldStateService.Appalachia, gridX, gridY);
                    if (cellId == 0) continue;
                    foreach (var placed in PlacedDestructiblesInCell(cellId))
                    {
                        if (found.ContainsKey(placed.FormId) || !Within(placed.Position)) continue;

                        // A live tracked copy is preferred to the record data, so damage lands on
                        // the object peers already see.
                        if (spawnedObjects.TryGetValue(placed.FormId, out var live) && !live.Deleted)
                        {
                            found[placed.FormId] = live;
                            continue;
                        }

                        // Never tracked, so it would never take the damage and would later show up pristine.
                        var track = TrackObject(placed.FormId, 0, placed.BaseId, false, default, default, 0,
                            placed.Signature);
                        // TrackObject is called without a location, so position and location come
                        // from the placed record unless it already had them.
                        if (track == null) continue;
                        if (track.Position == Vector3.Zero) track.Position = placed.Position;
                        if (track.LocationId == 0) track.LocationId = locationId;
                        found[placed.FormId] = track;
                    }
                }
        }

        return found.Values.ToList();
    }

    /// <summary>
    /// Each target takes 1,000,000 as self-inflicted damage, so perks are not applied and
    /// ignore-damage flags do not shield it. Only objects that DamageDestructible reports as newly
    /// destroyed are counted.
    /// </summary>
    public int DestroyDestructiblesInCircle(Vector3 center, uint locationId, float radius, uint damageBy)
    {
        var destroyed = 0;
        // Horizontal range - the crater is a flat circle, an aircraft overhead is not "in the radius"
        foreach (var candidate in DestructiblesInBlast(center, locationId, radius, horizontal: true))
            if (DamageDestructible(damageBy, candidate, NukeDestructibleDamage, true)) destroyed++;

        Logging.Write(LogLevel.WARNING,
            $"Nuke at {center} radius {radius}: {destroyed} destructible object(s) destroyed");
        return destroyed;
    }

    public void PurgeAll()
    {

        // Every tracked object is deleted through its own Delete; enumerating the concurrent
        // dictionary tolerates removals during the loop.
        foreach (var objId in spawnedObjects)
        {
            objId.Value.Delete();
        }
    }
    #endregion

    #region Placed water

    /// <summary>
    /// Base form id mapped to its local water footprint, or null when the base yields no usable
    /// surface.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (Vector2 Min, Vector2 Max)?> placedWaterShapes = new();
    /// <summary>
    /// Water volumes by host entity id. placedWaterBuckets files the same volumes under each
    /// location and cell they touch.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PlacedWaterVolume> placedWaterVolumes = new();
    private readonly ConcurrentDictionary<(uint Location, CellGrid cell), ConcurrentDictionary<uint, PlacedWaterVolume>> placedWaterBuckets = new();
    /// <summary>
    /// Location and cell pairs whose placed water has been read, so nothing is loaded twice.
    /// </summary>
    private readonly ConcurrentDictionary<(uint Location, CellGrid cell), byte> placedWaterLoadedCells = new();

    // Placed water refs are loaded lazily, and only for locations that are actually queried.
    private void EnsurePlacedWaterLoaded(uint locationId, CellGrid grid)
    {
        // Without ESM data, nothing can be loaded and the call returns.
        var esm = world?.ESM;
        if (esm == null || placedWaterLoadedCells == null) return;

        if (locationId != WorldStateService.Appalachia)
        {
            // Any location other than Appalachia is loaded as a whole, once, under the (location,
            // CellGrid.zero) key. The claim is made before loading, so a concurrent caller does
            // not load it again.
            if (!placedWaterLoadedCells.TryAdd((locationId, CellGrid.zero), 0)) return;
            // The location is resolved to a cell id through the world sim, falling back to the
            // location id itself.
            var cellId = world.WorldSim?.ResolveLocation(locationId) ?? locationId;
            LoadPlacedWaterRefs(esm.GetRawCellChildren(cellId), locationId);
            return;
        }

        // Three by three exterior cells: a lake or a reservoir dam reaches past the cell it is placed in
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            var cell = new CellGrid(grid.X + dx, grid.Y + dy);
            // Each cell is claimed before it is read; a cell already claimed is skipped even if
            // its earlier load found nothing.
            if (!placedWaterLoadedCells.TryAdd((WorldStateService.Appalachia, cell), 0)) continue;

            var exterior = esm.GetExteriorCellAtGrid(cell.X, cell.Y);
            if (exterior != null) LoadPlacedWaterRefs(esm.GetRawCellChildren(exterior.FormID), locationId);
            // Persistent references at the grid are added as well as the cell's own children.
            foreach (var obj in esm.GetPersistentRefsAtGrid(cell.X, cell.Y) ?? [])
                AddPlacedWaterRef(obj, locationId);
        }
    }

    private void LoadPlacedWaterRefs(List<ESMService.RawCellChild> children, uint locationId)
    {
        if (children == null) return;
        foreach (var child in children)
        {
            // Only non-deleted REFR children whose base is an ACTI with a water footprint are read
            // in full.
            if (child.Deleted || child.RecordTag != "REFR" || child.BaseTag != "ACTI") continue;
            if (PlacedWaterShape(child.BaseObject) == null) continue;
            AddPlacedWaterRef(world.ESM.GetRawTyped<REFR>(child.FormId, "REFR"), locationId);
        }
    }

    private void AddPlacedWaterRef(REFR placed, uint locationId)
    {
        // A null record, a missing base, or a base without a footprint adds nothing.
        if (placed == null || placed.Reference == 0 || PlacedWaterShape(placed.Reference) == null) return;

        // An initially disabled ref is not shown, so registering it would add a surface for an object nobody can see
        if (placed.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled)) return;

        // The Mara_Hoth layer's water only counts on Hoth servers
        if (placed.Layer == 0x3C3E41
            && Settings.Instance.ServerMode != Common.WorldTypes.Hoth) return;

        // The host object exists only for the water index. It is never put in spawnedObjects, so
        // PlacedWaterIsOff looks for a live copy under the same id.
        var obj = new TesObject(placed.FormID, placed.ResourceId, PoolTypes.SERVER, [], false)
        {
            FormType = WorldSpaceSignature.REFR_ACTI,
            ReferenceFormID = placed.Reference,
            Position = placed.Position.ToVector3(),
            Rotation = placed.Rotation.ToVector3() * TypeHelpers.DegToRad,
            Scale = placed.Scale > 0 ? placed.Scale : 1f,
            LocationId = locationId
        };
        IndexIfPlacedWater(obj);
    }

    // A live spawned copy of the host decides whether its water is switched off
    private bool PlacedWaterIsOff(TesObject host)
    {
        // A different, non-deleted live object under the host's id decides by its Disabled flag.
        // Otherwise the host's own flags decide.
        if (spawnedObjects != null && spawnedObjects.TryGetValue(host.EntityId, out var live) && !ReferenceEquals(live, host)
            && !live.Deleted)
            return live.Disabled;
        return host.Disabled || host.Deleted;
    }

    /// <summary>
    /// Needs an ACTI with a non-zero water type and object bounds. Min and max are taken per axis
    /// across the PositionX/Width and PositionY/Depth pairs, so their order does not matter.
    /// Example: PositionX 100 and Width -100 give X from -100 to 100. The result, null included, is
    /// cached per base.
    /// </summary>
    private (Vector2 Min, Vector2 Max)? PlacedWaterShape(uint baseFormId) => placedWaterShapes.GetOrAdd(baseFormId, id =>
    {
        var acti = world.DataService?.Get<ACTI>(id);
        if (acti == null || acti.Watertype == 0 || acti.Objectbounds is not { } bounds) return default;
        var (min, max) = (new Vector2(MathF.Min(bounds.PositionX, bounds.Width), MathF.Min(bounds.PositionY, bounds.Depth)),
                          new Vector2(MathF.Max(bounds.PositionX, bounds.Width), MathF.Max(bounds.PositionY, bounds.Depth)));
        // A side shorter than one unit counts as no surface and caches null.
        return max.X - min.X < 1f || max.Y - min.Y < 1f ? default : (min, max);   // degenerate footprint, no surface
    });

    internal void IndexIfPlacedWater(TesObject obj)
    {
        // Only ACTI references with a base form are considered.
        if (obj == null || obj.FormType != WorldSpaceSignature.REFR_ACTI || obj.ReferenceFormID == 0
            || placedWaterShapes == null) return;
        if (PlacedWaterShape(obj.ReferenceFormID) is not (var localMin, var localMax)) return;

        // Any earlier volume for this id is removed first, so a moved or rotated host is re-filed
        // cleanly.
        UnindexPlacedWater(obj.EntityId);
        // If Create rejects the placement, the object stays unindexed.
        if (PlacedWaterVolume.Create(obj, localMin, localMax) is not { } volume) return;

        placedWaterVolumes[obj.EntityId] = volume;
        foreach (var bucket in volume.Buckets)
            placedWaterBuckets.GetOrAdd(bucket, _ => new())[obj.EntityId] = volume;
    }

    private void UnindexPlacedWater(uint entityId)
    {
        // Removes the volume, then drops it from each bucket it was filed in.
        if (placedWaterVolumes == null || !placedWaterVolumes.TryRemove(entityId, out var volume)) return;
        foreach (var bucket in volume.Buckets)
            if (placedWaterBuckets.TryGetValue(bucket, out var members)) members.TryRemove(entityId, out _);
    }

    // Surface height of any flat placed-water REFR whose footprint covers this point, highest wins.
    // Depth is then surface minus feet, <= 0 means not in the water.
    public bool TryGetPlacedWaterSurface(uint locationId, Vector3 feet, out float surface)
    {
        surface = float.NegativeInfinity;
        if (placedWaterBuckets == null) return false;

        // Only the feet's own cell bucket is read. Volumes were filed in every cell their
        // footprint and margin touch, so any volume covering this point is in it.
        var grid = CellSpaceHelper.ToCell(feet);
        EnsurePlacedWaterLoaded(locationId, grid);
        if (!placedWaterBuckets.TryGetValue((locationId, grid), out var bucket) || bucket.IsEmpty) return false;

        bool any = false;
        foreach (var volume in bucket.Values)
        {
            // Skips hosts that are switched off, and volumes whose footprint, widened by the
            // margin, does not contain the point.
            if (PlacedWaterIsOff(volume.Ref) || !volume.TrySurfaceAt(feet.X, feet.Y, out var h)) continue;

            // Downward only - above the surface is a roof over water, not water
            var depth = h - feet.Z;
            // Depth must be above 0 and at most 2048.
            if (depth <= 0 || depth > MaxPlacedWaterDepth) continue;

            // Only a surface higher than the best so far can replace it.
            if (h <= surface) continue;
            // A ceiling between the feet and the surface means the water is above some other floor
            if (world?.WorldSim is { } sim && 16f + sim.CeilingDistance(feet, locationId, depth) < depth - 1f) continue;
            surface = h;
            any = true;
        }
        return any;
    }

    // Deepest a placed water surface may lie above the feet and still count
    private const float MaxPlacedWaterDepth = 2048f;

    /// <summary>
    /// One placed water surface: the plane through the host's origin with its transformed normal,
    /// plus the inverse transform for footprint tests.
    /// </summary>
    internal sealed class PlacedWaterVolume
    {
        // Only near-horizontal surfaces count as water
        private const float MinSurfaceNormalZ = 0.5f;
        /// <summary>
        /// World units of slack around the footprint, used both for bucketing and for the point
        /// test.
        /// </summary>
        private const float FootprintMargin = 8f;

        public TesObject Ref { get; private init; }

        // REFR placement inverted once so the point test works in the prop's own AABB frame
        public Matrix4x4 WorldToLocal { get; private init; }
        public Vector3 Origin { get; private init; }
        public Vector3 Normal { get; private init; }
        public Vector2 LocalMin { get; private init; }
        public Vector2 LocalMax { get; private init; }
        public float LocalMargin { get; private init; }
        public (uint Location, CellGrid cell)[] Buckets { get; private init; }

        internal static PlacedWaterVolume Create(TesObject obj, Vector2 localMin, Vector2 localMax)
        {
            float scale = obj.Scale > 0 ? obj.Scale : 1f;
            var world = NifGeometryExtractor.ReferenceMatrix(obj.Position, obj.Rotation, scale);
            // A placement matrix that cannot be inverted yields no volume.
            if (!Matrix4x4.Invert(world, out var invert)) return null;

            // TransformNormal ignores translation, so this is the host's local up axis turned into
            // world space, including rotation and scale.
            var normal = Vector3.TransformNormal(Vector3.UnitZ, world);
            if (normal.LengthSquared() < 1e-6f) return null;
            normal = Vector3.Normalize(normal);
            // A normal with Z below 0.5 is tilted more than 60 degrees from vertical and is
            // rejected.
            if (normal.Z < MinSurfaceNormalZ) return null;

            // Footprint corners in world space, bucketed with the margin around them
            Vector3[] corners =
            [
                Vector3.Transform(new Vector3(localMin.X, localMin.Y, 0), world),
                Vector3.Transform(new Vector3(localMax.X, localMin.Y, 0), world),
                Vector3.Transform(new Vector3(localMax.X, localMax.Y, 0), world),
                Vector3.Transform(new Vector3(localMin.X, localMax.Y, 0), world),
            ];
            // World-space axis-aligned box of the four transformed corners; the buckets are cut
            // from it.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var c in corners)
            {
                minX = MathF.Min(minX, c.X);
                maxX = MathF.Max(maxX, c.X);
                minY = MathF.Min(minY, c.Y);
                maxY = MathF.Max(maxY, c.Y);
            }
            var (loBucket, hiBucket) = (CellSpaceHelper.ToCell(new Vector3(minX - FootprintMargin, minY - FootprintMargin, 0)),
                                        CellSpaceHelper.ToCell(new Vector3(maxX + FootprintMargin, maxY + FootprintMargin, 0)));
            List<(uint, CellGrid)> buckets = [];
            // Every cell in the widened box is filed under the host's location.
            for (int x = loBucket.X; x <= hiBucket.X; x++)
                for (int y = loBucket.Y; y <= hiBucket.Y; y++)
                    buckets.Add((obj.LocationId, new CellGrid(x, y)));

            return new PlacedWaterVolume
            {
                Ref = obj,
                WorldToLocal = invert,
                Origin = obj.Position,
                Normal = normal,
                LocalMin = localMin,
                LocalMax = localMax,
                LocalMargin = FootprintMargin / scale,
                Buckets = buckets.ToArray()
            };
        }

        internal bool TrySurfaceAt(float x, float y, out float surface)
        {
            // Solves the plane equation n · (p − origin) = 0 for z at (x, y). Normal.Z is at least
            // 0.5, so the division is never by zero.
            surface = Origin.Z - (Normal.X * (x - Origin.X) + Normal.Y * (y - Origin.Y)) / Normal.Z;
            // The surface point is taken back into the host's frame, and only local X and Y are
            // compared with the footprint; local Z is not tested.
            var local = Vector3.Transform(new Vector3(x, y, surface), WorldToLocal);
            return local.X >= LocalMin.X - LocalMargin && local.X <= LocalMax.X + LocalMargin
                && local.Y >= LocalMin.Y - LocalMargin && local.Y <= LocalMax.Y + LocalMargin;
        }
    }
    #endregion

    #region WorldLifecycle

    // Cells either side of a player's cell in which scripted objects keep ticking
    private static int ObjectScriptRadius => CellManager.StreamRadius;

    public void Tick(float deltaTime)
    {
        // A pass never re-enters itself
        if (inTick) return;
        // Set before any work and cleared only at the end of the pass.
        inTick = true;

        if (!pendingDeletions.IsEmpty)
        {
            // TryRemove with the pair removes the entry only if it still holds the same object, so
            // a fresh registration under the id during the pass is kept.
            foreach (var pending in pendingDeletions)
            {
                if (pending.Value.DeleteTime + DeleteGraceMs < world.Timestamp)
                {
                    FinalizeDeletion(pending.Key, pending.Value);
                    pendingDeletions.TryRemove(pending);
                }
            }
        }

        // Hoisted out of the walk loop so each object does not probe every peer every tick. Appalachia resolves
        // per cell, other locations as a whole
        HashSet<uint> tickLocations = null;
        HashSet<CellGrid> tickCells = null;
        // Every peer adds its location. Peers in Appalachia also add the square of cells around
        // them: with a radius of 2, that is 25 cells per peer.
        foreach (var session in world.ActorManager.GetPeers())
        {
            var actor = session.ActiveActor;
            if (actor == null) continue;

            (tickLocations ?? (tickLocations = [])).Add(actor.LocationId);
            if (actor.LocationId != WorldStateService.Appalachia) continue;

            tickCells ??= [];
            for (var dx = -ObjectScriptRadius; dx <= ObjectScriptRadius; dx++)
                for (var dy = -ObjectScriptRadius; dy <= ObjectScriptRadius; dy++)
                    tickCells.Add(new CellGrid(actor.CurrentCell.X + dx, actor.CurrentCell.Y + dy));
        }

        // With no peers at all, nothing is in scope and only setup ticks run.
        bool anyPeer = tickLocations != null;
        long scanStarted = Stopwatch.GetTimestamp();
        int walked = 0, setups = 0, ongoing = 0;
        Dictionary<string, (int Count, double Ms)> ongoingByScript = null;
        foreach (var item in tickableObjects)
        {
            var obj = item.Value;
            // Deleted objects, actors and objects that no longer need ticking are dropped from the
            // set without running.
            if (obj.Deleted || obj is Actor || !obj.NeedsTick)
            {
                tickableObjects.TryRemove(item.Key, out _);
                continue;
            }

            walked++;

            // Setup (OnLoad/Load3D) always ticks. Ongoing work only ticks when a client is near enough to see the result
            bool inScope = anyPeer && (obj.LocationId == WorldStateService.Appalachia
                ? tickCells != null && tickCells.Contains(CellSpaceHelper.ToCell(obj.Position))
                : tickLocations.Contains(obj.LocationId));
            // An object whose bounds check is not complete is still in setup, so it ticks even
            // with no player near.
            bool setup = !obj.CompleteBoundsCheck;

            if (setup || inScope)
            {
                long tickStart = Stopwatch.GetTimestamp();
                obj.Tick(deltaTime);
                // Per-object cost in milliseconds, from Stopwatch ticks.
                double tickMs = (Stopwatch.GetTimestamp() - tickStart) * 1000.0 / Stopwatch.Frequency;
                if (setup) setups++;
                else
                {
                    ongoing++;
                    // Ongoing ticks are grouped by the object's first script name, or "(none)",
                    // for the slow-pass report.
                    string script = "(none)";
                    if (obj.VirtualMachine is { } vm)
                        foreach (var entry in vm.Scripts) { script = entry.Scriptname; break; }
                    ongoingByScript ??= [];
                    ongoingByScript.TryGetValue(script, out var prior);
                    ongoingByScript[script] = (prior.Count + 1, prior.Ms + tickMs);
                }
            }

            // Checked again after ticking, so an object that finished its work leaves the set this
            // pass.
            if (!obj.NeedsTick) tickableObjects.TryRemove(item.Key, out _);
        }

        double scanMs = (Stopwatch.GetTimestamp() - scanStarted) * 1000.0 / Stopwatch.Frequency;

        long triggersStarted = Stopwatch.GetTimestamp();
        // Triggers and traps run after all objects have ticked, each timed on its own.
        CheckTriggers();
        double triggersMs = (Stopwatch.GetTimestamp() - triggersStarted) * 1000.0 / Stopwatch.Frequency;

        long trapsStarted = Stopwatch.GetTimestamp();
        CheckTrapContacts();
        double trapsMs = (Stopwatch.GetTimestamp() - trapsStarted) * 1000.0 / Stopwatch.Frequency;
        inTick = false;

        double total = scanMs + triggersMs + trapsMs;
        // Only a pass over 100 ms is logged, with the ten most expensive script groups.
        if (total > 100)
        {
            StringBuilder detail = new();
            detail.AppendFormat(
                "ObjPhase {0:0}ms | walk {1:0}ms (tickable {2}, walked {3}, setup {4}, ongoing {5}) triggers {6:0}ms/{7} traps {8:0}ms.",
                total, scanMs, tickableObjects.Count, walked, setups, ongoing, triggersMs, activeTriggers.Count, trapsMs);
            if (ongoingByScript != null)
            {
                detail.Append(" TopOngoing:");
                foreach (var entry in ongoingByScript.OrderByDescending(x => x.Value.Ms).Take(10))
                    detail.AppendFormat(" [{0} x{1} {2:0.0}ms]", entry.Key, entry.Value.Count, entry.Value.Ms);
            }
            Logging.Write(LogLevel.WARNING, detail.ToString());
        }
    }

    /// <summary>
    /// A trigger already registered stays as it was.
    /// </summary>
    public void RegisterTrigger(TesObject trigger) => activeTriggers.TryAdd(trigger.EntityId, trigger);
    public bool IsTriggerRegistered(uint entityId) => activeTriggers.ContainsKey(entityId);
    /// <summary>
    /// Drops the trigger with all its consumption and occupancy entries. No leave events are
    /// dispatched for actors that were inside.
    /// </summary>
    public void UnregisterTrigger(uint entityId)
    {
        activeTriggers.TryRemove(entityId, out _);
        foreach (var key in consumedStoryTriggerEntries.Keys.Where(k => k.triggerId == entityId).ToList())
            consumedStoryTriggerEntries.TryRemove(key, out _);
        foreach (var key in triggerOccupants.Keys.Where(k => k.triggerId == entityId).ToList())
            triggerOccupants.TryRemove(key, out _);
    }

    public bool IsTriggerOccupant(uint triggerId, uint actorId) => triggerOccupants.ContainsKey((triggerId, actorId));

    /// <summary>
    /// Leave notifications go out only when the actor really was inside, so an actor staying
    /// outside gets none.
    /// </summary>
    private void ReleaseTriggerOccupancy(TesObject trigger, Actor actor)
    {
        if (trigger == null || actor == null) return;
        if (!triggerOccupants.TryRemove((trigger.EntityId, actor.EntityId), out _)) return;
        world.StoryTellers?.NotifyBoundsLeft(actor, trigger.EntityId);
        trigger.DispatchScriptEvent("OnTriggerLeave", actor);
    }

    /// <summary>
    /// A positive radius makes the volume a sphere; zero or below uses the trap's box (see
    /// CheckTrapContacts).
    /// </summary>
    public void RegisterTrapVolume(TesObject trap, float radius)
        => activeTrapVolumes.TryAdd(trap.EntityId, (trap, radius));

    public bool IsTrapVolumeRegistered(uint entityId) => activeTrapVolumes.ContainsKey(entityId);

    // Always sim owned, so the client never writes the shared grid's ACTIVSTATE - this server is the sole
    // authority over that global power state
    public bool RegisterClientOwnedVault51Grid(REFR reference, uint location)
    {
        // Returns false when the reference is not an ACTI or the location and script adapter do
        // not call for contact tracking. A true result means the reference was handled here.
        if (reference.ReferenceSignature == null
            || reference.ReferenceSignature.ToESMSignature() != WorldSpaceSignature.REFR_ACTI
            || !Vault51Access.NeedsClientOwnedContactTracking(location, reference.Virtualmachineadapter)) return false;
        // An adapter that carries no kBlue says nothing about the base object - only then may the
        // authored ACTI editor id stand in for the evidence
        if (Vault51Access.LaserGridRequirement(reference.Virtualmachineadapter) == null
            && world.DataService.Get<ACTI>(reference.Reference)?.EditorId?.Contains("LaserGrid", StringComparison.OrdinalIgnoreCase) != true)
            return false;
        // Already registered means already handled, so nothing is rebuilt.
        if (IsTrapVolumeRegistered(reference.FormID)) return true;

        // A standalone object used only as a trap volume; it is not added to spawnedObjects.
        var trap = new TesObject(reference.FormID, reference.ResourceId, PoolTypes.SERVER, [], false)
        {
            ReferenceFormID = reference.Reference,
            Position = reference.Position.ToVector3(),
            Rotation = reference.Rotation.ToVector3() * TypeHelpers.DegToRad,
            LocationId = location,
            Scale = reference.Scale > 0 ? reference.Scale : 1f
        };
        trap.InitVirtualMachine();
        trap.EnsureBoundsAndTriggerRegistered();
        // The bounds rotation is taken from the placement rotation set above.
        trap.BoundsRotation = trap.Rotation;
        var script = trap.VirtualMachine?.ContactVolume;
        // Without a contact volume script or bounds, nothing is registered, yet true is still
        // returned.
        if (script == null || trap.Bounds == default)
        {
            Logging.Write(LogLevel.DEBUG, $"Vault 51 contact grid {reference.FormID:X8}: missing contact volume or bounds");
            return true;
        }

        RegisterTrapVolume(trap, script.Radius);
        Logging.Write(LogLevel.INFO, $"Vault 51 contact grid {trap.EntityId:X8}: registered at {trap.Position}, bounds {trap.Bounds}");
        return true;
    }

    public void UnregisterTrapVolume(uint entityId)
    {
        // Drops the volume and every occupancy for it. No leave events are dispatched.
        activeTrapVolumes.TryRemove(entityId, out _);
        foreach (var key in trapOccupants.Keys.Where(k => k.trapId == entityId).ToList())
            trapOccupants.TryRemove(key, out _);
    }

    // One full sweep per tick over every trigger and every peer
    private void CheckTriggers()
    {
        // Nothing to sweep when no trigger is registered.
        if (activeTriggers.IsEmpty) return;

        foreach (var trigger in activeTriggers.Values)
        {
            // Deleted triggers and triggers without bounds are unregistered during the sweep.
            if (trigger.Deleted || trigger.Bounds == default)
            {
                UnregisterTrigger(trigger.EntityId);
                continue;
            }

            // The box and the resolved interior location are computed once per trigger and reused
            // for every peer.
            var triggerBox = trigger.GetTriggerBox();
            bool triggerIsInterior = trigger.LocationId != WorldStateService.Appalachia;

            // A random encounter that retriggers on load fires whenever the player is within streaming range of
            // its cell, not only inside its box
            bool randomCellRetrigger = trigger.IsRandomEncounterTrigger()
                && (trigger.VirtualMachine?.GetBooleanProperty("retriggerscript", "TriggerOnLoad") ?? false);

            // Cell once per trigger, not per peer
            var triggerCell = triggerIsInterior ? default : CellSpaceHelper.ToCell(trigger.Position);
            var triggerLocation = triggerIsInterior ? world.WorldSim.ResolveLocation(trigger.LocationId) : 0u;

            foreach (var peer in world.ActorManager.GetPeers())
            {
                var player = peer.ActiveActor;
                if (player == null) continue;

                var pos = player.Position;
                if (triggerIsInterior)
                {
                    // A player outside the trigger's instance scope is treated as having left.
                    if (!InstanceTriggerScope.Matches(trigger.LocationId, player.LocationId, triggerLocation,
                            world.WorldSim.ResolveLocation(player.LocationId)))
                    {
                        ReleaseTriggerOccupancy(trigger, player);
                        continue;
                    }
                    // Interior positions are folded into the trigger's cell frame before the box
                    // test.
                    pos = WrapToCellFrame(pos, trigger.Position);
                }
                else if (player.LocationId != trigger.LocationId)
                {
                    ReleaseTriggerOccupancy(trigger, player);
                    continue;
                }

                var key = (trigger.EntityId, player.EntityId);
                // Triggers that retrigger on load only need the player's cell within stream radius
                // in the exterior; in an interior, a matching scope is enough. All others need the
                // player inside the box.
                if (!(randomCellRetrigger
                        ? triggerIsInterior || IsCellInStreamRadius(triggerCell, player.CurrentCell, CellManager.StreamRadius)
                        : triggerBox.Contains(pos)))
                {
                    ReleaseTriggerOccupancy(trigger, player);
                    continue;
                }
                bool storyTrigger = trigger.IsRandomEncounterTrigger();

                // Edge trigger, not level trigger
                if (!triggerOccupants.TryAdd(key, 0)) continue;

                // An encounter arms once per player within the re-arm window
                if (storyTrigger && consumedStoryTriggerEntries.TryGetValue(key, out var consumedAt)
                                 && world.Timestamp - consumedAt < RETriggerRearmMs) continue;

                // The time is recorded for every entering pair, but only random encounter triggers
                // check it.
                consumedStoryTriggerEntries[key] = world.Timestamp;

                // A story trigger runs its own scripts for the entering player
                if (storyTrigger)
                {
                    // After a story trigger runs its scripts, the peer loop stops. Peers not yet
                    // reached get their enter on a later tick, since no occupancy was added for
                    // them.
                    trigger.RunScripts(player);
                    break;
                }

                // Storytellers are told first. Only if none took the entry, and the trigger still
                // exists, does it activate for this peer, which also ends the peer loop.
                var notified = world.StoryTellers.NotifyBoundsEntered(player, trigger.EntityId);
                trigger.DispatchScriptEvent("OnTriggerEnter", player);
                if (!notified && !trigger.Deleted)
                {
                    trigger.ActivateTrigger(peer);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A square test on both axes. Example: cells (10,10) and (12,9) with radius 2 give true;
    /// (13,10) gives false.
    /// </summary>
    internal static bool IsCellInStreamRadius(CellGrid triggerCell, CellGrid actorCell, int radius)
        => Math.Abs(triggerCell.X - actorCell.X) <= radius
        && Math.Abs(triggerCell.Y - actorCell.Y) <= radius;

    // Sphere volumes test distance to the centre, box volumes the trigger box or the script's own contact volume
    private void CheckTrapContacts()
    {
        // Nothing to sweep when no trap volume is registered.
        if (activeTrapVolumes.IsEmpty) return;
        foreach (var (trap, radius) in activeTrapVolumes.Values)
        {
            // Deleted or disabled traps are unregistered during the sweep.
            if (trap.Deleted || trap.Disabled)
            {
                UnregisterTrapVolume(trap.EntityId);
                continue;
            }

            bool interior = trap.LocationId != WorldStateService.Appalachia;
            var location = interior ? world.WorldSim.ResolveLocation(trap.LocationId) : 0u;
            // The box is only fetched for box volumes.
            var box = radius > 0 ? null : trap.GetTriggerBox();
            // Sphere centre in cell space for interiors, matching a player's position there
            var centre = interior ? trap.CurrentCellSpace : trap.Position;
            foreach (var peer in world.ActorManager.GetPeers())
            {
                var player = peer?.ActiveActor;
                if (player == null || player.Disabled) continue;

                var key = (trap.EntityId, player.EntityId);
                var pos = player.Position;
                if (interior)
                {
                    // A trap location in the 0xFC000000 to 0xFC7FFFFF range must match the
                    // player's location id exactly; any other interior is compared through the
                    // resolved location.
                    if (trap.LocationId >= 0xFC000000 && trap.LocationId <= 0xFC7FFFFF
                        ? player.LocationId != trap.LocationId
                        : world.WorldSim.ResolveLocation(player.LocationId) != location)
                    {
                        trapOccupants.TryRemove(key, out _);
                        continue;
                    }
                    pos = WrapToCellFrame(pos, trap.Position);
                }
                else if (player.LocationId != trap.LocationId)
                {
                    trapOccupants.TryRemove(key, out _);
                    continue;
                }

                // Sphere volumes test distance to the centre. Box volumes defer to the script's
                // contact volume when there is one, else to the box itself.
                bool inside = radius > 0 ? Vector3.Distance(pos, centre) <= radius
                                         : trap.VirtualMachine?.ContactVolume?.Contains(box, pos) ?? box.Contains(pos);
                bool occupying = trapOccupants.ContainsKey(key);
                // Events fire only on a change: entering adds occupancy and dispatches enter,
                // leaving removes it and dispatches leave.
                if (inside && !occupying)
                {
                    trapOccupants[key] = 0;
                    trap.DispatchScriptEvent("OnTriggerEnter", player);
                }
                else if (!inside && occupying)
                {
                    trapOccupants.TryRemove(key, out _);
                    trap.DispatchScriptEvent("OnTriggerLeave", player);
                }
            }
        }
    }

    // A position outside the first exterior cell is returned as is; one inside it is folded onto the cell frame
    // around the given center
    private const float ExteriorCellSize = 4096f;
    /// <summary>
    /// Damage dealt to each destructible in a nuke circle; see DestroyDestructiblesInCircle.
    /// </summary>
    private const float NukeDestructibleDamage = 1_000_000f;
    internal static Vector3 WrapToCellFrame(Vector3 pos, Vector3 center)
    {
        // Subtracts the nearest whole multiple of the cell size. Example: pos.X 200 and center.X
        // 8292 give a delta of -8092, which rounds to -2 cells, so the result is 8292 + 100 =
        // 8392. Z is left as it is.
        float Wrap(float delta) => delta - MathF.Round(delta / ExteriorCellSize) * ExteriorCellSize;
        if (pos.X < 0 || pos.X >= ExteriorCellSize || pos.Y < 0 || pos.Y >= ExteriorCellSize) return pos;
        return new Vector3(center.X + Wrap(pos.X - center.X), center.Y + Wrap(pos.Y - center.Y), pos.Z);
    }

    #endregion

    #region Object Creation

    public TesObject TrackObject(uint entityId, uint resourceId = 0, uint referenceFormID = 0, bool hasLocation = false,
        Vector3 rotation = default, Vector3 position = default, uint locationId = 0,
        WorldSpaceSignature signature = WorldSpaceSignature.NONE, float scale = 1f, bool isOpen = false,
        bool skipRefrCore = false, long builtBy = 0, bool noHavok = true)
    {
        // Entity id 0 is never tracked.
        if (entityId == 0) return null;

        if (spawnedObjects.TryGetValue(entityId, out var existing))
        {
            // A live object under the id is returned untouched, and every other argument is
            // ignored. A deleted one is evicted from the registry, the container index and the
            // door index, and replaced.
            if (!existing.Deleted) return existing;
            spawnedObjects.TryRemove(entityId, out _);
            containerObjects.TryRemove(entityId, out _);
            UnindexDoor(entityId);
        }

        // Looks for a REFR, then an ACHR, under the entity id and then the reference form, taking
        // the first record found.
        REFR record = world.DataService.Get<REFR>(entityId)
                      ?? world.DataService.Get<REFR>(referenceFormID)
                      ?? world.DataService.Get<ACHR>(entityId)
                      ?? world.DataService.Get<ACHR>(referenceFormID);

        // A missing resource id is taken from the record when there is one.
        if (resourceId == 0 && record != null) resourceId = record.ResourceId;

        // A missing record is logged as an error only when no signature was given; projectiles are
        // not logged.
        if (record == null && signature != WorldSpaceSignature.REFR_PROJ)
            Logging.Write(signature == WorldSpaceSignature.NONE ? LogLevel.ERROR : LogLevel.INFO,
                $"Entity {entityId.ToHex()}, ref {referenceFormID.ToHex()}, sig {signature} not found in data service when tracking object");

        // Without an explicit signature, the record's reference signature decides the form type.
        if (signature == WorldSpaceSignature.NONE && record != null)
            signature = record.ReferenceSignature.ToESMSignature();

        Logging.Write(LogLevel.DEBUG,
            $"Server tracking new object item {entityId.ToHex()}, resid: {resourceId.ToHex()}, ref form {referenceFormID.ToHex()} - sig {signature}");

        List<ComponentType> components = [ComponentType.TESObjectREFRCore];
        // Ids whose upper 16 bits are 0xFD00 go to the ENTITY pool, all others to SERVER;
        // FinalizeDeletion returns the id to this pool.
        var pool = (entityId & 0xFFFF0000) == 0xFD000000 ? PoolTypes.ENTITY : PoolTypes.SERVER;
        var obj = new TesObject(entityId, resourceId, pool, components, false)
        {
            FormType = signature,
            ReferenceFormID = referenceFormID,
            Scale = scale <= 0 ? 1f : scale
        };

        // A record on one of the layers gathered in the constructor marks the object as nuclear
        // winter.
        if (record != null && nuclearWinterLayers.Contains(record.Layer))
            obj.IsNuclearWinter = true;

        // The noHavok argument becomes SetREFRCore's havok parameter, which is written to NoHavok.
        if (!skipRefrCore)
            SetREFRCore(obj, referenceFormID, 1, scale, havok: noHavok, open: isOpen, builtBy: builtBy);

        if (hasLocation)
        {
            components.Add(ComponentType.TESObjectREFRTransformSnapshotComponent);
            obj.SetPosition(position, rotation, locationId, false, true);
        }

        // The virtual machine must exist before its scripts can be checked for the nuclear winter
        // tag.
        obj.InitVirtualMachine();
        if (obj.VirtualMachine.HasScript("DLC01_Babylon"))
        {
            obj.IsNuclearWinter = true;
            Logging.Write(LogLevel.INFO, $"Tagged {entityId.ToHex()} as NuclearWinter object");
        }

        // The tick set, the container and door indexes, and the scope sink are updated only when
        // this call inserted the object.
        if (spawnedObjects.TryAdd(entityId, obj))
        {
            tickableObjects[entityId] = obj;
            IndexIfContainer(obj);
            IndexIfDoor(obj);
            NoteScopeChanged(obj);
        }
        return obj;
    }

    public TesObject TrackInstancedObject(uint entityId, uint originalFormID, uint resourceId, uint referenceFormID = 0,
        bool hasLocation = false, Vector3 rotation = default, Vector3 position = default, uint locationId = 0,
        WorldSpaceSignature signature = WorldSpaceSignature.REFR_ACTI, float scale = 1f, bool isOpen = false,
        bool skipRefrCore = false, long builtBy = 0)
    {
        if (entityId == 0) return null;
        // Any existing entry is returned as is, deleted or not.
        if (spawnedObjects.TryGetValue(entityId, out var existing)) return existing;

        if (resourceId == 0) resourceId = world.DataService.GetResourceIDByFormID(entityId);

        var known = world.DataService.GetSignatureByFormID(referenceFormID);
        // The signature of the reference form's record, when known, replaces the one passed in.
        if (known != null) signature = known.Signature;

        Logging.Write(LogLevel.DEBUG,
            $"Server tracking new object item {entityId.ToHex()}, resid: {resourceId}, ref form {referenceFormID}");

        // Instanced objects always use the ENTITY pool. Their parent location id is set to the
        // reference form.
        var obj = new TesObject(entityId, resourceId, PoolTypes.ENTITY, [], false)
        {
            LocationId = locationId,
            FormType = signature,
            originalFormID = originalFormID,
            ReferenceFormID = referenceFormID,
            ParentLocationId = referenceFormID,
            Position = position,
            Rotation = rotation,
            Scale = scale,
            CanActivate = true
        };
        obj.FlagAllComponents();
        obj.InitVirtualMachine();

        // If another thread inserted first, its object is returned and this one is discarded
        // without indexing.
        if (!spawnedObjects.TryAdd(entityId, obj))
            obj = spawnedObjects[entityId];
        else
        {
            tickableObjects[entityId] = obj;
            IndexIfContainer(obj);
            IndexIfDoor(obj);
            NoteScopeChanged(obj);
        }
        return obj;
    }

    // Enables the core of every object in an instance and rebuilds its linked refs against the instanced copies
    public void CreateLinkedRefsForInstance(uint instanceLocationsId)
    {
        // The location's objects are copied to a list first, so the loop does not see changes made
        // while it runs.
        var instanceObjects = spawnedObjects.Where(item => item.Value.LocationId == instanceLocationsId).ToList();
        int enabled = 0;
        int missingRecord = 0;
        foreach (var pair in instanceObjects)
        {
            var objectRefr = pair.Value;
            // NPC and actor references are left as they are; every other form type gets its core
            // and script components enabled.
            switch (objectRefr.FormType)
            {
                case WorldSpaceSignature.REFR_NPC_:
                case WorldSpaceSignature.ACHR:
                    break;
                default:
                    enabled++;
                    objectRefr.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
                    objectRefr.EnableComponent<ScriptObjectSnapshotComponent>();
                    objectRefr.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                    {
                        item.BaseObjectID = objectRefr.ReferenceFormID;
                        item.Scale = objectRefr.Scale;
                        item.Count = 1;
                    });
                    objectRefr.EnableComponent<ExtraDataCoreSnapshotComponent>();

                    List<ExtraDataBase> dataobjectlist = [];
                    // Linked references come from the record under the object's original form id;
                    // with no record, none are added.
                    var record = world.DataService.Get<REFR>(objectRefr.originalFormID);
                    if (record == null)
                    {
                        missingRecord++;
                    }
                    else
                    {
                        List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList> linkedRefs = [];
                        foreach (var linkedRef in record.Linkedreferences)
                        {
                            // Each link target is found by original form id within the same
                            // location, so links point at instanced copies, not at the source
                            // references.
                            var target = spawnedObjects.FirstOrDefault(item =>
                                item.Value.originalFormID == linkedRef.Value
                                && item.Value.LocationId == objectRefr.LocationId).Value;
                            if (target != null)
                            {
                                linkedRefs.Add(new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                                {
                                    KeywordIndex = world.DataService.GetKYWDIndex(linkedRef.Key),
                                    RefID = target.EntityId
                                });
                            }
                        }

                        if (linkedRefs.Count > 0)
                        {
                            dataobjectlist.Add(new ExtraDataLinkedRef
                            {
                                ExtraDataType = ExtraData.LinkedRef,
                                linkCount = (ushort)linkedRefs.Count,
                                bTransientRef = true,
                                refDatas = linkedRefs
                            });
                        }
                    }

                    // Runs even when no link was resolved, passing an empty list.
                    objectRefr.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas(dataobjectlist));
                    break;
            }
        }

        Logging.Write(LogLevel.TRACE,
            $"[INSTANCE LINK] instance {instanceLocationsId.ToHex()}: {enabled} object refs core-enabled, {missingRecord} had no DB REFR (linked-ref extras skipped)");
    }

    public TesObject SpawnPlacedRef(REFR placed, uint locationId = WorldStateService.Appalachia)
    {
        if (placed == null) return null;
        // A position or rotation array with fewer than three values becomes a zero vector. A zero
        // position makes CreateAndSpawnObject skip its transform.
        var position = placed.Position is { Length: >= 3 } p ? new Vector3(p[0], p[1], p[2]) : Vector3.Zero;
        return CreateAndSpawnObject(
            placed.FormID, 0u, placed.Reference,
            placed.Scale <= 0 ? 1f : placed.Scale,
            placed.Rotation is { Length: >= 3 } r ? new Vector3(r[0], r[1], r[2]) : Vector3.Zero,
            position, locationId, 1);
    }

    public TesObject CreateAndSpawnObject(uint entityId, uint resourceId, uint referenceFormID, float scale = 1.0f,
        Vector3 angle = default, Vector3 transform = default, uint locationId = WorldStateService.Appalachia,
        short count = 1, uint packInCell = 0U, uint packInRefId = 0, bool ismarker = false,
        bool reservedForEdit = false, uint builtby = 0, bool hasExtraData = false, uint extraKeyword = 0,
        uint extraRefid = 0, bool hasExtraOwnership = false, uint extraForm = 0, uint extraRefOwner = 0,
        bool extraHasCrime = false, bool destructible = false, float health = 500f, bool isOpen = false,
        bool isLocked = false, LockLevel lockLevel = LockLevel.Unlocked, bool isDestroyed = false,
        bool usesScripts = false, bool hasExtraDisplayData = false, UInt128 uiKeywords = default,
        WorldSpaceSignature formType = WorldSpaceSignature.REFR_ACTI, List<string> actionStrings = null,
        List<List<string>> actionParameters = null, FormIDRemapper.FormIndexLists.Quests questIndex = 0, bool canActivate = true,
        bool isPowered = false, float powerRemaining = 0f, bool noHavok = false, float powerGenerated = 0f,
        bool snapOverride = false, byte simpleData = 0, bool hasSimpleData = false, bool disabled = false,
        bool disablefade = false, bool emptyPhysics = false, bool hasExtraObjectInstance = false,
        float durability = 1f, bool hasExtraFlags = false, uint uiFlagValue = 0,
        bool pauseSnapshot = false, List<ExtraDataObjectInstance.ItemMods> mods = null, uint workshoppackingroup = uint.MaxValue, AccountSession session = null,
        bool useRawRadians = false, uint projectileShooterId = 0, uint projectileIndex = uint.MaxValue)
    {
        // Id 0 is logged with its caller and rejected with null.
        if (entityId == 0)
        {
            Logging.Write(LogLevel.ERROR,
                $"Trying to add entity 0 with res {resourceId}, ref {referenceFormID} from {StackTrace.WhoCalled()}");
            return null;
        }

        // A missing resource id is looked up from the entity's form id.
        if (resourceId == 0) resourceId = world.DataService.GetResourceIDByFormID(entityId);

        if (scale == 0) scale = 1f;
        // Angles arrive in degrees unless useRawRadians is set.
        if (!useRawRadians) angle *= TypeHelpers.DegToRad;

        // Captured before tracking: whether a live object was already there decides below if the
        // activation setup is overwritten and if radio receivers are notified.
        var existed = spawnedObjects.TryGetValue(entityId, out var existing) && !existing.Deleted;
        // The REFR core write is skipped in TrackObject because the full core is written just
        // below. A zero transform means the object is tracked without a location.
        var result = TrackObject(entityId, resourceId, referenceFormID, transform != Vector3.Zero,
            angle, transform, locationId, formType, scale, isOpen, true, builtby);
        result.PauseComponents(pauseSnapshot);
        result.IsActor = false;
        result.InitVirtualMachine();

        // Position is set again here because TrackObject returns an existing live object
        // unchanged.
        if (transform != Vector3.Zero) result.SetPosition(transform, angle, locationId);

        result.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Count = count;
            item.Scale = scale;
            item.LockLevel = lockLevel;
            item.Remaining = powerRemaining;
            item.PowerGenerated = powerGenerated;
            item.SourcePackInID = packInCell;
            item.OriginalPackInRefFormID = packInRefId;
            item.BuiltByID = builtby;
            item.HasSimpleStateData = hasSimpleData;
            item.SimpleStateData = simpleData;
            item.NoHavok = noHavok;
            item.IsMarker = ismarker;
            item.SnapOverride = snapOverride;
            item.Locked = isLocked;
            item.Open = isOpen;
            item.Powered = isPowered;
            item.ReservedForEdit = reservedForEdit;
            item.UiKeyWordFlags = uiKeywords;
            item.Disabled = disabled;
            item.DisableFade = disablefade;
            item.BaseObjectID = referenceFormID;
            // 0xFFFFFFFF marks "no projectile" on the client
            item.uiProjectileShooterID = projectileShooterId;
            item.uiProjectileWeaponEquipIndex = projectileIndex;
            item.WorkshopPackInGroup = workshoppackingroup;
            item.Deleted = false;
            item.FormFlagDestroyed = false;
        });

        // Keep the collision map in step with what players build
        if (builtby != 0 && !disabled && transform != Vector3.Zero)
            world.WorldSim?.AddBuiltObject(entityId, referenceFormID, transform, angle, scale, locationId);

        if (hasExtraData)
        {
            result.EnableComponent<ExtraDataCoreSnapshotComponent>();
            var extras = new List<ExtraDataBase>();

            if (hasExtraFlags)
            {
                var flags = new ExtraDataFlags
                {
                    ExtraDataType = ExtraData.Flags,
                    uiFlags = uiFlagValue
                };

                extras.Add(flags);
            }

            if (hasExtraObjectInstance)
            {
                mods ??= [];
                var extra = new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    DurabilityRoll = durability,
                    ModCount = (byte)mods.Count,
                    ModList = mods
                };
                extras.Add(extra);
            }

            // A linked ref is added only when both the keyword and the target id are non-zero.
            if (extraKeyword > 0 && extraRefid > 0)
            {
                // need to send this for furniture
                var extra = new ExtraDataLinkedRef
                {
                    ExtraDataType = ExtraData.LinkedRef,
                    linkCount = 1,
                    bTransientRef = true,
                    refDatas =
                    [
                        new ExtraDataLinkedRef.ExtraLinkedRefKeywordList { KeywordIndex = extraKeyword, RefID = extraRefid }
                    ]
                };

                extras.Add(extra);
            }

            // Links from the entity's own record are appended with their raw target ids, one extra
            // entry even when the record lists none.
            var krev = world.DataService.Get<REFR>(entityId);
            if (krev != null)
            {
                List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList> linkedRefs = [];
                foreach (var item in krev.Linkedreferences)
                {
                    linkedRefs.Add(new ExtraDataLinkedRef.ExtraLinkedRefKeywordList()
                    {
                        KeywordIndex = world.DataService.GetKYWDIndex(item.Key),
                        RefID = item.Value
                    });
                }

                ExtraDataLinkedRef extra = new()
                {
                    ExtraDataType = ExtraData.LinkedRef,
                    linkCount = (ushort)linkedRefs.Count,
                    bTransientRef = true,
                    refDatas = linkedRefs
                };
                extras.Add(extra);
            }



            if (hasExtraOwnership)
            {
                var owner = new ExtraDataOwnership
                {
                    FormID = extraForm,
                    RefOwnerID = extraRefOwner,
                    NoCrime = extraHasCrime
                };
                extras.Add(owner);
            }

            if (hasExtraDisplayData)
            {
                var data = new ExtraDataTextDisplayData
                {
                    ServerHandle = 0xFFFFFFFF,
                    EntityID = entityId
                };
                extras.Add(data);
            }

            // All gathered extras are added in one component update.
            result.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas(extras));
        }
        if (usesScripts)
        {
            result.EnableComponent<ScriptObjectSnapshotComponent>();
            result.FlagComponent<ScriptObjectSnapshotComponent>(true);
        }

        // A re-create of an existing object keeps its activation setup unless the caller passes a new one
        if (!existed || actionStrings?.Count > 0 || questIndex != 0)
        {
            result.ActionStrings = actionStrings ?? [];
            result.ActionParameters = actionParameters ?? [];
            result.QuestIndex = questIndex;
            result.CanActivate = canActivate;
        }
        // Lock state is applied on every call, unlike the activation setup above it.
        result.IsLocked = isLocked;
        result.LockLevel = lockLevel;

        // Each typed case applies only when its base record resolves; otherwise the bare case
        // labels below catch the type and do nothing. A DEST block on the base replaces the
        // destructible and health arguments.
        switch (result.FormType)
        {
            case WorldSpaceSignature.REFR_ACTI when world.DataService.Get<ACTI>(result.ReferenceFormID) is { } acti:
                result.EditorID = acti.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn ACTI: {acti.EditorId} at {transform} ({locationId.ToHex()})");
                // A radio receiver is configured only when flag 0x0010 is set and the base carries
                // receiver data.
                if ((acti.Flags & 0x0010) != 0 && (acti.Radioreceiver != null))
                    world.RadioReceivers?.Configure(result, acti.Radioreceiver);

                // Breakable actor / scenery ACTIs
                if (acti.Destructible.Header != null)
                {
                    destructible = true;
                    health = world.DataService.ResolveDestructibleHealth(acti.Destructible);
                }

                break;
            case WorldSpaceSignature.REFR_STAT when world.DataService.Get<STAT>(result.ReferenceFormID) is { } stat:
                result.EditorID = stat.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn STAT: {stat.EditorId} at {transform} ({locationId.ToHex()})");

                // Only breakable STATs carry a DEST block
                if (stat.Destructible.Header != null)
                {
                    destructible = true;
                    health = world.DataService.ResolveDestructibleHealth(stat.Destructible);
                }
                break;
            case WorldSpaceSignature.REFR_MSTT when world.DataService.Get<MSTT>(result.ReferenceFormID) is { } mstt:
                result.EditorID = mstt.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn MSTT: {mstt.EditorId} at {transform} ({locationId.ToHex()})");

                // Breakable movable statics (floodlights, debris piles, ...)
                if (mstt.Destructible.Header != null)
                {
                    destructible = true;
                    health = world.DataService.ResolveDestructibleHealth(mstt.Destructible);
                }
                break;
            case WorldSpaceSignature.REFR_DOOR when world.DataService.Get<DOOR>(result.ReferenceFormID) is { } door:
                result.EditorID = door.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn DOOR: {door.EditorId} at {transform} ({locationId.ToHex()})");

                if (door.Destructible.Header != null)
                {
                    destructible = true;
                    health = world.DataService.ResolveDestructibleHealth(door.Destructible);
                }
                break;
            case WorldSpaceSignature.REFR_FURN when world.DataService.Get<FURN>(result.ReferenceFormID) is { } furn:
                result.EditorID = furn.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn FURN: {furn.EditorId} at {transform} ({locationId.ToHex()})");

                if (furn.Destructible.Header != null)
                {
                    destructible = true;
                    health = world.DataService.ResolveDestructibleHealth(furn.Destructible);
                }

                // Furniture collision triangles are sent to the world sim at the given transform.
                if (furn.Triangles is { Count: > 0 })
                    world.WorldSim.AddFURN(furn.FormID, transform, locationId, furn.Triangles);

                if (session != null)
                    result.RunScripts(session);

                break;
            case WorldSpaceSignature.REFR_TERM when world.DataService.Get<TERM>(result.ReferenceFormID) is { } term:
                result.EditorID = term.EditorId;
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn TERM: {term.EditorId} at {transform} ({locationId.ToHex()})");

                // Holotapes are stocked only when the terminal holds some and has no container
                // yet, so a re-spawn does not add them twice.
                if (term.Holotapeholdcount != 0 && !world.Inventories.Exists(result.EntityId))
                {
                    world.Inventories.CreateContainer(result.EntityId);

                    foreach (var item in term.Holotapes)
                        world.Inventories.AddItem(result.EntityId, item.Item, item.Count);
                }
                break;
            case WorldSpaceSignature.REFR_CONT when world.DataService.Get<CONT>(result.ReferenceFormID) is { } cont:
                Logging.Write(LogLevel.VERBOSE,
                    $"Spawn CONT: {cont.EditorId} at {transform} ({locationId.ToHex()})");
                break;
            case WorldSpaceSignature.REFR_ACTI:
            case WorldSpaceSignature.REFR_STAT:
            case WorldSpaceSignature.REFR_MSTT:
            case WorldSpaceSignature.REFR_DOOR:
            case WorldSpaceSignature.REFR_FURN:
            case WorldSpaceSignature.REFR_TERM:
            case WorldSpaceSignature.REFR_CONT:
                break;

            default:
                Logging.Write(LogLevel.VERBOSE,
                    $"Default spawn {result.FormType}: {result.EntityId.ToHex()} ({result.EditorID}) at {transform} ({locationId.ToHex()})");
                break;
        }

        // Set up with no stage entered, at the resolved health and the destroyed state passed in.
        if (destructible)
        {
            result.EnableComponent<DestructibleObjectSnapshotComponent>();
            result.IsDestructible = true;
            result.DestructibleStage = -1;
            result.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
            {
                item.Health = health;
                item.IgnoreDamage = false;
                item.Reference = entityId;
                item.RefrDestroyed = isDestroyed;
            });
        }

        // Radio receivers hear of the entity only when it is newly created.
        if (!existed)
            world.RadioReceivers?.TransmitterChanged(entityId);
        return result;
    }

    public void SetPowerArmorOwnership(uint frameID, uint owner, byte beaconID, bool extra)
    {
        // Nothing happens for a frame that is not tracked.
        if (!spawnedObjects.TryGetValue(frameID, out var frame)) return;
        frame.EnableComponent<ExtraPowerArmorOwnership_SnapshotComponent>();
        frame.UpdateComponent<ExtraPowerArmorOwnership_SnapshotComponent>(item =>
        {
            item.ExtraExists = extra;
            item.Data = new ExtraDataPowerArmorOwnership
            {
                ExtraDataType = ExtraData.PowerArmorOwnership,
                mBeaconId = beaconID,
                mOwnerEntityId = owner
            };
        });
    }

    /// <summary>
    /// One camp marker record per owning actor id.
    /// </summary>
    private readonly ConcurrentDictionary<uint, CampMarkers> campMarkers = new();
    
    public void TrackCampMarker(AccountSession session, CampMarkerChangeMsg msg, WorkshopNetworkSnapshotComponent workshopShapshot)
    {
        // An existing record is updated in place; otherwise a new one is added for the active
        // actor.
        if (campMarkers.ContainsKey(session.ActiveActor.EntityId))
        {
            var camp = campMarkers[session.ActiveActor.EntityId];
            camp.CampMarker = msg;
            camp.WorkshopNetworkSnapshot = workshopShapshot;
        }
        else
            campMarkers.TryAdd(session.ActiveActor.EntityId, new CampMarkers { CampMarker = msg,  WorkshopNetworkSnapshot = workshopShapshot});
    }
    
    public bool TryGetCampMarker(uint ownerId, out CampMarkers tracked) => campMarkers.TryGetValue(ownerId, out tracked);

    public bool UntrackCampMarker(uint ownerId, out CampMarkers tracked) => campMarkers.TryRemove(ownerId, out tracked);

    /// <summary>
    /// Markers of every other owner, leaving out those flagged for removal.
    /// </summary>
    public List<CampMarkerChangeMsg> ActiveCampMarkers(uint exceptOwnerId) =>
        campMarkers.Where(camp => camp.Key != exceptOwnerId && camp.Value?.CampMarker is { ShouldRemoveMarker: false })
            .Select(camp => camp.Value.CampMarker).ToList();

    // Where a camp marker sits, keyed by either of its form ids
    public bool TryGetCampMarkerPosition(uint markerId, out Vector3 position)
    {
        // Matches either the marker's own ref id or its owner ref id, skipping markers flagged for
        // removal; returns the first match.
        foreach (var camp in campMarkers.Values)
        {
            if (camp?.CampMarker is not { ShouldRemoveMarker: false } marker) continue;

            if (marker.MarkerRefID == markerId || marker.MarkerOwnerRefID == markerId)
            {
                position = marker.MarkerPosition;
                return true;
            }
        }

        position = Vector3.Zero;
        return false;
    }
    
    public void CreateStash(AccountSession session, uint entityId)
    {
        // Only bit 10 of the keyword flags is set on the stash core.
        UInt128 uikeywordflags = 0;
        uikeywordflags.SetBit(10);
        // Tracked with no location. Its core is then set to a single unscaled item with no pack-in
        // group.
        TrackObject(entityId, 14, 14, false, default, default).UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Count = 1;
            item.Scale = 1f;
            item.WorkshopPackInGroup = uint.MaxValue;
            item.UiKeyWordFlags = uikeywordflags;
        });
        // With a session, the player's private core records the stash container id and the server
        // time.
        session?.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
        {
            item.ServerTimeMS = world.Timestamp;
            item.ContainerRefId = entityId;
        });
    }

    public void RemoveObject(uint entityId, uint resourceID, uint baseId, bool noFade = false)
    {
        Logging.Write(LogLevel.INFO,
            $"Removing entity {entityId.ToHex()} via call {StackTrace.WhoCalled()}");
        // Untracked ids are only logged; removal goes through the object's own Delete with the
        // noFade flag.
        if (spawnedObjects.TryGetValue(entityId, out var obj))
        {
            obj.Delete(null, noFade);
        }
    }

    // For objects which continue existing on the server through a cell transition
    public void AddActorAsObject(TesObject actorData)
    {
        // Only the registry and the scope sink are touched. The object is not added to the tick
        // set or the container and door indexes.
        if (spawnedObjects.TryAdd(actorData.EntityId, actorData))
            NoteScopeChanged(actorData);
    }

    public void AnimateObject(uint entityId, string animEventStr, string progressController, float progress,
        float duration, bool reverse)
    {
        // The indexer throws KeyNotFoundException for an untracked id.
        spawnedObjects[entityId].UpdateComponent<AnimationProgressComponent>(item =>
        {
            item.AnimEventStr = animEventStr;
            item.ProgressController = progressController;
            item.Duration = duration;
            item.Progress = progress;
            item.Reverse = reverse;
        });

        // The script snapshot is reset to empty state next to the new animation progress.
        spawnedObjects[entityId].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.DefaultData = false;
            item.CurrentSyncedStates = [];
            item.CurrentSyncedStatesCount = 0;
            item.ResetCounter = 0;
            item.NumTotalBroadcasts = 0;
            item.NextClientBroadcastIndex = 0;
            item.VariableCount = 0;
            item.Variables = [];
        });
    }

    /// <summary>
    /// Builds a detached component with the Disable action and empty script state; it is not
    /// attached to any object.
    /// </summary>
    public ScriptObjectSnapshotComponent ScriptObject(uint entityId, uint resourceId)
        => new(ComponentActions.Disable, entityId, resourceId)
        {
            DefaultData = false,
            CurrentSyncedStates = [],
            CurrentSyncedStatesCount = 0,
            ResetCounter = 0,
            NumTotalBroadcasts = 0,
            NextClientBroadcastIndex = 0,
            VariableCount = 0,
            Variables = []
        };

    /// <summary>
    /// Writes the object's REFR core component, which is sent to the client when an object is enabled,
    /// for example when resetting a cell.
    /// </summary>
    public void SetREFRCore(TesObject obj, uint baseId = 0, short count = 1,
        float scale = 1f, bool ismarker = false, bool havok = false, bool disabled = false,
        bool disableFade = false, bool deleted = false, bool open = false, bool locked = false, bool powered = false,
        bool reservedForEdit = false, bool snapOverride = false, uint packInCell = 0, uint packInRefId = 0,
        uint shooterId = 0, uint projectileEquipIndex = uint.MaxValue, LockLevel lockLevel = LockLevel.Unlocked, float remaining = 0f,
        float powerGenerated = 0f, uint workShopPackinGroup = uint.MaxValue, long builtBy = 0,
        byte simpleStateData = 0, bool hasSimpleStateData = false, bool formFlagDestroyed = false,
        UInt128 uikeywordFlags = default)
    {
        // Every core field is written, so any argument left at its default resets that field;
        // callers must pass everything they want to keep.
        obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.BaseObjectID = baseId;
            item.uiProjectileShooterID = shooterId;
            item.uiProjectileWeaponEquipIndex = projectileEquipIndex;
            item.Count = count;
            item.Scale = scale;
            item.LockLevel = lockLevel;
            item.Remaining = remaining;
            item.PowerGenerated = powerGenerated;
            item.WorkshopPackInGroup = workShopPackinGroup;
            item.SourcePackInID = packInCell;
            item.OriginalPackInRefFormID = packInRefId;
            item.BuiltByID = builtBy;
            item.SimpleStateData = simpleStateData;
            // The havok argument is written to NoHavok.
            item.NoHavok = havok;
            item.Disabled = disabled;
            item.IsMarker = ismarker;
            item.Deleted = deleted;
            item.FormFlagDestroyed = formFlagDestroyed;
            item.DisableFade = disableFade;
            item.HasSimpleStateData = hasSimpleStateData;
            item.SnapOverride = snapOverride;
            item.Locked = locked;
            item.Open = open;
            item.Powered = powered;
            item.ReservedForEdit = reservedForEdit;
            item.UiKeyWordFlags = uikeywordFlags;
        });
    }

    public void Dispose()
    {
        scopeIndex = null;
        spawnedObjects.Clear();
    }

    #endregion

    public List<uint> GetEntityList() => spawnedObjects.Keys.ToList();

    public (int Static, int Instanced) Count()
    {
        // Instanced objects are counted as the rest of the registry.
        int staticCount = spawnedObjects.Count(item => !item.Value.IsInstanced);
        int instancedCount = spawnedObjects.Count - staticCount;
        return (staticCount, instancedCount);
    }

    // Number of objects the tick pass currently walks
    public int TickableCount => tickableObjects.Count;

    public void FlagAllComponents(AccountSession session)
    {
        // Each object flags all of its components for this session.
        foreach (var item in spawnedObjects) item.Value.FlagAllComponents(session);
    }

    public List<TesObject> GetContainers(Vector3 currentPosition, int range)
    {
        List<TesObject> results = [];
        // Reads only the container index, skipping deleted entries.
        foreach (var item in containerObjects)
        {
            var objectRefr = item.Value;
            if (objectRefr?.Deleted == false && objectRefr.Position.InRange(currentPosition, range))
                results.Add(objectRefr);
        }
        return results;
    }

    // Marks obj as spawned/re-enabled since the last scope index was built
    internal void NoteScopeChanged(TesObject obj)
    {
        // Null is ignored. Writing by id means repeated notes for one object keep a single entry.
        if (obj != null) AddedSink()[obj.EntityId] = obj;
    }

    // Replaced with a fresh dictionary when the scope index is rebuilt, so an add racing that swap lands in whichever
    // side won instead of vanishing
    private ConcurrentDictionary<uint, TesObject> AddedSink() =>
        Volatile.Read(ref scopeAddedSink) ?? Interlocked.CompareExchange(ref scopeAddedSink, [], null) ?? scopeAddedSink;

    // Objects every peer is offered regardless of where it stands
    private static bool IsAlwaysScopeCandidate(TesObject o)
        => o.IsLocationScopedPersistent || o.IsQuestItem || o.isWeather || o.IsNuclearWinter || o.IsActivated
            || o.PoolType is PoolTypes.SPELL or PoolTypes.PROJECTILE or PoolTypes.TEAM;

    // Objects filed by location and cell, so a peer is only offered those near it
    private static bool IsPositionalScopeCandidate(TesObject o) => o.HasTransform || o.IsActor || o.IsWater;

    /// <summary>
    /// A scope index younger than this many milliseconds is reused by every peer.
    /// </summary>
    private const long ScopeIndexRebuildMs = 250;

    // Cells either side of the observer's cell that the scope pass walks
    private const int ScopeIndexCellRadius = 3;

    // Per-thread set of entities already offered during one scope pass
    [ThreadStatic]
    private static HashSet<uint> scopeSeenScratch;

    // Shared between peers and rebuilt once it is older than ScopeIndexRebuildMs
    private volatile ScopeIndex scopeIndex;
    /// <summary>
    /// 1 while some thread is building the index; set with compare-exchange so only one builds at a
    /// time.
    /// </summary>
    private int scopeIndexBuilding;

    private ScopeIndex GetScopeIndex()
    {
        var index = scopeIndex;
        long now = Stopwatch.GetTimestamp();

        // The age is measured in milliseconds from Stopwatch ticks.
        if (index != null && (now - index.BuiltAtTicks) * 1000L / Stopwatch.Frequency < ScopeIndexRebuildMs) return index;
        // A thread that loses the build race keeps using the stale index, or waits for the first
        // one if none exists yet.
        if (Interlocked.CompareExchange(ref scopeIndexBuilding, 1, 0) != 0) return index ?? BuildScopeIndexBlocking();   // once, not per peer
        try
        {
            return scopeIndex = BuildScopeIndex();
        }
        finally
        {
            // Cleared in finally, so a failed build does not block later rebuilds.
            Volatile.Write(ref scopeIndexBuilding, 0);
        }
    }

    // Waits for a build already running instead of walking the whole manager a second time
    private ScopeIndex BuildScopeIndexBlocking()
    {
        SpinWait spin = default;
        while (scopeIndex == null && Volatile.Read(ref scopeIndexBuilding) != 0) spin.SpinOnce();
        return scopeIndex ?? BuildScopeIndex();
    }

    private ScopeIndex BuildScopeIndex()
    {
        // A fresh sink rather than the live one, so additions racing this loop are picked up by the next pass
        ScopeIndex result = new() { BuiltAtTicks = Stopwatch.GetTimestamp() };
        var addedSince = new ConcurrentDictionary<uint, TesObject>();
        // The sink is swapped before the walk. An object noted during the walk lands in the new
        // sink, which the index carries as AddedSince, so it is either walked or found there.
        Interlocked.Exchange(ref scopeAddedSink, addedSince);
        result.AddedSince = addedSince;

        foreach (var pair in spawnedObjects)
        {
            var o = pair.Value;
            if (o == null) continue;
            // An object that is neither always-scoped nor positional is not filed; it is reached
            // only through the added sinks or the player's own streams.
            if (IsAlwaysScopeCandidate(o)) result.Always.Add(o);
            else if (IsPositionalScopeCandidate(o))
            {
                if (!result.ByLocation.TryGetValue(o.LocationId, out var atLocation))
                    result.ByLocation[o.LocationId] = atLocation = [];
                atLocation.Add(o);

                if (!result.Cells.TryGetValue(o.LocationId, out var byCell))
                    result.Cells[o.LocationId] = byCell = [];
                var cell = CellSpaceHelper.ToCell(o.Position);
                if (!byCell.TryGetValue(cell, out var grouped)) byCell[cell] = grouped = [];
                grouped.Add(o);
            }
        }
        return result;
    }

    private sealed class ScopeIndex
    {
        public readonly Dictionary<uint, Dictionary<CellGrid, List<TesObject>>> Cells = [];
        public readonly Dictionary<uint, List<TesObject>> ByLocation = [];
        public readonly List<TesObject> Always = [];
        public ConcurrentDictionary<uint, TesObject> AddedSince;

        public long BuiltAtTicks;
    }

    public IEnumerable<SnapshotEntry> GetEntityObjectsList(AccountSession peer,
        Func<TesObject, bool> inScope = null)
    {
        // Without a filter, every spawned object is emitted directly, bypassing the index, though
        // EmitObject still applies its checks.
        if (inScope == null)
        {
            foreach (var pair in spawnedObjects)
                foreach (var entry in EmitObject(peer, pair.Value, null)) yield return entry;
            yield break;
        }

        var index = GetScopeIndex();
        // The per-thread seen set is cleared at the start of each enumeration; Candidate uses it
        // to emit each entity at most once across all the sources below.
        var seen = scopeSeenScratch ??= [];
        seen.Clear();

        // A spectator target, when set, stands in for the player's own actor.
        var observer = peer.SnapshotSpectatorTarget ?? peer.ActiveActor;

        // Unconditional: quest refs, projectiles, weather and the like reach a client wherever it is
        foreach (var o in index.Always)
            foreach (var entry in Candidate(peer, o, inScope, seen)) yield return entry;

        // Outside Appalachia, and not on a Hoth server, the whole location is offered
        if (observer != null
            && observer.LocationId != WorldStateService.Appalachia
            && world.WorldType != WorldTypes.Hoth)
        {
            if (index.ByLocation.TryGetValue(observer.LocationId, out var atLocation))
                foreach (var o in atLocation)
                    foreach (var entry in Candidate(peer, o, inScope, seen)) yield return entry;
        }
        // Otherwise only the cells around the observer
        else if (observer != null)
        {
            if (index.Cells.TryGetValue(observer.LocationId, out var cells))
            {
                // Walks the 7 by 7 cells around the observer's cell at a radius of 3.
                var center = CellSpaceHelper.ToCell(observer.Position);
                for (var dx = -ScopeIndexCellRadius; dx <= ScopeIndexCellRadius; dx++)
                for (var dy = -ScopeIndexCellRadius; dy <= ScopeIndexCellRadius; dy++)
                {
                    if (!cells.TryGetValue(new CellGrid(center.X + dx, center.Y + dy), out var list)) continue;
                    foreach (var o in list)
                        foreach (var entry in Candidate(peer, o, inScope, seen)) yield return entry;
                }
            }
        }

        // Everything that appeared since the index was built
        foreach (var pair in index.AddedSince)
            foreach (var entry in Candidate(peer, pair.Value, inScope, seen)) yield return entry;

        // If a newer rebuild has swapped the sink since this index was made, that sink is drained
        // as well.
        var current = AddedSink();
        if (!ReferenceEquals(current, index.AddedSince))
            foreach (var pair in current)
                foreach (var entry in Candidate(peer, pair.Value, inScope, seen)) yield return entry;

        // The player's stash, scrap box and occupied furniture are always offered to that player
        var actor = peer.ActiveActor;
        if (actor != null)
        {
            // Ids of 0 are skipped; these three come last and are still subject to the seen set
            // and the filter.
            var outsideStreams = new uint[] { actor.StashID, actor.ScrapBoxID, peer.SnapshotOccupiedFurnitureId };
            for (var i = 0; i < outsideStreams.Length; i++)
            {
                var id = outsideStreams[i];
                if (id != 0 && spawnedObjects.TryGetValue(id, out var o))
                    foreach (var entry in Candidate(peer, o, inScope, seen)) yield return entry;
            }
        }
    }

    private IEnumerable<SnapshotEntry> Candidate(AccountSession peer, TesObject o, Func<TesObject, bool> inScope,
        HashSet<uint> seen)
    {
        // A second sighting of the same entity in one pass is dropped.
        if (o == null || !seen.Add(o.EntityId)) yield break;

        // Spawned objects is the only authority. A ref that despawned since the index filed it is skipped.
        if (!spawnedObjects.TryGetValue(o.EntityId, out var live) || !ReferenceEquals(live, o)) yield break;

        foreach (var entry in EmitObject(peer, o, inScope)) yield return entry;
    }

    private static IEnumerable<SnapshotEntry> EmitObject(AccountSession peer, TesObject o, Func<TesObject, bool> inScope)
    {
        // Owner-only instanced objects reach only their owner. The peer's active actor is
        // dereferenced only in that case.
        if (o.IsInstanced && o.ShowOnlyToInstanceOwner && o.InstanceOwner != peer.ActiveActor.EntityId) yield break;
        if (inScope != null && !inScope(o)) yield break;

        // Disabled objects produce no components
        if (o.Disabled) yield break;
        // Components are produced only after the owner, scope and disabled checks pass.
        foreach (var entry in o.GetComponents(peer, false)) yield return entry;
    }
}
