/*
 * Puts a destructible object into its destroyed animation state at spawn when the script's
 * ShouldStartDestroyed property is true. OnObjectSpawn resolves the destroyed state's name and
 * finds its position among the entries of the AnimationStates array property. It then publishes
 * that position as the object's only synced script state. The object is taken from the object
 * manager, or tracked there if it is missing, and it gets the snapshot component before the
 * update.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultDestructibleMultiStateActivator : ScriptBase
{
    public DefaultDestructibleMultiStateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnObjectSpawn(TesObject tesObject)
    {
        // When the flag is absent or false, spawn leaves the object's state as it is.
        if (tesObject == null || !GetBooleanProperty("ShouldStartDestroyed", false))
            return;

        // An empty or whitespace-only name falls back to Destroyed.
        string destroyedName = GetStringProperty("DestroyedStateName");
        if (string.IsNullOrWhiteSpace(destroyedName))
            destroyedName = "Destroyed";

        // The state value sent is the list index, matched without regard to case. With states
        // Intact, Damaged and Destroyed the index is 2, and no match means no change.
        int index = GetAnimationStates().FindIndex(state => string.Equals(state.Name, destroyedName, System.StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return;

        // The existing managed instance is preferred, and TrackObject is called only when the
        // lookup returns null.
        TesObject? synced = worldStateService.ObjectManager[tesObject.EntityId]
            ?? worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default(Vector3), default(Vector3), 0u, tesObject.FormType, 1f, false, false, 0L, true);
        if (synced == null)
            return;

        if (!synced.HasComponent<ScriptObjectSnapshotComponent>())
            synced.EnableComponent<ScriptObjectSnapshotComponent>();

        List<uint> states = new() { (uint)index };
        synced.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        }, false);
    }

    /// <summary>
    /// Reads the first property named AnimationStates across all script entries and builds one
    /// definition per array entry, in order, so the indexes line up with the array.
    /// </summary>
    private List<StateDefinition> GetAnimationStates()
    {
        VmadPropertyStruct? property = ESMData?.Scripts?
            .SelectMany(script => script.Properties ?? new List<VmadPropertyStruct>())
            .FirstOrDefault(item => string.Equals(item.Propertyname, "AnimationStates", System.StringComparison.OrdinalIgnoreCase));

        List<StateDefinition> states = new();
        var entries = property?.Data?.ScriptArray ?? new List<ScriptpropertiesStruct>();

        foreach (ScriptpropertiesStruct entry in entries)
        {
            StateDefinition state = new StateDefinition();
            // An entry without a StateName child still adds a definition with a null Name, which
            // keeps the later indexes in place.
            foreach (VmadPropertyStruct child in entry.Properties ?? new List<VmadPropertyStruct>())
            {
                if (string.Equals(child.Propertyname, "StateName", System.StringComparison.OrdinalIgnoreCase))
                    state.Name = child.Data?.LenStringData;
            }

            states.Add(state);
        }

        return states;
    }
    
    public override void Dispose()
    {
    }
    
    private sealed class StateDefinition
    {
        public string? Name { get; set; }
    }
}
