/*
 * Runs the shared workshop wave event for the GQ_WorkshopAttack_Takeover quest, with the single
 * objective 100 and three waves.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Workshop takeover assault.
    public class GQ_WorkshopAttack_Takeover : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.GQ_WorkshopAttack_Takeover;

        protected override short[] WaveObjectives => new short[] { 100 };
        protected override int WaveCount => 3;
    }
}
