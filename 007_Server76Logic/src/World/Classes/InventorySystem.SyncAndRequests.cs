using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes;

/// <summary>
/// Container syncs, equip requests, favorites, vendor menus and the save of changed inventories.
/// </summary>
public partial class InventorySystem
{
    /// <summary>Seconds a changed player inventory waits before it is saved.</summary>
    private const double InventorySaveDelaySeconds = 5.0;

    /// <summary>
    /// A container's contents changed: the player it belongs to is saved on the next pass of
    /// SavePendingInventoryChanges.
    /// </summary>
    public void NotifyInventoryChanged(ContainerInventoryState container)
    {
        if (container == null)
            return;
        uint ownerId = container.AttachedActorId != 0 ? container.AttachedActorId : container.EntityId;
        if (_worldState.ActorManager.GetPeerActor(ownerId) is { } player && !player.IsAI)
            pendingInventorySaves[ownerId] = player;
    }

    /// <summary>Asks for a save of every player whose inventory changed since the last pass.</summary>
    public void SavePendingInventoryChanges()
    {
        foreach (var pending in pendingInventorySaves)
            if (pendingInventorySaves.TryRemove(pending.Key, out var player))
                _worldState.RequestPlayerSave(player, "inventory", InventorySaveDelaySeconds);
    }

    /// <summary>
    /// A fingerprint of a container sync: equal fingerprints mean the client already holds the
    /// same contents.
    /// </summary>
    public static int ComputeContainerSyncSignature(bool searched, IEnumerable<InventoryItemNetworkData> items)
    {
        var hash = new HashCode();
        hash.Add(searched);
        foreach (var item in (items ?? Enumerable.Empty<InventoryItemNetworkData>()).OrderBy(item => item.SerializeID))
        {
            hash.Add(item.SerializeID);
            hash.Add(item.ItemFormID);
            hash.Add(item.Count);
            hash.Add(item.IsEquipped);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Sends the player the whole contents of a container (made and seeded at the given level
    /// when it is new). Unless forced, a sync equal to the last one this session got is skipped.
    /// </summary>
    public void SendContainerFullSync(AccountSession session, uint containerId, int level = 0, bool forceResync = false)
    {
        if (session?.ActiveActor == null || containerId == 0)
            return;

        var (searched, items) = GetItemsFor(containerId, level, session.ActiveActor);
        int signature = ComputeContainerSyncSignature(searched, items);
        if (!forceResync && session.LastInventorySyncSignatures.TryGetValue(containerId, out int last) && last == signature)
            return;
        session.LastInventorySyncSignatures[containerId] = signature;

        var list = items.Select(item => item.Clone()).ToList();
        foreach (var item in list)
            SilenceSnapshotItem(item);
        if (_activeContainers.TryGetValue(containerId, out var container))
            container.MarkFullSyncSent();

        QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(message =>
        {
            message.TransferType = LargeDataTransferTypes.InventorySync;
            message.DataStream = new LargeDataInventorySync
            {
                entityId = containerId,
                hasBeenSearched = searched,
                ItemList = list
            };
        }));
    }

    /// <summary>The client opened a container and wants its contents.</summary>
    public void RequestInventorySync(AccountSession session, RequestInventorySyncMsg msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null)
            return;
        // A container of the world tells its scripts it is being opened.
        if (msg.ContainerEntityId != actor.EntityId)
            _worldState.ObjectManager[msg.ContainerEntityId]?.NotifyContainerOpening(session);
        SendContainerFullSync(session, msg.ContainerEntityId, Actor.NormalizePlayerLevel(session.PlayerSession?.Level ?? 1), msg.ForceFullSync);
    }

    public void EquipItem(AccountSession session, RequestEquipItemsMsg msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null)
            return;
        Equip(actor.EntityId, true, msg.ItemList);
        foreach (uint handle in msg.ItemList)
            if (actor.Inventory?.GetItem(handle) is { } item)
                _worldState.StoryTellers?.NotifyItemEquipped(actor, item.ItemFormID);
    }

