/*
 * Builds a preview plan for one CELL straight from raw ESM plugin files: it finds the cell record,
 * collects its placed references, then fills in their base objects, material swaps and NPC
 * appearances. Each pass gets the plugins from EsmLoadOrder.Discover and loads them one at a time
 * through an EsmCache. It flattens each plugin's tree with EnumerateRecords and clears the cache
 * before moving to the next plugin. Forward passes let later plugins overwrite earlier entries,
 * while backward passes keep the first hit per FormID. ResolveCellFormId separately maps a
 * location and world position to a cell FormID.
 */
using System.Numerics;

using Server76.Common;
using Server76.Common.Common;

using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Raw
{
    public static class CellVisualPlanBuilder
    {
        /// <summary>
        /// Resolves the CELL FormID for a location and world position. In the worldspace, a CELL whose
        /// (X, Y) grid matches the position and whose parent is the location wins; otherwise the first grid match.
        /// </summary>
        public static uint ResolveCellFormId(string dataDirectory, uint locationId, System.Numerics.Vector3 position)
        {
            // A missing directory yields 0 here, whereas Build throws for the same input.
            if (string.IsNullOrEmpty(dataDirectory) || !Directory.Exists(dataDirectory))
                return 0;
            // Only the Appalachia worldspace is matched by grid. Any other locationId is treated
            // as the cell's own FormID and is returned only if some CELL record carries it.
            bool isWorldspace = locationId == WorldStateService.Appalachia;
            CellGrid grid = CellSpaceHelper.ToCell(position);
            var plugins = EsmLoadOrder.Discover(dataDirectory);
            // The budget is the configured MB with a floor of 64, converted to bytes. For example,
            // a setting of 32 gives 64 * 1024 * 1024 = 67,108,864 bytes.
            var cache = new EsmCache(Math.Max(64, Logic.Common.Settings.Instance.ESMCacheBudgetMB) * 1024L * 1024L);
            uint fallback = 0;
            try
            {
                foreach (var plugin in plugins)
                {
                    // Item2 of the loaded pair is the plugin's top-level node list, which
                    // EnumerateRecords walks depth-first.
                    var pair = cache.GetOrLoad(plugin.Path);
                    foreach (var node in EnumerateRecords(pair.Item2))
                    {
                        if (node.IsGroup || node.Tag != "CELL")
                            continue;
                        if (!isWorldspace)
                        {
                            if (node.FormId != locationId)
                                continue;
                            return locationId;
                        }
                        var cell = TESForm.Wrap(node);
                        // XCLC is read as two Int32 values at offsets 0 and 4 (grid X, then Y). A
                        // field that is missing or shorter than 8 bytes makes the cell
                        // unmatchable.
                        byte[] xclc = cell.Field("XCLC");
                        if (xclc == null || xclc.Length < 8)
                            continue;
                        int cx = BitConverter.ToInt32(xclc, 0);
                        int cy = BitConverter.ToInt32(xclc, 4);
                        if (cx != grid.X || cy != grid.Y)
                            continue;
                        // A grid match whose parent is the location returns at once, even from an
                        // early plugin. Otherwise only the first grid match in load order is kept
                        // as the fallback.
                        if (node.ParentObjectFormId == locationId)
                            return node.FormId;
                        if (fallback == 0)
                            fallback = node.FormId;
                    }
                    // Clearing after every plugin keeps a single plugin resident. The finally
                    // block also clears on the early returns.
                    cache.Clear();
                }
            }
            finally
            {
                cache.Clear();
            }
            // For a non-worldspace location, reaching this point means no CELL had that FormID, so
            // 0 is returned.
            return isWorldspace ? fallback : 0;
        }

        /// <summary>
        /// Scans raw ESM plugins for one CELL and its placed references.
        /// </summary>
        public static CellVisualPlan Build(uint cellFormId, string dataDirectory, IProgress<(int Percent, string Status)>? progress)
        {
            // Unlike ResolveCellFormId, a bad directory is an error here rather than a 0 result.
            if (string.IsNullOrEmpty(dataDirectory) || !Directory.Exists(dataDirectory))
                throw new DirectoryNotFoundException("Data directory not found: " + dataDirectory);

            var plugins = EsmLoadOrder.Discover(dataDirectory);
            long cacheBudget = Math.Max(64, Logic.Common.Settings.Instance.ESMCacheBudgetMB) * 1024L * 1024L;
            var cache = new EsmCache(cacheBudget);
            var plan = new CellVisualPlan();
            var objects = new List<CellVisualObject>();

            for (int pi = 0; pi < plugins.Count; pi++)
            {
                var plugin = plugins[pi];
                // The first pass reports 0–45%. With 10 plugins, pi = 4 gives 4 * 45 / 10 = 18.
                progress?.Report((Math.Min(45, pi * 45 / Math.Max(1, plugins.Count)), "Scanning cell refs in " + plugin.Name));
                var pair = cache.GetOrLoad(plugin.Path);
                foreach (var node in EnumerateRecords(pair.Item2))
                {
                    // Every plugin holding a copy of the cell applies its data in load order, so a
                    // later copy is applied after earlier ones.
                    if (node.FormId == cellFormId && node.Tag == "CELL")
                    {
                        var cellForm = TESForm.Wrap(node);

                        CellVisualResolver.ApplyCellData(plan, cellForm);
                    }

                    // A reference belongs to the cell through ParentObjectFormId. Non-visual
                    // records and anything that doesn't wrap to TESObjectREFR are skipped.
                    if (node.ParentObjectFormId != cellFormId || !CellVisualResolver.IsVisualReference(node))
                        continue;
                    if (TESForm.Wrap(node) is not TESObjectREFR refr)
                        continue;

                    // A later plugin's copy of a reference replaces the earlier one (load order wins).
                    objects.RemoveAll(o => o.ReferenceFormId == refr.FormId);
                    // A scale of zero or below is stored as 1, and a missing XMSP becomes 0,
                    // meaning no reference-level swap.
                    objects.Add(new CellVisualObject
                    {
                        ReferenceFormId = refr.FormId,
                        ReferenceSignature = refr.Signature,
                        ReferenceEditorId = refr.EditorId,
                        BaseFormId = refr.BaseObjectFormId,
                        Position = refr.Position,
                        Rotation = refr.RotationDegrees,
                        Scale = refr.Scale <= 0 ? 1f : refr.Scale,
                        ReferenceMaterialSwapId = refr.GetFormId("XMSP") ?? 0,
                    });
                }
                cache.Clear();
            }

            // References are grouped by base FormID so each base record is wrapped once and
            // applied to all its users. References with base 0 never receive base data.
            var baseIds = new HashSet<uint>();
            var objectsByBase = new Dictionary<uint, List<CellVisualObject>>();
            foreach (var obj in objects)
            {
                if (obj.BaseFormId == 0)
                    continue;
                baseIds.Add(obj.BaseFormId);
                if (!objectsByBase.TryGetValue(obj.BaseFormId, out var list))
                    objectsByBase[obj.BaseFormId] = list = new List<CellVisualObject>();
                list.Add(obj);
            }

            if (baseIds.Count > 0)
            {
                var applied = new HashSet<uint>();
                // Walking backward from the last plugin, the first copy found is the winning
                // override. The applied set stops older copies from overwriting it, and both loops
                // exit once every base is found.
                for (int pi = plugins.Count - 1; pi >= 0; pi--)
                {
                    var plugin = plugins[pi];
                    int done = (plugins.Count - 1 - pi);
                    // This pass reports 45–90%. With 10 plugins, pi = 9 gives done = 0 and 45%,
                    // and pi = 0 gives done = 9 and 45 + 40 = 85%.
                    progress?.Report((45 + Math.Min(45, done * 45 / Math.Max(1, plugins.Count)), "Resolving base models in " + plugin.Name));
                    var pair = cache.GetOrLoad(plugin.Path);
                    foreach (var node in EnumerateRecords(pair.Item2))
                    {
                        // Base records are matched by FormID alone, with no signature test.
                        if (node.FormId == 0 || applied.Contains(node.FormId) || !baseIds.Contains(node.FormId))
                            continue;

                        var baseForm = TESForm.Wrap(node);
                        if (objectsByBase.TryGetValue(node.FormId, out var consumers))
                        {
                            foreach (var co in consumers)
                                CellVisualResolver.ApplyBaseObject(co, baseForm);
                        }

                        applied.Add(node.FormId);
                        if (applied.Count == baseIds.Count)
                            break;
                    }
                    cache.Clear();
                    if (applied.Count == baseIds.Count)
                        break;
                }
            }

            // Material swaps run after the base pass because they read each object's base-side
            // swap id. Actor models come last and add meshes on top of the base models.
            ResolveMaterialSwaps(objects, plugins, cache, progress);
            ResolveActorModels(objects, plugins, cache, plan, progress);

            progress?.Report((96, "Finalizing cell visual plan"));

            plan.Objects.AddRange(objects);
            // If CellFormId is still 0 after the scan, the requested id and a CELL signature are
            // filled in and a note records that the cell wasn't seen.
            if (plan.CellFormId == 0)
            {
                plan.CellFormId = cellFormId;
                plan.CellSignature = "CELL";
                plan.Notes.Add("Selected CELL record was not found during the background raw scan.");
            }
            if (plan.Objects.Count == 0)
                plan.Notes.Add("No placed references were found under this CELL in the loaded raw ESM tree.");
            // Counted after every pass, so actor meshes appended by ResolveActorModels count as
            // resolved models.
            int missingModels = plan.Objects.Count(o => o.ModelPaths.Count == 0);
            if (missingModels != 0)
                plan.Notes.Add($"{missingModels} placed refs have no directly resolved MODL/MOD2-MOD5 model path yet.");
            int actorRefs = plan.Objects.Count(o => o.IsActorReference);
            if (actorRefs != 0)
                plan.Notes.Add($"{actorRefs} ACHR placed NPC refs are included at their reference DATA transforms.");
            plan.Notes.Add("NAVM is loaded on demand when COC Camera is used so opening large cells stays responsive.");
            progress?.Report((100, "Opening preview"));
            return plan;
        }

        /// <summary>Resolves MSWP replacements on-demand for a cell preview.</summary>
        private static void ResolveMaterialSwaps(
            List<CellVisualObject> objects,
            IReadOnlyList<EsmPlugin> plugins,
            EsmCache cache,
            IProgress<(int Percent, string Status)>? progress)
        {
            // Distinct swap ids are collected from both the reference XMSP and the base object.
            var mswpIds = new HashSet<uint>();
            foreach (var obj in objects)
            {
                if (obj.ReferenceMaterialSwapId != 0)
                    mswpIds.Add(obj.ReferenceMaterialSwapId);
                if (obj.BaseMaterialSwapId != 0)
                    mswpIds.Add(obj.BaseMaterialSwapId);
            }
            if (mswpIds.Count == 0)
                return;

            progress?.Report((90, "Resolving material swaps"));
            var resolved = new Dictionary<uint, List<(string Original, string Replacement)>>();
            // This runs backward so the latest plugin's MSWP wins. It stops early only when every
            // id is found; an id that never matches an MSWP record keeps it scanning through all
            // plugins.
            for (int pi = plugins.Count - 1; pi >= 0 && resolved.Count < mswpIds.Count; pi--)
            {
                var pair = cache.GetOrLoad(plugins[pi].Path);
                foreach (var node in EnumerateRecords(pair.Item2))
                {
                    if (node.IsGroup || node.Tag != "MSWP")
                        continue;
                    if (node.FormId == 0 || resolved.ContainsKey(node.FormId) || !mswpIds.Contains(node.FormId))
                        continue;
                    resolved[node.FormId] = CellVisualResolver.ReadMswpSubstitutions(TESForm.Wrap(node));
                    if (resolved.Count == mswpIds.Count)
                        break;
                }
                cache.Clear();
            }

            // Substitutions are rebuilt from scratch, reference swaps first, then base swaps. For
            // example, a reference swap with 2 pairs and a base swap with 1 pair give 3 entries in
            // that order. Unresolved ids add nothing.
            foreach (var obj in objects)
            {
                obj.MaterialSubstitutions.Clear();
                if (obj.ReferenceMaterialSwapId != 0 &&
                    resolved.TryGetValue(obj.ReferenceMaterialSwapId, out var refSubs))
                {
                    obj.MaterialSubstitutions.AddRange(refSubs);
                }
                if (obj.BaseMaterialSwapId != 0 &&
                    resolved.TryGetValue(obj.BaseMaterialSwapId, out var baseSubs))
                {
                    obj.MaterialSubstitutions.AddRange(baseSubs);
                }
            }
        }

        /// <summary>
        /// Resolves NPC_ appearance for placed ACHR actors so they render as people/robots.
        /// Runs after base models are resolved, so placed objects already carry their base model;
        /// only actor refs get extra meshes appended.
        /// </summary>
        private static void ResolveActorModels(
            List<CellVisualObject> objects,
            IReadOnlyList<EsmPlugin> plugins,
            EsmCache cache,
            CellVisualPlan plan,
            IProgress<(int Percent, string Status)>? progress)
        {
            // Only ACHR references with a non-zero base are treated as actors.
            var actors = objects.Where(o => string.Equals(o.ReferenceSignature, "ACHR", StringComparison.Ordinal) && o.BaseFormId != 0).ToList();
            if (actors.Count == 0)
                return;

            progress?.Report((90, "Resolving placed NPC (ACHR) appearances"));
            // These are the record types indexed so NpcVisualResolver can look up forms by id.
            var wanted = new HashSet<string>(StringComparer.Ordinal)
            {
                "NPC_", "LVLN", "LVLI", "RACE", "ARMO", "ARMA", "HDPT", "OTFT", "CLFM", "OMOD", "TXST"
            };
            // The index spans all plugins and is filled forward, so the last plugin's copy of each
            // FormID remains.
            var index = new Dictionary<uint, EsmNode>();
            foreach (var plugin in plugins)
            {
                var pair = cache.GetOrLoad(plugin.Path);
                foreach (var node in EnumerateRecords(pair.Item2))
                {
                    if (node.IsGroup || node.FormId == 0 || !wanted.Contains(node.Tag))
                        continue;
                    index[node.FormId] = node; // last wins (load order)
                }
                cache.Clear();
            }

            // The lookup callback returns null for ids outside the index.
            var resolver = new NpcVisualResolver(id => index.TryGetValue(id, out var n) ? TESForm.Wrap(n) : null);
            // Appearance is cached per base NPC, so actors sharing a base resolve once. A failure
            // or a non-NPC_ base is cached as an empty appearance too.
            var cachedByNpc = new Dictionary<uint, ActorAppearance>();
            int resolvedActors = 0, robots = 0;
            foreach (var actor in actors)
            {
                if (!cachedByNpc.TryGetValue(actor.BaseFormId, out var appearance))
                {
                    appearance = new ActorAppearance();
                    var baseForm = index.TryGetValue(actor.BaseFormId, out var bn) ? TESForm.Wrap(bn) : null;
                    // Bases that aren't NPC_ records, for example LVLN, get no extra meshes.
                    if (baseForm != null && string.Equals(baseForm.Signature, "NPC_", StringComparison.Ordinal))
                    {
                        try
                        {
                            var npcPlan = resolver.Resolve(baseForm);
                            // Only .nif paths are kept. Slashes become backslashes, leading
                            // backslashes are removed, and duplicates are dropped ignoring case.
                            // For example, "/Meshes/A.NIF" becomes "Meshes\A.NIF".
                            appearance.Paths = npcPlan.Models
                                .Select(m => m.Path)
                                .Where(p => !string.IsNullOrWhiteSpace(p) && p.EndsWith(".nif", StringComparison.OrdinalIgnoreCase))
                                .Select(p => p.Replace('/', '\\').TrimStart('\\'))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Modular robots are assembled from object-mod parts and need the race skeleton.
                            bool modularRobot = npcPlan.Models.Any(m =>
                                m.Part == "Object mod part");
                            // A skeleton path and NPC material substitutions are recorded only
                            // when some model is an object-mod part.
                            if (modularRobot)
                            {
                                appearance.SkeletonPath = ReadRaceSkeletonPath(npcPlan.Race);
                                appearance.MaterialSubstitutions = npcPlan.MaterialSubstitutions.ToList();
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception leaves the appearance empty and records a note with the
                            // base FormID in hex.
                            plan.Notes.Add($"NPC appearance resolve failed for 0x{actor.BaseFormId:X8}: {ex.Message}");
                        }
                    }
                    cachedByNpc[actor.BaseFormId] = appearance;
                }

                // NPC meshes are appended after the base model, skipping paths already present
                // regardless of case.
                foreach (var path in appearance.Paths)
                {
                    if (!actor.ModelPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                        actor.ModelPaths.Add(path);
                }
                // For modular robots, the NPC's substitutions replace any swaps set by
                // ResolveMaterialSwaps. The robot count is per actor, not per distinct NPC.
                if (!string.IsNullOrEmpty(appearance.SkeletonPath))
                {
                    actor.RaceSkeletonPath = appearance.SkeletonPath;
                    actor.MaterialSubstitutions.Clear();
                    actor.MaterialSubstitutions.AddRange(appearance.MaterialSubstitutions);
                    robots++;
                }
                // An actor counts as resolved when its NPC contributed at least one mesh path,
                // even if those paths were already present.
                if (appearance.Paths.Count != 0)
                    resolvedActors++;
            }

            // The note is added only when at least one actor was resolved.
            if (resolvedActors != 0)
                plan.Notes.Add($"Resolved NPC appearance meshes for {resolvedActors:N0} of {actors.Count:N0} placed ACHR actors" + (robots != 0 ? $" ({robots:N0} modular robot(s) assembled from part meshes)." : "."));
        }

        /// <summary>
        /// One instance per base NPC, shared by every actor with that base. Its lists are read and
        /// copied into each actor, never handed over.
        /// </summary>
        private sealed class ActorAppearance
        {
            public List<string> Paths = new();
            public string? SkeletonPath;
            public List<(string Original, string Replacement)> MaterialSubstitutions = new();
        }

        /// <summary>First ANAM "*.nif" path on a RACE record, used as the skeleton.</summary>
        private static string? ReadRaceSkeletonPath(TESForm? race)
        {
            if (race == null)
                return null;
            foreach (var f in race.Fields())
            {
                if (f.Tag != "ANAM")
                    continue;
                // ANAM is treated as a zero-terminated string; with no terminator, the whole field
                // is decoded as UTF-8.
                int end = Array.IndexOf(f.Data, (byte)0);
                if (end < 0)
                    end = f.Data.Length;
                string path = System.Text.Encoding.UTF8.GetString(f.Data, 0, end);
                // The first ANAM whose text ends in .nif wins, normalized the same way as the NPC
                // mesh paths. If no ANAM qualifies, the result is null.
                if (!string.IsNullOrWhiteSpace(path) && path.EndsWith(".nif", StringComparison.OrdinalIgnoreCase))
                    return path.Replace('/', '\\').TrimStart('\\');
            }
            return null;
        }

        /// <summary>
        /// Walks depth-first in pre-order. Groups are not yielded themselves, but their children
        /// are, and a record with children is yielded before them.
        /// </summary>
        public static IEnumerable<EsmNode> EnumerateRecords(IReadOnlyList<EsmNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (!node.IsGroup)
                    yield return node;
                if (node.Children.Count != 0)
                {
                    foreach (var child in EnumerateRecords(node.Children))
                        yield return child;
                }
            }
        }
    }
}
