/*
 * Sets the RE_ObjectJM01 quest index and runs base initialization; the quest has no behavior of
 * its own.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Attaches the quest to the REObjectNode story-manager node under form 3262232, the same value as
/// FormId.
/// </summary>
[StoryManagerQuestNode("REObjectNode", 3262232)]
public sealed class RE_ObjectJM01 : StoryTellerQuestBase
{
    public const uint FormId = 3262232;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectJM01;
        base.Init(eventData);
    }
}
