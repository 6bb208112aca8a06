/*
 * Casts a spell on an actor when it is hit, using the form ID stored in the script's
 * "SpellToCastOnTargetWhenHit" property. When "DispelBeforeRecast" is true, or falls back to its
 * default of true, the spell's effects are first removed from the target and then applied again.
 * The other entry points do nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;
public class SURV_DiseaseOnHitEffectScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnHit(Actor target, TesObject hitHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        var spell = GetObjectProperty("SpellToCastOnTargetWhenHit");
        // A form ID of 0 means the spell property is unset, so there is nothing to cast.
        if (target == null || spell == 0)
        {
            return;
        }

        if (GetBooleanProperty("DispelBeforeRecast", true))
        {
            worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(target, spell, false);
        }

        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spell);
    }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }
}
