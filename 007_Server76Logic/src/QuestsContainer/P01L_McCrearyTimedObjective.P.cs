using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class P01L_McCrearyTimedObjective : P01QuestBase
    {
        /// <summary>
        /// Ties this P01QuestBase subclass to quest index 772, which is set first so it is already
        /// in place when base.Init runs.
        /// </summary>
        public override void Init(World.Managers.StoryManagerEventData data)
        {
            QuestIndex = (FormIndexLists.Quests)772;
            base.Init(data);
        }
    }
}
