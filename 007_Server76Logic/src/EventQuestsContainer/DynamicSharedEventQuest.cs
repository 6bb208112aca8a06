using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// A shared event built on the same generic loader as <see cref="DynamicPublicEventQuest"/>.
    /// </summary>
    public sealed class DynamicSharedEventQuest : GenericPublicEventQuest
    {
        private readonly FormIndexLists.Quests quest;
        private readonly uint formId;

        /// <param name="quest">Quest index</param>
        /// <param name="formId">that quest's form id</param>
        public DynamicSharedEventQuest(FormIndexLists.Quests quest, uint formId)
        {
            this.quest = quest;
            this.formId = formId;
        }

        /// <summary>
        /// As in the public variant, the loader gets exactly the constructor's index and form id,
        /// and nothing here checks that they belong together.
        /// </summary>
        protected override FormIndexLists.Quests GenericQuestIndex => quest;

        protected override uint GenericQuestFormId => formId;
    }
}
