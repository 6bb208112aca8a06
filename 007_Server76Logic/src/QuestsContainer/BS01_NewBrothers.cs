/*
 * Moves an introduction quest along by filling NPC and marker aliases per stage. Stage 160 queues
 * an intro scene, stages 210 through 240 act as four check-ins that together set 300, and Set sets
 * a stage only when it is not already set.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BS01_NewBrothers : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BS01_NewBrothers;
        base.Init(eventData);
    }
    internal override void OnStoryStarted()
    {
        Fill("Player", "NPC_Dorsey");
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
        case 150:
            Fill("Marker_RahmaniIntro", "Marker_ShinIntro", "Trigger_StartIntroScene");
            break;
        case 160:
            // If the scene cannot be queued, stage 170 is set directly so the quest still reaches
            // it.
            if (!Story.TryQueueSimpleScene("Intro", Story.AliasNamed("NPC_Rahmani"), 170, null, false))
            {
                Set(170);
            }
            break;
        case 170:
            Fill("NPC_Shin");
            break;
        case 200:
            Fill("NPC_TallyLang", "NPC_ArtKnapp", "NPC_ShawnHockman", "NPC_Blackburn");
            break;
        case 210:
        case 220:
        case 230:
        case 240:
            // Only the last of the four stages to arrive passes this check; the earlier ones each
            // find a stage missing and do nothing.
            if (Story.HasStage(210) && Story.HasStage(220) && Story.HasStage(230) && Story.HasStage(240))
            {
                Set(300);
            }
            break;
        case 300:
            Fill("NPC_Shin");
            break;
        case 400:
            Fill("NPC_Valdez"); break;
        }
    }

    private void Fill(params string[] names)
    {
        foreach (string name in names)
        {
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(alias);
            }
        }
    }

    private void Set(ushort stage)
    {
        if (!Story.HasStage(stage))
        {
            Story.SetStage(stage, true);
        }
    }
}
