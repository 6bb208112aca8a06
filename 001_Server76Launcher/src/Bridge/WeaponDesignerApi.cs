/*
 * Builds an editable model of one weapon record and turns a chosen set of weapon mods into an item
 * handed to a connected player. BuildModel reads the weapon's object templates, connect points and
 * a keyword-filtered legendary list into a WeaponModel, and Model keeps the last one built for
 * reuse. GetWeapon turns that model into sections grouped by attach point, and Preview and Give
 * both run the requested mods through Validate against the same model. Give then adds the weapon
 * with its mods and level in a single inventory add, optionally adds an ammo stack first, and can
 * equip the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Launcher.Bridge;

/// <summary>
/// Weapon designer — tailors a weapon to taste and gives it to a player.
///
/// Everything is derived from the weapon's own authored record: its OBTE presets, the
/// connect points it carries, and the keyword-filtered legendary ranks. There is no hand
/// written slot table and no mod list here. Two parts that claim the same connect point
/// are refused.
///
/// "Give" builds the item with its mods and level inside a single add, and hands ammo
/// over as its own stack besides.
/// </summary>
public class WeaponDesignerApi : IBridgeApi
{
    public string Prefix => "weapdesigner";

    /// <summary>
    /// Throws when the world service is not available, so every public call except GetState fails
    /// fast while the server is down.
    /// </summary>
    static WorldStateService World =>
        ServiceHost.GetService<WorldStateService>(false, true) ?? throw new InvalidOperationException("Server is not running");

    /// <summary>
    /// Non-throwing lookup, used only where a missing server is a normal answer rather than an
    /// error.
    /// </summary>
    static WorldStateService? WorldOrNull => ServiceHost.GetService<WorldStateService>(false, true);

    public sealed class WeaponEntry
    {
        public string FormIdHex { get; set; } = null!;
        public string EditorId { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Label { get; set; } = null!;
        public string Sub { get; set; } = null!;
        public bool NeedsMods { get; set; }
        public bool Playable { get; set; }
        public string TypeName { get; set; } = null!;
        public string Search { get; set; } = null!;
    }

    WorldStateService? catalogWorld;
    List<WeaponEntry>? catalog;
    WeaponModel? cachedModel;
    uint cachedModelWeap;
    WorldStateService? cachedModelWorld;

    public object? GetState() => new { Running = WorldOrNull != null };

    /// <summary>
    /// Peers are sorted by name, and a level below 1 or a missing session is reported as level 1.
    /// </summary>
    public object GetPeers() => World.ActorManager.GetPeerActors()
        .OrderBy(a => a.Name)
        .Select(a => new { a.EntityId, Text = a.Name + "  (E:" + a.EntityId.ToHex() + ")", Level = Math.Max(1, a.Session?.PlayerSession?.Level ?? 1) })
        .ToList();

    /// <summary>
    /// The weapon's own customization data: authored options, its presets and which
    /// connect points the weapon itself carries.
    /// </summary>
    sealed class WeaponModel
    {
        /// <summary>
        /// The WEAP record the model was built from; BuildModel sets it before anything else.
        /// </summary>
        public WEAP Weap = null!;
        /// <summary>
        /// Keyed by OMOD form, so each mod appears once no matter how many templates or legendary
        /// ranks offer it.
        /// </summary>
        public readonly Dictionary<uint, ModOption> Options = new();
        /// <summary>
        /// Forms here are client-resolved and deduplicated, so they can differ from the keys in
        /// Options.
        /// </summary>
        public readonly List<(string Name, bool Default, List<uint> Forms)> Presets = new();
        /// <summary>
        /// Connect points the weapon itself carries; mods attaching at these need no other part
        /// first.
        /// </summary>
        public readonly HashSet<uint> RootPoints = new();
        /// <summary>
        /// Stays -1 only when no template produced a preset.
        /// </summary>
        public int BasePresetIndex = -1;
    }

    sealed class ModOption
    {
        public uint Form;
        /// <summary>
        /// Zero means the mod attaches nowhere and only changes stats.
        /// </summary>
        public uint AttachPoint;
        public bool IsDefault;
        /// <summary>
        /// Connect points this mod opens for further parts; SlotDepths and Validate follow these
        /// links.
        /// </summary>
        public List<uint> Provides = new();
    }

    WeaponModel Model(WorldStateService world, uint weapFormId)
    {
        // Only one model is cached, keyed by weapon form and by the world instance itself, so a
        // new world or a different weapon causes a rebuild.
        if (cachedModel != null && cachedModelWeap == weapFormId && cachedModelWorld == world) return cachedModel;

        cachedModel = BuildModel(world, weapFormId);
        cachedModelWeap = weapFormId;
        cachedModelWorld = world;
        return cachedModel;
    }

    static WeaponModel BuildModel(WorldStateService world, uint weapFormId)
    {
        // Throws when the form is not a WEAP, which GetWeapon, Preview and Give pass on to the
        // caller.
        var weap = world.DataService.QueryOne<WEAP>(w => w.FormID == weapFormId)
                   ?? throw new InvalidOperationException($"{weapFormId:X8} is not a WEAP record.");
        var model = new WeaponModel { Weap = weap };

        foreach (var p in weap.Attachparentslots ?? new()) model.RootPoints.Add(p);

        // Every preset the templates offer, with mod collections expanded.
        foreach (var template in weap.Objecttemplate ?? new List<OBTE>())
        {
            // Templates without includes add neither options nor a preset.
            var omt = template.Objectmodtemplateitem;
            if (omt?.Includes is not { Count: > 0 }) continue;

            var forms = new List<uint>();
            foreach (var inc in omt.Includes)
            {
                // Authored sub-choices inside an include all become options.
                foreach (var choice in ExpandAll(world, inc.Mod))
                    AddOption(world, model, choice, omt.Default);

                // A null result means the include is not a collection; it is then resolved singly,
                // and a zero resolution drops it from the preset.
                var expanded = world.OMODConstructor.ExpandCollection(inc.Mod, false);
                if (expanded != null) forms.AddRange(expanded);
                else
                {
                    var resolved = world.OMODConstructor.ResolveModForClient(inc.Mod);
                    if (resolved != 0) forms.Add(resolved);
                }
            }
            // Skipping empty templates keeps preset indices aligned with what was actually added.
            if (forms.Count == 0) continue;

            var label = TemplateLabel(world, template, omt);
            model.Presets.Add((label, omt.Default,
                world.OMODConstructor.DedupeMods(forms, f => f)));
            // The first template flagged default becomes the base; later default templates are
            // still listed but do not replace it.
            if (omt.Default && model.BasePresetIndex < 0)
                model.BasePresetIndex = model.Presets.Count - 1;
        }
        // When no preset is marked default, the first one is the base.
        if (model.BasePresetIndex < 0 && model.Presets.Count > 0)
            model.BasePresetIndex = 0;

        // Options that the base preset uses are marked as defaults.
        if (model.BasePresetIndex >= 0)
            foreach (var f in model.Presets[model.BasePresetIndex].Forms)
                if (model.Options.TryGetValue(f, out var opt)) opt.IsDefault = true;

        // Legendary options are added last with a false flag; because AddOption ORs the flag, a
        // form already marked default keeps it.
        foreach (var f in LegendaryOptions(world, weap))
            AddOption(world, model, f, false);

        return model;
    }

    static void AddOption(WorldStateService world, WeaponModel model, uint form, bool isDefault)
    {
        // Form zero, a missing record, a record without data and a collection are all ignored, so
        // options only hold attachable mods.
        if (form == 0) return;
        if (model.Options.TryGetValue(form, out var existing))
        {
            // A repeat offer never creates a second option; it can only turn the default flag on.
            existing.IsDefault |= isDefault;
            return;
        }
        var omod = world.DataService.Get<OMOD>(form);
        if (omod?.Data == null || omod.IsModCollection) return;
        model.Options[form] = new ModOption
        {
            Form = form,
            AttachPoint = omod.Data.AttachPoint,
            IsDefault = isDefault,
            Provides = omod.Data.AttachParentSlots ?? new()
        };
    }

    /// <summary>
    /// Flattens nested mod collections depth first; the shared seen set stops both cycles and
    /// repeated yields.
    /// </summary>
    static IEnumerable<uint> ExpandAll(WorldStateService world, uint form,
        HashSet<uint>? seen = null)
    {
        if (form == 0) yield break;
        seen ??= new HashSet<uint>();
        if (!seen.Add(form)) yield break;
        var omod = world.DataService.Get<OMOD>(form);
        // A missing record is treated as a leaf and yielded as is; AddOption later drops it
        // because it has no data.
        if (omod?.IsModCollection != true)
        {
            yield return form;
            yield break;
        }
        foreach (var inc in omod.Data?.Includes ?? new List<OMOD.OmodInclude>())
            foreach (var f in ExpandAll(world, inc.Mod, seen))
                yield return f;
    }

    static string TemplateLabel(WorldStateService world, OBTE template, OBTE.ObjectmodtemplateitemStruct omt)
    {
        // An authored preset name is the cleanest label when there is one — fall back
        // to keyword editor ids otherwise.
        if (!string.IsNullOrWhiteSpace(template.Name)) return template.Name!;
        // Keyword editor ids are stripped of their prefixes and underscores, so a keyword such as
        // if_tmp_long_barrel becomes "long barrel", and several keywords are joined with " / ".
        var names = (omt.Keywords ?? new List<uint>())
            .Select(k => world.DataService.Get<KYWD>(k)?.EditorId)
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!.Replace("if_tmp_", "").Replace("if_", "").Replace('_', ' '))
            .ToList();
        return names.Count > 0 ? string.Join(" / ", names) : "Base configuration";
    }

    static IEnumerable<uint> LegendaryOptions(WorldStateService world, WEAP weap)
    {
        // The rank list is found by editor id; when it or its mod list is absent, no legendary
        // options are produced.
        var lgdiForm = world.ESM?.GetRawFormIdByEditorId("LegendaryItems_Template_Rank3_New", "LGDI") ?? 0;
        var lgdi = lgdiForm == 0 ? null : world.DataService.Get<LGDI>(lgdiForm);
        if (lgdi?.Legendarymods == null) yield break;
        // The weapon's keywords are the only input the filters are matched against.
        var keywords = new HashSet<uint>(weap.Keywordslist?.Keywords ?? new List<uint>());
        var include = new Dictionary<uint, List<uint>>();
        var exclude = new Dictionary<uint, List<uint>>();
        // Filter entries name a position in Legendarymods, so they are grouped by that index
        // before the ranks are walked.
        foreach (var f in lgdi.Includefilters ?? new List<LGDI.LegendarymodStruct>())
            AddFilter(include, f.Themodatposxinlegendarymods, f.Keyword);
        foreach (var f in lgdi.Excludefilters ?? new List<LGDI.LegendarymodStruct>())
            AddFilter(exclude, f.Themodatposxinlegendarymods, f.Keyword);

        // The index is a uint so it matches the filter dictionary keys directly.
        for (uint i = 0; i < lgdi.Legendarymods.Count; i++)
        {
            var form = lgdi.Legendarymods[(int)i].Legendarymodifier;
            var omod = world.DataService.Get<OMOD>(form);
            // Only mods typed for weapons are offered; untyped and other types are skipped here.
            if (omod?.Data == null || omod.Data.FormTypeSig != OMOD.OModFormType.OMODType_WEAP)
                continue;
            // A rank with include filters needs one of the weapon's keywords; a rank
            // with exclude filters must match none of them.
            if (include.TryGetValue(i, out var ins) && !ins.Any(keywords.Contains)) continue;
            if (exclude.TryGetValue(i, out var outs) && outs.Any(keywords.Contains)) continue;
            yield return form;
        }
    }

    static void AddFilter(Dictionary<uint, List<uint>> map, uint pos, uint keyword)
    {
        // Creates the list on first use, so several filters at one position accumulate.
        if (!map.TryGetValue(pos, out var l)) map[pos] = l = new List<uint>();
        l.Add(keyword);
    }


    public object GetWeapon(string formIdHex)
    {
        var world = World;
        var id = ParseHex(formIdHex, "weapon FormID");
        // Reuses the cached model, so a later Preview or Give for the same weapon sees the same
        // options.
        var model = Model(world, id);
        var weap = model.Weap;
        // Stats can be missing; every field read from them below has a fallback.
        var stats = world.WeaponInfo?.GetWeapon(id);
        // Attach points absent from the depth map get 99, so sections that cannot be reached from
        // the weapon sort after all reachable ones.
        var depth = SlotDepths(model);

        // Sections (attach points) and, inside each, the mods that fit there.
        var sections = model.Options.Values
            .GroupBy(o => o.AttachPoint)
            .Select(g => new
            {
                PointHex = g.Key.ToString("X8"),
                PointName = PointName(world, g.Key),
                Legendary = IsLegendaryPoint(world, g.Key),
                RootProvided = g.Key == 0 || model.RootPoints.Contains(g.Key),
                Depth = depth.TryGetValue(g.Key, out var d) ? d : 99,
                Options = g.OrderByDescending(o => o.IsDefault)
                    .ThenBy(o => ModName(world, o.Form), StringComparer.OrdinalIgnoreCase)
                    .Select(o => new
                    {
                        FormIdHex = o.Form.ToString("X8"),
                        Name = ModName(world, o.Form),
                        EditorId = world.DataService.Get<OMOD>(o.Form)?.EditorId ?? "",
                        IsDefault = o.IsDefault,
                        Provides = o.Provides.Select(p => p.ToString("X8")).ToList()
                    }).ToList()
            })
            .OrderBy(s => s.Legendary ? 1 : 0)
            .ThenBy(s => s.Depth)
            .ThenBy(s => s.PointName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var notes = new List<string>();
        // Notes are advisory text only and never block a give.
        if (model.Options.Count == 0)
            notes.Add("This weapon has no authored OMODs — it is handed out on its base model.");
        if (stats != null && !stats.IsPlayable)
            notes.Add("Flagged NonPlayable (a creature/boss natural weapon). It may have no " +
                      "pickup model or animations on a player.");
        // Checks the template flags directly, so this fires exactly when presets exist and
        // BuildModel fell back to the first one.
        if (!(weap.Objecttemplate?.Any(t => t.Objectmodtemplateitem?.Default == true) ?? false)
            && model.Presets.Count > 0)
            notes.Add("No template is flagged 'default' — the first configuration is used as the base.");

        // A weapon without stats is reported as playable, with zero damage, clip size and ammo.
        return new
        {
            FormIdHex = id.ToString("X8"),
            EditorId = weap.EditorId ?? "",
            Name = weap.Name ?? "",
            TypeName = stats?.WeaponType.ToString() ?? "",
            Playable = stats?.IsPlayable ?? true,
            BaseDamage = stats?.BaseDmg ?? 0,
            ClipSize = stats?.ClipSize ?? 0,
            AmmoFormIdHex = (stats?.AmmoId ?? 0).ToString("X8"),
            AmmoName = stats is { AmmoId: not 0 }
                ? (world.DataService.Get<AMMO>(stats.AmmoId)?.Name
                   ?? world.DataService.Get<AMMO>(stats.AmmoId)?.EditorId ?? "")
                : "",
            Slots = sections,
            Presets = model.Presets.Select((p, i) => new
            {
                Index = i,
                Label = p.Name + (p.Default ? "  (default)" : ""),
                IsBase = i == model.BasePresetIndex,
                Mods = p.Forms.Select(m => m.ToString("X8")).ToList()
            }).ToList(),
            BasePreset = model.BasePresetIndex,
            Notes = notes
        };
    }

    /// <summary>
    /// How many connect-point hops each attach point is away from hanging off the weapon
    /// itself — drives how sections are ordered.
    /// </summary>
    static Dictionary<uint, int> SlotDepths(WeaponModel model)
    {
        // Root points start at depth zero, and each option on a known point gives its provided
        // points one more than its own depth.
        var depth = new Dictionary<uint, int>();
        foreach (var p in model.RootPoints) depth[p] = 0;
        // Repeated passes settle chains whose options appear out of order, up to eight passes; the
        // loop stops early once a pass changes nothing.
        for (var iter = 0; iter < 8; iter++)
        {
            var changed = false;
            foreach (var o in model.Options.Values)
            {
                if (!depth.TryGetValue(o.AttachPoint, out var d)) continue;
                foreach (var child in o.Provides)
                {
                    // Keeps the smaller depth when a point is reachable by several routes.
                    // Example: root A is 0, a mod at A providing B makes B 1, and a mod at B
                    // providing C makes C 2.
                    if (depth.ContainsKey(child) && depth[child] <= d + 1) continue;
                    depth[child] = d + 1;
                    changed = true;
                }
            }
            if (!changed) break;
        }
        return depth;
    }

    /// <summary>
    /// A point whose keyword is missing has an empty editor id and so is never legendary.
    /// </summary>
    static bool IsLegendaryPoint(WorldStateService world, uint point)
        => (world.DataService.Get<KYWD>(point)?.EditorId ?? "").StartsWith("ap_Legendary", StringComparison.OrdinalIgnoreCase);

    static string PointName(WorldStateService world, uint point)
    {
        var ed = world.DataService.Get<KYWD>(point)?.EditorId;
        // With no keyword, point zero gets the stat-only label and any other point is shown as
        // hex.
        if (string.IsNullOrEmpty(ed)) return point == 0 ? "Stat-only (no connect point)" : point.ToString("X8");
        var name = ed;
        // Only the first matching prefix is removed, and the longer prefixes are tried before
        // plain "ap_".
        foreach (var prefix in new[] { "ap_gun_", "ap_melee_", "ap_" })
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { name = name[prefix.Length..]; break; }
        name = name.Replace('_', ' ');
        var sb = new System.Text.StringBuilder();
        // Inserts a space at a lower-to-upper or letter-to-digit change, so "ap_gun_BarrelLong2"
        // becomes "Barrel Long 2".
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && name[i - 1] != ' ' &&
                ((char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) ||
                 (char.IsDigit(name[i]) && !char.IsDigit(name[i - 1]))))
                sb.Append(' ');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }

    static string ModName(WorldStateService world, uint form)
    {
        // Falls back from display name to editor id to hex form, so a label is always produced.
        var omod = world.DataService.Get<OMOD>(form);
        if (!string.IsNullOrWhiteSpace(omod?.Name)) return omod!.Name!;
        return omod?.EditorId ?? form.ToString("X8");
    }

    sealed class ValidationResult
    {
        public List<string> Errors = new();
        public List<string> Warnings = new();
        public List<uint> Mods = new();
    }

    /// <summary>
    /// Each requested form is checked on its own and failures are collected instead of thrown, so
    /// one call reports every problem; Mods holds only forms that passed.
    /// </summary>
    static ValidationResult Validate(WorldStateService world, WeaponModel model, List<uint> requested)
    {
        var result = new ValidationResult();
        var chosen = new HashSet<uint>();
        // point -> the form claiming it, so a conflict can be named.
        var claimed = new Dictionary<uint, uint>();

        foreach (var form in requested ?? new List<uint>())
        {
            // Zero forms are skipped silently and repeats only warn, keeping the first copy.
            if (form == 0) continue;
            if (!chosen.Add(form)) { result.Warnings.Add(ModName(world, form) + " was listed twice — kept once."); continue; }
            var omod = world.DataService.Get<OMOD>(form);
            if (omod == null) { result.Errors.Add($"{form:X8} is not an OMOD record."); continue; }
            if (omod.IsModCollection) { result.Errors.Add(omod.EditorId + " is a mod collection, not an attachable mod."); continue; }
            if (omod.Data == null) { result.Errors.Add(omod.EditorId + " has no OMOD data."); continue; }
            // Only untyped and weapon mods belong on a weapon.
            switch (omod.Data.FormTypeSig)
            {
                // The zero value of the type enum, meaning untyped, is accepted together with
                // weapon mods.
                case default(OMOD.OModFormType):
                case OMOD.OModFormType.OMODType_WEAP:
                    break;
                default:
                    result.Errors.Add($"{omod.EditorId} is a {omod.Data.FormTypeSig} mod — it does not belong on a weapon.");
                    continue;
            }
            // Restricting to the model's options means only mods found in this weapon's templates
            // or legendary ranks can be sent.
            if (!model.Options.ContainsKey(form))
            {
                result.Errors.Add(omod.EditorId + " is not authored for " + model.Weap.EditorId + ".");
                continue;
            }
            // A form without a client index cannot be sent.
            if (world.DataService.GetIndexByFormID(form) == 0)
            {
                result.Errors.Add(omod.EditorId + " has no client form index and cannot be sent.");
                continue;
            }
            var point = omod.Data.AttachPoint;
            // The first mod to claim a point wins and later ones are errors; point zero is never
            // claimed, so any number of stat-only mods may be chosen.
            if (point != 0 && claimed.TryGetValue(point, out var prior))
            {
                result.Errors.Add(omod.EditorId + " and " + ModName(world, prior) +
                                  " both attach at " + PointName(world, point) + " — two parts on one connect point hangs the client.");
                continue;
            }
            if (point != 0) claimed[point] = form;
            result.Mods.Add(form);
        }

        // Anything whose attach point nothing selected reaches can never be built.
        var reachable = new HashSet<uint>(model.RootPoints);
        // Mods are released in passes: a mod is accepted once its point is zero or reachable, and
        // then its provided points become reachable for the rest. Example: with a scope listed
        // before the barrel that carries its mount, the first pass skips the scope, takes the
        // barrel, and the second pass takes the scope.
        var queue = result.Mods.ToList();
        var progressed = true;
        while (progressed)
        {
            progressed = false;
            // Iterates over a copy because accepted forms are removed from the queue inside the
            // loop.
            foreach (var form in queue.ToList())
            {
                var opt = model.Options[form];
                if (opt.AttachPoint != 0 && !reachable.Contains(opt.AttachPoint)) continue;
                foreach (var p in opt.Provides) reachable.Add(p);
                queue.Remove(form);
                progressed = true;
            }
        }
        // Whatever is left could not be reached after no pass made progress, and each becomes an
        // error.
        foreach (var form in queue)
        {
            var opt = model.Options[form];
            result.Errors.Add(ModName(world, form) + " attaches at " + PointName(world, opt.AttachPoint) +
                              ", which nothing on this build provides — add the part that carries that connect point first.");
        }
        // Unreachable mods are also removed from the accepted list so later steps never see them.
        result.Mods.RemoveAll(queue.Contains);

        // A connect point the base configuration fills but the build leaves empty is
        // worth a warning rather than a block.
        if (model.BasePresetIndex >= 0)
            foreach (var form in model.Presets[model.BasePresetIndex].Forms)
                if (model.Options.TryGetValue(form, out var opt)
                    && opt.AttachPoint != 0 && !claimed.ContainsKey(opt.AttachPoint))
                    result.Warnings.Add($"Nothing selected for {PointName(world, opt.AttachPoint)} — " +
                                        "the base configuration fills it (" + ModName(world, form) +
                                        "); the weapon may render without that part.");
        return result;
    }

    /// <summary>
    /// The list of forms that end up on the item: the chosen mods resolved for the client,
    /// followed by the weapon's default item mods, deduplicated.
    /// </summary>
    static List<uint> FinalForms(WorldStateService world, uint weapId, List<uint> chosen)
    {
        // Chosen mods are resolved for the client first and dropped when resolution gives zero,
        // then the weapon's default item mods follow before deduplication.
        var forms = new List<uint>();
        foreach (var f in chosen ?? new List<uint>())
        {
            var resolved = world.OMODConstructor.ResolveModForClient(f);
            if (resolved != 0) forms.Add(resolved);
        }
        forms.AddRange(world.OMODConstructor.GetDefaultItemModForms(weapId));
        return world.OMODConstructor.DedupeMods(forms, f => f);
    }

    public object Preview(string formIdHex, List<string> omodHexList)
    {
        var world = World;
        var id = ParseHex(formIdHex, "weapon FormID");
        var model = Model(world, id);
        // Unparsable entries never reach validation because ParseList drops them.
        var v = Validate(world, model, ParseList(omodHexList));
        var chosen = new HashSet<uint>(v.Mods);
        // With errors, only the accepted mods are shown as chosen, without resolution or defaults;
        // without errors, the full list that FinalForms builds is shown.
        var forms = v.Errors.Count > 0 ? v.Mods : FinalForms(world, id, v.Mods);
        return new
        {
            Ok = v.Errors.Count == 0,
            Errors = v.Errors,
            Warnings = v.Warnings,
            // User-picked mods, plus filler from the weapon's defaults tagged as automatic.
            Mods = forms.Select(m => new
            {
                FormIdHex = m.ToString("X8"),
                Name = ModName(world, m),
                EditorId = world.DataService.Get<OMOD>(m)?.EditorId ?? "",
                Point = PointName(world, world.OMODConstructor.GetOModAttachPoint(m)),
                WireIndex = world.DataService.GetIndexOfoMod(m),
                Auto = !chosen.Contains(m)
            }).ToList()
        };
    }

    /// <summary>
    /// Validates the build, then gives the weapon with its mods carried inside the item's
    /// extra data, optionally with an ammo stack, and optionally equips it.
    /// </summary>
    public object Give(uint peerEntityId, string formIdHex, List<string> omodHexList, int level,
        bool equipped, bool giveAmmo, int ammoCount)
    {
        var world = World;
        // The peer must exist before any validation runs, so a missing target fails without
        // touching inventories.
        var target = world.ActorManager.GetPeerActor(peerEntityId)
                     ?? throw new InvalidOperationException("Select a peer to give the weapon to.");
        var id = ParseHex(formIdHex, "weapon FormID");
        var model = Model(world, id);
        var check = Validate(world, model, ParseList(omodHexList));
        // Any validation error aborts the whole give, and every error is listed in the message,
        // one bullet per line.
        if (check.Errors.Count > 0)
            throw new InvalidOperationException("The weapon is not safe to send:\n• " +
                                                string.Join("\n• ", check.Errors));

        // User choices first, then filler for whatever attach points the user didn't claim.
        var mods = world.OMODConstructor.BuildItemModsWithOverrides(id, check.Mods);

        // A positive level is used as given, otherwise the peer's own level or 1, then clamped to
        // 1 through short.MaxValue; for example a level of 0 with a peer at 45 gives 45, and
        // 100000 gives 32767.
        var lvl = (short)Math.Clamp(level > 0 ? level : target.Session?.PlayerSession?.Level ?? 1, 1, short.MaxValue);

        // Mods and level travel in the item's own extra data, so the weapon arrives as one item.
        List<Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataBase>? extras = null;
        // With no mods the item is added without extra data.
        var hasMods = mods.Count > 0;
        // The extra data record carries the level, a fixed durability roll of 1 and the mod list
        // in the same add as the weapon.
        if (hasMods)
        {
            extras = new List<Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataBase>
            {
                new Server76.Logic.Data.Snapshots.Messages.ExtraData.ExtraDataObjectInstance
                {
                    ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.ObjectInstance,
                    ItemIndex = 0,
                    ItemInstanceLevel = lvl,
                    DurabilityRoll = 1f,
                    ModCount = (byte)mods.Count,
                    ModList = mods
                }
            };
        }

        // Ammo comes from the weapon's stats, so a weapon without stats or ammo never gets a
        // stack.
        var ammoForm = world.WeaponInfo?.GetWeapon(id)?.AmmoId ?? 0;
        const int maxAmmoPerGive = 5000;
        var amount = 0;
        // Ammo is only given when asked for, known and positive, capped at 5000 per call, and is
        // added before the weapon itself.
        if (giveAmmo && ammoForm != 0 && ammoCount > 0)
        {
            amount = Math.Clamp(ammoCount, 1, maxAmmoPerGive);
            world.Inventories.AddItem(target.EntityId, ammoForm, amount, -2);
        }

        var added = world.Inventories.AddItem(target.EntityId, id, 1, -2,
            extraData: extras, supressFanfare: true,
            playSound: false);

        // Equipping uses the value returned by the add, and a zero result skips it.
        if (equipped && added != 0)
            world.Inventories.Equip(target.EntityId, true, new List<uint> { added }, false);

        Logging.Write(LogLevel.Info, "WeapDesigner: gave {0} ({1} omods, level {2}{3}) to {4}",
            id.ToHex(), mods.Count, lvl, equipped ? ", equipped" : "", target.Name);
        return new
        {
            ModCount = mods.Count,
            Level = (int)lvl,
            AmmoGiven = amount,
            Warnings = check.Warnings,
            Message = $"Gave {model.Weap.Name ?? model.Weap.EditorId} with {mods.Count} mod(s) at level {lvl} to {target.Name}."
        };
    }

    /// <summary>
    /// Trims, strips an optional 0x in any case and parses as invariant hex; zero or unparsable
    /// input throws, so " 0x00ABC123 " parses and "0" is rejected.
    /// </summary>
    static uint ParseHex(string? hex, string what)
    {
        hex = (hex ?? "").Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || v == 0)
            throw new InvalidOperationException($"Invalid {what}: '{hex}'");
        return v;
    }

    /// <summary>
    /// Unlike ParseHex, bad or zero entries are dropped silently rather than thrown, so the caller
    /// sees only what Validate reports.
    /// </summary>
    static List<uint> ParseList(List<string>? hexList)
    {
        var list = new List<uint>();
        foreach (var h in hexList ?? new List<string>())
        {
            var s = (h ?? "").Trim().Replace("0x", "");
            if (uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) && v != 0)
                list.Add(v);
        }
        return list;
    }
}
