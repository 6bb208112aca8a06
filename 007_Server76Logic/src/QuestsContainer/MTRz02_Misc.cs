/*
 * Ties the MTRz02_Misc quest index to MTRQuestBase, overriding nothing else.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTRz02_Misc : MTRQuestBase
    {
        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTRz02_Misc;
    }
}