    public void UnequipItem(AccountSession session, RequestUnequipItemsMsg msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null)
            return;
        Equip(actor.EntityId, false, msg.ItemList);
        foreach (uint handle in msg.ItemList)
            if (actor.Inventory?.GetItem(handle) is { } item)
                _worldState.StoryTellers?.NotifyItemUnequipped(actor, item.ItemFormID);
        // With the weapon gone the actor may fight unarmed again.
        CheckIfUnarmed(actor.EntityId);
    }

    /// <summary>Binds items to quick keys; the lists pair item i with key i.</summary>
    public void SetFavoriteItem(AccountSession session, RequestSetFavoriteItemsMsg msg)
    {
        var inventory = session?.ActiveActor?.Inventory;
        if (inventory == null)
            return;
        for (int i = 0; i < Math.Min(msg.itemList.Count, msg.quickKeyList.Count); i++)
            inventory.SetQuickKey(msg.itemList[i], (sbyte)msg.quickKeyList[i]);
    }

    /// <summary>
    /// Opens a vendor's trade menu for the player: the stock is sent, then the menu. The client
    /// confirms the opening; without it the menu is sent again once after VendorOpenFallbackSeconds.
    /// Trades on this container then go through the menu's faction and currency.
    /// </summary>
    public void OpenVendorMenu(AccountSession session, uint vendorId, uint containerId, uint factionId, bool sellOnly)
    {
        var actor = session?.ActiveActor;
        if (actor == null || containerId == 0)
            return;

        var fact = DataService.Get<FACT>(factionId);
        var menu = new VendorMenu
        {
            VendorId = vendorId,
            ContainerId = containerId,
            Faction = factionId,
            Currency = fact?.Vendorbuycurrency is > 0 and var currency ? currency : CapsCurrency,
            SellOnly = sellOnly,
        };
        vendorMenus[actor.EntityId] = menu;

        SendContainerFullSync(session, containerId, Actor.NormalizePlayerLevel(session.PlayerSession?.Level ?? 1), true);
        actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(snapshot => snapshot.VendorCurrencyAmount = (ushort)Math.Min(VendorBalance(actor, fact), ushort.MaxValue));
        SendVendorMenu(session, menu);
        _worldState.TimerService.CreateTimer(VendorOpenFallbackSeconds, _ =>
        {
            if (!menu.Opened && vendorMenus.TryGetValue(actor.EntityId, out var open) && open == menu)
                SendVendorMenu(session, menu);
        });
    }

    private void SendVendorMenu(AccountSession session, VendorMenu menu) => QueueService.Queue(session, MessageTransformer.New<ContainerInteractionMsg>(item =>
    {
        item.InteractType = InteractTypes.OpenMenu;
        item.VendorId = menu.VendorId;
        item.ContainerRefId = menu.ContainerId;
        item.VendorFactionId = menu.Faction;
        item.SellOnly = menu.SellOnly;
    }));

    /// <summary>
    /// Trades on the player's open vendor menu; false when the message is not about it.
    /// </summary>
    private bool HandleVendorInteraction(AccountSession session, ContainerInteractionMsg msg)
    {
        var actor = session?.ActiveActor;
        if (actor == null || !vendorMenus.TryGetValue(actor.EntityId, out var menu) || menu.ContainerId != msg.ContainerRefId)
            return false;

        switch (msg.InteractType)
        {
            case InteractTypes.OpenMenu:
                menu.Opened = true;
                break;
            case InteractTypes.PurchaseValue:
                BuyFromVendor(session, menu, msg);
                break;
            case InteractTypes.SellValue:
                SellToVendor(session, menu, msg);
                break;
            case InteractTypes.CloseMenu:
                vendorMenus.TryRemove(actor.EntityId, out _);
                break;
        }
        return true;
    }
}
