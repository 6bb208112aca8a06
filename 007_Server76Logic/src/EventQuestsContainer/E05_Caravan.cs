/*
 * Binds the caravan schedule quest to the shared authored-event base by supplying its quest index,
 * its form ID and its checkpoint wave list; everything else about a run is inherited from
 * AuthoredSharedEventQuest.
 */
using System.Collections.Generic;

using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// INN01_CaravanScheduleQuest: caravan event with checkpoint waves running
/// from stage 201 to stage 550.
/// </summary>
public sealed class E05_Caravan : AuthoredSharedEventQuest
{
    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.INN01_CaravanScheduleQuest;

    protected override uint GenericQuestFormId => 5638931u;

    /// <summary>
    /// Each entry gives a stage, a second stage value, a flag (false in every entry here) and the
    /// names of that checkpoint's groups. The 410 and 480 entries use 0 as their second stage and
    /// fall inside the 400–450 checkpoint.
    /// </summary>
    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new(201, 250, false,
            "Checkpoint01_LeftSniper", "Checkpoint01_RightSnipers",
            "Checkpoint01_ShortRange", "Checkpoint01_Flank"),
        new(301, 305, false, "Checkpoint02"),
        new(400, 450, false,
            "Checkpoint03_Back", "Checkpoint03_Mid",
            "Checkpoint03_BossMinions", "Checkpoint 03 - CaptainBoss"),
        new(410, 0, false, "Checkpoint03_Building"),
        new(480, 0, false, "Checkpoint03_Dogs"),
        new(525, 550, false,
            "Checkpoint04_FrontSniper", "Checkpoint04_BackSnipers",
            "Checkpoint04_ShortRange", "Checkpoint04_Explosive"),
    ];
}
