/*
 * Holds two Robobrain daily quests. D01A_Tipsy picks a random stage from 200 to 800 out of the
 * SPECIAL array of DailyScript at stage 100. At stage 8000 it completes objective selectedStage /
 * 10 and fills Actor_Robobrain. D01A_Wasted fills its aliases at stage 100 and sets stage 400 when
 * the QO_Potion item is crafted. Stage 400 queues the Complete scene, or calls Set(9000) if that
 * fails.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of D01A_TipsyScript. Robobrain reports one random primaryAV SPECIAL objective.</summary>
public sealed class D01A_Tipsy : AuthoredDailyQuestBase
{
    /// <summary>
    /// Zero means no stage has been picked yet. It also blocks a second pick at a repeated stage
    /// 100.
    /// </summary>
    private ushort selectedStage;

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.D01A_Tipsy;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100 && selectedStage == 0)
        {
            var rows = Property(Script("DailyScript"), "SPECIAL")?.Data.ScriptArray?.Select(row => RowInt(row, "stage")).Where(value => value is >= 200 and <= 800).ToList() ?? [];
            if (rows.Count > 0)
            {
                selectedStage = (ushort)rows[Random.Shared.Next(rows.Count)];
                Set(selectedStage);
            }
        }
        if (stage == 8000 && selectedStage != 0)
        {
            // For example, a selected stage of 300 completes objective 30.
            Story.CompleteObjective((short)(selectedStage / 10));
            FillNamed("Actor_Robobrain");
        }
    }
}

/// <summary>Port of D01A_WastedScript. Crafting the QO_Potion alias item sets stage 400; the completion scene then finishes the quest.</summary>
public sealed class D01A_Wasted : AuthoredDailyQuestBase
{
    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.D01A_Wasted;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100) FillNamed("Actor_Robobrain", "XMarker_BrewingStationObj");
        if (stage == 400 && !Story.TryQueueAuthoredScene("Complete", 9000)) Set(9000);
    }

    internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
    {
        uint potionAlias = Story.AliasNamed("QO_Potion");
        uint activePotion = Story.GetAliasEntityId(potionAlias);
        // Nothing matches until the QO_Potion alias holds an entity. A crafted form matches if it
        // equals that entity or maps back to the same alias.
        if (activePotion != 0 && (itemFormId == activePotion || Story.AliasIdForEntity(itemFormId) == potionAlias)) return Set(400);
        return false;
    }
}
