using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// A public event built around an existing QUST record.
    /// </summary>
    public sealed class DynamicPublicEventQuest : GenericPublicEventQuest
    {
        private readonly FormIndexLists.Quests quest;
        private readonly uint formId;

        /// <param name="quest">Quest index</param>
        /// <param name="formId">that quest's form id</param>
        public DynamicPublicEventQuest(FormIndexLists.Quests quest, uint formId)
        {
            this.quest = quest;
            this.formId = formId;
        }

        /// <summary>
        /// Both overrides return the constructor's values unchanged, so the generic loader uses
        /// whatever index and form id the caller paired; nothing here checks they match.
        /// </summary>
        protected override FormIndexLists.Quests GenericQuestIndex => quest;

        protected override uint GenericQuestFormId => formId;
    }
}
