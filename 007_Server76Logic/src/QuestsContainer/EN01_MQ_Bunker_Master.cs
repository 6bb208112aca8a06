/*
 * Binds quest form 0x00071505 to ENQuestPlanBase and hands each activated story reference to
 * EN01_MQ_Bunker.TryUseElevator, returning its result as the handled flag.
 */
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN01_MQ_Bunker_Master : ENQuestPlanBase
    {
        protected override uint FormId => 0x00071505;

        internal override bool HandleStoryRefActivated(Actor actor, uint refEntityId, uint baseFormId)
            => EN01_MQ_Bunker.TryUseElevator(Story.World, actor, baseFormId);
    }
}
