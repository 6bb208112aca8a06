/*
 * Makes a creature non-hostile. Prepare adds FriendlyCreatureFaction at rank 0 if it is missing
 * and turns the creature's AI aggression off. Only while the mainframe is powered does it also
 * apply the spell from the SFS09_Habitat_CowardlyConfidenceSpell property. Calling it again adds
 * no second faction entry.
 */
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class Questssfs09FriendlyCreatureScript : ScriptBase
{
    /// <summary>
    /// Faction form ID that Prepare looks for and adds.
    /// </summary>
    public const uint FriendlyCreatureFaction = 5310927u;

    public int CreatureAlias => GetAliasProperty("CreatureAlias");

    public void Prepare(Actor creature, bool mainframePowered)
    {
        if (creature == null) return;
        // Creates the faction list when absent so the lookup below cannot hit null.
        creature.Factions ??= [];
        if (!creature.Factions.Any(f => f.FormID == FriendlyCreatureFaction))
            creature.Factions.Add(new Logic.Common.Faction { FormID = FriendlyCreatureFaction, Rank = 0 });
        // A creature with no AI keeps its faction change but skips this step.
        creature.AI?.SetAggression(false);
        var confidence = GetObjectProperty("SFS09_Habitat_CowardlyConfidenceSpell");
        // A zero form ID means the property is unset, so no spell is applied.
        if (mainframePowered && confidence != 0)
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(creature, confidence);
    }

    public override void Init()
    {
    }
    public override void Run(AccountSession session, TesObject tesObject) { }

    public override void Run(TesObject tesObject) { }

    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() { }

    public Questssfs09FriendlyCreatureScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
