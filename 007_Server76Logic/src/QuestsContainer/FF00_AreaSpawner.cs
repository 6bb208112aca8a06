/*
 * Sets its quest index before base initialization. When the story starts, it fills the SpawnArea
 * alias from the plan and starts the encounter wave named "Wave 1", whether or not that fill
 * succeeded.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FF00_AreaSpawner : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FF00_AreaSpawner;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        uint spawnAlias = Story.AliasNamed("SpawnArea");
        Story.TryFillAliasFromPlan(spawnAlias);
        Story.StartEncounterWave("Wave 1");
    }
}
