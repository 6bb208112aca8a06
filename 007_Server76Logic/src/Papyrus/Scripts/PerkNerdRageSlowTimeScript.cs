/*
 * Runs two effects of a perk. When the effect starts, it casts the SlowTime spell on its target as
 * a self-cast. When an owner of the NerdRage03 rank kills something, it heals the killer by
 * HealAmount, capped at base health.
 */
using System;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkNerdRageSlowTimeScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor target, TesObject? effectHost, Actor caster, float magnitude, uint duration)
    {
        uint spellFormId = GetObjectProperty("SlowTime");
        if (target != null && spellFormId != 0)
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellFormId, target, 1f, 0);
    }

    public override void OnActorKill(Actor killer, TesObject? effectHost, Actor victim)
    {
        uint nerdRage03 = GetObjectProperty("NerdRage03");
        if (killer == null || nerdRage03 == 0 || !killer.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(nerdRage03, worldStateService.WorldType)))
            return;

        float healAmount = GetFloatProperty("HealAmount");
        ActorCoreSnapshotComponent? core = killer.GetComponent<ActorCoreSnapshotComponent>();
        // Healing needs a positive amount and a known positive base health. For example, base 200,
        // current 150 and amount 80 give min(200, 230) = 200.
        if (healAmount > 0 && core is { BaseHealth: > 0 })
            killer.SetHealth(MathF.Min(core.BaseHealth, killer.GetCurrentHP() + healAmount), "NerdRageKill");
    }

    public override void Dispose()
    {
    }
}
