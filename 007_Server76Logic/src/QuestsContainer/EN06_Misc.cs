/*
 * Binds quest form 0x002B477D to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN06_Misc : ENQuestPlanBase
    {
        protected override uint FormId => 0x002B477D;
    }
}
