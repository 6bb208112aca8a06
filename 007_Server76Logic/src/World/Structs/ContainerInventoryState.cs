/*
 * Holds one entity's inventory: item stacks keyed by a server item ID, per-form currency totals,
 * and a queue of client update operations. Changes made through AddItem, DeleteItem, ClearSynced
 * and the equip methods go through ItemUpdate, which appends an operation under a lock to this
 * entity's single pending record, and GetInventorySync later takes and empties that queue. Other
 * changes such as Remove, RemoveFromTracking, Clear and SetQuickKey queue nothing and only notify
 * the world's inventory manager. WeaponLookup records which form IDs are WEAP records so that
 * weapon queries look up only those items. Melee detection depends on SetMeleeId having been given
 * the weapon's server item key.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.World.Structs;

public class ContainerInventoryState
{
    /// <summary>
    /// Pending client operations for this entity. ItemUpdate, GetInventorySync, ClearPendingUpdates
    /// and Clear all lock on this bag itself.
    /// </summary>
    private ConcurrentBag<LargeDataInventoryUpdate.InventoryUpdateEntity> inventoryUpdateEntities;
    /// <summary>
    /// Upper bound that ClampStackCount applies to every stack count.
    /// </summary>
    public const uint MaxStackCount = 268_435_455;

    private readonly WorldStateService worldState;

    public uint EntityId { get; private set; }
    public bool Searched { get; private set; }
    public ConcurrentDictionary<uint, uint> Currencies { get; private set; }
    public ConcurrentDictionary<uint, uint> Components { get; private set; }
    public ConcurrentDictionary<uint, uint> DropItems { get; private set; }

    public bool IsStash { get; private set; }
    
    public uint AttachedActorId { get; private set; }
    /// <summary>
    /// True while operations are queued and GetInventorySync has not yet taken them.
    /// </summary>
    public bool HasInventorySync => inventoryUpdateEntities.Count != 0;

    // True once inventory sync has been sent to a client at least once.
    public bool HasSentFullSync { get; private set; }
    public void MarkFullSyncSent() { HasSentFullSync = true; }

    /// <summary>
    /// Keyed by the server item ID, which comes from the ITEM pool in the full AddItem or from
    /// SerializeID in the single-item AddItem. Values are live objects that the methods below
    /// change in place.
    /// </summary>
    private ConcurrentDictionary<uint, InventoryItemNetworkData> Items { get; set; }
    
    /// <summary>
    /// Only used through Contains, so a form ID added more than once changes no result.
    /// </summary>
    public ConcurrentBag<uint> WeaponLookup { get; private set; } = new();
    /// <summary>
    /// Counts entries, so a stack left at count 0 still makes the inventory non-empty.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    

    public ContainerInventoryState(WorldStateService worldState, uint entityId, bool isStash, uint attachedActor )
    {
        this.worldState = worldState;
        EntityId = entityId;
        IsStash = isStash;
        AttachedActorId = attachedActor;
        Items = new ConcurrentDictionary<uint, InventoryItemNetworkData>();
        Currencies = new ConcurrentDictionary<uint, uint>();
        Components = new ConcurrentDictionary<uint, uint>();
        DropItems = new ConcurrentDictionary<uint, uint>();
        inventoryUpdateEntities = new();
    }
    
    /// <summary>
    /// Tries the argument as a server key first, then returns the first stack whose form ID
    /// matches, or null. With several stacks of one form, which one comes first depends on
    /// dictionary enumeration order.
    /// </summary>
    public InventoryItemNetworkData GetItem(uint entityId)
    {            
        if (Items.TryGetValue(entityId, out var item))
            return item;

        var pair = Items.FirstOrDefault(item => item.Value.ItemFormID == entityId);
        return pair.Value;
    }

    // Clamps a stack count to the range 0..MaxStackCount.
    internal static uint ClampStackCount(long value)
    {
        // For example, -5 gives 0, 300,000,000 gives MaxStackCount, and 42 stays 42. Taking a long
        // lets callers pass a sum of two counts without it overflowing first.
        if (value <= 0) return 0;
        if (value > MaxStackCount) return MaxStackCount;
        return (uint)value;
    }

        /// <summary>
        /// Returns the server ID of the stack that was changed or created. A non-instanced add of a
        /// form that FormStacks accepts merges into an existing non-instanced stack, so adding 2 to
        /// a stack of 3 gives 5, queues a Change and returns the existing key. Any other add takes
        /// a new pool ID and queues an Add. A new stack with a negative count starts at 1, and a
        /// count of 0 stays 0.
        /// </summary>
        public uint AddItem( uint itemFormID,
        bool isDefaultItem = false,
        sbyte quickKeyIndex = -2,
        bool supressFanfare = true,
        bool skipExtraDisplayCustomName = false,
        ItemTransferReason transferReason = ItemTransferReason.INVENTORY_ADD,
        List<ExtraDataBase> extraData = null,
        int count = 1,
        bool isEquipped = false,
        bool showHudDamage = false,
        bool playSound = false,
        uint  predictiveSpendResolveCount = 0,
        bool isEquipStateLocked = false,
        bool isInstancedItem = false,
        bool isInDisplayCase = false)
        {
            // When no stacking applies, itemMatch is a default pair whose Value is null, and that
            // leads to the new-item path.
            var itemMatch = !isInstancedItem && worldState.Inventories.FormStacks(itemFormID) ?
                Items.FirstOrDefault(kv => kv.Value.ItemFormID == itemFormID && !kv.Value.InstancedItem) :
                default;

            if (itemMatch.Value != null)
            {
                // A negative count lowers the stack, and ClampStackCount stops it at 0 rather than
                // wrapping.
                long sum = itemMatch.Value.Count + count;
                itemMatch.Value.Count = ClampStackCount(sum);
                // OR-ing means a merge can equip a stack but never unequips it.
                itemMatch.Value.IsEquipped |= isEquipped;
                itemMatch.Value.SupressFanfare = supressFanfare;
                // In this branch isInstancedItem is always false, because a match is only searched
                // for non-instanced adds.
                itemMatch.Value.InstancedItem = isInstancedItem;
                itemMatch.Value.IsInDisplayCase = isInDisplayCase;

                // A stack stays marked as default only while every add to it is a default add; one
                // non-default add clears the flag for good.
                if (!isDefaultItem)
                {
                    itemMatch.Value.IsDefaultItem = false;
                }

                if (extraData != null)
                {
                    // Replaces the stack's extra data completely, keeping the first entry of each
                    // ExtraDataType.
                    itemMatch.Value.ExtraDataList =
                        extraData.DistinctBy(item => item.ExtraDataType).ToList();
                }
                else
                {
                    // Guarantees ExtraDataList is never null after a merge with no extra data.
                    itemMatch.Value.ExtraDataList ??= new();
                }

                uint serverItemId = itemMatch.Key;

                Logging.Write(LogLevel.Debug,$"[Container] Changing item {itemFormID.ToString("X")} [{serverItemId.ToString("X")}] x{count} for container {EntityId.ToString("X")} (instanced {isInstancedItem})");
                ItemUpdate(itemMatch.Value, LargeDataInventoryUpdate.OperationTypes.Change);
                return serverItemId;
            }

            var serverItemID = worldState.PoolService.GetFreeID(PoolTypes.ITEM);
            

            // Registers weapon forms so that GetEquippedWeapon and GetWeapons will consider them.
            if (worldState.DataService.Exists<WEAP>(item => item.FormID == itemFormID))
            {
                WeaponLookup.Add(itemFormID);
            }
            Items.TryAdd(serverItemID, new InventoryItemNetworkData()
            {
                SerializeID =
                    serverItemID
                ,
                ItemFormID = itemFormID,
                IsDefaultItem = isDefaultItem,
                QuickKeyIndex = quickKeyIndex,
                SupressFanfare = supressFanfare,
                SkipExtraDisplayCustomNameSync = skipExtraDisplayCustomName,
                ITEM_TRANSFER_REASON = transferReason,
                ExtraDataList = extraData?.DistinctBy(item => item.ExtraDataType).ToList()
                                ?? new List<ExtraDataBase>(),
                Count = count < 0
                    ? 1
                    : ClampStackCount(count),
                IsEquipped = isEquipped,
                ShowHUDDamage = showHudDamage,
                PlaySound = playSound,
                PredictiveSpendResolveCount = predictiveSpendResolveCount,
                IsEquipStateLocked = isEquipStateLocked,
                InstancedItem = isInstancedItem });
            
            Logging.Write(LogLevel.Debug,$"[Container] Adding item {itemFormID.ToString("X")} [{serverItemID.ToString("X")}] x{count} to container {EntityId.ToString("X")} (instanced {isInstancedItem}, equipped {isEquipped})");
            // Reads the stored entry back by its key so that the queued Add describes the instance
            // that is held.
            ItemUpdate(Items[serverItemID], LargeDataInventoryUpdate.OperationTypes.Add);
            return serverItemID;
        }


        /// <summary>
        /// Drops the entry without queuing a client Remove; only the inventory manager hears about
        /// it. Unknown IDs do nothing.
        /// </summary>
        public void RemoveFromTracking(uint serverHandleID)
        {
            if (Items.TryRemove(serverHandleID, out _))
                NotifyInventoryChanged();
        }

        private void NotifyInventoryChanged()
        {
            worldState?.Inventories?.NotifyInventoryChanged(this);
        }
        /// <summary>
        /// Throws away queued operations, so clients never receive them.
        /// </summary>
        public void ClearPendingUpdates()
        {
            lock (inventoryUpdateEntities)
            {
                inventoryUpdateEntities.Clear();
            }
        }
        
        /// <summary>
        /// For example, a stack of 3 becomes 2 and queues a Change, while a stack of 1 is removed
        /// and queues a Remove. An unknown handle does nothing.
        /// </summary>
        public void DeleteItem(uint serverHandleID, bool deleteWholeStack = false)
        {
            if (Items.TryGetValue(serverHandleID, out var item))
            {
                // A stack of more than one loses a single unit unless deleteWholeStack is set; a
                // stack of 1 or 0 is removed and a Remove is queued.
                if (item.Count > 1 && !deleteWholeStack)
                {
                    item.Count--;;
                    ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);
                }
                else
                {
                    Items.TryRemove(serverHandleID, out _);
                    // The Remove operation is built from the item that was just removed, so the
                    // client still learns which ID went away.
                    ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Remove);

                }
            }
        }

        /// <summary>
        /// Returns false when the handle is unknown. -2 means no slot, as in AddItem's default. Any
        /// other index is held by at most one item: if item A holds slot 3 and B is set to 3, A
        /// falls back to -2. No client operation is queued.
        /// </summary>
        public bool SetQuickKey(uint serverHandleID, sbyte quickKeyIndex)
        {
            if (!Items.TryGetValue(serverHandleID, out var item)) return false;

            if (quickKeyIndex != -2)
            {
                foreach (var other in Items.Values)
                {
                    if (other != item && other.QuickKeyIndex == quickKeyIndex)
                        other.QuickKeyIndex = -2;
                }
            }

            item.QuickKeyIndex = quickKeyIndex;
            NotifyInventoryChanged();
            return true;
        }

        /// <summary>
        /// Matches either a form ID or a server ID, because both arrive in the same uint argument.
        /// </summary>
        public bool HasItem(uint itemID)
        { 
            return Items.Any(item => item.Value.ItemFormID == itemID || item.Value.SerializeID == itemID);
        }
        
        public bool IsItemEquipped(uint itemID)
        { 
            return Items.Any(item => (item.Value.ItemFormID == itemID || item.Value.SerializeID == itemID) && item.Value.IsEquipped);
        }
       
        /// <summary>
        /// Copies and clears under one lock, so each queued operation is returned exactly once even
        /// if ItemUpdate runs at the same time.
        /// </summary>
        public List<LargeDataInventoryUpdate.InventoryUpdateEntity> GetInventorySync()
        {
            lock (inventoryUpdateEntities)
            {
                var update = inventoryUpdateEntities.ToList();
                inventoryUpdateEntities.Clear();
                return update;
            }
        }
        
        /// <summary>
        /// Every call, whatever the operation, invalidates the owning actor's cached armor resists
        /// for armor items and adds one operation to this entity's pending record.
        /// </summary>
        public void ItemUpdate(InventoryItemNetworkData item, LargeDataInventoryUpdate.OperationTypes operation = LargeDataInventoryUpdate.OperationTypes.Change)
        {
            // Drop the actor's armor cache if this item is armor so its
            // armor resists are recomputed on the next query.
            if (worldState?.ArmorInfo?.IsArmor(item.ItemFormID) == true)
            {
                // A container with an attached actor invalidates that actor; otherwise the entity
                // itself is treated as the actor.
                uint actorId = AttachedActorId != 0 ? AttachedActorId : EntityId;
                // Regular actors are searched first, then peer actors.
                var actor = worldState?.ActorManager?.GetActor(actorId)
                         ?? worldState?.ActorManager?.GetPeerActor(actorId);
                actor?.InvalidateArmorResists();
            }

            // EquipState is left out here, so equip and unequip changes queue a client operation
            // without notifying the inventory manager.
            if (operation is
                LargeDataInventoryUpdate.OperationTypes.Add
                or LargeDataInventoryUpdate.OperationTypes.Remove
                or LargeDataInventoryUpdate.OperationTypes.Change
                or LargeDataInventoryUpdate.OperationTypes.Clear)
            {
                NotifyInventoryChanged();
            }

            if (operation == LargeDataInventoryUpdate.OperationTypes.Change
                || operation == LargeDataInventoryUpdate.OperationTypes.EquipState)
            {
                Logging.Write(LogLevel.Debug, $"[InvDiag] {operation} entity {EntityId:X} item {item.SerializeID:X} form {item.ItemFormID:X} equipped {item.IsEquipped}");
            }

            lock (inventoryUpdateEntities)
            {
                // The operation carries item.Clone() rather than the live item held in Items.
                var op = new LargeDataInventoryUpdate.Operations
                {
                    OperationType = operation,
                    OperationData = new LargeDataInventoryUpdate.OpTypeItemData()
                    {
                        inventoryItem = item.Clone()
                    }
                };

                // Operations build up, in call order, in the one record for this EntityId. A new
                // record is created only when none exists, for example after GetInventorySync has
                // emptied the queue.
                if (inventoryUpdateEntities.Any(a => a.entityID == EntityId))
                {
                    var prior = inventoryUpdateEntities.LastOrDefault(l => l.entityID == EntityId);

                    if (prior != null)
                    {
                        prior.operations.Add(op);
                        return;
                    }
                }

                inventoryUpdateEntities.Add(new LargeDataInventoryUpdate.InventoryUpdateEntity
                {
                    entityID = EntityId,
                    operations = new () {op}
                });
            }
        }

        public (InventoryItemNetworkData, WeaponAmmoMapModel) GetEquippedWeapon()
        {
            // The first equipped non-thrown, non-melee weapon wins. Otherwise
            // the equipped melee weapon is returned, and only then the first
            // equipped thrown weapon.
            InventoryItemNetworkData thrownItem = null;
            InventoryItemNetworkData meleeItem = null;
            WeaponAmmoMapModel thrownWeapon = null;
            WeaponAmmoMapModel meleeWeapon = null;

            // Skips unequipped items, forms not in WeaponLookup and forms that WeaponInfo does not
            // know. If several ranged weapons are equipped, the one returned depends on
            // enumeration order. With none found at all, the result is (null, null).
            foreach (var wep in Items)
            {
                var item = wep.Value;
                if (!item.IsEquipped) continue;
                if (!WeaponLookup.Contains(item.ItemFormID)) continue;

                var found = worldState.WeaponInfo.GetWeapon(item.ItemFormID);
                if (found == null) continue;

                if (found.IsThrown())
                {
                    thrownItem ??= item;
                    thrownWeapon ??= found;
                    continue;
                }

                // Melee status comes from the server key that SetMeleeId stored, not from weapon
                // data.
                if (wep.Key == _meleeWeaponId)
                {
                    meleeItem = item;
                    meleeWeapon = found;
                    continue;
                }

                return (item, found);
            }

            if (meleeItem != null)
                return (meleeItem, meleeWeapon);

            return (thrownItem, thrownWeapon);
        }
        
        /// <summary>
        /// Resets the inventory locally and also discards any pending client operations, so clients
        /// are not told. Components, DropItems and WeaponLookup are kept.
        /// </summary>
        public void Clear()
        {
            var wasDirty = !Items.IsEmpty || !Currencies.IsEmpty;

            Items.Clear();
            Currencies.Clear();

            if (wasDirty)
                NotifyInventoryChanged();

            lock (inventoryUpdateEntities)
            {
                inventoryUpdateEntities.Clear();
            }
        }
        
        public void ClearSynced()
        {
            // Queues a Clear with an empty item before wiping the data, so the client clears too.
            // Operations already pending stay in the queue ahead of it.
            ItemUpdate(new InventoryItemNetworkData(), LargeDataInventoryUpdate.OperationTypes.Clear);
            Items.Clear();
            Currencies.Clear();
        }
        
        public void SetAttachedActor(uint entityId)
        {
            AttachedActorId = entityId;
        }

        public List<InventoryItemNetworkData> GetAllItems()
        {
            // Count is unsigned, so != 0 filters exactly the zero-count stacks.
            return Items.Values
                .Where(item => item.Count != 0).ToList();
        }

        public List<InventoryItemNetworkData> GetAllItems(bool onlyEquippedItems)
        {
            return onlyEquippedItems
                ? Items.Values.Where(item => item.Count > 0 && item.IsEquipped).ToList()
                : GetAllItems();
        }

        /// <summary>
        /// Stores the caller's item under its own SerializeID and queues no client operation. If
        /// that key is already taken, the call is ignored, with no notification and no weapon
        /// registration.
        /// </summary>
        public void AddItem(InventoryItemNetworkData newItem)
        {
            if (Items.TryAdd(newItem.SerializeID, newItem))
            {
                NotifyInventoryChanged();

                if (!WeaponLookup.Contains(newItem.ItemFormID))
                {
                    if (worldState.DataService.Exists<WEAP>(item => item.FormID == newItem.ItemFormID))
                    {
                        WeaponLookup.Add(newItem.ItemFormID);
                    }
                }
            }
        }
        
        /// <summary>
        /// Tries the argument as a key first, then removes one stack of that form. No client
        /// operation is queued.
        /// </summary>
        public void Remove(uint serializeID)
        {
            var success = Items.TryRemove(serializeID, out _);

            // Items are often tracked by FormID and not serializeId
            if (!success)
            {
                var item = Items.FirstOrDefault(item => item.Value.ItemFormID == serializeID);

                if (item.Value != null)
                    success = Items.TryRemove(item.Key, out _);
            }

            if (success)
                NotifyInventoryChanged();
        }

        public uint GetCount()
        {
            // Counts entries, including stacks at count 0.
            return (uint)Items.Count;
        }

        public uint GetItemCount(uint formId)
        {
            // Goes through GetItem, so a server ID works too, and only one stack's count is
            // returned even if the form has several.
            var findItem = GetItem(formId);

            if (findItem != null)
                return findItem.Count;
            
            return 0;
        }

        public void ModifyCaps(AccountSession session, int capValue)
        {
               // Caps are currency form 15, the same form that ModifyCurrency checks for the caps
               // statistic.
               ModifyCurrency(session, 15, capValue);
        }

        public void ModifyCurrency(AccountSession session, uint currencyForm, int amount)
        {
            Currencies.TryGetValue(currencyForm, out var current);
            // uint plus int is computed as a long, so there is no overflow. For example, 10 plus
            // -25 gives -15, which clamps to 0, and the change reported is then -10.
            uint newTotal = (uint)Math.Clamp(current + amount, 0, uint.MaxValue);
            Currencies[currencyForm] = newTotal;

            // Only the change actually applied after clamping is reported.
            amount = (int)Math.Clamp((long)newTotal - current, int.MinValue, int.MaxValue);

            if (amount != 0)
                NotifyInventoryChanged();

            // Only gains in caps count toward the collected-caps statistic; spending is not
            // recorded.
            if (currencyForm == 15 && amount > 0)
                worldState.ChallengeManager?.RecordStat(session.ActiveActor, "Total Caps Collected", (uint)amount);

            // Each call rewrites the player's component with a copy of all currency totals, not
            // just the form that changed.
            session.ActiveActor.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
            {
                item.OwnedCurrency = Currencies.ToDictionary(a => a.Key, b => b.Value);
            }, isPrivate:false);

            // The client notification is queued even when the clamped change is 0.
            worldState.QueueService.Queue(session, MessageTransformer.New<PlayerCurrencyUpdateNotificationMsg>(item =>
            {
                item.Currencies = new ()
                {
                    new PlayerCurrencyUpdateNotificationMsg.Currency
                    {
                        CurrencyId = worldState.Inventories.GetCurrencyIndex(currencyForm),
                        bSilent = false,
                        iCurrencyAdded = amount,
                        iOldCurrencyAmount = (int)current,
                        iReason = 1
                    }
                };
            }));
        }

        public void UnequipCurrentWeapon()
        {
            // Only the weapon that GetEquippedWeapon picks is unequipped; other equipped weapons
            // keep their state.
            var (currentItem, _) = GetEquippedWeapon();

            if (currentItem != null)
            {
                currentItem.IsEquipped = false;
                ItemUpdate(currentItem, LargeDataInventoryUpdate.OperationTypes.EquipState);
            }
        }

        public void EquipWeapon(InventoryItemNetworkData weapon)
        {
            // Already-equipped or null weapons are ignored. The method does not check that the
            // weapon belongs to this container.
            if (weapon == null || weapon.IsEquipped)
            {
                return;
            }

            UnequipCurrentWeapon();

            // Equip requested item
            weapon.IsEquipped = true;
            ItemUpdate(weapon, LargeDataInventoryUpdate.OperationTypes.EquipState);
        }

        public (InventoryItemNetworkData item, WeaponAmmoMapModel weaponInfo) GetWeapon(uint weaponServerId)
        {
            // Looks up by server key only and does not consult WeaponLookup; the result is (null,
            // null) if the key is missing or WeaponInfo does not know the form.
            var potentialWeapon = Items.Where(item => item.Key == weaponServerId).FirstOrDefault();

            if (potentialWeapon.Value != null)
            {
                var weaponInfo = worldState.WeaponInfo.GetWeapon(potentialWeapon.Value.ItemFormID);

                if (weaponInfo != null)
                {
                    return (potentialWeapon.Value, weaponInfo);
                }
            }

            return (null, null);
        }

        public IEnumerable<(InventoryItemNetworkData item, WeaponAmmoMapModel weaponInfo)> GetWeapons()
        {
            // Lazy: Items and WeaponLookup are read when the caller enumerates, not when the
            // method is called.
            var weaponAmmo = Items.Where(item => WeaponLookup.Contains(item.Value.ItemFormID));

            foreach (var weapon in weaponAmmo)
            {
                var weaponInfo = worldState.WeaponInfo.GetWeapon(weapon.Value.ItemFormID);

                if (weaponInfo != null)
                    yield return (weapon.Value, weaponInfo);
            }
        }
        
        /// <summary>
        /// Server item key of the melee weapon. 0 means none has been set.
        /// </summary>
        private uint _meleeWeaponId;

        public (InventoryItemNetworkData item, WeaponAmmoMapModel weaponInfo) GetMeleeWeapon()
        {
            // Gives a default pair when no melee is set, when the key has left Items, or when
            // WeaponInfo does not know the form.
            if (_meleeWeaponId != 0 && Items.TryGetValue(_meleeWeaponId, out var item) && item != null)
            {
                var weaponInfo = worldState.WeaponInfo.GetWeapon(item.ItemFormID);

                if (weaponInfo != null)
                {
                    return (item, weaponInfo);
                }
            }

            return (default, default);
        }
        
        public void SetMeleeId(uint meleeWeaponID)
        {
            // Stores the key without checking it, so a key that is not yet in Items simply matches
            // nothing.
            _meleeWeaponId = meleeWeaponID;
        }
        
        
        
    }
