/*
 * Handles activation of a box object. The three Run overloads each pick an acting actor and pass
 * it to Take. Take clears the box's activated flag first, so a repeated call returns early. It
 * then resolves the leveled list named by the "LL_BobbyPinBox" property, rolls that list into the
 * actor's inventory and removes the box from the world.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.Papyrus.Scripts;

public class bobbyPinBoxSCRIPT : ScriptBase {
    public override void Run(AccountSession session, TesObject tesObject) => Take(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Take(actor, tesObject);
    public override void Run(TesObject tesObject) => Take(tesObject?.InteractingActor, tesObject);

    private void Take(Actor actor, TesObject box) {
        if (actor == null || box == null || !box.IsActivated) return;
        // The flag is cleared before the loot lookup, so a zero or unresolvable property still
        // uses up the activation without granting items.
        box.IsActivated = false;
        uint loot = GetObjectProperty("LL_BobbyPinBox");
        LVLI list = loot == 0 ? null : worldStateService.DataService.Get<LVLI>(loot);
        if (list == null) return;
        // If the actor has no session or player session, the level falls back to 1.
        worldStateService.Inventories.ProcessLeveledItemList(list, actor.EntityId,
            actor.Session?.PlayerSession?.Level ?? 1, false, 1f, actor);
        box.CanActivate = false;
        worldStateService.ObjectManager.RemoveObject(box.EntityId, box.ResourceId, box.ReferenceFormID);
        Logging.Write(LogLevel.TRACE, "bobbyPinBoxSCRIPT: player {0} collected {1}.", actor.EntityId.ToHex(), box.EntityId.ToHex());
    }

    public override void Dispose() { }
    public bobbyPinBoxSCRIPT(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
