/*
 * Chains stages as they arrive: stage 0 sets 1000, 2100 sets 2200, 3000 sets 6000, and any other
 * stage does nothing.
 */
using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;

namespace Server76.Logic.QuestsContainer
{
    public sealed class RSVP02_Quest : RespondersQuestBase
    {
        protected override FormIndexLists.Quests RespondersQuestIndex => FormIndexLists.Quests.RSVP02;
        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 0) SetStage(1000);
            else if (stage == 2100) SetStage(2200);
            else if (stage == 3000) SetStage(6000);
        }
    }
}
