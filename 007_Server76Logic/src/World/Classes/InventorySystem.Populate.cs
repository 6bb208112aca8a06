/*
 * Fills an active container's inventory state with concrete item stacks, built from its base
 * record's listed contents and from leveled item lists. PopulateContainer finds the container's
 * reference id from the spawned object, the data service, or a fixed override table. It then
 * branches on the record's signature and passes each entry to ProcessLeveledItemList or
 * AddContainerItem. The list path filters entries by actor conditions, chance-none and level, then
 * emits one entry or all of them through EmitLeveledEntry. EmitLeveledEntry recurses into nested
 * lists and shares a visited set with them to stop cycles. Leaf items are scaled by the count
 * multiplier, may get instance mod extras, and are added to the state held in _activeContainers.
 */
using Microsoft.Extensions.Primitives;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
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
using System.Timers;

namespace Server76.Logic.World.Classes
{
    public partial class InventorySystem
    {
        /// <summary>
        /// Populate an active ContainerInventoryState with item inventories, as
        /// defined by the container contents and the LeveledItemLists
        /// </summary>
        /// <param name="containerEntityId"></param>
        /// <param name="level"></param>
        /// <param name="isVendor"></param>
        /// <param name="actor"></param>
        private void PopulateContainer(uint containerEntityId, int level, bool isVendor = false, Actor actor = null)
        {
            Logging.Write(LogLevel.Trace, "[Container] Populate Container - Container {0} Level {1}", containerEntityId.ToHex(), level);
            float countMult = isVendor ? 1f : _worldState.Difficulty.ContainerLootMult; // vendor stock is not scaled by the container loot multiplier
            // Starts as a blank model rather than null. If the lookup below throws, or finds an
            // object with a zero entity id, the code still reaches the signature switch instead of
            // the server-default branch at the end.
            WorldSpaceModel objectInstance = new WorldSpaceModel();
            TesObject gameObject = _worldState.ObjectManager[containerEntityId];
            ContainerInventoryState containerInventoryState;

            try
            {
                // A spawned object takes precedence, and its live position and reference id are
                // copied. Otherwise the stored data record is used.
                if (gameObject != null)
                {
                    Logging.Write(LogLevel.Trace, "Found {0} in spawnedObjects", containerEntityId.ToHex());
                    if (gameObject != null && gameObject.EntityId != 0U)
                    {
                        objectInstance = new WorldSpaceModel
                        {
                            FormID = gameObject.EntityId,
                            signature = gameObject.FormType,
                            positionX = gameObject.Position.X,
                            positionY = gameObject.Position.Y,
                            positionZ = gameObject.Position.Z,
                            referenceFormID = gameObject.ReferenceFormID,
                            displayName = "object"
                        };
                    }
                    else
                    {
                        Logging.Write(LogLevel.Trace, "Found {0} but NULL when retrieving item", containerEntityId.ToHex());
                    }
                }
                else
                {
                    Logging.Write(LogLevel.Trace, "{0} not found in spawnedObjects. checking csv..", containerEntityId.ToHex());
                    // A null result here is the only way the server-default contents at the end
                    // get chosen, and only if the id is not one of the overrides below.
                    objectInstance = _worldState.DataService.QueryByFormID(containerEntityId);
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Inventory Populate Error: {0}", ex.ToString());
            }
            // These container ids replace whatever was found above. Each is mapped to a fixed
            // reference id with a CONT signature, so its contents come from that reference's
            // record.
            switch (containerEntityId)
            {
                case 1998243U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998242U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998245U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998244U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998248U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998246U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998250U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998249U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998256U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998255U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998279U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998278U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998282U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998281U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
                case 1998283U:
                    objectInstance = new WorldSpaceModel
                    {
                        FormID = containerEntityId,
                        referenceFormID = 1998280U,
                        signature = WorldSpaceSignature.CONT
                    };
                    break;
            }
            // The state must already be registered for this id. AddContainerItem writes into this
            // instance directly, while the list path looks it up again by id.
            containerInventoryState = _activeContainers[containerEntityId];
            if (objectInstance != null)
            {
                Logging.Write(LogLevel.Trace, "[Container] Container {0} RefId {1}", containerEntityId.ToHex(), objectInstance.referenceFormID.ToString());

                WorldSpaceModel containerRecord = _worldState.DataService.QueryByFormID(containerEntityId);

                // Fallback order for the branching record: the data record for the container id,
                // then the spawned object's form type and reference, then objectInstance itself,
                // which is CONT for the overridden ids.
                if (containerRecord == null)
                {
                    TesObject obj = _worldState.ObjectManager[containerEntityId];
                    containerRecord = obj != null ? new WorldSpaceModel { signature = obj.FormType, FormID = obj.EntityId, referenceFormID = obj.ReferenceFormID } : objectInstance;
                }
                // A positive level does two things in every branch except FURN. It enables level
                // filtering of list entries, and it is also passed as the flag that seeds ammo for
                // weapons.
                bool leveled = level > 0;
                // The branch is chosen by the container's own data record. The contents,
                // however, are looked up by objectInstance.referenceFormID, so the eight
                // overridden ids still branch on their stored signature when one exists.
                switch (containerRecord.signature)
                {
                    // Furniture only gets contents when its reference is a power armor frame base.
                    // In the Wasteland world, the two reference ids handled by the switch further
                    // down are excluded here so they are not filled twice.
                    case WorldSpaceSignature.FURN:
                        {
                            // Power armor frames fill their listed pieces unleveled and unscaled;
                            // the pieces are worn on the frame afterwards.
                            if (_worldState.PowerArmor.IsPowerArmorFrameBase(objectInstance.referenceFormID)
                                && !(_worldState.WorldType == WorldTypes.Wasteland
                                    && objectInstance.referenceFormID is 5428904U or 5463143U))
                            {
                                ContainerContentsModel containerInfo = _worldState.DataService.GetContainerInfo(objectInstance.referenceFormID);
                                if (containerInfo != null)
                                {
                                    foreach (WorldContainerItems ci in containerInfo.ContainerItems)
                                    {
                                        LVLI asLvli = _worldState.DataService.Get<LVLI>(ci.FormID);
                                        // Math.Max(1, Quantity) means a quantity of 0 still rolls
                                        // the list once. A quantity of 3 gives three independent
                                        // rolls. Plain items keep their raw quantity with no
                                        // scaling or ammo.
                                        if (asLvli != null)
                                            for (int n = 0; n < Math.Max(1, (int)ci.Quantity); n++)
                                                ProcessLeveledItemList(asLvli, containerEntityId, level, false, 1f, actor);
                                        else
                                            AddContainerItem(containerInventoryState, containerEntityId, ci.FormID, (int)ci.Quantity, level);
                                    }
                                }
                            }
                            break;
                        }
                    // An activator's reference may itself be a leveled list, which is rolled once
                    // with scaling. Otherwise its container record is used, and AddContainerItem
                    // still resolves any list entries in it.
                    case WorldSpaceSignature.ACTI:
                        {
                            LVLI asLvli = _worldState.DataService.Get<LVLI>(objectInstance.referenceFormID);
                            if (asLvli != null)
                                ProcessLeveledItemList(asLvli, containerEntityId, level, leveled, countMult, actor);
                            else
                            {
                                ContainerContentsModel actInfo = _worldState.DataService.GetContainerInfo(objectInstance.referenceFormID);
                                if (actInfo != null)
                                {
                                    foreach (WorldContainerItems containerItem in actInfo.ContainerItems)
                                        AddContainerItem(containerInventoryState, containerEntityId, containerItem.FormID, (int)containerItem.Quantity, level, leveled, countMult);
                                }
                                else
                                {
                                    Logging.Write(LogLevel.Trace, "[Container] Container {0} RefId {1}, No contents found!", containerEntityId.ToHex(), objectInstance.referenceFormID.ToString());
                                }
                            }
                            break;
                        }
                    case WorldSpaceSignature.CONT:
                        {
                            ContainerContentsModel containerInfo = _worldState.DataService.GetContainerInfo(objectInstance.referenceFormID);
                            if (containerInfo != null)
                            {
                                foreach (WorldContainerItems containerItem in containerInfo.ContainerItems)
                                {
                                    // Resolve level-gated lists (weapons/armor/consumables) per level
                                    // instead of dumping every gate into the container.
                                    LVLI asLvli = _worldState.DataService.Get<LVLI>(containerItem.FormID);
                                    // For example, an entry with Quantity 2 that points at a list
                                    // gives two separate rolls. A plain item with Quantity 2
                                    // becomes one stack of ScaleCount(2, countMult).
                                    if (asLvli != null)
                                        for (int n = 0; n < Math.Max(1, (int)containerItem.Quantity); n++)
                                            ProcessLeveledItemList(asLvli, containerEntityId, level, leveled, countMult, actor);
                                    else
                                        AddContainerItem(containerInventoryState, containerEntityId, containerItem.FormID, (int)containerItem.Quantity, level, leveled, countMult);
                                }
                            }
                            else
                            {
                                Logging.Write(LogLevel.Trace, "[Container] Container {0} RefId {1}, No contents found!", containerEntityId.ToHex(), objectInstance.referenceFormID.ToString());
                            }
                            break;
                        }
                }

                // These additions run after the signature switch and add on top of whatever it
                // produced. For the two frame references, contents are unscaled, and when there is
                // no contents record the reference itself is added as one item.
                if (_worldState.WorldType == WorldTypes.Wasteland)
                {
                    switch (objectInstance.referenceFormID)
                    {
                        case 5428904U:
                        case 5463143U:
                            {
                                ContainerContentsModel containerInfo = _worldState.DataService.GetContainerInfo(objectInstance.referenceFormID);
                                if (containerInfo != null)
                                {
                                    foreach (WorldContainerItems containerItem in containerInfo.ContainerItems)
                                    {
                                        AddContainerItem(containerInventoryState, containerEntityId, containerItem.FormID, (int)containerItem.Quantity, level, leveled, 1f);
                                    }
                                }
                                else
                                {
                                    AddContainerItem(containerInventoryState, containerEntityId, objectInstance.referenceFormID, 1, level, leveled, 1f);
                                }
                                break;
                            }
                        // Each form is added once with the AddContainerItem defaults: count 1,
                        // level 0, no ammo seeding and multiplier 1. Any id that is a leveled list
                        // would be rolled instead.
                        case 531941U:
                            // Whitespring bar safe
                            {
                                AddContainerItem(containerInventoryState, containerEntityId, 4001401U);
                                AddContainerItem(containerInventoryState, containerEntityId, 5365787U);

                                AddContainerItem(containerInventoryState, containerEntityId, 5864046U);
                                AddContainerItem(containerInventoryState, containerEntityId, 5668169U);

                                AddContainerItem(containerInventoryState, containerEntityId, 5866857U);
                                AddContainerItem(containerInventoryState, containerEntityId, 5991791U);

                                AddContainerItem(containerInventoryState, containerEntityId, 5668170U);
                                AddContainerItem(containerInventoryState, containerEntityId, 3658401U);

                                AddContainerItem(containerInventoryState, containerEntityId, 5964941U);
                                AddContainerItem(containerInventoryState, containerEntityId, 5722973U);
                                AddContainerItem(containerInventoryState, containerEntityId, 3511953U);

                                AddContainerItem(containerInventoryState, containerEntityId, 4443968U);

                                AddContainerItem(containerInventoryState, containerEntityId, 5964940U);
                                AddContainerItem(containerInventoryState, containerEntityId, 4443967U);
                                AddContainerItem(containerInventoryState, containerEntityId, 4443969U);
                                break;
                            }
                    }
                }
            }


            // Wearing must come after all filling so the pieces added above are present when they
            // are put on the frame. The check does not depend on which signature branch ran.
            if (objectInstance != null && _worldState.PowerArmor.IsPowerArmorFrameBase(objectInstance.referenceFormID))
            {
                _worldState.PowerArmor.WearFramePieces(containerInventoryState);
            }
            // Reached only when the data lookup returned null and no override applied. Both the
            // earlier block and the frame check are skipped, and two default stacks with random
            // quantities from the 10 to 200 call are added.
            if (objectInstance == null)
            {
                Logging.Write(LogLevel.Trace, "Cannot find container base type to populate, adding server defaults");
                containerInventoryState.AddItem(4748726U, false, -2, true, false, ItemTransferReason.ForceAddInGame, null, MersenneRandom.Random(10, 200), false, false, false, 0U, false, false, false);
                containerInventoryState.AddItem(CapsCurrency, false, -2, true, false, ItemTransferReason.ForceAddInGame, null, MersenneRandom.Random(10, 200), false, false, false, 0U, false, false, false);
            }
        }
        /// <summary>
        /// Convenience method to process a LevelItemList into a container
        /// only showing items by level, not hidden. Optionally seeds weapon ammo.
        /// </summary>
        public void ProcessLeveledItemList(LVLI lvli, uint containerId, int itemLevel = 0,
            bool seedWeaponAmmo = false, float countMult = 1f, Actor conditionActor = null, bool showOnHUD = false, int legendaryStars = 0)
        {
            // Each public call starts its own visited set, so cycle tracking covers a single roll
            // tree and never leaks between separate rolls.
            ProcessLeveledItemList(lvli, containerId, itemLevel, new HashSet<uint>(), seedWeaponAmmo, countMult, conditionActor, showOnHUD, legendaryStars);
        }

        /// <summary>
        /// Resolve a LeveledItemList dynamic value honoring GLOB first and curve fallback.
        /// A missing GLOB keeps the value; absent/empty curves leave the value unchanged.
        /// </summary>
        private float ResolveLeveledValue(float value, uint globalId, uint curveId)
        {
            // A non-zero global replaces the value with its Fltv, unless the global is missing. A
            // usable curve then maps that number, treated as a level, through the curve. For
            // example, value 10 with a curve returns the curve's point at level 10. With neither a
            // global nor a curve, 10 is returned unchanged.
            float? resolved = globalId != 0
                ? _worldState.DataService.Get<GLOB>(globalId)?.Fltv
                : null;
            if (curveId != 0)
            {
                // GetOrAdd stores the fetch result even when it is null, so a missing table is
                // fetched only once per id.
                var cached = _lootCurves.GetOrAdd(curveId, id => _worldState.FetchCurveTable(id));
                var pts = cached?.curve;
                if (pts != null && pts.Count > 0)
                    return (float)cached.GetInterpolatedPointForLevel(resolved ?? value);
            }
            return resolved ?? value;
        }

        private void ProcessLeveledItemList(LVLI lvli, uint containerId, int itemLevel,
            HashSet<uint> visited, bool seedWeaponAmmo = false, float countMult = 1f, Actor conditionActor = null,
            bool showOnHUD = false, int legendaryStars = 0)
        {
            // The container must still be active. A path already holding more than 16 lists is cut
            // off. A list that is already on the current path is refused, which stops a list from
            // containing itself directly or indirectly.
            if (lvli == null || !_activeContainers.ContainsKey(containerId) || visited.Count > 16 || !visited.Add(lvli.FormID)) return;

            try
            {
                ContainerInventoryState container = _activeContainers[containerId];
            List<LeveleditemlistentriesStruct> entries = lvli.Leveleditemlistentries;
            if (entries == null || entries.Count == 0) return;

            // Per-entry conditions are live leveled-list rules (Perk/Quest/Has Keyword...).
            // Facts vary per recipient, so this must not live in the shared template.
            if (conditionActor != null)
            {
                // The actor is both the subject and the target of the conditions. Entries without
                // conditions always pass. If filtering leaves nothing, the list yields nothing.
                var ev = new StoryManagerEventData { actor = conditionActor, targetActor = conditionActor };
                entries = entries
                    .Where(entry => entry.Conditions == null || entry.Conditions.Count == 0
                        || _worldState.StoryManager.CheckConditions(entry.Conditions, ev))
                    .ToList();
                if (entries.Count == 0) return;
                }

                // Vanilla LVLI ChanceNone / UseAll semantics. Container population uses the same
                // leveled-list path as actors, so keep this here rather than duplicating in callers.
                int chanceNone = (int)ResolveLeveledValue(lvli.Chancenonevalue > 0 ? lvli.Chancenonevalue : lvli.Chancenone,
                    lvli.Chancenoneglobal, lvli.Chancenonecurvetable);
                if (chanceNone > 0 && MersenneRandom.Random(0, 100) < chanceNone)
                {
                    Logging.Write(LogLevel.Trace, "Container {0} list chance-none {1}% skipped LVLI {2}",
                        containerId.ToString(), chanceNone, lvli.FormID.ToString());
                    return;
                }
                LVLFFLags flags = (LVLFFLags)(int)lvli.Flags;
            // Each entry's minimum level comes from LvliEntryMinLevel, and the
            // CalculateForEachItem flag is handed to the helper unchanged. With level 0, every
            // entry stays a candidate.
            List<int> matching = itemLevel > 0
                ? NPC_DataHelper.SelectIndicesByLevel(entries.Select(LvliEntryMinLevel).ToList(),
                    itemLevel, flags.HasFlag(LVLFFLags.CalculateForEachItem))
                    // Without a level every entry is eligible.
                    : Enumerable.Range(0, entries.Count).ToList();
            if (matching.Count == 0) return;

            // UseAll emits every matching entry, capped by maxCount when that is positive. The
            // order is shuffled only when a cap applies and there is more than one candidate, so
            // the cap keeps a random subset.
            if (flags.HasFlag(LVLFFLags.UseAll))
            {
                int maxCount = (int)ResolveLeveledValue(lvli.Maxcount, lvli.Maxglobal, lvli.Maxcurvetable);
                List<int> order = maxCount > 0 && matching.Count > 1
                    ? matching.OrderBy(_ => MersenneRandom.RandomDouble()).ToList()
                    : matching;
                int emitted = 0;
                foreach (int idx in order)
                {
                    // Only successful emits count toward the cap. For example, with 5 matches and
                    // maxCount 2, entries dropped by their own chance-none let later ones take
                    // their place.
                    if (maxCount > 0 && emitted >= maxCount)
                        break;
                    if (EmitLeveledEntry(lvli, entries[idx], container, containerId, itemLevel, visited, seedWeaponAmmo, countMult, conditionActor, showOnHUD, legendaryStars))
                        emitted++;
                }
                return;
            }

            // Without UseAll, exactly one matching entry is picked uniformly, and it can still be
            // dropped by its own chance-none.
            LeveleditemlistentriesStruct entry = entries[matching[MersenneRandom.Random(0, matching.Count)]];
            EmitLeveledEntry(lvli, entry, container, containerId, itemLevel, visited, seedWeaponAmmo, countMult, conditionActor, showOnHUD, legendaryStars);
            }
            finally
            {
                // Removing the id on the way out makes visited hold only the current recursion
                // path. A list reused in separate branches is processed each time, while a list
                // that contains itself is still stopped.
                visited.Remove(lvli.FormID);
            }
        }

        /// <summary>
        /// Emit one leveled-list entry into the container: honours the entry's chance-none,
        /// recurses into nested lists, otherwise adds the item with its weapon mods or
        /// legendary effects. Returns false when the entry was skipped.
        /// </summary>
        private bool EmitLeveledEntry(LVLI lvli, LeveleditemlistentriesStruct entry,
            ContainerInventoryState container, uint containerId, int itemLevel,
            HashSet<uint> visited, bool seedWeaponAmmo = false, float countMult = 1f,
            Actor conditionActor = null, bool showOnHUD = false, int legendaryStars = 0)
        {
            // The entry's own Reference is used first, then the base data reference. Zero means
            // there is nothing to add.
            uint target = entry.Reference != 0 ? entry.Reference : entry.Basedata?.Reference ?? 0;
            if (target == 0) return false;

            // Entry chance-none follows the same scheme as the list-level check: the explicit
            // value if positive, else the base data value, then the global or curve.
            int chance = (int)ResolveLeveledValue(entry.Chancenonevalue > 0 ? entry.Chancenonevalue : entry.Basedata?.Chancenone ?? 0,
                entry.Chancenoneglobal, entry.Chancenonecurvetable);
            if (chance > 0 && MersenneRandom.Random(0, 100) < chance)
            {
                Logging.Write(LogLevel.Trace, "Container {0} chance-none {1}% skipped LVLI item {2}",
                    containerId.ToString(), chance, target.ToString());
                return false;
            }
            // Quantity honours a global but no curve. A result of 0 or less falls back to the base
            // data count, floored at 1. For example, Quantity 0 with Count 3 gives 3, and with
            // both missing gives 1.
            int quantity = (int)ResolveLeveledValue(entry.Quantity, entry.Quantityglobal, 0);
            if (quantity <= 0)
                quantity = Math.Max(1, (int)(entry.Basedata?.Count ?? 1));

            // Nested lists come from the data service first and then from the raw ESM record typed
            // as LVLI.
            LVLI nested = _worldState.DataService.Get<LVLI>(target);
            if (nested == null && _worldState.ESM?.GetRawForm(target) is { Signature: "LVLI" })
                nested = _worldState.ESM.GetRawTyped<LVLI>(target, "LVLI");
            // A target whose raw signature is LVLI, LVLN or LVSP but which could not be loaded as
            // a list is refused, so a list id is never added as an item.
            string resolvedSig = nested == null ? _worldState.ESM?.GetRawForm(target)?.Signature : null;
            if (nested == null && resolvedSig is "LVLI" or "LVLN" or "LVSP")
            {
                Logging.Write(LogLevel.Error, "Leveled list entry {0} could not be resolved as a list; skipped (it is not an item).", target.ToHex());
                return false;
            }
            // A nested list is rolled quantity times with no scaling. It counts as emitted for a
            // UseAll cap even if its rolls produce nothing.
            if (nested != null)
            {
                for (int n = 0; n < quantity; n++)
                    ProcessLeveledItemList(nested, containerId, itemLevel, visited, seedWeaponAmmo, countMult, conditionActor, showOnHUD, legendaryStars);
                return true;
            }

            // CountMult applies at the leaf only — never to intermediate container
            // doubles/quadruples or list counts (nested-activator liquor blow-up).
            quantity = DifficultyManager.ScaleCount(quantity, countMult);

            List<ExtraDataBase> extras = null;
            bool forceInstance = false;
            // Weapon status comes from the boundary data form type. Mods are rolled per list and
            // weapon, and an instance is forced only when that roll yielded extras.
            bool weaponLike = _worldState.DataService.GetObjectBoundaryData(target)?.formType is WorldSpaceSignature.WEAP;
            if (weaponLike)
            {
                extras = GetWeaponExtraData(lvli.FormID, target, itemLevel);
                forceInstance = extras is { Count: > 0 };
            }
            // The legendary roll starts from any weapon extras. If it fails, the item is not added
            // at all and the entry reports a skip.
            if (legendaryStars > 0)
            {
                var legendaryInstance = new InventoryItemNetworkData { ItemFormID = target, ExtraDataList = extras };
                if (!TryMakeLegendary(legendaryInstance, legendaryStars, itemLevel))
                    return false;
                extras = legendaryInstance.ExtraDataList;
                forceInstance = true;
            }
            // With showOnHUD false, this argument list is identical to the one in
            // AddContainerItem. The flag is passed inverted in the fourth position and directly in
            // two later ones.
            container.AddItem(target,
                false,
                -2,
                !showOnHUD,
                false,
                ItemTransferReason.ForceAddInGame,
                extras,
                quantity,
                false,
                showOnHUD,
                showOnHUD,
                0U,
                false,
                forceInstance,
                false);
            // Ammo is seeded after the weapon is added, and only when both the caller's flag and
            // the weapon check hold.
            if (seedWeaponAmmo && weaponLike)
                SeedWeaponAmmo(container, target);
            return true;
        }

        /// <summary>
        /// The global wins when it is set, and a missing global yields 0. Otherwise a positive
        /// Minimumlevel is used, else the base data level, else 0. For example, Minimumlevel 0 with
        /// base level 15 gives 15.
        /// </summary>
        private float LvliEntryMinLevel(LeveleditemlistentriesStruct entry)
            => entry.Minimumlevelglobal != 0
                ? (_worldState.DataService.Get<GLOB>(entry.Minimumlevelglobal)?.Fltv ?? 0f)
                : entry.Minimumlevel > 0 ? entry.Minimumlevel : entry.Basedata?.Level ?? 0;

        /// <summary>
        /// Roll the weapon's mod assignment (the same per-instance roll the container uses) and
        /// materialize it as an ExtraDataObjectInstance for a spawned weapon instance.
        /// </summary>
        private List<ExtraDataBase> GetWeaponExtraData(uint lvliId, uint weapId, int itemLevel = 0)
        {
            // An empty list rather than null is returned when there are no mods, and the caller's
            // Count check then leaves forceInstance false. Otherwise one instance extra is built,
            // with the level cast to short and the mod count cast to byte.
            var mods = _worldState.OMODConstructor.BuildWeaponInstanceMods(lvliId, weapId);
            if (mods.Count == 0)
                return new List<ExtraDataBase>();

            return new List<ExtraDataBase>
            {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    ItemIndex = 0,
                    ItemInstanceLevel = (short)itemLevel,
                    DurabilityRoll = 1.0f,
                    ModCount = (byte)mods.Count,
                    ModList = mods
                }
            };
        }

