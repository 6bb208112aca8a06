/*
 * Places and wires up the world objects that a StoryTeller quest instance needs. It fills aliases
 * dynamically, spawns created items, and moves or spawns alias objects through the authored
 * placement rules for the crashed satellite, the object mine and dynamic placement. It also adds
 * and removes quest-item tags, applies map-marker and on-add-player rules, arms stage timers and
 * resolves location map markers. The methods share the aliases dictionary, the plan,
 * resolvedPositions and privatePlacedAliasObjects. Throughout, an alias entity id of 0 or
 * uint.MaxValue counts as unfilled.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System.Numerics;

namespace Server76.Logic.StoryTeller;


public sealed partial class StoryTeller
{
    private void TagAliasQuestItems()
    {
        // Does nothing while the quest is inactive or server owned; only resolved entities that
        // are not actors are passed to NotifyWorldObjectSpawned.
        if (!Active || ServerOwned) return;
        // ToList copies the values, so the loop does not walk the live dictionary while the calls
        // inside it run.
        foreach (var alias in aliases.Values.ToList())
        {
            if (alias.EntityId == 0 || alias.EntityId == uint.MaxValue) continue;
            var entity = ResolveEntity(alias.EntityId);
            if (entity is not null and not Actor) NotifyWorldObjectSpawned(entity);
        }
    }

    private void UntagQuestItems()
    {
        // Unlike tagging, this does not check Active, so an inactive quest can still release its
        // items.
        if (ServerOwned) return;
        foreach (var alias in aliases.Values.ToList())
        {
            if (alias.EntityId != 0 && alias.EntityId != uint.MaxValue)
                UntagQuestItem(alias.EntityId);
        }
    }

    /// <summary>
    /// Removes this quest's quest-item tag from an entity; once no quests claim it,
    /// the object is master-disabled.
    /// </summary>
    internal bool UntagQuestItem(uint entityId)
    {
        // Returns false without changes when the quest is server owned or the id resolves to no
        // entity.
        if (ServerOwned || ResolveEntity(entityId) is not { } entity)
            return false;
        // Only placed items that are not actors and already carry a quest-item component are
        // changed; anything else returns false.
        if (entity is Actor || !IsTaggablePlacedItem(entity) ||
            entity.GetComponent<TESObjectREFRQuestItemSnapshotComponent>() is null)
            return false;
        entity.UpdateComponent<TESObjectREFRQuestItemSnapshotComponent>((component) =>
        {
            // If the component lists instances 5 and 9, untagging from instance 5 leaves [9] and
            // the object stays enabled; a later untag from 9 empties the list and sets
            // MasterDisabled.
            component.QuestInstanceIDs?.Remove(InstanceID);
            if (component.QuestInstanceIDs == null || component.QuestInstanceIDs.Count == 0)
                component.MasterDisabled = true;
        });
        return true;
    }

    /// <summary>
    /// Linear scan over every alias, filled or not.
    /// </summary>
    internal bool HoldsAliasEntity(uint entityId)
        => aliases.Values.Any(alias => alias.EntityId == entityId);

    /// <summary>
    /// Spawns a world item for a create-ref alias, with default mods for weapons and armor,
    /// and fills the alias with it.
    /// </summary>
    private bool TryCreateAliasWorldItem(uint aliasId, uint createBase, Vector3 pos, uint location)
    {
        // An unknown base form returns false before a pool id is taken.
        if (world.DataService.GetSignatureByFormID(createBase)?.Signature is not { } signature) return false;
        // Only weapons and armor get default item mods; every other signature spawns without mods.
        var itemMods = signature switch
        {
            WorldSpaceSignature.Weapon or WorldSpaceSignature.Armor => world.OMODConstructor.BuildDefaultItemMods(createBase),
            _ => null
        };
        // The same flag is passed in two argument positions of the spawn call below.
        bool hasItemMods = itemMods != null && itemMods.Count > 0;
        uint id = world.GetPoolId(PoolTypes.ENTITY);
        var item = world.ObjectManager.CreateAndSpawnObject(
            id, createBase, createBase, 1f, Vector3.Zero, pos, location, 1,
            0u, 0u, false, false, 0u, hasItemMods, 0u, 0u, false, 0u, 0u, false, false, 500f,
            false, false, LockLevel.Novice, false, false, false, UInt128.Zero, signature, null, null,
            QuestIndex, true, false, 0f, false, 0f, false, 0, false, false, false, false, hasItemMods,
            1f, false, 0u, false, itemMods, uint.MaxValue, null, false, 0u, uint.MaxValue);
        // A failed spawn returns false and leaves the alias empty.
        if (item == null) return false;
        // The spawn position is recorded in resolvedPositions so later position lookups for this
        // id return where it was placed.
        MarkQuestItem(item);
        resolvedPositions[id] = pos;
        FillAlias(aliasId, id);
        Logging.Write(LogLevel.DEVEL,
            $"StoryTeller: {QuestIndex} create-ref alias 0x{aliasId:X} ({plan.AliasName(aliasId)}) spawned world item 0x{id:X8} (base 0x{createBase:X8}, {signature}) at pos {pos}");
        return true;
    }

    /// <summary>
    /// Resolves what plan binding resolution left open - created actors (a CREF base or the
    /// creature fallback) and world items (no mesh, no creature mapping) - so dynamically
    /// created quests can run their objective and alias scripts.
    /// </summary>
    private void FillDynamicAliases()
    {
        // The alias ids the plan left for dynamic filling; an empty set returns without logging.
        var pending = plan.DynamicFillAliasIds;
        if (pending.Count == 0) return;
        // Several rounds: filling one alias can make another one fillable.
        for (int round = 0; round < 4; round++)
        {
            // Tracks whether any alias was filled this round; a round that fills nothing ends the
            // loop before the four-round limit.
            bool progressed = false;
            foreach (uint aliasId in pending)
            {
                // Aliases that already hold an entity are skipped, so each round only retries the
                // empty ones.
                if (aliases.TryGetValue(aliasId, out var alias) && alias.EntityId != 0 && alias.EntityId != uint.MaxValue)
                    continue;
                if (TryFillAliasFromPlan(aliasId)) progressed = true;
            }
            if (!progressed) break;
        }
        // Counts filled aliases only for the log line.
        int filled = pending.Count(id =>
            aliases.TryGetValue(id, out var alias) && alias.EntityId != 0 && alias.EntityId != uint.MaxValue);
        Logging.Write(LogLevel.DEVEL,
            $"StoryTeller: {QuestIndex} dynamic alias fill: {filled}/{pending.Count} filled ({createdAliasActors.Count} created actor(s))");
    }

    /// <summary>
    /// Applies selected authored quest scripts that expose their behavior through constant
    /// properties rather than Papyrus bytecode.
    /// </summary>
    private void ApplyQuestInitialPlacementScripts()
    {
        var crashedSatellite = plan.CrashedSatellitePlacement;
        // A missing satellite rule makes this comparison false, so the block is skipped.
        if (crashedSatellite?.SatelliteAlias >= 0)
        {
            uint entityId = GetAliasEntityId((uint)crashedSatellite.SatelliteAlias);
            var entity = entityId != 0 && entityId != uint.MaxValue ? world.ObjectManager[entityId] : null;
            if (entity is not null)
            {
                // A negative MaxOffset is clamped to 0. X and Y each move by a random amount in
                // [-maxOffset, maxOffset), and Z moves by the fixed ZOffset; with maxOffset 100
                // and a draw of 0.75, X shifts by (1.5 - 1) * 100 = 50.
                float maxOffset = Math.Max(0f, crashedSatellite.MaxOffset);
                var position = entity.Position + new Vector3(
                    (Random.Shared.NextSingle() * 2f - 1f) * maxOffset,
                    (Random.Shared.NextSingle() * 2f - 1f) * maxOffset,
                    crashedSatellite.ZOffset);
                // The rotation bounds are in degrees and are converted to radians, so a draw of 90
                // becomes about 1.5708. Z keeps the entity's current heading.
                var rotation = new Vector3(
                    RandomRange(crashedSatellite.XMinRotation, crashedSatellite.XMaxRotation) * (float)(Math.PI / 180.0),
                    RandomRange(crashedSatellite.YMinRotation, crashedSatellite.YMaxRotation) * (float)(Math.PI / 180.0),
                    entity.Rotation.Z);
                // The entity stays in its own location and is only moved and turned.
                entity.SetPosition(position, rotation, entity.LocationId);
                resolvedPositions[entityId] = position;

                // The decal alias gets exactly the satellite's new position and rotation, so the
                // two stay together.
                if (crashedSatellite.DecalsAlias >= 0)
                {
                    uint decalEntityId = GetAliasEntityId((uint)crashedSatellite.DecalsAlias);
                    var decal = decalEntityId != 0 && decalEntityId != uint.MaxValue
                        ? world.ObjectManager[decalEntityId]
                        : null;
                    if (decal is not null)
                    {
                        decal.SetPosition(position, rotation, decal.LocationId);
                        resolvedPositions[decalEntityId] = position;
                    }
                }

                Logging.Write(LogLevel.DEVEL,
                    $"StoryTeller: {QuestIndex} applied RE_CrashedSatellitePlacementScript to alias 0x{crashedSatellite.SatelliteAlias:X} at {position}");
            }
        }

        // The order is fixed: satellite first, then the object mine, then dynamic placement.
        ApplyObjectMinePlacement();

        ApplyDynamicPlacement();
    }

    /// <summary>
    /// Mirrors DefaultQuestDynamicPlacementScript: moves alias objects, or spawns base objects,
    /// at authored offsets around the center marker alias.
    /// </summary>
    private void ApplyDynamicPlacement()
    {
        var dynamic = plan?.DynamicPlacement;
        // Nothing happens without entries or a center alias, and on a shared instance only the
        // shared-world owner places objects.
        if (dynamic?.Entries == null || dynamic.CenterMarkerAlias < 0 || dynamic.Entries.Count == 0 ||
            (SharedInstance && !sharedWorldOwner))
            return;

        uint centerEntityId = GetAliasEntityId((uint)dynamic.CenterMarkerAlias);
        var center = centerEntityId == 0 || centerEntityId == uint.MaxValue
            ? null : world.ObjectManager[centerEntityId];
        // Without a resolved center object, no entry is applied.
        if (center is null) return;

        foreach (var entry in dynamic.Entries)
        {
            // Each entry's rotation offset is authored in degrees and converted to radians.
            var offset = new Vector3(entry.XPosOffset, entry.YPosOffset, entry.ZPosOffset);
            var rotation = new Vector3(entry.XRotOffset, entry.YRotOffset, entry.ZRotOffset)
                * (float)(Math.PI / 180.0);
            // Random entries scale each component by a value in [-1, 1), so the authored offset
            // acts as a maximum in either direction.
            if (entry.IsRandomOffset)
            {
                offset = RandomSigned(offset);
                rotation = RandomSigned(rotation);
            }
            // Local offsets are rotated by the center's rotation, using a matrix with zero
            // translation and scale 1, so they follow the center's facing and not the world axes.
            if (entry.IsLocalOffset)
                offset = Vector3.Transform(offset, ESM.Geometry.NifGeometryExtractor.ReferenceMatrix(
                    Vector3.Zero, center.Rotation, 1f));

            var position = center.Position + offset;
            // Rotation is added per component to the center's rotation.
            var objectRotation = center.Rotation + rotation;
            // An entry with an alias moves an existing entity into the center's location. An entry
            // without one spawns a new object from BaseObject, but only when the base form has a
            // known signature.
            if (entry.ObjectAlias >= 0)
            {
                uint entityId = GetAliasEntityId((uint)entry.ObjectAlias);
                var entity = entityId == 0 || entityId == uint.MaxValue
                    ? null : world.ObjectManager[entityId];
                if (entity is not null)
                {
                    entity.SetPosition(position, objectRotation, center.LocationId);
                    resolvedPositions[entityId] = position;
                }
            }
            else if (entry.BaseObject != 0
                && world.DataService.GetSignatureByFormID(entry.BaseObject)?.Signature is { } signature)
            {
                // The resource id comes from DataService, and the base form is passed as the form
                // id.
                var created = world.ObjectManager.CreateAndSpawnObject(
                    world.PoolService.GetFreeID(PoolTypes.ENTITY),
                    world.DataService.GetResourceIDByFormID(entry.BaseObject),
                    entry.BaseObject, 1f, objectRotation, position, center.LocationId, 1,
                    0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f,
                    false, false, LockLevel.Novice, false, false, false, UInt128.Zero, signature, null, null,
                    QuestIndex, true, false, 0f, false, 0f, false, 0, false, false, false, false, false,
                    1f, false, 0u, false, null, uint.MaxValue, null, true, 0u, uint.MaxValue);
                if (created is not null)
                {
                    // Spawned objects go into privatePlacedAliasObjects rather than into an alias.
                    MarkQuestItem(created);
                    privatePlacedAliasObjects.Add(created.EntityId);
                    resolvedPositions[created.EntityId] = position;
                }
            }
        }

        Logging.Write(LogLevel.DEVEL,
            $"StoryTeller: {QuestIndex} applied DefaultQuestDynamicPlacementScript around alias 0x{dynamic.CenterMarkerAlias:X} ({dynamic.Entries.Count} row(s))");
    }

    /// <summary>
    /// Each component is multiplied by its own draw in [-1, 1); for example (10, 0, 4) can become
    /// (-3.2, 0, 1.6), and a zero component always stays zero.
    /// </summary>
    private static Vector3 RandomSigned(Vector3 maximum) => new(
        maximum.X * (Random.Shared.NextSingle() * 2f - 1f),
        maximum.Y * (Random.Shared.NextSingle() * 2f - 1f),
        maximum.Z * (Random.Shared.NextSingle() * 2f - 1f));

    /// <summary>
    /// Reproduces RE_ObjectOB01Script without a Papyrus VM: one designer-selected crate
    /// base, several non-leveled mine bases, scene-marker targets, and a marker alias.
    /// </summary>
    private void ApplyObjectMinePlacement()
    {
        var rule = plan.ObjectMinePlacement;
        // Skips when there is no rule, when the container alias index is negative, or when the
        // container alias is already filled, so the crate is spawned only while that alias is
        // empty.
        if (rule == null || rule.ContainerAlias < 0 ||
            GetAliasEntityId((uint)rule.ContainerAlias) is not 0 and not uint.MaxValue)
            return;

        uint centerEntity = GetAliasEntityId((uint)rule.CenterMarkerAlias);
        // The center comes from ResolvePosition on the center marker alias; an empty alias or an
        // unknown position ends the method.
        Vector3? center = centerEntity is 0 or uint.MaxValue ? null : ResolvePosition(centerEntity);
        if (center == null) return;

        var crateList = world.DataService.Get<LVLI>(rule.CrateType);
        // The crate is picked at random from the leveled list and must resolve to a Container
        // base, or nothing is spawned.
        uint crate = ResolveConcreteLeveledBase(crateList);
        if (crate == 0 || world.DataService.GetSignatureByFormID(crate)?.Signature != WorldSpaceSignature.Container)
        {
            Logging.Write(LogLevel.DEVEL,
                $"StoryTeller: {QuestIndex} RE_ObjectOB01Script could not resolve crate list 0x{rule.CrateType:X8}");
            return;
        }

        // Uses the center entity's location, or Appalachia when the center is not in the object
        // manager.
        uint location = world.ObjectManager[centerEntity]?.LocationId ?? WorldStateService.Appalachia;
        var containerObject = world.ObjectManager.CreateAndSpawnObject(
            world.PoolService.GetFreeID(PoolTypes.ENTITY), crate, crate, 1f, Vector3.Zero, center.Value, location, 1,
            0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f,
            false, false, LockLevel.Novice, false, false, false, UInt128.Zero, WorldSpaceSignature.Container, null, null,
            QuestIndex, true, false, 0f, false, 0f, false, 0, false, false, false, false, false,
            1f, false, 0u, false, null, uint.MaxValue, null, false, 0u, uint.MaxValue);
        if (containerObject == null) return;

        // Sets IsQuestItem directly instead of calling MarkQuestItem as the other spawn paths do.
        containerObject.IsQuestItem = true;
        resolvedPositions[containerObject.EntityId] = center.Value;
        FillAlias((uint)rule.ContainerAlias, containerObject.EntityId);
        // The inventory is created before PopulateAliasContainerItems receives the container id.
        world.Inventories.CreateContainer(containerObject.EntityId);
        PopulateAliasContainerItems((uint)rule.ContainerAlias, containerObject.EntityId);

        // A missing form list gives an empty list, and zero entries are dropped; with no mine
        // types the loop below places nothing.
        var mineTypes = world.DataService.Get<FLST>(rule.MineTypes)?.Formids
            .Where(form => form != 0)
            .ToList() ?? new List<uint>();
        // Scene marker aliases that are empty or have no resolved position are dropped.
        var markerPositions = rule.SceneMarkerAliases
            .Select(alias => GetAliasEntityId((uint)alias))
            .Where(id => id != 0 && id != uint.MaxValue)
            .Select(ResolvePosition)
            .Where(position => position.HasValue)
            .Select(position => position!.Value)
            .ToList();

        int min = Math.Min(rule.MineCountMin, rule.MineCountMax);
        int max = Math.Max(rule.MineCountMin, rule.MineCountMax);
        // Swapped bounds are normalized first, and Next excludes its upper bound, hence max + 1.
        // For example, min 5 and max 2 become 2..5, so count falls between 2 and 5; equal bounds
        // give exactly min.
        int count = max > min ? Random.Shared.Next(min, max + 1) : min;
        int placed = 0;
        // Each pass either places a mine or removes the failing type, so the loop always ends.
        while (placed < count && mineTypes.Count > 0 && markerPositions.Count > 0)
        {
            var marker = markerPositions[Random.Shared.Next(markerPositions.Count)];
            float percent = RandomRange(rule.MinDistancePercent, rule.MaxDistancePercent);
            // With percent 0.25, center (0,0,0) and marker (100,40,0), the spawn point is
            // (25,10,0) before the height is adjusted.
            var spawn = Vector3.Lerp(center.Value, marker, percent);
            // Without a WorldSim, the interpolated height is kept.
            spawn = world.WorldSim?.SetHeight(spawn, location) ?? spawn;
            uint mineType = mineTypes[Random.Shared.Next(mineTypes.Count)];
            if (world.Projectiles.SpawnQuestProximityMine(mineType, spawn, location))
                placed++;
            else
                mineTypes.Remove(mineType);
        }

        Logging.Write(LogLevel.DEVEL,
            $"StoryTeller: {QuestIndex} applied RE_ObjectOB01Script: crate 0x{containerObject.EntityId:X8} at alias 0x{rule.ContainerAlias:X}, {placed}/{count} mine(s)");
    }



    /// <summary>
    /// Picks a random entry; an entry with Reference 0 falls back to its Basedata reference. Nested
    /// leveled lists recurse until MaxSetStageDepth, which returns 0. A nested list that yields 0
    /// or a form with no signature is removed and another is tried, and 0 is returned when none is
    /// left.
    /// </summary>
    private uint ResolveConcreteLeveledBase(LVLI? list, int depth = 0)
    {
        if (list is null || depth >= MaxSetStageDepth) return 0;
        var forms = list.Leveleditemlistentries
            .Select(entry => entry.Reference == 0 ? entry.Basedata?.Reference ?? 0 : entry.Reference)
            .Where(form => form != 0)
            .ToList();
        while (forms.Count > 0)
        {
            uint form = forms[Random.Shared.Next(forms.Count)];
            var signature = world.DataService.GetSignatureByFormID(form)?.Signature;
            if (signature == WorldSpaceSignature.LeveledItem)
            {
                uint resolved = ResolveConcreteLeveledBase(world.DataService.Get<LVLI>(form), depth + 1);
                if (resolved != 0) return resolved;
            }
            else if (signature != null)
                return form;
            forms.Remove(form);
        }
        return 0;
    }

    private static float RandomRange(float min, float max)
    {
        // Reversed bounds are swapped, so (30, 10) yields 10 + 20 * r, in [10, 30).
        if (max < min) (min, max) = (max, min);
        return min + (max - min) * Random.Shared.NextSingle();
    }

    /// <summary>
    /// Fills empty map-marker aliases with the quest's center marker (alias 0, or the alias
    /// named CenterMarker).
    /// </summary>
    private void FillAuthoredMapMarkerAliases()
    {
        // Alias 0 is taken as the center first; only when it is empty is the alias named
        // CenterMarker filled from the plan and used.
        if (plan.MapMarkerAliases.Count == 0) return;
        uint centerEntity = GetAliasEntityId(0);
        if (centerEntity is 0 or uint.MaxValue)
        {
            uint namedCenter = AliasNamed("CenterMarker");
            if (namedCenter != uint.MaxValue)
            {
                TryFillAliasFromPlan(namedCenter);
                centerEntity = GetAliasEntityId(namedCenter);
            }
        }
        if (centerEntity is 0 or uint.MaxValue)
            return;
        // Only empty map-marker aliases receive the center entity; filled ones keep their entity.
        foreach (uint id in plan.MapMarkerAliases)
        {
            uint target = GetAliasEntityId(id);
            if (target == 0 || target == uint.MaxValue)
                FillAlias(id, centerEntity);
        }
    }

    /// <summary>
    /// Applies the quest's map-marker rules for the given stage to the owning player and
    /// sends the updated markers when any changed.
    /// </summary>
    private void ApplyQuestMapMarkerRules(ushort stage)
    {
        // Requires an owning actor with a session, because the result is sent to that session.
        if (OwnerActor?.Session is null || plan.QuestMapMarkerRules.Count == 0) return;
        bool changed = false;
        foreach (var rule in plan.QuestMapMarkerRules)
        {
            if (rule.StageToEnable != stage || rule.AliasId < 0) continue;
            uint aliasId = (uint)rule.AliasId;
            // Moves on when filling from the plan fails and the alias is still empty; an alias
            // that was already filled passes even if the fill returns false.
            if (!TryFillAliasFromPlan(aliasId) && GetAliasEntityId(aliasId) is 0 or uint.MaxValue) continue;
            if (!aliases.TryGetValue(aliasId, out var alias)) continue;
            // Prefers the alias FormID when it lies strictly between 0 and uint.MaxValue, and
            // otherwise uses the entity id.
            uint mapMarker = alias.FormID is > 0 and < uint.MaxValue ? alias.FormID : alias.EntityId;
            if (mapMarker == 0 || mapMarker == uint.MaxValue) continue;
            var target = rule.MarkDiscovered
                ? MapMarkerFlags.MapMarkerVisible | MapMarkerFlags.MapMarkerCanTravelTo
                : MapMarkerFlags.MapMarkerVisible;
            // Never downgrade a marker: one that already holds the target's flags is left alone, and
            // otherwise the target is added to the stored flags. For example, Visible becomes
            // Visible|CanTravelTo when MarkDiscovered is set, but a discovered marker stays as it is
            // when the rule asks only for Visible.
            if (!OwnerActor.MapMarkers.TryGetValue(mapMarker, out var current) || (current & target) != target)
            {
                // A marker not yet stored reads as default flags, so it simply receives the target
                // flags.
                OwnerActor.MapMarkers[mapMarker] = target | current;
                changed = true;
                Logging.Write(LogLevel.DEVEL,
                    $"StoryTeller: {QuestIndex} stage {stage} revealed map marker 0x{mapMarker:X8} from alias {aliasId} ({(rule.MarkDiscovered ? "discovered" : "undiscovered")})");
            }
        }
        // At most one full marker list is queued per call, however many rules changed.
        if (!changed) return;
        var response = OwnerActor.GetMapMarkers();
        if (response != null)
            world.QueueService.Queue(OwnerActor.Session, response);
    }

    /// <summary>Applies the OnAddPlayer actor-value and item rules to the admitted player.</summary>
    private void ApplyQuestOnAddPlayerActorValueRules()
    {
        // Every rule with a nonzero actor value sets that value to 1 on the owner.
        if (OwnerActor is null) return;
        foreach (var rule in plan.OnAddPlayerActorValueRules)
        {
            if (rule.ActorValue == 0) continue;
            OwnerActor.SetActorValue(rule.ActorValue, 1f, true);
            Logging.Write(LogLevel.DEVEL,
                $"StoryTeller: {QuestIndex} admitted player 0x{OwnerActor.EntityId:X8}; set actor value 0x{rule.ActorValue:X8}");
        }
        foreach (var rule in plan.OnAddPlayerItemRules)
        {
            // An item is granted, one at a time, only when the owner does not already hold it, so
            // admitting the same player again adds no duplicates.
            if (rule.Item == 0 || OwnerActor.Inventory?.GetItem(rule.Item)?.Count is > 0) continue;
            world.Inventories.AddItem(
                OwnerActor.EntityId, rule.Item, 1, -2, true, ItemTransferReason.ScriptAdd,
                false, false, null, false, true, false, false, false, false);
            Logging.Write(LogLevel.DEVEL,
                $"StoryTeller: {QuestIndex} admitted player 0x{OwnerActor.EntityId:X8}; granted quest item 0x{rule.Item:X8}");
        }
    }

    /// <summary>Applies the OnAddPlayer alias rules to the admitted player.</summary>
    private void ApplyQuestOnAddPlayerAliasRules()
    {
        if (OwnerActor is null) return;
        foreach (var rule in plan.OnAddPlayerAliasRules)
        {
            // ForceAlias is filled with the owner even if it already holds another entity.
            if (rule.ForceAlias >= 0)
                FillAlias((uint)rule.ForceAlias, OwnerActor.EntityId);
            // For a collection alias, the owner is added once to that alias's extra actors, and
            // the alias itself is filled with the owner only while it is empty.
            if (rule.CollectionAlias >= 0 && plan.IsCollectionAlias((uint)rule.CollectionAlias))
            {
                uint collectionId = (uint)rule.CollectionAlias;
                if (!collectionExtraActors.TryGetValue(collectionId, out var extras))
                    collectionExtraActors[collectionId] = extras = new List<uint>();
                if (!extras.Contains(OwnerActor.EntityId)) extras.Add(OwnerActor.EntityId);
                uint current = GetAliasEntityId(collectionId);
                if (current is 0 or uint.MaxValue) FillAlias(collectionId, OwnerActor.EntityId);
            }
        }
    }

    /// <summary>
    /// Arms the stage timers extracted from script fragments; when one expires, the quest
    /// moves to the rule's completion stage. Quests with their own script keep their own timers.
    /// </summary>
    private void ArmQuestStageTimerRules(ushort stage, bool isInitialStage)
    {
        // Skipped when inactive, when the quest runs its own script, or on a shared instance that
        // this quest does not own.
        if (!Active || questScript is not null || (SharedInstance && !sharedWorldOwner)) return;
        foreach (var rule in plan.StageTimerRules)
        {
            // armedStageTimerRules arms each rule at most once per instance. A rule starts on init
            // or on its matching stage, and a rule with StartStage 0 starts only on the
            // initial-stage call; for example, reaching stage 20 twice arms a StartStage 20 rule
            // once.
            if (armedStageTimerRules.Contains(rule) ||
                !(rule.StartOnInit || rule.StartStage == stage) || (!isInitialStage && rule.StartStage == 0)) continue;
            armedStageTimerRules.Add(rule);
            // The callback checks Active again, so a quest stopped before expiry does not change
            // stage; durations of 300 seconds or more pass true in the fifth timer argument.
            world.TimerService.CreateTimer(rule.DurationSeconds, _ =>
            {
                if (!Active) return;
                Logging.Write(LogLevel.DEVEL,
                    $"StoryTeller: {QuestIndex} timer ({rule.DurationSeconds:0.###}s) expired; setting stage {rule.CompletionStage}");
                SetStage(rule.CompletionStage, true);
            }, false, true, rule.DurationSeconds >= 300f, 0);
        }
    }

    /// <summary>Resolves a LCTN FormID to its marker reference.</summary>
    private uint ResolveMapMarkerRef(uint lctnFormId, uint locationRefType = MapMarkerRefType)
    {
        // A zero location id returns 0 at once.
        if (lctnFormId == 0) return 0;
        // Tries the raw ESM typed view first and falls back to DataService.
        LCTN? locationView = world.ESM?.GetRawTyped<LCTN>(lctnFormId, "LCTN")
            ?? world.DataService?.Get<LCTN>(lctnFormId);
        if (locationView is not null)
        {
            // Checks location static references, then actor static references, and returns the
            // first nonzero marker of the requested type; otherwise it returns
            // Worldlocationmarkerref.
            foreach (var references in new[] { locationView.Locationcellstaticreferences, locationView.Actorcellstaticreferences })
            {
                if (references is null) continue;
                foreach (var reference in references)
                {
                    if (reference.Locationreferencetype == locationRefType && reference.Marker != 0)
                        return reference.Marker;
                }
            }

            return locationView.Worldlocationmarkerref;
        }

        // When neither view exists, the raw record fields are parsed directly.
        return ResolveMapMarkerRefRaw(lctnFormId, locationRefType);
    }

    private uint ResolveMapMarkerRefRaw(uint lctnFormId, uint locationRefType)
    {
        TESForm? form = world.ESM?.GetRawForm(lctnFormId);
        // A missing form or one that is not an LCTN record returns 0.
        if (form == null || form.Signature != "LCTN") return 0;
        uint mapMarker = 0;
        // MNAM keeps the last value seen as the fallback. LCSR and ACSR data are read in 16-byte
        // rows, with the type at offset 0 and the marker at offset 4; a 32-byte field gives rows
        // at 0 and 16. The first matching row returns at once, before any later MNAM.
        foreach (EsmField field in form.Fields())
        {
            if (field.Tag == "MNAM" && field.Data.Length >= 4)
                mapMarker = BitConverter.ToUInt32(field.Data, 0);
            if (field.Tag is "LCSR" or "ACSR")
                for (int i = 0; i + 16 <= field.Data.Length; i += 16)
                {
                    uint type = BitConverter.ToUInt32(field.Data, i);
                    uint marker = BitConverter.ToUInt32(field.Data, i + 4);
                    if (type == locationRefType && marker != 0) return marker;
                }
        }
        return mapMarker;
    }

}
