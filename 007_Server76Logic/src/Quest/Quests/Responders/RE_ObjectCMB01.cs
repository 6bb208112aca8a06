using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Registers this class for the REObjectNode story node under FormId, with
/// LocationCellTolerance = 2.
/// </summary>
[StoryManagerQuestNode("REObjectNode", FormId, LocationCellTolerance = 2)]
public sealed class RE_ObjectCMB01 : StoryTellerQuestBase
{
    public const uint FormId = 3730203;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectCMB01;
        base.Init(eventData);
    }
}
