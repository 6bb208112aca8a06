/*
 * Runs Voice of Set mission 3 as one chain of terminal actions, where each stage accepts only the
 * matching terminal. The order is Cryptos, AdvancedResearch, EMPResearch, BlankHolotape (which
 * hands over the data holotape), ProjectSiphon and then SigIntAnalysis. Picking up or reading the
 * data holotape is a second way to advance from extraction to upload. Crafting the Voice of Set
 * output completes the quest.
 */
using Server76.Logic.Common;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Tool Fabrication mission 3 (MoM02C): build the Voice of Set from the Siphon
/// research - read the research terminals, copy the data to a holotape, upload
/// and analyze it, then fabricate the Voice of Set.
/// </summary>
public sealed class MoM02C : MoMQuestBase
{
    protected override ushort InitialPlayableStage => Story.StageMentioning("Listen to the Voice of Set");

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM02C;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        base.OnStoryStage(stage);
        if (!Story.Active || Story.CurrentStage != stage)
            return;
        if (stage == InitialPlayableStage)
            GiveAliasItem("VoiceOfSetHolotape");
        else if (stage >= Story.StageMentioning("Locate Targets") && stage < Story.StageMentioning("Fabricate Voice"))
            Fill("EMPResearchTerminal", "DataExfiltrationTerminal", "EMPResearchMapMarker");
        else if (stage == Story.StageMentioning("Fabricate Voice"))
            Fill("MoMProduction");
    }

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind == "read" && AliasIs(aliasId, new[] { "VoiceOfSetHolotape" }))
            return CompleteAndSet(20, Story.StageMentioning("Search Cryptos for targets"));
        // The holotape event is always reported as handled, but it only advances while the quest
        // is at "Extract the Data", where it matches the ProjectSiphon terminal path.
        if ((kind == "read" || kind == "pickedup") && AliasIs(aliasId, new[] { "DataExfiltrationHolotape" }))
        {
            if (Story.CurrentStage == Story.StageMentioning("Extract the Data"))
                CompleteAndSet(60, Story.StageMentioning("Upload the Data"));
            return true;
        }
        return false;
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        // Anything other than an action returns false before the stage is read. Each stage below
        // then accepts only its own terminal.
        if (!IsAction(selection))
            return false;
        var stage = Story.CurrentStage;
        if (stage == Story.StageMentioning("Search Cryptos for targets") && IsCryptos(selection))
            return CompleteAndSet(30, Story.StageMentioning("Locate Targets"));
        if (stage == Story.StageMentioning("Locate Targets") && IsTerminal(selection, "AdvancedResearch"))
            return CompleteAndSet(40, Story.StageMentioning("Find a way to copy"));
        if (stage == Story.StageMentioning("Find a way to copy") && IsTerminal(selection, "EMPResearch"))
            return CompleteAndSet(50, Story.StageMentioning("Learned about Siphon"));
        // The data holotape is given before the quest advances with 52 to the extraction stage.
        if (stage == Story.StageMentioning("Learned about Siphon") && IsTerminal(selection, "BlankHolotape"))
        {
            GiveAliasItem("DataExfiltrationHolotape");
            return CompleteAndSet(52, Story.StageMentioning("Extract the Data"));
        }
        if (stage == Story.StageMentioning("Extract the Data") && IsTerminal(selection, "ProjectSiphon"))
            return CompleteAndSet(60, Story.StageMentioning("Upload the Data"));
        return stage == Story.StageMentioning("Upload the Data") &&
               IsTerminal(selection, "SigIntAnalysis") && CompleteAndSet(70, Story.StageMentioning("Fabricate Voice"));
    }

    /// <summary>
    /// No stage is checked; crafting the Voice of Set output advances the quest with 80 at any
    /// time.
    /// </summary>
    internal override bool HandleStoryItemCrafted(Server76.Logic.World.Classes.Actor actor, uint itemFormId)
    {
        if (!IsCraftedOutput(itemFormId, "co_MoM_VoiceofSet_44"))
            return false;
        return CompleteAndSet(80, Story.StageMentioning("Complete"));
    }
}
