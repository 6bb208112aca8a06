/*
 * Sets the quest index before base initialization; on story start it finds the quest record with
 * editor id MTR04_Chow_Master, ignoring case, and starts it as a server-owned quest only if the
 * record is found and its form id resolves to an index.
 */
using System;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR04_Chow : MTR04_ActivityBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MTR04_Chow;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        var master = Story.World.DataService.QueryOne<Server76.Logic.ESM.Signatures.QUST>(quest =>
            string.Equals(quest.EditorId, "MTR04_Chow_Master", StringComparison.OrdinalIgnoreCase));
        if (master != null && Story.World.StoryTellers.TryResolveQuest(master.FormID, out var index))
            Story.World.StoryTellers.StartServerOwnedQuest(index);
    }
}
