/*
 * Server-side two-state toggle for activator objects. Every Run overload ignores its actor or
 * session and calls Toggle. Toggle registers the object with the object manager and makes sure a
 * script snapshot component exists. It then replaces the synced state list with a single value.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Toggles an activator object between its two animation states.
/// Source: ObjectsAudio2StateActivator.psc
///
/// Each activation flips the object's synced state: state 1 becomes 4, anything
/// else becomes 1. When the object has no synced states yet, the isOpen property
/// decides the starting side.
/// </summary>
public class ObjectsAudio2StateActivator : ScriptBase
{
    public ObjectsAudio2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Toggle(tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Toggle(tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Toggle(tesObject);
    }

    private void Toggle(TesObject tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated)
        {
            return;
        }

        // Clearing the flag first means a second call for the same activation stops at the guard
        // instead of flipping the state back.
        tesObject.IsActivated = false;

        // Tracks the object by its ids with zero vectors for position and rotation. A null result
        // leaves nothing to update, so the toggle is abandoned.
        var worldObject = worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
            tesObject.ReferenceFormID, false, System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, 0,
            tesObject.FormType);
        if (worldObject == null)
        {
            return;
        }

        if (!worldObject.HasComponent<ScriptObjectSnapshotComponent>())
        {
            worldObject.EnableComponent<ScriptObjectSnapshotComponent>();
        }

        bool isOpen = GetBooleanProperty("isOpen");
        List<uint> syncedStates = worldObject.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
        // Only state 1 counts as in. For example, [4] or an empty list gives false and targets 1,
        // while [1, 4] gives true and targets 4. The isOpen property matters only when the list is
        // null.
        bool currentlyIn = syncedStates == null ? isOpen : syncedStates.Contains(1);
        uint targetState = currentlyIn ? (uint)4 : 1;

        var states = new List<uint> { targetState };
        // The whole list is replaced, so any other states are dropped, and the count is kept equal
        // to the list length.
        worldObject.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        });
    }

    public override void Dispose()
    {
    }
}
