/*
 * When an effect starts, charges the caster the action points given by the script's APCost
 * property; the target and effect host are ignored.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ReduceActionPointsOnEffectScript : ScriptBase
{
    public override void OnEffectStart(Actor? target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
    {
        // A missing property defaults to 0, so nothing is spent; negative values are skipped in
        // the same way.
        int apCost = GetIntProperty("APCost", 0);
        // The result of TrySpendActionPoints is discarded, so a failed spend does not stop the
        // effect.
        if (caster != null && apCost > 0)
            caster.TrySpendActionPoints(apCost);
    }

    public override void Dispose()
    {
    }

    public ReduceActionPointsOnEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
