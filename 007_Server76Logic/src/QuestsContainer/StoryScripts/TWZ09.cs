using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer.StoryScripts;

/// <summary>
/// Story quest TWZ09: watches for its altar alias being activated.
/// </summary>
sealed public class TWZ09 : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // QuestIndex is assigned before base.Init runs; keep this order if base.Init reads it.
        QuestIndex = (FormIDRemapper.FormIndexLists.Quests)192;
        base.Init(eventData);
    }

    /// <summary>
    /// Only "activated" events (case ignored) on the altar alias are watched; every other kind or
    /// alias is left to other handlers.
    /// </summary>
    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase)
           && IsFan(aliasId);

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind,
        uint actorEntityId, uint targetEntityId)
    {
        if (!string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase)
            || !IsFan(aliasId))
            return false;
        // Returning true reports the event as handled by this quest.
        return true;
    }

    /// <summary>
    /// Recognize the altar alias by the script bound to it, not by a hardcoded alias number.
    /// </summary>
    private bool IsFan(uint aliasId)
    {
        // Before a story is attached, no alias matches, so nothing is watched or handled.
        var story = Story;
        return story != null &&
               story.Plan.AliasScriptsFor(aliasId).Any(script =>
                   script.Name?.Contains("FanScript", StringComparison.OrdinalIgnoreCase) == true);
    }
}
