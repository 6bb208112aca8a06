/*
 * Binds quest form 0x00002AA8 to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENz09_Room : ENQuestPlanBase
    {
        protected override uint FormId => 0x00002AA8;
    }
}
