using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Registers this class for the REObjectNode story node under FormId, with
/// LocationCellTolerance = 3.
/// </summary>
[StoryManagerQuestNode("REObjectNode", FormId, LocationCellTolerance = 3)]
public sealed class RE_ObjectCMB05 : StoryTellerQuestBase
{
    public const uint FormId = 2908385;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectCMB05;
        base.Init(eventData);
    }
}
