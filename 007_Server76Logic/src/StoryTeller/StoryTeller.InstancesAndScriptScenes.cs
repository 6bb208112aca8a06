/*
 * Runs the quest storyteller's work around containers, instanced cells and scenes. It seeds quest
 * items into container aliases and tracks aliases bound inside instanced copies of a cell. When
 * the owner moves to another copy of that cell, two chained repeating timers drop those bindings
 * and fill them again. It also resolves authored references to their copies in the owner's
 * instance and offers name lookups over the quest definition and plan. Scenes are queued through
 * the dialogue manager, recorded in playedScenes, and may set begin and end stages.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.World.Managers.Cells;
using Server76.Logic.World.Structs;

namespace Server76.Logic.StoryTeller;
public sealed partial class StoryTeller
{
    /// <summary>
    /// For each target alias of each given objective, only aliases whose names look like containers
    /// and that are filled with a real entity get items. Each of those gets one of every item from
    /// the quest script, or from the plan's inventory bindings when there is no script list.
    /// </summary>
    private void PopulateQuestContainersForObjectives(IEnumerable<short> objectiveIndices)
    {
        // A null objective list does nothing; an empty list runs no loop.
        if (objectiveIndices == null) return;

        // Computed once before the loops: every plan binding, kept only when its form's record
        // type is an inventory item type.
        var questItems = plan.FormBindingsWhere(_ => true)
            .Where(binding => IsInventoryItemForm(binding.FormId.Value))
            .ToList();
        foreach (var objective in objectiveIndices)
        foreach (var rawTarget in ActiveTargetAliasesFor(objective))
        {
            // Negative targets are skipped before the cast, which would otherwise wrap them to
            // very large alias ids.
            if (rawTarget < 0) continue;
            var aliasId = (uint)rawTarget;
            // An entity id of 0 or uint.MaxValue is treated as an unfilled alias.
            if (!IsContainerAlias(aliasId) || !aliases.TryGetValue(aliasId, out var alias) ||
                alias.EntityId == 0 || alias.EntityId == uint.MaxValue)
                continue;

            // Makes sure a container exists for the entity before its inventory is read.
            world.Inventories.CreateContainer(alias.EntityId, false);
            var inventory = world.Inventories.GetInventory(alias.EntityId, false);
            // The ?? covers the whole chain: with no quest script, or when it returns null, the
            // plan's inventory bindings are used instead. Script forms drop zeros and duplicates
            // and carry the label "quest script".
            var itemFormIds = questScript?.StoryContainerItems(objective, aliasId)?
                .Where(form => form != 0)
                .Distinct()
                .Select(form => ("quest script", form))
                ?? questItems.Select(item => (item.Name, item.FormId.Value));
            foreach (var (itemName, formId) in itemFormIds)
            {
                // Instance 0x1, alias 0x5, entity 0xABCD and form 0x1234 give the key
                // "00000001:5:0000ABCD:00001234". Add runs first, so the key is recorded even when
                // the item is already present, and the item is never added again for that key.
                var populationKey = $"{InstanceID:X8}:{aliasId:X}:{alias.EntityId:X8}:{formId:X8}";
                if (!populatedContainerItems.Add(populationKey) ||
                    inventory.GetItem(formId) != null)
                    continue;
                // Adds a quantity of 1, tagged with the quest-item transfer reason.
                world.Inventories.AddItem(
                    alias.EntityId,
                    formId,
                    1,
                    -2,
                    true,
                    ItemTransferReason.QuestItem,
                    extraData: null);
                // The alias name comes from the plan so the log shows which container alias was
                // filled.
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} populated alias 0x{1:X} ({2}) container 0x{3:X8} with item {4}=0x{5:X8}",
                    QuestIndex, aliasId, plan.AliasName(aliasId), alias.EntityId, itemName, formId);
            }
        }
    }

    /// <summary>
    /// Uses a name test only: a case-insensitive substring match, so an alias named "BossChest" or
    /// "AmmoCache" counts as a container.
    /// </summary>
    private bool IsContainerAlias(uint aliasId)
    {
        var aliasName = plan.AliasName(aliasId);
        return aliasName.Contains("locker", StringComparison.OrdinalIgnoreCase) ||
            aliasName.Contains("container", StringComparison.OrdinalIgnoreCase) ||
            aliasName.Contains("chest", StringComparison.OrdinalIgnoreCase) ||
            aliasName.Contains("crate", StringComparison.OrdinalIgnoreCase) ||
            aliasName.Contains("cache", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsInventoryItemForm(uint formId)
    {
        // Reads the record tag from the ESM node first and falls back to the data service
        // signature. An unknown form yields null, which matches no tag.
        var tag = world.ESM?.GetRawNode(formId)?.Tag ?? world.DataService.GetSignatureByFormID(formId)?.Signature.ToString();
        return tag is "ARMO" or "AMMO" or "WEAP" or "MISC" or "ALCH" or "KEYM" or "BOOK" or "NOTE";
    }

    /// <summary>
    /// Returns the live dictionary behind a read-only interface, so callers see later updates.
    /// </summary>
    public IReadOnlyDictionary<uint, StoryTellerAliasEvent> LastAliasEvents => lastAliasEvents;

    /// <summary>
    /// Records an alias bound inside an instanced copy of a cell. When the owner later enters
    /// another instance of the same parent cell, the old binding is dropped and the alias is
    /// filled again from the plan there.
    /// </summary>
    private void TrackInstanceBoundAlias(uint aliasId, uint instanceEntityId)
    {
        // Masking off the low 14 bits gives the instance cell id, for example 0xFC005123 becomes
        // 0xFC004000.
        var instanceWorldId = instanceEntityId & 0xFFFFC000;
        // An id outside any known instanced cell is not tracked.
        if (!world.CellManager.instancedCells.TryGetValue(instanceWorldId, out var instance))
            return;
        // A later binding of the same alias replaces its earlier instance record.
        instanceBoundAliases[aliasId] = (instanceWorldId, instance.ParentCell);
        // One repeating poll serves every tracked alias; the flag keeps it from being created
        // twice.
        if (instanceRebindPollArmed) return;
        instanceRebindPollArmed = true;
        world.TimerService.CreateTimer(2, timerId =>
        {
            // The poll deletes itself and clears its flag when the quest stops or nothing is
            // tracked, so the next tracked alias can arm it again.
            if (!Active || Complete || Failed || instanceBoundAliases.Count == 0)
            {
                instanceRebindPollArmed = false;
                world.TimerService.Delete(timerId);
                return;
            }

            // A missing owner gives 0, which fails the instance-id threshold below.
            var ownerLocation = OwnerActor?.LocationId ?? 0;
            // Only rebind once the owner is inside a known instanced cell.
            if (ownerLocation < 0xFC000000 ||
                !world.CellManager.instancedCells.TryGetValue(ownerLocation & 0xFFFFC000, out var ownerInstance))
                return;
            var currentInstanceId = ownerLocation & 0xFFFFC000;
            // Iterates a snapshot because matching entries are removed during the loop.
            foreach (var (aliasId, (boundInstanceId, boundParentCell)) in instanceBoundAliases.ToList())
            {
                // Only bindings made in a different copy of the owner's current parent cell are
                // dropped.
                if (boundParentCell != ownerInstance.ParentCell || boundInstanceId == currentInstanceId)
                    continue;
                // The binding points at an older copy of this cell; forget it and defer
                // the fill until the owner's current copy can be resolved.
                instanceBoundAliases.Remove(aliasId);
                // Removing the alias binding lets TryFillAliasFromPlan fill it again later.
                aliases.Remove(aliasId);
                pendingInstanceAliases.Add(aliasId);
                Logging.Write(LogLevel.Debug,
                    "StoryTeller: {0} alias 0x{1:X} was bound in old instance 0x{2:X8}; rebinding in 0x{3:X8}",
                    QuestIndex, aliasId, boundInstanceId, currentInstanceId);
            }
            // The fill itself is handed to the second poll.
            if (pendingInstanceAliases.Count > 0)
                ArmPendingInstanceAliasPoll();
        }, repeat: true, true);
    }

    /// <summary>
    /// A second repeating poll with a shorter interval that drains pendingInstanceAliases. It is
    /// guarded by its own flag in the same way as the rebind poll.
    /// </summary>
    private void ArmPendingInstanceAliasPoll()
    {
        if (pendingInstanceAliasPollArmed) return;
        pendingInstanceAliasPollArmed = true;
        world.TimerService.CreateTimer(1, timerId =>
        {
            if (!Active || Complete || Failed || pendingInstanceAliases.Count == 0)
            {
                pendingInstanceAliasPollArmed = false;
                world.TimerService.Delete(timerId);
                return;
            }

            var ownerLocation = OwnerActor?.LocationId ?? 0;
            // Wait until the owner is inside an instanced cell.
            if (ownerLocation < 0xFC000000) return;
            foreach (var aliasId in pendingInstanceAliases.ToList())
            {
                // Each pending alias is removed before its fill attempt, so this poll tries it
                // once whether or not the fill binds it.
                pendingInstanceAliases.Remove(aliasId);
                TryFillAliasFromPlan(aliasId);
                var bound = GetAliasEntityId(aliasId);
                if (bound != 0 && bound != uint.MaxValue)
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} bound deferred instance alias 0x{1:X} to 0x{2:X8}",
                        QuestIndex, aliasId, bound);
                // A trigger bound after the owner already stepped into it would otherwise never
                // see that entry.
                if (bound != 0 && bound != uint.MaxValue)
                    ReplayConsumedTriggerEntry(bound);
            }
        }, repeat: true, true);
    }

    /// <summary>
    /// Replays the bounds entry for a newly bound trigger that the owner is already standing in.
    /// </summary>
    private void ReplayConsumedTriggerEntry(uint boundEntityId)
    {
        var owner = OwnerActor;
        if (owner == null) return;
        // Nothing is replayed unless the owner is currently inside the trigger.
        if (!world.ObjectManager.IsTriggerOccupant(boundEntityId, owner.EntityId)) return;
        // Only a handled entry is logged.
        if (NotifyBoundsEntered(boundEntityId, owner))
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} replayed the trigger entry the owner already made into 0x{1:X8}",
                QuestIndex, boundEntityId);
    }

    /// <summary>
    /// Returns true with the copy when the owner is in an instance of the reference's parent cell
    /// and the copy is found. Returns false with instancedElsewhere set when the parent is
    /// instanceable but no copy is available there. Instance ids, references missing from the ESM
    /// and non-instanceable parents return false with both outputs unset.
    /// </summary>
    private bool TryResolveInstanceCopy(uint authoredRef, out TesObject? copy, out bool instancedElsewhere)
    {
        copy = null;
        instancedElsewhere = false;
        if (authoredRef >= 0xFC000000 || world.ESM?.GetRawNode(authoredRef) is not { } authored)
            return false;
        var parentCell = authored.ParentObjectFormId;
        var instances = world.CellManager.instancedCells;
        var parentFlags = world.DataService.Get<CELL>(parentCell)?.Flags ?? default;
        // The parent counts as instanceable if it is interior, has flag Unknown20, is reported
        // instanceable, or already has a live instance.
        if (!parentFlags.HasFlag(CellFlags.IsInterior) &&
            !parentFlags.HasFlag(CellFlags.Unknown20) &&
            !world.CellManager.IsInstanceableCell(parentCell) &&
            !instances.Values.Any(instance => instance.ParentCell == parentCell))
            return false;
        var ownerLocation = OwnerActor?.LocationId ?? 0;
        if (ownerLocation >= 0xFC000000 &&
            instances.TryGetValue(ownerLocation & 0xFFFFC000, out var ownerInstance) &&
            ownerInstance.ParentCell == parentCell)
        {
            // ObjectMap maps instance entity ids to the authored forms they were copied from.
            var matchingInstanceEntryId = ownerInstance.ObjectMap
                .FirstOrDefault(entry => entry.Value.OriginalFormID == authoredRef).Key;
            copy = matchingInstanceEntryId != 0 ? ResolveEntity(matchingInstanceEntryId) : null;
            // Falls back to a lookup by original form id scoped to the owner's instance id.
            copy ??= world.ObjectManager.GetByOriginalFormId(authoredRef, ownerLocation & 0xFFFFC000);
            if (copy != null) return true;
        }
        // Reached both when the owner is in another cell and when no copy was found in the owner's
        // instance.
        instancedElsewhere = true;
        return false;
    }

    /// <summary>
    /// Actors are checked before objects; null when neither manager knows the id.
    /// </summary>
    internal TesObject? ResolveEntity(uint entityId)
    {
        if (world.ActorManager.TryGetActor(entityId, out var actor))
            return actor;
        return world.ObjectManager.TryGet(entityId, out var obj) ? obj : null;
    }

    /// <summary>
    /// Joins the note, comment and log-entry text of every log entry on stages with this index,
    /// separated by spaces and skipping blanks. A null definition gives an empty string.
    /// </summary>
    internal string StageText(ushort stage)
        => string.Join(" ", def?.Stages?.Where(value => value.StageIndex == stage)
            .SelectMany(value => value.LogEntries ?? [])
            .SelectMany(value => new[] { value.Note, value.Comments, value.LogEntry })
            .Where(value => !string.IsNullOrWhiteSpace(value)) ?? []);

    /// <summary>
    /// Returns the first stage whose text contains any term, ignoring case, or 0 when none does or
    /// there is no definition.
    /// </summary>
    internal ushort StageMentioning(params string[] terms)
        => def?.Stages?.Where(stage => StageText(stage.StageIndex) is { } text &&
            terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Select(stage => stage.StageIndex).FirstOrDefault() ?? 0;

    /// <summary>
    /// Searches reference, location and then reference-collection aliases, so the first group with
    /// a name match wins. Returns uint.MaxValue when nothing matches.
    /// </summary>
    internal uint AliasNamed(string name)
        => def?.RefAliases?.FirstOrDefault(alias => string.Equals(alias.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ??
            def?.LocAliases?.FirstOrDefault(alias => string.Equals(alias.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ??
            def?.RefCollectionAliases?.FirstOrDefault(alias => string.Equals(alias.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ??
            uint.MaxValue;
    /// <summary>
    /// Returns 0 when no binding has that name or when the matching binding has no form.
    /// </summary>
    internal uint BoundForm(string name)
        => plan.Bindings.FirstOrDefault(binding => string.Equals(binding.Name, name, StringComparison.OrdinalIgnoreCase))?.FormId ?? 0;

    /// <summary>
    /// Uses the fallback when no binding by that name yields a value; BoundFloat below does the
    /// same.
    /// </summary>
    internal int BoundInt(string name, int fallback = 0)
        => plan.Bindings.FirstOrDefault(binding => string.Equals(binding.Name, name, StringComparison.OrdinalIgnoreCase))?.IntValue ?? fallback;

    internal float BoundFloat(string name, float fallback = 0) =>
        plan.Bindings.FirstOrDefault(binding =>
            string.Equals(binding.Name, name, StringComparison.OrdinalIgnoreCase))?.FloatValue ?? fallback;

    /// <summary>
    /// A location-data collection alias stores typed reference-marker slots. Expand only the
    /// selected reference's linked location and only its selected marker form.
    /// </summary>
    internal IReadOnlyList<uint> LocationCollectionReferences(uint aliasId)
    {
        // Non-collection aliases and a zero location or marker type give an empty list.
        if (!plan.IsCollectionAlias(aliasId)) return [];
        var locationId = plan.LinkedLocationFor(aliasId);
        var markerTypeId = plan.LocationMarkerRefTypeForAlias(aliasId);
        if (locationId == 0 || markerTypeId == 0) return [];
        // Duplicate markers are removed.
        return world.DataService.GetLocationRefTypeMarkers(locationId, markerTypeId).Distinct().ToList();
    }

    /// <summary>
    /// Recomputes the marker list on every call.
    /// </summary>
    internal bool CollectionAliasMatches(uint aliasId, uint targetEntityId)
        => LocationCollectionReferences(aliasId).Contains(targetEntityId);

    /// <summary>
    /// Picks the first plan scene whose editor id contains the term and voices every actor in it
    /// with one speaker alias. The speaker alias is filled first, and the scene fails when it
    /// cannot be resolved.
    /// </summary>
    internal bool TryQueueSimpleScene(string editorIdTerm, uint speakerAlias, ushort fallbackCompletionStage = 0,
        Action? onCompleted = null, bool allowReplay = false)
    {
        var scene = plan.Scenes.FirstOrDefault(value => value.EditorId?.Contains(editorIdTerm, StringComparison.OrdinalIgnoreCase) == true);
        // && binds tighter than ||, so the played check applies only without allowReplay. The
        // owner must also have a session.
        if (scene == null || !allowReplay && playedScenes.Contains(scene.FormID) || OwnerActor?.Session == null) return false;
        if (speakerAlias != uint.MaxValue)
            TryFillAliasFromPlan(speakerAlias);
        // A speaker alias of uint.MaxValue means no speaker, so the method returns false.
        var speaker = speakerAlias == uint.MaxValue ? 0 : GetAliasEntityId(speakerAlias);
        if (speaker == 0 || speaker == uint.MaxValue) return false;
        // Every actor index used by the scene is voiced by the speaker alias.
        var actorsByAlias = scene.Actions?
            .Select(action => action.ActorId)
            .Where(actorId => actorId >= 0)
            .Distinct()
            .ToDictionary(actorId => actorId, _ => speaker);
        // added is false when an already played scene is replayed, so a failed queue must not
        // erase the earlier record.
        var added = playedScenes.Add(scene.FormID);
        if (!world.DialogueManager.QueueQuestScene(Owner, speaker, QuestFormID, InstanceID, scene,
            actorsByAlias, () =>
            {
                // Uses the given fallback stage, or else the scene's end stage when it lies
                // between 1 and 65534. It is set only while the quest is active and that stage is
                // not done yet.
                var effectiveFallback = fallbackCompletionStage;
                if (effectiveFallback == 0 && scene.SetParentQuestStage?.OnEnd is > 0 and < ushort.MaxValue)
                    effectiveFallback = scene.SetParentQuestStage.OnEnd;
                if (Active && effectiveFallback != 0 && !stagesDone.Contains(effectiveFallback))
                    SetStage(effectiveFallback);
                onCompleted?.Invoke();
            }))
        {
            if (added) playedScenes.Remove(scene.FormID);
            return false;
        }
        // The begin stage is reported as soon as queueing succeeds.
        var begin = scene.SetParentQuestStage?.OnBegin ?? 0;
        if (begin is > 0 and < ushort.MaxValue)
            NotifyParentStageSet(begin);
        return true;
    }

    /// <summary>
    /// Both overloads look up one scene, by editor-id substring or by exact form id. A missing
    /// scene makes the shared method return false.
    /// </summary>
    internal bool TryQueueAuthoredScene(string editorIdTerm, ushort fallbackCompletionStage = 0,
        Action? onCompleted = null) => TryQueueAuthoredScene(
            plan.Scenes.FirstOrDefault(value => value.EditorId?.Contains(editorIdTerm, StringComparison.OrdinalIgnoreCase) == true),
            fallbackCompletionStage, onCompleted);

    internal bool TryQueueAuthoredScene(uint sceneFormId, ushort fallbackCompletionStage = 0,
        Action? onCompleted = null) => TryQueueAuthoredScene(
            plan.Scenes.FirstOrDefault(value => value.FormID == sceneFormId),
            fallbackCompletionStage, onCompleted);

    /// <summary>
    /// Unlike the simple path, this has no replay option: a played scene is always refused.
    /// </summary>
    private bool TryQueueAuthoredScene(SCEN? scene, ushort fallbackCompletionStage, Action? onCompleted)
    {
        if (scene == null || playedScenes.Contains(scene.FormID) || OwnerActor?.Session == null) return false;
        // Without a completion stage or callback, a scene that can be broadcast needs no actor queueing.
        if (onCompleted == null && fallbackCompletionStage == 0 && TryBroadcastScene(scene)) return true;
        // Collects actor indices that speak in dialogue actions, plus the actors that player or
        // response dialogue is aimed at.
        var requiredActors = new HashSet<int>();
        foreach (var action in scene.Actions ?? [])
        {
            if (action.ActorId >= 0 &&
                action.Type is SceneActionType.Dialogue or SceneActionType.PlayerDialogue or SceneActionType.NpcResponseDialogue)
                requiredActors.Add(action.ActorId);
            var dialogueTarget = action.Type == SceneActionType.PlayerDialogue
                ? action.PlayerDialogueActionPayload?.DialogueTargetActor ?? -1
                : action.Type == SceneActionType.NpcResponseDialogue
                    ? action.NpcResponseDialogueActionPayload?.PlayerDialogue?.DialogueTargetActor ?? -1
                    : -1;
            if (dialogueTarget >= 0) requiredActors.Add(dialogueTarget);
        }
        // An unresolved alias named for the player falls back to the owner; any other
        // unresolved actor alias defers the scene.
        var actorsByAlias = new Dictionary<int, uint>();
        foreach (var aliasId in requiredActors)
        {
            // Actor indices are used directly as alias ids.
            TryFillAliasFromPlan((uint)aliasId);
            var actorId = GetAliasEntityId((uint)aliasId);
            // The alias must resolve to an existing actor or world object.
            if (actorId != 0 && actorId != uint.MaxValue &&
                (world.ActorManager.GetActor(actorId) != null || world.GetObject(actorId) != null))
                actorsByAlias[aliasId] = actorId;
            else if (plan.AliasName((uint)aliasId).Contains("player", StringComparison.OrdinalIgnoreCase))
                actorsByAlias[aliasId] = OwnerActor!.EntityId;
        }
        // Any required actor left unmapped defers the whole scene.
        if (requiredActors.Any(aliasId => !actorsByAlias.ContainsKey(aliasId)))
        {
            Logging.Write(LogLevel.Debug,
                "StoryTeller: {0} deferred scripted scene 0x{1:X8}; required actor alias(es) [{2}] are not filled",
                QuestIndex, scene.FormID,
                string.Join(",", requiredActors.Where(aliasId => !actorsByAlias.ContainsKey(aliasId))));
            return false;
        }
        // With no required actors the map is empty, FirstOrDefault gives 0, and the owner becomes
        // the first actor.
        var firstActor = actorsByAlias.Values.FirstOrDefault();
        if (firstActor == 0) firstActor = OwnerActor!.EntityId;
        // Marked as played before queueing and unmarked on failure, so a failed scene can be tried
        // again.
        playedScenes.Add(scene.FormID);
        if (!world.DialogueManager.QueueQuestScene(Owner, firstActor, QuestFormID, InstanceID, scene,
            actorsByAlias, () =>
            {
                var effectiveFallback = fallbackCompletionStage;
                if (effectiveFallback == 0 && scene.SetParentQuestStage?.OnEnd is > 0 and < ushort.MaxValue)
                    effectiveFallback = scene.SetParentQuestStage.OnEnd;
                if (Active && effectiveFallback != 0 && !stagesDone.Contains(effectiveFallback))
                    SetStage(effectiveFallback);
                onCompleted?.Invoke();
            }))
        {
            playedScenes.Remove(scene.FormID);
            return false;
        }
        var begin = scene.SetParentQuestStage?.OnBegin ?? 0;
        if (begin is > 0 and < ushort.MaxValue)
            NotifyParentStageSet(begin);
        return true;
    }

    /// <summary>
    /// Since scenes enter playedScenes at queue time, this is also true for scenes that are queued
    /// but not yet finished.
    /// </summary>
    internal bool HasQueuedOrPlayedScene(string editorIdTerm)
        => plan.Scenes.Any(scene => scene.EditorId?.Contains(editorIdTerm, StringComparison.OrdinalIgnoreCase) == true &&
            playedScenes.Contains(scene.FormID));
}
