using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Helpers;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Common;
using static Server76.Logic.ESM.Signatures.OMOD;
using static Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance;

namespace Server76.Logic.World.Helpers
{
    /// <summary>
    /// Builds client item-mod lists from ESM data. The only state it holds is the legendary pool
    /// cache, which is keyed by LGDI form ID.
    /// </summary>
    public class OMODConstructor
    {
        private readonly WorldStateService worldState;
        private ESMDataService Data => this.worldState.DataService;

        /// <summary>
        /// Legendary mod pools: LGDI record -> per star slot (StarSlot) candidate OMOD form IDs.
        /// Cached because the raw LGDI scan is expensive and the result is deterministic.
        /// </summary>
        private readonly ConcurrentDictionary<uint, Dictionary<int, List<uint>>> legendaryPoolCache = new();

        public OMODConstructor(WorldStateService worldState)
        {
            this.worldState = worldState;
        }

        public List<oMod> BuildNpcMods(NPCObjectModificationModel omods)
        {
            var result = new List<oMod>();
            if (omods == null) return result;
            foreach (var m in omods.ObjectModifications)
            {
                // Collections must be expanded to their concrete mods
                var collection = ExpandCollection(m.OModID, true);
                if (collection != null)
                {
                    foreach (var id in collection)
                        result.Add(new oMod { oModId = id, oModData = new ItemMods { index = 0, ModData_Disabled = false, ModData_Index = (byte)m.AttachPoint } });
                    continue;
                }
                result.Add(new oMod { oModId = m.OModID, oModData = new ItemMods { index = 0, ModData_Disabled = false, ModData_Index = (byte)m.AttachPoint } });
            }
            return result;
        }
        public List<oMod> BuildNpcMods(uint npcFormId, uint combination = 0)
        {
            return BuildNpcMods(this.Data.GetNPCOModDataFilterByCombo(npcFormId, combination));
        }

