/*
 * Binds the shared workshop wave event to the GQ_WorkshopAttack_WavesPart1 quest, with every other
 * setting left as the base defines it.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Workshop wave siege.
    public class GQ_WorkshopAttack : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.GQ_WorkshopAttack_WavesPart1;
    }
}
