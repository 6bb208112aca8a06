/*
 * Builds an actor's starting inventory and equips it, and also handles a few per-actor state
 * changes: invulnerability, tutorial flags and the character-customization transfer message.
 * GetLoadout first looks for an outfit. Each outfit entry is either added directly or, when it is
 * a leveled item list, expanded by ProcessOutfitLeveledItemList, which can call itself for nested
 * lists. When no outfit exists, fixed fallback items are given instead. For AI actors,
 * GetInventoryLoadout then adds the items of an NPC record, which ResolveInventorySource finds by
 * following inventory templates and leveled NPC lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Jint;
using Server76.Common;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Structs;
using Server76.Logic.Data.Snapshots;
using NumericVector3 = System.Numerics.Vector3;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// Adds the items of one leveled item list to this actor and equips those whose type is
        /// equippable. It returns false when the list is empty or a UseALL list reaches its cap;
        /// otherwise it returns true.
        /// </summary>
        private bool ProcessOutfitLeveledItemList(LVLI lvli)
        {
            if (lvli.Leveleditemlistentries == null || lvli.Leveleditemlistentries.Count == 0)
                return false;

            var lvliFFlags = (Server76.Common.Common.LVLFFLags)lvli.Flags;

            // UseALL walks every entry and rolls each one on its own. Any other list picks a
            // single entry in the else branch.
            if (lvliFFlags.HasFlag(Server76.Common.Common.LVLFFLags.UseALL))
            {
                // Counts only items added directly at this level. Items that come from nested
                // lists are not counted toward the cap.
                var itemsAdded = 0;

                foreach (var leveledItemListEntry in lvli.Leveleditemlistentries)
                {
                    // The cap is Maxvalue when that is non-zero, and Maxcount otherwise. With
                    // Maxvalue 0 and Maxcount 2, the loop returns false at the start of the third
                    // entry once two items have been added.
                    if (lvli.Maxvalue != 0 || lvli.Maxcount != 0)
                    {
                        var maxHit = (int)lvli.Maxvalue;
                        if (maxHit == 0)
                            maxHit = lvli.Maxcount; 

                        if (itemsAdded == maxHit)
                        {
                            Logging.Write(LogLevel.Verbose, "LVLI {0} hit max value {1} for Actor {2}", [lvli.FormID.ToString(), maxHit, this.EntityId.ToHex()]);
                            return false; //ok to break out of the foreach loop
                        }
                    }

                    // The same roll is compared with the entry's chance-none value below.
                    var roll = MersenneRandom.Random(0, 100);
                    uint formId = leveledItemListEntry.Reference;
                    var chanceNone = leveledItemListEntry.Chancenonevalue;

                    // An entry whose Reference is 0 takes both its form ID and its chance-none
                    // value from Basedata. If Basedata is also missing, the entry is skipped.
                    if (leveledItemListEntry.Reference == 0)
                    {
                        if (leveledItemListEntry.Basedata == null) 
                            continue;

                        formId = leveledItemListEntry.Basedata.Reference;
                        chanceNone = leveledItemListEntry.Basedata.Chancenone;
                    }

                    // An entry is dropped when the roll is at or below chance-none. With
                    // chance-none 25, a roll of 25 drops the item and a roll of 26 keeps it.
                    if (roll <= (int)chanceNone) 
                        continue;

                    Logging.Write(LogLevel.Verbose, "Outfit roll resulted in {0}, Chance {1} for LVLI {2} item {3} for Actor {4}", [roll, (int)chanceNone, lvli.FormID.ToString(), formId.ToString(), this.EntityId.ToHex()]);

                    var subLvli = worldState.DataService.Get<LVLI>(formId);
                    if (subLvli != null)
                    {
                        // A nested list is only followed when it does not contain this same entry.
                        // If the nested call returns false, this loop stops as well, so a cap
                        // reached inside a nested list also ends the parent list.
                        if (!subLvli.Leveleditemlistentries.Contains(leveledItemListEntry) && !ProcessOutfitLeveledItemList(subLvli))
                            break;

                        continue;
                    }
                        

                    // The quantity comes from the entry, then from Basedata.Count, and is at least
                    // 1. For example, Quantity 0 with Basedata.Count 3 gives 3, and zero or
                    // negative values in both give 1.
                    var count = (int)leveledItemListEntry.Quantity;
                    if (count == 0)
                        count = leveledItemListEntry.Basedata?.Count ?? 0;
                    if (count <= 0)
                        count = 1;

                    if (count > 0)
                    {
                        var isEquippable = worldState.Inventories.IsEquippableItemType(formId);
                        worldState.Inventories.AddItem(EntityId, formId, count, -2, true, 
                            ItemTransferReason.NPC, true, false, worldState.Inventories.BuildDefaultItemInstance(formId), isEquippable);

                        if (isEquippable)
                            worldState.Inventories.Equip(EntityId, true, formId, false, false);

                        Logging.Write(LogLevel.Verbose, "Adding outfit item {0} for actor {1}", [formId.ToString(), EntityId.ToHex()]);

                        ++itemsAdded;
                    }

                    if (itemsAdded == count)
                        Logging.Write(LogLevel.Verbose, "LVLI item {0} hit max item count {1} for Actor {2}", [formId.ToString(), count, EntityId.ToHex()]);
                }
            }
            else
            {
                // Chooses one entry by index and then makes one chance-none roll for it. The
                // comparison uses the same boundary as the UseALL branch.
                var roll = MersenneRandom.Random(0, lvli.Leveleditemlistentries.Count());
                var chance = MersenneRandom.Random(0, 100);
                var formId = lvli.Leveleditemlistentries[roll].Reference;
                var chanceNone = lvli.Leveleditemlistentries[roll].Chancenonevalue;

                // Basedata is used in place of the entry's own values only when Reference is 0 and
                // Basedata exists.
                if (lvli.Leveleditemlistentries[roll].Reference == 0 && lvli.Leveleditemlistentries[roll].Basedata != null)
                {
                    formId = lvli.Leveleditemlistentries[roll].Basedata.Reference;
                    chanceNone = lvli.Leveleditemlistentries[roll].Basedata.Chancenone;
                }

                if (chance > (int)chanceNone)
                {
                    // When the chosen form is itself a leveled list, it is expanded and true is
                    // returned whatever the nested call gives back.
                    var subLvli = worldState.DataService.Get<LVLI>(formId);
                    if (subLvli != null)
                    {
                        ProcessOutfitLeveledItemList(subLvli);
                        return true;
                    }

                    var count = (int)lvli.Leveleditemlistentries[roll].Quantity;
                    if (count == 0) count = lvli.Leveleditemlistentries[roll].Basedata?.Count ?? 0;
                    if (count <= 0) count = 1;

                    if (count > 0)
                    {
                        var isEquippable = worldState.Inventories.IsEquippableItemType(formId);
                        worldState.Inventories.AddItem(EntityId, formId, count, -2, true, 
                            ItemTransferReason.NPC, true, false, worldState.Inventories.BuildDefaultItemInstance(formId), isEquippable);

                        if (isEquippable)
                            worldState.Inventories.Equip(EntityId, true, formId, false, false);

                        Logging.Write(LogLevel.Verbose, "Adding outfit item {0} for actor {1}", [formId.ToString(), EntityId.ToHex()]);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the actor its outfit, or fallback items when no outfit is found. For AI actors it
        /// also adds the inventory of the NPC record. An npc of 0 does nothing.
        /// </summary>
        public void GetLoadout(FormIDRemapper.FormIndexLists.NPCs npc = 0, uint outfit = 0)
        {
            if (npc == 0) 
                return;

            // The form ID comes from the member's description, or from its editor ID where the
            // description carries none; 0 gives an empty base-data model.
            var npcID = npc.GetFormID();

            // When ScorchedVariantFormId is set, the outfit passed in is used. Otherwise the NPC's
            // default outfit is used, and it is 0 when there is no base data.
            var npcData = worldState.DataService.GetNPCBaseData(npcID);
            var outfitId = ScorchedVariantFormId != 0 ? outfit : (npcData?.DefaultOutfitID ?? 0);

            var defaultOutfit = worldState.DataService.GetNPCOutfit(outfitId);
            // When no outfit model exists, the raw OTFT record for the outfit parameter is read
            // and turned into a model with one entry per item.
            if (defaultOutfit == null)
            {
                var rawOutfit = worldState.DataService.Get<OTFT>(outfit);
                if (rawOutfit != null)
                {
                    defaultOutfit = new NPCDefaultOutfitModel()
                    {
                        FormID = outfit,
                        nPCOutfitItems = new List<NPCOutfitItems>(),
                        TotalItems = (uint)rawOutfit.Items.Count
                    };

                    foreach (var item in rawOutfit.Items)
                    {
                        defaultOutfit.nPCOutfitItems.Add(new NPCOutfitItems() { ItemID = item });
                    }
                }
            }

            if (defaultOutfit != null)
            {
                foreach (var item in defaultOutfit.nPCOutfitItems)
                {
                    // Leveled item lists are expanded through ProcessOutfitLeveledItemList. Every
                    // other form is added once and equipped when its type is equippable.
                    if (worldState.DataService.GetSignatureByFormID(item.ItemID).Signature == Server76.Common.Common.WorldSpaceSignature.LVLI)
                    {
                        var lvli = worldState.DataService.Get<LVLI>(item.ItemID);
                        this.ProcessOutfitLeveledItemList(lvli);
                        continue;
                    }

                    var isEquippable = worldState.Inventories.IsEquippableItemType(item.ItemID);
                    worldState.Inventories.AddItem(EntityId, item.ItemID, 1, -2, true,
                        ItemTransferReason.NPC, true, false, worldState.Inventories.BuildDefaultItemInstance(item.ItemID), isEquippable);

                    if (isEquippable)
                        worldState.Inventories.Equip(EntityId, true, item.ItemID, false, false);

                    Logging.Write(LogLevel.Verbose, "Adding outfit item {0} for actor {1}",
                        [item.ItemID.ToString(), EntityId.ToHex()]);
                }

                // Only a non-AI actor that is in character generation, outside Adventure worlds,
                // gets the item swap done by GiveChargenPipboy.
                if (!IsAI && IsInCharGen && worldState.WorldType != Common.WorldTypes.Adventure)
                    GiveChargenPipboy();
            }
            else
            {
                //if the player or NPC doesn't have an outfit, give them something
                var actorRace = this.GetComponent<ActorCoreSnapshotComponent>();
                var raceId = actorRace?.RaceIndex;
                // A null race index does not match, so that actor gets none of the outfit items in
                // this block.
                if ((int?)raceId is 9)
                {
                    if (worldState.WorldType != Common.WorldTypes.Adventure)
                    {
                        //random outfit
                        var pick = MersenneRandom.Random(0, RandomHumanOutfits.Length);
                        // Picks one form from RandomHumanOutfits and adds it with fixed instance
                        // data: durability roll, a mod count of 1 and a fixed mod list.
                        Logging.Write(LogLevel.Verbose, "Login outfit {0} selected", [RandomHumanOutfits[pick]]);

                        worldState.Inventories.AddItem(EntityId, RandomHumanOutfits[pick], 1,
                            -2, true, ItemTransferReason.Disposition, false, true,
                        [
                                new ExtraDataObjectInstance()
                                {
                            ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.ObjectInstance,
                                    DurabilityRoll = 0.550055f,
                                    ModCount = 1,
                                    ItemIndex = 0,
                                    ItemInstanceLevel = 0,
                                    ModList = new()
                                    {
                                        new ExtraDataObjectInstance.ItemMods() { index = 6639},
                                        new ExtraDataObjectInstance.ItemMods() { index = 3509},
                                        new ExtraDataObjectInstance.ItemMods() { index = 3509},
                                        new ExtraDataObjectInstance.ItemMods() { index = 3509},
                                        new ExtraDataObjectInstance.ItemMods() { index = 3509},
                                        new ExtraDataObjectInstance.ItemMods() { index = 3509}
                                    }
                                }
                        ], true, false);
                    }
                    else
                    {
                        //basic outfit
                        worldState.Inventories.AddItem(EntityId, 3658401, 1, -2, true, ItemTransferReason.NPC, true, true,
                        [
                            new ExtraDataObjectInstance()
                                {
                                    ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.ObjectInstance,
                                    ItemInstanceLevel = 0,
                                    DurabilityRoll = 0.49652f,
                                    ModList = new()
                                    {
                                        new ExtraDataObjectInstance.ItemMods() { index = 6639},
                                    }
                                }
                            ], true, false);

                    }
                }

                if (IsAI)
                {
                    // Every AI actor on this path gets form 15 in a random count drawn between 5
                    // and 500.
                    worldState.Inventories.AddItem(EntityId, 15, MersenneRandom.Random(5, 500), -2, true, ItemTransferReason.NPC);

                    // ChickenBaseRace actors get one form drawn from ammoList. It is added twice,
                    // once with instance data and once plain, and then equipped.
                    if (raceId is FormIDRemapper.FormIndexLists.RaceList.ChickenBaseRace  )
                    {
                        List<uint> ammoList = [519426, 519428, 519430, 584777];
                        var roll = MersenneRandom.Random(0, ammoList.Count);
                        var ammo = ammoList[roll];
                        worldState.Inventories.AddItem(EntityId, ammo, 1, -2, true, ItemTransferReason.Disposition, false, true,
                            [
                                new ExtraDataObjectInstance()
                                {
                                    ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.ObjectInstance,
                                    DurabilityRoll = 0.550055f,
                                    ModCount = 0,
                                    ItemIndex = 0,
                                    ItemInstanceLevel = 0
                                }
                            ], true, false);

                        worldState.Inventories.AddItem(EntityId, ammo, 1, -2, true, ItemTransferReason.NPC);
                        worldState.Inventories.Equip(EntityId, true, ammo, false, false);
                    }
                }

                // A player on this path gets form 138043 twice, once with a mod and once plain,
                // and it is equipped. Adventure worlds add a third copy. Other worlds replace it
                // through GiveChargenPipboy.
                if (!IsAI)
                {
                    worldState.Inventories.AddItem(EntityId, 138043, 1, -2, true, ItemTransferReason.Disposition, false, true,
                    [
                        new ExtraDataObjectInstance()
                                    {
                                        ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.ObjectInstance,
                                        DurabilityRoll = 0.550055f,
                                        ModCount = 1,
                                        ItemIndex = 0,
                                        ItemInstanceLevel = 0,
                                        ModList = new()
                                        {
                                            new ExtraDataObjectInstance.ItemMods() { index = 3498},
                                        }
                                    }
                    ], true, false);

                    worldState.Inventories.AddItem(EntityId, 138043, 1, -2, true, ItemTransferReason.NPC);
                    worldState.Inventories.Equip(EntityId, true, 138043u);

                    if (worldState.WorldType == Common.WorldTypes.Adventure)
                        worldState.Inventories.AddItem(EntityId, 138043, 1, -2, true, ItemTransferReason.NPC);

                    if (worldState.WorldType != Common.WorldTypes.Adventure)
                        GiveChargenPipboy();
                }
            }

            // This runs whichever branch gave the outfit, so AI actors always also receive their
            // NPC record's inventory.
            if (IsAI)
                GetInventoryLoadout(npcID);
        }

        /// <summary>
        /// Removes form 138043 from the actor and adds form 3265295 twice, once with the
        /// Disposition reason and no instance data and once with the NPC reason. The removal runs
        /// first, so the actor does not hold both forms.
        /// </summary>
        private void GiveChargenPipboy()
        {
            worldState.Inventories.Remove(EntityId, 138043, false);
            worldState.Inventories.AddItem(EntityId, 3265295, 1, -2, true, ItemTransferReason.Disposition, false, true, null, false, false);
            worldState.Inventories.AddItem(EntityId, 3265295, 1, -2, true, ItemTransferReason.NPC);
        }

        /// <summary>
        /// Adds the items listed on the NPC record that supplies this actor's inventory. When
        /// ScorchedVariantFormId is set, that form is used as the start instead of npcId.
        /// </summary>
        private void GetInventoryLoadout(uint npcId)
        {
            var npc = ResolveInventorySource(ScorchedVariantFormId != 0 ? ScorchedVariantFormId : npcId, []);
            if (npc == null)
                return;

            var actorRaceFormId = RaceFormId;
            // A source whose race differs from the actor's is skipped completely. The check
            // applies only when both race form IDs are non-zero.
            if (npc.Race != 0 && actorRaceFormId != 0 && npc.Race != actorRaceFormId)
            {
                Logging.Write(LogLevel.Verbose,
                    "Actor {0} race {1:X} inventory source race {2:X} mismatch — skipping cross-creature loadout",
                    [this.EntityId.ToHex(), actorRaceFormId, npc.Race]);
                return;
            }

            foreach (var itemData in npc.Items)
            {
                if (itemData.ItemId == 0)
                    continue;

                // Leveled item list entries are expanded, and entries whose list cannot be loaded
                // are dropped. Other items are added with a count of at least 1 and equipped when
                // their type is equippable.
                if (worldState.DataService.GetSignatureByFormID(itemData.ItemId)?.Signature == Server76.Common.Common.WorldSpaceSignature.LVLI)
                {
                    var lvli = worldState.DataService.Get<LVLI>(itemData.ItemId);
                    if (lvli != null)
                        this.ProcessOutfitLeveledItemList(lvli);

                    continue;
                }

                int count = itemData.Count > 0 ? itemData.Count : 1;
                var isEquippable = worldState.Inventories.IsEquippableItemType(itemData.ItemId);
                worldState.Inventories.AddItem(EntityId, itemData.ItemId, count, -2, true,
                    ItemTransferReason.NPC, true, false, worldState.Inventories.BuildDefaultItemInstance(itemData.ItemId), isEquippable);

                if (isEquippable)
                    worldState.Inventories.Equip(EntityId, true, itemData.ItemId, false, false);

                Logging.Write(LogLevel.Verbose, "Adding inventory item {0} for actor {1}",
                    [itemData.ItemId.ToString(), EntityId.ToHex()]);
            }
        }

        /// <summary>
        /// Maps the actor's Race index to its RACE form ID. It is 0 when Race is 0.
        /// </summary>
        internal uint RaceFormId =>
            (uint)Race is not 0
                ? worldState.DataService.GetRACEForm((uint)Race)
                : 0u;

        /// <summary>
        /// Follows inventory templates until it reaches an NPC record that does not take its
        /// inventory from a template. It returns null when a form is missing or the chain ends at
        /// 0.
        /// </summary>
        private NPC_ ResolveInventorySource(uint npcId, HashSet<uint> visited)
        {
            // HashSet.Add returns false for a form ID already seen, so a chain that loops ends
            // with null. For example, A to B to A stops at the second A.
            while (npcId != 0 && visited.Add(npcId))
            {
                // The raw ESM record is tried first, and the data service is used when the ESM has
                // none.
                var npc = worldState.ESM.GetRawNpc(npcId) ?? worldState.DataService.Get<NPC_>(npcId);
                if (npc == null)
                    return null;

                var template = (Server76.Common.Common.UseTemplateActors)(npc.Configuration?.Usetemplateactors ?? 0);
                if (!template.HasFlag(Server76.Common.Common.UseTemplateActors.Inventory))
                    return npc;

                // The template's Inventory form is preferred. When that is 0, Defaulttemplate is
                // used instead.
                var invFormId = (npc.Templateactors?.Inventory ?? 0) != 0
                    ? npc.Templateactors.Inventory
                    : npc.Defaulttemplate;

                if (invFormId == 0)
                    return npc;

                // A leveled NPC list is narrowed to one NPC chosen for the actor's location and
                // race. When that returns null, the ID becomes 0 and the loop ends with null.
                if (worldState.DataService.GetSignatureByFormID(invFormId)?.Signature == Server76.Common.Common.WorldSpaceSignature.LVLN)
                {
                    npcId = worldState.NPCDataHelper.ProcessLevelledNPCForRace(
                        worldState.ESM.GetRawLvln(invFormId),
                        LocationId,
                        RaceFormId)?.FormID ?? 0;
                    continue;
                }

                npcId = invFormId;
            }

            return null;
        }

        /// <summary>
        /// Copies the female flag from CharGen, then wraps the CharGen data and entity ID in a
        /// start message for a character-customization large-data transfer.
        /// </summary>
        public BaseGameNetworkMessage GetCharacterCustomize()
        {
            Female = CharGen.IsFemale;

            var res = MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = Server76.Logic.Data.Snapshots.Structs.LargeDataTransferTypes.CharacterCustomization;

                item.DataStream = new LargeDataCharacterCustomization()
                {
                    Data = CharGen,
                    EntityID = EntityId
                };
            });

            return res;
        }

        /// <summary>
        /// Makes the actor invulnerable. A positive time schedules a timer that clears the flag.
        /// With zero or a negative time, nothing here clears it.
        /// </summary>
        public void SetInvunerable(float timeInSeconds = 0)
        {
            this.UpdateComponent<ActorCoreSnapshotComponent>(c => c.Invulnerable = true);

            if (timeInSeconds > 0)
            {
                var timer = worldState.TimerService.CreateTimer(timeInSeconds, id =>
                {
                    this.UpdateComponent<ActorCoreSnapshotComponent>(c => c.Invulnerable = false);
                });
            }
        }

        /// <summary>
        /// Sets one bit in the tutorial flag words, using 32 flags per uint. Index 70 goes to word
        /// 2, bit 6, and ORs in 64. Offsets outside the array are logged and ignored; with 5 words,
        /// the valid range is 0 to 159.
        /// </summary>
        public void SetTutorialFlag(uint tutorialIndex)
        {
            var playerCore = this.GetComponent<PlayerCoreSnapshotComponent>();
            if (playerCore?.TutorialFlagsA == null)
                return;

            var flagIndex = (int)tutorialIndex;
            var arrayOffset = flagIndex / 32;
            if (arrayOffset < 0 || arrayOffset >= playerCore.TutorialFlagsA.Length)
            {
                Logging.Write(LogLevel.Verbose, "Ignoring tutorial flag index {0}; valid range is 0-{1}",
                    [tutorialIndex, playerCore.TutorialFlagsA.Length * 32 - 1]);
                return;
            }

            var bit = flagIndex % 32;
            var current = playerCore.TutorialFlagsA[arrayOffset];
            current |= 1u << bit;

            // The word is read, changed locally and then written back through UpdateComponent, so
            // the change goes through the component update path instead of being made in place.
            this.UpdateComponent<PlayerCoreSnapshotComponent>(c => c.TutorialFlagsA[arrayOffset] = current);
        }

        /// <summary>
        /// Restores saved tutorial flags into the component. When the component has no array, a
        /// 5-word array is created first, even when the saved flags are null.
        /// </summary>
        private static void ApplySavedTutorialFlags(PlayerCoreSnapshotComponent playerCore, uint[] tutorialFlags)
        {
            playerCore.TutorialFlagsA ??= new uint[5];

            if (tutorialFlags == null)
                return;

            // Only as many words as both arrays hold are copied. Extra saved words are ignored,
            // and words that were not saved keep their current values.
            for (var i = 0; i < playerCore.TutorialFlagsA.Length && i < tutorialFlags.Length; i++)
                playerCore.TutorialFlagsA[i] = tutorialFlags[i];
        }
    }
}
