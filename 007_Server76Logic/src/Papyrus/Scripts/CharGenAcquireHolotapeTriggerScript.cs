/*
 * Gives the triggering player one copy of the item named by the ThisHolotape property, unless they
 * already hold it, and then disables the trigger. The actor overload does this work, and the
 * session overload forwards the session's active actor to it. Init and the object-only overload
 * only write a debug line, at most once per process each, through static flags shared by all
 * instances.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class CharGenAcquireHolotapeTriggerScript : AuthoredTriggerScriptBase
{
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
    }

    private static bool _stubLoggedRun2;
    public override void Run(AccountSession session, TesObject tesObject) => Run(session?.ActiveActor, tesObject);

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
    }

    private static bool _stubLoggedRun3;
    public override void Run(Actor actor, TesObject tesObject)
    {
        // Only session-bound actors count, and the type pattern also rejects a null object. An
        // already disabled trigger is ignored, which stops the item from being granted again.
        if (actor is not { IsSessionBound: true } || tesObject is not TesObject trigger || trigger.Disabled)
            return;

        var holotape = GetObjectProperty("ThisHolotape");
        // A zero property means no item is set, so nothing is given and the trigger stays enabled.
        if (holotape == 0)
            return;

        // If the actor already holds the item, nothing is added, but the trigger is still disabled
        // below.
        if (!worldStateService.Inventories.ContainerHasItem(actor.EntityId, holotape))
            worldStateService.Inventories.AddItem(
                actor,
                holotape,
                1,
                -2,
                false,
                ItemTransferReason.CharGenAcquire,
                false,
                false,
                null,
                false,
                true,
                true,
                false,
                false,
                false);

        // Both the object flag tested above and the snapshot component record the disabled state.
        trigger.Disabled = true;
        trigger.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = true);
    }

    public override void Dispose()
    {}

    public CharGenAcquireHolotapeTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {}
}
