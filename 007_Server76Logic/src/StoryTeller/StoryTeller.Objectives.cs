using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Common.Common;

namespace Server76.Logic.StoryTeller;

/// <summary>
/// One quest instance: it owns the authoritative stage/alias/objective state, fills aliases against the live world and
/// arms server-side watches that set the authored stages.
/// </summary>
public sealed partial class StoryTeller
{
    // ---------------------------------------------------------------- alias resolution

    /// <summary>Resolves an authored alias reference to the entity that fills it: an instance copy, a live entity, a
    /// placed reference (spawning its actor when needed) or a placement of a base object. Returns 0 when nothing fills it.</summary>
    private uint ResolveAliasEntity(uint rawRef, uint aliasId)
    {
        // Both 0 and uint.MaxValue mean no reference. Returning 0 keeps "not filled" the only
        // failure value.
        if (rawRef == 0 || rawRef == uint.MaxValue) return 0;
        if (TryResolveInstanceCopy(rawRef, out TesObject instance, out bool instancePending))
        {
            resolvedPositions[instance.EntityId] = instance.Position;
            TrackInstanceBoundAlias(aliasId, instance.EntityId);
            return instance.EntityId;
        }
        // A pending instance copy returns 0 instead of falling through, so the alias never binds
        // to the live or placed reference meanwhile. The poll fills it later.
        if (instancePending)
        {
            pendingInstanceAliases.Add(aliasId);
            ArmPendingInstanceAliasPoll();
            return 0;
        }

        TesObject live = ResolveEntity(rawRef);
        if (live != null)
        {
            resolvedPositions[rawRef] = live.Position;
            return rawRef;
        }

        if (world.ESM?.GetRawForm(rawRef) is TESObjectREFR placed)
        {
            resolvedPositions[rawRef] = placed.Position;
            // Placed actors that are not initially disabled get spawned for the alias.
            if (placed.Signature == "ACHR" && placed.BaseObjectFormId != 0 && (placed.Flags & 0x800u) == 0)
                SpawnAliasActor(placed.BaseObjectFormId, placed, aliasId);
            return rawRef;
        }

        List<TESObjectREFR> placements = world.ESM?.GetRawReferencesByBase(rawRef)?.ToList();
        if (placements != null && placements.Count > 0)
        {
            IReadOnlyCollection<uint> questLocations = plan.QuestLocations;
            // The placement whose XLCN location is one of the quest's locations is preferred, else
            // the first one. The alias then holds the placement's form id, not the base id.
            TESObjectREFR chosen = placements.FirstOrDefault(r => questLocations.Contains(r.GetFormId("XLCN").GetValueOrDefault()))
                                   ?? placements[0];
            // Unlike a placed reference, a base-object placement gets its actor spawned without
            // checking the placement flags.
            SpawnAliasActor(rawRef, chosen, aliasId);
            resolvedPositions[chosen.FormId] = chosen.Position;
            return chosen.FormId;
        }

        Logging.Write(LogLevel.LogDev, "StoryTeller: {0} alias 0x{1:X} ref 0x{2:X8} is a base object with no placement/instance — alias NOT filled",
            QuestIndex, aliasId, rawRef);
        return 0;
    }

    /// <summary>Position of a reference: the live entity when it has one, else the authored placement.</summary>
    internal Vector3? ResolvePosition(uint refId)
    {
        TesObject live = ResolveEntity(refId);
        // A live entity at the origin is treated as not yet positioned, and the authored placement
        // wins. With no placement, that origin position or null is returned.
        if (live != null && live.Position != Vector3.Zero) return live.Position;
        if (world.ESM?.GetRawForm(refId) is not TESObjectREFR placed) return live?.Position;
        return placed.Position;
    }

