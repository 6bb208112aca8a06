/*
 * Binds quest form 0x0000D051 to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENz04_PatrolHandler : ENQuestPlanBase
    {
        protected override uint FormId => 0x0000D051;
    }
}
