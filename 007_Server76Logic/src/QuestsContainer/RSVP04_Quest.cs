/*
 * Hands out five patrol holotapes for the SQ_RSVP04 story as its stages advance. Parts 1 and 5 go
 * straight to the owner, while parts 2 to 4 are put into privately placed container aliases. Stage
 * 1 moves on to 500, 5500 moves on to 9000, and each x800 stage moves on to the matching x900.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;
namespace Server76.Logic.QuestsContainer;

/// <summary>
/// SQ_RSVP04: patrol holotapes handed to the player or placed in station
/// containers.
/// </summary>
public sealed class RSVP04_Quest : RespondersQuestBase
{
    protected override FormIndexLists.Quests RespondersQuestIndex => FormIndexLists.Quests.SQ_RSVP04;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
    }

    /// <summary>
    /// Returns false for every stage without doing any work.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage) => false;

    // Held dropbox aliases never self-fill; everything else follows plans.
    internal override bool CanAutoFillStoryAlias(uint aliasId) =>
        aliasId != Story!.AliasNamed("Container_02") &&
        aliasId != Story.AliasNamed("Container_03") &&
        aliasId != Story.AliasNamed("Container_CharlieStation");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 1: SetStage(500); break;
            case 1000: Give("pRSVP04_Holotape_Patrol_Part1"); break;
            case 2000: PutIn("Container_02", "pRSVP04_Holotape_Patrol_Part2"); break;
            // The Beta Station corpse alias is filled before its container receives part 3.
            case 3000: Fill("Corpse_BetaStation"); PutIn("Container_03", "pRSVP04_Holotape_Patrol_Part3"); break;
            case 4000: PutIn("Container_CharlieStation", "pRSVP04_Holotape_Patrol_Part4"); break;
            case 5100: Give("pRSVP04_Holotape_Patrol_Part5"); break;
            case 5500: SetStage(9000); break;
            case 1800: SetStage(1900); break;
            case 2800: SetStage(2900); break;
            case 3800: SetStage(3900); break;
            case 4800: SetStage(4900); break;
        }
    }

    private void Give(string binding)
    {
        uint form = Story!.BoundForm(binding);
        // The pattern "is not > 0" also holds when there is no owner actor or no stack, so the
        // item is added unless the owner already holds at least one. A form of 0 means the binding
        // is unset, and nothing is added.
        if (form != 0 && Story.OwnerActor?.Inventory.GetItem(form)?.Count is not > 0)
            Story.World.Inventories.AddItem(Story.OwningPlayer, form, 1, -2, true,
                Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter);
    }

    private void PutIn(string containerAliasName, string binding)
    {
        uint item = Story!.BoundForm(binding);
        uint alias = Story.AliasNamed(containerAliasName);
        // Stops when the item is unbound, when the container alias name does not resolve, or when
        // the private placed alias cannot be created.
        if (item == 0 || alias == uint.MaxValue ||
            !Story.TryCreatePrivatePlacedAlias(alias)) return;
        uint container = Story.GetAliasEntityId(alias);
        // An entity id of 0 or uint.MaxValue means the alias has no usable container reference.
        if (container == 0 || container == uint.MaxValue) return;
        // The container inventory is set up, with the owner actor passed in, before it is read on
        // the next line.
        Story.World.Inventories.CreateContainer(container, false, Story.OwnerActor);
        if (Story.World.Inventories.GetInventory(container).GetItem(item)?.Count is > 0) return;  // already held / taken
        Story.World.Inventories.AddItem(container, item, 1, -2, true,
            Data.Snapshots.Structs.ItemTransferReason.CONAD_Encounter);
    }

    private void Fill(string aliasName)
    {
        uint alias = Story!.AliasNamed(aliasName);
        if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
    }
}
