/*
 * Plays a falling rocks effect the first time an actor enters the trigger's footprint, by setting
 * the object's synced script state. When the DoOnce property is false, a timer restores the state
 * and lets it fire again.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FallingRocksandDustActivatorScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Per-instance flag; with DoOnce true, it stays set and blocks every later entry.
    /// </summary>
    private bool fired;

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor == null || tesObject == null || (fired && GetBooleanProperty("DoOnce", true)))
            return;

        fired = true;
        // If the object manager is not tracking the trigger yet, it is tracked now with a zero
        // position and rotation.
        var tracked = worldStateService.ObjectManager[tesObject.EntityId] ??
                      worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
                          tesObject.ReferenceFormID, false, default(Vector3), default(Vector3), 0,
                          tesObject.FormType);
        if (tracked == null)
            return;

        tracked.EnableComponent<ScriptObjectSnapshotComponent>();
        // The synced state list becomes the single value 2 and its count is kept equal to the list
        // length.
        var states = new List<uint> { 2 };
        tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        });
        // For repeatable triggers, the timer clears fired and writes the state list back to the
        // single value 0.
        if (!GetBooleanProperty("DoOnce", true))
        {
            worldStateService.TimerService.CreateTimer(1, _ =>
            {
                fired = false;
                var reset = new List<uint> { 0 };
                tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                {
                    item.CurrentSyncedStates = reset;
                    item.CurrentSyncedStatesCount = (ushort)reset.Count;
                });
            }, false, true);
        }
    }

    public override void Dispose()
    {
    }
}
