/*
 * Runs the robot-part collection daily. After stage 200, each pickup checks the ItemsNeeded rows
 * of D01C_StingsAndThingsScript and sets a row's stage when the player holds its item. Stages 10
 * through 50 complete objectives 300 through 700, and when all five exist stage 800 is set.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of D01C_StingsAndThingsScript. Robot-part inventory thresholds map to the script's stages 10-50.</summary>
public sealed class D01C_StingsAndThings : AuthoredDailyQuestBase
{
    /// <summary>
    /// Keys are the collection stages and values are the objectives they complete. The key set also
    /// serves as the completion check for stage 800.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, short> Objectives = new Dictionary<ushort, short>
    {
        [10] = 300, [20] = 400, [30] = 500, [40] = 600, [50] = 700
    };

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.D01C_StingsAndThings;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100) FillNamed("LeaderTreadly");
        if (stage == 200) UpdateParts();
        if (Objectives.TryGetValue(stage, out short objective))
        {
            Story.CompleteObjective(objective);
            if (Objectives.Keys.All(Story.HasStage)) Set(800);
        }
    }

    internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId) => UpdateParts();

    private bool UpdateParts()
    {
        // Pickups before stage 200 change nothing.
        if (!Story.HasStage(200)) return false;
        bool advanced = false;
        var rows = Property(Script("D01C_StingsAndThingsScript"), "ItemsNeeded")?.Data.ScriptArray ?? [];
        foreach (var row in rows)
        {
            int stage = RowInt(row, "stage");
            uint form = RowForm(row, "item");
            // Stages outside 1 to 65535 are skipped so the ushort cast cannot wrap. Holding one of
            // the item is enough.
            if (stage is > 0 and <= 65535 && Count(form) > 0) advanced |= Set((ushort)stage);
        }
        return advanced;
    }
}
