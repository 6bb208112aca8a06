/*
 * Respawns actors linked to triggers, docks robots in pods, posts actors at idle markers and
 * furniture, adds per-cell water objects and creates instanced copies of cells. When a trigger
 * fires, missing linked actors spawn at once. Dead ones get a delayed retry chain that waits for a
 * free robot pod, reserves it, spawns the actor and docks it. Each definition's RespawnPending
 * flag keeps only one chain per definition. The code shares state through loadedCells,
 * whitespringPodCooldowns, waterObjects, instancedCells and instancedCellMappings. Instances come
 * from a parent-cell mapping or a door's teleport destination, and the actor's pending teleport
 * fields are then aimed at them.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static Server76.Logic.AI.AINode;

namespace Server76.Logic.World.Managers;

public partial class CellManager
{
    /// <summary>
    /// Delayed respawn step for one dead actor, run from timers: first 31 seconds after
    /// RespawnActorGroup, then once per retry. Every exit clears RespawnPending so the trigger can
    /// schedule again, except the exit that schedules another retry.
    /// </summary>
    private void TryRespawnWhitespringActor(
        Cell cell,
        RespawnActorDefinition definition,
        uint locationId,
        int attemptsRemaining)
    {
        // The definition is live only while some loaded cell still holds it in a respawn group, so
        // the retry chain stops here once its cell unloads.
        if (!loadedCells.Values.Any(loadedCell =>
            loadedCell.RespawnActorGroups.Values.Any(items => items.Contains(definition))))
        {
            definition.RespawnPending = false;
            return;
        }

        var actorId = definition.Placement.FormID;
        // An actor with this FormID is already present, so the chain ends without spawning a
        // duplicate.
        if (world.ActorManager.HasActor(actorId))
        {
            definition.RespawnPending = false;
            return;
        }

        // The pod is the placement's linked reference under key 0x2686D5, resolved to its live
        // object in this location.
        definition.Placement.Linkedreferences.TryGetValue(0x2686D5, out var podId);
        var serverPod = world.ObjectManager.GetByOriginalFormId(podId, locationId);
        // A pod counts as busy until its cooldown time passes. The cooldown is keyed by the pod's
        // entity id and set only after a staged respawn succeeds below.
        var onCooldown = serverPod != null
            && whitespringPodCooldowns.TryGetValue(serverPod.EntityId, out var cooldownEndsAt)
            && cooldownEndsAt > DateTime.UtcNow;
        // The conditions short-circuit, so a reservation is tried only for robot-pod furniture
        // that is off cooldown. A successful reservation holds the pod for actorId until it is
        // released or used.
        var reservedPod = serverPod != null
            && serverPod.FormType == WorldSpaceSignature.FURN
            && RobotPods.IsRobotPod(world.DataService.Get<FURN>(serverPod.ReferenceFormID))
            && !onCooldown
            && world.ObjectManager.TryReserveFurniture(serverPod.EntityId, actorId);
        // Each retry passes attemptsRemaining - 1. Starting from WhitespringPodMaxWaitAttempts =
        // 30, the pod is checked 31 times over about 30 seconds before the fallback spawn.
        if (!reservedPod && attemptsRemaining > 0)
        {
            world.TimerService.CreateTimer(WhitespringPodRetrySeconds, waitedEntityId => TryRespawnWhitespringActor(
                    cell, definition, locationId, attemptsRemaining - 1),
                false, false, false);
            return;
        }

        // Stale entries with this actor's id are dropped from the cell's actor list under
        // spawnGlobalLock before the new spawn.
        lock (spawnGlobalLock)
            cell.Actors.RemoveAll(actor => actor.EntityId == actorId);
        // If the spawn fails, or no actor is found afterwards, the reserved pod is given back so
        // it is not left held, and the chain ends.
        if (!SpawnActor(
                cell,
                definition.Placement,
                definition.CellData,
                definition.RealCellId,
                definition.Instance,
                true,
                0) || !world.ActorManager.TryGetActor(actorId, out var actor))
        {
            if (reservedPod)
                world.ObjectManager.ReleaseFurniture(serverPod.EntityId);
            definition.RespawnPending = false;
            return;
        }

        // The keyword is passed as a 0x-prefixed, eight-digit uppercase hex string.
        actor.SetKeyword($"0x{BlockXPFromInfiniteRespawnEnemiesKeyword:X8}");
        // The pod path starts the pod's cooldown and docks the robot inside it. The fallback path
        // leaves the actor where SpawnActor placed it.
        if (reservedPod)
        {
            whitespringPodCooldowns[serverPod.EntityId] = DateTime.UtcNow + WhitespringPodUseDelay;
            StageSpawnedRobotInPod(actor, serverPod);
        }
        else
        {
            Logging.Write(LogLevel.Detailed,
                "[RobotPod] Whitespring replacement {0} spawned at its authored post after pod {1} stayed unavailable for {2}s",
                actorId.ToHex(), podId.ToHex(), WhitespringPodMaxWaitAttempts);
        }
        definition.RespawnPending = false;
        // This line is logged on both the pod path and the fallback path.
        Logging.Write(LogLevel.Detailed,
            "[RobotPod] Respawned Whitespring actor {0} from pod {1}",
            actorId.ToHex(), podId.ToHex());
    }
    /// <summary>
    /// Respawns the linked actors associated with a respawn trigger.
    /// </summary>
    public int RespawnActorGroup(TesObject trigger)
    {
        // Returns only the number of actors spawned at once; dead actors scheduled for a delayed
        // respawn are not counted.
        if (trigger == null)
            return 0;

        Cell cell = null;
        // Appalachia cells are keyed by (false, Appalachia, the trigger's current cell). Other
        // locations use the first loaded cell with the same locationId.
        if (trigger.LocationId == WorldStateService.Appalachia)
            loadedCells.TryGetValue((false, WorldStateService.Appalachia, trigger.CurrentCell), out cell);
        else
            cell = loadedCells.Values.FirstOrDefault(item => item.locationId == trigger.LocationId);
        if (cell == null)
            return 0;

        // Groups are keyed by the trigger's original form id when it is nonzero, otherwise by its
        // entity id.
        var triggerId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
        if (!cell.RespawnActorGroups.TryGetValue(triggerId, out var group))
            return 0;

        var respawned = 0;
        lock (group)
        {
            foreach (var definition in group)
            {
                // Existing actors are only scheduled when dead and not already pending. Each gets
                // a 31-second timer with the full WhitespringPodMaxWaitAttempts. RespawnPending is
                // set before the timer, so repeated trigger hits in the meantime do not stack
                // chains.
                if (world.ActorManager.TryGetActor(definition.Placement.FormID, out var actor))
                {
                    if (actor.IsDead && !definition.RespawnPending)
                    {
                        definition.RespawnPending = true;
                        world.TimerService.CreateTimer(31.0, _ => TryRespawnWhitespringActor(
                            cell, definition, trigger.LocationId, WhitespringPodMaxWaitAttempts), false, false, false);
                    }
                    continue;
                }
                // An actor that does not exist is spawned straight away and counted on success.
                if (SpawnActor(cell, definition.Placement, definition.CellData,
                        definition.RealCellId, definition.Instance, true, 0))
                    respawned++;
            }
        }

        if (respawned > 0)
            Logging.Write(LogLevel.Detailed, "Respawn trigger {0} spawned {1} linked actors",
                trigger.EntityId.ToHex(), respawned);
        return respawned;
    }
    /// <summary>
    /// Builds the bounded idle marker route starting at the given marker, followed by the
    /// actor's sandbox link marker when there is one.
    /// </summary>
    private List<PatrolPoint> BuildIdleMarkerRoute(REFR first, IReadOnlyDictionary<uint, uint> actorLinks)
    {
        var route = BuildIdleMarkerChain(first);
        // The sandbox marker comes after the chain with animation 0. Since the chain caps at 16
        // points, the route can hold up to 17.
        if (actorLinks != null && actorLinks.TryGetValue(LinkDmpSandbox, out var sandboxMarkerId) && sandboxMarkerId != 0)
        {
            var target = world.DataService.Get<REFR>(sandboxMarkerId);
            if (target != null)
                route.Add(new PatrolPoint(target.Position.ToVector3(), target.Rotation.ToVector3().Z, 0));
        }
        return route;
    }

    private List<PatrolPoint> BuildIdleMarkerChain(REFR first)
    {
        var route = new List<PatrolPoint>();
        var visited = new HashSet<uint>();
        // The loop stops at a null marker, a FormID already visited (visited.Add returns false) or
        // 16 points. Example: A→B→C→B yields A, B, C.
        for (var marker = first; marker != null && visited.Add(marker.FormID) && route.Count < 16;)
        {
            var baseMarker = world.DataService.Get<IDLM>(marker.Reference);
            // Uses the first nonzero animation of the marker's IDLM base. It is 0 when the base or
            // list is missing or holds only zeros.
            var animation = baseMarker?.Animations?.FirstOrDefault(a => a != 0) ?? 0;
            route.Add(new PatrolPoint(marker.Position.ToVector3(), marker.Rotation.ToVector3().Z, animation));
            REFR next = null;
            // The next marker is the linked reference under key 0, followed only when it resolves
            // to a record whose reference signature is REFR; otherwise the chain ends.
            if (marker.Linkedreferences != null
                && marker.Linkedreferences.TryGetValue(0, out var nextId)
                && nextId != 0)
            {
                next = world.DataService.Get<REFR>(nextId);
                if (next?.ReferenceSignature.ToESMSignature() != WorldSpaceSignature.REFR)
                    next = null;
            }
            marker = next;
        }
        return route;
    }

    private void ApplyIdleMarker(Actor actor, REFR markerRef)
    {
        var baseMarker = world.DataService.Get<IDLM>(markerRef.Reference);
        var animationId = baseMarker?.Animations?.FirstOrDefault(a => a != 0) ?? 0;
        // Markers with no nonzero animation leave the actor's AI untouched.
        if (animationId == 0)
            return;
        actor.AI.SetIdleAction(animationId);
        Logging.Write(LogLevel.Debug,
            "Actor {0} - {1} posted at idle marker {2}, playing idle {3}.",
            actor.EntityId.ToHex(), actor.EditorID, markerRef.FormID.ToHex(), animationId.ToHex());
    }
    /// <summary>
    /// Stage a just-spawned actor inside the robot pod linked to it.
    /// </summary>
    private bool TryStageInRobotPod(Actor actor, REFR podRefData)
    {
        // Rejects actors without AI or already dead, bases that are not robot pods, and pods with
        // no live object in the actor's location.
        if (actor?.AI == null || actor.IsDead)
            return false;
        if (!RobotPods.IsRobotPod(world.DataService.Get<FURN>(podRefData.Reference)))
            return false;

        var pod = world.ObjectManager.GetByOriginalFormId(podRefData.FormID, actor.LocationId);
        if (pod == null)
            return false;

        // The exit point is the actor's current position unless that lies within 64 units of the
        // pod. Then it moves 128 units in front, using yaw = rotation[2] degrees × π/180, Sin for
        // X and Cos for Y. Yaw 0 gives +128 Y, yaw 90 gives +128 X, and a missing or short
        // rotation counts as yaw 0.
        var entryPosition = actor.Position;
        var podPosition = podRefData.Position.ToVector3();
        if (Vector3.Distance(entryPosition, podPosition) < 64f)
        {
            var podYaw = ((podRefData.Rotation?.Length ?? 0) >= 3 ? podRefData.Rotation[2] : 0f) * 0.017453292f;
            entryPosition = podPosition + new Vector3(MathF.Sin(podYaw), MathF.Cos(podYaw), 0f) * 128f;
        }

        // The reservation result is not checked here; staging goes on either way.
        world.ObjectManager.TryReserveFurniture(pod.EntityId, actor.EntityId);
        // Order: store the pod and exit point in the AI, move the actor onto the pod, enter the
        // furniture, then stop roaming and mark it in furniture and sleeping.
        actor.AI.SetPodFurniture(pod.EntityId, entryPosition);
        actor.SetPosition(pod.Position, actor.Rotation, actor.LocationId,
            skipUpdateComponent: false, moving: false, delta: 1);
        actor.EnterFurniture(pod.EntityId, 0);
        actor.AI.SetCanRoam(false);
        actor.AI.SetInFurniture(true);
        actor.AI.SetSleeping(true);
        Logging.Write(LogLevel.Debug, "[RobotPod] {0} '{1}' docked in pod {2} ({3}), eject to {4}",
            actor.EntityId.ToHex(), actor.Name, pod.EntityId.ToHex(), podRefData.FormID.ToHex(), entryPosition);
        return true;
    }

    /// <summary>
    /// Stage a freshly respawned robot into a pod already chosen by the scheduler.
    /// </summary>
    public bool TryStageSpawnedRobotInPod(Actor actor, TesObject pod)
    {
        // All checks short-circuit with the reservation last, so the pod is reserved only when
        // both actor and pod qualify; on false the actor is not staged.
        if (actor?.AI == null || actor.IsDead || pod is not { FormType: WorldSpaceSignature.FURN } ||
            !RobotPods.IsRobotPod(world.DataService.Get<FURN>(pod.ReferenceFormID)) ||
            !world.ObjectManager.TryReserveFurniture(pod.EntityId, actor.EntityId))
            return false;

        StageSpawnedRobotInPod(actor, pod);
        return true;
    }

    /// <summary>
    /// Does no checks, so callers reserve the pod first. The exit point is always 128 units in
    /// front of the pod, from Rotation.Z in degrees, wherever the actor stands.
    /// </summary>
    private static void StageSpawnedRobotInPod(Actor actor, TesObject pod)
    {
        var podYaw = pod.Rotation.Z * 0.017453292f;
        var entryPosition = pod.Position + new Vector3(
            MathF.Sin(podYaw), MathF.Cos(podYaw), 0f) * 128f;
        actor.AI.SetPodFurniture(pod.EntityId, entryPosition);
        actor.SetPosition(pod.Position, actor.Rotation, actor.LocationId,
            skipUpdateComponent: false, moving: false, delta: 1);
        actor.EnterFurniture(pod.EntityId, 0);
        actor.AI.SetCanRoam(false);
        actor.AI.SetInFurniture(true);
        actor.AI.SetSleeping(true);
    }
    private void SeatActorAtFurniture(Actor actor, uint furnitureRefFormId)
    {
        // Does nothing when the furniture has no live object in the actor's location.
        var furniture = world.ObjectManager.GetByOriginalFormId(furnitureRefFormId, actor.LocationId);
        if (furniture == null)
            return;

        // Nearest free marker that can be reserved.
        FurnitureSlot? seat = null;
        // Free slots are tried nearest-first by squared distance. The first successful reservation
        // wins, so a slot taken meanwhile is skipped.
        foreach (var candidate in world.ObjectManager.FreeFurnitureSlots(furniture.EntityId).OrderBy(s =>
                     Vector3.DistanceSquared(s.Position, actor.Position)))
        {
            if (world.ObjectManager.TryReserveFurnitureSlot(candidate.EntityId, candidate.MarkerIndex, actor.EntityId))
            {
                seat = candidate;
                break;
            }
        }

        // The snapshot marks the furniture as occupied even when no slot was reserved. Then the
        // marker index falls back to 0 and the position stays unchanged.
        actor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
        {
            item.InteractingWithFurniture = true;
            item.OccupiedFurnitureId = furniture.EntityId;
            item.DesiredFurnitureId = furniture.EntityId;
            item.FurnitureMarkerIndex = seat?.MarkerIndex ?? 0;
        }, false, false, null);
        if (seat != null)
            actor.SetPosition(seat.Value.Position, seat.Value.Rotation, actor.LocationId,
                skipUpdateComponent: false, moving: false, delta: 1);
        actor.AI?.SetHomeFurniture(furniture.EntityId, seat?.MarkerIndex ?? 0);
    }

    private void LoadCellWater(Cell cellReference, CellGrid cellGrid, CELL cellRef)
    {
        // Each cell grid gets at most one water object. Grids already in waterObjects, or with no
        // resolvable water height, get none.
        if (waterObjects.ContainsKey(cellGrid))
            return;
        if (!world.WaterManager.TryResolveCellWaterHeight(cellGrid, cellRef, out var cellWaterHeight))
            return;
        // The water sits at offset (2048, 2048) within the grid at the water height, converted to
        // world space.
        var worldPos = CellSpaceHelper.ToWorldSpace(cellGrid,
            new Vector3(2048f, 2048f, cellWaterHeight));
        var water = world.ObjectManager.CreateAndSpawnObject(
            entityId: world.PoolService.GetFreeID(PoolTypes.ENTITY),
            resourceId: 0x19,
            referenceFormID: 25,
            transform: worldPos,
            locationId: WorldStateService.Appalachia,
            noHavok: true);
        water.IsWater = true;

        // The id is tracked both in the cell's CreatedObjects and in waterObjects, which the early
        // return above checks.
        cellReference.CreatedObjects.Add(water.EntityId);
        waterObjects.TryAdd(cellGrid, water.EntityId);
        Logging.Write(LogLevel.Debug, "Creating DYNAMIC WATER {6} in Cell {0}/{1}, Cell ID: {2}, Position: x:{3}, y:{4}, z:{5}, Base:{7}",
            cellGrid.X, cellGrid.Y, cellRef?.FormID.ToString("X") ?? "None", worldPos.X, worldPos.Y, cellWaterHeight,
            water.EntityId.ToHex(), 0x19u.ToHex());
    }

    /// <summary>
    /// IDs of the dynamic water objects created for loaded cells.
    /// </summary>
    public ICollection<uint> WaterObjectIds => waterObjects.Values;

    public IEnumerable<SnapshotEntry> GetComponents(AccountSession peer)
    {
        // Keys are copied to an array so the loop does not walk the live key collection. Cells
        // removed since then are skipped by TryGetValue, as are cells without an ObjectBase. The
        // iterator is lazy and runs as the caller enumerates.
        var cellRefs = loadedCells.Keys.ToArray();
        foreach (var cell in cellRefs)
        {
            if (!loadedCells.TryGetValue(cell, out var loadedCell) || loadedCell.ObjectBase == null)
                continue;

            foreach (var component in loadedCell.ObjectBase.GetComponents(peer))
                yield return component;
        }
    }

    private void RemoveWhitespringCollisionObjects(Cell cellReference)
    {
        // Objects in layer 0x378BA3 with referenceFormID 0x21 get a collision-disable message
        // queued to all clients for their FormID. Then every object in the layer is spawned with
        // its FormID as entity id, location 625009 and no Havok, and tracked in the cell's
        // CreatedObjects.
        foreach (var obj in world.DataService.QueryObjectsByLayer(0x378BA3))
        {
            if (obj.referenceFormID == 0x21)
                world.QueueAll(MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
                {
                    item.DisableCollision = true;
                    item.EntityID = obj.FormID;
                }), null);

            var pos = new Vector3(obj.positionX, obj.positionY, obj.positionZ);
            var rot = new Vector3(obj.rotationX, obj.rotationY, obj.rotationZ);

            var entity = world.ObjectManager.CreateAndSpawnObject(
                entityId: obj.FormID,
                resourceId: 0,
                referenceFormID: obj.referenceFormID,
                scale: obj.Scale,
                angle: rot,
                transform: pos,
                locationId: 625009,
                noHavok: true);
            if (entity != null) lock (cellReference.CreatedObjects) cellReference.CreatedObjects.Add(entity.EntityId);
        }
    }


    /// <summary>
    /// Creates an instanced copy of the given cell for the session's active actor.
    /// </summary>
    public void CreateInstancedCellInLocation(AccountSession session, uint cellId, bool enterAtTeleportTarget = false)
    {
        Logging.Write(LogLevel.Debug, "Player {0} is requesting to create an instanced cell from cell {1}",
            session.ActiveActor.EntityId.ToHex(), cellId.ToHex());
        // The first mapping with a matching ParentCell goes through CopyForInstance with the
        // active actor's id. The result, not the mapping, is changed and used.
        var instancedCellData = instancedCellMappings.FirstOrDefault(item => item.ParentCell == cellId);
        if (instancedCellData != null)
        {
            var copiedCellData = instancedCellData.CopyForInstance(session.ActiveActor.EntityId);
            // Entering at the teleport target: the copy keeps no door.
            if (enterAtTeleportTarget)
                copiedCellData.DoorFormID = 0;
            var instanceId = CreateInstancedCell(session, copiedCellData);
            // The story event fires only when the parent cell record resolves; the instance is
            // created either way.
            var eventCellRef = world.DataService.Get<CELL>(cellId);
            if (eventCellRef != null)
                world.StoryManager.InvokeInstancedLocationCreatedEvent(session.ActiveActor, new StoryManagerEventData
                {
                    actor = session.ActiveActor,
                    LCTNRecord = eventCellRef.Location,
                    locationId = cellId,
                    instancedLocationId = instanceId
                });
        }
        else
        {
            Logging.Write(LogLevel.Debug, "CreateInstancedCellFailed - Could not find data for parent cell {0}",
                cellId.ToString());
        }
    }

    /// <summary>
    /// Whether entering a cell through a door needs a private instance.
    /// </summary>
    internal static bool RequiresDoorInstance(CellFlags flags, bool explicitlyMappedDoor)
        => explicitlyMappedDoor || (flags & (CellFlags.SanctuaryEact | CellFlags.CantWait)) != 0;

    /// <summary>
    /// Returns true when the actor ends up with a pending instance of destinationCell. A matching
    /// pending instance is reused. Otherwise one is created only where RequiresDoorInstance accepts
    /// the door: explicitly mapped for that cell, or cell flags with SanctuaryEact or CantWait.
    /// Example: an unmapped door into a cell with neither flag returns false without creating
    /// anything.
    /// </summary>
    internal bool EnsureDoorDestinationInstance(AccountSession session, uint sourceDoor, uint destinationCell)
    {
        var actor = session?.ActiveActor;
        if (actor == null)
            return false;
        // A pending instance of the destination already exists: point the entry at it.
        if (actor.PendingInstanceId != 0 &&
            instancedCells.TryGetValue(actor.PendingInstanceId, out var pendingCell) &&
            pendingCell.ParentCell == destinationCell)
        {
            // Reuse switches the entry location to the pending instance and refreshes the pending
            // transform from the actor's current initial transform.
            actor.InitialLocationId = actor.PendingInstanceId;
            actor.PendingInstancePosition = actor.InitialPosition;
            actor.PendingInstanceRotation = actor.InitialRotation;
            return true;
        }

        var cell = dataService.Get<CELL>(destinationCell);
        var mappedDoor = instancedCellMappings.Any(item =>
            item.ParentCell == destinationCell && item.DoorFormID != 0 && item.DoorFormID == sourceDoor);
        if (cell == null || !RequiresDoorInstance(cell.Flags, mappedDoor))
            return false;

        CreateInstancedCellInLocationByDoor(session,
            new RequestActivateInstancedLoadDoorMsg { targetObjectEID = sourceDoor });
        // The result is read back from the actor's state after the creation call, which returns
        // nothing.
        return actor.PendingInstanceId != 0 &&
               instancedCells.TryGetValue(actor.PendingInstanceId, out var created) &&
               created.ParentCell == destinationCell;
    }

    public void CreateInstancedCellInLocationByDoor(AccountSession session,
        RequestActivateInstancedLoadDoorMsg msg)
    {
        // Instance data comes from the door's teleport destination, or else from a mapping whose
        // DoorFormID equals the door.
        InstancedCell instancedCellData = null;
        var destination = dataService.Get<REFR>(msg.targetObjectEID);
        var tele = destination?.Teleportdestination;
        // With a nonzero destination door, the parent cell is the cell holding that door and the
        // location comes from that cell's record. DoorFormID stays the source door.
        if (tele is { Door: var doorEid and not 0 })
        {
            var destinationModel = world.DataService.QueryByFormID(doorEid);
            if (destinationModel != null)
            {
                var destinationCell = dataService.Get<CELL>(destinationModel.CellId);
                instancedCellData = new InstancedCell
                {
                    // Keep the source teleport door.
                    DoorFormID = msg.targetObjectEID,
                    Owner = session.ActiveActor.EntityId,
                    ParentCell = destinationModel.CellId,
                    LocationID = destinationCell.Location
                };
            }
        }

        // The mapping lookup runs only when the teleport path produced nothing.
        instancedCellData ??= instancedCellMappings.FirstOrDefault(item => item.DoorFormID == msg.targetObjectEID);
        if (instancedCellData != null)
        {
            Logging.Write(LogLevel.Debug, "Player {0} is requesting to create an instanced cell from cell {1}",
                session.ActiveActor.EntityId.ToHex(), instancedCellData.ParentCell.ToHex());
            var instanceId = CreateInstancedCell(session, instancedCellData.CopyForInstance(session.ActiveActor.EntityId));
            var destCell = world.DataService.Get<CELL>(instancedCellData.ParentCell);
            if (destCell != null)
                world.StoryManager.InvokeInstancedLocationCreatedEvent(session.ActiveActor, new StoryManagerEventData
                {
                    actor = session.ActiveActor,
                    LCTNRecord = destCell.Location,
                    locationId = instancedCellData.ParentCell,
                    instancedLocationId = instanceId
                });
        }
        else
        {
            Logging.Write(LogLevel.Debug, "CreateInstancedCellFailed - Cound not find data for door {0}",
                msg.targetObjectEID.ToString());
        }
    }

    /// <summary>
    /// Points the actor's pending teleport at an instanced copy of a cell, using the
    /// door's teleport destination when there is one.
    /// </summary>
    private void PointPendingTeleportAt(Actor actor, uint instancedCellID, InstancedCell cell)
    {
        // The location is set first. Position and rotation change only when the door has a
        // teleport destination with position data; otherwise the earlier initial values stay. A
        // DoorFormID of 0 skips the door lookup.
        actor.InitialLocationId = instancedCellID;
        var door = cell.DoorFormID != 0 ? world.DataService.Get<REFR>(cell.DoorFormID) : null;
        if (door?.Teleportdestination?.Positionrotation != null)
        {
            actor.InitialPosition = door.Teleportdestination.Positionrotation.Position.ToVector3();
            actor.InitialRotation = door.Teleportdestination.Positionrotation.Rotation.ToVector3().Z;
        }
        // The pending fields are copied after the initial ones, so they always match the entry
        // point chosen above.
        actor.PendingInstanceId = instancedCellID;
        actor.PendingInstancePosition = actor.InitialPosition;
        actor.PendingInstanceRotation = actor.InitialRotation;
    }
}
