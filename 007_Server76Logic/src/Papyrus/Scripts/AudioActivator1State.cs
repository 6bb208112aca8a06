/*
 * Activation handler that consumes the object's activated flag. It then starts tracking the object
 * and writes a single synced state, the value 1, into its script-object snapshot component. All
 * three Run overloads ignore the caller and act only on the object.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

public class AudioActivator1State : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject) => Activate(tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Activate(tesObject);
    public override void Run(TesObject tesObject) => Activate(tesObject);
    private void Activate(TesObject tesObject)
    {
        // A null object, or one not currently activated, is ignored.
        if (tesObject is not { IsActivated: true })
        {
            return;
        }

        // The flag is cleared before tracking, so it stays consumed even if tracking below returns
        // null.
        tesObject.IsActivated = false;

        // Track the object and switch it to synced state 1.
        var status = worldStateService.ObjectManager.TrackObject(
            tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, default, default, 0,
            tesObject.FormType);
        // With no tracked status, the object keeps no synced state.
        if (status == null)
            return;


        // The component is enabled only if absent, so an existing one is updated in place.
        if (!status.HasComponent<Server76.Logic.Data.Snapshots.Components.ScriptObjectSnapshotComponent>())
            status.EnableComponent<Server76.Logic.Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
        // The list holds exactly one state, 1. The count field is derived from it so the two agree
        // (count 1).
        var stateForms = new List<uint> { 1 };
        status.UpdateComponent<Server76.Logic.Data.Snapshots.Components.ScriptObjectSnapshotComponent>(o =>
        {
            o.CurrentSyncedStates = stateForms;
            o.CurrentSyncedStatesCount = (ushort)stateForms.Count;
        });
    }

    public override void Dispose()
    {
    }

    public AudioActivator1State(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
