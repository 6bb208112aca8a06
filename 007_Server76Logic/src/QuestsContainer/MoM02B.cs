/*
 * Runs Blade of Bastet mission 2. The holotape and a Cryptos action lead to locating the sword.
 * Activating its display gives the sword and moves on to attaching the Swing Analyzer, and
 * crafting any sword form then opens the kill stage. HandleStoryActorDeath counts qualifying kills
 * made with the sword until there are six, and then moves to fabrication. Crafting the Blade of
 * Bastet output completes the quest.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Tool Fabrication mission 2 (MoM02B): build the Blade of Bastet - take the
/// historic sword from its display, attach the Swing Analyzer at the fabrication
/// bench, kill six creatures with the sword, then fabricate the blade.
/// </summary>
public sealed class MoM02B : MoMQuestBase
{
    /// <summary>
    /// Kills made with the sword during the kill stage. The count is held only in this object and
    /// is reset to 0 each time that stage is entered.
    /// </summary>
    int creatureKills;

    protected override ushort InitialPlayableStage => Story.StageMentioning("Listen to the Blade of Bastet");

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM02B;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        base.OnStoryStage(stage);
        if (!Story.Active || Story.CurrentStage != stage)
            return;
        if (stage == InitialPlayableStage)
            GiveAliasItem("BladeOfBastetHolotape");
        else if (stage == Story.StageMentioning("Locate Targets"))
        {
            Fill("HistoricSwordMapMarker", "HistoricSwordActivator", "PresidentialCottageDocent",
                 "PresidentialCottagePasswordSpawnMarker", "PresidentialCottageSearchMarker");
        }
        else if (stage == Story.StageMentioning("Attach the Swing Analyzer"))
            Fill("MoMProduction");
        else if (stage == Story.StageMentioning("Kill creatures with the Sword"))
        {
            creatureKills = 0;
            Display(70); // the kill running total
        }
        else if (stage == Story.StageMentioning("Fabricate Blade of Bastet"))
            Fill("MoMProduction");
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind == "read" && AliasIs(aliasId, new[] { "BladeOfBastetHolotape" }))
            return CompleteAndSet(20, Story.StageMentioning("Search Cryptos for targets"));
        // Opening or activating the display counts the same way, and neither event is checked
        // against the current stage.
        if ((kind == "activated" || kind == "opened") && AliasIs(aliasId, new[] { "HistoricSwordActivator" }))
        {
            // The activator hands over the museum blade, completes the node and
            // updates the display's visibility.
            GiveAliasItem("HistoricSword01");
            CompleteAndSet(40, Story.StageMentioning("Attach the Swing Analyzer"));
            MoM02BSwordActivatorScript.SendVisibility(Story.World, Story.OwnerActor?.Session, targetEntityId, false, true);
            return true;
        }
        // Picking up the analyzer passes 31 and the Locate Targets stage, the same target the
        // terminal action below sets.
        if (kind == "pickedup" && AliasIs(aliasId, new[] { "SwingAnalyzer" }))
            return CompleteAndSet(31, Story.StageMentioning("Locate Targets"));
        return false;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (Story.CurrentStage != Story.StageMentioning("Search Cryptos for targets") ||
            !IsCryptos(selection) || !IsAction(selection))
            return false;
        // The terminal hands over the Swing Analyzer, completes objectives 30 and 31, and sets
        // "Locate Targets" directly.
        GiveAliasItem("SwingAnalyzer");
        Story.CompleteObjectives([30, 31]);
        Story.SetStage(Story.StageMentioning("Locate Targets"), true);
        return true;
    }

    internal override bool HandleStoryItemCrafted(Server76.Logic.World.Classes.Actor actor, uint itemFormId)
    {
        if (Story.CurrentStage == Story.StageMentioning("Attach the Swing Analyzer"))
        {
            // Any form of the historic sword crafted at this stage counts.
            if (itemFormId == AliasItem("HistoricSword_WithAnalyzer") ||
                itemFormId == AliasItem("HistoricSword_WithoutAnalyzer") ||
                itemFormId == AliasItem("HistoricSword01"))
                return CompleteAndSet(60, Story.StageMentioning("Kill creatures with the Sword"));
        }
        // Outside the attach stage only the blade output counts, and it completes the quest at any
        // stage.
        return IsCraftedOutput(itemFormId, "co_MoM_BladeofBastet") &&
               CompleteAndSet(90, Story.StageMentioning("Complete"));
    }

    /// <summary>
    /// A kill counts only at the kill stage, when the owning player is the attacker, the attacker
    /// is not the one who died, and a sword form is equipped. A null attacker fails the id check,
    /// so attacker can be dereferenced after it.
    /// </summary>
    internal override bool HandleStoryActorDeath(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.Actor attacker)
    {
        if (Story.CurrentStage != Story.StageMentioning("Kill creatures with the Sword") ||
            attacker?.EntityId != Story.OwningPlayer || actor?.EntityId == attacker.EntityId ||
            !SwordIsEquipped(attacker))
            return false;
        creatureKills++;
        Story.EmitObjectiveProgress(70, creatureKills, 6);
        // For example, the fifth kill reports 5 of 6 and returns true. The sixth kill completes up
        // to six kill objectives and advances, so later deaths fail the stage check.
        if (creatureKills < 6)
            return true;
        foreach (var objective in KillObjectives().Take(6))
            Story.CompleteObjective(objective, 0);
        CompleteAndSet(70, Story.StageMentioning("Fabricate Blade of Bastet"));
        return true;
    }

    /// <summary>
    /// A missing inventory or no equipped weapon gives 0, which is rejected. Otherwise any of the
    /// four sword forms counts.
    /// </summary>
    bool SwordIsEquipped(Server76.Logic.World.Classes.Actor actor)
    {
        var equipped = actor.Inventory?.GetEquippedWeapon().Item2?.FormID ?? 0;
        return equipped != 0 && new[]
        {
            Story.BoundForm("MoM02BHistoricSword"), AliasItem("HistoricSword01"),
            AliasItem("HistoricSword_WithAnalyzer"), AliasItem("HistoricSword_WithoutAnalyzer")
        }.Contains(equipped);
    }

    /// <summary>The kill objectives listed in the quest's script properties.</summary>
    IEnumerable<short> KillObjectives()
        => StructRows(Story.Definition, "MoM02BKillObjectives").Select(row => (short)RowInt(row, "ObjectiveIndex"))
            .Where(objective => objective > 0 && Story.DefinesObjective(objective));
}
