/*
 * Runs the shared workshop wave event for the GQ_Scripted_Defend quest, with objectives 100 and
 * 150 over four waves.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Defend the settlement from an attack.
    public class GQ_WorkshopDefend : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.GQ_Scripted_Defend;
        protected override short[] WaveObjectives => new short[] { 100, 150 };
        protected override int WaveCount => 4;
    }
}