    /// <summary>Where a target marker for an alias should point: the location's map marker when one applies, else the
    /// exterior entrance of an interior cell, else the last known or resolved position.</summary>
    private Vector3? ResolveTargetPosition(uint aliasId, uint refId)
    {
        uint locationId = LocationForReference(refId);
        uint aliasMarkerType = plan.LocationMarkerRefTypeForAlias(aliasId);
        // An alias-specific marker type overrides the location's own type. Without either, the
        // alias's linked location with the generic map marker type is tried.
        uint markerType = locationId != 0 ? (aliasMarkerType != 0 ? aliasMarkerType : plan.LocationMarkerRefTypeFor(locationId)) : 0;
        if (markerType == 0)
        {
            locationId = plan.LinkedLocationFor(aliasId);
            markerType = locationId != 0 ? (aliasMarkerType != 0 ? aliasMarkerType : MapMarkerRefType) : 0;
        }

        if (locationId != 0 && markerType != 0)
        {
            // If the marker is the reference itself, the generic map marker is tried. A marker in
            // an interior cell is dropped so the target stays on a worldspace position.
            uint markerRef = ResolveMapMarkerRef(locationId, markerType);
            if (markerRef == refId) markerRef = ResolveMapMarkerRef(locationId, MapMarkerRefType);
            if (markerRef != 0 && markerRef != refId && InteriorCellFor(markerRef) != 0) markerRef = 0;
            Vector3? markerPos = markerRef == 0 || markerRef == refId ? null : ResolvePosition(markerRef);
            if (markerPos.HasValue)
            {
                // The marker position is cached for the reference, so later lookups fall back to
                // it.
                resolvedPositions[refId] = markerPos.Value;
                return markerPos;
            }
        }

        uint interiorCell = InteriorCellFor(refId);
        if (interiorCell != 0 && world.CellManager.TryGetExteriorEntrance(interiorCell, out Vector3 entrance)) return entrance;
        if (resolvedPositions.TryGetValue(refId, out Vector3 known) && known != Vector3.Zero) return known;
        return ResolvePosition(refId);
    }

    /// <summary>The interior cell a reference sits in, or 0 when it is in a worldspace.</summary>
    private uint InteriorCellFor(uint refId)
    {
        // The cell is taken from the snapshot REFR parent first, then from a raw form outside any
        // worldspace, then from a live location other than Appalachia.
        uint cellId = world.DataService.Get<REFR>(refId)?.ParentFormID ?? 0;
        if (cellId == 0)
        {
            TESForm raw = world.ESM?.GetRawForm(refId);
            if (raw is not null && !raw.InWorldSpace) cellId = raw.ParentObjectFormId;
        }
        if (cellId == 0)
        {
            TesObject live = ResolveEntity(refId);
            if (live != null && live.LocationId != 0 && live.LocationId != WorldStateService.Appalachia) cellId = live.LocationId;
        }
        if (cellId == 0) return 0;

        CELL cell = world.DataService.Get<CELL>(cellId);
        // A CELL record decides by its Interior flag. Without one, only a raw form outside a
        // worldspace counts as interior.
        if (cell is not null) return cell.Flags.HasFlag(CellFlags.Interior) ? cellId : 0;
        TESForm form = world.ESM?.GetRawForm(refId);
        return form is null || form.InWorldSpace ? 0 : cellId;
    }

    private uint LocationForReference(uint refId)
        => world.ESM?.GetRawForm(refId) is TESObjectREFR placed ? placed.GetFormId("XLCN").GetValueOrDefault() : 0;

