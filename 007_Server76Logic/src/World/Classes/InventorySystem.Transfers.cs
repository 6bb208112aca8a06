using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using static Server76.Logic.ESM.Signatures.COBJ;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Classes;

public partial class InventorySystem {
    // ==========================================
    // Component requirements
    // ==========================================
    // Callers pass the workbench first, then any travel containers. A
    // requirement is met when ALL the entries together cover it, not each
    // entry on its own.

    // For each required component, the total across all sources must reach
    // the needed amount.
    public bool HasComponents(IReadOnlyList<uint> sources, IEnumerable<ComponentStruct>? required) {
        if (required is null) return true;
        foreach (var group in required.Where(c => c.Count > 0).GroupBy(c => c.Component)) {
            // Duplicate entries for one component are summed before comparing. For example,
            // entries of 3 and 4 need 7 in total across all sources.
            if (GetAvailableComponentCount(sources, group.Key) < (uint)group.Sum(c => c.Count))
                return false;
        }
        return true;
    }

    // Single-source convenience, same semantics as the list form.
    public bool ConsumeComponents(uint entityId, IEnumerable<ComponentStruct>? required) =>
        ConsumeComponents([entityId], required);

    // Spend from every source in order, in required list order. A bulk
    // crafting component left uncovered falls back to auto-scrapping junk.
    public bool ConsumeComponents(IReadOnlyList<uint> sources, IEnumerable<ComponentStruct>? required) {
        if (required is null) return true;
        // Only zero-count entries are dropped here. Repeated entries for one component stay
        // separate and are spent one after another.
        List<ComponentStruct> deduplicatedRequired = [.. required.Where(r => r.Count != 0)];
        if (deduplicatedRequired.Count == 0) return true; // required all 0

        // Only the first source must be an active container. Later sources that are not active are
        // skipped during spending.
        if (sources is null || sources.Count == 0 || !_activeContainers.ContainsKey(sources[0])) {
            return false;
        }

        // All sources are checked before anything is spent, so a normal shortfall returns false
        // with no inventory touched.
        if (!HasComponents(sources, deduplicatedRequired)) return false; // not enough components

        foreach (var component in deduplicatedRequired) {
            uint needed = component.Count;
            // Walk sources in order, spending from each. Taking the whole
            // requirement from every source in turn would overdraw the cost.
            foreach (uint entityId in sources) {
                // Stops once covered, so later sources are left untouched.
                if (needed == 0) break;
                if (_activeContainers.TryGetValue(entityId, out var c))
                    needed -= ConsumeFrom(entityId, c, component.Component, needed);
            }

            if (needed > 0) {
                // HasComponents said they were there; if they somehow are not,
                // state may be half-written - flag loudly.
                Logging.Write(LogLevel.Error, "ConsumeComponents: ran out of component {0} for {1} mid-consume ({2} short)",
                    component.Component.ToHex(), sources[0].ToHex(), needed);
                return false;
            }
        }

        return true;
    }

