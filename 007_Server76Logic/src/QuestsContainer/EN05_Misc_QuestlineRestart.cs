/*
 * Binds quest form 0x002C5EB0 to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN05_Misc_QuestlineRestart : ENQuestPlanBase
    {
        protected override uint FormId => 0x002C5EB0;
    }
}