        public List<oMod> ConvertFormListToOMod(List<uint> formList)
        {
            var result = new List<oMod>();
            if (formList == null) return result;
            foreach (var formId in formList)
            {
                result.Add(new oMod { oModId = formId, oModData = new ItemMods { index = 0, ModData_Disabled = false, ModData_Index = 0 } });
            }
            return result;
        }
        /// <summary>
        /// Always end NPC weapon item mods with this helper.
        /// Collections must already be expanded (BuildNpcMods does it).
        /// Resolves each OMOD's index (a literal 0 means it still has to be looked up) and
        /// collects the inventory items the mods grant.
        /// </summary>
        public (List<ItemMods> Mods, List<uint> InventoryItems) FinalizeNpcModList(List<oMod> mods)
        {
            var itemMods = new List<ItemMods>();
            var newInventory = new List<uint>();
            if (mods == null) return (itemMods, newInventory);

            // The set dedupes granted items across all mods, while newInventory keeps them in
            // first-seen order.
            var inventory = new HashSet<uint>();
            foreach (var m in mods)
            {
                ushort idx = m.oModData.index;
                // A stored index of 0 is always looked up again, even if 0 was meant literally.
                if (idx == 0)
                {
                    ushort form = this.Data.GetIndexByFormID(m.oModId);
                    if (form == 0)
                    {
                        Logging.Write(LogLevel.Info, "FinalizeNpcModList: OMOD {0} has no form index; skipping", TypeHelpers.ToHex(m.oModId));
                        // A skipped mod also contributes none of its forced inventory items.
                        continue;
                    }
                    idx = (ushort)(form - 1); //FormId index starts at 1, the client list is 0-based
                }
                itemMods.Add(new ItemMods
                {
                    index = idx,
                    ModData_Disabled = m.oModData.ModData_Disabled,
                    ModData_Index = m.oModData.ModData_Index
                });
                foreach( var item in GetForcedInventory(m.oModId))
                {
                    if (inventory.Add(item))
                        newInventory.Add(item);
                }

                // Items attached to the mod itself
                foreach (var item in m.forcedInventoryItems)
                {
                    if (inventory.Add(item))
                        newInventory.Add(item);
                }
            }

            return (itemMods, newInventory);
        }
        /// <summary>
        /// Collects the ActorProperty.FormType properties of an OMOD record (the extra
        /// inventory items the mod grants).
        /// </summary>
        private IEnumerable<uint> GetForcedInventory(uint omodFormId)
        {
            var omod = this.Data.GetOModData(omodFormId);
            // A missing OMOD or one without properties grants no items.
            if (omod?.properties == null) yield break;
            foreach (var p in omod.properties)
                if (p.property == Papyrus.Enums.ActorProperty.FormType)
                    yield return p.itemID;
        }
        /// <summary>
        /// Builds the base weapon item-mod list from the weapon's default OMODs.
        /// </summary>
        public List<ItemMods> BuildDefaultItemMods(uint formId)
        {
            return GetDefaultItemModForms(formId).Select(ToDefaultWireMod).ToList();
        }
        /// <summary>
        /// The weapon's OMOD includes authored as default, resolved
        /// to valid, deduplicated client OMOD forms.
        /// </summary>
        public List<uint> GetDefaultItemModForms(uint formId)
        {
            var includes = worldState.ESM?.GetRawOmodIncludes(formId);
            if (includes == null)
                return new List<uint>();

            // Only includes flagged Default count. Unresolvable ones become 0 and are removed
            // before the dedupe.
            var result = includes.Where(i => i.Default)
                .Select(i => ResolveModForClient(i.ModFormID))
                .Where(f => f != 0)
                .ToList();

            return DedupeMods(result, f => f, (f, reason) =>
                Logging.Write(LogLevel.Warning, "GetDefaultItemModForms {0}: dropping default OMOD {1} ({2})",
                    TypeHelpers.ToHex(formId), TypeHelpers.ToHex(f), reason));
        }
        /// <summary>
        /// Weapon item mods where the given (client resolved) mods replace the weapon's default
        /// mods of the same attach point. Used when the server confirms custom weapon mods.
        /// </summary>
        public List<ItemMods> BuildItemModsWithOverrides(uint weapFormId, IEnumerable<uint> overrideOmods)
        {
            // A null override list yields just the weapon defaults.
            var modForms = overrideOmods?.Select(ResolveModForClient).Where(f => f != 0).ToList()
                ?? new List<uint>();

            // Defaults that live on a slot the override already occupies are dropped by the dedupe
            modForms.AddRange(GetDefaultItemModForms(weapFormId));
            var deduped = DedupeMods(modForms, f => f, (f, reason) =>
                Logging.Write(LogLevel.Warning, "BuildItemModsWithOverrides {0}: dropping OMOD {1} ({2})",
                    TypeHelpers.ToHex(weapFormId), TypeHelpers.ToHex(f), reason));
            return deduped.Select(ToDefaultWireMod).ToList();
        }

        private ItemMods ToDefaultWireMod(uint form)
        {
            return new ItemMods
            {
                index = this.Data.GetIndexOfoMod(form),
                ModData_Disabled = false,
                ModData_Index = 0
            };
        }

