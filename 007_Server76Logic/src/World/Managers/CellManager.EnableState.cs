/*
 * Tracks and applies the enabled or disabled state of placed world references. An entry in
 * enableStateOverrides wins, then the first XESP enable parent, then the InitiallyDisabled flag.
 * SetWorldReferenceEnabled records an override, updates the spawned object or actor (or spawns it
 * when enabling), and cascades through the parent-to-children edges that RegisterEnableParentEdge
 * stores in enableParentChildren under enableEdgeLock. The file also spawns references and actors
 * parked in holding cells, re-applies the gate across loaded cells, and resolves door destinations
 * and exterior entrances, caching the results in holdingCells and exteriorEntranceByInterior.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using CELL = Server76.Logic.ESM.Signatures.CELL;
using REFR = Server76.Logic.ESM.Signatures.REFR;

namespace Server76.Logic.World.Managers
{
    public partial class CellManager
    {
        /// <summary>
        /// Applies the server-side enabled/disabled state for ordinary reference objects.
        /// </summary>
        private static void SetObjectEnabled(TesObject obj, uint baseFormId, bool enabled)
        {
            // The object's own Disabled flag is cleared in both cases; the state is carried by
            // CanActivate and by the snapshot's Disabled and DisableFade fields instead.
            obj.Disabled = false;
            obj.CanActivate = enabled;
            obj.IsLocationScopedPersistent = true;
            // Ensure the core snapshot component exists so enable/disable always has a place to land.
            obj.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(component =>
            {
                component.BaseObjectID = baseFormId;
                // A scale of zero or below is written as 1, so a scale of 0 becomes 1f while 0.5
                // stays 0.5.
                component.Scale = obj.Scale <= 0 ? 1f : obj.Scale;
                // Count is fixed at 1 and Deleted is cleared on every call, whichever state is
                // applied.
                component.Count = 1;
                component.Disabled = !enabled;
                component.DisableFade = !enabled;
                component.Deleted = false;
            });
        }

        /// <summary>
        /// Mirrors SetObjectEnabled for actors: it sets the actor's Disabled flag, enables or
        /// disables its AI when the actor has one, and writes the actor snapshot, where Disabled is
        /// an sbyte of 0 or 1 rather than a bool.
        /// </summary>
        private static void SetActorEnabled(Actor actor, bool enabled)
        {
            actor.Disabled = !enabled;
            if (enabled)
                actor.AI?.SetEnabled();
            else
                actor.AI?.SetDisabled();
            actor.UpdateComponent<ActorCoreSnapshotComponent>(component =>
            {
                component.Disabled = (sbyte)(enabled ? 0 : 1);
                component.DisableFade = !enabled;
            });
        }

        /// <summary>
        /// Decides whether a reference starts server-disabled on cell load: an enable-state override wins, otherwise
        /// the state of its first XESP parent decides, otherwise the InitiallyDisabled flag.
        /// </summary>
        private bool ResolveInitialDisabled(REFR obj)
        {
            // ForceEnableAllRefs takes precedence over overrides and parents alike.
            if (ForceEnableAllRefs)
                return false;

            if (enableStateOverrides.TryGetValue(obj.FormID, out var enabledOverride))
                return !enabledOverride;

            // Only the first XESP parent is consulted, even when the reference lists several.
            var parents = obj.EnableparentReferences;
            if (parents != null && parents.Count > 0)
            {
                var parent = parents.First();
                // parentDisabled holds bit 0 of the XESP flag byte, the same bit
                // CascadeEnableToChildren uses to set a child opposite to its parent.
                bool parentDisabled = (parent.Value & 1) != 0;
                bool parentEnabled = IsReferenceEnabled(parent.Key);
                // For example, with the parent enabled and bit 0 set, this returns true and the
                // reference starts disabled; with bit 0 clear, it returns false and the reference
                // starts enabled.
                return parentDisabled ? parentEnabled : !parentEnabled;
            }

            return (obj.REFRFlags & REFRFlags.InitiallyDisabled) != 0;
        }

        /// <summary>
        /// True when an enable-state override enables the reference, either directly or through its first XESP parent.
        /// </summary>
        private bool ExplicitlyEnabled(REFR obj)
        {
            // Unlike IsReferenceEnabled, this does not recurse and ignores the InitiallyDisabled
            // flag, so a reference enabled only by default returns false.
            if (enableStateOverrides.TryGetValue(obj.FormID, out var enabledOverride))
                return enabledOverride;

            var parents = obj.EnableparentReferences;
            // The result is null only when the parent collection is null; an empty collection
            // yields a default pair with key 0.
            KeyValuePair<uint, byte>? parent = parents?.FirstOrDefault();
            if (parent?.Key is uint parentForm && enableStateOverrides.TryGetValue(parentForm, out var parentEnabled))
                return (parent.Value.Value & 1) != 0 ? !parentEnabled : parentEnabled;

            return false;
        }

        /// <summary>
        /// Evaluates a reference's enabled state: an enable-state override wins, otherwise its first XESP parent
        /// (followed recursively up to eight levels) decides, otherwise the InitiallyDisabled flag.
        /// </summary>
        private bool IsReferenceEnabled(uint formId, int depth = 0)
        {
            // An override always short-circuits, so a recorded state ends the walk up the parent
            // chain at that level.
            if (enableStateOverrides.TryGetValue(formId, out var enabled))
                return enabled;
            var rawRef = world.ESM?.GetRawNode(formId);
            if (rawRef != null && !rawRef.IsGroup)
            {
                // Recursion through parents stops after eight levels, and a parent equal to the
                // reference itself is ignored, so the chain always ends at the InitiallyDisabled flag.
                if (depth < 8 && rawRef.Tag is "REFR" or "ACHR")
                {
                    var parents = (rawRef.Tag == "ACHR"
                        ? world.ESM.GetRawTyped<ACHR>(formId, "ACHR")
                        : world.ESM.GetRawTyped<REFR>(formId, "REFR"))?.EnableparentReferences;
                    // An empty parent list gives a default pair whose key is 0, and the key != 0
                    // test rules it out.
                    if (parents?.FirstOrDefault() is KeyValuePair<uint, byte> parent && parent.Key != 0U && parent.Key != formId)
                    {
                        var parentEnabled = IsReferenceEnabled(parent.Key, depth + 1);
                        // For example, if parent P has an override of false and bit 0 is set, P
                        // gives false and this reference reports true.
                        return (parent.Value & 1) != 0 ? !parentEnabled : parentEnabled;
                    }
                }
                // InitiallyDisabled marks a reference that starts disabled, so enabled means the flag is
                // clear; ResolveInitialDisabled reads the same flag the other way round.
                return (rawRef.Flags & (uint)REFRFlags.InitiallyDisabled) == 0;
            }

            // When there is no raw ESM node, or the node is a group, only the FormFlags field is
            // requested, and a record that cannot be found counts as enabled.
            var refData = world.DataService.Get<REFR>(formId, new List<string> { "FormFlags" });
            return refData == null || !refData.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled);
        }

        /// <summary>
        /// instanceBlock is a form id with its low 14 bits cleared, so the mask groups 16384
        /// consecutive ids; for example, 0x00ABC123 falls in block 0x00ABC000. Child edges,
        /// registration marks and overrides in that block are dropped, while the parent keys stay
        /// with possibly empty lists.
        /// </summary>
        private void RemoveInstanceEnableEdges(uint instanceBlock)
        {
            // The edge lock is taken before each list lock, the same order
            // RegisterEnableParentEdge uses.
            lock (enableEdgeLock)
            {
                foreach (var children in enableParentChildren.Values)
                    lock (children)
                        children.RemoveAll(child => (child.Child & 0xFFFFC000u) == instanceBlock);
                enableEdgeRegistered.RemoveWhere(child => (child & 0xFFFFC000u) == instanceBlock);

                foreach (var formId in enableStateOverrides.Keys.Where(id => (id & 0xFFFFC000u) == instanceBlock))
                    enableStateOverrides.TryRemove(formId, out _);
            }
        }

        /// <summary>
        /// Records this reference as a child of every listed parent, not just the first, so a
        /// cascade from any of them reaches it.
        /// </summary>
        private void RegisterEnableParentEdge(REFR obj)
        {
            var parentReferences = obj.EnableparentReferences;
            if (parentReferences == null || parentReferences.Count == 0)
                return;

            lock (enableEdgeLock)
            {
                // Each reference is registered at most once; later calls for the same form id
                // return without adding duplicate edges.
                if (!enableEdgeRegistered.Add(obj.FormID))
                    return;
                foreach (var parent in parentReferences)
                {
                    // Despite its name, childStartsEnabled stores bit 0 of the XESP byte, and the
                    // cascade reads it as "take the opposite of the parent".
                    var childStartsEnabled = (parent.Value & 1) != 0;
                    var children = enableParentChildren.GetOrAdd(parent.Key, _ => new List<(uint, bool)>());
                    lock (children)
                        children.Add((obj.FormID, childStartsEnabled));
                }
            }
        }

        public bool SetWorldReferenceEnabled(uint formId, bool enabled)
        {
            // The override is stored before anything else so that resolution and any cascade
            // reaching this form again see the new state.
            enableStateOverrides[formId] = enabled;

            // Instanced references are keyed by their 16384-id block and map back to the authored
            // form through ObjectMap; the result of the instanced update is returned instead of
            // true.
            if (instancedCells.TryGetValue(formId & 0xFFFFC000, out var instancedCell) &&
                instancedCell.ObjectMap.TryGetValue(formId, out var instancedInfo))
            {
                var spawned = TrySetInstancedReferenceEnabled(formId & 0xFFFFC000, instancedInfo.OriginalFormID, enabled);
                CascadeEnableToChildren(formId, enabled);
                return spawned;
            }

            SetPlacedHazardActive(formId, enabled);

            var obj = world.ObjectManager[formId];
            if (obj is Actor actor)
                SetActorEnabled(actor, enabled);
            else if (obj != null)
                SetObjectEnabled(obj, obj.ReferenceFormID, enabled);
            else if (enabled)
                MaterializeWorldReference(formId);

            CascadeEnableToChildren(formId, enabled);
            // Outside instanced cells the method returns true whatever happened to the object.
            return true;
        }

        /// <summary>
        /// Records the parent's state and cascades to its children without touching the parent
        /// object itself.
        /// </summary>
        public bool RefreshEnableParentChildren(uint parentFormId, bool parentEnabled)
        {
            enableStateOverrides[parentFormId] = parentEnabled;
            CascadeEnableToChildren(parentFormId, parentEnabled);
            return true;
        }

        public void OnReferenceActivatedEnableChildren(uint activatedFormId)
        {
            // Activation only matters for references that have registered enable children.
            if (!enableParentChildren.ContainsKey(activatedFormId)) return;
            enableStateOverrides[activatedFormId] = true;
            CascadeEnableToChildren(activatedFormId, true);
            Logging.Write(LogLevel.Info, $"Activation enabled enable-parent children of {activatedFormId.ToHex()}.");
        }

        // The enable parents whose cascade is running on this thread.
        [ThreadStatic] private static HashSet<uint>? cascadingParents;

        /// <summary>
        /// Recursive with SetWorldReferenceEnabled: each child's update cascades to its own
        /// children in turn.
        /// </summary>
        private void CascadeEnableToChildren(uint parentFormId, bool parentEnabled)
        {
            // A parent met again inside its own cascade (a cycle of enable parents) is not
            // cascaded a second time.
            if (!enableParentChildren.TryGetValue(parentFormId, out var children) || !(cascadingParents ??= []).Add(parentFormId))
                return;

            (uint Child, bool ChildStartsEnabled)[] snapshot;
            // The children are copied under the list lock so that the recursive updates run
            // without holding it.
            lock (children) snapshot = children.ToArray();
            try
            {
                foreach (var child in snapshot)
                {
                    // For example, enabling a parent enables children whose bit 0 is clear and
                    // disables those with bit 0 set.
                    var childEnabled = child.ChildStartsEnabled ? !parentEnabled : parentEnabled;
                    SetWorldReferenceEnabled(child.Child, childEnabled);
                }
            }
            finally
            {
                // Removal in finally lets a later, separate cascade from the same parent run even
                // if this one threw.
                cascadingParents.Remove(parentFormId);
            }
        }

        TesObject? MaterializeWorldReference(uint formId)
        {
            // Placed actors are spawned through the actor path rather than as plain references.
            if (string.Equals(world.ESM?.GetRawNode(formId)?.Tag, "ACHR", StringComparison.OrdinalIgnoreCase))
                return MaterializePlacedActor(formId);

            // Plain references need a REFR record with a non-zero base form; otherwise nothing is
            // spawned.
            if (world.DataService.Get<REFR>(formId) is not { Reference: > 0 } refr)
            {
                Logging.Write(LogLevel.Debug, $"SetWorldReferenceEnabled: placed ref {formId.ToHex()} not found; cannot enable.");
                return null;
            }

            return MaterializeFromRef(refr, ResolveReferenceLocation(refr));
        }

        /// <summary>
        /// A placed actor that was never spawned with its parent cell: spawn it now into the matching loaded cell.
        /// </summary>
        TesObject? MaterializePlacedActor(uint formId)
        {
            // The spawn works on a shallow clone of the ESM record rather than on the record
            // itself.
            var acre = world.ESM.GetRawTyped<ACHR>(formId, "ACHR")?.ShallowClone();
            // The raw node's parent supplies the cell the actor was authored in.
            var parentCell = world.ESM?.GetRawNode(formId)?.ParentObjectFormId ?? 0;
            CELL? parentCellRecord = parentCell != 0 ? world.DataService.Get<CELL>(parentCell) : null;
            if (acre == null || parentCellRecord == null)
                return null;

            var isInterior = parentCellRecord.Flags.HasFlag(CellFlags.IsInterior);

            // The first loaded cell that matches the condition is used; interior cells match on
            // their CellId equalling the parent cell.
            var target = loadedCells.Values.FirstOrDefault(c => c.IsInterior
                ? c.CellId == parentCell
                : c.CellId == WorldStateService.Appalachia && isInterior == true);
            if (target == null) return null;

            // Success is confirmed by finding the actor under the same form id after SpawnActor
            // returns.
            if (!SpawnActor(target, acre, parentCellRecord, parentCell) ||
                world.ActorManager.GetActor(formId) is not { } actor)
                return null;

            SetActorEnabled(actor, true);
            Logging.Write(LogLevel.Info, $"SetWorldReferenceEnabled: spawned placed actor {formId.ToHex()} (base {acre.Reference.ToHex()}).");
            return actor;
        }

        // --- Holding Cell Materialisation ---

        public bool IsHoldingCell(uint locationId)
            => locationId != 0 && locationId != WorldStateService.Appalachia && holdingCells.GetOrAdd(locationId, static (id, self) =>
            {
                // Computed once per location and cached in holdingCells. A holding cell is a
                // top-level CELL node (no parent) whose EditorId contains "Holding" in any case;
                // location 0 and the exterior world are never holding cells.
                var node = self.world.ESM?.GetRawNode(id);
                return node is { Tag: "CELL", ParentObjectFormId: 0 } &&
                    (node.EditorId ?? "").Contains("Holding", StringComparison.OrdinalIgnoreCase);
            }, this);

        private uint HoldingCellOf(uint formId)
        {
            // The reference's raw parent is its location, and 0 is returned when that location is
            // not a holding cell.
            uint location = world.ESM?.GetRawNode(formId)?.ParentObjectFormId ?? 0;
            return IsHoldingCell(location) ? location : 0;
        }

        /// <summary>
        /// Materialises a reference parked in a holding cell through the normal spawn path, or returns the
        /// already spawned object.
        /// </summary>
        public TesObject? MaterializeHoldingCellReference(uint formId)
        {
            // Only REFR nodes whose parent is a holding cell qualify, and an object already
            // spawned is returned as it is.
            if (world.ESM?.GetRawNode(formId) is not { Tag: "REFR" }) return null;
            uint location = HoldingCellOf(formId);
            if (location == 0) return null;

            var existing = world.ObjectManager[formId];
            if (existing != null) return existing;
            // The holding cell id itself is passed as the spawn location.
            return world.DataService.Get<REFR>(formId) is { } refr ? MaterializeFromRef(refr, location) : null;
        }

        /// <summary>
        /// Spawns an actor parked in a holding cell by its authored form at the given position, in the loaded cell
        /// of the destination's location.
        /// </summary>
        public Actor? SpawnHoldingCellActor(uint formId, TesObject destination, Vector3 position)
        {
            // Only ACHR nodes parked in a holding cell are released here, and a null destination
            // returns null.
            if (destination == null || world.ESM?.GetRawNode(formId)?.Tag != "ACHR") return null;
            uint holdingCell = HoldingCellOf(formId);
            if (holdingCell == 0) return null;

            var rawActor = world.ESM.GetRawTyped<ACHR>(formId, "ACHR")?.ShallowClone();
            var holding = world.DataService.Get<CELL>(holdingCell);
            var target = LoadedCellAt(destination.LocationId, position);
            if (rawActor == null || holding == null || target == null) return null;

            // The clone's authored position is replaced by the requested one before spawning.
            rawActor.Position = new float[] { position.X, position.Y, position.Z };
            if (!SpawnActor(target, rawActor, holding, holdingCell, null, true, destination.LocationId) ||
                world.ActorManager.GetActor(formId) is not { } actor)
                return null;

            SetActorEnabled(actor, true);
            Logging.Write(LogLevel.Info, $"Holding cell: released actor {formId.ToHex()} (base {rawActor.Reference.ToHex()}) at {position} in {destination.LocationId.ToHex()}.");
            return actor;
        }

        /// <summary>
        /// A parked actor is simply a disabled one.
        /// </summary>
        public void SetActorParked(Actor actor, bool parked) => SetActorEnabled(actor, !parked);

        private Cell? LoadedCellAt(uint locationId, Vector3 position)
        {
            // Exterior cells are 4096 units across and floor keeps negative coordinates in the
            // right cell: x = -100 gives grid -1, and x = 5000 gives 1.
            int gridX = (int)MathF.Floor(position.X / 4096f);
            int gridY = (int)MathF.Floor(position.Y / 4096f);
            foreach (var cell in loadedCells.Values)
            {
                if (cell is not { Unloaded: false }) continue;
                // Interior cells match on location id; exterior cells match only when the location
                // is the exterior world and the grid coordinates agree.
                if (cell.IsInterior ? cell.locationId == locationId : locationId == WorldStateService.Appalachia && cell.CellGrid.X == gridX && cell.CellGrid.Y == gridY)
                    return cell;
            }
            return null;
        }

        TesObject? MaterializeFromRef(REFR refr, uint location)
        {
            var position = refr.Position.ToVector3();
            // A reference with base form 0 or a position of exactly zero is not spawned.
            if (refr.Reference == 0 || position == Vector3.Zero) return null;

            float scale = refr.Scale <= 0 ? 1f : refr.Scale;
            var spawned = world.ObjectManager.CreateAndSpawnObject(
                refr.FormID, 0, refr.Reference, scale, refr.Rotation.ToVector3(), position, location,
                1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false,
                500f, false, false, LockLevel.Unlocked, false, true, false,
                default, refr.ReferenceSignature.ToESMSignature());
            if (spawned != null)
            {
                spawned.IsLocationScopedPersistent = true;
                Logging.Write(LogLevel.Info, $"SetWorldReferenceEnabled: materialised {refr.FormID.ToHex()} (base {refr.Reference.ToHex()}) at {position}.");
            }
            return spawned;
        }

        /// <summary>
        /// Re-applies the server-side InitiallyDisabled / XESP enabled-state gate to the references of the loaded cells:
        /// enabled references that were never spawned are materialised, spawned references that should start
        /// disabled are disabled.
        /// Returns the number of references newly materialised or state-changed.
        /// </summary>
        public int RefreshLoadedCellsEnableState()
        {
            int updated = 0;
            // Iterates a copy, since materialising objects may run while the cell dictionary
            // changes.
            foreach (var cellObj in loadedCells.Values.ToArray())
            {
                // Instance cells are skipped.
                if (cellObj is not { Unloaded: false } || cellObj.IsInstance) continue;
                var cellData = cellObj.IsInterior
                    ? world.DataService.Get<CELL>(cellObj.CellId)
                    : world.ESM.GetExteriorCellAtGrid(cellObj.CellGrid.X, cellObj.CellGrid.Y);
                if (cellData == null) continue;
                uint cellLocation = cellObj.IsInterior ? cellObj.locationId : WorldStateService.Appalachia;

                foreach (var refr in LoadObjects(cellData))
                {
                    if (refr == null) continue;
                    // Placed actors are skipped, so this pass never spawns or disables ACHR
                    // references.
                    if (refr.Signature == "ACHR") continue;
                    var hasEnableSource = enableStateOverrides.ContainsKey(refr.FormID) ||
                        (refr.EnableparentReferences?.Count ?? 0) > 0 ||
                        refr.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled);
                    // References with no override, no XESP parent and no InitiallyDisabled flag are
                    // always spawned with their cell, so they are left alone.
                    if (!hasEnableSource) continue;

                    var initiallyDisabled = ResolveInitialDisabled(refr);
                    var existing = world.ObjectManager[refr.FormID];
                    // Only two transitions happen. An enabled reference that is not spawned is
                    // materialised, and a spawned one that should be disabled is disabled. A
                    // spawned reference that should be enabled is left as it is, so an object
                    // disabled earlier is not re-enabled here.
                    if (!initiallyDisabled && existing == null)
                    {
                        var materialised = MaterializeFromRef(refr, cellLocation);
                        if (materialised != null)
                        {
                            // The new entity is added to the cell's CreatedObjects under that
                            // list's lock.
                            lock (cellObj.CreatedObjects)
                                cellObj.CreatedObjects.Add(materialised.EntityId);
                            updated++;
                        }
                    }
                    else if (initiallyDisabled && existing != null)
                    {
                        SetObjectEnabled(existing, existing.ReferenceFormID, false);
                        updated++;
                    }
                }
            }

            Logging.Write(LogLevel.Debug, $"RefreshLoadedCellsEnableState: updated {updated} ref(s) across {loadedCells.Count} loaded cell(s).");
            return updated;
        }

        /// <summary>
        /// Resolves the location a reference belongs to: from its ESM parent when that is known, otherwise from a
        /// nearby loaded interior, falling back to the exterior world.
        /// </summary>
        private uint ResolveReferenceLocation(REFR refr)
        {
            // The reference's raw parent is looked up first; when that parent has a parent of its
            // own, that id is returned as the location.
            var parentRef = world.ESM?.GetRawNode(refr.FormID)?.ParentObjectFormId ?? 0;
            var parentNode = parentRef != 0 ? world.ESM?.GetRawNode(parentRef) : null;
            if (parentNode != null)
            {
                if (parentNode.ParentObjectFormId != 0)
                    return parentNode.ParentObjectFormId;
                foreach (var cellObj in loadedCells.Values)
                    if (cellObj.IsInterior && !cellObj.Unloaded && cellObj.CellId == parentRef)
                        return cellObj.locationId;
                return parentRef; // a top-level reference names its cell directly
            }

            // Without an ESM parent, the location is guessed by proximity: the first loaded
            // interior whose first created object lies within 4096 units.
            var pos = refr.Position.ToVector3();
            foreach (var cellObj in loadedCells.Values)
            {
                if (!cellObj.IsInterior || cellObj.Unloaded) continue;
                lock (cellObj.CreatedObjects)
                {
                    if (cellObj.CreatedObjects.Count > 0 &&
                        world.ObjectManager[cellObj.CreatedObjects[0]] is { } first &&
                        Vector3.Distance(first.Position, pos) < 4096f)
                        return cellObj.locationId;
                }
            }
            return WorldStateService.Appalachia;
        }

        public (bool success, uint locationId, Vector3 Position, Vector3 Rotation, string EditorId, bool IsInterior)
            GetLocationByDoorObject(uint formID)
            => GetLocationByDoorObject(world.DataService.Get<REFR>(formID));

        public (bool success, uint locationId, Vector3 Position, Vector3 Rotation, string EditorId, bool IsInterior)
            GetLocationByDoorObject(REFR refr)
        {
            // A door needs an XTEL teleport destination; without one, or when the reference is
            // null, success is false.
            if (refr is not { Teleportdestination: not null })
            {
                Logging.Write(LogLevel.Info, $"[DOOR DEST] {refr?.FormID.ToHex()}: no REFR/XTEL");
                return (false, default, Vector3.Zero, Vector3.Zero, string.Empty, false);
            }

            var destPos = refr.Teleportdestination.Positionrotation.Position.ToVector3();
            var destRot = refr.Teleportdestination.Positionrotation.Rotation.ToVector3();

            var destDoor = world.DataService.Get<REFR>(refr.Teleportdestination.Door);
            // The destination cell is the parent of the destination door, and a cell that cannot
            // be found is treated as exterior.
            var cell = world.DataService.Get<CELL>(destDoor?.ParentFormID ?? 0);
            bool interior = cell != null && cell.Flags.HasFlag(CellFlags.IsInterior);
            Logging.Write(LogLevel.Info,
                $"[DOOR DEST] {refr.FormID.ToHex()}: destDoor {refr.Teleportdestination.Door.ToHex()} -> cell {cell?.FormID.ToHex() ?? "null"} ({cell?.EditorId ?? "?"}) interior {interior} pos {destPos}"
            );

            // When interior is true, cell is known to be non-null; otherwise the location is the
            // exterior world while success stays true.
            return (true, interior ? cell.FormID : WorldStateService.Appalachia, destPos, destRot, cell?.EditorId ?? string.Empty, interior);
        }

        public bool TryGetExteriorEntrance(uint interiorCellId, out Vector3 position)
        {
            // The result for each interior, including a null from a failed search, is cached, so
            // the search runs once per cell id; id 0 is never searched.
            var entrance = interiorCellId == 0
                ? null
                : exteriorEntranceByInterior.GetOrAdd(interiorCellId, FindExteriorEntrance);
            position = entrance?.Position ?? Vector3.Zero;
            return entrance != null;
        }

        public bool TryGetExteriorEntranceDoor(uint interiorCellId, out uint doorRef)
        {
            // Shares the cache with TryGetExteriorEntrance, and a door id of 0 counts as no
            // entrance.
            var entrance = interiorCellId == 0
                ? null
                : exteriorEntranceByInterior.GetOrAdd(interiorCellId, FindExteriorEntrance);
            doorRef = entrance?.DoorRef ?? 0;
            return doorRef != 0;
        }

        /// <summary>
        /// A breadth-first search from the start cell over the non-deleted DOOR children of each
        /// cell. It returns the XTEL position of the first door whose destination door lies in a
        /// worldspace, together with that door's id. Otherwise it queues the destination door's
        /// parent cell, and the search stops once more than 64 cells have been seen.
        /// </summary>
        private (Vector3 Position, uint DoorRef)? FindExteriorEntrance(uint startCell)
        {
            var pending = new Queue<uint>();
            var seen = new HashSet<uint> { startCell };
            pending.Enqueue(startCell);
            while (pending.Count > 0 && seen.Count <= 64)
            {
                foreach (var child in world.ESM.GetRawCellChildrenMerged(pending.Dequeue()))
                {
                    if (child.Deleted || child.BaseTag != "DOOR") continue;
                    var destination = GetLocationByDoorObject(child.FormId);
                    if (destination.success)
                    {
                        var outsideDoor = world.DataService.Get<REFR>(child.FormId)?.Teleportdestination?.Door;
                        var doorRecord = outsideDoor is > 0 ? world.ESM.GetRawForm(outsideDoor.Value) : null;
                        if (doorRecord?.InWorldSpace == true)
                            return (destination.Position, outsideDoor!.Value);
                        // An interior may lead through other interiors before reaching a real world transition.
                        // Follow such DOOR->interior edges as a traversal graph.
                        if (doorRecord?.ParentObjectFormId is > 0 and var next && seen.Add(next))
                            pending.Enqueue(next);
                    }
                }
            }
            return null;
        }
    }
}
