/*
 * Ties a story quest to the active event quest under the same index. A stage can be entered only
 * once, and only when that event authorizes it. The quest grants its own rewards, never auto-fills
 * alias 83, and reports every alias event as handled, whatever its arguments.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E01B_Encryptid : StoryTellerQuestBase
{
    /// <summary>
    /// QuestIndex is set first, so it holds this quest's index when base.Init runs.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._0453;
        base.Init(eventData);
    }

    /// <summary>The QuestTriggers-fired QST2 enrollment for this quest.</summary>
    private EventQuestsContainer.E01B_Encryptid Event
        => Story?.World.QuestManager.ActiveEventQuests
                .TryGetValue(QuestIndex, out var q) == true
            ? q as EventQuestsContainer.E01B_Encryptid
            : null;

    /// <summary>
    /// False when no matching event is active, including when the stored entry is another type.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && (Event?.Authorizes(stage) ?? false);

    internal override bool GrantsOwnRewards => true;

    internal override bool CanAutoFillStoryAlias(uint aliasId)
        => aliasId != 83;

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        => true;
}