    // Spend up to `needed` of one component from a single container, and
    // return how much it covered.
    private uint ConsumeFrom(uint entityId, ContainerInventoryState c, uint componentId, uint needed) {
        // The original request is kept so the amount covered can be returned at the end.
        uint consumed = needed;

        if (!IsBulkCraftingComponent(componentId)) {
            // Non-bulk components are spent only from items held, clamped to the held count.
            uint held = Math.Min(c.GetItemCount(componentId), needed);
            if (held > 0)
                RemoveSome(entityId, componentId, held, showOnHUD: true);
            return held;
        }

        // The component pool is spent first for bulk crafting components.
        uint fromPool = Math.Min(GetComponentCount(entityId, componentId), needed);
        if (fromPool > 0) {
            // A missing key is created at 0. The update floors at 0, so the uint pool never wraps
            // below zero.
            c.Components.AddOrUpdate(componentId, 0, (_, v) => v > fromPool ? v - fromPool : 0);
            NotifyInventoryChanged(c);
            needed -= fromPool;
        }

        while (needed > 0) {
            // Auto-scrap the first junk item that yields this component.
            var donor = JunkItems(c).FirstOrDefault(d =>
                d.Item2.Any(m => m.Item1 == componentId && m.Item2 > 0));
            if (donor.Item1 is not null) {
                // per is above 0 because the donor was chosen on that condition.
                uint per = donor.Item2.First(m => m.Item1 == componentId).Item2;
                uint count = Math.Min(donor.Item1.Count,
                    (needed + per - 1) / per);   // ceil(needed / per)
                // Every component the junk yields is added, not just the one being spent, so
                // by-products stay in the pool for later use.
                foreach (var (f, m) in donor.Item2)
                    AddComponent(entityId, f, m * count);
                // Shown on the HUD like a manual scrap.
                RemoveSome(entityId, donor.Item1.ItemFormID, count, showOnHUD: true);
                Logging.Write(LogLevel.Debug, "ConsumeComponents: auto-scrapped {0}x {1} in {2} for component {3}",
                    count, donor.Item1.ItemFormID.ToHex(), entityId.ToHex(), componentId.ToHex());

                // Re-reads the pool, which now holds the scrapped yield plus any earlier
                // leftovers, and spends no more than is still needed.
                uint spend = Math.Min(GetComponentCount(entityId, componentId), needed);
                c.Components.AddOrUpdate(componentId, 0, (_, v) => v > spend ? v - spend : 0);
                NotifyInventoryChanged(c);
                needed -= spend;
                continue;
            }

            // No junk yields this component, so the partial amount is returned. The caller sees
            // the remaining shortfall and logs it.
            break;
        }

        // consumed holds the original request, so this is the amount actually covered.
        return consumed - needed;
    }

    // ==========================================
    // World pickup flow
    // ==========================================

    // Moves an item into the actor's dropped loot bag, creating the bag on
    // first use.
    public void PrepareOrAddToLootBag(Actor actor, uint serverHandleId, uint count) {
        Logging.Write(LogLevel.Debug, "Attempting to create loot bag for {0} at {1}", actor.EntityId.ToHex(), actor.Position);
        // An id of 0 means the actor has no bag yet. The first drop draws an entity id and creates
        // the bag container.
        if (actor.DroppedLootBagId == 0) {
            actor.DroppedLootBagId = _worldState.GetPoolId(PoolTypes.ENTITY);
            CreateContainer(actor.DroppedLootBagId);
        }
        TransferItem(actor.EntityId, actor.DroppedLootBagId, serverHandleId, count);
    }

    public void PickupItem(uint containerId, uint entityId, uint formId, uint count) {
        Logging.Write(LogLevel.Debug, "[Container] PickupItem Container - Container {0}, Entity {1}, FormID {2}",
            containerId, entityId, formId);
        // Pickups go in as carried items, not equipped.
        AddItem(containerId, formId, (int)count);
    }

    // ==========================================
    // Core Local Transfer Methods
    // ==========================================
    public bool TransferItem(uint sourceEntityId, uint destEntityId, uint itemServerHandleId, uint count, 
    bool silenttransfer = false, uint itemFormID = 0) =>
        TransferItem(sourceEntityId, destEntityId, itemServerHandleId, count, out _, silenttransfer, itemFormID);

