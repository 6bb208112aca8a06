/*
 * Gates story stages on the matching active event quest. A stage may be entered once, and only
 * with the event's approval. Stage objectives and alias events are accepted without any work here.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E01F_Fasnacht : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._5065;
        base.Init(eventData);
    }

    /// <summary>
    /// Looks up the literal index that Init also assigns to QuestIndex, so the two must stay the
    /// same.
    /// </summary>
    private EventQuestsContainer.E01F_Fasnacht Event
        => Story?.World.QuestManager.ActiveEventQuests
                .TryGetValue(FormIndexLists.Quests._5065, out var q) == true
            ? q as EventQuestsContainer.E01F_Fasnacht
            : null;

    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && (Event?.Authorizes(stage) ?? false);

    internal override bool GrantsOwnRewards => true;
    /// <summary>
    /// Returns true for every stage without applying anything in this class.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage) => true;

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        => true;
}
