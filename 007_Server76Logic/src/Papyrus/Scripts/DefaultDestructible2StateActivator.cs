/*
 * Writes a single synced script state onto an activated object when its
 * DefaultDestructible2StateActivator script entry runs, and all three Run overloads lead to the
 * same routine. The state comes from the entry's ShouldRepairToFixedOpenState property. The object
 * is re-registered with the object manager and given the snapshot component if needed, then its
 * synced state list is replaced and its activation flag is cleared.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultDestructible2StateActivator : ScriptBase
{
    public DefaultDestructible2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
        Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
    }
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        RepairToFixedState(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        RepairToFixedState(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        RepairToFixedState(tesObject);
    }

    /// <summary>
    /// Returns at once for a null object, an object not flagged as activated, or missing script
    /// data, and leaves the flag untouched in those cases.
    /// </summary>
    private void RepairToFixedState(TesObject? tesObject)
    {
        if (tesObject?.IsActivated != true || ESMData == null)
            return;

        foreach (ScriptStruct script in ESMData.Scripts)
        {
            if (script.Scriptname != "DefaultDestructible2StateActivator")
                continue;

            // This is the default state when the property is absent or not positive. A positive
            // Int32 value replaces it, so 2 gives state 2, while 0 or -1 keeps 3.
            uint state = 3u;
            foreach (VmadPropertyStruct property in script.Properties)
            {
                if (property.Propertyname == "ShouldRepairToFixedOpenState" && property.Data.Int32Data > 0)
                {
                    state = (uint)property.Data.Int32Data;
                    break;
                }
            }

            // The object is tracked first and then read back by entity id, and the component
            // changed is the one on that looked-up instance, not on the passed object.
            worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default(System.Numerics.Vector3), default(System.Numerics.Vector3), 0u, tesObject.FormType, 1f, false, false, 0L, true);
            TesObject? synced = worldStateService.ObjectManager[tesObject.EntityId];
            if (synced != null)
            {
                if (synced.GetComponent<ScriptObjectSnapshotComponent>() == null)
                    synced.EnableComponent<ScriptObjectSnapshotComponent>();

                synced.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                {
                    // A fresh one-element list replaces any earlier states, and the count is set
                    // to match it.
                    item.CurrentSyncedStates = new List<uint> { state };
                    item.CurrentSyncedStatesCount = 1;
                }, false);

                Logging.Write(LogLevel.Todo, "DefaultDestructible2StateActivator set object {0} script state to {1}.", TypeHelpers.ToHex(tesObject.EntityId), state);
            }
        }

        // Cleared even when no matching script entry was found, so the activation is still
        // consumed.
        tesObject.IsActivated = false;
    }
    
    public override void Dispose()
    {
    }
}
