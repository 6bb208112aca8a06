/*
 * Flips an object's synced script state between broken (4) and fixed (1) on each activation, after
 * first letting the quest manager claim the activation. At spawn the object is tracked, given the
 * snapshot component and published as broken, and then the quest manager is notified. The session
 * and actor Run overloads try QuestHandled before ToggleState, while the object-only overload goes
 * straight to the toggle. Both QuestHandled on success and ToggleState once it proceeds clear the
 * object's activation flag.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Toggles an object between the Broken (4) and Fixed (1) script states on activation. A quest
/// activation, when one applies, takes precedence over the toggle.
/// </summary>
public class DefaultFixable2StateActivator : ScriptBase
{
    private const uint BrokenState = 4;
    private const uint FixedState = 1;

    public DefaultFixable2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
        Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
    }

    public override void OnObjectSpawn(TesObject? tesObject)
    {
        // On spawn the object is published in its broken base state.
        if (tesObject == null)
            return;

        // The object is tracked before the lookup, and the state is written to the managed
        // instance rather than to the passed one.
        worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default(Vector3), default(Vector3), 0u, tesObject.FormType, 1f, false, false, 0L, true);
        TesObject? synced = worldStateService.ObjectManager[tesObject.EntityId];
        if (synced == null)
            return;

        if (!synced.HasComponent<ScriptObjectSnapshotComponent>())
            synced.EnableComponent<ScriptObjectSnapshotComponent>();

        synced.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = new List<uint> { BrokenState };
            item.CurrentSyncedStatesCount = 1;
        }, false);
        // Called only after the broken state has been written to the component.
        worldStateService.QuestManager.NotifyQuestObjectSpawned(synced);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Unlike the actor overload, this one asks the quest manager even when the object is not
        // flagged as activated.
        if (QuestHandled(session?.ActiveActor, tesObject))
            return;
        ToggleState(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        ToggleState(tesObject);
    }

    /// <summary>Returns true when the activation was handled by a quest, consuming the activation
    /// instead of toggling the state.</summary>
    private bool QuestHandled(global::Server76.Logic.World.Classes.Actor? actor, global::Server76.Logic.World.Classes.TesObject? tesObject)
    {
        // On success the flag is cleared here and the toggle is skipped; on failure the flag is
        // left for ToggleState to check.
        if (tesObject == null || !worldStateService.QuestManager.TryQuestActivation(actor, tesObject))
            return false;
        tesObject.IsActivated = false;
        return true;
    }

    private void ToggleState(TesObject? tesObject)
    {
        if (tesObject?.IsActivated != true || ESMData == null)
            return;

        foreach (ScriptStruct currentScript in ESMData.Scripts)
        {
            if (currentScript.Scriptname != "DefaultFixable2StateActivator")
                continue;

            worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default(Vector3), default(Vector3), 0u, tesObject.FormType, 1f, false, false, 0L, true);
            // Read from the managed instance; if the component is missing, it is enabled and
            // started with an empty list.
            ScriptObjectSnapshotComponent? component = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>();
            if (component == null)
            {
                worldStateService.ObjectManager[tesObject.EntityId]?.EnableComponent<ScriptObjectSnapshotComponent>();
                component = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>();
                if (component != null)
                    component.CurrentSyncedStates = new List<uint>();
            }

            List<uint> currentSyncedStates = component?.CurrentSyncedStates ?? new List<uint>();
            // An empty list is never toggled and is published as it is, with count 0. Fixed is
            // checked first, so a list holding both 1 and 4 becomes [4], and a list holding
            // neither is left unchanged.
            if (currentSyncedStates.Count > 0)
            {
                if (currentSyncedStates.Contains(FixedState))
                {
                    // This is the component's own list, cleared in place before being assigned
                    // back through UpdateComponent.
                    currentSyncedStates.Clear();
                    currentSyncedStates.Add(BrokenState);
                }
                else if (currentSyncedStates.Contains(BrokenState))
                {
                    currentSyncedStates.Clear();
                    currentSyncedStates.Add(FixedState);
                }
            }

            List<uint> newScriptStates = currentSyncedStates;
            worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = newScriptStates;
                item.CurrentSyncedStatesCount = (ushort)newScriptStates.Count;
            }, false);
        }

        // Cleared even when the data holds no script entry named DefaultFixable2StateActivator.
        tesObject.IsActivated = false;
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        // The flag is checked first, so an object that is not activated never reaches the quest
        // manager through this overload, and ToggleState then returns early for it.
        if (tesObject?.IsActivated == true && QuestHandled(actor, tesObject))
            return;
        ToggleState(tesObject);
    }

    public override void Dispose()
    {
    }
}
