/*
 * Spawns world content for a loaded cell. Leveled-item placements are resolved to a concrete base
 * record and created as objects. Actor placements are turned into NPC definitions and built into
 * actors. SpawnLVLI calls ResolveLeveledItem, which walks nested lists through
 * GetReferenceSignature, then sends power armor frames, flora and ordinary items down their own
 * paths; both object paths add the new entity id to the cell's CreatedObjects under a lock on that
 * list. SpawnActor records respawn bookkeeping for the placement before anything else, then
 * filters disabled placements and builds the actor under spawnGlobalLock.
 * OnWhitespringRespawnActorDeath reads the definitions that RegisterWhitespringRespawnActor stored
 * and schedules a timed respawn.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LogLevel = Server76.Logic.Common.LogLevel;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers
{
    public partial class CellManager
    {
        /// <summary>
        /// Mark a V/96 spawned <c>md93_bulkhead_door</c> as an already-open panel.
        /// </summary>
        private static void MarkV96BulkheadOpen(TesObject bulkhead)
        {
            // A null door is ignored. Otherwise activation is switched off, the object is flagged
            // location-scoped persistent, and its core snapshot component is marked deleted with
            // fade disabled.
            if (bulkhead == null) return;
            bulkhead.CanActivate = false;
            bulkhead.IsLocationScopedPersistent = true;
            bulkhead.UpdateComponent(
                delegate(TESObjectREFRCoreSnapshotComponent core)
                {
                    core.Deleted = true;
                    core.DisableFade = true;
                });
        }

        private bool IsLoadDoor(REFR obj)
        {
            // Uses the placement's own teleport destination, falling back to the data-service REFR
            // with the same FormID. With no destination, or a destination door of 0, the result is
            // false.
            var td = obj.Teleportdestination ??
                     world.DataService.Get<REFR>(obj.FormID)?.Teleportdestination;
            return (td?.Door ?? 0) != 0;
        }

        private static float Jitter(float v, float var)
        {
            // With var of 0 the value passes through unchanged. Otherwise v + (r - v) reduces to
            // r, a random value drawn around v. Example: v = 10 and var = 2 give a result between
            // 8 and 12.
            return var != 0 ? v + (MersenneRandom.Random(v - var, v + var) - v) : v;
        }

        private void SpawnLVLI(Cell cellReference, REFR obj, CELL cell, InstancedCell checkInstancedCells,
            bool noHavok)
        {
            // In Player_Home worlds these three leveled-list references are never spawned.
            if (world.WorldType == WorldTypes.Player_Home &&
                (obj.Reference == 4684091 || obj.Reference == 4684092 || obj.Reference == 5287901))
            {
                return;
            }

            var locationId = cellReference.locationId;
            // The placement position is passed as a Vector2 so that list-entry conditions can test
            // it.
            var (baseFormID, resolvedSig) = ResolveLeveledItem(obj.Reference, locationId, obj.Position.ToVector3().ToVector2());
            // A base of 0, or a signature still LVLI or None, means resolution failed, so nothing
            // is spawned.
            if (baseFormID == 0 || resolvedSig == WorldSpaceSignature.LVLI || resolvedSig == WorldSpaceSignature.None)
            {
                return;
            }

            // An object already registered under this placement FormID is not created a second
            // time, for example when the cell loads again.
            if (world.ObjectManager.Contains(obj.FormID))
            {
                return;
            }

            // Skip loot inside Babylon containers.
            if (world.WorldType != WorldTypes.Player_Home)
            {
                var refrEditorId = obj.EditorId;
                string lvliEditorId =
                    world.DataService.Get<LVLI>(obj.Reference)?.EditorId;

                // Both the placement's editor id and the leveled list's editor id are checked.
                // Either one starting with one of the prefixes stops the spawn, and a null or
                // empty id is ignored.
                foreach (var candidate in new[] { refrEditorId, lvliEditorId })
                {
                    if (!string.IsNullOrEmpty(candidate) &&
                        (candidate.StartsWith("LPI_Loot_Babylon") ||
                         candidate.StartsWith("LPI_Babylon_")))
                    {
                        return;
                    }
                }
            }

            var rot = obj.Rotation.ToVector3();
            var pos = obj.Position.ToVector3();

            // Power armor frames are tracked rather than spawned; a frame that
            // was already consumed stays gone.
            if (resolvedSig == WorldSpaceSignature.FURN && world.PowerArmor.IsPowerArmorFrameBase(baseFormID))
            {
                // A frame that was already consumed returns here, before any tracking.
                if (world.PowerArmor.IsConsumedWorldFrame(obj.FormID))
                    return;

                // Frames are registered through TrackObject rather than CreateAndSpawnObject. A
                // scale of 0 or less becomes 1.0, and position, rotation, location and editor id
                // are assigned after tracking.
                var frame = world.ObjectManager.TrackObject(
                    obj.FormID,
                    obj.ResourceId,
                    baseFormID,
                    false,
                    default,
                    default,
                    0,
                    WorldSpaceSignature.FURN,
                    obj.Scale <= 0f ? 1.0f : obj.Scale,
                    false,
                    false,
                    0L,
                    false);
                frame.Position = pos;
                frame.Rotation = rot;
                frame.LocationId = locationId;
                frame.EditorID = obj.EditorId;
                frame.IsQuestItem = true;
                world.PowerArmor.PrepareWorldFrame(frame);

                // CreatedObjects is shared per cell, so every add takes a lock on the list itself.
                lock (cellReference.CreatedObjects)
                {
                    cellReference.CreatedObjects.Add(frame.EntityId);
                }

                return;
            }

            List<ExtraDataObjectInstance.ItemMods> items;
            // Only MISC and WEAP bases receive default item mods from OMODConstructor; everything
            // else gets an empty list. hasMods is true only when that list is non-empty, and it is
            // passed in two argument positions below.
            if (resolvedSig == WorldSpaceSignature.MISC ||
                resolvedSig == WorldSpaceSignature.WEAP)
            {
                items = world.OMODConstructor.BuildDefaultItemMods(baseFormID);
            }
            else
            {
                items = [];
            }

            bool hasMods = items.Count > 0;

            // The placement's FormID, ResourceId, base, scale, rotation, position and location are
            // forwarded along with noHavok, the resolved signature and the item mod list. All the
            // other positional arguments are fixed values.
            var tesObject = world.ObjectManager.CreateAndSpawnObject(
                obj.FormID,
                obj.ResourceId,
                baseFormID,
                obj.Scale,
                rot,
                pos,
                locationId,
                1,
                0,
                0,
                false,
                false,
                0,
                hasMods,
                0,
                0,
                false,
                0,
                0,
                false,
                false,
                500f,
                false,
                false,
                LockLevel.None,
                false,
                false,
                false,
                default,
                resolvedSig,
                null,
                null,
                FormIndexLists.Quests.None,
                true,
                false,
                0,
                noHavok,
                0f,
                false,
                0,
                false,
                false,
                false,
                false,
                hasMods,
                1.0f,
                false,
                0,
                false,
                items);
            tesObject.EditorID = obj.EditorId;

            // Only a FURN whose editor id contains "PowerArmor" (case-insensitive) is logged, at
            // DEBUG level.
            if (resolvedSig == WorldSpaceSignature.FURN
                && tesObject.EditorID?.Contains("PowerArmor", StringComparison.OrdinalIgnoreCase) == true)
            {
                Logging.Write(LogLevel.DEBUG,
                    "SpawnLVLI: power armor ref {0} (list {1}) -> {2} \"{3}\" at loc {4} pos {5}",
                    obj.FormID.ToHex(), obj.Reference.ToHex(), baseFormID.ToHex(),
                    tesObject.EditorID, locationId.ToHex(), pos);
            }

            // A FURN that reached this path because its base is not a power armor frame base is
            // still flagged as a quest item and passed to PrepareWorldFrame, just like the tracked
            // frames above.
            if (resolvedSig == WorldSpaceSignature.FURN)
                tesObject.IsQuestItem = true;

            if (resolvedSig == WorldSpaceSignature.FURN)
                world.PowerArmor.PrepareWorldFrame(tesObject);

            lock (cellReference.CreatedObjects)
            {
                cellReference.CreatedObjects.Add(tesObject.EntityId);
            }

            // Register the instance with FloraManager when a world FLOR materializes.
            if (resolvedSig == WorldSpaceSignature.FLOR)
            {
                Logging.Write(LogLevel.DEBUG,
                    "SpawnLVLI: server-driven FLOR ref {0} base {1} \"{2}\" at loc {3} pos {4}",
                    obj.FormID.ToHex(), baseFormID.ToHex(), obj.EditorId,
                    locationId.ToHex(), pos);
                // Every FLOR registers with FloraManager. Other placements register only when
                // their layer chain contains the Ingredients layer, and both cases use the
                // placement FormID, position and location.
                world.FloraManager.OnDispenserLoaded(obj.FormID, pos, locationId);
            }
            else if (IsIngredientLayer(obj.Layer))
                world.FloraManager.OnDispenserLoaded(obj.FormID, pos, locationId);
        }

        /// <summary>
        /// True when the placement's layer, or one of its parent layers, is the Ingredients layer.
        /// </summary>
        private bool IsIngredientLayer(uint layerId)
        {
            // Walks up the parent chain for at most 16 steps, stopping at layer id 0 or a missing
            // LAYR record; both give false. The depth cap also ends any parent cycle. Example:
            // layer A with parent B, where B's editor id is "ingredients", returns true on the
            // second step.
            for (var depth = 0; layerId != 0 && depth < 16; depth++)
            {
                var layer = world.DataService.Get<LAYR>(layerId);
                if (layer == null)
                    return false;
                if (string.Equals(layer.EditorId, "Ingredients",
                        StringComparison.OrdinalIgnoreCase))
                    return true;
                layerId = layer.Parent;
            }
            return false;
        }

        /// <summary>
        /// Resolves a LVLI to a concrete base FormID, descending into nested LVLI entries until a
        /// non-LVLI item is found. Returns 0 if resolution fails.
        /// </summary>
        private (uint baseFormID, WorldSpaceSignature signature) ResolveLeveledItem(
            uint lvliId, uint locationId, Vector2? worldPosition)
        {
            // Each pass handles one nesting level. After 16 nested lists without a concrete item,
            // the method gives up and returns (0, None).
            for (var depth = 0; depth < 16; depth++)
            {
                var lvli = world.DataService.Get<LVLI>(lvliId);
                if (lvli == null || lvli.Leveleditemlistentries.Count == 0)
                    return (0, WorldSpaceSignature.None);

                // Keeps entries that have no conditions or whose conditions pass StoryManager
                // using this location and position.
                var entries = lvli.Leveleditemlistentries
                    .Where(e => e.Conditions.Count == 0 || world.StoryManager.CheckConditions(
                        e.Conditions,
                        new StoryManagerEventData { locationId = locationId, subjectPosition = worldPosition },
                        0, 0, true))
                    .ToList();
                // If every entry fails its conditions, all entries are used instead, so a list
                // with entries never resolves to nothing on conditions alone.
                if (entries.Count == 0)
                    entries = lvli.Leveleditemlistentries.ToList();

                uint nestedLvli = 0;
                // Entries are picked at random without replacement. The id comes from Reference,
                // else Basedata.Reference, else 0. A LVLI pick stops this level and descends into
                // that list. An LVLN or None pick is removed and picking continues. Any other
                // signature is returned. Example: with [LVLN x, WEAP y], if x is drawn first it is
                // removed, and y is returned next.
                while (entries.Count > 0)
                {
                    var pick = TypeHelpers.Random(entries);
                    uint candidateId = pick.Reference != 0 ? pick.Reference : pick.Basedata?.Reference ?? 0;
                    var candidateSig = candidateId != 0 ? GetReferenceSignature(candidateId) : WorldSpaceSignature.None;
                    if (candidateSig == WorldSpaceSignature.LVLI)
                    {
                        nestedLvli = candidateId;
                        break;
                    }

                    if (candidateSig != WorldSpaceSignature.LVLN && candidateSig != WorldSpaceSignature.None)
                        return (candidateId, candidateSig);
                    entries.Remove(pick);
                }

                // Running out of entries without a concrete item or a nested list means resolution
                // fails.
                if (nestedLvli == 0)
                    return (0, WorldSpaceSignature.None);
                lvliId = nestedLvli;
            }

            return (0, WorldSpaceSignature.None);
        }

        /// <summary>
        /// Returns the 4-char signature of a resolved reference FormID, or <see cref="WorldSpaceSignature.None"/> if
        /// the record cannot be located. Uses the raw ESM index directly.
        /// </summary>
        private WorldSpaceSignature GetReferenceSignature(uint refFormID)
        {
            // A missing raw ESM node or a null tag yields None; otherwise the tag text is
            // converted to a signature.
            var tag = world.ESM.GetRawNode(refFormID)?.Tag;
            if (tag == null)
                return WorldSpaceSignature.None;
            return tag.ToESMSignature();
        }

        /// <summary>
        /// Spawns an actor (ACHR) from a reference record.
        /// Placements flagged as initially disabled are skipped unless
        /// <c>includeInitiallyDisabled</c> is set.
        /// </summary>
        public bool SpawnActor(Cell cellReference, REFR obj, CELL cell, uint realCellId,
            InstancedCell checkInstancedCells = null,
            bool includeInitiallyDisabled = false,
            uint locationOverride = 0)
        {
            // Registration runs before the disabled checks, so placements that are skipped below
            // are still recorded for enable-parent and respawn handling.
            RegisterEnableParentEdge(obj);
            RegisterRespawnActor(cellReference, obj, cell, realCellId, checkInstancedCells);
            RegisterWhitespringRespawnActor(cellReference, obj, cell, realCellId, checkInstancedCells);

            // includeInitiallyDisabled bypasses both filters. Without it, a placement is dropped
            // if ResolveInitialDisabled says so, or if it carries the InitiallyDisabled flag and
            // is not explicitly enabled.
            if (!includeInitiallyDisabled && ResolveInitialDisabled(obj))
            {
                return false;
            }

            if (!includeInitiallyDisabled &&
                obj.REFRFlags.HasFlag(Logic.ESM.REFRFlags.InitiallyDisabled) &&
                !ExplicitlyEnabled(obj))
            {
                return false;
            }

            // A non-zero override wins. Otherwise an interior cell uses its own FormID, and any
            // other cell uses Appalachia.
            uint locationId = locationOverride != 0 ? locationOverride
                : cell.Flags.HasFlag(CellFlags.IsInteriorCell)
                    ? cell.FormID : WorldStateService.Appalachia;

            // The actor counts as instanced when the cell is instanceable or an instanced cell was
            // supplied.
            bool instance =
                cell.Flags.HasFlag(CellFlags.IsInstanceable) ||
                checkInstancedCells != null;

            // When the reference has no direct NPC base data, it is treated as a leveled NPC list
            // and resolved for this placement, its real cell and its position.
            var npcBase = world.DataService.GetNPCBaseData(obj.Reference);
            
            if (npcBase == null)
            {
                npcBase = world.NPCDataHelper.ProcessLevelledNPCForPlacement(
                    world.ESM.GetRawLvln(obj.Reference),
                    obj.FormID,
                    realCellId,
                    obj.Position.ToVector3().ToVector2());
            }
            
            if (npcBase == null)
            {
                // A missing base is logged only for instanced actors; either way the spawn fails.
                if (instance)
                {
                    Logging.Write(LogLevel.INSTANCE_ACTOR,
                        "[INSTANCE ACTOR] FAIL no NPC base data: entity {0} achr-orig base {1} parent {2}",
                        obj.FormID.ToHex(), obj.Reference.ToHex(),
                        checkInstancedCells?.ParentCell.ToHex());
                }
                return false;
            }
            
            // The FullName and resourceId assignments below go to this clone, not to npcBase.
            var npc = npcBase.ShallowClone();

            // Fall back to the short name when the full name is missing.
            if (string.IsNullOrEmpty(npc.FullName) && !string.IsNullOrEmpty(npc.ShortName))
            {
                npc.FullName = npc.ShortName;
            }

            // Each key is a prefix plus the FormID in hex, matched against enum member names. A
            // failed TryParse leaves the enum at its default value.
            var raceKey = "RACE_" + npc.RaceID.ToHex();
            var npcKey = "NPC_" + npc.FormID.ToHex();
            var templateKey = "NPC_" + npc.DefaultTemplateID.ToHex();

            Enum.TryParse(raceKey, out FormIndexLists.RaceList raceEnum);
            Enum.TryParse(npcKey, out FormIndexLists.NPCs npcEnum);
            // When the template key does not parse but the NPC's own key does, the NPC enum is
            // used as the template.
            if (!Enum.TryParse(templateKey, out FormIndexLists.NPCs templateEnum) && Enum.TryParse(npcKey, out FormIndexLists.NPCs ownNpcEnum))
            {
                templateEnum = ownNpcEnum;
            }

            // The spawn is rejected only when none of the three keys round-trips to its enum name.
            // Example: race parses but NPC and template do not, so the three-way && is false and
            // spawning continues.
            if (raceKey != raceEnum.ToString() && npcKey != npcEnum.ToString() && templateKey != templateEnum.ToString())
            {
                Logging.Write(LogLevel.CRITICAL,
                    "Invalid race/npc/template enum detected. values: {0} {1} {2} -> {3} {4} {5}",
                    raceKey, npcKey, templateKey, raceEnum, npcEnum, templateEnum);
                return false;
            }

            // parentCellId stays 0 outside instances. Inside an instance it is the instanced
            // parent cell or, failing that, the placement's ResourceId, and it also becomes the
            // NPC's resourceId.
            uint parentCellId = 0;

            if (cell.Flags.HasFlag(CellFlags.IsInstanceable) ||
                checkInstancedCells != null)
            {
                parentCellId = checkInstancedCells?.ParentCell ?? obj.ResourceId;
                npc.resourceId = parentCellId;
            }

            NPCDefinition npcData;
            // Building the definition and the actor is serialized with every other holder of
            // spawnGlobalLock.
            lock (spawnGlobalLock)
            {
                // resourceId takes the NPC's value when non-zero, otherwise the placement's. A
                // scale of 0 or less becomes 1.0, isUnique mirrors the ACBS Unique flag, dialog
                // starts empty and oMods is null.
                npcData = new NPCDefinition
                {
                    achrID                = obj.FormID,
                    EditorID              = obj.EditorId,
                    position              = obj.Position.ToVector3(),
                    Name                  = npc.FullName,
                    npc                   = npcEnum,
                    templateNPC           = templateEnum,
                    spawnlocationCell     = locationId,
                    parentLocationCell    = parentCellId,
                    realCellID            = realCellId,
                    race                  = raceEnum,
                    npcID                 = npc.FormID,
                    oMods                 = null,
                    rotation              = obj.Rotation.ToVector3(),
                    dialog                = [],
                    health                = npc.BaseHealth,
                    resourceId            = npc.resourceId == 0 ? obj.ResourceId : npc.resourceId,
                    isUnique              = npc.ACBS_Flags.HasFlag(NPC_ACBS_Flags.Unique),
                    linkedRefs            = obj.Linkedreferences,
                    Scale                 = obj.Scale <= 0f ? 1.0f : obj.Scale
                };

                if (instance)
                {
                    Logging.Write(LogLevel.INSTANCE_ACTOR,
                        "[INSTANCE ACTOR] achrID {0} npcID {1} resourceId {2} parentLocationCell {3} " +
                        "spawnlocationCell {4} realCellID {5} race {6} npc {7} template {8} name \"{9}\" pos {10}",
                        npcData.achrID.ToHex(), npcData.npcID.ToHex(), npcData.resourceId.ToHex(),
                        npcData.parentLocationCell.ToHex(), npcData.spawnlocationCell.ToHex(), npcData.realCellID.ToHex(),
                        npcData.race, npcData.npc, npcData.templateNPC, npcData.Name, npcData.position);
                }

                // When BuildNPC returns null, nothing is added to the cell and the method returns
                // false.
                var actor = world.NPCDataHelper.BuildNPC(npcData, instance);

                if (actor != null)
                {
                    cellReference.Actors.Add(actor);
                }

                if (actor != null)
                {
                    // A StartsDead placement has its AI disabled before it is killed, and only if
                    // it is not already dead.
                    if (obj.REFRFlags.HasFlag(Logic.ESM.REFRFlags.StartsDead) && !actor.IsDead)
                    {
                        actor.AI?.SetDisabled();
                        actor.SetDead("starts-dead placement");
                    }

                    if (actor.AI != null)
                    {
                        // Movement is fixed for actors at a chargen location or in a chargen
                        // instanced parent, and for NPCs with the
                        // em_SmoothAnimationTransitionOnSpawn flag.
                        if (ChargenCells.IsChargenCell(locationId) ||
                            ChargenCells.IsChargenCell(checkInstancedCells?.ParentCell ?? 0))
                            actor.AI.SetFixedPosition(true);

                        if (npc.ACBS_Flags.HasFlag(NPC_ACBS_Flags.em_SmoothAnimationTransitionOnSpawn))
                            actor.AI.SetFixedPosition(true);

                        if (obj.Linkedreferences != null && obj.Linkedreferences.Count > 0)
                        {
                            foreach (var link in obj.Linkedreferences)
                            {
                                // Links under key 0x266a75 are skipped. For each other link, the
                                // target REFR's signature decides the behaviour, and signatures
                                // not listed in the switch are ignored.
                                if (link.Key != 0x266a75)
                                {
                                    var linkedRef = world.DataService.Get<REFR>(link.Value);
                                    if (linkedRef != null)
                                    {
                                        WorldSpaceSignature sig = linkedRef.ReferenceSignature.ToESMSignature();
                                        switch (sig)
                                        {
                                            case WorldSpaceSignature.FURN:
                                                // Housing-link keywords designate a robot pod; stage the
                                                // actor into the pod when possible.
                                                if (RobotPods.IsHousingLinkKeyword(link.Key) &&
                                                    TryStageInRobotPod(actor, linkedRef))
                                                    break;

                                                // Reached when the keyword is not a housing link or
                                                // staging into the pod failed: the actor is seated
                                                // at the furniture and cannot roam.
                                                actor.AI.SetCanRoam(false);
                                                actor.AI.SetInFurniture(true);
                                                SeatActorAtFurniture(actor, link.Value);
                                                break;
                                            // A linked door only stops roaming.
                                            case WorldSpaceSignature.DOOR:
                                                actor.AI.SetCanRoam(false);
                                                break;
                                            case WorldSpaceSignature.STAT:
                                                actor.AI.SetCanRoam(false);
                                                // A route that already exists is kept, so later STAT
                                                // links do not replace it.
                                                if (actor.AI.HasPatrolRoute)
                                                    break;

                                                actor.AI.SetPatrolRoute(BuildIdleMarkerRoute(linkedRef, obj.Linkedreferences));
                                                break;
                                        }
                                    }
                                }
                            }

                        }

                        // Register the actor as a possible ambusher of its placement.
                        world.AmbushManager.TryRegisterAmbusher(actor, obj);
                    }

                    // True whenever an actor was built, whether or not it has AI.
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Registers a placement linked to another actor through the respawn
        /// trigger keyword (4089202), unless it also carries the excluded keyword.
        /// </summary>
        private static void RegisterRespawnActor(Cell cellReference, REFR placement, CELL cell,
            uint realCellId, InstancedCell instance)
        {
            // The placement needs a respawn-trigger link and must not also carry the excluded
            // link. The trigger link's value is the actor FormID that groups the waiting
            // placements.
            if (placement.Linkedreferences == null ||
                !placement.Linkedreferences.TryGetValue(LinkActorRespawnTrigger, out uint actorFormId) ||
                placement.Linkedreferences.ContainsKey(LinkActorRespawnExcluded))
            {
                return;
            }

            // One list per linked actor id is created on demand in the concurrent dictionary. The
            // list itself is not concurrent, so it is locked for the check and the add.
            var waitingActors = cellReference.RespawnActorGroups.GetOrAdd(
                actorFormId,
                static _ => new List<RespawnActorDefinition>());
            lock (waitingActors)
            {
                // A placement already queued under this actor is not queued again, so repeated
                // spawns of the cell do not stack definitions.
                if (waitingActors.Any(definition => definition.Placement.FormID == placement.FormID))
                {
                    return;
                }

                waitingActors.Add(new RespawnActorDefinition(placement, cell, realCellId, instance));
            }
        }

        /// <summary>
        /// Registers a placement linked through keyword 2524885 that runs the
        /// Whitespring respawn script.
        /// </summary>
        private static void RegisterWhitespringRespawnActor(Cell cellReference, REFR placement,
            CELL cell, uint realCellId, InstancedCell instance)
        {
            // Both conditions must hold: a link under key 2524885, and a script named
            // LC060_WhitespringRespawnScript, compared case-insensitively.
            if (placement.Linkedreferences == null ||
                !placement.Linkedreferences.ContainsKey(2524885) ||
                placement.Virtualmachineadapter?.Scripts?.Any(
                    script => string.Equals(script.Scriptname, "LC060_WhitespringRespawnScript", StringComparison.OrdinalIgnoreCase)) != true)
            {
                return;
            }

            // Keyed by placement FormID; TryAdd keeps the first definition if the placement
            // registers again.
            cellReference.WhitespringRespawnActors.TryAdd(
                placement.FormID,
                new RespawnActorDefinition(placement, cell, realCellId, instance));
        }

        /// <summary>
        /// Schedules a delayed respawn for a Whitespring pod-linked actor after its death.
        /// The respawn attempt is retried a bounded number of times.
        /// </summary>
        private void OnWhitespringRespawnActorDeath(Actor actor, Actor attacker)
        {
            if (actor == null)
            {
                return;
            }

            // Each loaded cell's WhitespringRespawnActors is searched with the actor's EntityId.
            // Actors found in no cell get no respawn.
            foreach (var cell in loadedCells.Values)
            {
                if (!cell.WhitespringRespawnActors.TryGetValue(actor.EntityId, out var definition))
                {
                    continue;
                }

                // RespawnPending is set under the definition's lock, so a second death event
                // before the respawn schedules no second timer. The first matching cell ends the
                // search in both cases.
                lock (definition)
                {
                    if (definition.RespawnPending)
                    {
                        return;
                    }

                    definition.RespawnPending = true;
                }

                // The location is captured at death time for use by the timer callback, which
                // calls TryRespawnWhitespringActor after RespawnAfterCorpseSeconds, with
                // WhitespringPodMaxWaitAttempts as its attempt budget.
                uint locationId = actor.LocationId;
                world.TimerService.CreateTimer(
                    RespawnAfterCorpseSeconds,
                    _ => TryRespawnWhitespringActor(cell, definition, locationId,
                        WhitespringPodMaxWaitAttempts));
                return;
            }
        }
        
    }
}
