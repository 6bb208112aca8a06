/*
 * Handles the server side of player container actions: caps trades with vendors, world pickups,
 * moves between containers, junk scrapping into storage, and death loot bags. Vendor trades first
 * let HandleVendorInteraction claim the message. Otherwise the stack and count are checked, the
 * items go through TransferItem, and caps are adjusted. TransferItem maps player-storage ids,
 * applies the container direction rules in AllowsContainerTransfer, moves the item, then sends
 * notifications, full container resyncs and an optional result message. Pickups, and transfers
 * that ask for a result, can start a repeating timer that lowers a food item's health and swaps it
 * for its spoiled form at zero.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes;

public partial class InventorySystem
{
    /// <summary>
    /// Only PurchaseValue and SellValue move items or caps here; any other interaction type falls
    /// through to the closing log once HandleVendorInteraction has declined the message.
    /// </summary>
    public void ContainerInteraction(AccountSession session, ContainerInteractionMsg msg)
    {
        Logging.Write(LogLevel.Error, "ContainerInteract - Entity {0} - Container {1} - SellOnly? {2} - Type {3} - Quantity {4} of server item {5}",
            session.ActiveActor.EntityId.ToHex(), msg.ContainerRefId.ToString(), msg.SellOnly, msg.InteractType,
            msg.ItemCount, msg.ItemServerId.ToString());

        // When the vendor handler returns true it has consumed the message, so no caps or item
        // logic runs here.
        if (HandleVendorInteraction(session, msg))
            return;

        // For non-trade types itemValue stays 0 and transferCount stays the client's raw count.
        uint itemValue = 0;
        uint transferCount = msg.ItemCount;
        if (msg.InteractType == InteractTypes.PurchaseValue || msg.InteractType == InteractTypes.SellValue)
        {
            // CAPS theft protection: the client proposes the count and we publish price x count
            // via LatentItemValue, so both must be validated against the authoritative stack.
            var sourceContainer = msg.InteractType == InteractTypes.SellValue
                ? Inventories.GetInventory(session.ActiveActor.EntityId) // selling: items leave the player
                : Inventories.GetInventory(msg.ContainerRefId);          // buying: items leave the vendor

            // The null-conditional covers a missing container as well as a missing handle; both
            // answer with the OutOfStock failure and end the call.
            var item = sourceContainer?.GetItem(msg.ItemServerId);
            if (item == null)
            {
                FailCapsVendorTrade(session, msg, InteractTypes.OutOfStock); // prompt to close, as if out of stock
                return;
            }

            // The unit price comes from the item's base form, never from the message.
            itemValue = ItemBaseValue(item.ItemFormID);
            // Math.Max keeps the upper bound at 1 or more, because Math.Clamp throws when min
            // exceeds max on a zero-count stack. For example, a request for 50 from a stack of 12
            // becomes 12, and a request for 0 becomes 1.
            transferCount = Math.Clamp(transferCount, 1u, Math.Max(1u, item.Count));
        }

        switch (msg.InteractType)
        {
            case InteractTypes.PurchaseValue:
                // The product is taken in long so it cannot wrap as uint would; 200 caps x
                // 30,000,000 items is 6,000,000,000, which is past the uint range.
                long cost = (long)itemValue * transferCount;
                uint caps;
                // If the wallet has no caps entry, TryGetValue leaves caps at 0, so only zero-cost
                // purchases pass the check below.
                session.ActiveActor.Inventory.Currencies.TryGetValue(CapsCurrency, out caps);
                // The int.MaxValue bound matters because the cost is later negated and cast to int
                // for ModifyCaps.
                if (cost > caps || cost > int.MaxValue)
                {
                    Logging.Write(LogLevel.Error, "Vendor buy denied for {0}: {1} caps needed, {2} held",
                        session.ActiveActor.EntityId.ToHex(), cost, caps);
                    FailCapsVendorTrade(session, msg, InteractTypes.PurchaseFail);
                    return;
                }

                // The vendor container is the source and the player the destination, moving the
                // clamped count through the same path as client-requested transfers.
                TransferItem(session, new RequestTransferItemMsg
                {
                    DestEntityId = session.ActiveActor.EntityId, // Transfer into Player
                    PlayerEntityId = session.ActiveActor.EntityId,
                    SourceEntityId = msg.ContainerRefId, // From vendor's inventory
                    ItemServerHandleId = msg.ItemServerId, // Item in vendor's inventory
                    Count = transferCount
                });
                ResyncVendorChestAfterPurchase(session, msg.ContainerRefId, msg.ItemServerId);
                // A zero-price item skips the wallet update entirely.
                if (cost != 0)
                    session.ActiveActor.Inventory.ModifyCaps(session, -(int)cost);
                break;

            case InteractTypes.SellValue:
                TransferItem(session, new RequestTransferItemMsg
                {
                    DestEntityId = msg.ContainerRefId, // Transfer into Vendors's inventory
                    PlayerEntityId = session.ActiveActor.EntityId,
                    SourceEntityId = session.ActiveActor.EntityId, // From Player's inventory
                    ItemServerHandleId = msg.ItemServerId, // Player's item
                    Count = transferCount
                });
                // A large sale is capped instead of refused. For example, 100,000 caps x 30,000
                // items gives 3,000,000,000, which pays out 2,147,483,647.
                if (itemValue != 0)
                    session.ActiveActor.Inventory.ModifyCaps(session,
                        (int)Math.Min((long)itemValue * transferCount, int.MaxValue));
                break;
        }


        Logging.Write(LogLevel.Error,
            "Client {0} is at vendor {1}, container {2}, Item {3}, quantity {4}, interaction type {5} ",
            session.ActiveActor.EntityId.ToHex(), msg.VendorId.ToString(), msg.ContainerRefId.ToString(),
            msg.ItemServerId.ToString(), msg.ItemCount, msg.InteractType);
    }

    public void ClearFavoriteItems(AccountSession session, RequestClearFavoriteItemsMsg msg)
    {
        // Sets the player's favorited items back to default (clear)
        ContainerInventoryState inventory = session.ActiveActor.Inventory;

        // Each id is handled on its own. A false result from SetQuickKey only changes the log
        // text, and no reply is queued here.
        foreach (var itemId in msg.ItemIds)
        {
            bool found = inventory.SetQuickKey(itemId, -2);
            Logging.Write(LogLevel.Error,
                $"Player {session.ActiveActor.EntityId.ToHex()} clears favorite on item {itemId:X8}{(found ? "" : " (not in inventory)")}");
        }
    }

    public void PickupItem(AccountSession session, RequestPickUpItemMsg msg)
    {
        Logging.Write(LogLevel.Error, "Picking up item: {0}", msg);

        // The entity id and the item id are both offered to the flora manager. A harvest ends the
        // call, so no dispenser update, inventory add or story notification follows.
        if (world.FloraManager.TryHarvestDispenserPickup(session, session.ActiveActor, new[] { msg.EntityId, msg.ItemId }))
            return; // dispenser harvest, not a world pickup

        // This is queued before the caps branch, so the dispenser reference is updated with
        // RestoreRefr false for caps pickups as well.
        QueueService.Queue(session, MessageTransformer.New<UpdateDispenserRefMsg>(item =>
        {
            item.AffectedItemID = msg.EntityId;
            item.RestoreRefr = false;
        }));

        // Caps are a currency, not an inventory item, and the client never sends a RequestTransferItemMsg
        // for them - the server credits the wallet directly (see Currencies.cs).
        if (msg.ItemId == CapsCurrency)
        {
            // Count is cast to int and credited straight to the wallet, with no inventory or
            // world-object steps.
            session.ActiveActor.Inventory.ModifyCaps(session, (int)msg.Count);
            return;
        }

        // The item goes into the player's inventory container, keyed by the picked entity and
        // form.
        Inventories.PickupItem(session.ActiveActor.Inventory.EntityId, msg.EntityId, msg.FormID, msg.Count);

        // Only ids tracked by ObjectManager get the world-object callbacks, deletion and
        // degradation timer. The timer reuses msg.ItemId as the inventory handle, and if no item
        // has that handle it stops on its first tick.
        if (ObjectManager.Contains(msg.ItemId))
        {
            var obj = ObjectManager[msg.ItemId];
            obj.NotifyAddedToPlayer(session.ActiveActor, msg.FormID);
            obj.PickedUp(session.ActiveActor);
            obj.Delete(null, true);
            StartDegradationTimerForALCHObject(session, msg.ItemId);
        }

        StoryTellers?.NotifyItemPickedUp(session.ActiveActor, msg.ItemId, msg.FormID);
    }

    /// <summary>
    /// Each tick, the timer stops itself when the session has no actor, the handle is gone from the
    /// inventory, or the form is not an ALCH record. ALCH items without the keyword checked below
    /// keep the timer running but change nothing.
    /// </summary>
    public void StartDegradationTimerForALCHObject(AccountSession session, uint objectId)
    {
        // Every 60 seconds we run a check to see if we should continue tracking this food

        TimerService.CreateTimer(60.0, handle =>
        {
            if (session.ActiveActor == null)
            {
                TimerService.Delete(handle);
                return;
            }

            var item = session.ActiveActor.Inventory.GetItem(objectId);
            if (item == null)
            {
                TimerService.Delete(handle);
                return;
            }

            ALCH recordLookup = DataService.Get<ALCH>(item.ItemFormID);
            if (recordLookup == null)
            {
                TimerService.Delete(handle);
                return;
            }

            // Only records carrying this keyword decay; the lookup uses the record's keyword list
            // as stored.
            if (recordLookup is { Keywordslist: not null }
                && recordLookup.Keywordslist.Keywords.Contains(0x572648))
            {
                // Do the check
                var curveTable = world.FetchCurveTable(recordLookup.Effectdata.Health);
                // When no curve table exists for the health value, the tick does nothing and the
                // timer keeps running.
                if (curveTable != null)
                {
                    // A null list is created so that the health entry can be attached.
                    item.ExtraDataList ??= new List<ExtraDataBase>();
                    ExtraDataFoodHealth effect = item.ExtraDataList.OfType<ExtraDataFoodHealth>().FirstOrDefault();
                    if (effect == null)
                    {
                        // On the first decaying tick an item with no health entry is seeded at 250
                        // for both base and current health.
                        effect = new ExtraDataFoodHealth
                        {
                            BaseHealth = 250,
                            LastCalculatedHealth = 250
                        };

                        item.ExtraDataList.Add(effect);
                    }

                    // The type tag is written on every tick, so an existing entry always carries
                    // Food_Health.
                    effect.ExtraDataType = ExtraData.Food_Health;

                    bool itemSpoiled = false;
                    
                    try
                    {
                        // The curve is sampled at the current health, not at elapsed time, and its
                        // value is subtracted. For example, health 250 with a curve value of 40
                        // becomes 210, and the next tick samples at 210.
                        var healthReduction = (uint)curveTable.GetInterpolatedPointForLevel(effect.LastCalculatedHealth);
                        
                        // Using >= means a reduction equal to the remaining health also spoils the
                        // item, so the uint subtraction below never goes below zero.
                        itemSpoiled = healthReduction >= effect.LastCalculatedHealth;

                        effect.LastCalculatedHealth = itemSpoiled ? 0 : effect.LastCalculatedHealth - healthReduction;
                    }
                    catch
                    {
                        // Any exception from the curve lookup or the cast is treated as spoilage.
                        itemSpoiled = true;
                        effect.LastCalculatedHealth = 0;
                    }

                    // Spoiling removes the stack by handle, adds one of the record's spoiled form
                    // to the actor, records the challenge stat and ends the timer.
                    if (itemSpoiled)
                    {
                        // Remove item from player's inventory
                        Inventories.Remove(session.ActiveActor.EntityId, objectId, false);
                        // Destroy food and create spoiled one
                        Inventories.AddItem(session.ActiveActor.EntityId, recordLookup.Effectdata.Spoiled, 1, -2, true, ItemTransferReason.TYPE_DESTROY_AV);
                        ChallengeManager?.RecordStat(session.ActiveActor, "Item Spoiled", 1, ChallengeTarget.Form(recordLookup.FormID));

                        TimerService.Delete(handle);
                        return;
                    }

                    Logging.Write(LogLevel.Error,
                        $"Setting ALCH object {item.SerializeID.ToString("X")} to condition level {effect.LastCalculatedHealth}");
                    // An item that has not spoiled is pushed through ItemUpdate so the new health
                    // is sent out.
                    session.ActiveActor.Inventory.ItemUpdate(item);
                }
            }
        }, true, true, true, 0);
    }

    /// <summary>
    /// Only storage type 1 maps to a container, the actor's scrap box. Any other type, or a missing
    /// actor, gives 0, and callers treat 0 as a reason to stop.
    /// </summary>
    private static uint ResolvePlayerStorageContainer(AccountSession session, byte storageType)
    {
        return storageType switch
        {
            1 => session.ActiveActor?.ScrapBoxID ?? 0, // Scrap Box
            _ => 0
        };
    }

    public void UseUtilityItem(AccountSession session, RequestUseUtilityItemMsg msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null)
            return;

        // A null session or actor returns before any lock is taken; otherwise all work runs under
        // the actor's MtxPurchaseSync.
        lock (actor.MtxPurchaseSync)
            UseUtilityItemCore(session, msg);
    }

    // MtxPurchaseSync wraps this so it cannot interleave with the server-driven kit removal the
    // workshop load runs under the same lock (a desync mid-load crashes the client).
    private void UseUtilityItemCore(AccountSession session, RequestUseUtilityItemMsg msg)
    {
        var actor = session?.ActiveActor;
        // The actor is read again inside the lock, and Adventure worlds ignore utility items.
        if (actor == null || world.WorldType == WorldTypes.Adventure) // workshop only
            return;

        var item = actor.Inventory.GetItem(msg.hUtilityItemHandle);
        var util = item == null ? null : DataService.Get<UTIL>(item.ItemFormID);
        // A missing handle, a form that is not a UTIL record, or an empty stack ends the call with
        // no reply.
        if (util == null || item.Count == 0)
            return;

        // Effect 0 hands the target's serialize id and the kit's id to the workshop manager, and
        // nothing more happens here.
        if (util.Utilityitemeffect == 0)
        {
            world.WorkshopNetManager.RepairWithKit(session, msg.Target.serializeID, item.SerializeID);
            return;
        }

        // Take Junk: mirrors IKMSimpleLooting::LootJunk - scrap every non-faved junk stack and
        // drop the loot into the player's Stash (the server-side handler for the Take Junk action).
        if (util.Utilityitemeffect != 1 || actor.StashID == 0 || Inventories.GetInventory(actor.StashID) == null)
            return;

        // Each entry pairs a junk handle with its stack count in the actor's own inventory.
        var junk = Inventories.GetJunkItemHandles(actor.EntityId);
        if (junk.Count == 0)
            return;

        // The kit is consumed only if at least one stack was actually scrapped.
        bool anyScrapped = false;
        foreach (var (handle, count) in junk)
        {
            var junkItem = actor.Inventory.GetItem(handle);
            if (junkItem == null || junkItem.IsEquipStateLocked) // worn/equipped junk stays on the player
                continue;

            var components = DataService.GetScrapComponents(junkItem.ItemFormID);
            if (components.Count == 0) // shouldn't happen (junk list is scrappable-only), guard anyway
                continue;

            // Each component's count is scaled by the stack size, so 2 per item on a stack of 5
            // gives 10. The checked cast throws OverflowException instead of wrapping, and an
            // unresolved CMPO yields part form 0.
            var scrap = components
                .Select(x => (PartForm: DataService.Get<CMPO>(x.ItemFormId)?.Mnam ?? 0, Count: checked((int)(x.Count * count))))
                .ToList();
            // A stack is processed fully or not at all; one bad component leaves the entire stack
            // untouched.
            if (scrap.Count == 0 || scrap.Any(x => x.PartForm == 0 || x.Count <= 0))
                continue; // a component failed to resolve - scrapping would eat the junk for a partial payout

            foreach (var (partForm, count2) in scrap)
                Inventories.AddItem(actor.StashID, partForm, count2, -2, true, ItemTransferReason.TYPE_DESTROY_AV);

            // The junk stack is deleted only after all its parts have been added to the stash.
            actor.Inventory.DeleteItem(handle, true);
            anyScrapped = true;
        }

        if (anyScrapped)
            actor.Inventory.DeleteItem(item.SerializeID, false); // consume the Scrap-It kit
    }

    public void ScrapItemToStorage(AccountSession session, PlayerStorageContainerScrapItemToStorageContainerMsg msg)
    {
        uint storageId = ResolvePlayerStorageContainer(session, msg.PlayerStorageContainerType);
        // A source id of 0 in the message means the player's own inventory.
        uint sourceId = msg.SourceContainerEntityId != 0 ? msg.SourceContainerEntityId : session.ActiveActor?.EntityId ?? 0;
        Logging.Write(LogLevel.Error,
            "ScrapItemToStorage - player {0} source {1} type {2} storage {3} handle {4} count {5}",
            session.ActiveActor?.EntityId.ToHex(), sourceId.ToHex(), msg.PlayerStorageContainerType,
            storageId.ToHex(), msg.mItemServerHandleId, msg.mCount);

        // Missing storage, a missing source, or a storage equal to the source all stop the
        // request.
        if (storageId == 0 || sourceId == 0 || storageId == sourceId)
            return;

        // A requested count of 0 is raised to 1.
        ScrapOrStoreInto(sourceId, storageId, msg.mItemServerHandleId, Math.Max(1u, msg.mCount));
    }

    /// <summary>
    /// Loose scrap moves unchanged, while other items are broken down into the storage container. A
    /// null result from ScrapInto is only logged, and the item stays in the source. No manager
    /// means nothing happens.
    /// </summary>
    private void ScrapOrStoreInto(uint sourceId, uint storageId, uint handle, uint count)
    {
        var itemInfo = Inventories.GetInventory(sourceId)?.GetItem(handle);

        if (itemInfo == null || WorkshopNetManager == null)
            return;

        if (WorkshopNetManager.IsLooseScrap(itemInfo))
        {
            Inventories.TransferItem(sourceId, storageId, handle, count);
        }
        else if (WorkshopNetManager.ScrapInto(sourceId, storageId, handle, count) == null)
        {
            Logging.Write(LogLevel.Error,
                "Scrap to storage: {0} (form {1}) yields no scrap; left in {2}",
                handle, itemInfo.ItemFormID.ToHex(), sourceId.ToHex());
        }
    }

    // Mirrors CraftingMenu::OnMoveAllJunkToStorage: every junk stack in the source container
    // (player inventory when source = 0) is scrapped and its components added to the storage
    // container.
    public void TransferAllJunkToStorage(AccountSession session, PlayerStorageContainerTransferAllItemsToStorageContainerMsg msg)
    {
        uint storageId = ResolvePlayerStorageContainer(session, msg.PlayerStorageContainerType);
        uint sourceId = msg.SourceContainerEntityId != 0 ? msg.SourceContainerEntityId : session.ActiveActor?.EntityId ?? 0;
        // Source and storage are resolved and guarded the same way as in ScrapItemToStorage.
        if (storageId == 0 || sourceId == 0 || storageId == sourceId)
            return;

        var junk = Inventories.GetJunkItemHandles(sourceId);
        Logging.Write(LogLevel.Error, "TransferAllJunkToStorage - player {0} source {1} storage {2}: {3} junk stacks",
            session.ActiveActor?.EntityId.ToHex(), sourceId.ToHex(), storageId.ToHex(), junk.Count);

        // Every stack is passed with its full count, so whole stacks are moved or scrapped one by
        // one.
        foreach (var (handle, count) in junk)
            ScrapOrStoreInto(sourceId, storageId, handle, count);
    }

    public void TransferItem(AccountSession session, RequestTransferItemMsg msg)
    {
        Logging.Write(LogLevel.Error,
            "TransferItem - Entity {0} - Source {1} - Player {2} - Destination {3} - CreateIfMissing {4} - ExpectResult {5} - SendResult {6} - ItemServerHandle {7} - Count {8} - Stash {9}",
            session.ActiveActor.EntityId.ToHex(), msg.SourceEntityId.ToHex(),
            msg.PlayerEntityId.ToHex(), msg.DestEntityId.ToHex(), msg.bCreateIfMissing,
            msg.bIsExpectingResult, msg.bShouldSendResult, msg.ItemServerHandleId.ToString(),
            msg.Count, msg.StashAccessEntityId.ToHex());

        // The resolved ids drive the checks and the move, while the result message below still
        // echoes the ids the client sent.
        uint resolvedSourceEntityId = ResolvePlayerContainer(msg.SourceEntityId, session.ActiveActor);
        uint resolvedDestinationEntityId = ResolvePlayerContainer(msg.DestEntityId, session.ActiveActor);

        if (resolvedSourceEntityId != msg.SourceEntityId || resolvedDestinationEntityId != msg.DestEntityId)
            Logging.Write(LogLevel.Error,
                "Player storage transfer resolved {0}->{1} as {2}->{3}",
                msg.SourceEntityId.ToHex(), msg.DestEntityId.ToHex(),
                resolvedSourceEntityId.ToHex(), resolvedDestinationEntityId.ToHex());

        bool ownerScoped = Inventories.HasOwnerScopedContainerItem(
            resolvedSourceEntityId, session.ActiveActor, msg.ItemServerHandleId);

        // CONT VMAD scripts opt into a direction (DefaultOneWayContainerScript) - otherwise
        // interrogation vault containers would act as burn boxes.
        uint itemFormId = Inventories.GetItemInfo(resolvedSourceEntityId, msg.ItemServerHandleId)?.ItemFormID ?? 0;
        // Both ends must be nonzero and different. Owner-scoped items skip the container direction
        // rules, and all other items need both containers to allow the move.
        bool transferPermitted = resolvedSourceEntityId != 0 && resolvedDestinationEntityId != 0
            && resolvedSourceEntityId != resolvedDestinationEntityId
            && (ownerScoped || (itemFormId != 0 && AllowsContainerTransfer(resolvedSourceEntityId, resolvedDestinationEntityId, itemFormId)));

        uint transferredItemId = 0;
        // The && short-circuits, so a denied request never attempts a move and transferredItemId
        // stays 0.
        bool success = transferPermitted
            && (ownerScoped
                ? Inventories.TryTransferOwnerScopedContainerItem(
                    session.ActiveActor, resolvedSourceEntityId, resolvedDestinationEntityId,
                    msg.ItemServerHandleId, msg.Count, out transferredItemId)
                : Inventories.TransferItem(resolvedSourceEntityId, resolvedDestinationEntityId,
                    msg.ItemServerHandleId, msg.Count, out transferredItemId));

        if (!transferPermitted)
            Logging.Write(LogLevel.Error,
                "Denied restricted container transfer of {0} from {1} to {2}",
                itemFormId.ToHex(), resolvedSourceEntityId.ToHex(), resolvedDestinationEntityId.ToHex());

        // Notifications and resyncs run only after a successful move.
        if (success && session.ActiveActor != null)
        {
            // The player inventory matches either the actor's entity id or its inventory's entity
            // id.
            bool destinationIsPlayerInventory = resolvedDestinationEntityId == session.ActiveActor.EntityId
                || resolvedDestinationEntityId == session.ActiveActor.Inventory?.EntityId;
            bool sourceIsPlayerInventory = resolvedSourceEntityId == session.ActiveActor.EntityId
                || resolvedSourceEntityId == session.ActiveActor.Inventory?.EntityId;

            // A withdrawal from the stash is reported with both the original handle and the id the
            // item received in the destination.
            if (resolvedSourceEntityId == session.ActiveActor.StashID)
                WorkshopNetManager?.StashItemWithdrawn(
                    session.ActiveActor, msg.ItemServerHandleId, resolvedDestinationEntityId, transferredItemId);

            if (destinationIsPlayerInventory)
            {
                // The new item is looked up under the destination first, then under the actor's
                // entity id, and the form is 0 if neither finds it.
                uint pickedItemForm = Inventories.GetItemInfo(resolvedDestinationEntityId, transferredItemId)?.ItemFormID
                                      ?? Inventories.GetItemInfo(session.ActiveActor.EntityId, transferredItemId)?.ItemFormID
                                      ?? 0;
                StoryTellers?.NotifyItemPickedUp(session.ActiveActor, transferredItemId, pickedItemForm);
                Inventories.LearnRecipesTaughtByItem(session.ActiveActor, pickedItemForm);
                Inventories.LearnRecipesFromItem(session.ActiveActor, pickedItemForm);
                ObjectManager[resolvedSourceEntityId]?.NotifyContainerItemRemoved(session.ActiveActor, pickedItemForm);

                // After an owner-scoped withdrawal the source container gets a full resync.
                if (ownerScoped)
                    SendContainerFullSync(session, resolvedSourceEntityId, 0);
            }
            else if (sourceIsPlayerInventory)
                StoryTellers?.NotifyItemDeposited(session.ActiveActor, resolvedDestinationEntityId);

            // The destination wins when both ends are player storage. For example, a move from
            // stash to scrap box refreshes only the scrap box.
            uint refreshStorageId = resolvedDestinationEntityId == session.ActiveActor.StashID
                                    || resolvedDestinationEntityId == session.ActiveActor.ScrapBoxID
                ? resolvedDestinationEntityId
                : resolvedSourceEntityId == session.ActiveActor.StashID
                  || resolvedSourceEntityId == session.ActiveActor.ScrapBoxID
                    ? resolvedSourceEntityId
                    : 0;
            if (refreshStorageId != 0)
            {
                Logging.Write(LogLevel.Error,
                    "Refreshing player storage {0} after transfer {1} -> {2}",
                    refreshStorageId.ToHex(), resolvedSourceEntityId.ToHex(), resolvedDestinationEntityId.ToHex());
                SendContainerFullSync(session, refreshStorageId);
                // The ids the client sent are also resynced when resolution changed them; the
                // destination is skipped when it equals the source, to avoid a duplicate sync.
                if (resolvedSourceEntityId != msg.SourceEntityId)
                    SendContainerFullSync(session, msg.SourceEntityId);

                if (resolvedDestinationEntityId != msg.DestEntityId && msg.DestEntityId != msg.SourceEntityId)
                    SendContainerFullSync(session, msg.DestEntityId);
            }
        }

        // Every failure, including a denied transfer, is reported as not enough space in the
        // destination.
        if (msg.bShouldSendResult || msg.bIsExpectingResult)
        {
            QueueService.Queue(session, MessageTransformer.New<RequestTransferItemResultMsg>(item =>
            {
                item.ItemServerHandleID = msg.ItemServerHandleId;
                item.SourceContainerID = msg.SourceEntityId;
                item.DestinationContainerID = msg.DestEntityId;
                item.TransferResult = success
                    ? TransferResult.TRANSFER_SUCCESS
                    : TransferResult.TRANSFER_NOT_ENOUGH_SPACE_IN_DESTINATION;
            }));

            // The degradation timer starts only when a result was requested and the move produced
            // a new item id.
            if (success && transferredItemId != 0)
                StartDegradationTimerForALCHObject(session, transferredItemId);
        }
    }

    /// <summary>
    /// Both ends must permit the move; the source is checked with playerIsSource false and the
    /// destination with true.
    /// </summary>
    private bool AllowsContainerTransfer(uint sourceEntityId, uint destinationEntityId, uint itemFormId)
    {
        return AllowsContainerTransfer(sourceEntityId, false, itemFormId)
            && AllowsContainerTransfer(destinationEntityId, true, itemFormId);
    }

    /// <summary>
    /// The base form comes from the tracked object's ReferenceFormID, or else from the REFR record.
    /// No base form, no CONT record, or no script adapter means the transfer is allowed.
    /// </summary>
    private bool AllowsContainerTransfer(uint containerEntityId, bool playerIsSource, uint itemFormId)
    {
        // ReferenceFormID is specced from CONT rows; REFR is kept as a fallback for other callers.
        uint baseFormId = ObjectManager[containerEntityId]?.ReferenceFormID ?? 0;

        if (baseFormId == 0)
            baseFormId = DataService.Get<REFR>(containerEntityId)?.Reference ?? 0;

        var container = baseFormId != 0 ? DataService.Get<CONT>(baseFormId) : null;
        return container?.Virtualmachineadapter == null
            || Papyrus.Scripts.DefaultOneWayContainerScript.AllowsTransfer(
                container.Virtualmachineadapter, world, playerIsSource, itemFormId);
    }

    public void CreateDeathLootBag(Actor actor)
    {
        // Multiplayer death/respawn must never drop the character into another player's corpse. The
        // server is authoritative here even though client gameplay DLLs can also pass the respawn msg.
        if (world.WorldType == WorldTypes.Adventure && actor.IsSessionBound)
            return;

        Logging.Write(LogLevel.Error, "Attempting to create loot bag for {0} at {1}/{2}/{3}",
            actor.EntityId.ToHex(), actor.Position.X, actor.Position.Y, actor.Position.Z);

        // A bag is built only while DeathLootBagId is 0, so a later call for the same actor with a
        // bag already assigned does nothing.
        if (actor.DeathLootBagId == 0)
        {
            // Create EntityId for the loot bag and add to world object manager
            actor.DeathLootBagId = world.GetPoolId(PoolTypes.ENTITY);
            uint lootBaseForm = 0;
            var actorCoreComponent = actor.GetComponent<ActorCoreSnapshotComponent>();
            // The race's loot bag form is the default base, and a loadout death-bag reference
            // replaces it when set.
            lootBaseForm = DataService.Get<RACE>(DataService.GetRACEForm((uint)actorCoreComponent.RaceIndex)).Lootbag;
            uint deadWeaponLootBag = actor.GetLoadoutReference(Actor.LoadoutSlots.Deathbags); // ISWeaponMod::MakeDeadWeapLootBag kit
            if (deadWeaponLootBag != 0)
                lootBaseForm = deadWeaponLootBag;
            // The bag is tracked at the actor's position and location, with the chosen form used
            // for both form arguments.
            ObjectManager.TrackObject(actor.DeathLootBagId, lootBaseForm, lootBaseForm, true, Vector3.Zero, actor.Position, actor.LocationId, WorldSpaceSignature.ACTORSPAWN_WORLDSPACE_SIGNATURE);

            // Create corpse entity with new reference ID for tracking all corpse inventory.
            Inventories.CreateContainer(actor.DeathLootBagId, false, actor);
            ContainerInventoryState corpseInventory = Inventories.GetInventory(actor.DeathLootBagId);

            // Transfer all player items to loot bag
            foreach (var item in actor.Inventory.GetAllItems())
            {
                corpseInventory.AddItem(item.ItemFormID, item.IsDefaultItem, -2, extraData: item.ExtraDataList, count: (int)item.Count, transferReason: ItemTransferReason.TYPE_DESTROY_AV);
            }

            Inventories.EnsureDeathWeaponLoot(corpseInventory, actor);

            // The timer keeps polling the bag. Once the bag is empty it disables the object with a
            // fade, stops itself and deletes the object.
            TimerService.CreateTimer(1, x =>
            {
                if (corpseInventory.GetCount() == 0)
                {
                    ObjectManager[corpseInventory.EntityId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(
                        item =>
                        {
                            item.Disabled = true;
                            item.DisableFade = true;
                        });
                    TimerService.Delete(x);
                    ObjectManager[corpseInventory.EntityId].Delete(null, false);
                }
            }, true, true, true, 600 * 3);
        }
    }
}
