/*
 * Runs a parent quest that starts two child quests at stage 100, waits for both to finish, then
 * fills plant aliases stage by stage and merges parallel branches into joint stages. A child's
 * completion arrives through OnRelatedStoryQuestCompleted, which sets 200 or 300, and the stage
 * handler sets 400 once both are present; 1000/1400 and 1800/1900 are joined the same way.
 * OnStoryResumed raises the start keyword event again, and shows objective 15 again, when a
 * resumed story sits between the relevant stages.
 */
using Server76.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.StoryTeller;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_MQ_101P : StoryTellerQuestBase
{
    private const uint RadioQuestStartKeyword = 4176828;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P;
        base.Init(eventData);
    }

    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "OverseerSutton", "Stage110Trigger", "Stage140Trigger");

    internal override void OnStoryResumed()
    {
        // Raises the keyword event again for the owner only when stage 10 was reached and neither
        // 13 nor 20 was.
        if (Story.HasStage(10) && !Story.HasStage(13) && !Story.HasStage(20) && Story.OwnerActor != null)
            Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = Story.OwnerActor,
                keywordID = RadioQuestStartKeyword
            });
        // Objective 15 is the authored progress strand; its 20/21 variants are not active.
        if (Story.HasStage(20) && !Story.HasStage(30) && Story.ObjectiveState(15).HasFlag(QuestObjectiveState.Completed) &&
            Story.ObjectiveState(20) == QuestObjectiveState.None && Story.ObjectiveState(21) == QuestObjectiveState.None)
            Story.DisplayObjective(15);
    }

    internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
    {
        if (completedQuest == null || !Story.Active) return;
        // Each child maps to one stage, which is set only once.
        if (completedQuest.QuestIndex == FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P_A && !Story.HasStage(200))
            Story.SetStage(200, true);
        else if (completedQuest.QuestIndex == FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P_B && !Story.HasStage(300))
            Story.SetStage(300, true);
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100:
                StartChild(FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P_A);
                StartChild(FormIDRemapper.FormIndexLists.Quests.W05_MQ_101P_B);
                break;
            case 200:
            case 300:
                // Whichever of 200 and 300 arrives second sets 400, so the children can finish in
                // any order.
                if (Story.HasStage(200) && Story.HasStage(300) && !Story.HasStage(400)) Story.SetStage(400, true);
                break;
            case 400: case 500: Fill("OverseerColaPlant", "Stage550Trigger", "Stage600Trigger", "Stage800Trigger"); break;
            case 600: Fill("OverseerColaPlant", "ReactorTrigger", "PowerCoupling01", "PowerCoupling02", "PowerCoupling03"); break;
            case 800: case 805: Fill("ReactorTrigger", "ReactorQT", "PowerCoupling01", "PowerCoupling02", "PowerCoupling03"); break;
            case 1000: case 1100: Fill("BiometricScanner", "FlavorSequencer", "Stage1100Trigger"); ReconcilePlantBranches(); break;
            case 1400: ReconcilePlantBranches(); break;
            case 1500: Fill("BrandingTerminal", "AssemblyLineButton", "NukaColaVaccine_QuestObject"); break;
            // Stage 1600 always moves on to 1610.
            case 1600: Story.SetStage(1610, true); break;
            case 1700: Fill("NukaColaVaccine_QuestObject", "Meg", "Paige"); break;
            case 1800: case 1900:
                // Same join as 200/300: stage 2000 follows once both 1800 and 1900 are recorded.
                if (Story.HasStage(1800) && Story.HasStage(1900) && !Story.HasStage(2000)) Story.SetStage(2000, true);
                break;
        }
    }

    private void ReconcilePlantBranches()
    {
        // Stage 1000 alone sets 1410, and stage 1400 alone sets 1420. When the second of the two
        // arrives, both are present and 1450 is set.
        if (Story.HasStage(1000) && Story.HasStage(1400) && !Story.HasStage(1450))
            Story.SetStage(1450, true);
        else if (Story.HasStage(1000) && !Story.HasStage(1410))
            Story.SetStage(1410, true);
        else if (Story.HasStage(1400) && !Story.HasStage(1420))
            Story.SetStage(1420, true);
    }

    private void StartChild(FormIDRemapper.FormIndexLists.Quests quest)
    {
        // Needs a session; each child starts at stage 10.
        if (Story.OwnerActor?.Session != null)
            Story.World.StoryTellers.StartQuest(Story.OwnerActor.Session, quest, 10);
    }

    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            uint alias = Story.AliasNamed(name);
            // Names the plan lacks come back as uint.MaxValue and are skipped.
            if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }
}
