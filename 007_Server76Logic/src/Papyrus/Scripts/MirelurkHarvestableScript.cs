/*
 * Lets one actor harvest an egg reference a single time. Each Run overload resolves an actor from
 * the session, from the object's interacting actor, or from its argument, and calls Harvest.
 * Harvest uses up the activation and gives the actor one item from the MirelurkEgg property. It
 * then marks the egg disabled and destroyed in its snapshot components and has MirelurkNestScript
 * re-check nests linked to the egg.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkHarvestableScript : ScriptBase
{
    /// <summary>
    /// Per instance, and set only after the egg item property resolves to a nonzero id.
    /// </summary>
    private bool harvested;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Harvest(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Harvest(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Harvest(actor, tesObject);
    }

    private void Harvest(Actor actor, TesObject egg)
    {
        if (harvested || actor == null || egg == null || !egg.IsActivated || egg.Disabled || egg.Deleted)
            return;

        // Cleared before the property lookup, so a call that returns on a zero egg item still uses
        // up the activation; a retry needs IsActivated set again.
        egg.IsActivated = false;
        uint eggItem = GetObjectProperty("MirelurkEgg");
        if (eggItem == 0) return;
        harvested = true;
        egg.CanActivate = false;
        egg.Disabled = true;
        egg.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        // Disabled is written on the object and mirrored into the core snapshot component, which
        // is enabled first so the update has a component to change.
        egg.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state => { state.Disabled = true; state.DisableFade = false; });
        egg.EnableComponent<DestructibleObjectSnapshotComponent>();
        egg.UpdateComponent<DestructibleObjectSnapshotComponent>(state => state.RefrDestroyed = true);
        // Gives the actor exactly one of the egg item, with transfer reason
        // tcrActivationStoryEvent; the other positional arguments are fixed values.
        worldStateService.Inventories.AddItem(actor.EntityId, eggItem, 1, -2, true, Data.Snapshots.Structs.ItemTransferReason.tcrActivationStoryEvent, false, false, null, false, true, true, false, false, false);
        // Must come after RefrDestroyed is set, because the nest check counts an egg as gone only
        // when that flag is true.
        MirelurkNestScript.NotifyEggDestroyed(worldStateService, egg);
        Logging.Write(LogLevel.Info, "MirelurkHarvestableScript: player {0} harvested egg {1} from {2}", actor.EntityId.ToHex(), eggItem.ToHex(), egg.EntityId.ToHex());
    }

    public override void Dispose()
    {

    }

    public MirelurkHarvestableScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
