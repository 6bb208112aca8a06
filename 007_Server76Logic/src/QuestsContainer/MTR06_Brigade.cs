/*
 * Moves this quest through its stages. Passing the story exam and finishing the related
 * physical-exam quest each set a stage, and every stage change re-adds the knowledge-exam keyword
 * before picking the next step. Stages that queue a scene set the follow-up stage directly when
 * the scene cannot be queued.
 */
using System;
using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR06_Brigade : MTRQuestBase
{
    private const ushort KnowledgeExamStage = 20;
    private const ushort PhysicalCompleteStage = 29;
    /// <summary>
    /// Keyword added to the owner actor when the exam screen matches, or whenever stage 20 is found
    /// in the story.
    /// </summary>
    private const string PlayerCompletedKnowledgeExamKeyword = "0x003B5C40";
    protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR06_Brigade;

    internal override bool HandleStoryExamPassed(World.Classes.Actor actor, uint terminalRefId, uint passScreenBaseId)
    {
        // The chain yields 0 if any link is null, so a missing property makes every screen fail
        // the check below.
        uint pass = Property(ScriptContaining("MTR06_QuestScript"), "MTR06_ExamPassSubterminal")
            ?.Data?.ObjectData?.FormID ?? 0;
        if (pass == 0 || passScreenBaseId != pass)
        {
            return false;
        }
        Story.OwnerActor?.KeywordCollection.Add(PlayerCompletedKnowledgeExamKeyword);

        // The stage only drops back to 20 while the quest is before 29, so a late pass never
        // rewinds it; at stage 31 the keyword is still added but the stage stays 31.
        if (Story.CurrentStage < PhysicalCompleteStage)
        {
            SetStage(KnowledgeExamStage);
        }
        return true;
    }

    internal override void OnStoryResumed()
    {
        GrantExamKeywords();
    }

    private void GrantExamKeywords()
    {
        if (Story.HasStage(KnowledgeExamStage))
        {
            Story.OwnerActor?.KeywordCollection.Add(PlayerCompletedKnowledgeExamKeyword);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        GrantExamKeywords();

        // Stage 29 or 30 sets 31, and stage 31 sets 32; each returns early so no later branch runs
        // for those stages.
        if (stage is 29 or 30)
        {
            SetStage(31);
            return;
        }
        if (stage == 31)
        {
            SetStage(32);
            return;
        }
        if (stage == 40)
        {
            // When the scene cannot be queued, stage 45 is set at once, the same stage passed to
            // the queue call.
            if (!Story.TryQueueSimpleScene("FinalExamIntro",
                Story.AliasNamed("PracticalIntroLoudspeaker"), 45))
            {
                SetStage(45);
            }
        }
        else if (stage == 45)
        {
            Story.TryFillAliasFromPlan(Story.AliasNamed("UniformTicket"));
        }
        else if (stage == 50)
        {
            GiveItem(Story.BoundForm("ClothesFiremanUniform"));
            GiveItem(Story.BoundForm("ClothesFiremanHat"));
            GiveItem(Story.BoundForm("LL_MTR06_10mmSMG_ScorchedKiller"));
            GiveItem(Story.BoundForm("Ammo10mm"), 100);
        }
        else if (stage == 90)
        {
            if (!Story.TryQueueSimpleScene("MadiganRescue", Story.AliasNamed("Loudspeaker"), 100))
            {
                SetStage(100);
            }
        }
        else if (stage == 100)
        {
            SetActorValue("MTR06_QuestCompleted", 1);
            Story.CompleteQuest();
        }
    }

    internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
    {
        if (completedQuest.Definition.EditorId.Equals(nameof(FormIndexLists.Quests.MTR06_PhysicalExam),
            StringComparison.OrdinalIgnoreCase)
            && Story.CurrentStage >= 20 && Story.CurrentStage < 29)
        {
            SetActorValue("MTR06_PhysExamCompleted", 1);
            SetStage(29);
        }
    }
}