    public bool TransferItem(uint sourceEntityId, uint destEntityId, uint itemServerHandleId, uint count, out uint destinationItemHandleId, 
        bool silenttransfer = false, uint itemFormID = 0, bool transferCurrencyAsItem = false)
    {
        bool result = false;
        destinationItemHandleId = 0;

        Logging.Write(LogLevel.Debug, "[Container] Transfer Container - Source {0}, Dest {1}, Item {2}, Count {3}",
            sourceEntityId.ToHex(), destEntityId.ToHex(), itemServerHandleId.ToString(), count);

       if (_activeContainers.ContainsKey(sourceEntityId)) {
            var sourceContainer = _activeContainers[sourceEntityId];

            // A missing destination drops the transfer loudly rather than
            // throwing on the index or dereferencing a null state.
            if (!_activeContainers.TryGetValue(destEntityId, out var targetContainer)) {
                Logging.Write(LogLevel.Error, "[Container] Transfer [Source {0}, Dest {1}] - destination container does not exist, transfer dropped",
                    sourceEntityId.ToHex(), destEntityId.ToHex());
                return false;
            }
            
            // 1. Grab the exact original item the user clicked
            var originalItem = sourceContainer.GetItem(itemServerHandleId);
            // Silent transfers that carry a form id fall back to a lookup by form when the handle
            // is missing or names a different form. If the form lookup finds nothing, the handle's
            // item is kept.
            if (silenttransfer && itemFormID != 0) {
                if (originalItem is null || originalItem.ItemFormID != itemFormID) {
                    originalItem = sourceContainer.GetItem(itemFormID) ?? originalItem;
                }
            }
            
            if (originalItem != null) {
                Logging.Write(LogLevel.Debug, "Item Data: {0}",
                    Common.ObjectToString.ToString(originalItem));

                // A transfer can never move more than the source stack holds.
                if (count > originalItem.Count) {
                    Logging.Write(LogLevel.Warning, "[Container] Transfer [Source {0}, Dest {1}] - requested {2} of item {3} but only {4} held, clamping",
                        sourceEntityId.ToHex(), destEntityId.ToHex(), count, originalItem.ItemFormID.ToString(), originalItem.Count);
                    count = originalItem.Count;
                }

                // Currency is credited to the destination's currency pool, not stored as an item.
                // The source stack is still reduced below either way.
                if (!transferCurrencyAsItem && IsCurrency(originalItem.ItemFormID)) {
                    HandleCurrency(destEntityId, count, targetContainer, originalItem);
                    result = true;
                } else {
                    // Looks up the destination by the source's handle. If that same handle is
                    // already there, counts are added without checking the stacking rules.
                    var destItem = targetContainer.GetItem(originalItem.SerializeID);

                    if (destItem != null) {
                        destItem.Count += count;
                        destinationItemHandleId = destItem.SerializeID;

                        targetContainer.ItemUpdate(destItem, LargeDataInventoryUpdate.OperationTypes.Update);
                        Logging.Write(LogLevel.Debug, "[Container] Transfer [Source {0}, Dest {1}] - Updating count of item formId {2} as {3}, set as {4}!",
                            sourceEntityId.ToHex(), destEntityId.ToHex(), destItem.ItemFormID.ToString(), destItem.SerializeID.ToString(), destItem.Count);
                    } else {
                        // 2. Look for an identical item ALREADY IN THE DESTINATION
                        var existingDestItem = targetContainer.GetItem(originalItem.ItemFormID);

                        if (existingDestItem != null && CanStackItems(originalItem, existingDestItem)) {
                            // 3. MERGE
                            Logging.Write(LogLevel.Debug, "[Container] Transfer [Source {0}, Dest {1}] - Stacking item formId {2} onto existing {3}, adding {4}!",
                                sourceEntityId.ToHex(), destEntityId.ToHex(), originalItem.ItemFormID.ToString(), existingDestItem.SerializeID.ToString(), count);
                            existingDestItem.Count += count;
                            destinationItemHandleId = existingDestItem.SerializeID;
                            targetContainer.ItemUpdate(existingDestItem, LargeDataInventoryUpdate.OperationTypes.Update);
                        } else {
                            // 4. ADD NEW (no unique instances)
                            // 1. Clone the ENTIRE original item first (this copies quest data, conditions, etc.)
                            var newDestItem = originalItem.Clone(); 

                            // 2. Safely overwrite ONLY the fields that need to be unique/reset for the new stack
                            newDestItem.Count = count; 
                            
                            // 3. Generate the new Server Handle ID (CRITICAL so both items don't share the same ID!)
                            newDestItem.SerializeID = _worldState.GetPoolId(PoolTypes.ITEM);

                            destinationItemHandleId = newDestItem.SerializeID;
                            
                            Logging.Write(LogLevel.Debug, "[Container] Transfer [Source {0}, Dest {1}] - Adding new item formId {2} as {3} (from source handle {4}), adding {5}!",
                                sourceEntityId.ToHex(), destEntityId.ToHex(), originalItem.ItemFormID.ToString(), newDestItem.SerializeID.ToString(), originalItem.SerializeID.ToString(), count);


                            // 4. Ensure it isn't equipped by default when moving between containers
                            newDestItem.IsEquipped = false; 
                            newDestItem.QuickKeyIndex = -2; // Reset quick key mapping just in case

                            targetContainer.AddItem(newDestItem); 
                            targetContainer.ItemUpdate(newDestItem, LargeDataInventoryUpdate.OperationTypes.Add); 
                        }
                    }
                    
                    // The item path sets success here; the currency path sets it after the credit.
                    result = true;
                    // The uint count is capped at int.MaxValue before the cast for the challenge
                    // notifier.
                    NotifyChallengeItemAdded(destEntityId, originalItem.ItemFormID, (int)Math.Min(count, int.MaxValue));
                }

                // FINALLY, subtract from the source container (or remove it)
                var itemCount = (int)originalItem.Count;
                itemCount -= (int)count;
                // count was clamped to the held amount, so this is at most 0 when the whole stack
                // moved. The entry is then removed and a Remove update is sent.
                if (itemCount <= 0) {
                    Logging.Write(LogLevel.Debug, "[Container] Transfer [Source {0}, Dest {1}] - item count empty for source item {2}, removing item",
                        sourceEntityId.ToHex(), destEntityId.ToHex(), originalItem.ItemFormID.ToString());

                    sourceContainer.Remove(originalItem.SerializeID);
                    sourceContainer.ItemUpdate(originalItem, LargeDataInventoryUpdate.OperationTypes.Remove);
                } else {
                    Logging.Write(LogLevel.Debug, "[Container] Transfer [Source {0}, Dest {1}] - Content not empty for source item {2}, new count = {3}",
                        sourceEntityId.ToHex(), destEntityId.ToHex(), originalItem.ItemFormID.ToString(), itemCount);
                    originalItem.Count = (uint)itemCount;
                    sourceContainer.ItemUpdate(originalItem, LargeDataInventoryUpdate.OperationTypes.Update);
                }
            } else {
                Logging.Write(LogLevel.Error,
                    "[Container] Transfer [Source {0}, Dest {1}] - Item is null - Could not find item {2} in container {3}!", 
                    sourceEntityId.ToHex(), destEntityId.ToHex(), itemServerHandleId.ToString(), sourceEntityId.ToHex());
            }
        } else {
            Logging.Write(LogLevel.Error, "[Container] Transfer - Could not find container {0}!", 
                sourceEntityId.ToHex());
        }

        return result;
    }

