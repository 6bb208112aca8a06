/*
 * Configures one vault mission through overrides: five zone plans, fixed marker and scene IDs, and
 * a quest identity set during Init.
 */
using Server76.Logic.Common.FormIDRemapper;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class V96_2 : V96MissionBase
{
    /// <summary>
    /// Mainframe, the last plan, passes no fourth argument, unlike the others.
    /// </summary>
    private static readonly ZonePlan[] ZonePlans =
    {
        new("Atrium", 22, 21, 0x00BE),
        new("Research", 191, 250, 0x0122),
        new("Cryo", 291, 600, 0x0186),
        new("Engineering", 391, 620, 0x01EA),
        new("Mainframe", 491, 562),
    };

    private static readonly uint[] WingMarkers = [163u];

    protected override IReadOnlyList<ZonePlan> Plans => ZonePlans;

    protected override uint InstanceEnableMarkerRefType => 4323341u;

    protected override uint DefaultBriefingScene => 4331293u;

    /// <summary>
    /// Before the fight no enemy marker aliases apply; afterwards the single-entry array holding
    /// 163 is returned.
    /// </summary>
    protected override IReadOnlyList<uint> EnemyMarkerAliases(bool preFight) =>
        preFight ? Array.Empty<uint>() : WingMarkers;

    public override void Init()
    {
        // Both quest values are assigned before base.Init() so they are already set when it runs.
        questIndex = FormIndexLists.Quests.QUEST_FALLOUT_FACTIONS_04;
        questFormID = 4323327u;
        base.Init();
    }
}
