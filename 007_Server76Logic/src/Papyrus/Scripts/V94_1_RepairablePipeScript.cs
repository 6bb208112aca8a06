/*
 * Runs a repairable pipe as a two-state object whose state lives in a
 * ScriptObjectSnapshotComponent on the tracked world object. Spawning registers the object and
 * marks it broken. Each activation, through any Run overload, toggles it between broken and fixed.
 * When it becomes fixed, the fix sound plays to nearby clients, and every toggle logs the new
 * state.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class V94_1_RepairablePipeScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// These are the values written into CurrentSyncedStates; after spawn or a toggle, the list
    /// holds exactly one of them.
    /// </summary>
    private const uint BrokenState = 4u;
    private const uint FixedState = 1u;
    /// <summary>
    /// Equals 4096 and is passed as the range to QueueAllInRange.
    /// </summary>
    private const float SoundRange = 64f * 64f;

    public override void OnObjectSpawn(TesObject tesObject)
    {
        if (tesObject is null)
        {
            return;
        }

        worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType);

        // State is written on the instance held by ObjectManager, fetched after TrackObject,
        // rather than on the object passed in; a failed lookup leaves the pipe unmarked.
        TesObject trackedObject = worldStateService.ObjectManager[tesObject.EntityId];
        if (trackedObject is null)
        {
            return;
        }

        if (!trackedObject.HasComponent<ScriptObjectSnapshotComponent>())
        {
            trackedObject.EnableComponent<ScriptObjectSnapshotComponent>();
        }

        trackedObject.UpdateComponent((ScriptObjectSnapshotComponent item) =>
        {
            item.CurrentSyncedStates = [BrokenState];
            item.CurrentSyncedStatesCount = 1;
        });
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Repair(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Repair(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Repair(tesObject);
    }

    private void Repair(TesObject tesObject)
    {
        // Acts only on an object flagged as activated, and clears the flag at once so one
        // activation cannot toggle the pipe twice.
        if (tesObject is null || !tesObject.IsActivated || ESMData is null)
        {
            return;
        }

        tesObject.IsActivated = false;

        worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType);

        TesObject trackedObject = worldStateService.ObjectManager[tesObject.EntityId];
        if (trackedObject is null)
        {
            return;
        }

        if (trackedObject.GetComponent<ScriptObjectSnapshotComponent>() == null)
        {
            trackedObject.EnableComponent<ScriptObjectSnapshotComponent>();
        }

        // A state list containing FixedState becomes broken; anything else, including the
        // BrokenState set at spawn or a missing component, becomes fixed. For example, [4] goes to
        // [1] and [1] back to [4].
        uint nextState = (trackedObject.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates ?? new List<uint>()).Contains(FixedState)
            ? BrokenState
            : FixedState;

        List<uint> stateTransitions = [nextState];
        trackedObject.UpdateComponent((ScriptObjectSnapshotComponent item) =>
        {
            item.CurrentSyncedStates = stateTransitions;
            item.CurrentSyncedStatesCount = (ushort)stateTransitions.Count;
        });

        if (nextState == FixedState)
        {
            uint fixSound = GetObjectProperty("FixSound");
            // The sound form id is formatted as eight uppercase hex digits after SNDR_, so 0x1A2B
            // gives SNDR_00001A2B; if no SoundDescriptors member has that name, no sound plays.
            if (fixSound != 0 && Enum.TryParse($"SNDR_{fixSound:X8}", out FormIndexLists.SoundDescriptors snd))
            {
                worldStateService.QueueAllInRange(tesObject.Position, SoundRange, MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = snd;
                    item.SourceEntityID = tesObject.EntityId;
                }), null, tesObject.EntityId);
            }
        }

        Logging.Write(LogLevel.INFO, "V94_1_RepairablePipeScript: {0} -> {1}",
            tesObject.EntityId.ToHex(), nextState == FixedState ? "repaired" : "broken");
    }

    public override void Dispose()
    {
    }
}
