/*
 * Runs the toxic waste daily quest. Activating each of five dispenser aliases gives the player a
 * D01C_ToxicWaste item and sets that dispenser's stage, 10 through 50. When all five stages exist,
 * stage 300 is set. Activating the collector after that removes every listed waste form from the
 * player and sets stage 1000. Only activations by the owning player are handled.
 */
using Server76.Logic.Common.FormIDRemapper;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>Port of D01C_OperationTidyScript. Waste pickups set stages 10-50; once stage 300 is reached, activating the
/// collector removes the waste items and completes the quest.</summary>
public sealed class D01C_OperationTidy : AuthoredDailyQuestBase
{
    /// <summary>
    /// Index i here belongs to the dispenser at index i of WasteAliases.
    /// </summary>
    private static readonly ushort[] CollectionStages = [10, 20, 30, 40, 50];

    public override void Init(StoryManagerEventData data)
    {
        QuestIndex = FormIndexLists.Quests.D01C_OperationTidy;
        base.Init(data);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 100) FillNamed("LeaderPompy");
        if (stage == 200) FillNamed("ToxicWasteDispenser01", "ToxicWasteDispenser02", "ToxicWasteDispenser03", "ToxicWasteDispenser04", "ToxicWasteDispenser05", "WasteCollector");
        // Any collection stage re-checks all five, so 300 follows the last one in any order.
        if (CollectionStages.Contains(stage) && CollectionStages.All(Story.HasStage)) Set(300);
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && (WasteAliases().Contains(aliasId) || aliasId == Story.AliasNamed("WasteCollector"));

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer) return false;
        int wasteIndex = WasteAliases().IndexOf(aliasId);
        if (wasteIndex >= 0)
        {
            // A dispenser already used is reported as handled without giving another item.
            if (Story.HasStage(CollectionStages[wasteIndex])) return true;
            List<uint> form = Property(Script("D01C_OperationTidyScript"), "D01C_ToxicWaste")?.Data.ObjectDataArray?.Select(value => value.FormID).Where(value => value != 0).ToList() ?? [];
            // With fewer waste forms than dispensers, later dispensers reuse the last form. With
            // three forms, index 4 gives form[2].
            if (form.Count > 0) Give(form[Math.Min(wasteIndex, form.Count - 1)], 1);
            Set(CollectionStages[wasteIndex]);
            return true;
        }
        if (aliasId == Story.AliasNamed("WasteCollector") && Story.HasStage(300))
        {
            // Removes the player's whole held count of each distinct waste form, skipping forms
            // with none.
            foreach (uint wasteForm in Property(Script("D01C_OperationTidyScript"), "D01C_ToxicWaste")?.Data.ObjectDataArray?.Select(value => value.FormID).Distinct() ?? [])
            {
                uint count = Count(wasteForm);
                if (count > 0) Story.World.Inventories.RemoveSome(Story.OwningPlayer, wasteForm, count, false);
            }
            Set(1000);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The order of names must match CollectionStages.
    /// </summary>
    private List<uint> WasteAliases() => new[] { "ToxicWasteDispenser01", "ToxicWasteDispenser02", "ToxicWasteDispenser03", "ToxicWasteDispenser04", "ToxicWasteDispenser05" }.Select(Story.AliasNamed).ToList();
}