        /// <summary>
        /// Build the item mods of a weapon instance from the weapon templates whose keyword
        /// matches the leveled item's keywords.
        /// If no match is found, the default mod list is used.
        /// </summary>
        public List<ItemMods> BuildWeaponInstanceMods(uint lvliId, uint weapId)
        {
            var lvliKeywords = this.Data.GetLeveledItemKeywords(lvliId);
            var weapKeywords = this.Data.GetWeaponTemplateKeywords(weapId);
            var probabilityMods = new List<(uint Omod, ItemMods Data)>();

            if (lvliKeywords != null && weapKeywords != null)
            {
                foreach (var keyword in weapKeywords.Keywords)
                {
                    if (lvliKeywords.Keywords.Contains(keyword.Keyword))
                    {
                        // SingleOrDefault throws if two templates share a templateIndex.
                        var template = this.Data.GetWeaponTemplates(weapId)?.Templates
                            .SingleOrDefault(item => item.templateIndex == keyword.templateIndex);
                        if (template != null)
                            foreach (var omod in ConvertFormListToOMod(template.oMods))
                            {
                                // Collections must be expanded to concrete mods
                                var expanded = ExpandCollection(omod.oModId, true);
                                if (expanded != null)
                                {
                                    foreach (var id in expanded)
                                        probabilityMods.Add((id, new ItemMods { index = this.Data.GetIndexOfoMod(id), ModData_Disabled = false, ModData_Index = 0 }));
                                    continue;
                                }
                                probabilityMods.Add((omod.oModId, new ItemMods
                                {
                                    index = this.Data.GetIndexOfoMod(omod.oModId),
                                    ModData_Disabled = omod.oModData.ModData_Disabled,
                                    ModData_Index = omod.oModData.ModData_Index
                                }));
                            }
                    }
                }
            }
            // First wins, so mods from earlier matching keywords keep their slot. Drops are silent
            // here. If every mod is dropped or none matched, the defaults are used instead.
            var mods = DedupeMods(probabilityMods, p => p.Omod, null).Select(p => p.Data).ToList();
            if (mods.Count == 0)
            {
                mods = this.BuildDefaultItemMods(weapId);
            }
            return mods;
        }
        /// <summary>
        /// Returns the AttachPoint keyword form id of the given OMOD record,
        /// 0 for unresolved records.
        /// </summary>
        public uint GetOModAttachPoint(uint omodFormId)
        {
            // Form 0 returns 0 without a lookup.
            return omodFormId == 0 ? 0 : this.Data.Get<OMOD>(omodFormId)?.Data?.AttachPoint ?? 0;
        }
        /// <summary>
        /// Expands an OMOD mod collection to its concrete mod formids. Slots with an attach
        /// point keyword pick one option, keywordless slots expand every option.
        /// Returns null when the form is not a collection.
        /// </summary>
        public List<uint> ExpandCollection(uint formId, bool randomize)
        {
            // null, not an empty list, marks a non-collection; callers rely on it to add the form
            // itself.
            if (this.Data.Get<OMOD>(formId)?.IsModCollection != true)
                return null;

            var result = new List<uint>();
            ExpandCollectionInto(formId, randomize, result, new HashSet<uint>());
            return result;
        }
        private void ExpandCollectionInto(uint collectionFormId, bool randomize, List<uint> result, HashSet<uint> seen)
        {
            // The shared seen set stops cyclic collections from recursing forever. It also means a
            // collection nested twice contributes its mods only once.
            if (!seen.Add(collectionFormId))
                return;
            var col = this.Data.GetOModCollection(collectionFormId);
            if (col == null)
                return;
            foreach (var group in col.OMods.GroupBy(m => m.attachPointKeyword))
            {
                var entries = group.ToList();
                // With randomize false, keyworded slots always take their first option, so the
                // expansion is deterministic.
                var picks = group.Key != 0 //keywordless slots are always active
                    ? [entries[randomize ? MersenneRandom.Random(0, entries.Count) : 0]]
                    : entries;
                foreach (var m in picks)
                {
                    var nested = this.Data.Get<OMOD>(m.oModID);
                    if (nested?.IsModCollection == true)
                        ExpandCollectionInto(m.oModID, randomize, result, seen);
                    else
                        result.Add(m.oModID);
                }
            }
        }
        /// <summary>
        /// Resolves an OMOD against the client omod list. OMOD collections resolve to their
        /// first required include (or the first include).
        /// </summary>
        public uint ResolveModForClient(uint omodFormId)
        {
            uint current = omodFormId;
            var seen = new HashSet<uint>();
            // The loop follows required includes until it reaches a non-collection, a 0, or a
            // revisit. If A includes B and B includes A, the loop returns A.
            while (current != 0 && seen.Add(current))
            {
                var m = this.Data.Get<OMOD>(current);
                if (m == null || !m.IsModCollection)
                    return current;
                var includes = m.Data?.Includes;
                // A collection without includes resolves to 0, which every caller filters out.
                if (includes == null || includes.Count <= 0)
                    return 0;
                // An optional include is taken only when every include is optional.
                current = (includes.FirstOrDefault(i => !i.Optional) ?? includes[0]).Mod;
            }
            return current; // cycle guard hit
        }
        /// <summary>
        /// The attach point an armor or weapon OMOD occupies, 0 for other OMODs and
        /// OMODs without an attach point.
        /// </summary>
        public uint GetOModSlotDedupPoint(uint omodFormId)
        {
            var data = omodFormId == 0 ? null : this.Data.Get<OMOD>(omodFormId)?.Data;
            if (data == null || data.AttachPoint == 0)
                return 0;
            // Only armor and weapon OMODs compete for a slot. Other form types return 0 and can
            // only be dropped as exact duplicates.
            return data.FormTypeSig switch
            {
                OModFormType.ARMO => data.AttachPoint,
                OModFormType.WEAP => data.AttachPoint,
                _ => 0
            };
        }
        /// <summary>
        /// Drops mods the client cannot apply together: duplicate OMOD forms, and mods whose
        /// attach point is already occupied (first wins, losers are reported via
        /// onDrop when set).
        /// </summary>
        public List<T> DedupeMods<T>(IEnumerable<T> mods, Func<T, uint> omodFormOf, Action<T, string> onDrop = null)
        {
            var result = new List<T>();
            if (mods == null) return result;
            var omodForms = new HashSet<uint>();
            var slotPoints = new HashSet<uint>();
            foreach (var mod in mods)
            {
                uint omodForm = omodFormOf(mod);
                // Form 0 skips the duplicate check and always has slot 0, so zero entries are
                // always kept. For example, [A(slot S), B(slot S), A] keeps A, drops B for its
                // slot and drops the second A as a duplicate.
                if (omodForm != 0 && !omodForms.Add(omodForm))
                {
                    onDrop?.Invoke(mod, "duplicate OMOD form");
                    continue;
                }
                uint slot = GetOModSlotDedupPoint(omodForm);
                if (slot != 0 && !slotPoints.Add(slot))
                {
                    onDrop?.Invoke(mod, $"connect point {TypeHelpers.ToHex(slot)} already occupied");
                    continue;
                }
                result.Add(mod);
            }
            return result;
        }

