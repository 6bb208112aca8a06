/*
 * Binds quest form 0x000977BC to ENQuestPlanBase with no overridden hooks.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class ENB_DialogueEnclaveBunker : ENQuestPlanBase
    {
        protected override uint FormId => 0x000977BC;
    }
}
