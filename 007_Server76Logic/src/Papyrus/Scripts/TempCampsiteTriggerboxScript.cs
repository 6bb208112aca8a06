/*
 * Sets the TempInCampsite keyword on a session-bound actor when it enters the trigger and clears
 * it when it leaves. Other actors are ignored.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class TempCampsiteTriggerboxScript(VMAD data, WorldStateService world) : AuthoredTriggerScriptBase(data, world)
{
    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        if (actor?.IsSessionBound == true) SetPlayerKeyword(actor, "TempInCampsite", true);
    }

    public override void OnTriggerLeave(Actor actor, TesObject trigger)
    {
        if (actor?.IsSessionBound == true) SetPlayerKeyword(actor, "TempInCampsite", false);
    }
}
