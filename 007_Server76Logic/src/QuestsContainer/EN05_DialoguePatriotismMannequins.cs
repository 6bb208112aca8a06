/*
 * Binds quest form 0x0008C892 to ENQuestPlanBase, keeping every inherited hook unchanged.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN05_DialoguePatriotismMannequins : ENQuestPlanBase
    {
        protected override uint FormId => 0x0008C892;
    }
}
