/*
 * Sends each actor Run to a new SURV_DiseasedCreatureEffectScript built from this script's VMAD
 * data, so both script names share one rolling logic and the actor's roll-once flag.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;
public class SURV_DiseasedCreatureScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(Actor actor, TesObject host)
    {
        new SURV_DiseasedCreatureEffectScript(ESMData, worldStateService).Run(actor, host);
    }

    public override void Dispose() { }
}
