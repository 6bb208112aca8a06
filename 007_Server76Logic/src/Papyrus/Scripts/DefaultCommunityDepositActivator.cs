/*
 * Each of the three Run overloads finds an actor and hands it to Deposit: from the session's
 * ActiveActor, as a direct argument, or from the object's InteractingActor. Deposit consumes the
 * object's IsActivated flag and reads the item properties. It then compares the player's held
 * count with the requirement and, if enough is held, removes the required items and adds the
 * reward through worldStateService.Inventories. Show queues message boxes on the actor's session
 * for both the shortage and the success outcome.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Communal-project deposit logic. Each activation takes the required number
    /// of RequiredItem from the player and gives one RewardItem in return; a
    /// message is shown when the player holds too few items.
    /// </summary>
    public class DefaultCommunityDepositActivator : ScriptBase
    {
        public DefaultCommunityDepositActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Deposit(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Deposit(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Deposit(tesObject?.InteractingActor, tesObject);
        }

        private void Deposit(Actor actor, TesObject deposit)
        {
            if (actor?.Session == null || deposit == null || !deposit.IsActivated)
            {
                return;
            }

            // The flag is cleared before any property or count check, so a misconfigured or failed
            // attempt still uses up the activation. Later calls return early until the flag is set
            // again.
            deposit.IsActivated = false;

            uint requiredItem = GetObjectProperty("RequiredItem");
            uint rewardItem = GetObjectProperty("RewardItem");
            // NumRequired defaults to 1. Math.Max runs before the uint cast, so -3 becomes 0 and
            // the check below returns instead of wrapping to a huge count.
            uint required = (uint)Math.Max(0, GetIntProperty("NumRequired", 1));
            if (requiredItem == 0 || rewardItem == 0 || required == 0)
            {
                return;
            }

            // No inventory or no stack counts as 0 held. Example: NumRequired 5 with 3 held fails
            // 3 < 5, so only the shortage message is shown and nothing is removed.
            uint held = actor.Inventory?.GetItem(requiredItem)?.Count ?? 0;
            if (held < required)
            {
                Show(actor, GetObjectProperty("NotEnoughItemsMessage"));
                Logging.Write(LogLevel.DevDiagnostic, "DefaultCommunityDepositActivator: player {0} lacks {1} x{2}",
                    TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(requiredItem), required);
                return;
            }

            // The reward is always a single RewardItem, whatever the required count.
            worldStateService.Inventories.RemoveSome(actor.EntityId, requiredItem, required, true);
            worldStateService.Inventories.AddItem(actor.EntityId, rewardItem, 1, -2, true, ItemTransferReason.Reward, false, false, null, false, true, true, false, false, false);
            Show(actor, GetObjectProperty("ConfirmationMessage"));
            Logging.Write(LogLevel.DevDiagnostic, "DefaultCommunityDepositActivator: player {0} donated {1} x{2}, reward {3}",
                TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(requiredItem), required, TypeHelpers.ToHex(rewardItem));
        }

        private void Show(Actor actor, uint message)
        {
            // A message property left at 0 queues nothing.
            if (message != 0)
            {
                worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
                {
                    item.MessageFormID = message;
                }));
            }
        }

        public override void Dispose()
        {
        }
    }
}
