/*
 * Handles a reactor core quest that starts at stage 10. Activating a core slot alias while holding
 * an ignition core removes one core and sets the stage read from a script property on the alias's
 * forced reference. Pressing the power button once stage 60 is recorded completes objective 50 and
 * sets the stage whose text mentions the attacks beginning. Stage 60 moves on to 70, and stage 255
 * completes the quest.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR07_Earth : MTRQuestBase
{
    protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR07_Earth;

    public override void Init(StoryManagerEventData eventData)
    {
        base.Init(eventData);
        startStage = 10;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && (Story.Plan.AliasName(aliasId).Contains("CoreSlot",
            System.StringComparison.OrdinalIgnoreCase)
            || aliasId == Story.AliasNamed("MTR07_EarthPowerButton"));

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "activated" || actorEntityId != Story.OwningPlayer)
        {
            return false;
        }
        if (Story.Plan.AliasName(aliasId).Contains("CoreSlot", System.StringComparison.OrdinalIgnoreCase))
        {
            uint core = Story.BoundForm("IgnitionReactorCore01");
            if (ItemCount(core) == 0)
            {
                // Without a core, the activation is consumed and the stage does not change.
                return true;
            }
            ushort targetStage = ActivationStage(aliasId);
            if (targetStage == 0)
            {
                // This returns before removal, so the core is kept when the slot has no stage.
                return false;
            }
            Story.World.Inventories.RemoveSome(Story.OwningPlayer, core, 1, false);
            SetStage(targetStage);
            return true;
        }
        if (aliasId == Story.AliasNamed("MTR07_EarthPowerButton") && Story.HasStage(60))
        {
            Story.CompleteObjective(50);
            // The stage is found by its text rather than by a fixed number.
            SetStage(Story.StageMentioning("Attacks Begin"));
            return true;
        }
        return false;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 60)
        {
            SetStage(70);
        }
        else if (stage == 255)
        {
            Story.CompleteQuest();
        }
    }

    private ushort ActivationStage(uint aliasId)
    {
        // The lookup follows the alias to its forced reference and then to that reference's
        // scripts, taking the first QuestStageToSet property across all of them. Any missing link
        // gives 0.
        uint forced = Story.Definition.RefAliases.FirstOrDefault(alias => alias.Id == aliasId)?.ForcedReference ?? 0;
        var terminal = forced != 0 ? Story.World.DataService.Get<REFR>(forced) : null;
        int stage = terminal?.Virtualmachineadapter?.Scripts?
            .SelectMany(script => script.Properties ?? [])
            .FirstOrDefault(value => string.Equals(value.Propertyname, "QuestStageToSet",
                System.StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;
        // This uses the same 1..65535 range rule as the other quests, and anything outside it
        // gives 0.
        return stage is > 0 and <= ushort.MaxValue ? (ushort)stage : (ushort)0;
    }
}
