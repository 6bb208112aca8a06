/*
 * Binds quest form 0x003558D3 to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN04_DialogueWestTekMachines : ENQuestPlanBase
    {
        protected override uint FormId => 0x003558D3;
    }
}
