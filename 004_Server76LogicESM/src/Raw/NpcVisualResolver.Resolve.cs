using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Resolves the appearance chain for an NPC_ record (template, race, outfit, head
    /// parts) followed by texture-set expansion.
    /// </summary>
    public sealed class NpcVisualResolver
    {
        /// <summary>
        /// Every form reference in this class is looked up through this delegate. A null result
        /// means the reference did not resolve, and each caller treats that as "skip" or records it
        /// as an unresolved reference.
        /// </summary>
        private readonly Func<uint, TESForm> _getForm;

        /// <summary>
        /// Compared for exact equality with an addon's BOD2 value, not as a bit test, when only the
        /// skin's hands are drawn over an outfit.
        /// </summary>
        private const uint HandsSlotMask = 48u;
        /// <summary>
        /// Head part type values as read from an HDPT's PNAM. Face enables morph and tint flags on
        /// models; hair and facial hair pick up the NPC's colour forms.
        /// </summary>
        private const int HdptTypeFace = 1;
        private const int HdptTypeHair = 3;
        private const int HdptTypeFacialHair = 4;

        // Slots already covered by armor addons during the current resolve; keeps the
        // same slot from being drawn twice when outfit items overlap.
        private readonly HashSet<uint> _coveredSlots = new();

        public NpcVisualResolver(Func<uint, TESForm> getForm)
        {
            // A null delegate is replaced by one that always returns null, so lookups never throw
            // and every reference simply stays unresolved.
            _getForm = getForm ?? (_ => null);
        }

        /// <summary>
        /// Rejects null and any record whose signature is not exactly "NPC_". It returns a fresh
        /// plan each call and never throws for missing or unresolved fields; those are recorded as
        /// notes or absent entries instead.
        /// </summary>
        public NpcVisualPlan Resolve(TESForm npc)
        {
            if (npc == null) throw new ArgumentNullException(nameof(npc));
            if (!string.Equals(npc.Signature, "NPC_", StringComparison.Ordinal))
                throw new ArgumentException("NPC visual plans can only be built from NPC_ records.", nameof(npc));

            // Clears slots claimed by the previous Resolve; without this, armor from an earlier
            // NPC would block this NPC's addons.
            _coveredSlots.Clear();
            // The appearance source starts as the NPC itself; ResolveTemplate may replace it with
            // a template actor or a TPLT template.
            var plan = new NpcVisualPlan { Npc = npc, AppearanceSource = npc };
            ResolveTemplate(plan, npc);
            ResolveGender(plan, npc);

            TESForm appearanceSource = plan.AppearanceSource ?? npc;
            // Each lookup takes the first non-zero ID in the order appearance source, NPC,
            // template. For example, if the template actor has no RNAM but the NPC does, the NPC's
            // race is used.
            ResolveFormRef(plan, "Race", FirstFormId("RNAM", appearanceSource, npc, plan.Template), f => plan.Race = f);
            ResolveFormRef(plan, "Skin", FirstFormId("WNAM", appearanceSource, npc, plan.Template), f => plan.Skin = f);
            ResolveFormRef(plan, "Default outfit", FirstFormId("DOFT", appearanceSource, npc, plan.Template), f => plan.DefaultOutfit = f);

            // Colours must be set on the plan before ResolveHeadParts, because hair models copy
            // the remap index or RGB at the moment they are added.
            ResolveColors(plan, appearanceSource, npc, plan.Template);
            // Morph strength values are usually on the NPC itself, but a template NPC
            // can still provide them.
            ResolveBodyMorphs(plan, npc, appearanceSource, plan.Template);
            // Runs after ResolveGender, because race body models are filtered by the assumed
            // gender.
            ResolveRace(plan);
            ResolveSkinBody(plan);
            // Tint sources are tried with the NPC first; the first source that yields any layer
            // wins.
            ResolveFaceTints(plan, npc, appearanceSource, plan.Template);
            // Face shape morphs are read from the NPC_ itself, not the template.
            ResolveFaceMorphs(plan, appearanceSource, npc);
            // Runs after ResolveFaceMorphs, so face head parts know whether morphs exist when
            // their models are added.
            ResolveHeadParts(plan, appearanceSource, npc, plan.Template);
            ResolveOutfit(plan);
            ResolveInventoryArmor(plan, npc);   // Some outfits are stored in the NPC_'s CNTO inventory instead of DOFT.
            ResolveSkinExtremities(plan); // Playable humans show the skin's hands over the equipped outfit.
            ResolveObjectMods(plan, npc);       // Object mods equipped on the NPC_ add their own meshes and material swaps.

            // An empty model list is not an error; the plan is still returned with this note.
            if (plan.Models.Count == 0)
                plan.Notes.Add("No model paths were found on the NPC appearance chain yet.");

            return plan;
        }

        /// <summary>
        /// Records the TPLT template and the TPTA template actor, and chooses the appearance
        /// source. Any PNAM on the NPC keeps the NPC itself as the appearance source.
        /// </summary>
        private void ResolveTemplate(NpcVisualPlan plan, TESForm npc)
        {
            var templateId = ReadFormId(npc, "TPLT");
            if (templateId != null)
            {
                ResolveFormRef(plan, "Default template", templateId, f => plan.Template = f);
                // The raw ID is kept even when the lookup failed, in which case plan.Template
                // stays null.
                plan.TemplateFormId = templateId;
            }

            var hasOverride = npc.HasField("PNAM");
            // Reads TPTA entry 6, which sits at byte offset 24, so TPTA needs at least 28 bytes;
            // otherwise the value is 0 and the TPLT path below is used.
            var templateActor = ReadTemplateActor(npc, 6);
            if (templateActor != 0)
            {
                // The reference is recorded even if this lookup returns null.
                var actor = _getForm(templateActor);
                plan.References.Add(new NpcVisualReference
                {
                    Role = "Template model/animation actor",
                    FormId = templateActor,
                    Form = actor
                });

                // A template actor only becomes the appearance source when it resolves to an NPC_
                // and the NPC has no PNAM. A non-zero actor that fails these checks leaves the NPC
                // as source, and the TPLT branch is not tried.
                if (!hasOverride && actor != null && string.Equals(actor.Signature, "NPC_", StringComparison.Ordinal))
                    plan.AppearanceSource = actor;
            }
            else if (!hasOverride && plan.Template != null &&
                     string.Equals(plan.Template.Signature, "NPC_", StringComparison.Ordinal))
            {
                // With no template actor, a TPLT template that is itself an NPC_ supplies
                // appearance, again only when the NPC has no PNAM.
                plan.AppearanceSource = plan.Template;
            }
        }

        private void ResolveGender(NpcVisualPlan plan, TESForm npc)
        {
            // Bit 0 of the ACBS flags marks female. A missing or short ACBS gives null, which
            // counts as 0, so the NPC is treated as male.
            bool female = (ReadAcbsFlags(npc).GetValueOrDefault() & 1) != 0;
            plan.AssumedGender = female ? "F" : "M";
            plan.Notes.Add($"Gender from ACBS Female flag: {(female ? "Female" : "Male")}");
        }

        private static uint? ReadAcbsFlags(TESForm form)
        {
            var acbs = form?.Field("ACBS");
            // Only the first four bytes are read, little-endian as BitConverter is used here;
            // anything shorter yields null.
            return acbs != null && acbs.Length >= 4 ? BitConverter.ToUInt32(acbs, 0) : null;
        }

        /// <summary>
        /// Takes MRSV from the first source that has at least 20 bytes and ignores the rest, so the
        /// NPC's own values beat the appearance source and template. The five floats sit at offsets
        /// 0, 4, 8, 12 and 16.
        /// </summary>
        private void ResolveBodyMorphs(NpcVisualPlan plan, params TESForm[] sources)
        {
            foreach (var src in sources)
            {
                var d = src?.Field("MRSV");
                if (d == null || d.Length < 20) continue;
                plan.BodyMorphs = new BodyMorphValues
                {
                    Head = BitConverter.ToSingle(d, 0),
                    UpperTorso = BitConverter.ToSingle(d, 4),
                    Arms = BitConverter.ToSingle(d, 8),
                    LowerTorso = BitConverter.ToSingle(d, 12),
                    Legs = BitConverter.ToSingle(d, 16)
                };
                plan.Notes.Add($"Body morphs from {NpcVisualPlan.Describe(src)}: {plan.BodyMorphs.Describe()}");
                return;
            }
        }

        private void ResolveFaceTints(NpcVisualPlan plan, params TESForm[] sources)
        {
            // The NPC and its appearance source are often the same form; the seen set keeps one
            // form from being scanned twice.
            var seen = new HashSet<uint>();
            foreach (var src in sources)
            {
                if (src == null || !seen.Add(src.FormId) || !src.HasField("TETI")) continue;

                // TETI opens a layer and the next TEND fills it. A TEND with no open TETI is
                // ignored, and a TETI followed by another TETI leaves the first layer without
                // data.
                NpcFaceTintLayer pending = null;
                var addedFrom = plan.FaceTintLayers.Count;
                foreach (var fld in src.Fields())
                {
                    if (fld.Tag == "TETI" && fld.Data.Length >= 4)
                    {
                        pending = new NpcFaceTintLayer
                        {
                            // TETI packs the data type in the first int16 and the index in the second.
                            DataType = BitConverter.ToInt16(fld.Data, 0),
                            Index = BitConverter.ToUInt16(fld.Data, 2)
                        };
                        // The layer is added before its TEND is seen, so a TETI without a TEND
                        // still appears in the plan with HasData false.
                        plan.FaceTintLayers.Add(pending);
                    }
                    else if (fld.Tag == "TEND" && pending != null)
                    {
                        ReadFaceTintData(pending, fld.Data);
                        pending = null;
                    }
                }

                // Counts only layers added from this source. The first source that adds any layer
                // ends the search, so tints are never merged across sources.
                var added = plan.FaceTintLayers.Count - addedFrom;
                if (added > 0)
                {
                    plan.Notes.Add($"Face tint layers from {NpcVisualPlan.Describe(src)}: {added}");
                    return;
                }
            }
        }

        /// <summary>
        /// One data byte gives only the value; seven or more also give the colour. For example, a
        /// first byte of 50 gives Value 0.5.
        /// </summary>
        private static void ReadFaceTintData(NpcFaceTintLayer layer, byte[] data)
        {
            if (layer == null || data == null || data.Length == 0) return;
            layer.HasData = true;
            // The first byte is the tint value as a percentage.
            layer.Value = data[0] / 100.0f;
            if (data.Length < 7) return;

            layer.HasColor = true;
            layer.Red = data[1];
            layer.Green = data[2];
            layer.Blue = data[3];
            layer.Alpha = data[4];
            // Bytes 5 and 6 hold a signed 16-bit colour index; bytes 1 to 4 hold red, green, blue
            // and alpha in that order.
            layer.TemplateColorIndex = BitConverter.ToInt16(data, 5);
        }

        private void ResolveFaceMorphs(NpcVisualPlan plan, params TESForm[] sources)
        {
            // Morph values come from the plan's NPC record only.
            var npc = plan.Npc;
            var regionNames = new Dictionary<uint, string>();
            if (plan.Race != null)
            {
                // Race fields pair an FMRI index with the following FMRN, which names that region
                // through the localization lookup. An FMRN with no pending index is ignored.
                uint? pendingIndex = null;
                foreach (var f in plan.Race.Fields())
                {
                    if (f.Tag == "FMRI" && f.Data.Length >= 4) pendingIndex = BitConverter.ToUInt32(f.Data, 0);
                    else if (f.Tag == "FMRN" && f.Data.Length >= 4 && pendingIndex != null)
                    {
                        var display = EsmLocalization.Resolve(BitConverter.ToUInt32(f.Data, 0));
                        // An empty localized name falls back to "region N"; a later pair with the
                        // same index overwrites the earlier name.
                        regionNames[pendingIndex.Value] = string.IsNullOrEmpty(display) ? $"region {pendingIndex.Value}" : display;
                        pendingIndex = null;
                    }
                }
            }

            uint? pending = null;
            foreach (var f in npc.Fields())
            {
                // NPC fields pair an FMRI index with the following FMRS value block. An FMRS
                // without a pending index or shorter than four bytes is skipped.
                if (f.Tag == "FMRI" && f.Data.Length >= 4) pending = BitConverter.ToUInt32(f.Data, 0);
                else if (f.Tag == "FMRS" && pending != null && f.Data.Length >= 4)
                {
                    // Any trailing bytes past a multiple of four are dropped; for example, a
                    // 10-byte FMRS yields two floats.
                    var values = new float[f.Data.Length / 4];
                    for (int i = 0; i < values.Length; i++) values[i] = BitConverter.ToSingle(f.Data, i * 4);
                    // Indices the race does not name still get a morph, labelled "region N".
                    plan.FaceMorphs.Add(new FaceMorph { Index = pending.Value, Region = regionNames.GetValueOrDefault(pending.Value) ?? $"region {pending.Value}", Values = values });
                    pending = null;
                }
            }
        }

        /// <summary>
        /// Hair colour comes from HCLF and facial hair colour from BCLF, each from the first source
        /// with a non-zero ID. Both are resolved independently, so one may succeed while the other
        /// only adds a note.
        /// </summary>
        private void ResolveColors(NpcVisualPlan plan, params TESForm[] sources)
        {
            ReadColorForm(FirstFormId("HCLF", sources), "Hair color", plan,
                (p, remap, rgb) => { p.HairRemapIndex = remap; p.HairColorRgb = rgb; });
            ReadColorForm(FirstFormId("BCLF", sources), "Facial hair color", plan,
                (p, remap, rgb) => { p.FacialHairRemapIndex = remap; p.FacialHairColorRgb = rgb; });
        }

        /// <summary>
        /// Every failure path adds a note and leaves both colour values on the plan untouched.
        /// </summary>
        private void ReadColorForm(uint? id, string role, NpcVisualPlan plan, Action<NpcVisualPlan, float?, uint?> assign)
        {
            if (id == null || id.Value == 0) { plan.Notes.Add($"{role}: no colour form on the NPC/template chain."); return; }
            var clfm = _getForm(id.Value);
            if (clfm == null) { plan.Notes.Add($"{role}: form 0x{id.Value:X8} did not resolve."); return; }
            if (!string.Equals(clfm.Signature, "CLFM", StringComparison.Ordinal))
            { plan.Notes.Add($"{role}: 0x{id.Value:X8} is {clfm.Signature}, not CLFM."); return; }

            var cnam = clfm.Field("CNAM");
            var fnam = clfm.Field("FNAM");
            // A missing or short FNAM counts as flags 0, so CNAM is then read as RGB.
            uint flags = fnam != null && fnam.Length >= 4 ? BitConverter.ToUInt32(fnam, 0) : 0;
            if (cnam == null || cnam.Length < 4) { plan.Notes.Add($"{role}: {NpcVisualPlan.Describe(clfm)} has no usable CNAM."); return; }

            if ((flags & 0x2) != 0)
            {
                // Template colour — float remap index.
                float idx = BitConverter.ToSingle(cnam, 0);
                // Only one representation is set: a remap colour clears the RGB to null, and an
                // RGB colour clears the remap to null.
                assign(plan, idx, null);
                plan.Notes.Add($"{role}: remap index {idx:0.###} ({NpcVisualPlan.Describe(clfm)})");
            }
            else
            {
                // Custom colour — red, green, blue bytes.
                uint rgb = ((uint)cnam[0] << 16) | ((uint)cnam[1] << 8) | cnam[2];
                assign(plan, null, rgb);
                plan.Notes.Add($"{role}: RGB #{rgb:X6} ({NpcVisualPlan.Describe(clfm)})");
            }
        }

        /// <summary>
        /// Draws the skin armor's addons as the body when the NPC is not a HumanRace NPC with a
        /// default outfit. Slots are not tracked, so the skin does not block outfit addons that are
        /// resolved later for the same slots.
        /// </summary>
        private void ResolveSkinBody(NpcVisualPlan plan)
        {
            // Human NPCs with a default outfit take their body from the outfit pieces.
            if (plan.Race != null && plan.Race.EditorId == "HumanRace" && plan.DefaultOutfit != null)
                return;

            var skin = plan.Skin;
            // When the NPC chain has no WNAM, the race's WNAM supplies the skin.
            if (skin == null && plan.Race != null)
            {
                var wnam = ReadFormId(plan.Race, "WNAM");
                if (wnam != null && wnam.Value != 0) skin = _getForm(wnam.Value);
            }

            // The skin is only used if it resolves to an ARMO; any other signature is ignored.
            if (skin != null && string.Equals(skin.Signature, "ARMO", StringComparison.Ordinal))
                ResolveArmor(plan, skin, trackSlots: false);
        }

        /// <summary>
        /// Covers exactly the case ResolveSkinBody skipped: a HumanRace NPC with a default outfit.
        /// </summary>
        private void ResolveSkinExtremities(NpcVisualPlan plan)
        {
            var isHuman = plan.Race != null && plan.Race.EditorId == "HumanRace";
            if (!isHuman || plan.DefaultOutfit == null) return;

            var skin = plan.Skin;
            if (skin == null && plan.Race != null)
            {
                var wnam = ReadFormId(plan.Race, "WNAM");
                if (wnam != null && wnam.Value != 0) skin = _getForm(wnam.Value);
            }
            if (skin == null || !string.Equals(skin.Signature, "ARMO", StringComparison.Ordinal)) return;

            // Draw only the skin's hands slot when the NPC has an equipped outfit.
            ResolveArmor(plan, skin, trackSlots: true, allowGroundFallback: false, requireSlot: HandsSlotMask);
        }

        /// <summary>
        /// Looks at the NPC, then the appearance source, then the template, and stops at the first
        /// one whose CNTO entries add outfit items. Items added earlier by ResolveOutfit are not
        /// counted, because the starting count is taken first.
        /// </summary>
        private void ResolveInventoryArmor(NpcVisualPlan plan, TESForm npc)
        {
            var src = plan.AppearanceSource ?? npc;
            var initialCount = plan.OutfitItems.Count;
            foreach (var candidate in new[] { npc, src, plan.Template })
            {
                if (candidate == null) continue;

                foreach (var fld in candidate.Fields())
                {
                    // CNTO = inventory item: 4 bytes form ID + 4 bytes count.
                    if (fld.Tag != "CNTO" || fld.Data.Length < 4) continue;

                    var item = _getForm(BitConverter.ToUInt32(fld.Data, 0));
                    if (item == null) continue;
                    if (!string.Equals(item.Signature, "ARMO", StringComparison.Ordinal) &&
                        !string.Equals(item.Signature, "LVLI", StringComparison.Ordinal))
                        continue;

                    // A fresh visited set is used for each entry, so it only guards against cycles
                    // inside that entry's leveled lists.
                    ResolveOutfitItem(plan, item, new HashSet<uint>());
                }

                if (plan.OutfitItems.Count > initialCount) break;
            }
        }

        private void ResolveRace(NpcVisualPlan plan)
        {
            if (plan.Race == null) return;

            // MNAM/FNAM markers switch the gender of the model entries that follow them.
            var assumedGender = plan.AssumedGender;
            // Starts from the NPC's gender, so a MODL before any marker passes the gender filter;
            // after an MNAM or FNAM marker, models for the other gender are dropped by AddModel.
            foreach (var fld in plan.Race.Fields())
            {
                if (fld.Tag == "MNAM") assumedGender = "M";
                else if (fld.Tag == "FNAM") assumedGender = "F";
                else if (fld.Tag == "MODL")
                    AddModel(plan, "Race body", plan.Race, fld.Tag, assumedGender, ReadCString(fld.Data));
                else if (fld.Tag == "WNAM")
                    ResolveFormRef(plan, "Race skin", ReadU32(fld.Data),
                        skin => ResolveTextureSet(plan, "Race skin", skin));
            }
        }

        private void ResolveHeadParts(NpcVisualPlan plan, params TESForm[] sources)
        {
            // The first source with a PNAM list supplies the head parts.
            var headListSource = sources.FirstOrDefault(s => s != null && s.HasField("PNAM"));
            bool hasNpcFace = false;
            // This set is shared with the race fallback and with HNAM extras, so each head part is
            // expanded once per Resolve.
            var seen = new HashSet<uint>();

            if (headListSource != null)
            {
                foreach (var id in ReadAllFormIds("PNAM", headListSource))
                {
                    if (!seen.Add(id)) continue;
                    var head = _getForm(id);
                    plan.References.Add(new NpcVisualReference { Role = "Head part", FormId = id, Form = head });
                    if (head != null)
                    {
                        plan.HeadParts.Add(head);
                        if (head.GetInt("PNAM") == 1) hasNpcFace = true;
                        AddHeadPartModels(plan, head, seen);
                    }
                }
            }

            // With no NPC list, every race head part for the gender is added. With an NPC list
            // that has no face part, only the race's face parts are added, so the race cannot add
            // a second hair or eyes set.
            if (!hasNpcFace) AddRaceHeadParts(plan, headListSource != null, seen);
        }

        private bool AddRaceHeadParts(NpcVisualPlan plan, bool faceOnly, HashSet<uint> seen)
        {
            if (plan.Race == null) return false;

            // RACE HEAD entries are grouped under MNAM (male) and FNAM (female) markers;
            // pick the group matching the NPC's assumed gender.
            var byGroup = new Dictionary<string, List<uint>> { ["M"] = new(), ["F"] = new(), ["?"] = new() };
            // HEAD entries that appear before any MNAM or FNAM marker go into the "?" group.
            var group = "?";
            foreach (var fld in plan.Race.Fields())
            {
                if (fld.Tag == "MNAM") group = "M";
                else if (fld.Tag == "FNAM") group = "F";
                else if (fld.Tag == "HEAD")
                {
                    for (int off = 0; off + 4 <= fld.Data.Length; off += 4)
                    {
                        // Each HEAD field is read as packed four-byte IDs; only non-zero IDs that
                        // resolve to HDPT are kept.
                        var id = BitConverter.ToUInt32(fld.Data, off);
                        if (id != 0 && _getForm(id)?.Signature == "HDPT")
                            byGroup[group].Add(id);
                    }
                }
            }

            // ResolveGender always sets "M" or "F", so this key exists. An empty gender group
            // falls back to the male group, then the female group, then the unmarked group.
            var entries = byGroup[plan.AssumedGender];
            if (entries.Count == 0) entries = byGroup["M"].Count > 0 ? byGroup["M"] : byGroup["F"];
            if (entries.Count == 0) entries = byGroup["?"];

            bool hasFace = false;
            foreach (var id in entries)
            {
                if (!seen.Add(id)) continue;
                var head = _getForm(id);
                if (head == null) continue;
                var hdptType = head.GetInt("PNAM") ?? 0;
                // In face-only mode, parts of every other type are skipped before any reference or
                // model is recorded.
                if (faceOnly && hdptType != HdptTypeFace) continue;

                plan.References.Add(new NpcVisualReference { Role = "Race head part", FormId = id, Form = head });
                plan.HeadParts.Add(head);
                if (hdptType == HdptTypeFace) hasFace = true;
                AddHeadPartModels(plan, head, seen);
            }
            return hasFace;
        }

        /// <summary>
        /// Adds models for the OMODs in the NPC's object template, then collects material swaps
        /// from those OMODs, from the form whose OBTS supplied the list and from the NPC, and turns
        /// them into substitutions.
        /// </summary>
        private void ResolveObjectMods(NpcVisualPlan plan, TESForm npc)
        {
            var seenOmodAttach = new HashSet<(uint, int)>();
            var mswpIds = new HashSet<uint>();
            // The owner form is the NPC or the template whose OBTS gave the list, or null if none
            // did.
            var equippedOmods = GetObjectModList(npc, out var obteOwnerForm);
            foreach (var (omodId, attachIndex) in equippedOmods)
                AddObjectMod(plan, omodId, seenOmodAttach, mswpIds, 0, attachIndex);

            CollectMswpRefs(obteOwnerForm, mswpIds);
            CollectMswpRefs(npc, mswpIds);
            ResolveMaterialSwaps(plan, mswpIds);
        }

        private void ResolveMaterialSwaps(NpcVisualPlan plan, HashSet<uint> mswpIds)
        {
            // IDs that do not resolve to MSWP are skipped; set order means swaps are applied in no
            // set sequence.
            foreach (var id in mswpIds)
            {
                var mswp = _getForm(id);
                if (mswp == null || !string.Equals(mswp.Signature, "MSWP", StringComparison.Ordinal))
                    continue;
                // MSWP = material swap: BNAM = original .BGSM path, SNAM = replacement .BGSM path.
                var before = plan.MaterialSubstitutions.Count;
                // Each BNAM is held until the next SNAM, forming one original/replacement pair. An
                // SNAM without a pending BNAM is ignored, and a second BNAM replaces the first.
                string original = null;
                foreach (var fld in mswp.Fields())
                {
                    if (fld.Tag == "BNAM") { original = ReadCString(fld.Data); continue; }
                    if (fld.Tag == "SNAM" && original != null)
                    {
                        var replacement = ReadCString(fld.Data);
                        if (!string.IsNullOrWhiteSpace(original) && !string.IsNullOrWhiteSpace(replacement))
                            plan.MaterialSubstitutions.Add((original, replacement));
                        original = null;
                    }
                }
                // A swap that yields no pair adds no note and no source label.
                var added = plan.MaterialSubstitutions.Count - before;
                if (added > 0)
                {
                    plan.Notes.Add($"Material swap {mswp.EditorId ?? id.ToString("X8")}: {added} substitution(s).");
                    plan.MaterialSwapSources.Add($"{mswp.EditorId ?? id.ToString("X8")}({added})");
                }
            }
        }

        private void CollectMswpRefs(TESForm form, HashSet<uint> into)
        {
            if (form == null) return;
            foreach (var fld in form.Fields())
            {
                // OBTS and DATA may carry MSWP references at any offset; scan them byte by byte.
                if (fld.Tag != "OBTS" && fld.Tag != "DATA") continue;
                if (fld.Data == null) continue;
                // Every byte offset is tried, not only multiples of four, so a field of n bytes
                // costs n-3 lookups; for example, an 8-byte field tests offsets 0 to 4.
                for (int i = 0; i + 4 <= fld.Data.Length; i++)
                {
                    var id = BitConverter.ToUInt32(fld.Data, i);
                    if (id == 0) continue;
                    var f = _getForm(id);
                    if (f != null && string.Equals(f.Signature, "MSWP", StringComparison.Ordinal))
                        into.Add(id);
                }
            }
        }

        private void AddObjectMod(NpcVisualPlan plan, uint id, HashSet<(uint Form, int Attach)> seen,
            HashSet<uint> mswpIds, int depth, int attachIndex = -1)
        {
            // Duplicates are keyed by ID and attach index, so the same mod can be drawn at two
            // attach indices. Depths 0 through 8 are expanded, so nesting deeper than nine levels
            // is cut off.
            if (id == 0 || !seen.Add((id, attachIndex)) || depth > 8) return;
            var omod = _getForm(id);
            if (omod == null || !string.Equals(omod.Signature, "OMOD", StringComparison.Ordinal)) return;
            // Swap references are collected from every OMOD reached, including collections that
            // draw nothing themselves.
            CollectMswpRefs(omod, mswpIds);

            // OMOD flag 0x80 marks a collection: every drawable include is added.
            if ((omod.Flags & 0x80) != 0)
            {
                var members = PickCollectionMembers(omod);
                plan.Notes.Add($"Expanded mod collection {omod.EditorId ?? id.ToString("X8")}: {members.Count} member(s).");
                // Members inherit the collection's attach index; the collection's own MODL, if
                // any, is not drawn.
                foreach (var memberId in members) AddObjectMod(plan, memberId, seen, mswpIds, depth + 1, attachIndex);
                return;
            }

            // MODL holds the mod's own mesh.
            var path = ReadCString(omod.Field("MODL"));
            // OMODs without a mesh are dropped without adding a reference.
            if (string.IsNullOrWhiteSpace(path)) return;

            plan.References.Add(new NpcVisualReference { Role = "Object mod", FormId = id, Form = omod });
            // The empty gender makes the model apply to both genders.
            AddModel(plan, "Object mod part", omod, "MODL", "", path, attachIndex: attachIndex);
        }

        /// <summary>
        /// Returns the includes of a collection OMOD that can be drawn: nested collections
        /// and OMODs with a model.
        /// </summary>
        private List<uint> PickCollectionMembers(TESForm collection)
        {
            // An OMOD whose DATA fails to parse yields no members, so the collection expands to
            // nothing apart from its note.
            if (!TryParseOmodData(collection, out _, out var includes)) return new List<uint>();
            var drawable = new List<uint>();
            foreach (var id in includes)
            {
                var m = _getForm(id);
                if (m == null || !string.Equals(m.Signature, "OMOD", StringComparison.Ordinal))
                    continue;
                // Nested collections are kept without checking their own members; AddObjectMod
                // expands them later with depth + 1.
                if ((m.Flags & 0x80) != 0) { drawable.Add(id); continue; } // nested collection
                if (string.IsNullOrWhiteSpace(ReadCString(m.Field("MODL")))) continue;
                drawable.Add(id);
            }
            return drawable;
        }

        /// <summary>
        /// Reads an OMOD's DATA: include count, attach point and the include list.
        /// </summary>
        private static bool TryParseOmodData(TESForm omod, out uint attachPoint, out List<uint> includeMods)
        {
            // Outputs are set first, so a false return still leaves an attach point of 0 and an
            // empty list. Callers use the attach point only when the parse succeeds.
            attachPoint = 0; includeMods = new List<uint>();
            var d = omod.Field("DATA");
            if (d == null || d.Length < 20) return false;
            try
            {
                using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(d));
                uint includeCount = r.ReadUInt32();
                r.ReadUInt32();                 // property count
                r.ReadByte(); r.ReadByte();
                r.ReadUInt32();
                // FormVersion shifts where the attach point sits, by one byte each at 90 and 107.
                if (omod.FormVersion >= 90) r.ReadByte(); // form version 90+ adds one byte
                if (omod.FormVersion >= 107) r.ReadByte(); // form version 107+ adds one more byte
                attachPoint = r.ReadUInt32();
                // Skip two counted lists before the includes.
                uint groupCount = r.ReadUInt32();
                for (int g = 0; g < groupCount; g++) r.ReadUInt32();
                uint nameCount = r.ReadUInt32();
                for (int n = 0; n < nameCount; n++) { r.ReadUInt32(); r.ReadUInt32(); }
                // Each include takes 7 bytes: a four-byte ID and three skipped bytes. The loop
                // stops early when fewer than 7 bytes remain; for example, at position 26 in a
                // 40-byte DATA it reads includes at 26 and 33, then stops.
                for (int i = 0; i < includeCount && r.BaseStream.Position + 7 <= d.Length; i++)
                { includeMods.Add(r.ReadUInt32()); r.ReadByte(); r.ReadByte(); r.ReadByte(); }
                return true;
            }
            catch { return false; }
        }

        private List<(uint Form, sbyte Attach)> GetObjectModList(TESForm npc, out TESForm obteForm)
        {
            // The NPC's own OBTS list wins if it has any entries.
            var list = ParseObteOmods(npc);
            obteForm = list.Count > 0 ? npc : null;

            // NPCs without their own OBTS include list take their equipped OMODs from the
            // template, possibly through a leveled NPC.
            var form = npc;
            var seenForms = new HashSet<uint> { npc.FormId };
            TESForm next;
            // Follows TPLT links and the first entry of leveled NPCs for at most 16 hops. It stops
            // at the first NPC_ with a non-empty list, at a dead link, or when a form repeats. A
            // non-NPC_ step such as an LVLN is only passed through.
            for (int depth = 0; list.Count == 0 && form != null && depth++ < 16; form = next)
            {
                if (string.Equals(form.Signature, "LVLN", StringComparison.Ordinal))
                {
                    var entry = FirstLvlnEntry(form);
                    next = entry != 0 ? _getForm(entry) : null;
                }
                else
                {
                    var tplt = ReadFormId(form, "TPLT") ?? 0;
                    next = tplt != 0 ? _getForm(tplt) : null;
                }
                if (next == null || !seenForms.Add(next.FormId)) break;
                if (string.Equals(next.Signature, "NPC_", StringComparison.Ordinal))
                {
                    list = ParseObteOmods(next);
                    if (list.Count > 0)
                        obteForm = next;
                }
            }

            // Attach-point collisions are removed before any OMOD is drawn.
            return DedupeIncludesByAttachPoint(list);
        }

        private List<(uint Form, sbyte Attach)> DedupeIncludesByAttachPoint(
            List<(uint Form, sbyte Attach)> includes)
        {
            var deduped = new List<(uint Form, sbyte Attach)>();
            var includedAttachPoints = new HashSet<(uint Form, int Attach)>();
            // Zero IDs are dropped. Collections, non-drawable OMODs, unresolved IDs and entries
            // with a negative attach byte always pass through unchanged.
            foreach (var (id, attach) in includes)
            {
                if (id == 0) continue;
                var form = _getForm(id);
                bool isCollection = form != null && string.Equals(form.Signature, "OMOD", StringComparison.Ordinal)
                    && ((form.Flags & 0x80) != 0);
                if (form != null && !isCollection && !string.IsNullOrWhiteSpace(ReadCString(form.Field("MODL")))
                    && attach >= 0)
                {
                    // A failed DATA parse gives attach point 0, which skips the collision check
                    // and keeps the entry.
                    var omodAttachPoint = TryParseOmodData(form, out var attachPointForCollisionCheck, out var _)
                        ? (int)attachPointForCollisionCheck : 0;
                    // Only the first drawable OMOD per (attach point, include index) is kept.
                    if (omodAttachPoint != 0 && !includedAttachPoints.Add(((uint)omodAttachPoint, attach)))
                        continue;
                }
                deduped.Add((id, attach));
            }
            return deduped;
        }

        // Reads the include lists of the OBTS object templates; the one flagged as active
        // wins, otherwise the first one.
        private static List<(uint Form, sbyte Attach)> ParseObteOmods(TESForm form)
        {
            List<(uint Form, sbyte Attach)> result = null;
            List<(uint Form, sbyte Attach)> indexZero = null;
            // Each OBTS is parsed separately; a malformed one throws and is skipped, so a partly
            // read list is never used.
            foreach (var fld in form.Fields())
            {
                if (fld.Tag != "OBTS") continue;
                try
                {
                    using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(fld.Data));
                    uint includeCount = r.ReadUInt32();
                    r.ReadUInt32();
                    r.ReadBytes(4);
                    r.ReadInt16();
                    bool hasActiveProperties = r.ReadByte() > 0;
                    // A count byte of variable entries, four bytes each, sits between the fixed
                    // header and two more skipped bytes.
                    byte variableCount = r.ReadByte();
                    for (int i = 0; i < variableCount; i++) r.ReadUInt32();
                    r.ReadBytes(2);
                    var list = new List<(uint Form, sbyte Attach)>((int)includeCount);
                    for (int i = 0; i < includeCount; i++)
                    { list.Add((r.ReadUInt32(), (sbyte)r.ReadByte())); r.ReadBytes(2); }
                    if (indexZero == null) indexZero = list;
                    // If several OBTS are flagged active, the last one wins.
                    if (hasActiveProperties) result = list;
                }
                catch { }
            }
            // A form with no parsable OBTS gives an empty list, which makes GetObjectModList keep
            // walking the template chain.
            return result ?? indexZero ?? new List<(uint Form, sbyte Attach)>();
        }

        /// <summary>
        /// Returns only the first usable LVLO; entries of 5 to 7 bytes are passed over, and 0 means
        /// none was found.
        /// </summary>
        private static uint FirstLvlnEntry(TESForm lvln)
        {
            foreach (var fld in lvln.Fields())
            {
                if (fld.Tag != "LVLO") continue;
                if (fld.Data.Length == 4) // bare reference
                    return BitConverter.ToUInt32(fld.Data, 0);
                if (fld.Data.Length >= 8) // level, padding, then the form reference
                    return BitConverter.ToUInt32(fld.Data, 4);
            }
            return 0;
        }

        /// <summary>
        /// Eye wetness, ambient occlusion and shadow overlays are transparent layers and
        /// are not drawn.
        /// </summary>
        private static bool IsTransparencyOverlay(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Matching is on the lowercased path, so it is case-insensitive, and a substring
            // anywhere in the path counts.
            string p = path.ToLowerInvariant();
            return p.Contains("eyeswet") || p.Contains("eyewet") || p.Contains("eyeswet")
                || p.Contains("eyesao") || p.Contains("eyeao")
                || p.Contains("mouthshadow") || p.Contains("eyeshadow");
        }

        /// <summary>
        /// Recurses through HNAM extra parts, passing down the colour in effect. An extra that is
        /// hair or facial hair takes the NPC's own colour instead of the inherited one.
        /// </summary>
        private void AddHeadPartModels(NpcVisualPlan plan, TESForm head, HashSet<uint> seen,
            float? inheritRemap = null, uint? inheritTint = null)
        {
            int hdptType = head.GetInt("PNAM") ?? 0;

            // Hair (type 3) and facial hair (type 4) take their colour from the NPC's colour forms.
            float? remap = inheritRemap;
            uint? tint = inheritTint;
            if (hdptType == HdptTypeHair) { remap = plan.HairRemapIndex; tint = plan.HairColorRgb; }
            else if (hdptType == HdptTypeFacialHair) { remap = plan.FacialHairRemapIndex; tint = plan.FacialHairColorRgb; }

            // Face parts get both morph and tint flags only when the NPC has face morphs; without
            // morphs they are still tinted but not morphed.
            var applyMorphs = hdptType == HdptTypeFace && plan.FaceMorphs.Count > 0;
            foreach (var fld in head.Fields())
            {
                if (fld.Tag == "MODL")
                {
                    var mp = ReadCString(fld.Data);
                    // A null path passes this check and is then dropped by AddModel.
                    if (IsTransparencyOverlay(mp)) continue;
                    // With face morphs, the face uses its _facebones variant when enabled.
                    if (applyMorphs && mp != null && UseFacebonesHead)
                        AddModel(plan, "Head part model (facebones)", head, fld.Tag, "",
                            ToFacebonesPath(mp), remap, tint, true, true);
                    else if (applyMorphs && mp != null)
                        AddModel(plan, "Head part model", head, fld.Tag, "", mp, remap, tint, true, true);
                    else
                        AddModel(plan, "Head part model", head, fld.Tag, "", mp, remap, tint,
                            false, hdptType == HdptTypeFace);
                }
                else if (fld.Tag == "NAM1")
                {
                    var np = ReadCString(fld.Data);
                    if (IsTransparencyOverlay(np)) continue;
                    // NAM1 files carry the colour but never morph or tint flags.
                    AddModel(plan, "Head part file", head, fld.Tag, "", np, remap, tint);
                }
                else if (fld.Tag == "TNAM")
                    ResolveFormRef(plan, "Head part texture set", ReadU32(fld.Data),
                        txst => ResolveTextureSet(plan, $"Head part [{head.EditorId ?? head.FormId.ToString("X8")}]", txst));
                else if (fld.Tag == "HNAM")
                    ResolveFormRef(plan, "Extra head part", ReadU32(fld.Data), extra =>
                    {
                        // The shared seen set stops HNAM cycles and repeats; an unresolved extra
                        // only leaves its reference.
                        if (extra != null && seen.Add(extra.FormId))
                        {
                            plan.HeadParts.Add(extra);
                            AddHeadPartModels(plan, extra, seen, remap, tint);
                        }
                    });
            }
        }

        private void ResolveOutfit(NpcVisualPlan plan)
        {
            if (plan.DefaultOutfit == null) return;

            // INAM fields are read as packed IDs. A reference is recorded even for IDs that fail
            // to resolve, and ResolveOutfitItem then ignores them.
            foreach (var itemId in ReadAllFormIds("INAM", plan.DefaultOutfit))
            {
                var item = _getForm(itemId);
                plan.References.Add(new NpcVisualReference { Role = "Outfit item", FormId = itemId, Form = item });
                ResolveOutfitItem(plan, item, new HashSet<uint>());
            }
        }

        private void ResolveOutfitItem(NpcVisualPlan plan, TESForm item, HashSet<uint> visited)
        {
            // The visited set guards against leveled-list cycles, and the cap of 32 forms bounds
            // how large one tree can grow. Signatures other than ARMO and LVLI are ignored.
            if (item == null || !visited.Add(item.FormId) || visited.Count > 32) return;
            if (string.Equals(item.Signature, "ARMO", StringComparison.Ordinal))
            {
                plan.OutfitItems.Add(item);
                ResolveArmor(plan, item);
            }
            else if (string.Equals(item.Signature, "LVLI", StringComparison.Ordinal))
            {
                // Every entry of a leveled list is expanded, not one chosen pick, so all possible
                // pieces are considered.
                foreach (var entry in ReadAllLvloEntries(item))
                    ResolveOutfitItem(plan, _getForm(entry), visited);
            }
        }

        private static IEnumerable<uint> ReadAllLvloEntries(TESForm leveled)
        {
            foreach (var fld in leveled.Fields())
            {
                if (fld.Tag != "LVLO") continue;
                // LVLO is either a bare four-byte ID or eight or more bytes with the ID at offset
                // 4; lengths 5 to 7 yield nothing.
                if (fld.Data.Length == 4) yield return BitConverter.ToUInt32(fld.Data, 0);
                else if (fld.Data.Length >= 8) yield return BitConverter.ToUInt32(fld.Data, 4);
            }
        }

        private void ResolveArmor(NpcVisualPlan plan, TESForm armor, bool trackSlots = true,
            bool allowGroundFallback = true, uint? requireSlot = null)
        {
            // An armor may list several addons; keep those for the NPC's race or for any
            // race, otherwise all of them.
            string mod2Fallback = null, mod4Fallback = null;
            // Counts world-model entries before the addons run, so the ground fallback can tell
            // whether any addon drew a model for this NPC's gender.
            var fallbackBefore = plan.Models.Count(m => m.Part == "Armor addon world model");
            var compatible = new List<TESForm>();
            foreach (var fld in armor.Fields())
            {
                if (fld.Tag == "MOD2") mod2Fallback = ReadCString(fld.Data);
                else if (fld.Tag == "MOD4") mod4Fallback = ReadCString(fld.Data);
                else if (fld.Tag == "MODL" && fld.Data.Length == 4)
                {
                    var addon = _getForm(BitConverter.ToUInt32(fld.Data, 0));
                    if (addon != null) compatible.Add(addon);
                }
            }

            var raceId = plan.Race?.FormId ?? 0;
            // Addons with no RNAM, or an RNAM equal to the NPC's race, are kept. If none match,
            // every resolved addon is used rather than drawing nothing.
            var applicable = compatible.Where(a =>
            {
                var addonRace = a.GetFormId("RNAM") ?? 0;
                return addonRace == 0 || addonRace == raceId;
            }).ToList();
            foreach (var addon in applicable.Count > 0 ? applicable : compatible)
            {
                plan.References.Add(new NpcVisualReference { Role = "Armor addon", FormId = addon.FormId, Form = addon });
                plan.ArmorAddons.Add(addon);
                ResolveArmorAddon(plan, addon, trackSlots, requireSlot);
            }

            // The root ARMO world model (MOD2/MOD4) is only the show-on-the-ground copy.
            // If its slot is already covered by an equipped ARMA, never draw it.
            var fbSlot = ReadU32(armor.Field("BOD2")) ?? 0;
            // A slot of 0 never counts as covered. For example, if an earlier outfit piece claimed
            // this armor's slot, its own addon is skipped and this check also suppresses the
            // ground model.
            var fbCovered = fbSlot != 0 && _coveredSlots.Contains(fbSlot);
            if (allowGroundFallback && !fbCovered)
            {
                // The ARMO's MOD2 is tagged male and its MOD4 female, so AddModel keeps at most
                // one of them.
                if (plan.Models.Count(m => m.Part == "Armor addon world model") == fallbackBefore)
                {
                    AddModel(plan, "Armor model", armor, "MOD2", "M", mod2Fallback);
                    AddModel(plan, "Armor model", armor, "MOD4", "F", mod4Fallback);
                }
            }
        }

        private void ResolveArmorAddon(NpcVisualPlan plan, TESForm addon, bool trackSlots = true,
            uint? requireSlot = null)
        {
            var slot = ReadU32(addon.Field("BOD2")) ?? 0;
            // With a required slot, addons whose BOD2 differs are skipped before any slot is
            // claimed.
            if (requireSlot != null && slot != requireSlot.Value) return;
            // Slot 0 is never tracked. A second addon on an already claimed slot is skipped with a
            // note, so the first armor resolved keeps that slot.
            if (trackSlots && slot != 0 && !_coveredSlots.Add(slot))
            {
                plan.Notes.Add($"Skipped armor addon {addon.EditorId ?? addon.FormId.ToString("X8")} — slot 0x{slot:X8} already covered.");
                return;
            }

            foreach (var fld in addon.Fields())
            {
                // Addon MOD2 is the male world model and MOD3 the female one.
                if (fld.Tag == "MOD2") AddModel(plan, "Armor addon world model", addon, fld.Tag, "M", ReadCString(fld.Data));
                else if (fld.Tag == "MOD3") AddModel(plan, "Armor addon world model", addon, fld.Tag, "F", ReadCString(fld.Data));
                else if (fld.Tag == "NAM0")
                    ResolveFormRef(plan, "Male skin texture", ReadU32(fld.Data), txst => ResolveTextureSet(plan, "Male skin", txst));
                else if (fld.Tag == "NAM1")
                    ResolveFormRef(plan, "Female skin texture", ReadU32(fld.Data), txst => ResolveTextureSet(plan, "Female skin", txst));
            }
        }

        private void ResolveTextureSet(NpcVisualPlan plan, string role, TESForm txst)
        {
            // Anything other than a TXST, including null, adds no textures.
            if (txst == null || !string.Equals(txst.Signature, "TXST", StringComparison.Ordinal)) return;
            // Texture candidates keep the field order of the set.
            foreach (var fld in txst.Fields())
            {
                // Only TX00 through TX10 are taken; each candidate's role is the caller's label
                // plus the slot name, such as "Male skin Diffuse".
                if (!TextureRole(fld.Tag, out var slot)) continue;
                var raw = ReadCString(fld.Data);
                if (string.IsNullOrWhiteSpace(raw)) continue;
                plan.Textures.Add(new NpcVisualTextureCandidate
                {
                    Role = $"{role} {slot}",
                    Source = txst,
                    Field = fld.Tag,
                    Path = NormalizePath(raw)
                });
            }
        }

        private static bool TextureRole(string sig, out string role)
        {
            switch (sig)
            {
                case "TX00": role = "Diffuse"; return true;
                case "TX01": role = "Normal/Gloss"; return true;
                case "TX02": role = "Glow"; return true;
                case "TX03": role = "Height"; return true;
                case "TX04": role = "Environment"; return true;
                case "TX05": role = "Wrinkles"; return true;
                case "TX06": role = "Multilayer"; return true;
                case "TX07": role = "Smooth Spec"; return true;
                case "TX08": role = "Specular"; return true;
                case "TX09": role = "Lighting"; return true;
                case "TX10": role = "Flow"; return true;
                default: role = null; return false;
            }
        }

        private void ResolveFormRef(NpcVisualPlan plan, string role, uint? formId, Action<TESForm> assign)
        {
            // A null or zero ID is skipped with no reference recorded.
            if (formId == null || formId.Value == 0) return;
            var form = _getForm(formId.Value);
            plan.References.Add(new NpcVisualReference { Role = role, FormId = formId.Value, Form = form });
            // The callback also runs when the lookup failed, with null, so each callback must
            // accept null; for example, plan.Race becomes null.
            assign?.Invoke(form);
        }

        private static void AddModel(NpcVisualPlan plan, string part, TESForm source,
            string field, string gender, string path, float? grayscaleRemap = null,
            uint? tintRgb = null, bool applyFaceMorphs = false, bool applyFaceTint = false,
            int attachIndex = -1)
        {
            // Null or whitespace paths are dropped, which lets callers pass unchecked field
            // values.
            if (string.IsNullOrWhiteSpace(path)) return;
            // Gendered entries only apply to the NPC's assumed gender.
            if (!string.IsNullOrEmpty(gender) && !string.Equals(gender, plan.AssumedGender, StringComparison.OrdinalIgnoreCase)) return;

            plan.Models.Add(new NpcVisualModelCandidate
            {
                Part = part,
                Source = source,
                Field = field,
                Gender = gender,
                Path = NormalizePath(path),
                Status = path.EndsWith(".nif", StringComparison.OrdinalIgnoreCase) ? "NIF" : "Asset",
                GrayscaleRemap = grayscaleRemap,
                TintRgb = tintRgb,
                ApplyFaceMorphs = applyFaceMorphs,
                ApplyFaceTint = applyFaceTint,
                AttachIndex = attachIndex
            });
        }

        private static string ToFacebonesPath(string path)
        {
            int dot = path.LastIndexOf(".nif", StringComparison.OrdinalIgnoreCase);
            // The last ".nif" match is used, and its case is kept; a path without ".nif" is
            // returned unchanged.
            return dot < 0 ? path : path.Substring(0, dot) + "_facebones" + path.Substring(dot);
        }

        private static uint ReadTemplateActor(TESForm form, int index)
        {
            var tpta = form.Field("TPTA");
            int offset = index * 4;
            // Entry n sits at byte offset n * 4; a missing or short TPTA gives 0.
            return tpta == null || tpta.Length < offset + 4 ? 0 : BitConverter.ToUInt32(tpta, offset);
        }

        private static uint? ReadFormId(TESForm form, string sig) => ReadU32(form?.Field(sig));

        /// <summary>
        /// Null forms are skipped, and an ID of 0 counts as absent, so the search moves on to the
        /// next form.
        /// </summary>
        private static uint? FirstFormId(string sig, params TESForm[] forms)
        {
            foreach (var form in forms)
            {
                var id = ReadFormId(form, sig);
                if (id != null && id.Value != 0) return id;
            }
            return null;
        }

        private static IEnumerable<uint> ReadAllFormIds(string sig, params TESForm[] forms)
        {
            foreach (var form in forms)
            {
                if (form == null) continue;
                foreach (var bytes in form.AllFields(sig))
                {
                    // Each matching field is read as packed four-byte IDs, and trailing bytes are
                    // ignored; for example, a 12-byte field gives three IDs, with any zero
                    // skipped.
                    for (int off = 0; off + 4 <= bytes.Length; off += 4)
                    {
                        var id = BitConverter.ToUInt32(bytes, off);
                        if (id != 0) yield return id;
                    }
                }
            }
        }

        private static uint? ReadU32(byte[] data)
        {
            // Null or fewer than four bytes gives null, so callers can tell a missing field from a
            // zero ID.
            return data == null || data.Length < 4 ? null : BitConverter.ToUInt32(data, 0);
        }

        private static string ReadCString(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            // The string ends at the first NUL, or at the end of the data if there is none. A
            // leading NUL gives an empty string, while empty or null data gives null.
            int nul = Array.IndexOf(data, (byte)0);
            if (nul < 0) nul = data.Length;
            return System.Text.Encoding.UTF8.GetString(data, 0, nul);
        }

        private static string NormalizePath(string path)
        {
            // Trims the path and turns forward slashes into backslashes; case is left unchanged.
            return path?.Trim().Replace('/', '\\');
        }

        /// <summary>When set, morphed face head parts use their <c>_facebones</c> NIF variant.</summary>
        public static bool UseFacebonesHead { get; set; } = true;
    }
}
