/*
 * Applies the spell named by the SpellPA_Stealth property to the target when the effect starts,
 * and removes that spell when the effect finishes. Both hooks do nothing when the target is null
 * or the property resolves to 0. The Init, Run and Dispose overrides are empty.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// PA_StealthScript: OnEffectStart / OnEffectFinish lifecycle hooks for Stealth perk AAs.
/// These attach the hidden SPEL (from SpellPA_Stealth property) via the PerkHandler.
/// </summary>
public class PA_StealthScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
    {
        uint spellFormId = GetObjectProperty("SpellPA_Stealth");
        if (target != null && spellFormId != 0)
        {
            // When no caster is given, the target is passed as the caster.
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellFormId, caster ?? target);
        }
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        uint spellFormId = GetObjectProperty("SpellPA_Stealth");
        if (target != null && spellFormId != 0)
        {
            // The property is read again here, so removal targets whichever spell the property
            // names at the moment the effect finishes.
            worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(target, spellFormId);
        }
    }

    /// <summary>
    /// These overrides exist only to satisfy the base class and have no behaviour.
    /// </summary>
    public override void Init() { }
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }
}
