/*
 * Binds quest form 0x0052819F to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN07_MQ_DebugQuest : ENQuestPlanBase
    {
        protected override uint FormId => 0x0052819F;
    }
}
