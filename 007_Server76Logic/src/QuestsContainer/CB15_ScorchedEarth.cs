using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Story quest for "Scorched Earth". Its story stages are authorized by the
/// paired event quest of the same quest index.
/// </summary>
public sealed class CB15_ScorchedEarth : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // QuestIndex is assigned before base.Init runs, so it is already set during base
        // initialization. It uses the same index that Event looks up, which pairs this quest with
        // its event quest.
        QuestIndex = FormIndexLists.Quests.QuestCB15;
        // The base call comes last, after this quest's own field is in place.
        base.Init(eventData);
    }

    /// <summary>The active event quest paired with this story quest; null when
    /// no such event quest is running.</summary>
    private EventQuestsContainer.CB15_ScorchedEarth? Event =>
        Story?.World.QuestManager.ActiveEventQuests.TryGetValue(FormIndexLists.Quests.QuestCB15, out var q) == true
            ? q as EventQuestsContainer.CB15_ScorchedEarth
            : null;

    /// <summary>A stage can be entered only once, and only when the paired
    /// event quest authorizes it.</summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && Event?.Authorizes(stage) == true;

    /// <summary>This quest grants its own rewards.</summary>
    internal override bool GrantsOwnRewards => true;

    /// <summary>Every alias event is accepted.</summary>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind,
        uint actorEntityId, uint targetEntityId) => true;
}
