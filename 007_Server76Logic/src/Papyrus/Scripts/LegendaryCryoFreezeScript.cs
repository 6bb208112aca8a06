/*
 * Casts an authored freeze spell on the target when the owning magic effect starts. The Run
 * overloads and Dispose are empty, so OnEffectStart is the only path that does anything.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Legendary Cryo Manipulation Freeze FX: applies the authored cryo-freeze effect spell when the owning effect starts.
/// </summary>
public class LegendaryCryoFreezeScript : ScriptBase
{
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
    {
        // A zero pCryoFreezeSpell, like a null target, means nothing is applied.
        uint freezeSpell = GetObjectProperty("pCryoFreezeSpell");
        // When there is no caster, the target is passed as the spell's own source.
        if (target is not null && freezeSpell != 0)
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, freezeSpell, caster ?? target, magnitudeScale: 1f, elapsedSeconds: 0);
    }
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, Server76.Logic.World.Classes.TesObject tesObject) { }

    public override void Run(Server76.Logic.World.Classes.TesObject tesObject) { }

    public override void Run(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.TesObject tesObject) { }
    public override void Dispose() { }

    public LegendaryCryoFreezeScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
