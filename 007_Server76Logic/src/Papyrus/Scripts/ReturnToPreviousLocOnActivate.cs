/*
 * Only the single-object Run overload is overridden. It clears IsActivated first so that each
 * activation is handled at most once. It then does nothing unless the interacting actor has a
 * session and a nonzero LocationIdPriorToDailyOp. When both hold, it hands the session to the
 * world state service to perform the return.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

// Exit door: sends the activating player back to LocationIdPriorToDailyOp.
public class ReturnToPreviousLocOnActivate : ScriptBase
{
    public override void Run(TesObject tesObject)
    {
        if (tesObject is null || !tesObject.IsActivated)
            return;
        tesObject.IsActivated = false;

        Actor? actor = tesObject.InteractingActor;
        if (actor?.Session is null || actor.LocationIdPriorToDailyOp == 0)
            return;
        worldStateService.ReturnToPreviousLocationFromDailyOp(actor.Session);
    }

    public override void Dispose()
    {
    }

    public ReturnToPreviousLocOnActivate(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }
}
