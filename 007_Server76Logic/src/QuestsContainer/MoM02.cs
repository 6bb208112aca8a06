/*
 * Drives the Tool Fabrication mission. Reading the Novice's holotape leads to the "Master the
 * tools" stage, which shows the trial objectives and starts one master entry per trial. Each time
 * a related quest completes and matches a trial's MoMQuest row, RefreshTrialCompletion recounts
 * how many trial quests the owner has completed. When all three have completed, the claim stage is
 * set, and a Cryptos action then completes the quest.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Master the Tools (Tool Fabrication). A Cryptos mission: read the Novice's
/// holotape, then complete three trial quests. Once all three are complete, the
/// promotion is claimed at Cryptos.
/// </summary>
public sealed class MoM02 : MoMQuestBase
{
    protected override ushort InitialPlayableStage => Story.StageMentioning("Listen to the Novice");

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoM02;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        base.OnStoryStage(stage);
        if (!Story.Active || Story.CurrentStage != stage)
            return;
        if (stage == InitialPlayableStage)
            GiveAliasItem("MoM02NoviceHolotape");
        else if (stage == Story.StageMentioning("Master the tools"))
        {
            // The overall objectives 20 and 25 are displayed together with one objective per
            // trial. The refresh runs straight away, so trials finished before this stage are
            // counted.
            Display(20, 21, 22, 23, 25);
            foreach (var (alias, _) in Trials)
                StartMasterEntry(alias);
            RefreshTrialCompletion();
        }
        else if (stage == Story.StageMentioning("Claim your Promotion"))
            Fill("Cryptos");
    }

    /// <summary>
    /// Only a read of the Novice holotape is handled here; every other alias event returns false.
    /// </summary>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        => kind == "read" && AliasIs(aliasId, new[] { "MoM02NoviceHolotape" }) &&
           CompleteAndSet(10, Story.StageMentioning("Master the tools"));

    internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
    {
        // A refresh only runs when the completed quest matches the MoMQuest row of one of the
        // trials.
        if (Trials.Any(trial => RowForm(MasterEntry(trial.Alias), "MoMQuest") == completedQuest.QuestFormID))
            RefreshTrialCompletion();
    }

    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (Story.CurrentStage != Story.StageMentioning("Claim your Promotion") ||
            !IsCryptos(selection) || !IsAction(selection))
            return false;
        return CompleteAndSet(90, Story.StageMentioning("Complete"));
    }

    /// <summary>
    /// Pairs each trial alias with its objective. The array length, 3, is the count that
    /// RefreshTrialCompletion must reach.
    /// </summary>
    static readonly (string Alias, short Objective)[] Trials =
    {
        ("MoM02A", 21),
        ("MoM02B", 22),
        ("MoM02C", 23)
    };

    /// <summary>
    /// A trial counts only if its quest form is nonzero, resolves to a quest index, and that index
    /// is in the owner's completed list. For example, with A and C done, objectives 21 and 23 are
    /// completed, completed is 2, and the stage stays as it is.
    /// </summary>
    void RefreshTrialCompletion()
    {
        if (Story.OwnerActor == null)
            return;
        var completed = 0;
        foreach (var (alias, objective) in Trials)
        {
            var quest = RowForm(MasterEntry(alias), "MoMQuest");
            if (quest != 0 &&
                Story.World.StoryTellers.TryResolveQuest(quest, out var qSig) &&
                Story.OwnerActor.completedQuestIndexes.Contains((uint)qSig))
            {
                Story.CompleteObjective(objective, 0);
                completed++;
            }
        }
        if (completed != Trials.Length || !Story.Active)
            return;
        // Story.Active is checked again after objectives 20 and 25 are completed, so the claim
        // stage is only set while the story is still active.
        Story.CompleteObjectives([20, 25]);
        if (Story.Active)
            Story.SetStage(Story.StageMentioning("Claim your Promotion"), true);
    }
}
