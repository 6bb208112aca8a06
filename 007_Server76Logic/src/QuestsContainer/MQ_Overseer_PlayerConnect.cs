/*
 * A one-shot story-teller quest: it sets its quest index at Init, and once its story starts it
 * passes a bound keyword on as a script event and ends itself.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MQ_Overseer_PlayerConnect : StoryTellerQuestBase
    {

        public override void Init(StoryManagerEventData data)
        {
            // Set before base.Init runs, so the base already sees this quest's index.
            QuestIndex = FormIndexLists.Quests._MQ_Overseer_PlayerConnect_QUST_000093D2_Quests;
            base.Init(data);
        }

        /// <summary>
        /// Fires the bound quest-start keyword for the owning actor, if any, and then stops this quest.
        /// </summary>
        internal override void OnStoryStarted()
        {
            var startKeywordId = Story.BoundForm("MQ_Overseer_QuestStartKeyword");
            // A zero id means no form is bound; that case and a missing owner skip only the event.
            if (startKeywordId != 0 && Story.OwnerActor != null)
                Story.World.StoryManager.InvokeScriptEvent(
                    new StoryManagerEventData() { actor = Story.OwnerActor, keywordID = startKeywordId }, startKeywordId);
            // Runs on every path, so the quest never stays active after its story starts.
            Story.StopQuest();
        }
    }

}
