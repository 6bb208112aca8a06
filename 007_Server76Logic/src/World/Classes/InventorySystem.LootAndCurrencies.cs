/*
 * Fills containers with loot and reads or changes the currencies and crafting components held for
 * each entity. Death loot and legendary drops look up weapon data, roll legendary mods through the
 * OMOD constructor and add items to a ContainerInventoryState; the generator path instead runs a
 * leveled list through ProcessLeveledItemList and judges success by whether the container's item
 * count grew. Currency and component methods all key off _activeContainers by entity id, so an id
 * with no loaded container gets an empty result or no change. Removal methods clear that map
 * together with _populatedContainers, private overlays and vendor menus.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Server76.Logic.World.Classes
{
    /// <summary>
    /// Handles all inventory and container management.
    /// - Picking up items, items on ground
    /// - Dropping items in the world
    /// - Containers on the ground
    /// </summary>
    public partial class InventorySystem
    {
        // Adds one to three clips of the weapon's ammo to the container.
        private void SeedWeaponAmmo(ContainerInventoryState container, uint weaponFormId)
        {
            WeaponAmmoMapModel? info = _worldState.WeaponInfo.GetWeapon(weaponFormId);
            // An unknown weapon, or one with no ammo form, leaves the container unchanged.
            if (info == null || info.AmmoId == 0)
            {
                return;
            }

            // The clip size is clamped to 1..60 before the random multiplier, so a 30-round clip
            // rolled at 2 gives 60 rounds, a clip size of 0 counts as 1, and a clip size of 200
            // counts as 60.
            int rounds = Math.Clamp(info.ClipSize, 1, 60) * MersenneRandom.Random(1, 4);
            container.AddItem(itemFormID: info.AmmoId, transferReason: ItemTransferReason.Reward, count: rounds);
        }

        /// <summary>
        /// Makes sure a death bag holds the weapon the actor died holding, plus ammo for it when it
        /// is ranged. Nothing happens when the bag or actor is null or no death weapon was
        /// recorded.
        /// </summary>
        public void EnsureDeathWeaponLoot(ContainerInventoryState bag, Actor actor)
        {
            if (bag == null || actor == null || actor.DeathEquippedWeaponFormId == 0)
                return;

            uint weaponFormId = actor.DeathEquippedWeaponFormId;
            WeaponAmmoMapModel? info = _worldState.WeaponInfo.GetWeapon(weaponFormId);
            // Non-playable, thrown and misc-item weapons are never added to the bag.
            if (info == null || !info.IsPlayable || info.IsThrown() || info.WeaponType == WeaponTypes.MiscItem)
                return;

            // Both checks below use this one snapshot, taken before either add.
            List<InventoryItemNetworkData> loot = bag.GetAllItems();
            // Only unequipped copies count here, so a bag holding just an equipped copy of the
            // weapon still gets a fresh one added.
            if (!loot.Any(i => i.ItemFormID == weaponFormId && !i.IsEquipped))
            {
                // The comparison with true turns a null extra-data list into false, so the item is
                // marked instanced only when an object-instance record is present.
                bool instanced = actor.DeathEquippedWeaponExtra?.OfType<ExtraDataObjectInstance>().Any() == true;
                bag.AddItem(
                    itemFormID: weaponFormId,
                    transferReason: ItemTransferReason.Reward,
                    count: 1,
                    quickKeyIndex: -2,
                    extraData: actor.DeathEquippedWeaponExtra,
                    isInstancedItem: instanced);
            }

            // Ammo is added only when the bag holds no entry of that ammo form at all; even a
            // single round already in the bag stops it.
            if (info.IsRangedWeapon() && info.AmmoId != 0 && !loot.Any(i => i.ItemFormID == info.AmmoId))
            {
                // Same clamp as SeedWeaponAmmo: an 8-round clip rolled at 3 adds 24 rounds.
                int clip = Math.Clamp(info.ClipSize, 1, 60);
                bag.AddItem(
                    itemFormID: info.AmmoId,
                    transferReason: ItemTransferReason.Reward,
                    count: clip * MersenneRandom.Random(1, 4));
            }
        }

        private void ProcessContainerRecord(ContainerContentsModel containerData, uint containerId)
        {

        }

        /// <summary>
        /// Drops a 1-3 star legendary version of the preferred weapon into a container.
        /// Falls back to the legendary weapon generator when no legendary mods roll.
        /// </summary>
        public bool DropLegendaryWeapon(
            uint containerId,
            uint preferredWeaponFormId,
            List<ExtraDataBase>? preferredExtra,
            int stars,
            int itemLevel)
        {
            // A non-positive star count or an unloaded container returns false before anything is
            // rolled.
            if (stars <= 0 ||
                !_activeContainers.TryGetValue(containerId, out ContainerInventoryState? bag))
                return false;

            // A weapon that is unknown, non-playable, thrown or a misc item skips straight to the
            // generator fallback.
            if (IsLegendaryWeaponCandidate(preferredWeaponFormId))
            {
                // Any non-empty roll is accepted here, even one shorter than the star count;
                // TryMakeLegendary instead demands an exact count.
                List<uint> legendaryMods = _worldState.OMODConstructor.RollLegendaryMods(
                    preferredWeaponFormId,
                    stars);

                if (legendaryMods.Count > 0)
                {
                    ExtraDataObjectInstance? preferredInstance = preferredExtra?
                        .OfType<ExtraDataObjectInstance>().FirstOrDefault();
                    // The preferred instance's mods are copied into a new list, so appending
                    // legendary mods leaves the caller's extra data untouched; without such mods
                    // the weapon's default mods are built.
                    List<ExtraDataObjectInstance.ItemMods> modList =
                        preferredInstance?.ModList != null
                            ? new List<ExtraDataObjectInstance.ItemMods>(preferredInstance.ModList)
                            : _worldState.OMODConstructor.BuildDefaultItemMods(preferredWeaponFormId);

                    // Legendary mods go after the base mods in the list.
                    AppendLegendaryMods(modList, legendaryMods);

                    // The new item carries a fresh object instance at the given level with
                    // DurabilityRoll 1, plus a health record of 1; ModCount is the final list
                    // length cast to byte.
                    bag.AddItem(
                        preferredWeaponFormId,
                        false,
                        -2,
                        true,
                        false,
                        ItemTransferReason.Reward,
                        new List<ExtraDataBase>
                        {
                            new ExtraDataObjectInstance
                            {
                                ExtraDataType = ExtraData.ObjectInstance,
                                ItemIndex = 0,
                                ItemInstanceLevel = (short)itemLevel,
                                DurabilityRoll = 1f,
                                ModList = modList,
                                ModCount = (byte)modList.Count
                            },
                            new ExtraDataHealth
                            {
                                ExtraDataType = ExtraData.Health,
                                health = 1f
                            }
                        },
                        1,
                        false,
                        true,
                        false,
                        0u,
                        false,
                        true,
                        false);

                    // Only the preferred-weapon path logs here; the fallback reports through its
                    // return value.
                    Logging.Write(LogLevel.Debug,
                        $"Dropped {stars}-star legendary weapon {preferredWeaponFormId.ToHex()} into {containerId.ToHex()}");
                    return true;
                }
            }

            // When no mods roll, or the weapon is not a candidate, a fixed generator id is used
            // and its result becomes this method's result.
            return GrantLegendaryItem(
                containerId,
                4291650u,
                stars,
                itemLevel);
        }

        private bool IsLegendaryWeaponCandidate(uint formId)
        {
            // A null WeaponInfo or an unknown form yields null, so the candidate test is false.
            WeaponAmmoMapModel? info = _worldState.WeaponInfo?.GetWeapon(formId);
            return info?.IsPlayable == true &&
                   !info.IsThrown() &&
                   info.WeaponType != WeaponTypes.MiscItem;
        }

        /// <summary>
        /// Puts a 1-3 star legendary item from the generator's item list into a
        /// container. Returns true when the container gained an item.
        /// </summary>
        public bool GrantLegendaryItem(
            uint containerId,
            uint generatorId,
            int stars,
            int itemLevel,
            Actor? owner = null)
        {
            // Same guard as DropLegendaryWeapon: stars must be positive and the container loaded.
            if (stars <= 0 ||
                !_activeContainers.TryGetValue(containerId, out ContainerInventoryState? container))
                return false;

            // The raw ESM record is tried first and DataService second; a missing generator makes
            // the item-list id 0 below.
            LGDI? generator = ESM?.GetRawTyped<LGDI>(generatorId, "LGDI") ??
                              DataService.Get<LGDI>(generatorId);
            LVLI? pool = ESM?.GetRawTyped<LVLI>(generator?.Applicableitemlist ?? 0, "LVLI") ??
                         DataService.Get<LVLI>(generator?.Applicableitemlist ?? 0);
            // A generator with no loadable item list grants nothing.
            if (pool == null) return false;

            // Success is judged by the number of entries in the container, so true means the list
            // run added at least one new entry.
            int before = container.GetAllItems().Count;
            // Stars are clamped to 1..3, so 5 becomes 3; ammo is not seeded, and the HUD is shown
            // only when an owner was passed.
            ProcessLeveledItemList(
                pool,
                containerId,
                itemLevel,
                seedWeaponAmmo: false,
                countMult: 1f,
                owner,
                showOnHUD: owner != null,
                legendaryStars: Math.Clamp(stars, 1, 3));
            return container.GetAllItems().Count > before;
        }

        /// <summary>
        /// Grants the legendary item rewards listed on a quest entry's reward rows
        /// to the actor, honoring row conditions and random rank ranges.
        /// </summary>
        public void GrantLegendaryRewards(Actor actor, QuestLogEntry entry)
        {
            // A null actor, a null inventory or a null entry grants nothing.
            if (actor?.Inventory == null || entry == null) return;

            // An entry with no reward rows is treated as its own single row.
            IEnumerable<QuestLogEntry> rows = entry.RewardRows.Count > 0
                ? entry.RewardRows
                : new[] { entry };
            // Rows with no legendary list are skipped.
            foreach (QuestLogEntry row in rows.Where(row => row.LegendaryRewardList != 0))
            {
                // The actor is the subject, the target and the reference of the condition check; a
                // failing row is skipped, and a row without conditions always passes.
                if (row.Conditions.Count > 0 &&
                    !_worldState.StoryManager.CheckConditions(
                        row.Conditions,
                        new StoryManagerEventData { actor = actor, targetActor = actor, subjectRefId = actor.EntityId },
                        0,
                        0,
                        false,
                        0))
                    continue;

                // The rank is clamped to 1..3 first; when it is random, the clamped rank sets the
                // roll's ceiling, so rank 2 rolls over Random(1, 3).
                int rank = Math.Clamp((int)row.LegendaryRewardRank, 1, 3);
                if (row.LegendaryRankRandom)
                    rank = MersenneRandom.Random(1, rank + 1);

                // The item goes into the actor's own container with the row's list as generator,
                // at the normalized player level (level 1 when there is no session).
                GrantLegendaryItem(
                    actor.EntityId,
                    row.LegendaryRewardList,
                    rank,
                    Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1),
                    owner: actor);
            }
        }

        /// <summary>
        /// Turns an existing loot entry into a legendary in place. It returns false, leaving the
        /// entry unchanged, unless exactly the clamped star count of mods rolled; for example, 3
        /// stars with only 2 mods fails.
        /// </summary>
        private bool TryMakeLegendary(
            InventoryItemNetworkData loot,
            int stars,
            int itemLevel)
        {
            List<uint> legendaryMods = _worldState.OMODConstructor.RollLegendaryMods(
                loot.ItemFormID,
                stars);
            if (legendaryMods.Count != Math.Clamp(stars, 1, 3))
                return false;

            ExtraDataObjectInstance? instance = loot.ExtraDataList?
                .OfType<ExtraDataObjectInstance>().FirstOrDefault();
            // An entry with no object instance gets one holding default mods, and a new extra-data
            // list is created when the entry has none.
            if (instance == null)
            {
                instance = new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    ItemIndex = 0,
                    ItemInstanceLevel = (short)itemLevel,
                    DurabilityRoll = 1f,
                    ModList = _worldState.OMODConstructor.BuildDefaultItemMods(
                        loot.ItemFormID)
                };
                (loot.ExtraDataList ??= new List<ExtraDataBase>()).Add(instance);
            }

            // This covers an existing instance whose mod list is null.
            instance.ModList ??= new List<ExtraDataObjectInstance.ItemMods>();
            AppendLegendaryMods(instance.ModList, legendaryMods);

            // ModCount is recomputed after the append, and the entry is marked instanced so the
            // instance data is kept with it.
            instance.ModCount = (byte)instance.ModList.Count;
            loot.InstancedItem = true;
            return true;
        }

        /// <summary>
        /// Each OMOD id becomes an enabled mod entry holding its data-service index, appended in
        /// roll order.
        /// </summary>
        private void AppendLegendaryMods(
            List<ExtraDataObjectInstance.ItemMods> modList,
            List<uint> omodIds)
        {
            foreach (uint omodId in omodIds)
            {
                modList.Add(new ExtraDataObjectInstance.ItemMods
                {
                    index = _worldState.DataService.GetIndexOfoMod(omodId),
                    ModData_Disabled = false,
                    ModData_Index = 0
                });
            }
        }

        /// <summary>
        /// Removes the entity's vendor menu, its private container views, its own
        /// inventory and any stash attached to it.
        /// </summary>
        public void Remove(uint entityId)
        {
            Logging.Write(LogLevel.Debug, $"Clearing inventory for entity {entityId.ToHex()}");
            // The vendor menu is dropped whether or not the entity owns a container.
            vendorMenus.TryRemove(entityId, out _);
            // The matching keys are copied to an array before removal so the concurrent map is not
            // enumerated while it changes; only overlays this entity was viewing are removed, not
            // overlays of a container with this id.
            foreach ((uint containerId, uint observerId) in privateContainerOverlays.Keys
                .Where(key => key.ObserverId == entityId)
                .ToArray())
                privateContainerOverlays.TryRemove((containerId, observerId), out _);
            // The container, the populated flag and the stash are removed only when the entity had
            // its own container; the stash is found by scanning for an IsStash container attached
            // to this entity, and only the first match is removed.
            if (_activeContainers.ContainsKey(entityId))
            {
                _activeContainers.TryRemove(entityId, out _);
                _populatedContainers.TryRemove(entityId, out _);
                var stash = _activeContainers.FirstOrDefault(item =>
                    item.Value.IsStash && item.Value.AttachedActorId == entityId);
                if (stash.Value != null)
                    _activeContainers.Remove(stash.Key, out _);
            }
        }

        /// <summary>
        /// Releases a world container's inventory and its populated state.
        /// </summary>
        public void RemoveContainer(uint containerId)
        {
            // The populated flag is cleared even if no container was loaded; the log is written
            // only when a container was actually released.
            _populatedContainers.TryRemove(containerId, out _);
            if (_activeContainers.TryRemove(containerId, out _))
                Logging.Write(LogLevel.Debug, $"Released inventory container {containerId.ToHex()}");
        }

        public void CommitLoadout(Actor activeActor)
        {
        }

        public InventoryItemNetworkData GetItemInfo(uint sourceEntityId, uint itemServerHandleId)
        {
            Logging.Write(LogLevel.Debug, $"[Container] GetItemInfo Container - Container {sourceEntityId.ToHex()} Item {itemServerHandleId.ToString()}");

            // An unknown container gives null; a missing item inside a known container is left to
            // GetItem.
            if (_activeContainers.ContainsKey(sourceEntityId))
            {
                return _activeContainers[sourceEntityId].GetItem(itemServerHandleId);
            }
            else
            {
                Logging.Write(LogLevel.Debug, $"[Container] GetItemInfo Container - Container {sourceEntityId.ToHex()} does NOT exist!");
                return null;
            }
        }

        /// <summary>
        /// Captures currency values for an Entity. Will return an empty dictionary if there are no currency values or the entity does not exist.
        /// </summary>
        public Dictionary<uint, uint> GetCurrencies(uint entityId, bool noLog=false)
        { 
            if (_activeContainers.TryGetValue(entityId, out ContainerInventoryState? con))
            {
                if (!noLog) Logging.Write(LogLevel.Debug, $"[Container] GetCurrency Container - Container {entityId.ToHex()}");
                // The snapshot is a new dictionary, so callers can change it without touching the
                // live concurrent map.
                return con.Currencies.ToDictionary(item => item.Key, item => item.Value);
            }
            else
            {
                if (!noLog) Logging.Write(LogLevel.Warning, $"[Container] GetCurrencies Container - Container {entityId.ToHex()} does NOT exist!");
                return new Dictionary<uint, uint>();
            }
        }

        /// <summary>
        /// Pushes currency totals to the client's persistent currency UI.
        /// </summary>
        public int SendCurrencySync(Actor actor)
        {
            // Returns the number of entries queued, or 0 when the actor has no session.
            if (actor?.Session == null) return 0;

            Dictionary<uint, uint> currencies = GetCurrencies(actor.EntityId, noLog: true);
            var entries = new List<PlayerCurrencyUpdateNotificationMsg.Currency>();
            // Exactly these 11 ids are sent on every sync, in this order, whether or not the actor
            // holds them.
            var syncedIds = new[]
            {
                CapsCurrency, 4135738u, LegendaryTokens, 4180915u, 4180916u,
                4331359u, 4331360u, 5476205u, 5602082u, 5620168u, 5951814u
            };

            foreach (uint currencyId in syncedIds)
            {
                // A currency the actor lacks leaves count at its default of 0, so it is still sent
                // with a zero total.
                currencies.TryGetValue(currencyId, out uint count);
                // The current total goes in the old-amount field with nothing added, so the client
                // gets a fresh total rather than a change.
                entries.Add(new PlayerCurrencyUpdateNotificationMsg.Currency(
                    index: GetCurrencyIndex(currencyId),
                    icurrencyAdded: 0,
                    ioldCurrencyAmount: (int)count,
                    ireason: 10,
                    uireasonData: 0,
                    bsilent: false));
            }

            Logging.Write(
                LogLevel.Debug,
                $"[Container] Currency sync for {actor.EntityId.ToHex()}: {string.Join(", ", entries.Select(e => $"{e.CurrencyId}={e.iOldCurrencyAmount}"))}");

            // Every entry is sent in one message queued to the actor's session.
            _queueService.Queue(
                actor.Session,
                MessageTransformer.New<PlayerCurrencyUpdateNotificationMsg>(item =>
                    item.Currencies = entries));
            return entries.Count;
        }

        /// <summary>
        /// Adds ESM item/list rewards from completed quests/events into the player's reward bag.
        /// </summary>
        public void AddRewardedItem(Actor actor, uint form, int count)
        {
            // A null actor, a zero form or a non-positive count pays nothing.
            if (actor == null || form == 0 || count <= 0)
            {
                return;
            }

            // Leveled lists are expanded rather than added as items; here DataService is tried
            // before the raw ESM record, the opposite order from GrantLegendaryItem.
            if (_worldState.ESM?.GetRawForm(form)?.Signature == "LVLI")
            {
                LVLI? leveledItemList = DataService.Get<LVLI>(form) ??
                                        _worldState.ESM.GetRawTyped<LVLI>(form, "LVLI");
                if (leveledItemList == null)
                {
                    Logging.Write(LogLevel.Warning,
                        $"Quest reward list {form.ToHex()} could not be loaded; nothing paid for it.");
                    return;
                }
                int playerLevel = Actor.NormalizePlayerLevel(
                    actor.Session?.PlayerSession?.Level ?? 1);
                // The list runs once per unit of count, each run rolled on its own at the player's
                // level, without legendaries, ammo seeding or HUD display.
                for (int copy = 0; copy < count; copy++)
                    ProcessLeveledItemList(
                        leveledItemList,
                        actor.EntityId,
                        playerLevel,
                        seedWeaponAmmo: false,
                        countMult: 1f,
                        actor,
                        showOnHUD: false,
                        legendaryStars: 0);
                return;
            }

            // Any other form is added directly as a stack of count.
            AddItem(actor.EntityId, form, count, transferReason: ItemTransferReason.Reward);
        }

        /// <summary>
        /// Pays actor-value currency rewards into the player's persistent currencies.
        /// </summary>
        public void AddCurrency(uint entityId, uint currencyId, uint count = 1)
        {
            if (_activeContainers.ContainsKey(entityId))
            {
                ConcurrentDictionary<uint, uint> currencies = _activeContainers[entityId].Currencies;

                // An existing total is increased (100 plus 25 gives 125); an unseen currency
                // starts at count.
                if (currencies.ContainsKey(currencyId))
                {
                    Logging.Write(LogLevel.Debug, $"[Container] Existing currency add {currencyId.ToString()} to existing container {entityId.ToHex()}. Adding {count}, Total {currencies[currencyId] + count}");
                    currencies[currencyId] += count;
                }
                else
                {
                    Logging.Write(LogLevel.Debug, $"[Container] New currency {currencyId.ToString()} for container {entityId.ToHex()}");
                    currencies.TryAdd(currencyId, count);
                }
                // A zero count still creates the currency entry but sends no inventory-changed
                // notice.
                if (count != 0) NotifyInventoryChanged(_activeContainers[entityId]);

                // Only positive caps additions for a peer actor feed the challenge stat, and a
                // null ChallengeManager skips it.
                if (currencyId == CapsCurrency && count > 0 &&
                    _worldState.ActorManager.TryGetPeerActor(entityId, out Actor? collector))
                    _worldState.ChallengeManager?.RecordStat(
                        collector,
                        "Total Caps Collected",
                        count);
            }
            else
            {
                Logging.Write(LogLevel.Debug, $"[Container] Id {entityId.ToHex()} was not found");
            }
        }

        /// <summary>Map of component FormID → count in the actor's container.</summary>
        public Dictionary<uint, uint> GetComponents(uint entityId)
        {
            if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState? bag))
                return new Dictionary<uint, uint>();
            // A copy is returned; an unknown entity gets an empty map.
            return bag.Components.ToDictionary(k => k.Key, v => v.Value);
        }

        public uint GetComponentCount(uint entityId, uint componentId)
        {
            // Returns 0 when either the container or the component is missing.
            return _activeContainers.TryGetValue(entityId, out ContainerInventoryState? bag) &&
                bag.Components.TryGetValue(componentId, out uint count) ? count : 0u;
        }

        public void AddComponent(uint entityId, uint componentId, uint count)
        {
            // A zero id or zero count is ignored, and so is an entity with no loaded container.
            if (componentId == 0 || count == 0) return;
            if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState? bag)) return;
            // A new component starts at count and an existing one is summed, so 5 plus 3 gives 8.
            bag.Components.AddOrUpdate(componentId, count, (_, existing) => existing + count);
            NotifyInventoryChanged(bag);
            Logging.Write(LogLevel.Debug,
                $"[Components] +{count} component {componentId.ToString("X")} to {entityId.ToHex()} (total {GetComponentCount(entityId, componentId)})");
        }

        public List<(uint SerializeId, uint Count)> GetJunkItemHandles(uint containerId)
        {
            if (!_activeContainers.TryGetValue(containerId, out ContainerInventoryState? container))
                return new List<(uint SerializeId, uint Count)>();
            var result = new List<(uint SerializeId, uint Count)>();
            // One pair is returned per junk item, holding its serialize id and stack count; the
            // component lots are not used here.
            foreach (var (item, junkLots) in JunkItems(container))
                result.Add((item.SerializeID, item.Count));
            return result;
        }

        private bool IsBulkCraftingComponent(uint formId)
        {
            // Bulk components are the forms the data service lists under the MESG signature; an
            // unknown form is not bulk.
            ESMFormIDToSignature? signature = _worldState.DataService.GetSignatureByFormID(formId);
            return signature?.Signature == WorldSpaceSignature.MESG;
        }

        /// <summary>
        /// Counts how much of a component the entity has available. Ordinary
        /// components count items; bulk components count the floating pool plus
        /// what the entity's junk items break down into.
        /// </summary>
        public uint GetAvailableComponentCount(uint entityId, uint componentId)
        {
            // Wraps the single entity as a one-element source list.
            return GetAvailableComponentCount([entityId], componentId);
        }

        /// <summary>
        /// Lists the actor's own, stash and scrap box containers that are loaded,
        /// without duplicates.
        /// </summary>
        public List<uint> GetCraftingSources(Actor actor)
        {
            var sources = new List<uint>();
            if (actor == null) return sources;

            void Add(uint containerId)
            {
                // Ids that are zero, already listed or not loaded are skipped, so the order is own
                // container, then stash, then scrap box.
                if (containerId != 0 && !sources.Contains(containerId) &&
                    _activeContainers.ContainsKey(containerId))
                    sources.Add(containerId);
            }

            Add(actor.EntityId);
            Add(actor.StashID);
            Add(actor.ScrapBoxID);
            return sources;
        }

        public uint GetAvailableComponentCount(IReadOnlyList<uint> sources, uint componentId)
        {
            uint total = 0;
            foreach (uint entityId in sources)
            {
                // Unloaded sources add nothing.
                if (!_activeContainers.TryGetValue(entityId, out ContainerInventoryState? bag))
                    continue;

                // Ordinary components are counted as plain items held in the container.
                if (!IsBulkCraftingComponent(componentId))
                {
                    total += bag.GetItemCount(componentId);
                    continue;
                }

                // Bulk components count the floating pool plus the yield of junk items.
                total += GetComponentCount(entityId, componentId);
                // Each junk item adds its lot size times its stack count, so a stack of 4 yielding
                // 2 of the component adds 8.
                foreach (var (item, junkLots) in JunkItems(bag))
                    foreach (var (junkComponentId, lotCount) in junkLots)
                        if (junkComponentId == componentId)
                            total += lotCount * item.Count;
            }

            return total;
        }

        public bool HasComponents(uint entityId,
            IEnumerable<ESM.Signatures.COBJ.ComponentStruct> required)
        {
            // Wraps the single entity as a one-element source list for the list overload.
            return HasComponents([entityId], required);
        }
    }
}
