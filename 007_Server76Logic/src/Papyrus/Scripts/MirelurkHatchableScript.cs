/*
 * Hatches an egg reference once when it is activated. Each Run overload picks an actor and calls
 * Hatch. Hatch rejects eggs that are inactive, disabled, deleted or already flagged destroyed,
 * then writes synced script state 1 on the managed object. It creates the MirelurkSpawnHatchExpl
 * explosion at the egg's position when that property is nonzero, and flags the egg destroyed
 * without disabling it. Finally it notifies MirelurkNestScript so linked nests re-check their
 * eggs.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkHatchableScript : ScriptBase
{
    private bool hatched;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Hatch(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Hatch(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Hatch(tesObject?.InteractingActor, tesObject);
    }

    private void Hatch(Actor actor, TesObject egg)
    {
        // The RefrDestroyed test turns away an egg that was already harvested or hatched, since
        // both paths set that flag.
        if (hatched || actor == null || egg == null || !egg.IsActivated || egg.Disabled || egg.Deleted || egg.GetComponent<DestructibleObjectSnapshotComponent>()?.RefrDestroyed == true)
            return;

        egg.IsActivated = false;
        // Set before the optional explosion, so the hatch counts as done even when the explosion
        // property is zero.
        hatched = true;
        // Reuses the managed object for the egg's id, or tracks a new one built from the egg's ids
        // and form type; the ?. calls below allow for a null result.
        TesObject container = worldStateService.ObjectManager[egg.EntityId] ?? worldStateService.ObjectManager.TrackObject(egg.EntityId, egg.ResourceId, egg.ReferenceFormID, false, default, default, 0, egg.FormType, 1f, false, false, 0L, true);
        container?.EnableComponent<ScriptObjectSnapshotComponent>();
        container?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            // Replaces the synced state list with the single state 1 and keeps the count field
            // equal to the list length.
            List<uint> states = [1];
            item.CurrentSyncedStates = states;
            item.CurrentSyncedStatesCount = (ushort)states.Count;
        });
        uint explosion = GetObjectProperty("MirelurkSpawnHatchExpl");
        if (explosion != 0) worldStateService.CreateExplosion(actor.EntityId, egg.LocationId, explosion, egg.Position);
        // Unlike harvesting, the egg stays enabled; it only stops accepting activation and is
        // flagged destroyed.
        egg.CanActivate = false;
        egg.EnableComponent<DestructibleObjectSnapshotComponent>();
        egg.UpdateComponent<DestructibleObjectSnapshotComponent>(item => item.RefrDestroyed = true);
        MirelurkNestScript.NotifyEggDestroyed(worldStateService, egg);
        Logging.Write(LogLevel.Info, "MirelurkHatchableScript: {0} hatched egg {1}", actor.EntityId.ToHex(), egg.EntityId.ToHex());
    }

    public override void Dispose()
    {

    }

    public MirelurkHatchableScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
