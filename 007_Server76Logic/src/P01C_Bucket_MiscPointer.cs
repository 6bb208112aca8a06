/*
 * Sets the P01C_Bucket_MiscPointer quest index and then runs the P01QuestBase initialization; the
 * class declares no other behavior.
 */
using Server76.Common;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.QuestsContainer;
using Server76.Logic.World.Managers;

public sealed class P01C_Bucket_MiscPointer : P01QuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.P01C_Bucket_MiscPointer;
        base.Init(data);
    }
}
