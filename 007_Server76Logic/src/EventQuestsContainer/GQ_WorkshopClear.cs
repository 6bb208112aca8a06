/*
 * Runs the shared workshop wave event for the ClayQuest_Clear_Event quest as a claim quest, with
 * objectives 100 and 200 over three waves.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Clear out a held workshop and claim it.
    public class GQ_WorkshopClear : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.ClayQuest_Clear_Event;
        protected override bool IsClaimQuest => true;
        protected override short[] WaveObjectives => new short[] { 100, 200 };
        protected override int WaveCount => 3;
    }
}
