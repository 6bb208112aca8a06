/*
 * A story-teller quest limited to setting the RE_ObjectJM02 quest index before base
 * initialization.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Ties the quest to the REObjectNode node with form 3185075, matching the FormId constant below.
/// </summary>
[StoryManagerQuestNode("REObjectNode", 3185075)]
public sealed class RE_ObjectJM02 : StoryTellerQuestBase
{
    public const uint FormId = 3185075;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectJM02;
        base.Init(eventData);
    }
}
