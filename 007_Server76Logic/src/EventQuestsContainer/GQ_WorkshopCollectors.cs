/*
 * Runs the shared workshop wave event for the COOP_WorkshopClear_Collectors quest, with the single
 * objective 100 and three waves, and turns LastWaveIsBoss off.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.EventQuestsContainer
{
    using Server76.Logic.Common.FormIDRemapper;

    // Co-op workshop clear event.
    public class GQ_WorkshopCollectors : WorkshopWaveEventBase
    {
        protected override FormIndexLists.Quests WorkshopQuestIndex => FormIndexLists.Quests.COOP_WorkshopClear_Collectors;
        protected override short[] WaveObjectives => new short[] { 100 };
        protected override int WaveCount => 3;
        protected override bool LastWaveIsBoss => false;    // Standard enemies only — no boss wave.
    }
}
