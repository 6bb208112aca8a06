/*
 * When the effect finishes, sets the actor value named by NumKillsAV on the target back to zero.
 * This clears the counter that PerkAdrenalineScript raises on each kill.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkAdrenalineFinishedScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        // A property value of 0 means there is no actor value to reset, so nothing is done.
        uint kills = GetObjectProperty("NumKillsAV");
        if (target != null && kills != 0)
            target.SetActorValue(kills, 0f, false);
    }

    public override void Dispose() { }
}
