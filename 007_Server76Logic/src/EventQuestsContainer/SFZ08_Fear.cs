using System.Collections.Generic;

using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// SFZ08_FearQuest: shared event with three waves; clearing each wave moves
/// the event to stages 120, 220 and 320.
/// </summary>
public sealed class SFZ08_Fear : AuthoredSharedEventQuest
{
    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.SFZ08_FearQuest;

    protected override uint GenericQuestFormId => 2579397u;

    /// <summary>
    /// In each wave entry the first stage spawns the wave and the second is set once it is cleared:
    /// 110→120, 210→220, 310→320.
    /// </summary>
    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new(110, 120, false, "Wave 01"),
        new(210, 220, false, "Wave 02"),
        new(310, 320, false, "Wave 03"),
    ];
}
