/*
 * Handles the ammunition and item side of inventories: HUD ammo references, magazine round counts,
 * predicted spends, equip and removal updates, full syncs, dropped loot bags and loadout commits.
 * Most operations look up the entity's ContainerInventoryState in _activeContainers, change item
 * fields in place, then call ItemUpdate with an operation type so the change reaches the client.
 * Equip runs EnsureMagazineLoaded and UnequipPlayerUnarmed before its EquipState update, then
 * refreshes the ammo reference through UpdateWeaponAmmoRef. GetSync clears the synced container's
 * pending per-item updates, and a dropped item is handed to PrepareOrAddToLootBag before a loot
 * bag object is tracked for it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataInventoryUpdate;
using static Server76.Logic.World.Classes.Actor;
using Common = Server76.Logic.Common;

namespace Server76.Logic.World.Classes
{
    public partial class InventorySystem
    {
        /// <summary>
        /// Recomputes the HUD ammo reference for a session-bound actor that has an active
        /// container. The reference is the SerializeID of the container item whose form matches the
        /// equipped mod's AmmoId. It stays InvalidEntity when there is no equipped mod, when AmmoId
        /// is 0, or when the player holds none of that ammo.
        /// </summary>
        public void UpdateWeaponAmmoRef(uint entityId)
        {
            if (!_worldState.ActorManager.TryGetActor(entityId, out Actor actor) || !actor.IsSessionBound)
                return;
            if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState container))
                return;

            var (equippedWeapon, equippedMod) = container.GetEquippedWeapon();

            uint ammoRef = InvalidEntity;
            if (equippedMod != null && equippedMod.AmmoId != 0)
            {
                var ammoItem = container.GetItem(equippedMod.AmmoId);
                if (ammoItem != null) ammoRef = ammoItem.SerializeID;
            }

            // The reference is written even when it is InvalidEntity, so unequipping or running
            // out of ammo also clears the HUD value.
            actor.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.WeaponAmmoRefID = ammoRef);
        }

        // Give a freshly-equipped magazine weapon a full magazine if it has no loaded round count.
        // Returns true when the weapon's extra data was changed.
        public bool EnsureMagazineLoaded(InventoryItemNetworkData weaponItem)
        {
            if (weaponItem == null) return false;
            // The list is created before the clip check, so an item with a null list leaves here
            // with an empty list even when false is returned.
            weaponItem.ExtraDataList ??= new List<ExtraDataBase>();

            int clipSize = _worldState.WeaponInfo.GetWeapon(weaponItem.ItemFormID)?.ClipSize ?? 0;
            // Any existing ExtraDataAmmo entry blocks a refill, including one whose count is 0.
            // For example, an item with a 30-round clip and no ammo entry gets AmmoCount 30; the
            // same item with an emptied entry stays at 0.
            if (clipSize < 1 || weaponItem.ExtraDataList.OfType<ExtraDataAmmo>().Any()) return false;

            weaponItem.ExtraDataList.Add(new ExtraDataAmmo() { AmmoCount = (uint)clipSize });
            Logging.Write(LogLevel.Info, "EnsureMagazineLoaded {0}: loaded {1} rounds", weaponItem.ItemFormID.ToHex(), clipSize);
            return true;
        }

        // Server-side bolt emulation: ammo just spent on a single-clip weapon was the
        // chambered round, so the gun ends up empty and the player has to rack the bolt
        // to load the next clip. Zeroes the weapon's ExtraDataAmmo (so the clip-EMPTY
        // condition reads false) and clears the player's active ammo ref (so the HUD
        // stops showing a round count that's no longer there).
        public void ClearChamberedRound(uint entityId, uint weaponFormId)
        {
            if (!_worldState.ActorManager.TryGetActor(entityId, out Actor actor) || !actor.IsSessionBound)
                return;
            if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState container))
                return;

            // The capacity comes from the WEAP record in DataService, while EnsureMagazineLoaded
            // and DecrementMagazine read ClipSize from WeaponInfo.
            var clipSize = _worldState.DataService.Get<WEAP>(weaponFormId)?.Data?.Capacity;
            // A missing record or Data gives a null capacity, which also fails this test, so only
            // a capacity of exactly 1 goes on.
            if (clipSize != 1) return;

            var (weaponItem, _) = container.GetEquippedWeapon();
            if (weaponItem == null) return;

            var ammo = weaponItem.ExtraDataList?.OfType<ExtraDataAmmo>().FirstOrDefault();
            if (ammo == null || ammo.AmmoCount == 0) return;

            ammo.AmmoCount = 0;
            // The update is sent only when a nonzero count was actually cleared; an already empty
            // weapon returns above without a message.
            container.ItemUpdate(weaponItem);

            actor.UpdateComponent<PlayerCoreSnapshotComponent>(item => item.WeaponAmmoRefID = InvalidEntity);
        }

        // Deduct an item that was consumed by a predicted usage (fired ammo, thrown weapon): the
        // client already showed the deduction locally, so ack the spend with
        // PredictiveSpendResolveCount instead of pushing a full inventory update it would then
        // fold on top of its own prediction.
        public void ConsumePredicted(uint entityId, InventoryItemNetworkData item, uint quantity = 1)
        {
            if (item == null || quantity == 0) return;
            if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState container)) return;

            // The ack flag and resolve count are set before either ItemUpdate call so that update
            // carries the predicted-spend acknowledgement.
            item.bHasAckItemData = true;
            item.PredictiveSpendResolveCount = quantity;
            // Example: Count 3 with quantity 1 leaves 2 and keeps the stack. Count 1 with quantity
            // 1, or any quantity at or above Count, goes to the else branch.
            if (item.Count > quantity)
            {
                item.Count -= quantity;
                container.ItemUpdate(item);
                // On a surviving stack the ack fields are reset after the update, so later updates
                // for the same item carry no stale spend acknowledgement.
                item.bHasAckItemData = false;
                item.PredictiveSpendResolveCount = 0;
            }
            else
            {
                item.Count = 0;
                container.ItemUpdate(item);
                // A depleted item is sent once with Count 0 and is then dropped from tracking. Its
                // ack fields are left set because the item is no longer tracked.
                container.RemoveFromTracking(item.SerializeID);
            }
            Logging.Write(LogLevel.Info, "ConsumePredicted {0} [{1}] x{2}: {3} left", item.ItemFormID.ToHex(), item.SerializeID.ToHex(), quantity, item.Count);
        }

        /// <summary>
        /// A thrown weapon always spends exactly one unit through the predicted path.
        /// </summary>
        public void ConsumeThrownWeapon(uint entityId, InventoryItemNetworkData item)
        {
            ConsumePredicted(entityId, item, 1);
        }

        // Deduct one round from a magazine weapon's loaded count.
        public void DecrementMagazine(uint entityId, InventoryItemNetworkData weaponItem)
        {
            if (weaponItem == null) return;
            // Weapons whose clip holds fewer than two rounds, or that WeaponInfo does not know,
            // return here; a single-round clip is emptied by ClearChamberedRound instead.
            if ((_worldState.WeaponInfo.GetWeapon(weaponItem.ItemFormID)?.ClipSize ?? 0) < 2) return;

            var ammo = weaponItem.ExtraDataList?.OfType<ExtraDataAmmo>().FirstOrDefault();
            if (ammo == null || ammo.AmmoCount == 0) return;
            // Only the in-memory count changes. No ItemUpdate is sent here, so the client learns
            // the new count from whatever update next carries this item.
            ammo.AmmoCount--;
        }

        // Re-sends a worn item as an EquipState update.
        // Only meant for idempotent re-pushes (refreshing clip capacity to HUD after an attachment change) - where the client has to accept the update.
        public void ReassertEquipState(uint entityId, InventoryItemNetworkData item)
        {
            // A missing item or container is ignored silently, unlike Equip, which logs both
            // cases.
            if (item == null || !_activeContainers.TryGetValue(entityId, out ContainerInventoryState container)) return;
            container.ItemUpdate(item, OperationTypes.EquipState);
        }

        /// <summary>
        /// Sets the equip flags on the container item whose id is item, pushes an EquipState
        /// update, then recomputes the HUD ammo reference. showFanfare is stored inverted, so the
        /// default false suppresses fanfare.
        /// </summary>
        public void Equip(uint entityId, bool equip, uint item, bool showOnHUD = false, bool showFanfare = false)
        {
            if (_activeContainers.ContainsKey(entityId))
            {
                ContainerInventoryState container = _activeContainers[entityId];
                var itemData = container.GetItem(item);
                if (itemData != null)
                {
                    itemData.IsEquipped = equip;
                    itemData.ShowHUDDamage = showOnHUD;
                    itemData.SupressFanfare = !showFanfare;

                    itemData.ExtraDataList ??= new List<ExtraDataBase>();

                    // EnsureMagazineLoaded and UnequipPlayerUnarmed run only on equip, and before
                    // ItemUpdate, so the EquipState update already carries the loaded round count.
                    if (equip)
                    {
                        // A magazine weapon with no round count yet gets a full magazine.
                        EnsureMagazineLoaded(itemData);

                        UnequipPlayerUnarmed(entityId, container, itemData);
                    }

                    container.ItemUpdate(itemData, OperationTypes.EquipState);

                    // This runs after the EquipState update on both equip and unequip, so the ammo
                    // reference follows whichever weapon is now equipped.
                    UpdateWeaponAmmoRef(entityId);
                }
                else
                {
                    Logging.Write(LogLevel.Info, "Item not found for equip state {2} - item {1} from entity {0}",
                    entityId.ToHex(), item.ToString(), equip);
                }
            }
            else
            {
                Logging.Write(LogLevel.Info, "Container not found for entity {0}", entityId.ToHex());
            }
        }

        // Clear the ITEM_TRANSFER_REASON/ShowHUDDamage/PlaySound values a snapshot-builder item arrives with.
        internal static void SilenceSnapshotItem(InventoryItemNetworkData item)
        {
            item.ITEM_TRANSFER_REASON = ItemTransferReason.NONE;
            item.ShowHUDDamage = false;
            item.PlaySound = false;
            // Fanfare is suppressed here as well, so sync entries never trigger the pickup
            // fanfare.
            item.SupressFanfare = true;
        }

        /// <summary>
        /// Builds an INITIAL_SYNC large-data message for either the actor's own container or its
        /// stash container. The item list is cloned and silenced before it is placed in the
        /// message.
        /// </summary>
        public BaseGameNetworkMessage GetSync(Actor actor, bool getStash = false, bool skipNotification = false)
        {
            (bool PowerArmored, List<InventoryItemNetworkData> ItemList) itemsFor;
            if (getStash)
            {
                var components = actor.GetComponent<PlayerCoreSnapshotComponent>();
                itemsFor = GetItemsFor(components.StashContainerID, 1, actor);
            }
            else
            {
                itemsFor = GetItemsFor(actor.EntityId, 1, actor);
            }

            // The cloned entries are the ones that SilenceSnapshotItem resets below and that go
            // into the message.
            var itemList = itemsFor.ItemList.Select(i => i.Clone()).ToList();

            // This must match the container passed to GetItemsFor above, so pending updates are
            // cleared on the same container that the message's entityId names.
            uint syncedContainerId = getStash
                ? actor.GetComponent<PlayerCoreSnapshotComponent>().StashContainerID
                : actor.EntityId;
            // If the synced container is not active, the message is still built but no pending
            // updates are cleared.
            if (_activeContainers.TryGetValue(syncedContainerId, out var syncedContainer))
            {
                // A full sync supersedes every per-item dirty flag (stale EquipState queued
                // before a reconnect would otherwise get flushed on top of the fresh sync).
                syncedContainer.ClearPendingUpdates();
                syncedContainer.MarkFullSyncSent();
            }

            foreach (var item in itemList)
            {
                SilenceSnapshotItem(item);
            }

            var message = MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.INITIAL_SYNC;
                item.DataStream = new LargeDataInventorySync
                {
                    entityId = syncedContainerId,
                    hasBeenSearched = false,
                    ItemList = itemList
                };
            });
            Logging.Write(LogLevel.Debug, "Created Inv Sync for {0}", actor.EntityId.ToHex());
            return message;
        }

        /// <summary>
        /// Removes the whole stack of the item matched by formId. A missing container and a missing
        /// item produce the same "not found" log line.
        /// </summary>
        public void Remove(uint entityId, uint formId, bool showOnHUD = false)
        {
            if (_activeContainers.ContainsKey(entityId))
            {
                ContainerInventoryState container = _activeContainers[entityId];
                var item = container.GetItem(formId);
                if (item != null)
                {
                    // Count is zeroed before the Remove update so the client receives a zero count
                    // for the entry.
                    item.Count = 0;
                    item.ShowHUDDamage = showOnHUD;
                    // The item leaves the container before the Remove update is queued; the update
                    // still uses the local item reference, which carries the zeroed count.
                    container.Remove(item.SerializeID);

                    container.ItemUpdate(item, OperationTypes.Remove);

                    Logging.Write(LogLevel.Info, "Removing item {1} from entity {0}",
                        entityId.ToHex(), formId.ToString());
                    return;
                }
            }

            Logging.Write(LogLevel.Info, "Item not found for removal - item {1} from entity {0}",
                entityId.ToHex(), formId.ToString());
        }

        /// <summary>
        /// Removes quantity of an item; without a quantity the whole stack goes (the count is
        /// clamped below).
        /// </summary>
        public void RemoveSome(uint entityId, uint formId, uint quantity = uint.MaxValue, bool showOnHUD = false)
        {
            if (_activeContainers.ContainsKey(entityId))
            {
                Logging.Write(LogLevel.Info, "Removing item {1} from entity {0}",
                    entityId.ToHex(), formId.ToString());

                ContainerInventoryState container = _activeContainers[entityId];

                var item = container.GetItem(formId);
                if (item != null)
                {
                    // Clamp: a remove-all that pads past the on-hand count arrives as quantity == UInt32.MaxValue,
                    // so unclamped (Count - quantity) wraps around to ~4 billion.
                    item.Count = quantity >= item.Count ? 0 : item.Count - quantity;
                    item.ShowHUDDamage = showOnHUD;
                    // Partial and full removals through this method are both tagged DROPPED_ITEM,
                    // whatever the caller's reason.
                    item.ITEM_TRANSFER_REASON = ItemTransferReason.DROPPED_ITEM;

                    if (item.Count == 0)
                    {
                        container.Remove(item.SerializeID);
                        container.ItemUpdate(item, OperationTypes.Remove);
                    }
                    else
                    {
                        container.ItemUpdate(item);
                    }
                }
                else
                {
                    Logging.Write(LogLevel.Info, "Item not found for removal - item {1} from entity {0}",
                        entityId.ToHex(), formId.ToString());
                }
            }
        }

        /// <summary>
        /// Indexes _activeContainers directly, so the entity must have an active container; Exists
        /// reports whether it does.
        /// </summary>
        public uint GetQuantity(uint entityId, uint formId)
        {
            return _activeContainers[entityId].GetItemCount(formId);
        }

        public bool GetEquipped(uint entityId, uint itemId)
        {
            return _activeContainers[entityId].IsItemEquipped(itemId);
        }

        /// <summary>
        /// Builds object-instance extra data from a list of mod form ids. Each mod is stored as its
        /// index from GetIndexOfoMod with mod data index 0 and enabled. ModCount is taken from the
        /// built list, so an empty input gives a count of 0 and an empty ModList.
        /// </summary>
        public ExtraDataObjectInstance GetExtraData(List<uint> modIDs, byte templateIndex = 0, short level = 50)
        {
            var mods = new List<ExtraDataObjectInstance.ItemMods>();
            foreach (var modID in modIDs)
            {
                mods.Add(new ExtraDataObjectInstance.ItemMods()
                {
                    index = _worldState.DataService.GetIndexOfoMod(modID),
                    ModData_Index = 0,
                    ModData_Disabled = false
                });
            }

            return new ExtraDataObjectInstance()
            {
                ExtraDataType = ExtraData.OBJECT_INSTANCE,
                DurabilityRoll = 1.0653532E+09f,
                ModCount = (byte)mods.Count,
                ItemIndex = templateIndex,
                ItemInstanceLevel = level,
                ModList = mods
            };
        }

        public bool Exists(uint entityId)
        {
            return _activeContainers.ContainsKey(entityId);
        }

        /// <summary>
        /// Read-only shorthands for world-state managers and the queue service, so the handlers
        /// below can call them directly; Inventories simply returns this instance.
        /// </summary>
        private WorldStateService world => _worldState;
        private ESMDataService DataService => _worldState.DataService;
        private NetworkQueueManager QueueService => _queueService;
        private InventorySystem Inventories => this;
        private ObjectManager ObjectManager => _worldState.ObjectManager;
        private ActorManager ActorManager => _worldState.ActorManager;
        private ChallengeManager ChallengeManager => _worldState.ChallengeManager;
        private QuestManager QuestManager => _worldState.QuestManager;
        private TimerManager TimerService => _worldState.TimerService;
        private PoolManager PoolService => _worldState.PoolService;
        private EffectsManager EffectsManager => _worldState.EffectsManager;
        private WeaponInfoManager WeaponInfo => _worldState.WeaponInfo;
        private PerkHandler PerkHandler => _worldState.PerkHandler;
        private StoryTellerManager StoryTellers => _worldState.StoryTellers;
        private WorkshopNetworkManager WorkshopNetManager => _worldState.WorkshopNetManager;
        private DialogueManager DialogueManager => _worldState.DialogueManager;
        private PipBoy PipBoyController => _worldState.PipBoyController;
        private LevelledItemDecider LVLIDecider => _worldState.LVLIDecider;
        private OMODConstructor OMODConstructor => _worldState.OMODConstructor;
        private ESMService ESM => _worldState.ESM;
        private WorldTypes WorldType => _worldState.WorldType;
        private uint Timestamp => _worldState.Timestamp;

        /// <summary>
        /// Moves the requested count into the actor's loot bag, queues a full inventory sync, then
        /// tracks and positions a loot bag object at the actor's location.
        /// </summary>
        public void DropItem(AccountSession session, RequestDropItemMsg msg)
        {
            Inventories.PrepareOrAddToLootBag(session.ActiveActor, msg.ServerHandleId, msg.Count);

            QueueService.Queue(session, Inventories.GetSync(session.ActiveActor));
            uint lootBagBase = session.ActiveActor.GetLoadoutReference(Actor.LoadoutSlots.Lootbags);
            // When the actor has no Lootbags loadout reference the value is 0, and the fixed base
            // 14 is used instead.
            if (lootBagBase == 0) lootBagBase = 14;
            TesObject dropped = ObjectManager.TrackObject(session.ActiveActor.DroppedLootBagId, lootBagBase, lootBagBase,
                hasLocation: true, Vector3.Zero, session.ActiveActor.Position, session.ActiveActor.LocationId);
            dropped.SetPosition(session.ActiveActor.Position, Vector3.Zero, session.ActiveActor.LocationId,
                skipUpdateComponent: false, moving: true, 1f, dontFlagUpdate: false, 3351136u);

            // The text display entry is added only when the component is first enabled, so
            // dropping more items into the same bag does not add a second entry.
            if (!dropped.HasComponent<ExtraDataCoreSnapshotComponent>())
            {
                dropped.EnableComponent<ExtraDataCoreSnapshotComponent>();
                dropped.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
                {
                    item.AddExtraDatas([new ExtraDataTextDisplayData()
                    {
                        ServerHandle = InvalidEntity,
                        EntityID = session.ActiveActor.DroppedLootBagId,
                    }]);
                });
            }
        }

        /// <summary>
        /// Places a loot bag object when drops are pending, then starts or restarts the bag's
        /// removal timer.
        /// </summary>
        public void CommitTransferAndDrops(AccountSession session)
        {
            if (session.ActiveActor.Inventory.DropItems.Any())
            {
                ObjectManager.TrackObject(session.ActiveActor.DroppedLootBagId, 14, 14, false, default, default, 0)
                    .SetPosition(session.ActiveActor.Position, Vector3.Zero, session.ActiveActor.LocationId, skipUpdateComponent: false, moving: true, 1f, dontFlagUpdate: false, 3351136u);
                // Clearing the pending drops keeps the next commit from placing the bag again
                // unless new items were dropped.
                session.ActiveActor.Inventory.DropItems.Clear();
            }

            // The previous timer is deleted before a new one is created, so each commit restarts
            // the countdown instead of leaving two timers to remove the same bag.
            if (session.ActiveActor.LootBagTimerId != 0)
                TimerService.Delete(session.ActiveActor.LootBagTimerId);

            session.ActiveActor.LootBagTimerId = TimerService.CreateTimer(120, (id) =>
            {
                Logging.Write(LogLevel.Info, "Removing LootBag for actor {0}", session.ActiveActor.EntityId.ToHex());
                ObjectManager.RemoveObject(session.ActiveActor.DroppedLootBagId, 14, 14);
                session.ActiveActor.DroppedLootBagId = 0;
                session.ActiveActor.LootBagTimerId = 0;
            });
        }

        /// <summary>
        /// Applies the client's loadout choices slot by slot, then spawns the player's camp or
        /// quick camp where one is placed.
        /// </summary>
        public void CommitLoadout(AccountSession session, CommitLoadoutMsg msg)
        {
            var actor = session.ActiveActor;
            foreach (CommitLoadoutMsg.EquippedSlot loadout in msg.EquippedSlots)
            {
                // The message carries a keyword index rather than a form id; an index that does
                // not resolve gives 0 and the slot is skipped.
                uint slotFormId = DataService.GetKYWDByIndex(loadout.FormID);
                KYWD slotKeyword = DataService.Get<KYWD>(slotFormId);
                if (slotFormId == 0)
                {
                    Logging.Write(LogLevel.Error, "Player {0} loadout slot index {1} does not resolve to a keyword",
                        actor.EntityId.ToHex(), loadout.FormID);
                    continue;
                }
                if (loadout.Remaps == null || loadout.Remaps.Count == 0)
                {
                    // Nothing remapped - clear this slot's exchange choice.
                    actor.loadouts.Remove(slotFormId);
                    Logging.Write(LogLevel.Info, "Player {0} cleared loadout {1} ({2})",
                        actor.EntityId.ToHex(), slotFormId.ToHex(), slotKeyword?.EditorId);
                    continue;
                }

                // Each accepted remap overwrites the same slot key, so the last one that passes
                // every check wins. For example, with remaps [a, b] both valid, the slot ends up
                // on b; if b fails, it stays on a.
                foreach (uint remapIndex in loadout.Remaps)
                {
                    uint entitlementFormId = DataService.GetENTMByIndex(remapIndex);
                    ENTM entitlement = DataService.Get<ENTM>(entitlementFormId);
                    // Seasonal entitlements need the player to own the season.
                    if (SeasonRewardCatalog.IsSeasonEntitlement(entitlementFormId)
                        && !SeasonRewardService.Owns(session.AccountInfo.Id, entitlementFormId)) continue;

                    if (!OverseerProgression.CanUse(session.AccountInfo.Id, entitlementFormId)) continue;

                    if (entitlement == null)
                    {
                        Logging.Write(LogLevel.Error, "Player {0} loadout {1} ({2}): entitlement index {3} does not resolve",
                            actor.EntityId.ToHex(), slotFormId.ToHex(), slotKeyword?.EditorId, remapIndex);
                        continue;
                    }

                    actor.loadouts[slotFormId] = new Loadout
                    {
                        EntitlementID = entitlementFormId,
                        LoadoutIndex = loadout.FormID,
                    };

                    Logging.Write(LogLevel.Info, "Player {0} requests loadout {1} ({2}) set to {3} ({4}) -> {5}",
                        actor.EntityId.ToHex(), slotFormId.ToHex(), slotKeyword?.EditorId,
                        entitlementFormId.ToHex(), entitlement.EditorId,
                        entitlement.Entitlementloadoutreference.ToHex());
                }
            }

            // A placed camp whose objects are not loaded yet is spawned from the stored rotation
            // and position once the loadouts have been applied.
            if (session.ActiveActor.CampPlaced && !session.ActiveActor.CampObjectsLoaded)
            {
                WorkshopNetManager.SpawnCamp(session, session.ActiveActor.CampRotation.Z, 0, session.ActiveActor.CampPosition);
            }

            if (session.ActiveActor.QuickCampPlaced)
            {
                WorkshopNetManager.RequestPlaceQuickCamp(session, null, true);
            }
        }
    }
}
