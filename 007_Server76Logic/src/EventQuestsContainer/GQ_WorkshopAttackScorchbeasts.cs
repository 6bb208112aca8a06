/*
 * Runs the shared workshop wave event for the GQ_WorkshopAttack_Scorchbeasts quest, overriding its
 * creature keyword and using the single objective 10 with three waves.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Scorchbeast settlement assault.
    public class GQ_WorkshopAttackScorchbeasts : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.GQ_WorkshopAttack_Scorchbeasts;
        protected override uint CreatureKeyword => 0x2C71D0;

        protected override short[] WaveObjectives => new short[] { 10 };
        protected override int WaveCount => 3;
    }
}
