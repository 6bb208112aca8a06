/*
 * Handles a player's trades at a vendor. A purchase checks the player's currency against the
 * item's base value times the count. It then either rolls legendary items through a temporary
 * container or moves the item out of the vendor container, and charges only for what was
 * delivered. A sale prices the item by base value or by the legendary scrip tables and checks the
 * faction's daily vendor balance and the currency cap. It then removes the items, credits currency
 * and records the day's spending. A failed trade queues a ContainerInteractionMsg carrying the
 * failure type back to the session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Common;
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
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Structs;
using InteractTypes = Server76.Common.Common.InteractTypes;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;

namespace Server76.Logic.World.Classes;

public partial class InventorySystem
{
    public static PlayerUnarmedMode PlayerUnarmed { get; set; } = PlayerUnarmedMode.Row;
    /// <summary>
    /// LegendaryRank counts one star for each enabled mod whose OMOD attach point is in this set.
    /// </summary>
    static readonly HashSet<uint> LegendaryAttachPoints = [0x001E32C8, 0x004E89A8, 0x004E89A9, 0x004E89AA, 0x004E89AB];
    /// <summary>
    /// Each table is indexed by legendary rank minus one, so a two-star weapon sells for 15 and a
    /// three-star armor piece for 24.
    /// </summary>
    static readonly uint[] LegendaryWeaponScrip = [5, 15, 40], LegendaryArmorScrip = [3, 9, 24], LegendaryPowerArmorScrip = [10, 30, 80];
    static readonly double[] WornSuitReassertSeconds = [3, 8, 22];

    /// <summary>
    /// A count of 0 in the message is treated as 1. The product is computed as ulong so a large
    /// count cannot wrap below the owned amount, e.g. base value 25 times 4 needs at least 100
    /// owned.
    /// </summary>
    void BuyFromVendor(AccountSession session, VendorMenu menu, ContainerInteractionMsg msg)
    {
        var actor = session.ActiveActor;
        var item = GetInventory(menu.ContainerId, false)?.GetItem(msg.ItemServerId);

        if (item == null) { FailVendorTrade(session, menu, InteractTypes.Failure_VendorProblem); return; }

        var owned = actor.Inventory.Currencies.TryGetValue(menu.Currency, out var caps) ? caps : 0;
        var count = Math.Max(1u, msg.ItemCount);
        if (ItemBaseValue(item.ItemFormID) * (ulong)count > owned) { FailVendorTrade(session, menu, InteractTypes.Failure_CannotAfford); return; }

        // Each unit of a legendary offer is rolled separately. The count becomes the number of
        // successful rolls so only those are charged, and zero successes fail the trade.
        if (DataService.Get<LGDI>(item.ItemFormID) is { } offer)
        {
            uint bought = 0;
            for (uint i = 0; i < count; i++) if (GrantLegendaryOffer(actor, offer)) bought++;
            count = bought;
            if (bought == 0) { FailVendorTrade(session, menu, InteractTypes.Failure_CannotAfford); return; }
        }
        else
        {
            // Ordinary items are moved from the vendor container to the actor. The chest is then
            // resynced in case the stack is gone.
            TransferItem(session, new RequestTransferItemMsg { DestEntityId = actor.EntityId, PlayerEntityId = actor.EntityId, SourceEntityId = menu.ContainerId, ItemServerHandleId = msg.ItemServerId, Count = count });
            ResyncVendorChestAfterPurchase(session, menu.ContainerId, msg.ItemServerId);
        }

        // For legendary offers ItemBaseValue returns the offer's scrip cost, so the same formula
        // charges either kind of purchase.
        actor.Inventory.ModifyCurrency(session, menu.Currency, -(int)(ItemBaseValue(item.ItemFormID) * count));
        _worldState.ChallengeManager?.RecordStat(actor, "Barters");
        _worldState.RequestPlayerSave(actor, "vendor purchase");
    }

    void SellToVendor(AccountSession session, VendorMenu menu, ContainerInteractionMsg msg)
    {
        var actor = session.ActiveActor;
        var item = actor.Inventory.GetItem(msg.ItemServerId);
        if (item == null) { FailVendorTrade(session, menu, InteractTypes.Failure_VendorProblem); return; }

        // The count is clamped to the stack size and is at least 1, e.g. asking to sell 10 of a
        // stack of 3 sells 3.
        var count = Math.Clamp(msg.ItemCount, 1u, Math.Max(1u, item.Count));
        var price = VendorSellValue(item, menu.Currency) * count;
        var fact = DataService.Get<FACT>(menu.Faction);
        var owned = actor.Inventory.Currencies.TryGetValue(menu.Currency, out var caps) ? caps : 0;
        var cap = DataService.Get<CNCY>(menu.Currency)?.Maxcurrency ?? 0;
        // VendorBalance is 0 for a faction without a caps-balance value, so every nonzero sale to
        // such a vendor is refused. A cap of 0 means the currency has no maximum.
        if (menu.SellOnly || price == 0 || price > VendorBalance(actor, fact) || cap != 0 && owned + price > cap)
        { FailVendorTrade(session, menu, InteractTypes.Failure_CannotAfford); return; }
        // Selling the whole stack deletes the item. Otherwise the count is lowered and sent as a
        // Remove update.
        if (count >= item.Count) actor.Inventory.DeleteItem(item.SerializeID);
        else { item.Count -= count; actor.Inventory.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Remove); }

        actor.Inventory.ModifyCurrency(session, menu.Currency, (int)price);
        SpendVendorBalance(actor, fact, price);
        // The client sees the remaining daily balance after this sale, limited to what a ushort
        // can hold.
        actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(snapshot => snapshot.VendorCurrencyAmount = (ushort)Math.Min(VendorBalance(actor, fact), ushort.MaxValue));
        _worldState.ChallengeManager?.RecordStat(actor, "Barters");
        _worldState.RequestPlayerSave(actor, "vendor sale");
    }

    /// <summary>
    /// The reply reuses the open menu's vendor, container and faction so the client can match it to
    /// the trade it attempted.
    /// </summary>
    void FailVendorTrade(AccountSession session, VendorMenu menu, InteractTypes failure) => QueueService.Queue(session, MessageTransformer.New<ContainerInteractionMsg>(item =>
    {
        item.VendorId = menu.VendorId; item.ContainerRefId = menu.ContainerId; item.VendorFactionId = menu.Faction; item.InteractType = failure;
    }));

    /// <summary>
    /// Runs only when the bought handle no longer exists in the chest, i.e. the whole stack was
    /// taken. Any pending updates for the related player container are cleared before a full sync
    /// of the chest is sent.
    /// </summary>
    void ResyncVendorChestAfterPurchase(AccountSession session, uint chestId, uint soldHandle)
    {
        if (GetInventory(chestId, false)?.GetItem(soldHandle) != null) return;

        var playerId = ResolvePlayerContainer(chestId, session.ActiveActor);
        if (playerId != 0 && _activeContainers.TryGetValue(playerId, out var pending)) pending.ClearPendingUpdates();
        SendContainerFullSync(session, chestId);
    }

    /// <summary>
    /// Same reply as FailVendorTrade, but the identifiers are copied from the incoming message
    /// instead of a VendorMenu.
    /// </summary>
    void FailCapsVendorTrade(AccountSession session, ContainerInteractionMsg msg, InteractTypes failure) => QueueService.Queue(session, MessageTransformer.New<ContainerInteractionMsg>(item =>
    {
        item.VendorId = msg.VendorId; item.ContainerRefId = msg.ContainerRefId; item.VendorFactionId = msg.VendorFactionId; item.InteractType = failure;
    }));

    /// <summary>
    /// Remaining balance is the actor value's default as a daily limit minus what was spent today.
    /// Spending recorded on an earlier day is ignored and the result never drops below 0. For
    /// example, a limit of 1400 with 1000 spent today leaves 400.
    /// </summary>
    uint VendorBalance(Actor actor, FACT fact) => fact is null || fact.Vendorcapsbalance == 0 || DataService.Get<AVIF>(fact.Vendorcapsbalance) is not { Defaultvalue: var limit } ? 0 :
        limit - (actor.VendorSpending.TryGetValue(fact.Vendorcapsbalance, out var spending) && spending.Day == VendorDay ? spending.Spent : 0) is > 0 and var left ? (uint)left : 0;
    void SpendVendorBalance(Actor actor, FACT fact, uint amount)
    {
        if (fact is null || fact.Vendorcapsbalance == 0) return;
        // A missing record or one from an earlier day is replaced with a fresh record for today
        // before the amount is added.
        if (!actor.VendorSpending.TryGetValue(fact.Vendorcapsbalance, out var spending) || spending.Day != VendorDay) actor.VendorSpending[fact.Vendorcapsbalance] = spending = new() { Day = VendorDay };
        spending.Spent += amount;
    }
    /// <summary>
    /// Whole UTC days since the Unix epoch, so vendor balances roll over at UTC midnight.
    /// </summary>
    static uint VendorDay => (uint)(DateTime.UtcNow - DateTime.UnixEpoch).TotalDays;
    /// <summary>
    /// Only legendary-token trades use the scrip tables, and an item with no legendary stars is
    /// worth 0 there. Items without an ARMO record use the weapon table, and armor with the
    /// power-armor keyword uses the power-armor table. Rank is capped at the table length, so a
    /// five-star weapon still sells for 40.
    /// </summary>
    uint VendorSellValue(InventoryItemNetworkData item, uint currency) => currency != LegendaryTokens ? ItemBaseValue(item.ItemFormID) :
        LegendaryRank(item) is 0 ? 0 : (DataService.Get<ARMO>(item.ItemFormID) is null ? LegendaryWeaponScrip : DataService.Get<ARMO>(item.ItemFormID).Keywordslist.Keywords.Contains(ArmorTypePowerKeyword) ? LegendaryPowerArmorScrip : LegendaryArmorScrip)[Math.Min(LegendaryRank(item), (DataService.Get<ARMO>(item.ItemFormID) is null ? LegendaryWeaponScrip : LegendaryArmorScrip).Length) - 1];
    /// <summary>
    /// Only the first object-instance extra data is inspected. Missing extra data or mods gives
    /// rank 0.
    /// </summary>
    int LegendaryRank(InventoryItemNetworkData item) => item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault()?.ModList?.Count(mod =>
        !mod.ModData_Disabled && LegendaryAttachPoints.Contains(DataService.Get<OMOD>(DataService.GetOModFormByWireIndex(mod.index))?.Data?.AttachPoint ?? 0)) ?? 0;

    /// <summary>
    /// A legendary offer's scrip cost takes priority over any record value. Form types outside the
    /// listed signatures are worth 0.
    /// </summary>
    uint ItemBaseValue(uint formId) => DataService.Get<LGDI>(formId) is { } lgdi ? lgdi.Scripcost :
        DataService.GetSignatureByFormID(formId)?.Signature switch
        {
            WorldSpaceSignature.ALCH => (uint)(DataService.Get<ALCH>(formId)?.Effectdata.Value ?? 0),
            WorldSpaceSignature.MISC => (uint)(DataService.Get<MISC>(formId)?.Data.Value ?? 0),
            WorldSpaceSignature.WEAP => DataService.Get<WEAP>(formId)?.Data.Value ?? 0,
            WorldSpaceSignature.ARMO => (uint)(DataService.Get<ARMO>(formId)?.Armordata.Value ?? 0),
            WorldSpaceSignature.AMMO => DataService.Get<AMMO>(formId)?.Data.Value ?? 0,
            WorldSpaceSignature.BOOK => DataService.Get<BOOK>(formId)?.Data.Value ?? 0,
            WorldSpaceSignature.NOTE => DataService.Get<NOTE>(formId)?.Data.Value ?? 0,
            _ => 0
        };
    /// <summary>
    /// The star count is the highest Starslot plus one, or 1 without mods, e.g. slots 0, 1 and 2
    /// give 3 stars. The leveled list is rolled into a temporary container up to
    /// LegendaryRollAttempts times. The first item TryMakeLegendary accepts is given to the actor,
    /// and the temporary container is removed whether or not a roll succeeds.
    /// </summary>
    bool GrantLegendaryOffer(Actor actor, LGDI offer)
    {
        if (DataService.Get<LVLI>(offer.Applicableitemlist) is not { } list) { Logging.Write(LogLevel.Error, "Legendary offer {0} has no item list {1}", offer.FormID.ToHex(), offer.Applicableitemlist.ToHex()); return false; }
        var stars = offer.Legendarymods?.Count > 0 ? offer.Legendarymods.Max(mod => mod.Starslot) + 1 : 1;
        var level = Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1);
        CreateContainer(VendorRollContainer, false);
        var container = _activeContainers[VendorRollContainer];
        try
        {
            for (var attempt = 0; attempt < LegendaryRollAttempts; attempt++)
            {
                ProcessLeveledItemList(list, VendorRollContainer, level, false);
                if (container.GetAllItems().FirstOrDefault(item => TryMakeLegendary(item, stars, level)) is { } legendary)
                {
                    actor.Inventory.AddItem(legendary.ItemFormID, false, -2, false, false, ItemTransferReason.Legendary, legendary.ExtraDataList);
                    return true;
                }
            }
        }
        finally { RemoveContainer(VendorRollContainer); }
        Logging.Write(LogLevel.Error, "Legendary offer {0}: nothing in list {1} could take {2} stars", offer.FormID.ToHex(), list.FormID.ToHex(), stars);
        return false;
    }

    private sealed class VendorMenu { public uint VendorId, ContainerId, Faction, Currency; public bool SellOnly, Opened; }
    public enum PlayerUnarmedMode { Row, None, Carried }

    /// Yields each unequipped misc item in a container that has a count and scrap components,
    /// plus those components.
    IEnumerable<(InventoryItemNetworkData Item, List<(uint Component, uint Count)> Components)> JunkItems(ContainerInventoryState container)
    {
        foreach (var item in container.GetAllItems())
        {
            if (item.Count == 0 || item.IsEquipped) continue;
            var info = _worldState.DataService.GetObjectBoundaryData(item.ItemFormID);
            if (info is null || info.formType != WorldSpaceSignature.MISC) continue;
            var components = _worldState.DataService.GetScrapComponents(item.ItemFormID);
            // The method is an iterator, so the container is read while the caller enumerates
            // rather than when JunkItems is called.
            if (components.Count > 0) yield return (item, components);
        }
    }
}
