/*
 * Binds quest form 0x0052BDC9 to ENQuestPlanBase, keeping every inherited hook unchanged.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN06_Seal_QuestlineRestart : ENQuestPlanBase
    {
        protected override uint FormId => 0x0052BDC9;
    }
}
