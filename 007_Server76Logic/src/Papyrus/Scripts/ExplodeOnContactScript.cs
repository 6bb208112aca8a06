/*
 * Kills the target, with the reason "ExplodeOnContact", when an effect carrying this script
 * starts; a null target is skipped by the null-conditional call.
 */
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ExplodeOnContactScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor? target, TesObject effectHost, Actor? caster, float magnitude, uint duration)
    {
        target?.SetDead("ExplodeOnContact");
    }

    public override void Dispose()
    {
    }
}
