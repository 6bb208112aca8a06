/*
 * Runs the shared workshop wave event for the GQ_WorkshopReclaimEvent quest, with objectives 100
 * and 200 over four waves.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Reclaim a workshop.
    public class GQ_WorkshopReclaim : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.GQ_WorkshopReclaimEvent;
        protected override short[] WaveObjectives => new short[] { 100, 200 };
        protected override int WaveCount => 4;
    }
}
