/*
 * Binds quest form 0x0004BDDA to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN02_DialogueMODUSBots : ENQuestPlanBase
    {
        protected override uint FormId => 0x0004BDDA;
    }
}