    /// <summary>
    /// Returns true if the incoming item can be merged onto the existing stack at SerializeId.
    /// This also stops items with unique quest data/anything unique from being stacked, 
    /// as this only checks the form id and that there are no unique qualities.
    /// </summary>
    private bool CanStackItems(InventoryItemNetworkData incoming, InventoryItemNetworkData existing) {
        // Instanced items, and anything carrying quest alias data, always get their own stack.
        if (incoming.InstancedItem || existing.InstancedItem) return false;
        if (incoming.QuestInstanceAndAliasID?.list?.Count > 0 ||
            existing.QuestInstanceAndAliasID?.list?.Count > 0) return false;

        return FormStacks(incoming.ItemFormID);
    }

    // Credit a currency item to the destination's currency pool, merging into
    // an existing amount of the same form, and notify an attached player.
    private void HandleCurrency(uint destEntityId, uint count, ContainerInventoryState targetContainer, InventoryItemNetworkData sourceItem) {
        Logging.Write(LogLevel.Debug, "[Container] Transfer - Currency {0}, Count {1}!",
            sourceItem.ItemFormID.ToString(), count);

        int oldCount = 0;
        if (targetContainer.Currencies.ContainsKey(sourceItem.ItemFormID)) {
            Logging.Write(LogLevel.Debug, "[Container] Transfer - Currency {0} found in destination container!",
                sourceItem.ItemFormID.ToString());

            // The previous amount is recorded only so the player notification can report it. A new
            // currency reports 0.
            oldCount = (int)targetContainer.Currencies[sourceItem.ItemFormID];
            targetContainer.Currencies[sourceItem.ItemFormID] += count;
        } else {
            Logging.Write(LogLevel.Debug, "[Container] Transfer - Currency {0} NOT found in destination container, adding!",
                sourceItem.ItemFormID.ToString());

            targetContainer.Currencies.TryAdd(sourceItem.ItemFormID, count);
        }

        // A zero credit skips the inventory-changed notice, but an attached player is still sent a
        // currency message.
        if (count > 0) {
            NotifyInventoryChanged(targetContainer);
        }

        // The wallet message is queued only when the attached actor is a connected peer.
        if (targetContainer.AttachedActorId > 0 &&
            _worldState.ActorManager.HasPeer(targetContainer.AttachedActorId)) {
            Logging.Write(LogLevel.Debug, "[Container] Updating currency for entity {0} (Player)",
                targetContainer.AttachedActorId.ToString());

            _queueService.Queue(_worldState.ActorManager.GetPeer(targetContainer.AttachedActorId),
                MessageTransformer.New<
                    Server76.Logic.Data.Snapshots.Messages.PlayerCurrencyUpdateNotificationMsg>(item => {
                    item.Currencies =
                    [
                        new() {
                            bSilent = false,
                            iCurrencyAdded = (int)count,
                            iOldCurrencyAmount = oldCount,
                            iReason = 1,
                            CurrencyId = GetCurrencyIndex(sourceItem.ItemFormID),
                            uiReasonData = 1,
                        },
                    ];
                }));
        }
    }

