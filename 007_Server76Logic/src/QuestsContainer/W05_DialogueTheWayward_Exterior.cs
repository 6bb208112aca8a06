/*
 * Tries to fill the ExtSign alias from plan data when the story starts, and writes a diagnostic
 * log line when the alias exists but cannot be filled.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class W05_DialogueTheWayward_Exterior : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.W05_DialogueTheWayward_Exterior;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        var aliasId = Story.AliasNamed("ExtSign");
        // An alias name the quest does not define is skipped quietly; only a failed fill is
        // logged.
        if (aliasId == uint.MaxValue || Story.TryFillAliasFromPlan(aliasId))
            return;

        Logging.Write(LogLevel.Diagnostic,
            "W05_DialogueTheWayward_Exterior: unable to resolve ExtSign from its location/ref-type alias data.");
    }
}