    /// <summary>Spawns the actor of a placed ACHR that fills an alias, with the alias's dialogue and packages.</summary>
    private void SpawnAliasActor(uint npcBaseForm, TESObjectREFR achr, uint aliasId)
    {
        try
        {
            // An actor already spawned for this ACHR is reused rather than spawned twice.
            if (world.ActorManager.HasActor(achr.FormId)) return;
            NPCBaseDataModel baseData = world.DataService.GetNPCBaseData(npcBaseForm);
            if (baseData == null) return;

            // A failed parse leaves the enum default, and a missing template falls back to the NPC
            // itself.
            Enum.TryParse("RACE_" + TypeHelpers.ToHex(baseData.RaceID), out RaceList race);
            Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcBaseForm), out NPCs npc);
            if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(baseData.DefaultTemplateID), out NPCs templateNpc)) templateNpc = npc;

            uint realCellId = achr.SourceNode.ParentObjectFormId;
            CELL cell = world.DataService.Get<CELL>(realCellId);
            // Exterior placements spawn into the Appalachia worldspace, while realCellID keeps the
            // authored cell.
            uint spawnCell = cell is not null && cell.Flags.HasFlag(CellFlags.Interior) ? realCellId : WorldStateService.Appalachia;
            List<ActorDialog> dialog = CollectAliasDialogue(aliasId, npcBaseForm);
            List<uint> packages = plan.RefAliasDef(aliasId)?.Packages;

            NPCDefinition definition = new NPCDefinition
            {
                achrID = achr.FormId,
                npcID = npcBaseForm,
                npc = npc,
                templateNPC = templateNpc,
                race = race,
                Name = string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName,
                position = achr.Position,
                rotation = achr.RotationDegrees,
                spawnlocationCell = spawnCell,
                realCellID = realCellId,
                dialog = dialog,
                isUnique = true,
                AliasPackages = packages,
                OwningQuestFormId = packages != null && packages.Count > 0 ? QuestFormID : 0,
                OwningQuestStage = CurrentStage,
            };
            Actor actor = world.NPCDataHelper.BuildNPC(definition, false, false);
            // Placements flagged as starting dead.
            if (actor != null && (achr.Flags & 0x200u) != 0 && !actor.IsDead)
            {
                actor.AI?.SetDisabled();
                actor.SetDead("starts-dead quest alias placement", false, true, true, false);
            }
            Logging.Write(LogLevel.LogDev, "StoryTeller: {0} spawned alias NPC 0x{1:X8} at ACHR 0x{2:X8} ({3}) with {4} dialog line(s)",
                QuestIndex, npcBaseForm, achr.FormId, definition.Name, dialog.Count);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so resolution still returns the reference with no
            // actor spawned.
            Logging.Write(LogLevel.LogDev, "StoryTeller: {0} failed to spawn alias NPC 0x{1:X8}: {2}", QuestIndex, npcBaseForm, ex.Message);
        }
    }

    private List<ActorDialog> CollectAliasDialogue(uint aliasId, uint npcBaseForm)
    {
        try
        {
            return world.StoryTellers.CollectAliasBarks(QuestFormID, (int)aliasId, npcBaseForm, null);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.LogDev, "StoryTeller: {0} dialogue collection for alias 0x{1:X} failed: {2}", QuestIndex, aliasId, ex.Message);
            // A dialogue failure yields no lines, and the actor still spawns.
            return [];
        }
    }

    // ---------------------------------------------------------------- stage API

    /// <summary>
    /// Papyrus SetObjectiveDisplayed: the objective is shown on the HUD.
    /// </summary>
    public void DisplayObjective(short index, byte announceState = 0)
        => SetObjective(index, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed, announceState);

    /// <summary>HUD COMPLETE for an objective. Papyrus only adds the Complete bit — the Displayed bit stays set.</summary>
    public void CompleteObjective(short index, byte announceState = 0)
        => CompleteObjectives([index], announceState);

    /// <summary>Complete every displayed objective that is not completed yet.</summary>
    public void CompleteAllDisplayedObjectives(byte announceState = 0)
    {
        // The indices are materialised before any objective state is changed.
        List<short> displayed = objectiveStates
            .Where(kv => kv.Value.HasFlag(QuestObjectiveState.Displayed) && !kv.Value.HasFlag(QuestObjectiveState.Completed))
            .Select(kv => kv.Key).ToList();
        if (displayed.Count > 0) CompleteObjectives(displayed, announceState);
    }

    /// <summary>
    /// Papyrus CompleteObjective(index, state) for one or more objective instances: every objective completes TOGETHER.
    /// Unless the quest is externally driven, each objective's authored follow-up stage is then set.
    /// </summary>
    public void CompleteObjectives(IReadOnlyCollection<short> indices, byte announceState = 0)
    {
        if (!Active || indices == null || indices.Count == 0) return;
        SetObjectives(indices.Select(i => (i, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed)).ToList(),
            announceState);
        // Externally driven quests get the objective bits but never the authored follow-up stages.
        if (externallyDriven) return;
        foreach (short index in indices)
        {
            // Follow-up stages are set only after all objectives are marked, in the order the
            // indices were given. A StageToSet of 0 means none.
            if (def?.Objectives?.FirstOrDefault(o => o.Index == (ushort)index)?.StageToSet is { } next and not 0)
                SetStage(next, true);
        }
    }

    /// <summary>Papyrus FailObjective: the objective fails (and stays displayed).</summary>
    public void FailObjective(short index, byte announceState = 1)
        => SetObjective(index, QuestObjectiveState.Displayed | QuestObjectiveState.Failed, QuestObjectiveInstanceEvent.Completed, announceState);

    /// <summary>The entity currently filling the alias, or 0 when it is not filled.</summary>
    public uint GetAliasEntityId(uint aliasId)
        => aliases.TryGetValue(aliasId, out Alias a) ? a.EntityId : 0;

    /// <summary>
    /// Reverse-map a placed entity to the alias id it fills. Returns -1 when nothing maps.
    /// </summary>
    public int AliasIdForEntity(uint entityId, TesObject target = null)
    {
        if (entityId == 0 || entityId == uint.MaxValue) return -1;
        foreach (KeyValuePair<uint, Alias> kv in aliases)
            if (AliasMatchesTarget(kv.Value, entityId, target)) return (int)kv.Key;
        return -1;
    }

    /// <summary>Fill of an alias after the quest started: point the alias at the object and, when the entity changed,
    /// push the update to the client and rearm the server-side watches.</summary>
    public void FillAlias(uint aliasId, uint entityId, uint formId = 0, uint refDisplayMessageFormId = 0)
    {
        // This must be computed before SetAliasInternal overwrites the existing fill.
        bool entityChanged = !aliases.TryGetValue(aliasId, out Alias existing)
                             || existing.EntityId != entityId;
        // With no form id given, the entity id stands in as the form id.
        SetAliasInternal(aliasId, entityId, formId == 0 ? entityId : formId, refDisplayMessageFormId);
        ApplyAliasActorPackages(aliasId, entityId);
        // Server-owned quests get no client push.
        if (Active && entityChanged && !ServerOwned)
        {
            // Absorb the fill on the running quest without stage/objective packets, then add any targets that
            // reference this alias.
            world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, CurrentStage, Flags, 0, 0x0006, 0, 0, false, false,
                NoLogStage, 0, NoObjectiveIndex, AliasList(), false, 0, false, textVars, null, null, null, null, 0);
            AddTargetsReferencingAlias(aliasId);
        }
        if (Active && entityChanged && !ServerOwned)
        {
            // A late-filled world object (not an actor) is announced to the client as spawned.
            TesObject reactive = ResolveEntity(entityId);
            if (reactive != null && reactive is not Actor) NotifyWorldObjectSpawned(reactive);
        }
        // A new fill can satisfy watches that were waiting on it.
        if (Active && entityChanged) { ArmDistanceWatches(); ArmCombatWatches(); ApplyPlayerInstanceContainerRule(aliasId); }
    }

    /// <summary>Raise the authored story-manager keyword for each player who should get a per-player instance of the
    /// quest's container, once per container and player.</summary>
    private void ApplyPlayerInstanceContainerRule(uint changedAliasId = uint.MaxValue)
    {
        QuestPlayerInstanceContainerRule rule = plan.PlayerInstanceContainer;
        // The default uint.MaxValue means "any alias". Otherwise only a change to the rule's
        // target alias reapplies it.
        if (!Active || rule == null || rule.TargetAlias < 0
            || (changedAliasId != uint.MaxValue && (int)changedAliasId != rule.TargetAlias)) return;
        uint containerId = GetAliasEntityId((uint)rule.TargetAlias);
        if (containerId == 0 || containerId == uint.MaxValue) return;
        TesObject container = ResolveEntity(containerId);
        Vector3? containerPos = ResolvePosition(containerId);
        if (containerPos == null) return;

        IEnumerable<Actor> recipientActors;
        // An instanced container goes only to the owner. A shared one goes to every nearby player,
        // and with no live container entity the location check is skipped.
        if (rule.ContainerIsInstanced)
            recipientActors = OwnerActor != null ? [OwnerActor] : Enumerable.Empty<Actor>();
        else
            recipientActors = world.ActorManager.GetPeers()
                .Select(peer => peer?.ActiveActor)
                // Shared containers reach players in the container's location within 8000 units.
                .Where(player => player != null
                    && (container == null || player.LocationId == container.LocationId)
                    && Vector3.Distance(player.Position, containerPos.Value) <= 8000f)
                .ToList();

        int raised = 0;
        foreach (Actor player in recipientActors)
        {
            // The owning player is skipped unless the rule asks to include the active player.
            if (!rule.SendActivePlayer && player.EntityId == OwningPlayer) continue;
            // The (container, player) set keeps the keyword to once per pair across repeated
            // fills. A different container entity raises again for the same player.
            if (!playerInstanceRecipients.Add((containerId, player.EntityId))) continue;
            uint locationId = player.LocationId;
            // Players in the Appalachia worldspace report their exterior cell instead of the
            // worldspace id.
            if (locationId == WorldStateService.Appalachia)
                locationId = world.DataService.GetExteriorCellId(locationId, player.CurrentCell.X, player.CurrentCell.Y);
            world.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = player,
                keywordID = rule.StoryManagerKeyword,
                objectRefID1 = containerId,
                locationId = locationId,
            }, rule.StoryManagerKeyword);
            raised++;
        }
        Logging.Write(LogLevel.LogDev, "StoryTeller: {0} RE_CreatePlayerInstancesScript target 0x{1:X8} raised keyword 0x{2:X8} for {3} player(s) ({4}).",
            QuestIndex, containerId, rule.StoryManagerKeyword, raised, rule.ContainerIsInstanced ? "instanced" : "shared");
    }

    private void ApplyAliasActorPackages(uint aliasId, uint entityId)
    {
        List<uint> packages = plan.RefAliasDef(aliasId)?.Packages;
        if (packages == null || packages.Count == 0 || !world.ActorManager.TryGetActor(entityId, out Actor actor)) return;
        bool sameStage = actor.OwningQuestFormId == QuestFormID && actor.OwningQuestStage == CurrentStage;
        // Re-evaluating the same authored package instances during the same stage would cancel the just-started
        // behaviour. Reevaluate only on NEW stage ownership or a changed authored package list.
        bool unchanged = sameStage && actor.QuestAliasPackages is { } currentAuthored && currentAuthored.SequenceEqual(packages);
        // Spawn packages that did not come from the previous quest packages are kept. For example,
        // spawn [A,B,Q1] with old quest [Q1] and new quest [Q2] leaves [A,B], which combines to
        // [Q2,A,B].
        List<uint> old = actor.QuestAliasPackages ?? [];
        List<uint> nonquestSpawnPackages = (actor.SpawnPackages ?? []).Except(old).ToList();
        actor.QuestAliasPackages = packages.ToList();
        // The owner, stage and resolvers are refreshed even when nothing changed, so the actor
        // always resolves aliases and stages against this quest.
        actor.OwningQuestFormId = QuestFormID;
        actor.OwningQuestStage = CurrentStage;
        actor.PackageAliasResolver = ResolveSceneAlias;
        actor.PackageStageDoneResolver = stage =>
            stage <= ushort.MaxValue && HasStage((ushort)stage);
        // The fields above are still updated when unchanged, but the AI is not re-evaluated.
        if (unchanged) return;
        // Replace the previous runtime stage's authored packages, preserving actors' original spawn/worldstate packages.
        List<uint> combined = packages.Concat(nonquestSpawnPackages).Distinct().ToList();
        actor.SpawnPackages = combined;
        actor.AI?.ReevaluatePackages(combined);
    }

    // ---------------------------------------------------------------- inner arrival sweep

    /// <summary>Server-owned distance watches: an alias crossing the authored distance to its target sets the authored stage.</summary>
    private void ArmDistanceWatches()
    {
        if (ServerOwned) return;
        ArmInventoryRemovalWatches();
        foreach (uint hostAliasId in plan.AliasIdsWithScripts)
        foreach (QuestAliasScript watch in plan.AliasScriptsFor(hostAliasId))
        {
            if (watch.TargetDistance <= 0 || watch.TargetAliasId < 0 || watch.StageToSet == 0 ||
                watch.StageToSet <= CurrentStage || stagesDone.Contains(watch.StageToSet)) continue;
            bool hostIsQuestAlias = validAliases.Contains(hostAliasId);
            if (hostIsQuestAlias && !(aliases.TryGetValue(hostAliasId, out Alias h) && h.EntityId != 0 && h.EntityId != uint.MaxValue)) continue;
            if (!aliases.TryGetValue((uint)watch.TargetAliasId, out Alias t) || t.EntityId == 0 || t.EntityId == uint.MaxValue) continue;
            // The set stops a second timer for the same watch when watches are rearmed after later
            // fills.
            if (!armedDistanceWatches.Add(watch)) continue;
            QuestAliasScript watched = watch;
            Logging.Write(LogLevel.LogDev, "StoryTeller: {0} armed distance watch {1} — alias 0x{2:X} crossing {3} {4} units sets stage {5}",
                QuestIndex, watched.Name, watched.TargetAliasId, watched.DistanceGreaterThan ? "beyond" : "within", watched.TargetDistance, watched.StageToSet);
            bool transitionInitialized = false, wasInTriggerRange = false;
            world.TimerService.CreateTimer(1, new Action<uint>(id =>
            {
                // The timer deletes itself once its stage or turn-off stage is reached. A missing
                // prerequisite below only skips the tick and keeps the timer.
                if (!Active || Complete || Failed || watched.StageToSet <= CurrentStage || stagesDone.Contains(watched.StageToSet) ||
                    (watched.TurnOffStage != 0 && (CurrentStage >= watched.TurnOffStage || stagesDone.Contains(watched.TurnOffStage)))) { world.TimerService.Delete(id); return; }
                if (watched.PreReqStage != 0 && CurrentStage < watched.PreReqStage && !stagesDone.Contains(watched.PreReqStage)) return;
                // A host script on something other than a quest alias measures from the owning
                // actor instead.
                TesObject host = hostIsQuestAlias && aliases.TryGetValue(hostAliasId, out Alias hh) ? ResolveEntity(hh.EntityId) : OwnerActor;
                TesObject target = aliases.TryGetValue((uint)watched.TargetAliasId, out Alias tt) ? ResolveEntity(tt.EntityId) : null;
                if (host == null || target == null) return;
                float d = Vector3.Distance(host.Position, target.Position);
                // Both comparisons are strict. With a TargetDistance of 500, a distance of exactly
                // 500 trips neither a "within" nor a "beyond" watch.
                bool inTriggerRange = watched.DistanceGreaterThan ? d > watched.TargetDistance : d < watched.TargetDistance;
                if (watched.DistanceWatchRequiresTransition)
                {
                    // The first sample only records a baseline, so an alias already in range when
                    // armed must leave range and come back before the stage is set.
                    if (!transitionInitialized) { transitionInitialized = true; wasInTriggerRange = inTriggerRange; return; }
                    bool crossed = !wasInTriggerRange && inTriggerRange;
                    wasInTriggerRange = inTriggerRange;
                    if (!crossed) return;
                }
                else if (!inTriggerRange) return;
                // The timer is deleted before the stage is set, so a watch trips at most once.
                world.TimerService.Delete(id);
                Logging.Write(LogLevel.LogDev, "StoryTeller: {0} distance watch {1} tripped — setting authored stage {2}", QuestIndex, watched.Name, watched.StageToSet);
                SetStage(watched.StageToSet, true);
            }), true, true, true);
        }
    }

    /// <summary>Server-owned combat watches: an alias actor entering combat (OnAggro / OnCombatStateChanged) sets the authored stage.</summary>
    private void ArmCombatWatches()
    {
        if (ServerOwned) return;
        foreach (uint hostAliasId in plan.AliasIdsWithScripts)
        {
            foreach (QuestAliasScript watchData in plan.AliasScriptsFor(hostAliasId))
            {
                bool combatTransition = watchData.Name?.Contains("CombatStateChanged", StringComparison.OrdinalIgnoreCase) ?? false;
                bool aggroWatch = watchData.Name?.Contains("OnAggro", StringComparison.OrdinalIgnoreCase) ?? false;
                if (!combatTransition && !aggroWatch) continue;
                // Unlike distance watches, the host alias itself must be filled, because its actor
                // is the one whose combat target is read.
                if (watchData.StageToSet == 0 || watchData.StageToSet <= CurrentStage || stagesDone.Contains(watchData.StageToSet) ||
                    !aliases.TryGetValue(hostAliasId, out Alias supplied) ||
                    supplied.EntityId == 0 || supplied.EntityId == uint.MaxValue ||
                    !armedCombatWatches.Add(watchData)) continue;
                QuestAliasScript watch = watchData;
                uint watchedAlias = hostAliasId;
                // CombatStateChanged watches count only session-bound targets, while OnAggro
                // counts any target. A name containing both is treated as CombatStateChanged.
                bool playerTargetOnly = combatTransition;
                Logging.Write(LogLevel.LogDev, "StoryTeller: {0} armed combat watch {1} — alias 0x{2:X} entering combat sets stage {3}",
                    QuestIndex, watch.Name, watchedAlias, watch.StageToSet);
                world.TimerService.CreateTimer(1, new Action<uint>(id =>
                {
                    if (!Active || Complete || Failed || watch.StageToSet <= CurrentStage || stagesDone.Contains(watch.StageToSet) ||
                        (watch.TurnOffStage != 0 && (CurrentStage >= watch.TurnOffStage || stagesDone.Contains(watch.TurnOffStage)))) { world.TimerService.Delete(id); return; }
                    if (watch.PreReqStage != 0 && CurrentStage < watch.PreReqStage && !stagesDone.Contains(watch.PreReqStage)) return;
                    uint entityId = aliases.TryGetValue(watchedAlias, out Alias alias) ? alias.EntityId : 0;
                    // The alias entity is re-read on every tick, so a refill or a dead or deleted
                    // actor is picked up without rearming.
                    if (entityId == 0 || entityId == uint.MaxValue || ResolveEntity(entityId) is not Actor actor || actor.IsDead || actor.Deleted) return;
                    Actor target = actor.AI?.Combat?.Target;
                    if (target == null || (playerTargetOnly && !target.IsSessionBound)) return;
                    world.TimerService.Delete(id);
                    Logging.Write(LogLevel.LogDev, "StoryTeller: {0} combat watch {1} tripped — setting authored stage {2}", QuestIndex, watch.Name, watch.StageToSet);
                    SetStage(watch.StageToSet, true);
                }), true, true, true);
            }
        }
    }
}
