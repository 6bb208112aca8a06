/*
 * Gives the shared MTR04_ActivityBase behaviour the Dross quest index, setting it before base
 * initialization runs.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR04_Dross : MTR04_ActivityBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MTR04_Dross;
        base.Init(eventData);
    }
}
