/*
 * Drives the queen daily through stage rules. Stage 10 jumps to 50, and stages 110 to 130 start
 * one location wave each. Some wave results lead to 180 or 200. Stage 400 queues the Analyzer
 * scene, falling back to Set(500), and 500 sets 1000.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of SFZ03_SCRIPT: stage skip, configured encounter waves, Analyzer gate, then final quest stage.</summary>
public sealed class SFZ03_Queen : AuthoredDailyQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.SFZ03_Queen;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 10) Set(50);
        if (stage == 110) Story.StartEncounterWave("Location 01 Wave");
        if (stage == 120) Story.StartEncounterWave("Location 02 Wave");
        if (stage == 130) Story.StartEncounterWave("Location 03 Wave");
        // Any of stages 151, 161 or 171 sets 180.
        if (stage is 151 or 161 or 171) Set(180);
        // Any of stages 155, 165 or 175 completes objective 180 and sets 200.
        if (stage is 155 or 165 or 175) { Story.CompleteObjective(180); Set(200); }
        if (stage == 400 && !Story.TryQueueAuthoredScene("Analyzer", 500)) Set(500);
        if (stage == 500) Set(1000);
    }
}
