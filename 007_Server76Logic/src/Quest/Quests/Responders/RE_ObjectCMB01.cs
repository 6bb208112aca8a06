/*
 * A story-teller quest that does nothing beyond setting its RE_ObjectCMB01 quest index before base
 * initialization.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// Binds the quest to the REObjectNode node under form 3730203, matching FormId, with
/// LocationCellTolerance set to 2.
/// </summary>
[StoryManagerQuestNode("REObjectNode", 3730203, LocationCellTolerance = 2)]
public sealed class RE_ObjectCMB01 : StoryTellerQuestBase
{
    public const uint FormId = 3730203;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectCMB01;
        base.Init(eventData);
    }
}
