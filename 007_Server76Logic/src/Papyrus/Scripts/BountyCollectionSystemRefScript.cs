/*
 * The three Run overloads get the actor from the session's active actor, the object's interacting
 * actor, or the argument, and all of them call Collect. Collect removes every carried unit of the
 * target item, adds the count to the banked total in the actor value, and pays a reward for each
 * full threshold. It then writes the remainder back, and message properties tell the player
 * whether anything was paid.
 */
using Server76.Common;
namespace Server76.Logic.Papyrus.Scripts;

using System;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

/// <summary>Bounty reward ref. Collects the configured target item, banks progress in an
/// actor value, and pays the reward item once per PayoutThreshold deposits.</summary>
public class BountyCollectionSystemRefScript : AuthoredTriggerScriptBase
{
    public override void Run(AccountSession? session, TesObject? tesObject)
    {
        Collect(session?.ActiveActor);
    }

    public override void Run(TesObject? tesObject)
    {
        Collect(tesObject?.InteractingActor);
    }

    public override void Run(Actor? actor, TesObject? tesObject)
    {
        Collect(actor);
    }

    private void Collect(Actor? actor)
    {
        if (actor?.IsSessionBound != true)
            return;

        var target = GetObjectProperty("ItemToCollect");
        var reward = GetObjectProperty("RewardItem");
        var progressValue = GetObjectProperty("ItemsCollectedActorValue");
        // Both values are clamped to at least 1, so the division below is never by zero and each
        // reward grants at least one item.
        var payout = Math.Max(1, GetIntProperty("PayoutThreshold", 1));
        var rewardAmount = Math.Max(1, GetIntProperty("iRewardAmount", 1));
        if (target == 0)
            return;

        var count = actor.Inventory?.GetItemCount(target) ?? 0;
        if (count == 0)
        {
            ShowMessage(actor, "NoBountyItemDetectedMessage");
            return;
        }

        worldStateService.Inventories.RemoveSome(actor.EntityId, target, count, true);
        // Example: with 3 banked, 4 deposited, PayoutThreshold 5 and iRewardAmount 2, the total is
        // 7. That yields one reward worth 2 items and leaves 2 banked.
        var collected = (int)ActorValue(actor, "ItemsCollectedActorValue") + (int)count;
        var rewards = collected / payout;
        collected -= rewards * payout;
        // With no actor value configured, the remainder is not written back.
        if (progressValue != 0)
            actor.SetActorValue(progressValue, collected, collected != 0, 0f, 0f, 0f, (short)collected);

        // With no reward item configured, the deposited items are still removed and the no-bounty
        // message is shown.
        if (rewards > 0 && reward != 0)
        {
            worldStateService.Inventories.AddItem(actor, reward, rewards * rewardAmount, -2, false,
                Data.Snapshots.Structs.ItemTransferReason.PlacedFromFormList);
            ShowMessage(actor, "ItemsDespositedBountyDispersedMessage");
        }
        else
        {
            ShowMessage(actor, "ItemsDespositedNoBountyDispursedMessage");
        }

        Logging.Write(LogLevel.Trace,
            "BountyCollectionSystemRefScript: player {0} deposited {1}x {2}, paid {3}x {4}, banked {5}",
            TypeHelpers.ToHex(actor.EntityId), count, TypeHelpers.ToHex(target),
            rewards * rewardAmount, TypeHelpers.ToHex(reward), collected);
    }

    public override void Dispose()
    {
    }

    public BountyCollectionSystemRefScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