    private bool IsCurrency(uint itemFormID) {
        // This list must match the cases in GetCurrencyIndex. A new currency needs adding in both
        // places, or it moves as an item or reports as Unknown.
        return itemFormID is 0 or CapsCurrency or 4135738 or LegendaryTokens or 4180915 or 4180916 or 4331359 or 4331360 or 5476205
            or 5602082 or 5620168 or 5951814;
    }

    public Currencies GetCurrencyIndex(uint currencyId) {
        // Any form id not listed maps to Unknown.
        return currencyId switch {
            0       => Currencies.Unknown,
            CapsCurrency => Currencies.Caps,
            4135738 => Currencies.SeasonsDefaultCurrency,
            LegendaryTokens => Currencies.EventSeasonOneLevelOne,
            4180915 => Currencies.EventSeasonOneLevelTwo,
            4180916 => Currencies.EventSeasonOneLevelThree,
            4331359 => Currencies.EventSeasonTwoLevelOne,
            4331360 => Currencies.EventSeasonTwoLevelTwo,
            5476205 => Currencies.EventSeasonThreeLevelOne,
            5602082 => Currencies.EventSeasonThreeLevelThree,
            5620168 => Currencies.EventSeasonThreeLevelTwo,
            5951814 => Currencies.BattleMarkers,
            _       => Currencies.Unknown,
        };
    }

    public void Equip(uint entityId, bool equip, List<uint> itemList, bool showOnHUD = false, bool showFanfare = false) {
        Logging.Write(LogLevel.Debug,
            "[Container] Equip item from Container - Container {0}, Equip {1}, Items: {2}",
            entityId.ToHex(), equip, string.Join(",", itemList));
        
        foreach (uint item in itemList) {
            Equip(entityId, equip, item, showOnHUD, showFanfare);
        }
    }

    public void CheckIfUnarmed(uint entityId) {
        if (_activeContainers.ContainsKey(entityId)) {
            var container = _activeContainers[entityId];

            // Session-bound players follow the configured unarmed mode: "None"
            // purges any copy, otherwise the copy is registered and, in carried
            // mode, kept as an ordinary item.
            if (_worldState.ActorManager.TryGetActor(entityId, out var player) && player.IsSessionBound) {
                // In None mode every copy is purged and nothing is equipped.
                if (PlayerUnarmed == PlayerUnarmedMode.None) {
                    PurgePlayerUnarmed(container, player);
                    return;
                }

                // Registering first collapses duplicates, so carried mode works on the single
                // surviving copy.
                RegisterPlayerUnarmed(container, player);
                // Carried mode returns before the equip logic, so the copy is never auto-equipped.
                if (PlayerUnarmed == PlayerUnarmedMode.Carried) {
                    CarryPlayerUnarmed(container, player);
                    return;
                }
            }

            // GetEquippedWeapon() Must not be null (Checked From Caller)
            var equippedWeapon = container.GetEquippedWeapon().Item1;
            // Any equipped weapon means no unarmed copy is equipped or added.
            if (equippedWeapon is not null) {
                // A session player holding another weapon gets the unarmed
                // copies unequipped.
                if (player is not null && player.IsSessionBound) {
                    UnequipPlayerUnarmed(entityId, container, equippedWeapon);
                }
                return;
            }

            // unarmedWeapon here is the actor. Its UnarmedWeapon form is what the container is
            // searched for.
            var unarmedWeapon = _worldState.ActorManager.GetActor(entityId);
            if (unarmedWeapon == null) return;

            // Equip the unarmed weapon if the container holds it, otherwise
            // add it.
            var unarmedWeaponItem = container.GetItem(unarmedWeapon.UnarmedWeapon);
            if (unarmedWeaponItem is not null) {
                Equip(entityId, true, unarmedWeaponItem.SerializeID);
            } else {
                // Only session-bound actors get the new copy registered as the melee record.
                AddItem(entityId, unarmedWeapon.UnarmedWeapon, 1);
                // For the player, stamp the new copy as the registry record.
                if (unarmedWeapon.IsSessionBound)
                    RegisterPlayerUnarmed(container, unarmedWeapon);
            }
        }
    }

