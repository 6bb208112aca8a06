/*
 * Holds three W05 dailies. Foundation01 picks a random Maguffin row at stage 200, fills the
 * Maguffin alias, and sets stage 400 when that item is picked up. R01 counts recovered tech
 * through stage history and crafted repairs through a field. Either path sets stage 400 once it
 * reaches three. R02 maps its end stages to 1000 and 5100 to 9000, and fills aliases along the
 * way.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of W05_Daily_Foundation01_Script. Picking up the selected item sets stage 400, which completes objective 300.</summary>
public sealed class W05_Daily_Foundation01 : AuthoredDailyQuestBase
{
    /// <summary>
    /// Zero until stage 200 picks a row. Pickups are matched against it by reference id or base
    /// form.
    /// </summary>
    private uint selectedItem;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.W05_Daily_Foundation01;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100) FillNamed("Ward");
        if (stage == 200)
        {
            var maguffins = Property(Script("W05_Daily_F01_Script"), "Maguffins")?.Data.ScriptArray ?? [];
            if (maguffins.Count > 0)
            {
                var selected = maguffins[Random.Shared.Next(maguffins.Count)];
                selectedItem = RowForm(selected, "itemRef");
                int stageId = RowInt(selected, "stageID");
                // The selected form is passed as both arguments to FillAlias. A zero itemRef
                // leaves the alias unfilled.
                if (selectedItem != 0) Story.FillAlias(Story.AliasNamed("Maguffin"), selectedItem, selectedItem);
                // Row stages are set only within 1 to 65535, the ushort range.
                if (stageId is > 0 and <= 65535) Set((ushort)stageId);
            }
            FillNamed("HideoutMarker", "Thief");
            // A coin flip picks the encounter. The Raider branch also sets stage 50.
            bool raider = Random.Shared.Next(2) == 0;
            if (raider) Set(50);
            Story.StartEncounterWave(raider ? "Raider" : "Blood Eagles");
        }
        if (stage == 400) Story.CompleteObjective(300);
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
    {
        if (selectedItem != 0 && (itemRefId == selectedItem || itemBaseFormId == selectedItem)) return Set(400);
        return false;
    }
}

/// <summary>Port of W05_Daily_R01_Script: Wren reveals up to three technology objects and needs three repairs.</summary>
public sealed class W05_Daily_R01 : AuthoredDailyQuestBase
{
    /// <summary>
    /// Highest count of stages 220 to 227 seen in stage history.
    /// </summary>
    private int recovered;
    /// <summary>
    /// Counts crafted tech items on its own, apart from recovered, though both write TechCount.
    /// </summary>
    private int repaired;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.W05_Daily_R01;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 10) Set(100);
        if (stage == 100) FillNamed("Wren");
        // Passes the sixteen values 4 through 19 to Fill.
        if (stage == 200) Fill(Enumerable.Range(4, 16).Select(value => (uint)value).ToArray());
        if (stage is >= 220 and <= 227)
        {
            // Each find stage gets its repair stage: 220 becomes 230 and 227 becomes 237.
            ushort repairStage = (ushort)(230 + stage - 220);
            Set(repairStage);
            // Math.Max keeps the shown count from going down.
            recovered = Math.Max(recovered, Story.StageHistory.Count(value => value is >= 220 and <= 227));
            SetText("TechCount", recovered);
            if (recovered >= 3) Set(250);
        }
        // Any stage from 240 to 247 in history sends the quest to 300, and none sends it to 400.
        if (stage == 250) Set(Story.StageHistory.Any(value => value is >= 240 and <= 247) ? (ushort)300 : (ushort)400);
    }

    internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
    {
        if (itemFormId != BoundForm("W05_Daily_R01_Tech") && itemFormId != BoundForm("W05_Daily_R01_BrokenTechRepaired")) return false;
        repaired++;
        SetText("TechCount", repaired);
        // Stage 400 is set only from the third matching craft onward, and the result is Set's
        // return value.
        return repaired >= 3 && Set(400);
    }
}

/// <summary>Port of W05_DailyQuest_R02_RetirementScript: wave controller and celebration guards.</summary>
public sealed class W05_Daily_R02_Retirement : AuthoredDailyQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.W05_Daily_R02;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 50) FillNamed("Rocksy");
        if (stage == 200) FillNamed("Spawn_Location_Target", "ex-Raider_Target", "Hunter1", "Hunter2");
        // Each of these eight end stages sets 1000.
        if (stage is 1100 or 1200 or 1310 or 1320 or 1330 or 1340 or 1350 or 1360) Set(1000);
        if (stage == 1000) FillNamed("Rocksy_Trigger", "Rocksy");
        if (stage == 5100) Set(9000);
    }
}
