using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Perks/PerkRootedScript.c
/// When the owner is melee-attacked by someone with a melee weapon and rolls the perk chance,
/// applies the disarm spell to the attacker.
/// </summary>
public class PerkRootedScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void OnHit(Actor target, TesObject? hitHost, Actor? attacker, uint sourceFormId,
        bool isMeleeHit, bool wasBlocked)
    {
        // A hit counts only when it is flagged as melee and the source form carries a melee weapon
        // keyword.
        if (target == null || attacker == null || !isMeleeHit || !MatchesMeleeWeapon(sourceFormId))
            return;

        float chance = GetFloatProperty("ChanceDisarm");

        // A chance of 1 or more always disarms without rolling. A chance of 0 or less never
        // disarms. Otherwise a roll above the chance cancels.
        if (chance <= 0f || (chance < 1f && MersenneRandom.RandomFloat() > chance))
            return;

        uint disarmSpell = GetObjectProperty("DisarmSpell");

        if (disarmSpell != 0)
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(attacker, disarmSpell, target);
    }

    public override void Dispose()
    {
    }
}