    // The "None" choice: any unarmed copy in the player's own container is
    // removed, then the unarmed state is re-evaluated.
    public void ResetPlayerUnarmed(Actor? player) {
        if (player is null) return;
        if (!_activeContainers.TryGetValue(player.EntityId, out var container)) return;

        PurgePlayerUnarmed(container, player);
        // After purging, the configured mode decides again. In None mode this purges and stops; in
        // other modes a copy is re-added.
        CheckIfUnarmed(player.EntityId);
    }

    private static void PurgePlayerUnarmed(ContainerInventoryState container, Actor player) {
        // A form of 0 means the actor has no unarmed weapon, so there is nothing to match.
        if (player.UnarmedWeapon == 0) return;

        foreach (var duplicate in container.GetAllItems()
                     .Where(i => i.ItemFormID == player.UnarmedWeapon).ToList()) {
            container.DeleteItem(duplicate.SerializeID, deleteWholeStack: true);
        }
    }

    // Keep exactly ONE unarmed copy for the session player: with multiple
    // around, Equip() and the registry check can pick different copies. The
    // equipped copy wins and becomes the registry record; the rest are deleted.
    private static void RegisterPlayerUnarmed(ContainerInventoryState container, Actor player) {
        if (player.UnarmedWeapon == 0) return;

        var copies = container.GetAllItems()
            .Where(i => i.ItemFormID == player.UnarmedWeapon)
            .OrderByDescending(i => i.IsEquipped)
            .ToList();
        if (copies.Count == 0) return;

        // The survivor becomes the melee record before the other copies are deleted.
        container.SetMeleeId(copies[0].SerializeID);
        foreach (var duplicate in copies.Skip(1)) {
            container.DeleteItem(duplicate.SerializeID, deleteWholeStack: true);
        }
    }

    // Carried mode: the unarmed weapon stays in the inventory as an ordinary,
    // unequipped item.
    private void CarryPlayerUnarmed(ContainerInventoryState container, Actor player) {
        if (player.UnarmedWeapon == 0) return;

        var copy = container.GetAllItems()
            .FirstOrDefault(i => i.ItemFormID == player.UnarmedWeapon);
        // A new copy is added unequipped, then registered so the record points at it.
        if (copy is null) {
            AddItem(player.EntityId, player.UnarmedWeapon, 1);
            RegisterPlayerUnarmed(container, player);
        } else if (copy.IsEquipped) {
            copy.IsEquipped = false;
            container.ItemUpdate(copy, LargeDataInventoryUpdate.OperationTypes.EquipState);
        }
    }

    // When a regular handheld weapon is equipped, unequip every unarmed copy
    // the session player holds.
    private void UnequipPlayerUnarmed(uint entityId, ContainerInventoryState container,
        InventoryItemNetworkData incoming) {
        // Equipping the unarmed form itself must not unequip its own copies.
        if (!_worldState.ActorManager.TryGetActor(entityId, out var player) || !player.IsSessionBound
                || player.UnarmedWeapon == 0 || incoming.ItemFormID == player.UnarmedWeapon) {
            return;
        }

        var weapon = _worldState.WeaponInfo.GetWeapon(incoming.ItemFormID);
        // Only a regular handheld weapon counts as "selected": thrown kinds and
        // anything unknown to the weapon info leave the unarmed copy alone.
        if (weapon is null || weapon.IsThrown()) return;

        foreach (var unarmedCopy in container.GetAllItems(true)
                     .Where(i => i.ItemFormID == player.UnarmedWeapon)) {
            unarmedCopy.IsEquipped = false;
            container.ItemUpdate(unarmedCopy, LargeDataInventoryUpdate.OperationTypes.EquipState);
        }
    }
}
