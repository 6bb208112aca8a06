/*
 * Drives a quest from story events. Picking up or crafting a precursor item listed in a script
 * array property fills an inventory alias and sets a stage. Activating or depositing at an alias
 * that carries a drop-trigger script uses up one owned precursor and sets that script's stage.
 * Stage handlers then chain forward to completion. The scenes at stages 5 and 100 set the next
 * stage when they are queued, and the stage is set directly when queueing fails.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR01_Flame_CUT_FlaggedToNotExport : MTRQuestBase
{
    protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR01_Flame_CUT_FlaggedToNotExport;

    /// <summary>
    /// This is re-read on every access. A missing script, property or array gives an empty list, so
    /// the code below then matches nothing.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<VMAD.ScriptpropertiesStruct> PrecursorRows =>
        Property(ScriptContaining("MTR01_MainQuestScript"), "PrecursorData")?.Data?.ScriptArray ?? [];

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 5)
        {
            // If the scene queues, its callback reaches stage 10. If it cannot be queued, stage 10
            // is set at once.
            if (!Story.TryQueueSimpleScene("StartUp", Story.AliasNamed("TargetForge"), 8, () => SetStage(10)))
            {
                SetStage(10);
            }
        }
        else if (stage == 8)
        {
            SetStage(10);
        }
        else if (stage is 11 or 12)
        {
            SetStage(20);
        }
        else if (stage is 30 or 40)
        {
            // Stage 50 needs both 30 and 40 recorded, so whichever of the two arrives second
            // triggers it.
            if (Story.HasStage(30) && Story.HasStage(40))
            {
                SetStage(50);
            }
        }
        else if (stage == 100)
        {
            if (!Story.TryQueueSimpleScene("WrapUp", Story.AliasNamed("TargetForge"), 110))
            {
                SetStage(110);
            }
        }
        else if (stage == 110)
        {
            Story.CompleteQuest();
        }
    }

    /// <summary>
    /// The base form is used when it is non-zero, and the reference id otherwise.
    /// </summary>
    internal override bool HandleStoryItemPickedUp(World.Classes.Actor actor, uint itemRefId, uint itemBaseFormId) =>
        HandlePrecursor(itemBaseFormId != 0 ? itemBaseFormId : itemRefId);

    internal override bool HandleStoryItemCrafted(World.Classes.Actor actor, uint itemFormId) =>
        HandlePrecursor(itemFormId);

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind is "activated" or "deposited" && DropStageForAlias(aliasId) != 0;

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (actorEntityId != Story.OwningPlayer || kind is not ("activated" or "deposited"))
        {
            return false;
        }

        ushort targetStage = DropStageForAlias(aliasId);
        if (targetStage == 0)
        {
            return false;
        }

        // Drop stage 30 draws from the first precursor row, and any other drop stage draws from
        // the second. Skip/Take yields no row when the array is too short.
        int first = targetStage == 30 ? 0 : 1;
        System.Collections.Generic.List<uint> owned = PrecursorRows
            .Skip(first)
            .Take(1)
            .SelectMany(row => new[] { RowForm(row, "Precursor01"), RowForm(row, "Precursor02") })
            .Where(form => form != 0 && ItemCount(form) != 0)
            .ToList();
        // The event still counts as handled when the player holds neither precursor, but nothing
        // is removed and no stage is set.
        if (owned.Count == 0)
        {
            return true;
        }

        // Only one item is removed, and Precursor01 is chosen before Precursor02.
        Story.World.Inventories.RemoveSome(Story.OwningPlayer, owned[0], 1, false);
        SetStage(targetStage);
        return true;
    }

    internal override bool TryDeferStoryCompletion(ushort stage) => stage == 100;

    private bool HandlePrecursor(uint form)
    {
        for (int row = 0; row < PrecursorRows.Count; row++)
        {
            var script = PrecursorRows[row];
            if (form == RowForm(script, "Precursor01"))
            {
                // Row 0 maps to the A aliases and stages 11/12, and every later row maps to the B
                // aliases and stages 21/22. For example, Precursor02 from row 1 gives
                // PrecursorBOption02 and stage 22.
                FillInventoryAlias(row == 0 ? "PrecursorAOption01" : "PrecursorBOption01", form);
                return SetStage((ushort)(row == 0 ? 11 : 21));
            }
            if (form == RowForm(script, "Precursor02"))
            {
                FillInventoryAlias(row == 0 ? "PrecursorAOption02" : "PrecursorBOption02", form);
                return SetStage((ushort)(row == 0 ? 12 : 22));
            }
        }
        return false;
    }

    private ushort DropStageForAlias(uint aliasId)
    {
        var script = Story.Definition.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(value => value.Source == VMAD.ScriptSource.Object
                && value.AttachedAliasId == aliasId
                && (value.Scriptname?.Contains("DropTrigger", System.StringComparison.OrdinalIgnoreCase) ?? false));
        int stage = Property(script, "iStageToSet")?.Data?.Int32Data ?? 0;
        // A missing property or a value outside 1..65535 gives 0, which callers treat as no drop
        // stage.
        return stage is > 0 and <= ushort.MaxValue ? (ushort)stage : (ushort)0;
    }
}
