/*
 * Script for quest 922. Once the story starts, it fills the EnableMarker alias from the plan and
 * enables that placed reference.
 */
using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class P01C_Bucket_Corpse : P01QuestBase
    {
        public override void Init(World.Managers.StoryManagerEventData data)
        {
            QuestIndex = (FormIndexLists.Quests)922;
            base.Init(data);
        }

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            var enableMarker = Story.AliasNamed("EnableMarker");
            // The reference is enabled only if the alias could be filled.
            if (Story.TryFillAliasFromPlan(enableMarker))
                Story.SetPlacedReferenceEnabled(Story.GetAliasEntityId(enableMarker), true);
        }
    }
}
