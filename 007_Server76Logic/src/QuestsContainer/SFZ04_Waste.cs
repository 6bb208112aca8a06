/*
 * Drives the waste daily through stage rules. Stage 10 jumps to 50, and stages 110, 120 and 130
 * start waves 1 to 3. Stage 100 fills the spawn trigger and core aliases, and stage 200 fills
 * RecycleBin.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of SFZ04_Waste_Script: wave aliases, recycle-bin target and clean-up marker flow.</summary>
public sealed class SFZ04_Waste : AuthoredDailyQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.SFZ04_Waste;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 10) Set(50);
        if (stage == 110) Story.StartEncounterWave("Wave 1");
        if (stage == 120) Story.StartEncounterWave("Wave 2");
        if (stage == 130) Story.StartEncounterWave("Wave 3");
        if (stage == 100) FillNamed("SpawnTrigger1", "SpawnTrigger2", "SpawnTrigger3", "CoresInWorld");
        if (stage == 200) FillNamed("RecycleBin");
    }
}
