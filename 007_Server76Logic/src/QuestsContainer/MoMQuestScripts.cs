/*
 * Story-teller classes for the master quest and the item manager, each setting its quest index in
 * Init before calling base Init. On start the item manager fills its player and holding-container
 * aliases and sets the initialized actor value. It then mirrors each listed item's equipped state
 * into an actor value, reading its own "MoMEquippableItemList" struct array with the static row
 * helpers of MoMQuestBase.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MoMMaster : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        // Set before base.Init is called, so that call already sees this index.
        QuestIndex = FormIndexLists.Quests.MoMMaster;
        base.Init(eventData);
    }
}

public sealed class MoMItemManager : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MoMItemManager;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        uint alias = Story.AliasNamed("ActivePlayer");
        if (alias != uint.MaxValue && Story.OwnerActor != null)
            Story.FillAlias(alias, Story.OwnerActor.EntityId, 0, 0);
        uint container = Story.AliasNamed("MoMHoldingContainer");
        if (container != uint.MaxValue)
            Story.TryFillAliasFromPlan(container);

        SetActorValue(Story.BoundForm("MoMInitialized"), 1);
        // Every listed item's value is set at start to 1 if equipped and 0 otherwise, so the
        // values match the current gear.
        foreach (var (item, actorValue) in EquippableItems())
            SetActorValue(actorValue, Story.OwnerActor?.Inventory?.IsItemEquipped(item) == true ? 1 : 0);
    }

    internal override bool HandleStoryItemEquipped(World.Classes.Actor actor, uint itemFormId) =>
        UpdateEquippedState(itemFormId, 1);

    internal override bool HandleStoryItemUnequipped(World.Classes.Actor actor, uint itemFormId) =>
        UpdateEquippedState(itemFormId, 0);

    private bool UpdateEquippedState(uint itemFormId, float value)
    {
        // An unlisted item yields the default tuple of zeros, so the method returns false and the
        // event is reported as not handled.
        var row = EquippableItems().FirstOrDefault(item => item.ItemForm == itemFormId);
        if (row.ItemForm == 0 || row.ActorValue == 0)
            return false;
        SetActorValue(row.ActorValue, value);
        return true;
    }

    /// <summary>
    /// Rows missing either form are skipped, and the list is read again from the definition on
    /// every call.
    /// </summary>
    private IEnumerable<(uint ItemForm, uint ActorValue)> EquippableItems()
    {
        foreach (var row in MoMQuestBase.StructRows(Story.Definition, "MoMEquippableItemList"))
        {
            uint item = MoMQuestBase.RowForm(row, "MoMEquippableBaseObject");
            uint actorValue = MoMQuestBase.RowForm(row, "MoMEquippableCheckpointValue");
            if (item != 0 && actorValue != 0)
                yield return (item, actorValue);
        }
    }

    /// <summary>
    /// Same rule as the base version: it does nothing for a zero actor value or a missing owner,
    /// and any nonzero value sets the flag.
    /// </summary>
    private void SetActorValue(uint actorValue, float value)
    {
        if (actorValue != 0 && Story.OwnerActor != null)
            Story.OwnerActor.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)value);
    }
}
