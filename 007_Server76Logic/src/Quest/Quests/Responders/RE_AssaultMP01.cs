/*
 * Ties this quest to the story manager's REAssaultNode. Init records the quest's remapped index,
 * then hands the event data to the shared base setup.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Registers this class for the REAssaultNode story node under FormId.
/// </summary>
[StoryManagerQuestNode("REAssaultNode", FormId)]
public sealed class RE_AssaultMP01 : StoryTellerQuestBase
{
    public const uint FormId = 3533820;

    public override void Init(StoryManagerEventData eventData)
    {
        // Assigned before base.Init, so the index is already set when the base initialization
        // runs.
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_AssaultMP01;
        base.Init(eventData);
    }
}