        /// <summary>
        /// Materialize the base WEAP/ARMO form's canonical default OMOD bundle as one instance
        /// extra, bypassing the leveled-list roll.
        /// </summary>
        public List<ExtraDataBase> BuildDefaultItemInstance(uint formId, int itemLevel = 0)
        {
            // Unlike GetWeaponExtraData, this returns null, not an empty list, both for forms that
            // are neither WEAP nor ARMO and when the default bundle is empty.
            WorldSpaceSignature? sig = _worldState.DataService.GetObjectBoundaryData(formId)?.formType;
            if (sig is not WorldSpaceSignature.WEAP and not WorldSpaceSignature.ARMO)
                return null;

            var mods = _worldState.OMODConstructor.BuildDefaultItemMods(formId);
            if (mods.Count == 0)
                return null;

            return new List<ExtraDataBase>
            {
                new ExtraDataObjectInstance
                {
                    ExtraDataType = ExtraData.ObjectInstance,
                    ItemIndex = 0,
                    ItemInstanceLevel = (short)itemLevel,
                    DurabilityRoll = 1.0f,
                    ModCount = (byte)mods.Count,
                    ModList = mods
                }
            };
        }

        /// <summary>
        /// Add a form to a container. Leveled lists are resolved before materialization,
        /// so a leveled list FormID is never placed into its own container.
        /// </summary>
        private void AddContainerItem(ContainerInventoryState container, uint containerId,
            uint formId, int count = 1, int itemLevel = 0,
            bool seedWeaponAmmo = false, float countMult = 1f)
        {
            // A form that is itself a list is rolled Math.Max(1, count) times through the public
            // overload. Each roll gets a fresh visited set and no actor, so conditioned entries
            // are not filtered and the count is not scaled.
            LVLI asLvli = _worldState.DataService.Get<LVLI>(formId);
            if (asLvli != null)
            {
                for (int n = 0; n < Math.Max(1, count); n++)
                    ProcessLeveledItemList(asLvli, containerId, itemLevel, seedWeaponAmmo, countMult);
                return;
            }

            // CountMult applies at the leaf only — never to intermediate container
            // doubles/quadruples or list counts (nested-activator liquor blow-up).
            count = DifficultyManager.ScaleCount(count, countMult);
            // Weapons and armor carry their default mod bundle as an instance extra.
            List<ExtraDataBase> extras = null;
            bool forceInstance = false;
            // Here weapons and armor get their fixed default bundle, not the rolled mods of the
            // leveled path. An instance is forced only when that bundle is non-empty.
            WorldSpaceSignature? bound = _worldState.DataService.GetObjectBoundaryData(formId)?.formType;
            if (bound is WorldSpaceSignature.WEAP or WorldSpaceSignature.ARMO)
            {
                var instanceMods = _worldState.OMODConstructor.BuildDefaultItemMods(formId);
                if (instanceMods.Count > 0)
                {
                    extras = new List<ExtraDataBase>
                    {
                        new ExtraDataObjectInstance
                        {
                            ExtraDataType = ExtraData.ObjectInstance,
                            ItemIndex = 0,
                            ItemInstanceLevel = (short)itemLevel,
                            DurabilityRoll = 1.0f,
                            ModCount = (byte)instanceMods.Count,
                            ModList = instanceMods
                        }
                    };
                    forceInstance = true;
                }
            }

            container.AddItem(formId, false, -2, true, false,
                ItemTransferReason.ForceAddInGame, extras, count, false, false, false,
                0U, false, forceInstance, false);
            // Only weapons get ammo. Armor receives its mods but never ammo, even when seeding is
            // requested.
            if (seedWeaponAmmo && bound is WorldSpaceSignature.WEAP)
                SeedWeaponAmmo(container, formId);
        }
    }
}
