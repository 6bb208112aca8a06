/*
 * Effect that kills a hostile target outright when a player applies it, unless the target is a
 * player, essential or already dead.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BloodyMessNearbyScript : ScriptBase {
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration) {
        if (target is null || caster?.IsSessionBound != true || target.IsSessionBound || target.Essential || target.IsDead || !target.IsAggressiveTo(caster))
            return;
        float chance = GetFloatProperty("ChanceDismember");
        // A ChanceDismember of 0 or below never kills and 1 or above always does; between them a
        // roll above the chance, such as 0.6 against 0.3, spares the target.
        if (chance <= 0 || (chance < 1f && MersenneRandom.RandomFloat() > chance))
            return;
        target.SetDead("BloodyMessNearby");
    }

    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }

    public override void Dispose() { }
    public BloodyMessNearbyScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
