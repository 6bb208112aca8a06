/*
 * Reacts to an item being taken from a container by setting one actor value on the taker, with the
 * value's id read from a script property. The three Run overloads have empty bodies, so only the
 * container event does anything.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class OverseersCampToolboxScript : ScriptBase
{
    public override void OnContainerItemRemoved(Actor actor, TesObject container, uint itemBaseFormId)
    {
        // The property lookup runs before the null check; a result of 0 is treated as nothing to
        // set, and the method returns without changing the actor.
        var setStageValue = GetObjectProperty("Tutorial_Crafting_Materials_PlayerHasAcquired");

        if (actor == null || setStageValue == 0)
            return;

        // Writes 1 to that actor value; the remaining arguments are fixed at true and 0.
        actor.SetActorValue(setStageValue, 1f, true, 0f);

        // The container may be null here, in which case null is logged in its place.
        Logging.Write(LogLevel.Debug,
            "OverseersCampToolboxScript: player {0} took {1} from {2}; set tutorial value {3}.",
            actor.EntityId.ToHex(), itemBaseFormId.ToHex(),
            container != null ? container.EntityId.ToHex() : null, setStageValue.ToHex());
    }

    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }

    public OverseersCampToolboxScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }
}
