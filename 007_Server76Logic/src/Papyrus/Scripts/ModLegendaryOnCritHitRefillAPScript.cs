/*
 * When the effect starts and the ActionPoints property is set, restores 999 action points to the
 * caster, or to the target if there is no caster.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ModLegendaryOnCritHitRefillAPScript : ScriptBase
    {
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
        {
            Actor beneficiary;
            if (GetObjectProperty("ActionPoints") == 0)
                return;

            // The caster takes priority; if both are null, nothing happens.
            beneficiary = caster ?? target;
            if (beneficiary == null)
                return;

            beneficiary.RestoreActionPoints(999f);
        }

        public override void Dispose() { }
        public ModLegendaryOnCritHitRefillAPScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
