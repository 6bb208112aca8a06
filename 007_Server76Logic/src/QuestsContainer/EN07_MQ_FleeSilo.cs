/*
 * Before the base start logic runs, fills alias 0 with the silo resolved for the owner; when
 * ResolveSiloFor returns 0, the alias is left unfilled.
 */
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public sealed class EN07_MQ_FleeSilo : ENQuestPlanBase
    {
        protected override uint FormId => 0x002D0F68;

        internal override void OnStoryStarted()
        {
            uint planned = MSiloStartup.ResolveSiloFor(Story.OwnerActor);
            if (planned != 0) Story.FillAlias(0u, uint.MaxValue, planned, 0);
            base.OnStoryStarted();
        }
    }
}
