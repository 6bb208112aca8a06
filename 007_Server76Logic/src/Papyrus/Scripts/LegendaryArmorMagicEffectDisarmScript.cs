using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Legendary Armor Magic Effect Disarm: when a melee hit lands, a property-authored chance roll can disarm the attacker with an authored spell.
/// </summary>
public class LegendaryArmorMagicEffectDisarmScript : ScriptBase
{
    /// <summary>
    /// Runs on each hit on the wearer. The disarm spell goes to the attacker, not to the target.
    /// </summary>
    public override void OnHit(Actor target, TesObject hitHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (target is null || attacker is null)
            return;
        // Attackers that carry the NoDisarm keyword are exempt. The ID is formatted as eight hex
        // digits, so 0x1A2B becomes "0x00001A2B".
        uint noDisarm = GetObjectProperty("NoDisarm");
        if (noDisarm != 0 && attacker.HasKeyword("0x" + noDisarm.ToString("X8")))
            return;
        // MeleeOnly defaults to true. In that case the hit must be flagged melee and its source
        // must also pass MatchesMeleeWeapon.
        if (GetBooleanProperty("MeleeOnly", true) && (!isMeleeHit || !MatchesMeleeWeapon(sourceFormId)))
            return;
        uint chance = GetObjectProperty("ModLegendaryArmorDisarm");
        // The chance is read as a percentage from the target's display value. A missing property
        // or value counts as 0, which never disarms.
        float roll = chance != 0 && target.TryGetDisplayValue(chance, out float value) ? value : 0f;
        // A value of 100 or more always disarms. Below that, a Random(1, 100) result above the
        // value skips the disarm.
        if (roll <= 0f || (roll < 100f && Server76.Common.MersenneRandom.Random(1, 100) > roll))
            return;
        uint spell = GetObjectProperty("DisarmSpell");
        if (spell != 0)
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(attacker, spell, attacker: null, magnitudeScale: 1f, elapsedSeconds: 0);
    }
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, Server76.Logic.World.Classes.TesObject tesObject) { }

    public override void Run(Server76.Logic.World.Classes.TesObject tesObject) { }

    public override void Run(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.TesObject tesObject) { }
    public override void Dispose() { }

    public LegendaryArmorMagicEffectDisarmScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
