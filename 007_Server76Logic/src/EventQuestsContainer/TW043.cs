using System.Collections.Generic;

using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// TW043_TheShepherdsOfPileup: shared event with two waves; clearing them
/// moves the event to stages 60 and 170.
/// </summary>
public sealed class TW043 : AuthoredSharedEventQuest
{
    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.TW043_TheShepherdsOfPileup;

    protected override uint GenericQuestFormId => 369219u;

    /// <summary>
    /// The wave starting at 40 leads to 60 when cleared. The wave starting at 150 leads to 170.
    /// </summary>
    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new(40, 60, false, "Wave 1"),
        new(150, 170, false, "Wave 2"),
    ];
}
