/*
 * Hands actor deaths and alias events to the event quest registered under the same QuestIndex in
 * the world's active event quests. Each handler returns false when any link in the lookup chain is
 * null, when no quest is registered, or when the registered quest is of another type. Otherwise it
 * returns the event quest's own result.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// SFM01_Glow_CUT_FlaggedToNotExplort (sfm01_criticalpath) — forwards actor
/// deaths and alias events to the active event quest of the same index.
/// </summary>
public sealed class SFM01_Glow_CUT_FlaggedToNotExplort : StoryTellerQuestBase
{
    public override void Init(World.Managers.StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.sfm01_criticalpath;
        base.Init(eventData);
    }

    internal override bool HandleStoryActorDeath(Actor actor, Actor? attacker) =>
        Story?.World?.QuestManager?.ActiveEventQuests.TryGetValue(QuestIndex,
            out var quest) == true &&
        quest is Server76.Logic.EventQuestsContainer.SFM01_Glow_CUT_FlaggedToNotExplort eventQuest &&
        eventQuest.HandleActorDeath(actor, attacker);

    /// <summary>
    /// The story itself is passed on, while the target entity id is not.
    /// </summary>
    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId) =>
        Story?.World?.QuestManager?.ActiveEventQuests.TryGetValue(QuestIndex,
            out var quest) == true &&
        quest is Server76.Logic.EventQuestsContainer.SFM01_Glow_CUT_FlaggedToNotExplort eventQuest &&
        eventQuest.HandleAliasEvent(Story, aliasId, kind, actorEntityId);
}