        /// <summary>
        /// Rolls one random legendary mod per star, in roll order. Pools and filters come from
        /// the item's LGDI (Legendarymods / Excludefilters / Includefilters) and match against
        /// the item's keywords; an empty include filter includes everything.
        /// Returns an empty list when a star has no candidate left.
        /// </summary>
        public List<uint> RollLegendaryMods(uint itemFormId, int stars)
        {
            var result = new List<uint>();
            if (stars <= 0 || itemFormId == 0)
                return result;
            // Requests above 3 stars are capped. The clamped value also picks the LGDI editor ID,
            // so 5 stars reads the Rank3 record.
            stars = Math.Clamp(stars, 1, 3);

            var esm = this.worldState.ESM;
            if (esm == null)
                return result;


            // Resolve through the RAW ESM: the high level OMOD/ARMO objects track owner modifications
            // and would leak player specific mods.
            bool isArmor = esm.GetRawTyped<ARMO>(itemFormId, "ARMO") != null;
            // Armor is tested first; a form that parses as both types is treated as armor.
            bool isWeapon = !isArmor && esm.GetRawTyped<WEAP>(itemFormId, "WEAP") != null;
            if (!isArmor && !isWeapon)
                return result;
            var wantType = isArmor ? OModFormType.ARMO : OModFormType.WEAP;
            string editorId = isArmor
                ? $"LegendaryItems_Armor_Rank{stars}"
                : $"LegendaryItems_Template_Rank{stars}_New";
            uint lgdiFormId = esm.GetRawFormIdByEditorId(editorId, "LGDI");
            if (lgdiFormId == 0)
                return result;
            // Raw first (no player owner mods), high level object as a fallback if the raw
            // record could not be parsed.
            var lgdi = esm.GetRawTyped<LGDI>(lgdiFormId, "LGDI") ?? this.Data.Get<LGDI>(lgdiFormId);

            // Without keywords every non-empty include filter fails, but exclude filters never
            // match.
            var keywords =
                (isArmor ? esm.GetRawTyped<ARMO>(itemFormId, "ARMO")?.Keywordslist?.Keywords : esm.GetRawTyped<WEAP>(itemFormId, "WEAP")?.Keywordslist?.Keywords)
                ?? new List<uint>();

            // Legendary mods that pass the item's keyword filters
            var allowed = new HashSet<uint>();
            foreach (var slot in (lgdi?.Legendarymods ?? new List<LGDI.LegendarymodStruct>()).GroupBy(mod => mod.Starslot))
            {
                // index is the position inside this star slot, in Legendarymods order, because
                // filter entries address a mod by star slot plus that position. GroupBy keeps
                // source order within each group.
                int index = 0;
                foreach (var legendary in slot)
                {
                    // lgdi is non-null here: a null lgdi gives an empty Legendarymods sequence, so
                    // this loop never runs.
                    var include = lgdi.Includefilters?.Where(f => f.Starslot == slot.Key && f.Themodatposxinlegendarymods == index).ToList();
                    var exclude = lgdi.Excludefilters?.Where(f => f.Starslot == slot.Key && f.Themodatposxinlegendarymods == index).ToList();
                    // A missing or empty include filter admits the mod. An item with no keywords
                    // fails any non-empty include filter.
                    bool included = include is not { Count: > 0 } || include.Any(f => keywords.Contains(f.Keyword));
                    bool excluded = exclude is { Count: > 0 } && exclude.Any(f => keywords.Contains(f.Keyword));

                    if (included && !excluded)
                        allowed.Add(legendary.Legendarymodifier);
                    index++;
                }
            }

            // All legendary OMOD candidates of this LGDI, per star slot (cached per LGDI)
            var pools = legendaryPoolCache.GetOrAdd(lgdiFormId, id =>
            {
                var poolLgdi = esm.GetRawTyped<LGDI>(id, "LGDI") ?? this.Data.Get<LGDI>(id);
                var groups = new Dictionary<int, List<uint>>();
                foreach (var mod in poolLgdi?.Legendarymods ?? new List<LGDI.LegendarymodStruct>())
                {
                    var omod = esm.GetRawTyped<OMOD>(mod.Legendarymodifier, "OMOD") ?? this.Data.Get<OMOD>(mod.Legendarymodifier);
                    if (omod?.Data != null && omod.Data.FormTypeSig == wantType)
                    {
                        if (!groups.TryGetValue(mod.Starslot, out var candidates))
                            groups[mod.Starslot] = candidates = new List<uint>();
                        candidates.Add(mod.Legendarymodifier);
                    }
                }
                return groups;
            });
            // No pools means the LGDI has no OMOD of the item's type.
            if (pools.Count == 0)
                return result;

            var levels = pools.Keys.OrderBy(s => s).ToList();
            for (int star = 0; star < stars; star++)
            {
                // When no pool exists for this exact star slot, the star-th smallest slot key is
                // used, capped at the highest. With pool keys {0, 2}: star 0 uses 0, star 1 falls
                // back to levels[1] = 2, and star 2 uses 2 directly.
                var pool = pools.TryGetValue(star, out var exact)
                    ? exact
                    : pools[levels[Math.Min(star, levels.Count - 1)]];

                // Mods rolled for earlier stars are excluded, so one item never gets the same
                // legendary twice.
                var candidates = pool.Where(allowed.Contains).Where(id => !result.Contains(id)).ToList();
                // All or nothing: if any star runs out of candidates, mods already rolled for
                // earlier stars are discarded too.
                if (candidates.Count == 0)
                    return new List<uint>();
                result.Add(candidates[MersenneRandom.Random(0, candidates.Count)]);
            }
            return result;
        }

    }
}
