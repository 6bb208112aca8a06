/*
 * Magic effect that can save its target from a lethal hit. Only damage at or above current HP is
 * considered; when the cooldown has passed and the chance roll succeeds, the hit is cut to leave 1
 * HP and a timer later restores health. The revivePending flag blocks a second revive on this
 * instance until that timer fires.
 */
using System;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class AutoReviveEffectScript : ScriptBase {
    private bool revivePending;

    public override void Init() { }
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }

    public override float ModifyIncomingDamage(Actor target, TesObject effectHost, Actor attacker, uint sourceFormId,
        bool isMeleeHit, float damage) {
        if (target is null || revivePending || damage < target.GetCurrentHP())
            return damage;

        uint cooldownForm = GetObjectProperty("CooldownTimeStamp");
        // The cooldown end is stored on the target as an actor value; while it lies beyond the
        // world timestamp, damage passes unchanged.
        float cooldownEnd = cooldownForm == 0 ? 0 : ReadActorValue(target, cooldownForm);
        if (cooldownEnd > worldStateService.Timestamp)
            return damage;

        float chance = GetFloatProperty("ChanceToRevive", 0f);
        // Values up to 1 are treated as fractions: 0.25 becomes 25 percent, 25 stays 25, and 1
        // becomes 100, a certain revive.
        if (chance <= 1)
            chance *= 100f;
        if (chance <= 0 || Random.Shared.NextDouble() * 100.0 >= chance)
            return damage;

        revivePending = true;
        float cooldown = Math.Max(0, GetFloatProperty("Cooldown", 0f));
        if (cooldownForm != 0)
            target.SetActorValue(cooldownForm, worldStateService.Timestamp + cooldown * 1000f);

        float reviveDelay = Math.Max(0, GetFloatProperty("ReviveDelay", 0f));
        worldStateService.TimerService.CreateTimer(reviveDelay, delegate {
            revivePending = false;
            if (!target.IsDead) {
                var core = target.GetComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>();
                // Health returns as a quarter of base health, at least 1: base 200 gives 50, and a
                // missing core component gives 1.
                target.SetHealth(Math.Max(1f, (core?.BaseHealth ?? 1f) * 0.25f), "AutoReviveEffect");
            }
        });
        // With 30 HP left the hit is cut to 29 damage, which leaves the target at 1 until the
        // revive.
        return Math.Max(0f, target.GetCurrentHP() - 1f);
    }

    private static float ReadActorValue(Actor actor, uint form) => actor.GetActorValue(form) switch {
        FloatActorValue value => value.Value,
        ShortActorValue value => value.Value,
        BoolActorValue value => value.Value ? 1f : 0f,
        _ => 0f
    };

    public override void Dispose() { }

    public AutoReviveEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
