/*
 * Starts the quest in the pBoS02 property for a session-bound actor who enters the trigger. Entry
 * is refused when the actor's pBoS02CompletedAV value is at least 1 or the quest is already in the
 * actor's completed list. Only OnTriggerEnter acts; the Run overloads are empty.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS02TriggerScript(VMAD esmData, WorldStateService worldStateService) : AuthoredTriggerScriptBase(esmData, worldStateService)
{
    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor?.IsSessionBound != true)
            return;
        // This actor value check runs before the quest property is read, so a marked player is
        // turned away even if the property is set.
        if (ActorValue(actor, "pBoS02CompletedAV") >= 1)
            return;
        var quest = GetObjectProperty("pBoS02");
        if (quest == 0 || actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(quest)))
            return;
        StartPlayerQuest(actor, tesObject, "pBoS02");
    }

    public override void Run(AccountSession session, TesObject tesObject)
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
}
