/*
 * Ties the MTR08_Lode_Token_Misc quest index to MTRQuestBase and overrides nothing else.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTR08_Lode_Token_Misc : MTRQuestBase
    {
        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR08_Lode_Token_Misc;
    }
}
