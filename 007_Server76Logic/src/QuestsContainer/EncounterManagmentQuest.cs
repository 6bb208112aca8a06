/*
 * Binds quest form 0x002F7737 to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EncounterManagmentQuest : ENQuestPlanBase
    {
        protected override uint FormId => 0x002F7737;
    }
}
