/*
 * Ties this quest to the story manager's REObjectNode under FormId. Init records the quest's
 * remapped index before calling the base initializer with the event data.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.Responders;

/// <summary>
/// No LocationCellTolerance is given here, so the attribute's default applies.
/// </summary>
[StoryManagerQuestNode("REObjectNode", FormId)]
public sealed class RE_ObjectMP07 : StoryTellerQuestBase
{
    public const uint FormId = 3533838;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.RE_ObjectMP07;
        base.Init(eventData);
    }
}
