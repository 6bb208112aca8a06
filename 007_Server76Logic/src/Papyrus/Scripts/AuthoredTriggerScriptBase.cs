/*
 * Shared helpers for trigger scripts that read their targets from the script record's authored
 * properties and apply them to the world: actor values, player keywords, message boxes, quest
 * stages and starts, story events, enabling referenced objects, synced script state and opening
 * doors. Each helper first resolves a property to a form id through GetObjectProperty and does
 * nothing when that id is 0, so a missing property is a silent no-op. The enabling helpers share
 * one routing rule: a source LocationId at or above 0xFC000000 sends the change to the
 * instanced-reference call for that location, and any lower value goes to the world-wide call.
 * Subclasses use the footprint contact volume.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

public abstract class AuthoredTriggerScriptBase : ScriptBase {
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// Reads the actor value named by the property as a float: float and short values pass through,
    /// a bool becomes 1 or 0, and an absent property or any other value type yields 0.
    /// </summary>
    protected float ActorValue(Actor actor, string property) {
        uint form = GetObjectProperty(property);
        if (form == 0)
            return 0f;
        ActorValue activeValue = actor.GetActorValue(form);
        return activeValue switch {
            FloatActorValue value => value.Value,
            ShortActorValue value => value.Value,
            BoolActorValue value => value.Value ? 1f : 0f,
            _ => 0f
        };
    }

    protected void SetPlayerKeyword(Actor actor, string property, bool enabled) {
        uint formId = GetObjectProperty(property);
        if (formId == 0)
            return;

        // The keyword is addressed by its form id written as "0x" plus eight uppercase hex digits,
        // so form 0x1A2B becomes "0x00001A2B".
        string keyword = $"0x{formId:X8}";
        if (enabled)
            actor.SetKeyword(keyword);
        else
            actor.DeleteKeyword(keyword);
    }

    protected void ShowMessage(Actor actor, string property) {
        uint message = GetObjectProperty(property);
        // Both a session and a message are needed because the box is queued only to that session.
        if (actor?.Session == null || message == 0)
            return;

        worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
    }

    protected void SetQuestStage(Actor actor, string questProperty, string stageProperty) {
        uint form = GetObjectProperty(questProperty);
        // -1 is the default for a missing property, and the stage < 0 check below turns it into a
        // no-op.
        int stage = GetIntProperty(stageProperty, -1);
        if (actor?.IsSessionBound != true || form == 0 || stage < 0)
            return;

        Quests quest = (Quests)worldStateService.DataService.GetQUSTIndex(form);
        StoryTeller.StoryTeller playerStories = worldStateService.StoryTellers.Get(actor.EntityId, quest);
        // The stage is set only when the player's story teller exists and does not already have
        // it, so repeated entries do not replay it.
        if (playerStories is not null && !playerStories.HasStage((ushort)stage))
            playerStories.SetStage((ushort)stage, true);
    }

    protected void SetLinkedEnabled(TesObject source, string keywordProperty, bool enabled) {
        uint keyword = GetObjectProperty(keywordProperty);
        // The linked reference is looked up on the source's authored record by original form id
        // and keyed by the keyword property's form id; without a match nothing changes.
        uint originalFormId = source?.originalFormID ?? 0;

        REFR reference = worldStateService.DataService.Get<REFR>(originalFormId);
        if (keyword == 0 || reference?.Linkedreferences is null || !reference.Linkedreferences.TryGetValue(keyword, out uint target))
            return;

        if (source.LocationId >= 0xFC000000u)
            worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, target, enabled);
        else
            worldStateService.CellManager.SetWorldReferenceEnabled(target, enabled);
    }

    protected bool BaseHasKeyword(TesObject source, string property) {
        uint keyword = GetObjectProperty(property);
        // Checks the keywords of the source's base record (ReferenceFormID), not those of the
        // placed reference.
        return source is not null && keyword != 0 && worldStateService.DataService.GetRawKeywords(source.ReferenceFormID).Contains(keyword);
    }

    protected void SetDirectEnabled(TesObject source, string property, bool enabled) {
        uint target = GetObjectProperty(property);
        if (source is null || target == 0)
            return;

        if (source.LocationId >= 0xFC000000u)
            worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, target, enabled);
        else
            worldStateService.CellManager.SetWorldReferenceEnabled(target, enabled);
    }

    protected void SetAuthoredArrayEnabled(TesObject source, string property, bool enabled) {
        if (source is null)
            return;
        // Zero entries in the array are skipped, and each remaining target is routed by the
        // source's location.
        foreach (uint target in GetObjectArrayProperty(property).Where(x => x != 0)) {
            if (source.LocationId >= 0xFC000000u)
                worldStateService.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, target, enabled);
            else
                worldStateService.CellManager.SetWorldReferenceEnabled(target, enabled);
        }
    }

    protected void SetSyncedState(TesObject source, uint state) {
        if (source is null)
            return;

        // Finds the live object by entity id, or starts tracking it with the source's resource,
        // base form and form type when it is not yet known.
        TesObject alarm = worldStateService.ObjectManager[source.EntityId]
            ?? worldStateService.ObjectManager.TrackObject(source.EntityId, source.ResourceId, source.ReferenceFormID, false,
            default, default, 0, source.FormType, 1);
        if (alarm is null)
            return;

        // The snapshot component must exist before UpdateComponent can write to it.
        if (!alarm.HasComponent<ScriptObjectSnapshotComponent>())
            alarm.EnableComponent<ScriptObjectSnapshotComponent>();

        // The synced state list is replaced rather than appended to, and the count is kept at 1 to
        // match the single entry.
        var states = new System.Collections.Generic.List<uint> { state };
        alarm.UpdateComponent<ScriptObjectSnapshotComponent>(item => {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = 1;
        });
    }

    protected void StartPlayerQuest(Actor actor, TesObject source, string property) {
        uint quest = GetObjectProperty(property);
        if (actor?.IsSessionBound != true || quest == 0)
            return;
        Quests questIndex = (Quests)worldStateService.DataService.GetQUSTIndex(quest);
        // The quest starts only when the actor has no instance of it yet; the source's original
        // form id, or 0, goes along as the event's first object.
        if (actor.GetQuestInstance(questIndex) is null)
            worldStateService.StoryManager?.StartQuestPlayer(quest, actor.Session, new StoryManagerEventData { actor = actor, objectRefID1 = source?.originalFormID ?? 0 });
    }

    protected void SendStoryEvent(Actor actor, TesObject source, string keywordProperty) {
        uint keyword = GetObjectProperty(keywordProperty);
        if (actor is null || keyword == 0)
            return;
        worldStateService.StoryManager?.InvokeScriptEvent(new StoryManagerEventData { actor = actor, locationId = actor.LocationId, objectRefID1 = source?.originalFormID ?? 0 }, keyword);
    }

    protected void OpenAuthoredDoors(Actor actor, TesObject source, params string[] directProperties) {
        if (actor is null || source is null)
            return;
        // Falls back to the entity id for objects without an original form id.
        uint sourceId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;

        // Candidate doors come from the named properties, every linked reference of the source
        // record, the source itself when its base is a DOOR, and the teleport destination door.
        var doorIds = directProperties.Select(GetObjectProperty).Where(x => x != 0).ToList();

        REFR reference = worldStateService.DataService.Get<REFR>(sourceId);
        if (reference?.Linkedreferences is not null)
            doorIds.AddRange(reference.Linkedreferences.Values);
        if (reference is not null && worldStateService.DataService.GetSignatureByFormID(reference.Reference) is { Signature: WorldSpaceSignature.DOOR })
            doorIds.Add(sourceId);
        if (reference?.Teleportdestination?.Door is uint teleportDoor && teleportDoor != 0)
            doorIds.Add(teleportDoor);

        // Duplicates and zeros are dropped, then each candidate is kept only if its own base
        // record is a DOOR, so linked references that are not doors are ignored.
        foreach (uint doorId in doorIds.Distinct().Where(x => x != 0)) {
            REFR doorReference = worldStateService.DataService.Get<REFR>(doorId);
            if (doorReference is null || worldStateService.DataService.GetSignatureByFormID(doorReference.Reference) is not { Signature: WorldSpaceSignature.DOOR })
                continue;

            // Resolves the live door by original form id within the actor's location first, then
            // by direct lookup.
            TesObject door = worldStateService.ObjectManager.GetByOriginalFormId(doorId, actor.LocationId) ?? worldStateService.ObjectManager.TryGet(doorId);
            if (door is null)
                continue;
            // The core component is unlocked, set to lock level none and marked open, then the
            // world simulation is told to open the door in the actor's cell.
            door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state => {
                state.Locked = false;
                state.LockLevel = LockLevel.set_to_none_;
                state.Open = true;
            });
            worldStateService.WorldSim.ToggleDoor(actor.LocationId, actor.CurrentCell, door.EntityId, door.Position, true);
        }
    }

    protected AuthoredTriggerScriptBase(VMAD esmData, WorldStateService world) : base(esmData, world) { }
}
