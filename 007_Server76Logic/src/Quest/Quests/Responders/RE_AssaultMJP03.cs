/*
 * A story-teller quest whose only behavior is setting the RE_AssaultMJP03 quest index before base
 * initialization.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Attaches the quest to the REAssaultNode story-manager node under form 3898669, the same value
/// exposed as FormId.
/// </summary>
[StoryManagerQuestNode("REAssaultNode", 3898669)]
public sealed class RE_AssaultMJP03 : StoryTellerQuestBase
{
    public const uint FormId = 3898669;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_AssaultMJP03;
        base.Init(eventData);
    }
}
