/*
 * Advances a bunker quest: on start it fills the player and Rahmani aliases, stages 800 and 980
 * each fill a spawn-center alias and start the matching encounter wave, and stage 990 sets 1000 if
 * it is not already set.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public sealed class BS01_FieldTesting : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.BS01_FieldTesting;
        base.Init(eventData);
    }
    internal override void OnStoryStarted()
    {
        Fill("Player"); Fill("Actor_Rahmani");
    }

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
        case 800:
            Fill("SpawnCenter_Bunker_LivingArea");
            Story.StartEncounterWave("LivingArea");
            break;
        case 980:
            Fill("SpawnCenter_Bunker_Pool");
            Story.StartEncounterWave("Pool");
            break;
        case 990:
            if (!Story.HasStage(1000))
            {
                Story.SetStage(1000, true);
            }
            break;
        }
    }

    /// <summary>
    /// Names that AliasNamed resolves to uint.MaxValue are skipped, so a missing alias does not
    /// stop the rest of the stage's work.
    /// </summary>
    private void Fill(string name)
    {
        uint alias = Story.AliasNamed(name);
        if (alias != uint.MaxValue)
        {
            Story.TryFillAliasFromPlan(alias);
        }
    }
}
