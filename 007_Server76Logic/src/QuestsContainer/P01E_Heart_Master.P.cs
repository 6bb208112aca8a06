using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class P01E_Heart_Master : P01QuestBase
    {
        /// <summary>
        /// Ties this P01QuestBase subclass to quest index 885, which is set first so it is already
        /// in place when base.Init runs.
        /// </summary>
        public override void Init(World.Managers.StoryManagerEventData data)
        {
            QuestIndex = (FormIndexLists.Quests)885;
            base.Init(data);
        }
    }
}
