/*
 * Reads game plugin records straight from the raw ESM files and answers lookups against them,
 * treating the last plugin in the load order as the winner for each form id. BuildRawEsmCache
 * discovers the plugins and creates the shared EsmCache. Almost every public method walks
 * rawPlugins through rawEsmCache, so WarmCache or WarmRawEsm has to run first. WarmRawEsm also
 * builds the derived indexes: water heights, cells by grid and location, navmeshes, location
 * references, quest dialogue, voice greetings and persistent references. Typed records are parsed
 * on demand and memoized by form id. Archive-backed helpers load NIF models and behavior graphs to
 * read animation durations and behavior event tables.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Server76.Logic.Services.ServiceClasses
{
    public class ESMService : ServiceBase
    {
        /// <summary>
        /// Set once by BuildLocalization from the ESMDataService string table; while it stays null,
        /// localization is treated as not loaded and the next call tries again.
        /// </summary>
        private Server76.Logic.ESM.BA2StringHelper? stringHelper;

        /// <summary>
        /// Archive importer shared by the NIF, behavior-graph, Papyrus script and event-table
        /// readers; BuildRawBa2 fills it on first use and Dispose closes its archives.
        /// </summary>
        private readonly Server76.Logic.ESM.BA2Importer ba2 = new();
        // Guard the lazy BA2/NIF index builders, which can be reached from several threads at once.
        private readonly object ba2BuildLock = new();
        /// <summary>
        /// Serializes the lazy build of _voiceGreetingIndex in GetRawGreetingInfosByVoiceType so
        /// concurrent callers build it only once.
        /// </summary>
        private readonly object voiceGreetingLock = new();

        /// <summary>
        /// Created by BuildNifAssetIndex under ba2BuildLock; while null, LoadRawNif can only return
        /// loose files from the data directory.
        /// </summary>
        private volatile Server76.Logic.ESM.Raw.NifAssetIndex? rawNifAssetIndex;
        /// <summary>
        /// Published by BuildRawEsmCache after rawPlugins, so a reader that sees a non-null cache
        /// through this volatile field also sees the plugin list.
        /// </summary>
        private volatile Server76.Logic.ESM.Raw.EsmCache? rawEsmCache;
        /// <summary>
        /// Runtime load order as discovered by EsmLoadOrder; index 0 is the bottom, so top-down
        /// walks iterate from Count - 1 and return the winning override first.
        /// </summary>
        private volatile List<Server76.Logic.ESM.Raw.EsmPlugin>? rawPlugins;
        /// <summary>
        /// Set only after BuildWorldWaterCache completes a scan; it stays false if the cache was
        /// not ready, so a later call can scan again.
        /// </summary>
        private bool rawWorldWaterLoaded;
        /// <summary>
        /// Worldspace default water height from the WRLD DNAM field; 0 or float.MaxValue is treated
        /// as unset by TryGetRawCellWaterHeight.
        /// </summary>
        private float rawWorldDefaultWaterHeight;
        /// <summary>
        /// Per-grid water heights built by pairing the WRLD XCLW cell list with the WHGT height
        /// list by position.
        /// </summary>
        private readonly Dictionary<Server76.Common.Common.CellGrid, float> rawWorldWaterHeights = new();
        /// <summary>
        /// Worldspace used by the two-argument GetExteriorCellAtGrid overload.
        /// </summary>
        private const uint AppalachiaWorldspace = 0x0025DA15;
        /// <summary>
        /// Keyed by the cell's parent worldspace and grid; a list because several CELL records can
        /// share a grid. Non-null also means BuildCellIndex has finished.
        /// </summary>
        private Dictionary<(uint Worldspace, int X, int Y), List<Server76.Logic.ESM.Signatures.CELL>>? exteriorCellsByGrid;
        /// <summary>
        /// First CELL seen per location id, with cells visited top plugin first; filled by
        /// BuildCellIndex.
        /// </summary>
        private Dictionary<uint, Server76.Logic.ESM.Signatures.CELL>? cellsByLocation;
        /// <summary>
        /// XLRL target to referencing REFR ids; built together with radioTransmitterRefs and also
        /// acts as the built flag for both.
        /// </summary>
        private Dictionary<uint, List<uint>>? refsByLocationReference;
        private List<uint>? radioTransmitterRefs;
        /// <summary>
        /// Subrecord signatures matched against field.Type in BuildRefLocationIndex to pick the
        /// entry stride.
        /// </summary>
        private const uint ACSR = 0x52534341, LCSR = 0x5253434C, ACPR = 0x52504341, LCPR = 0x5250434C;
        /// <summary>
        /// Cell whose merged children PreloadPersistentRefs groups by grid.
        /// </summary>
        private const uint AppalachiaPersistentCell = 0x00050B2C;
        /// <summary>
        /// Persistent references by grid; empty lookups return an empty array until
        /// PreloadPersistentRefs has run.
        /// </summary>
        private Dictionary<(int X, int Y), List<Server76.Logic.ESM.Signatures.REFR>>? persistentRefsByGrid;
        /// <summary>
        /// Navmesh ids by interior parent cell; non-null means BuildNavmIndex finished and
        /// navmByGrid is also set.
        /// </summary>
        private Dictionary<uint, List<uint>>? navmByInteriorParent;
        private Dictionary<(uint Worldspace, int X, int Y), List<uint>>? navmByGrid;
        private const uint SigNVNM = 0x4D4E564E;
        /// <summary>
        /// Normalized behavior-graph path to event name to event id, both levels case-insensitive;
        /// null until BuildBehaviorEventIndex runs.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>>? rawBehaviorEventIndex;
        /// <summary>
        /// Memoizes GetRawRootBehaviorGraph per project path, including null outcomes, so a graph
        /// that failed to resolve is not loaded again.
        /// </summary>
        private readonly ConcurrentDictionary<string, string?> rawRootGraphCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Voice type to greeting INFO ids; built by WarmRawEsm or lazily under voiceGreetingLock.
        /// </summary>
        private Dictionary<uint, List<uint>>? _voiceGreetingIndex;

        /// <summary>
        /// Nothing is set up here; the raw cache and indexes are created by WarmCache and
        /// WarmRawEsm.
        /// </summary>
        public override void Init()
        {
        }

        #region Papyrus Quest Script Reconstruction
        /// <summary>
        /// True only when a VMAD was found and at least one source was reconstructed; the result is
        /// still returned for callers that want the message.
        /// </summary>
        public bool TryReconstructPapyrus(uint objectId, out Server76.Logic.ESM.Raw.PapyrusReconstructionResult result)
        {
            result = ReconstructPapyrus(objectId);
            return result != null && result.HasVmad && result.Sources.Count > 0;
        }

        /// <summary>
        /// Walks the load order from the top; the first plugin that holds the form decides the
        /// outcome, and lower plugins are never consulted. The resolved data directory is used here
        /// only in the text of the no-plugins message.
        /// </summary>
        public Server76.Logic.ESM.Raw.PapyrusReconstructionResult ReconstructPapyrus(uint objectId)
        {
            string? dataDir = Server76.Logic.Common.Settings.Instance.DataDirectory;
            if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir))
                dataDir = Server76.Logic.Common.Settings.Instance.IsServer && !string.IsNullOrEmpty(Server76.Logic.Common.Settings.Instance.GameDirectory)
                    ? Path.Combine(Server76.Logic.Common.Settings.Instance.GameDirectory, "Data")
                    : Server76.Logic.Common.Settings.Instance.ServerDataPath;
            var plugins = rawPlugins;
            if (plugins.Count == 0)
                return new Server76.Logic.ESM.Raw.PapyrusReconstructionResult { FormId = objectId, Message = "No ESM/ESP files found in " + dataDir + "." };

            // Reversing the list visits the last-loaded plugin first, so the winning override of
            // the form is reconstructed.
            foreach (var plugin in plugins.AsEnumerable().Reverse())
            {
                var index = rawEsmCache.GetIndex(plugin.Path);
                var node = index.ByFormId(objectId);
                if (node == null) continue;
                var form = Server76.Logic.ESM.Raw.TESForm.Wrap(node);
                var result = Server76.Logic.ESM.Raw.PapyrusReconstructor.Reconstruct(form);
                // A placed reference without its own VMAD falls back to its base object. For
                // example, a REFR with no scripts whose base carries a VMAD returns the base's
                // result with a message naming both ids. If the base has no VMAD either, the
                // reference's own empty result is returned.
                if (!result.HasVmad && form is Server76.Logic.ESM.Raw.TESObjectREFR refr && refr.BaseObjectFormId != 0)
                {
                    var baseResult = ReconstructPapyrus(refr.BaseObjectFormId);
                    if (baseResult.HasVmad)
                    {
                        baseResult.Message = $"Object 0x{objectId:X8} has no VMAD; reconstructed base object 0x{refr.BaseObjectFormId:X8}.";
                        return baseResult;
                    }
                }
                return result;
            }
            return new Server76.Logic.ESM.Raw.PapyrusReconstructionResult { FormId = objectId, Message = $"Form 0x{objectId:X8} was not found in the active ESM load order." };
        }

        /// <summary>
        /// The top-most plugin that contains the form builds the plan from its own index. If no
        /// plugin has the form, the result is an empty plan carrying only the FormId.
        /// </summary>
        public Server76.Logic.ESM.Raw.EsmAttackBehaviorPlan GetAttackBehavior(uint objectId)
        {
            foreach (var plugin in rawPlugins.AsEnumerable().Reverse())
            {
                var index = rawEsmCache.GetIndex(plugin.Path);
                if (index.ByFormId(objectId) != null) return index.GetAttackBehavior(objectId);
            }
            return new Server76.Logic.ESM.Raw.EsmAttackBehaviorPlan { FormId = objectId };
        }
        #endregion

        #region Raw ESM Access

        /// <summary>
        /// Precedence runs: the raw cell's own XCLW, then the worldspace per-grid table, then the
        /// worldspace default; 0 and float.MaxValue count as unset at each step. The world tables
        /// come from BuildWorldWaterCache, and they stay empty or zero until it runs. Example: a
        /// cell flagged with water, XCLW 0, grid present in the table at 12.5 → returns 12.5.
        /// </summary>
        public bool TryGetRawCellWaterHeight(Server76.Common.Common.CellGrid cellGrid, uint cellFormId, bool databaseCellHasWater, out float height)
        {
            if (cellFormId != 0 && TryReadRawCellWater(cellFormId, out var hasWater, out float? waterHeight))
            {
                // A raw CELL with its water bit clear returns false even when databaseCellHasWater
                // is true, so the raw record overrides the database flag.
                if (!hasWater)
                {
                    height = 0;
                    return false;
                }

                if (waterHeight.HasValue && waterHeight.Value != 0f && waterHeight.Value != float.MaxValue)
                {
                    height = waterHeight.Value;
                    return true;
                }

                // Reached when the cell has water but no usable XCLW height of its own.
                if (rawWorldWaterHeights.TryGetValue(cellGrid, out height) &&
                    height != 0f && height != float.MaxValue)
                    return true;

                if (rawWorldDefaultWaterHeight != 0f && rawWorldDefaultWaterHeight != float.MaxValue)
                {
                    height = rawWorldDefaultWaterHeight;
                    return true;
                }
            }
            else
            {
                // No raw CELL record: rely on the database water flag.
                if (databaseCellHasWater &&
                    rawWorldWaterHeights.TryGetValue(cellGrid, out height) &&
                    height != 0f && height != float.MaxValue)
                    return true;

                if (databaseCellHasWater &&
                    rawWorldDefaultWaterHeight != 0f && rawWorldDefaultWaterHeight != float.MaxValue)
                {
                    height = rawWorldDefaultWaterHeight;
                    return true;
                }
            }

            height = 0;
            return false;
        }

        /// <summary>
        /// Scans plugins bottom-up, so a later plugin's grid entry overwrites an earlier one, and
        /// the last WRLD with a DNAM sets the default height. Plugins whose form at
        /// WorldStateService.Appalachia is missing or not a WRLD are skipped.
        /// </summary>
        private void BuildWorldWaterCache()
        {
            if (rawWorldWaterLoaded)
                return;

            var cache = rawEsmCache;
            var plugins = rawPlugins;
            if (cache == null || plugins == null)
                return;

            rawWorldWaterHeights.Clear();
            rawWorldDefaultWaterHeight = 0f;

            foreach (var plugin in plugins)
            {
                var index = cache.GetIndex(plugin.Path);
                var wrld = index.ByFormId(WorldStateService.Appalachia);
                if (wrld == null || wrld.Tag != "WRLD")
                    continue;

                var waterCells = new List<Server76.Common.Common.CellGrid>();
                var waterHeights = new List<float>();

                foreach (var field in wrld.Fields())
                {
                    switch (field.Tag)
                    {
                        // The default water height is the float at byte 4, so DNAM needs at least
                        // 8 bytes.
                        case "DNAM" when field.Data.Length >= 8:
                            rawWorldDefaultWaterHeight = BitConverter.ToSingle(field.Data, 4);
                            break;
                        case "XCLW":
                            {
                                // Each 4-byte entry is two little-endian shorts read as x then y
                                // and passed to CellGrid as (y, x). A 10-byte field yields two
                                // entries, and its trailing 2 bytes are ignored.
                                for (var offset = 0; offset + 4 <= field.Data.Length; offset += 4)
                                {
                                    short x = BitConverter.ToInt16(field.Data, offset);
                                    short y = BitConverter.ToInt16(field.Data, offset + 2);
                                    waterCells.Add(new Server76.Common.Common.CellGrid(y, x));
                                }
                                break;
                            }
                        case "WHGT":
                            {
                                // One float per 4 bytes; a trailing partial value is skipped.
                                for (var offset = 0; offset + 4 <= field.Data.Length; offset += 4)
                                    waterHeights.Add(BitConverter.ToSingle(field.Data, offset));
                                break;
                            }
                    }
                }

                // Cells and heights pair by position, and surplus entries on either side are
                // dropped. For example, 3 cells and 2 heights give 2 table entries.
                var count = Math.Min(waterCells.Count, waterHeights.Count);
                for (var i = 0; i < count; i++)
                    rawWorldWaterHeights[waterCells[i]] = waterHeights[i];
            }

            // Set even when no plugin carried the WRLD, so later calls do not rescan.
            rawWorldWaterLoaded = true;
        }

        /// <summary>
        /// Reads the winning CELL only. It returns true as soon as that record is found, even when
        /// it has no DATA or XCLW field; hasWater is then false and waterHeight null.
        /// </summary>
        private bool TryReadRawCellWater(uint cellFormId, out bool hasWater, out float? waterHeight)
        {
            hasWater = false;
            waterHeight = null;

            foreach (var plugin in rawPlugins.AsEnumerable().Reverse())
            {
                var node = rawEsmCache.GetIndex(plugin.Path).ByFormId(cellFormId);
                if (node == null || node.Tag != "CELL")
                    continue;

                foreach (var field in node.Fields())
                {
                    switch (field.Tag)
                    {
                        // A DATA field of 4 or more bytes is read as an Int32; one of 2 or 3 bytes
                        // is read as an Int16. A 1-byte DATA matches neither case and leaves
                        // hasWater false.
                        case "DATA" when field.Data.Length >= 4:
                            hasWater = (BitConverter.ToInt32(field.Data, 0) & 0x0002) != 0;
                            break;
                        case "DATA" when field.Data.Length >= 2:
                            hasWater = (BitConverter.ToInt16(field.Data, 0) & 0x0002) != 0;
                            break;
                        case "XCLW" when field.Data.Length >= 4:
                            waterHeight = BitConverter.ToSingle(field.Data, 0);
                            break;
                    }
                }

                // Only the top-most CELL copy is read; lower plugins are never consulted.
                return true;
            }

            return false;
        }

        // The configured data directory, else the game's Data folder on a server, else the server data path.
        private static string? GetRawDataDirectory()
        {
            string? dataDir = Server76.Logic.Common.Settings.Instance.DataDirectory;
            if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir))
                dataDir = Server76.Logic.Common.Settings.Instance.IsServer && !string.IsNullOrEmpty(Server76.Logic.Common.Settings.Instance.GameDirectory)
                    ? Path.Combine(Server76.Logic.Common.Settings.Instance.GameDirectory, "Data")
                    : Server76.Logic.Common.Settings.Instance.ServerDataPath;
            return dataDir;
        }
        // Folder holding generated plugins under the server data path; null when no server data path is set.
        private static string? GeneratedPluginDirectory() =>
            Server76.Logic.Common.Settings.Instance?.ServerDataPath is { Length: > 0 } sd
                ? System.IO.Path.Combine(sd, "Mods", "GeneratedEsm")
                : null;

        /// <summary>
        /// Runs once its string table is non-empty. A null or empty table leaves stringHelper null,
        /// so a later call retries, and any exception is logged rather than thrown. The ??= keeps a
        /// resolver that is already installed.
        /// </summary>
        private void BuildLocalization()
        {
            if (stringHelper != null) return;
            try
            {
                var strings = ServiceHost.GetService<ESMDataService>()?.GetStringTable(Server76.Logic.Common.Settings.Instance.Locale);
                if (strings != null && strings.Count > 0)
                {
                    stringHelper = new Server76.Logic.ESM.BA2StringHelper(strings);
                    Server76.Logic.ESM.ESMProcessor.TESForm.StringHelper = stringHelper;
                    Server76.Logic.ESM.Raw.EsmLocalization.Resolver ??=
                        (uint id) => stringHelper.GetString(id, "en");
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info, "RawEsmReader: loaded {0} localized strings for runtime ESM reads.", strings.Count);
                }
            }
            catch (Exception ex)
            {
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Error, "RawEsmReader: failed to load runtime localized strings: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Builds the cache if needed and returns a copy of the load order, so callers cannot
        /// change the list the service walks.
        /// </summary>
        public IReadOnlyList<Server76.Logic.ESM.Raw.EsmPlugin> GetRuntimePluginOrder()
        {
            BuildRawEsmCache();
            return rawPlugins!.ToArray();
        }

        /// <summary>
        /// Creates the cache and load order the first time it runs. The budget is the larger of the
        /// configured size (floored at 64 MB) and the plugins' on-disk total plus 256 MB. Example:
        /// configured 32 MB and 1000 MB of plugins gives max(64, 1256) = 1256 MB. A file whose size
        /// cannot be read adds 0.
        /// </summary>
        private void BuildRawEsmCache()
        {
            if (rawEsmCache != null) return;

            string? dataDir = GetRawDataDirectory();
            var plugins = Server76.Logic.ESM.Raw.EsmLoadOrder.Discover(dataDir, null, Server76.Logic.Common.Settings.Instance.ServerDataPath, GeneratedPluginDirectory(),
                Server76.Logic.Common.Settings.Instance.NodeEsmFiles);

            long cacheBudget = Math.Max(64, Server76.Logic.Common.Settings.Instance.ESMCacheBudgetMB) * 1024L * 1024L;
            long onDiskTotal = 0;
            foreach (var p in plugins)
                try { onDiskTotal += new FileInfo(p.Path).Length; } catch { }
            long autoBudget = Math.Max(cacheBudget, onDiskTotal + 256L * 1024L * 1024L);
            var cache = new Server76.Logic.ESM.Raw.EsmCache(autoBudget);
            // rawPlugins is written before rawEsmCache, and other methods treat a non-null cache
            // as the ready signal.
            rawPlugins = plugins;
            rawEsmCache = cache;
            // Enum members that name their record only by EditorId (the FormIndexLists) resolve
            // their FormID through the loaded plugins.
            Server76.Common.Extensions.FormIdByEditorId = GetRawFormIdByEditorIdAnyType;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info,
                "RawEsmReader: raw ESM cache budget {0} MB for {1} plugin(s) ({2} MB on disk)",
                autoBudget / (1024 * 1024), plugins.Count, onDiskTotal / (1024 * 1024));
            // Covers the order where localization was built before the cache; in WarmCache's
            // order, stringHelper is usually still null at this point.
            if (Server76.Logic.ESM.Raw.EsmLocalization.Resolver == null && stringHelper != null)
                Server76.Logic.ESM.Raw.EsmLocalization.Resolver = (uint id) => stringHelper.GetString(id, "en");
        }

        /// <summary>
        /// Returns the first node found walking top-down, so the last plugin wins. A plugin whose
        /// index fails to build is logged and skipped rather than aborting the lookup. A form id of
        /// 0, or a cache that is not built, gives null.
        /// </summary>
        public Server76.Logic.ESM.Raw.EsmNode? GetRawNode(uint formId)
        {
            if (formId == 0) return null;
            var cache = rawEsmCache;
            if (cache == null) return null;

            // Walk the runtime load order from the top (last plugin wins on form id conflicts).
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = cache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }

                var node = index.ByFormId(formId);
                if (node != null)
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Uses only the top-most plugin that carries the CELL record itself. A plugin that adds
        /// references without its own CELL copy is skipped, and lower plugins' children are
        /// ignored. BaseTag is resolved in that same plugin's index and falls back to the child's
        /// own tag when the base is not there.
        /// </summary>
        public List<RawCellChild> GetRawCellChildren(uint cellFormId)
        {
            var result = new List<RawCellChild>();
            if (cellFormId == 0) return result;

            // Walk the load order from the top down and use the children of the first plugin carrying the CELL record.
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }

                var cell = index.ByFormId(cellFormId);
                if (cell == null || cell.Tag != "CELL")
                    continue;

                foreach (var node in index.CellChildren(cellFormId))
                {
                    uint baseObject = index.BaseObjectOf(node);
                    var resolved = baseObject == 0 ? null : index.ByFormId(baseObject);
                    // Record flag bits: 0x20 marks Deleted and 0x400 marks Persistent.
                    bool deleted = (node.Flags & 0x20) != 0;
                    bool persistent = (node.Flags & 0x400) != 0;
                    result.Add(new RawCellChild(node.FormId, baseObject, resolved?.Tag ?? node.Tag, deleted, persistent, node.Tag));
                }

                // Stops after the first plugin carrying the CELL, so the result is that plugin's
                // children only.
                break;
            }
            return result;
        }

        // Union of the cell's children across every plugin; a later plugin's copy of a reference replaces an earlier one.
        public List<RawCellChild> GetRawCellChildrenMerged(uint cellFormId)
        {
            var merged = new Dictionary<uint, RawCellChild>();
            var order = new List<uint>();
            if (cellFormId == 0)
                return new List<RawCellChild>();

            for (int i = 0; i < rawPlugins.Count; i++)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", rawPlugins[i].Name, ex.Message);
                    continue;
                }

                foreach (var node in index.CellChildren(cellFormId))
                {
                    uint baseObject = index.BaseObjectOf(node);
                    var resolved = baseObject == 0 ? null : index.ByFormId(baseObject);
                    bool deleted = (node.Flags & 0x20) != 0;
                    bool persistent = (node.Flags & 0x400) != 0;
                    if (!merged.ContainsKey(node.FormId))
                        order.Add(node.FormId);
                    merged[node.FormId] = new RawCellChild(node.FormId, baseObject, resolved?.Tag ?? node.Tag, deleted, persistent, node.Tag);
                }
            }

            var result = new List<RawCellChild>(order.Count);
            foreach (uint id in order)
                result.Add(merged[id]);
            return result;
        }

        /// <summary>
        /// Takes the excluded set from the top-most plugin carrying the CELL record; a failed index
        /// is skipped silently. With no such plugin, the result is an empty set.
        /// </summary>
        public HashSet<uint> GetRawCellExcludedRefs(uint cellFormId)
        {
            var excluded = new HashSet<uint>();
            if (cellFormId == 0) return excluded;
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch { continue; }
                var cell = index.ByFormId(cellFormId);
                if (cell == null || cell.Tag != "CELL") continue;
                return index.CellExcludedRefs(cellFormId);
            }
            return excluded;
        }

        /// <summary>
        /// Takes the combined-reference set from the winning CELL's plugin, with the same walk and
        /// fallback as GetRawCellExcludedRefs.
        /// </summary>
        public HashSet<uint> GetRawCellCombinedRefs(uint cellFormId)
        {
            var combined = new HashSet<uint>();
            if (cellFormId == 0) return combined;
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch { continue; }
                var cell = index.ByFormId(cellFormId);
                if (cell == null || cell.Tag != "CELL") continue;
                return index.CellCombinedRefs(cellFormId);
            }
            return combined;
        }

        /// <summary>
        /// Unlike GetRawNode, this collects references from every plugin, not just the winner. Each
        /// id is listed once in top-down order of its first sighting, and deleted copies are not
        /// filtered.
        /// </summary>
        public IReadOnlyList<uint> GetRawReferenceIdsByBaseObject(uint baseObjectId)
        {
            var result = new List<uint>();
            if (baseObjectId == 0) return result;
            var seen = new HashSet<uint>();
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByBaseObject(baseObjectId))
                {
                    if (seen.Add(node.FormId)) result.Add(node.FormId);
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the union of every plugin's children under the parent, optionally filtered by an
        /// exact, case-sensitive record tag; each id appears once, in top-down order.
        /// </summary>
        public IReadOnlyList<uint> GetRawChildFormIds(uint parentFormId, string? childTag = null)
        {
            var result = new List<uint>();
            if (parentFormId == 0) return result;
            var seen = new HashSet<uint>();
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.CellChildren(parentFormId))
                {
                    if (childTag != null && node.Tag != childTag) continue;
                    if (seen.Add(node.FormId)) result.Add(node.FormId);
                }
            }
            return result;
        }

        /// <summary>
        /// Scans every record of the tag in each plugin, top plugin first, and compares EditorIds
        /// case-insensitively; the first match wins. Empty editorId or tag returns 0 without
        /// scanning.
        /// </summary>
        public uint GetRawFormIdByEditorId(string editorId, string tag)
        {
            if (string.IsNullOrEmpty(editorId) || string.IsNullOrEmpty(tag)) return 0;
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType(tag))
                {
                    if (string.Equals(node.EditorId, editorId, StringComparison.OrdinalIgnoreCase))
                        return node.FormId;
                }
            }
            return 0;
        }

        /// <summary>
        /// Case-insensitive EditorId map built once by GetRawFormIdByEditorIdAnyType and kept for
        /// the life of the service.
        /// </summary>
        private volatile Dictionary<string, uint>? rawEditorIds;

        /// <summary>
        /// The FormID of the record of any type with this EditorId (case-insensitive), top plugin
        /// first; 0 when none. The map of all EditorIds is built on the first call.
        /// </summary>
        public uint GetRawFormIdByEditorIdAnyType(string editorId)
        {
            // Returns 0 before the cache exists, so FormIdByEditorId lookups made before
            // BuildRawEsmCache find nothing.
            if (string.IsNullOrEmpty(editorId) || rawEsmCache == null) return 0;
            var map = rawEditorIds;
            if (map == null)
            {
                map = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                // Plugins are walked top-down and AddEditorIds uses TryAdd, so the top-most plugin
                // keeps its FormID for a shared EditorId. Plugins that fail to load are logged and
                // left out of the map.
                for (int i = rawPlugins.Count - 1; i >= 0; --i)
                {
                    try { AddEditorIds(rawEsmCache.GetOrLoad(rawPlugins[i].Path).Roots, map); }
                    catch (Exception ex)
                    {
                        Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: editor id scan failed for {0}: {1}", rawPlugins[i].Name, ex.Message);
                    }
                }
                rawEditorIds = map;
            }
            return map.TryGetValue(editorId, out var formId) ? formId : 0;
        }

        /// <summary>
        /// Walks the whole record tree recursively. Group nodes contribute no EditorId of their own
        /// but their children are still visited, so records nested at any depth are included.
        /// </summary>
        private static void AddEditorIds(List<Server76.Logic.ESM.Raw.EsmNode> nodes, Dictionary<string, uint> map)
        {
            foreach (var node in nodes)
            {
                if (!node.IsGroup && !string.IsNullOrEmpty(node.EditorId))
                    map.TryAdd(node.EditorId, node.FormId);
                if (node.Children.Count > 0)
                    AddEditorIds(node.Children, map);
            }
        }

        // Returns every (FormId, EditorId) under the given tag whose editor id starts with the given prefix, top-plugin-first
        // (the first match per editor id wins, so a load-order winner shadows an older copy -- same resolution rule as
        // GetRawFormIdByEditorId).
        public IReadOnlyList<(uint FormId, string EditorId)> GetRawFormIdsByEditorIdPrefix(string prefix, string tag)
        {
            var result = new List<(uint FormId, string EditorId)>();
            // A null prefix returns nothing, while an empty prefix matches every EditorId of the
            // tag.
            if (prefix == null || string.IsNullOrEmpty(tag)) return result;
            var seenEditorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType(tag))
                {
                    if (node.EditorId != null
                        && node.EditorId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && seenEditorIds.Add(node.EditorId))
                        result.Add((node.FormId, node.EditorId));
                }
            }
            return result;
        }

        // Every REFR whose XLYR layer matches the given layer id.
        public IReadOnlyList<uint> GetRawReferenceIdsByLayer(uint layerId)
        {
            var result = new List<uint>();
            var seen = new HashSet<uint>();
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType("REFR"))
                {
                    var v = Server76.Logic.ESM.Raw.TESForm.Wrap(node)?.Field("XLYR");
                    if (v == null || v.Length < 4) continue;
                    if (BitConverter.ToUInt32(v, 0) != layerId) continue;
                    if (seen.Add(node.FormId)) result.Add(node.FormId);
                }
            }
            return result;
        }

        // Built over GetRawFormIdsByType("CELL"), winning plugin first.
        private void BuildCellIndex()
        {
            if (exteriorCellsByGrid != null) return;
            var exteriorMap = new Dictionary<(uint Worldspace, int X, int Y), List<Server76.Logic.ESM.Signatures.CELL>>();
            var byLocation  = new Dictionary<uint, Server76.Logic.ESM.Signatures.CELL>();
            foreach (uint id in GetRawFormIdsByType("CELL"))
            {
                var cell = GetRawTyped<Server76.Logic.ESM.Signatures.CELL>(id, "CELL");
                if (cell == null) continue;
                if (cell.ParentFormID != 0)
                {
                    var key = (cell.ParentFormID, cell.CellX, cell.CellY);
                    if (!exteriorMap.TryGetValue(key, out var list)) exteriorMap[key] = list = new();
                    list.Add(cell);
                }
                if (cell.Location != 0 && !byLocation.ContainsKey(cell.Location))
                    byLocation[cell.Location] = cell;   // first-wins, winning copy first
            }
            cellsByLocation = byLocation;
            exteriorCellsByGrid = exteriorMap;
        }

        public Server76.Logic.ESM.Signatures.CELL? GetExteriorCellAtGrid(int cellX, int cellY) =>
            GetExteriorCellAtGrid(AppalachiaWorldspace, cellX, cellY);

        /// <summary>
        /// Prefers the first cell at the grid that has a location, otherwise the first listed.
        /// Example: two records at (3, -2), the first without a location and the second with one →
        /// the second is returned. Returns null until BuildCellIndex has run.
        /// </summary>
        public Server76.Logic.ESM.Signatures.CELL? GetExteriorCellAtGrid(uint worldspaceId, int cellX, int cellY)
        {
            if (exteriorCellsByGrid == null || !exteriorCellsByGrid.TryGetValue((worldspaceId, cellX, cellY), out var list)) return null;
            return list.FirstOrDefault(c => c.Location != 0) ?? list.FirstOrDefault();
        }

        /// <summary>
        /// Null both when the location is unknown and before BuildCellIndex has run.
        /// </summary>
        public Server76.Logic.ESM.Signatures.CELL? GetCellByLocation(uint location) =>
            cellsByLocation != null && cellsByLocation.TryGetValue(location, out var c) ? c : null;

        // Every REFR in the load order whose XLRL points at the given location reference.
        public IReadOnlyList<uint> GetRawRefsByLocationReference(uint locationRef)
        {
            // Empty both for a zero id and before BuildLocationReferenceIndex has run.
            if (locationRef == 0 || refsByLocationReference == null) return Array.Empty<uint>();
            return refsByLocationReference.TryGetValue(locationRef, out var list) ? list : Array.Empty<uint>();
        }

        // One pass over every REFR, top plugin first: XLRL targets into refsByLocationReference, XRDO carriers into radioTransmitterRefs.
        private void BuildLocationReferenceIndex()
        {
            // Visits REFR records top plugin first. seenXrdo keeps each radio transmitter id once,
            // and a zero XLRL target is ignored. Plugins whose index fails are skipped without
            // logging.
            if (refsByLocationReference != null) return;
            var byXlrl = new Dictionary<uint, List<uint>>();
            var xrdo   = new List<uint>();
            var seenXrdo = new HashSet<uint>();
            for (int i = rawPlugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); } catch { continue; }
                foreach (var node in index.ByFormType("REFR"))
                {
                    var form = Server76.Logic.ESM.Raw.TESForm.Wrap(node);
                    var rd = form?.Field(SigXRDO);
                    if (rd != null && rd.Length >= 4 && seenXrdo.Add(node.FormId)) xrdo.Add(node.FormId);
                    var rl = form?.Field(SigXLRL);
                    if (rl == null || rl.Length < 4) continue;
                    uint target = BitConverter.ToUInt32(rl, 0);
                    if (target != 0)
                    {
                        if (!byXlrl.TryGetValue(target, out var list)) byXlrl[target] = list = new List<uint>();
                        list.Add(node.FormId);
                    }
                }
            }
            refsByLocationReference = byXlrl;
            radioTransmitterRefs = xrdo;
        }

        // Every REFR whose XRDO (radio data) subrecord is present.
        public IReadOnlyList<uint> GetRawRadioTransmitterIds() => radioTransmitterRefs ?? (IReadOnlyList<uint>)Array.Empty<uint>();

        private Dictionary<uint, RefLocationInfo>? refLocationInfo;
        /// <summary>
        /// Holds, per reference, the LCTN that lists it and the ref types declared for it.
        /// </summary>
        private sealed class RefLocationInfo
        {
            public uint Location;                    // LCTN whose entries first named this ref (top plugin first)
            public List<uint>? RefTypes;             // ref types that LCTN declares for this ref
        }

        // Every LCTN, top plugin first: ACSR/LCSR entries are 16 bytes (ref at +4, ref type at +0),
        // ACPR/LCPR entries are 12 bytes (ref at +0, no ref type).
        private void BuildRefLocationIndex()
        {
            if (refLocationInfo != null) return;
            var byRef = new Dictionary<uint, RefLocationInfo>();
            for (int i = rawPlugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", rawPlugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType("LCTN"))
                {
                    int stride;
                    int refOffset;
                    bool hasRefTypes;
                    foreach (var field in node.Fields())
                    {
                        if (field.Type == ACSR || field.Type == LCSR)
                        {
                            stride = 16;
                            refOffset = 4;
                            hasRefTypes = true;
                        }
                        else if (field.Type == ACPR || field.Type == LCPR)
                        {
                            stride = 12;
                            refOffset = 0;
                            hasRefTypes = false;
                        }
                        else continue;

                        var d = field.Data;
                        for (int off = 0; off + stride <= d.Length; off += stride)
                        {
                            uint refId = BitConverter.ToUInt32(d, off + refOffset);
                            // Only ACSR/LCSR entries carry a ref type, read from the start of the
                            // entry; zero and repeated types are not added.
                            if (refId == 0) continue;
                            if (!byRef.TryGetValue(refId, out var info))
                                byRef[refId] = info = new RefLocationInfo { Location = node.FormId, RefTypes = new() };
                            if (hasRefTypes)
                            {
                                uint refType = BitConverter.ToUInt32(d, off);
                                if (refType != 0 && !info.RefTypes.Contains(refType)) info.RefTypes.Add(refType);
                            }
                        }
                    }
                }
            }
            // Sorting gives GetRefLocationRefTypes a stable order for the LCTN-declared types.
            foreach (var info in byRef.Values) info.RefTypes!.Sort();
            refLocationInfo = byRef;
        }

        // Resolution order: the reference's own XLCN, then the containing cell's location, then the LCTN that lists the reference.
        public uint ResolveLocationId(uint refFormId, uint cellFormId)
        {
            if (refFormId != 0)
            {
                var xlcn = Server76.Logic.ESM.Raw.TESForm.Wrap(GetRawNode(refFormId))?.Field(SigXLCN);
                if (xlcn != null && xlcn.Length >= 4)
                {
                    uint recordedLocation = BitConverter.ToUInt32(xlcn, 0);
                    if (recordedLocation != 0) return recordedLocation;
                }
            }
            if (cellFormId != 0)
            {
                var cell = GetRawTyped<Server76.Logic.ESM.Signatures.CELL>(cellFormId, "CELL");
                if (cell != null && cell.Location != 0) return cell.Location;
            }
            return refFormId != 0 && refLocationInfo != null && refLocationInfo.TryGetValue(refFormId, out var info) ? info.Location : 0;
        }

        // Union of the reference's own XLRT entries and the ref types its LCTN declares for it.
        public IReadOnlyList<uint> GetRefLocationRefTypes(uint refFormId)
        {
            if (refFormId == 0) return Array.Empty<uint>();
            List<uint>? fromLctn = refLocationInfo != null && refLocationInfo.TryGetValue(refFormId, out var info) ? info.RefTypes : null;
            var refNode = GetRawNode(refFormId);
            var refForm = refNode != null ? Server76.Logic.ESM.Raw.TESForm.Wrap(refNode) : null;
            List<uint>? ownXlrt = null;
            if (refForm != null)
            {
                foreach (var v in refForm.AllFields("XLRT"))
                {
                    if (v.Length < 4) continue;
                    (ownXlrt ??= new List<uint>()).Add(BitConverter.ToUInt32(v, 0));
                }
            }
            if (ownXlrt == null) return (IReadOnlyList<uint>?)fromLctn ?? Array.Empty<uint>();
            if (fromLctn == null) return ownXlrt;
            foreach (uint v in fromLctn)
                if (!ownXlrt.Contains(v)) ownXlrt.Add(v);
            return ownXlrt;
        }

        /// <summary>
        /// Returns the stored list itself, or an empty array for unknown grids and before
        /// PreloadPersistentRefs has run.
        /// </summary>
        public IReadOnlyList<Server76.Logic.ESM.Signatures.REFR> GetPersistentRefsAtGrid(int x, int y)
        {
            if (persistentRefsByGrid == null || !persistentRefsByGrid.TryGetValue((x, y), out var list))
                return Array.Empty<Server76.Logic.ESM.Signatures.REFR>();
            return list;
        }

        // Groups the persistent worldspace cell's references by their grid, across every plugin.
        public void PreloadPersistentRefs()
        {
            if (persistentRefsByGrid != null) return;
            var byGrid = new Dictionary<(int X, int Y), List<Server76.Logic.ESM.Signatures.REFR>>();
            foreach (var child in GetRawCellChildrenMerged(AppalachiaPersistentCell))
            {
                if (child.Deleted) continue;
                Server76.Logic.ESM.Signatures.REFR? refr = child.RecordTag == "ACHR"
                    ? GetRawTyped<Server76.Logic.ESM.Signatures.ACHR>(child.FormId, "ACHR")
                    : GetRawTyped<Server76.Logic.ESM.Signatures.REFR>(child.FormId, child.RecordTag);
                if (refr == null) continue;
                var key = (refr.CellX, refr.CellY);
                if (!byGrid.TryGetValue(key, out var list)) byGrid[key] = list = new();
                list.Add(refr);
            }
            persistentRefsByGrid = byGrid;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info, "Preloaded {0} persistent worldspace refs across {1} grids",
                byGrid.Values.Sum(l => l.Count), byGrid.Count);
        }

        // NVNM: worldspace at +8; exterior meshes carry grid Y/X at +12/+14, interior meshes the parent cell at +12.
        private void BuildNavmIndex()
        {
            if (navmByInteriorParent != null) return;
            var byParent = new Dictionary<uint, List<uint>>();
            var byGrid = new Dictionary<(uint Worldspace, int X, int Y), List<uint>>();
            for (int i = rawPlugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); } catch { continue; }
                foreach (var node in index.ByFormType("NAVM"))
                {
                    var nvnm = Server76.Logic.ESM.Raw.TESForm.Wrap(node)?.Field(SigNVNM);
                    if (nvnm == null || nvnm.Length < 16) continue;
                    uint worldspace = BitConverter.ToUInt32(nvnm, 8);
                    if (worldspace > 0)
                    {
                        int gridY = BitConverter.ToInt16(nvnm, 12);
                        int gridX = BitConverter.ToInt16(nvnm, 14);
                        AddToBucket(byGrid, (worldspace, gridX, gridY), node.FormId);
                    }
                    else
                    {
                        AddToBucket(byParent, node.ParentObjectFormId, node.FormId);
                        uint parentCell = BitConverter.ToUInt32(nvnm, 12);
                        if (parentCell != 0 && parentCell != node.ParentObjectFormId)
                            AddToBucket(byParent, parentCell, node.FormId);
                    }
                }
            }
            navmByGrid = byGrid;
            navmByInteriorParent = byParent;
        }

        /// <summary>
        /// The key is the interior parent cell id recorded by BuildNavmIndex; the result is empty
        /// before that index is built.
        /// </summary>
        public IReadOnlyList<uint> GetInteriorNavmeshIds(uint locationId)
        {
            if (navmByInteriorParent == null || !navmByInteriorParent.TryGetValue(locationId, out var list))
                return Array.Empty<uint>();
            return list;
        }

        /// <summary>
        /// Exterior navmeshes are filed under the NVNM worldspace and grid; the result is empty
        /// before the index is built.
        /// </summary>
        public IReadOnlyList<uint> GetExteriorNavmeshIds(uint worldId, int cellX, int cellY)
        {
            if (navmByGrid == null || !navmByGrid.TryGetValue((worldId, cellX, cellY), out var list))
                return Array.Empty<uint>();
            return list;
        }

        // Every form id of the given tag, top plugin first, each id once.
        public IReadOnlyList<uint> GetRawFormIdsByType(string tag)
        {
            var result = new List<uint>();
            if (string.IsNullOrEmpty(tag)) return result;
            var seen = new HashSet<uint>();
            for (int i = rawPlugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", rawPlugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType(tag))
                {
                    if (seen.Add(node.FormId)) result.Add(node.FormId);
                }
            }
            return result;
        }

        // Every form id of the given tag in load order: masters first, then the other plugins, each id once.
        public IReadOnlyList<uint> GetRawFormIdsByTypeLoadOrder(string tag)
        {
            var result = new List<uint>();
            if (string.IsNullOrEmpty(tag) || rawPlugins == null) return result;
            var seen = new HashSet<uint>();
            foreach (var plugin in rawPlugins.Where(p => p.IsMaster).Concat(rawPlugins.Where(p => !p.IsMaster)))
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugin.Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugin.Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByFormType(tag))
                {
                    if (seen.Add(node.FormId)) result.Add(node.FormId);
                }
            }
            return result;
        }

        /// <summary>
        /// A lazy iterator that reads the load order only when enumerated and yields a copy from
        /// every plugin that has one. The same reference can therefore be yielded more than once,
        /// and only nodes that wrap as TESObjectREFR are returned.
        /// </summary>
        public IEnumerable<Server76.Logic.ESM.Raw.TESObjectREFR> GetRawRefsLinkingTo(uint targetRefId)
        {
            if (targetRefId == 0) yield break;
            for (int i = rawPlugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(rawPlugins[i].Path); }
                catch { continue; }
                foreach (var node in index.ByLinkedRefTarget(targetRefId))
                {
                    if (Server76.Logic.ESM.Raw.TESForm.Wrap(node) is Server76.Logic.ESM.Raw.TESObjectREFR refr)
                        yield return refr;
                }
            }
        }

        /// <summary>
        /// A lazy iterator like GetRawRefsLinkingTo, but keyed by base object; index failures are
        /// logged and skipped.
        /// </summary>
        public IEnumerable<Server76.Logic.ESM.Raw.TESObjectREFR> GetRawReferencesByBase(uint baseFormId)
        {
            if (baseFormId == 0) yield break;
            var plugins = rawPlugins;
            for (int i = plugins.Count - 1; i >= 0; --i)
            {
                Server76.Logic.ESM.Raw.EsmIndex index;
                try { index = rawEsmCache.GetIndex(plugins[i].Path); }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw index build failed for {0}: {1}", plugins[i].Name, ex.Message);
                    continue;
                }
                foreach (var node in index.ByBaseObject(baseFormId))
                {
                    if (Server76.Logic.ESM.Raw.TESForm.Wrap(node) is Server76.Logic.ESM.Raw.TESObjectREFR refr)
                        yield return refr;
                }
            }
        }

        /// <summary>
        /// FULL is preferred; SHRT is used only when FULL is missing or resolves to blank.
        /// </summary>
        public string? GetRawName(uint formId)
        {
            var form = GetRawForm(formId);
            if (form == null) return null;
            return ResolveNameField(form, "FULL") ?? ResolveNameField(form, "SHRT");
        }

        /// <summary>
        /// The last occurrence of the field wins. A 4-byte value is taken as a localized string id
        /// and passed to EsmLocalization. Any other length is read as UTF-8 up to the first NUL. A
        /// blank result becomes null, which lets GetRawName fall through to SHRT.
        /// </summary>
        private static string? ResolveNameField(Server76.Logic.ESM.Raw.TESForm form, string sig)
        {
            byte[]? value = null;
            foreach (byte[] data in form.AllFields(sig))
                value = data;
            if (value == null) return null;
            if (value.Length == 4)
            {
                string resolved = Server76.Logic.ESM.Raw.EsmLocalization.Resolve(BitConverter.ToUInt32(value, 0));
                return string.IsNullOrWhiteSpace(resolved) ? null : resolved;
            }
            int nul = Array.IndexOf(value, (byte)0);
            string text = Encoding.UTF8.GetString(value, 0, nul < 0 ? value.Length : nul);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// True once BuildRawEsmCache has published the cache, which is the precondition for the
        /// raw lookups.
        /// </summary>
        public bool RawEsmReady => rawEsmCache != null;

        /// <summary>
        /// WarmCache must come first because every builder reads rawPlugins and rawEsmCache.
        /// BuildRawBa2 must precede BuildBehaviorEventIndex and BuildNifAssetIndex: both read the
        /// archive list, and a table built from an empty list would be kept as final.
        /// </summary>
        public void WarmRawEsm()
        {
            WarmCache();
            BuildWorldWaterCache();
            BuildCellIndex();
            BuildNavmIndex();
            BuildLocationReferenceIndex();
            BuildRefLocationIndex();
            BuildQuestDialogueIndex();
            // Built here without voiceGreetingLock; GetRawGreetingInfosByVoiceType uses the lock
            // for its own lazy build.
            _voiceGreetingIndex ??= BuildVoiceGreetingIndex();
            PreloadPersistentRefs();
            BuildBaseObjectIndexes();
            // preheat the BA2 + NIF-index machinery for model/behavior resolution
            BuildRawBa2();
            BuildBehaviorEventIndex();
            BuildNifAssetIndex();
        }

        /// <summary>
        /// Creates the cache first, so BuildLocalization and the resolver hook find the plugins
        /// ready.
        /// </summary>
        public void WarmCache() { BuildRawEsmCache(); BuildLocalization(); }

        /// <summary>
        /// Runs bottom-up over every plugin. A plugin whose index fails is skipped silently, so its
        /// base-object lookups are built later on first use.
        /// </summary>
        private void BuildBaseObjectIndexes()
        {
            var cache = rawEsmCache;
            var plugins = rawPlugins;
            if (cache == null || plugins == null) return;
            foreach (var plugin in plugins)
            {
                // A lookup per plugin forces its base-object index to be built now.
                try { _ = cache.GetIndex(plugin.Path).ByBaseObject(0); } catch { }
            }
        }

        // Typed records parsed from the raw EsmCache, keyed by form id.
        private readonly ConcurrentDictionary<uint, Server76.Logic.ESM.ESMProcessor.TESForm> rawTypedCache = new();
        /// <summary>
        /// Form ids whose typed parse threw. They are never parsed again and stay listed when
        /// TrimRawTypedCache clears the parsed records.
        /// </summary>
        private readonly ConcurrentDictionary<uint, byte> rawTypedParseFailed = new();

        // Parses the winning raw record into the typed ESMProcessor form; returns null when the record is missing,
        // has another tag or fails to parse.
        public T? GetRawTyped<T>(uint formId, string expectedTag) where T : Server76.Logic.ESM.ESMProcessor.TESForm, new()
            => BuildRawTyped(typeof(T), formId, expectedTag) as T;

        // Non-generic seam for call sites that only hold a type token; the expected tag is the type name.
        public Server76.Logic.ESM.ESMProcessor.TESForm? GetRawTypedByType(System.Type type, uint formId)
            => BuildRawTyped(type, formId, type.Name);

        /// <summary>
        /// The cache is keyed by form id alone. A cached record is returned only when its Signature
        /// matches expectedTag; a request with another tag gets null without reparsing. The type
        /// must have a parameterless constructor for Activator, and the node's resource id is
        /// stored in Offset.
        /// </summary>
        private Server76.Logic.ESM.ESMProcessor.TESForm? BuildRawTyped(System.Type type, uint formId, string expectedTag)
        {
            if (formId == 0) return null;
            if (rawTypedCache.TryGetValue(formId, out var cached))
                return cached.Signature == expectedTag ? cached : null;
            if (rawTypedParseFailed.ContainsKey(formId)) return null;
            var node = GetRawNode(formId);
            if (node == null || node.Tag != expectedTag) return null;
            var instance = (Server76.Logic.ESM.ESMProcessor.TESForm)(System.Activator.CreateInstance(type)!);
            instance.Signature = node.Tag;
            instance.FormID = node.FormId;
            instance.FormVersion = node.FormVersion;
            instance.EditorId = node.EditorId;
            instance.FormFlags = (int)node.Flags;
            instance.Offset = node.ResourceId;
            instance.ParentFormID = node.ParentObjectFormId;
            // Load parses ByteData, so the data and its length must be set before the call.
            var bytes = node.GetData();
            instance.Length = (uint)bytes.Length;
            instance.ByteData = bytes;
            try
            {
                instance.Load();
            }
            catch (Exception ex)
            {
                rawTypedParseFailed.TryAdd(formId, 0);
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: raw typed parse failed for {0:X8} ({1}); using DB fallback: {2}", formId, expectedTag, ex.Message);
                return null;
            }
            // Resolve the NPC's display strings from the raw record after Load().
            if (instance is Server76.Logic.ESM.Signatures.NPC_ npc)
            {
                var raw = Server76.Logic.ESM.Raw.TESForm.Wrap(node);
                npc.Name = ResolveNameField(raw, "FULL") ?? npc.Name;
                npc.Shortname = ResolveNameField(raw, "SHRT") ?? npc.Shortname;
            }
            // Record the tag of the referenced base object for placed references other than ACHR.
            if (instance is Server76.Logic.ESM.Signatures.REFR refr && instance.Signature != "ACHR" && refr.Reference != 0)
            {
                refr.ReferenceSignature = GetRawNode(refr.Reference)?.Tag;
            }
            // Once 150 000 records are cached, the whole cache is cleared before the new record is
            // added.
            if (rawTypedCache.Count >= RawTypedCacheLimit)
                TrimRawTypedCache();
            rawTypedCache.TryAdd(formId, instance);
            return instance;
        }

        private const int RawTypedCacheLimit = 150_000;
        private int rawTypedCacheGeneration;

        /// <summary>
        /// The generation counter increments on every call and only labels the log line. The count
        /// is checked again so a caller arriving just after another thread's clear does not clear a
        /// second time.
        /// </summary>
        private void TrimRawTypedCache()
        {
            // Cheap trim: clear the whole cache once it is full.
            int generation = Interlocked.Increment(ref rawTypedCacheGeneration);
            if (rawTypedCache.Count < RawTypedCacheLimit) return;
            rawTypedCache.Clear();
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: parsed-record cache hit {0} entries; cleared (generation {1}).", RawTypedCacheLimit, generation);
        }

        public Server76.Logic.ESM.Signatures.NPC_? GetRawNpc(uint formId)
            => GetRawTyped<Server76.Logic.ESM.Signatures.NPC_>(formId, "NPC_");

        public Server76.Logic.ESM.Signatures.LVLN? GetRawLvln(uint formId)
            => GetRawTyped<Server76.Logic.ESM.Signatures.LVLN>(formId, "LVLN");

        // Follows NPC_ default templates and the first entry of leveled NPC lists until the field is non-zero.
        // Cycle-guarded; depth-capped against a malformed self-referential chain.
        public uint ResolveNpcFieldThroughTemplates(uint npcFormId, System.Func<Server76.Logic.ESM.Signatures.NPC_, uint> field)
        {
            var visited = new System.Collections.Generic.HashSet<uint>();
            uint current = npcFormId;
            for (int depth = 0; depth < 16 && current != 0 && visited.Add(current); depth++)
            {
                if (GetRawNpc(current) is { } npc)
                {
                    var fieldValue = field(npc);
                    if (fieldValue != 0) return fieldValue;
                    current = npc.Defaulttemplate;
                    continue;
                }
                if (GetRawLvln(current) is { } lvln)
                {
                    var first = lvln.Levelednpclistentries?.FirstOrDefault();
                    if (first == null) return 0;
                    current = first.Reference != 0 ? first.Reference : first.Basedata.Reference;
                    continue;
                }
                return 0;
            }
            return 0;
        }

        // KWDA keyword form ids of the winning record.
        public List<uint> GetRawKeywords(uint formId)
        {
            var result = new List<uint>();
            if (formId == 0) return result;
            var node = GetRawNode(formId);
            if (node == null) return result;
            foreach (var field in node.Fields())
            {
                if (field.Tag != "KWDA") continue;
                for (int i = 0; i + 4 <= field.Data.Length; i += 4)
                    result.Add(BitConverter.ToUInt32(field.Data, i));
            }
            return result;
        }

        /// <summary>
        /// Getters that make sure the archives, and for the NIF index also the asset index, are
        /// loaded before returning the shared instances.
        /// </summary>
        public Server76.Logic.ESM.BA2Importer SharedArchives { get { BuildRawBa2(); return ba2; } }
        public Server76.Logic.ESM.Raw.NifAssetIndex SharedNifAssetIndex { get { BuildRawBa2(); BuildNifAssetIndex(); return rawNifAssetIndex!; } }
        public static string? SharedArchiveDirectory => GetRawDataDirectory();

        /// <summary>
        /// Returns null for a missing IDLE, a record with another tag, or a failed parse.
        /// </summary>
        public string? GetRawIdleBehaviorGraph(uint idleFormId)
        {
            if (idleFormId == 0) return null;
            return GetRawTyped<Server76.Logic.ESM.Signatures.IDLE>(idleFormId, "IDLE")?.Behaviorgraph;
        }

        // Follows a project .hkx to its character file and from there to the behavior graph, relative to the project's folder.
        public string? GetRawRootBehaviorGraph(string projectHkxPath)
        {
            if (string.IsNullOrWhiteSpace(projectHkxPath) || !projectHkxPath.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase))
                return null;
            return rawRootGraphCache.GetOrAdd(projectHkxPath, path =>
            {
                try
                {
                    string directory = Path.GetDirectoryName(path.Replace('/', '\\')) ?? "";
                    var project = Server76.Logic.ESM.HkxBehaviorGraphLoader.LoadAndAnalyze(path, null, ba2);
                    if (!project.Found) return null;
                    string? character = project.BehaviorStrings.FirstOrDefault(s => s.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase));
                    if (character == null) return null;
                    var characterInfo = Server76.Logic.ESM.HkxBehaviorGraphLoader.LoadAndAnalyze(Path.Combine(directory, character), null, ba2);
                    if (!characterInfo.Found) return null;
                    string? behavior = characterInfo.BehaviorStrings.FirstOrDefault(s =>
                        s.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase) && s.Contains("behavior", StringComparison.OrdinalIgnoreCase));
                    if (behavior == null) return null;
                    return Path.Combine(directory, behavior);
                }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "root-graph resolve failed for {0}: {1}", path, ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// The placed reference's form id is preferred; the entity id is used only when
        /// ReferenceFormID is 0.
        /// </summary>
        public bool TryGetObjectAnimationDuration(Server76.Logic.World.Classes.TesObject obj, string? sequenceName, out float duration)
        {
            duration = 0f;
            if (obj == null) return false;
            uint formId = obj.ReferenceFormID != 0 ? obj.ReferenceFormID : obj.EntityId;
            return TryGetRawObjectAnimationDuration(formId, sequenceName, out duration);
        }

        /// <summary>
        /// A reference is redirected to its base object before the model paths are read. The
        /// sequence names of the first NIF that has any NiControllerSequence block are returned. An
        /// entry is null when its string index is out of range. Models that fail to load or parse
        /// are skipped.
        /// </summary>
        public IReadOnlyList<string> GetRawObjectAnimationSequences(uint formId)
        {
            var form = formId == 0 ? null : GetRawForm(formId);
            if (form is Server76.Logic.ESM.Raw.TESObjectREFR refr && refr.BaseObjectFormId != 0)
                form = GetRawForm(refr.BaseObjectFormId);
            if (form == null) return Array.Empty<string>();
            foreach (string modelPath in GetRawNifModelPaths(form))
            {
                byte[]? data = LoadRawNif(modelPath);
                if (data == null) continue;
                try
                {
                    var nif = Server76.Logic.ESM.Raw.NifFile.Parse(data);
                    var sequences = nif.Blocks.Where(b => b.Type == "NiControllerSequence")
                        .Select(b => ReadNifStringIndex(data, nif, b.Offset)).ToList();
                    if (sequences.Count > 0) return sequences!;
                }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "NIF sequence list parse failed for {0}: {1}", modelPath, ex.Message);
                }
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// A reference is redirected to its base object before the model paths are read. The first
        /// model that yields a positive duration decides; parse failures are logged and the next
        /// model is tried.
        /// </summary>
        public bool TryGetRawObjectAnimationDuration(uint formId, string? sequenceName, out float duration)
        {
            duration = 0f;
            if (formId == 0) return false;
            var form = GetRawForm(formId);
            if (form is Server76.Logic.ESM.Raw.TESObjectREFR refr && refr.BaseObjectFormId != 0)
                form = GetRawForm(refr.BaseObjectFormId);
            if (form == null) return false;
            foreach (string modelPath in GetRawNifModelPaths(form))
            {
                byte[]? data = LoadRawNif(modelPath);
                if (data == null) continue;
                try
                {
                    if (TryGetNifAnimationDuration(data, sequenceName, out duration))
                        return true;
                }
                catch (Exception ex)
                {
                    Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "NIF animation duration parse failed for {0}: {1}", modelPath, ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Yields MODL and MOD2 to MOD5 paths in field order. Only .nif paths are kept, converted
        /// to backslashes with any leading backslash removed.
        /// </summary>
        private IEnumerable<string> GetRawNifModelPaths(Server76.Logic.ESM.Raw.TESForm form)
        {
            foreach (var field in form.Fields())
            {
                if (field.Tag is not ("MODL" or "MOD2" or "MOD3" or "MOD4" or "MOD5")) continue;
                string? path = ReadRawZString(field.Data);
                if (!string.IsNullOrWhiteSpace(path) && path.EndsWith(".nif", StringComparison.OrdinalIgnoreCase))
                    yield return path.Replace('/', '\\').TrimStart('\\');
            }
        }

        /// <summary>
        /// The archives are loaded first, so the loader can search them as well as the data
        /// directory.
        /// </summary>
        public byte[]? LoadScriptPex(string scriptName)
        {
            if (string.IsNullOrWhiteSpace(scriptName)) return null;
            BuildRawBa2();
            return Server76.Logic.ESM.Raw.PexScriptLoader.Load(scriptName, GetRawDataDirectory(), ba2);
        }

        /// <summary>
        /// A loose file in the data directory takes precedence over an archived copy. Archived
        /// models are reachable only after BuildNifAssetIndex has run.
        /// </summary>
        private byte[]? LoadRawNif(string modelPath)
        {
            string? dataDir = GetRawDataDirectory();
            if (string.IsNullOrWhiteSpace(modelPath)) return null;
            string loose = Path.Combine(dataDir!, modelPath);
            if (File.Exists(loose)) return File.ReadAllBytes(loose);
            if (rawNifAssetIndex == null) return null;
            return Server76.Logic.ESM.Raw.NifAssetLoader.Load(modelPath, dataDir!, ba2, rawNifAssetIndex);
        }

        /// <summary>
        /// An empty archive list means the archives are not loaded yet; the lock and the second
        /// check keep two threads from both calling Start. If Start finds no archives, later calls
        /// will try again.
        /// </summary>
        private void BuildRawBa2()
        {
            if (ba2.GetBA2List().Count > 0) return;
            lock (ba2BuildLock) { if (ba2.GetBA2List().Count == 0) ba2.Start(GetRawDataDirectory()!, false); }
        }

        /// <summary>
        /// The asset index is built from whatever archives ba2 holds at that moment, so BuildRawBa2
        /// has to run first.
        /// </summary>
        private void BuildNifAssetIndex()
        {
            if (rawNifAssetIndex != null) return;
            lock (ba2BuildLock) { rawNifAssetIndex ??= Server76.Logic.ESM.Raw.NifAssetIndex.Create(ba2); }
        }
        /// <summary>
        /// For each sequence (or only those matching the name, case-insensitively), it takes the
        /// largest text-key time reachable from block references inside the sequence. Failing that,
        /// it scans NiTextKeyExtraData blocks up to the next sequence. found is a running maximum
        /// across the sequences visited. Without a name, the first positive value stops the search;
        /// with a name, every matching sequence is checked.
        /// </summary>
        private static bool TryGetNifAnimationDuration(byte[] data, string? sequenceName, out float duration)
        {
            duration = 0f;
            var nif = Server76.Logic.ESM.Raw.NifFile.Parse(data);
            bool needsName = !string.IsNullOrWhiteSpace(sequenceName);
            float found = 0f;
            foreach (var sequence in nif.Blocks.Where(b => b.Type == "NiControllerSequence"))
            {
                string? name = ReadNifStringIndex(data, nif, sequence.Offset);
                if (needsName && !string.Equals(name, sequenceName, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (int refIndex in FindNifBlockRefs(data, nif, sequence, "NiTextKeyExtraData"))
                    found = Math.Max(found, GetMaxNifTextKeyTime(data, nif.Blocks[refIndex]));
                if (found <= 0)
                {
                    // For the last sequence there is no next one, so DefaultIfEmpty gives
                    // int.MaxValue and every later block is in range.
                    int nextSequence = nif.Blocks.Where(b => b.Index > sequence.Index && b.Type == "NiControllerSequence")
                        .Select(b => b.Index).DefaultIfEmpty(int.MaxValue).Min();
                    foreach (var textKey in nif.Blocks.Where(b => b.Index > sequence.Index && b.Index < nextSequence && b.Type == "NiTextKeyExtraData"))
                        found = Math.Max(found, GetMaxNifTextKeyTime(data, textKey));
                }
                if (!needsName && found > 0) break;
            }
            duration = found;
            return duration > 0f;
        }

        /// <summary>
        /// Reads every 4-byte-aligned int inside the block as a candidate reference and yields
        /// those that index a block of the target type. The checked cast throws when the block size
        /// exceeds int range; callers catch the exception.
        /// </summary>
        private static IEnumerable<int> FindNifBlockRefs(byte[] data, Server76.Logic.ESM.Raw.NifFile nif, Server76.Logic.ESM.Raw.NifBlockInfo block, string targetType)
        {
            int start = block.Offset;
            int end = Math.Min(data.Length, block.Offset + checked((int)block.Size));
            for (int pos = start; pos + 4 <= end; pos += 4)
            {
                int refIndex = BitConverter.ToInt32(data, pos);
                if (refIndex >= 0 && refIndex < nif.Blocks.Count && nif.Blocks[refIndex].Type == targetType)
                    yield return refIndex;
            }
        }

        /// <summary>
        /// Reads every 4-byte value in the block as a float and keeps the largest finite one in [0,
        /// 3600). The result is 0 when none qualify.
        /// </summary>
        private static float GetMaxNifTextKeyTime(byte[] data, Server76.Logic.ESM.Raw.NifBlockInfo block)
        {
            int start = block.Offset;
            int end = Math.Min(data.Length, block.Offset + checked((int)block.Size));
            float max = 0f;
            for (int pos = start; pos + 4 <= end; pos += 4)
            {
                float t = BitConverter.ToSingle(data, pos);
                if (float.IsFinite(t) && t >= 0f && t < 3600f) max = Math.Max(max, t);
            }
            return max;
        }

        /// <summary>
        /// Reads the int at the block offset as an index into the file's string table; an offset or
        /// index out of range gives null.
        /// </summary>
        private static string? ReadNifStringIndex(byte[] data, Server76.Logic.ESM.Raw.NifFile nif, int offset)
        {
            if (offset < 0 || offset + 4 > data.Length) return null;
            int stringIndex = BitConverter.ToInt32(data, offset);
            return stringIndex >= 0 && stringIndex < nif.Strings.Count ? nif.Strings[stringIndex] : null;
        }
        /// <summary>
        /// Reads bytes up to the first NUL, or the whole array when there is none, as UTF-8; null
        /// or empty input returns null.
        /// </summary>
        private static string? ReadRawZString(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            int nul = Array.IndexOf(data, (byte)0);
            if (nul < 0) nul = data.Length;
            return Encoding.UTF8.GetString(data, 0, nul);
        }

        // Behaviour event ids by graph: the id of an event is its position in the graph's event-name list.
        public int GetRawBehaviorEventId(string? behaviorGraphPath, string eventName)
        {
            if (string.IsNullOrEmpty(behaviorGraphPath) || string.IsNullOrEmpty(eventName) || rawBehaviorEventIndex == null)
                return -1;
            return rawBehaviorEventIndex.TryGetValue(NormalizeBehaviorGraphPath(behaviorGraphPath), out var events)
                && events.TryGetValue(eventName, out int id) ? id : -1;
        }

        /// <summary>
        /// A linear reverse lookup: the first name whose id matches is returned.
        /// </summary>
        public string? GetRawBehaviorEventName(string? behaviorGraphPath, uint eventId)
        {
            // 1023 is the invalid event id
            if (string.IsNullOrEmpty(behaviorGraphPath) || eventId == 1023 || rawBehaviorEventIndex == null) return null;
            if (!rawBehaviorEventIndex.TryGetValue(NormalizeBehaviorGraphPath(behaviorGraphPath), out var events)) return null;
            foreach (var pair in events)
                if (pair.Value == eventId) return pair.Key;
            return null;
        }

        /// <summary>
        /// Searches every graph's table and returns up to max distinct names (case-insensitive)
        /// that use this id, in table iteration order.
        /// </summary>
        public IReadOnlyList<string> GetRawBehaviorEventNameCandidates(uint eventId, int max = 8)
        {
            if (eventId == 1023 || rawBehaviorEventIndex == null)
                return Array.Empty<string>();
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var table in rawBehaviorEventIndex.Values)
                foreach (var pair in table)
                {
                    if (pair.Value != eventId || !seen.Add(pair.Key))
                        continue;
                    names.Add(pair.Key);
                    if (names.Count >= max)
                        return names;
                }
            return names;
        }

        /// <summary>
        /// Reads every archived .hkx under a "\behaviors\" folder. Within one file, a repeated
        /// event name keeps its first index. When two archives hold the same normalized path, the
        /// later table replaces the earlier. Files that fail to parse are logged and skipped.
        /// </summary>
        private void BuildBehaviorEventIndex()
        {
            if (rawBehaviorEventIndex != null) return;
            var index = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in ba2.GetBA2List().SelectMany(archive => archive.Files)
                .Where(f => f.FullPath != null && f.FullPath.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase)
                    && f.FullPath.Replace('/', '\\').Contains("\\behaviors\\", StringComparison.OrdinalIgnoreCase)))
            {
                List<string>? names;
                try { names = Server76.Logic.ESM.Raw.HkxTagfile.ReadBehaviorEventNames(file.GetDataStream().ToArray()); }
                catch (Exception ex) { Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "hkx behaviour parse failed for {0}: {1}", file.FullPath, ex.Message); continue; }
                if (names == null || names.Count == 0) continue;
                var events = new Dictionary<string, int>(names.Count, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Count; i++)
                    events.TryAdd(names[i], i);
                index[NormalizeBehaviorGraphPath(file.FullPath)] = events;
            }
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Info, "Loaded raw behaviour-event tables for {0} graphs", index.Count);
            rawBehaviorEventIndex = index;
        }
        /// <summary>
        /// Converts to backslashes, trims, lowercases and drops a leading "meshes\". Example:
        /// "/Meshes/Actors/X/Behaviors/Y.hkx" becomes "actors\x\behaviors\y.hkx", so archive paths
        /// and record paths compare equal.
        /// </summary>
        private static string NormalizeBehaviorGraphPath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string normalized = path.Replace('/', '\\').Trim().TrimStart('\\').ToLowerInvariant();
            return normalized.StartsWith("meshes\\", StringComparison.Ordinal)
                ? normalized["meshes\\".Length..] : normalized;
        }
        /// <summary>
        /// Only WEAP and ARMO records have object templates here; any other tag returns an empty
        /// list. Each template entry adds one row per include, with that entry's level range,
        /// default flag and keywords.
        /// </summary>
        public List<Server76.Logic.ESM.Models.OMODIncludes> GetRawOmodIncludes(uint baseFormId)
        {
            var result = new List<Server76.Logic.ESM.Models.OMODIncludes>();
            var node = GetRawNode(baseFormId);
            if (node == null) return result;
            Server76.Logic.ESM.Signatures.WEAP? weapon = node.Tag == "WEAP" ? GetRawTyped<Server76.Logic.ESM.Signatures.WEAP>(baseFormId, "WEAP") : null;
            Server76.Logic.ESM.Signatures.ARMO? armor = node.Tag == "ARMO" ? GetRawTyped<Server76.Logic.ESM.Signatures.ARMO>(baseFormId, "ARMO") : null;
            var objectTemplate = weapon?.Objecttemplate ?? armor?.Objecttemplate;
            if (objectTemplate == null) return result;
            foreach (var obte in objectTemplate)
            {
                var item = obte.Objectmodtemplateitem;
                if (item?.Includes == null) continue;
                foreach (var include in item.Includes)
                {
                    result.Add(new Server76.Logic.ESM.Models.OMODIncludes {
                        FormID = baseFormId, ModFormID = include.Mod, Optional = include.Optional, Dontuseall = include.Dontuseall,
                        MinLevel = item.Levelmin, MaxLevel = item.Levelmax, AttachPointIndex = include.Attachpointindex,
                        Default = item.Default, Keywords = item.Keywords, Name = obte.Name });
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps the winning node, or returns null when no plugin holds the form.
        /// </summary>
        public Server76.Logic.ESM.Raw.TESForm? GetRawForm(uint formId)
        {
            var node = GetRawNode(formId);
            return node == null ? null : Server76.Logic.ESM.Raw.TESForm.Wrap(node);
        }

        // Quest dialogue: DIAL QNAM names the owning quest, INFO records hang off their DIAL;
        // ALFA is the forced alias, CTDA function 72 (GetIsID) carries an actor-base form id.
        public IReadOnlyList<RawDialogueLine> GetRawQuestDialogue(uint questFormId)
        {
            // Empty until BuildQuestDialogueIndex has run.
            if (questFormId == 0 || _questDialogueIndex == null) return Array.Empty<RawDialogueLine>();
            return _questDialogueIndex.TryGetValue(questFormId, out var lines) ? lines : Array.Empty<RawDialogueLine>();
        }

        /// <summary>
        /// False for id 0, for INFOs without a quest-owned DIAL, and before the dialogue index is
        /// built.
        /// </summary>
        public bool TryGetInfoQuest(uint infoFormId, out uint questFormId)
        {
            questFormId = 0;
            return infoFormId != 0 && _infoQuestIndex != null && _infoQuestIndex.TryGetValue(infoFormId, out questFormId);
        }

        // Quest lines whose GetIsID conditions name the given actor base.
        public IReadOnlyList<(uint InfoFormId, RawDialogueLine Line)> GetRawQuestLinesByGetIsId(uint baseFormId)
        {
            // Returns the precomputed fan-out from BuildQuestDialogueIndex, or empty when it has
            // not run.
            if (baseFormId == 0 || _getIsIdLineIndex == null) return Array.Empty<(uint, RawDialogueLine)>();
            return _getIsIdLineIndex.TryGetValue(baseFormId, out var lines) ? lines : Array.Empty<(uint, RawDialogueLine)>();
        }

        private Dictionary<uint /*quest*/, List<RawDialogueLine>>? _questDialogueIndex;
        private Dictionary<uint /*info*/, uint /*quest*/>? _infoQuestIndex;
        private Dictionary<uint /*actor-base*/, List<(uint InfoFormId, RawDialogueLine Line)>>? _getIsIdLineIndex;
        /// <summary>
        /// CTDA function index values compared against the uint16 at byte 8 of each condition.
        /// </summary>
        private const ushort GetIsIdFunctionIndex = 72;
        private const ushort GetIsVoiceTypeFunctionIndex = 426;
        /// <summary>
        /// One quest-owned INFO: its DIAL topic, the INFO id, the forced alias and speaker, and the
        /// GetIsID parameter forms.
        /// </summary>
        public readonly struct RawDialogueLine
        {
            public readonly uint Topic, Info, Speaker;
            public readonly int ForcedAlias;          // ALFA: -1 when no forced alias
            public readonly uint[] GetIsIdForms;      // CTDA fn 72 (GetIsID) param form ids
            public RawDialogueLine(uint topic, uint info, int forcedAlias, uint speaker, uint[]? getIsIdForms = null)
            { Topic = topic; Info = info; ForcedAlias = forcedAlias; Speaker = speaker; GetIsIdForms = getIsIdForms ?? Array.Empty<uint>(); }
        }

        // DIAL (QNAM) + its INFOs (parent DIAL): ALFA forced alias, ANAM speaker, CTDA fn==72 (GetIsID).
        private void BuildQuestDialogueIndex()
        {
            if (_questDialogueIndex != null) return;
            // DIAL -> owning quest (QNAM).
            var dialQuest = new Dictionary<uint, uint>();
            var idx = new Dictionary<uint, List<RawDialogueLine>>();      // keyed by the owning quest
            var infoQuest = new Dictionary<uint, uint>();                 // every quest-owned INFO -> quest
            foreach (var plugin in rawPlugins)
            {
                Server76.Logic.ESM.Raw.EsmIndex e;
                try { e = rawEsmCache.GetIndex(plugin.Path); } catch { continue; }
                foreach (var dial in e.ByFormType("DIAL"))
                {
                    // A DIAL without QNAM, or with QNAM 0, is not quest-owned, so its INFOs are
                    // skipped.
                    uint q = ReadU32Field(dial, SigQNAM, 0);
                    if (q != 0) dialQuest[dial.FormId] = q;
                }
                foreach (var info in e.ByFormType("INFO"))
                {
                    uint dial = info.ParentObjectFormId;
                    if (dial == 0 || !dialQuest.TryGetValue(dial, out uint q)) continue;
                    int forced = -1; uint speaker = 0; List<uint>? getIsIdForms = null;
                    try
                    {
                        foreach (var f in info.Fields())
                        {
                            // ALFA is read as uint32 and cast to int; -1 stays when the field is
                            // missing or shorter than 4 bytes.
                            if (f.Type == SigALFA && f.Data.Length >= 4) forced = (int)BitConverter.ToUInt32(f.Data, 0);
                            else if (f.Type == SigANAM && f.Data.Length >= 4) speaker = BitConverter.ToUInt32(f.Data, 0);
                            // CTDA: function index uint16 at +8, first parameter at +12.
                            else if (f.Type == SigCTDA && f.Data.Length >= 16 &&
                                     BitConverter.ToUInt16(f.Data, 8) == GetIsIdFunctionIndex)
                            {
                                getIsIdForms ??= new();
                                getIsIdForms.Add(BitConverter.ToUInt32(f.Data, 12));
                            }
                        }
                    }
                    catch { }
                    if (!idx.TryGetValue(q, out var list)) idx[q] = list = new();
                    list.Add(new RawDialogueLine(dial, info.FormId, forced, speaker, getIsIdForms?.ToArray()));
                    infoQuest[info.FormId] = q;
                }
            }
            // fan out per GetIsID parameter form so per-NPC lookups are one dictionary hit; distinct per INFO
            var byIsId = new Dictionary<uint, List<(uint, RawDialogueLine)>>();
            foreach (var (q, lines) in idx)
                foreach (var l in lines)
                    if (l.GetIsIdForms.Length > 0)
                        foreach (uint f in l.GetIsIdForms.Distinct())
                        {
                            if (!byIsId.TryGetValue(f, out var bins))
                                byIsId[f] = bins = new();
                            bins.Add((l.Info, l));
                        }
            // All three maps are assigned together; the others are checked only when
            // _questDialogueIndex is non-null.
            _questDialogueIndex = idx; _infoQuestIndex = infoQuest; _getIsIdLineIndex = byIsId;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: built raw quest-dialogue index ({0} quests with dialogue, {1} INFO->quest entries)",
                idx.Count, infoQuest.Count);
        }
        private static readonly uint SigQNAM = Server76.Logic.ESM.Raw.TESForm.ToSig("QNAM"), SigALFA = Server76.Logic.ESM.Raw.TESForm.ToSig("ALFA"),
            SigANAM = Server76.Logic.ESM.Raw.TESForm.ToSig("ANAM"), SigCTDA = Server76.Logic.ESM.Raw.TESForm.ToSig("CTDA"),
            SigSNAM = Server76.Logic.ESM.Raw.TESForm.ToSig("SNAM"), SigLNAM = Server76.Logic.ESM.Raw.TESForm.ToSig("LNAM"),
            SubtypeHELO = Server76.Logic.ESM.Raw.TESForm.ToSig("HELO"), SubtypeGREE = Server76.Logic.ESM.Raw.TESForm.ToSig("GREE");
        private const uint SigXLCN = 0x4E434C58, SigXLRL = 0x4C524C58, SigXRDO = 0x4F445258;

        /// <summary>First value of the given subrecord as a uint, or the default when absent or short.</summary>
        private static uint ReadU32Field(Server76.Logic.ESM.Raw.EsmNode node, uint sig, uint dflt = 0)
        {
            // Only the first field with the signature is read; a short first field returns dflt
            // without looking further.
            try { foreach (var f in node.Fields()) if (f.Type == sig) return f.Data.Length >= 4 ? BitConverter.ToUInt32(f.Data, 0) : dflt; } catch { }
            return dflt;
        }

        // Greeting INFOs (DIAL subtype HELO or GREE) by voice type: the INFO's ANAM speaker or its
        // GetIsVoiceType condition parameter, with form lists expanded to their entries.
        public IReadOnlyList<uint> GetRawGreetingInfosByVoiceType(uint voiceType)
        {
            if (voiceType == 0) return Array.Empty<uint>();
            // Double-checked: the lock is taken only while the index is missing.
            if (_voiceGreetingIndex == null)
                lock (voiceGreetingLock)
                    _voiceGreetingIndex ??= BuildVoiceGreetingIndex();
            return _voiceGreetingIndex!.TryGetValue(voiceType, out var infos) ? infos : Array.Empty<uint>();
        }
        /// <summary>
        /// Greeting topics are DIALs whose SNAM subtype is HELO or GREE. For each of their INFOs,
        /// the ANAM speaker or the expanded GetIsVoiceType parameter gives the voice types it is
        /// filed under. INFOs with ALFA or a GetIsID condition are left out.
        /// </summary>
        private Dictionary<uint, List<uint>> BuildVoiceGreetingIndex()
        {
            // resolve CTDA param1 -> voice types: a FLST expands to its LNAM entries; any other form is itself a voice type.
            var indices = new List<Server76.Logic.ESM.Raw.EsmIndex>();
            foreach (var plugin in rawPlugins)
            { try { indices.Add(rawEsmCache.GetIndex(plugin.Path)); } catch { } }
            // Looks the parameter up top plugin first. A FLST yields its LNAM entries, which may
            // be none. Any other form, or an id no plugin holds, is used as the voice type itself.
            List<uint> ExpandVoiceParam(uint param)
            {
                for (int k = indices.Count - 1; k >= 0; k--)
                {
                    var n = indices[k].ByFormId(param);
                    if (n == null) continue;
                    if (n.Tag != "FLST") return new List<uint> { param };
                    var elements = new List<uint>();
                    try { foreach (var f in n.Fields()) if (f.Type == SigLNAM && f.Data.Length >= 4) elements.Add(BitConverter.ToUInt32(f.Data, 0)); } catch { }
                    return elements;
                }
                return new List<uint> { param };
            }

            // qualifying topics: DIAL with SNAM subtype HELO or GREE
            var topics = new HashSet<uint>();
            foreach (var e in indices)
                foreach (var dial in e.ByFormType("DIAL"))
                {
                    uint st = ReadU32Field(dial, SigSNAM);
                    if (st == SubtypeHELO || st == SubtypeGREE) topics.Add(dial.FormId);
                }
            var map = new Dictionary<uint, List<uint>>();
            foreach (var e in indices)
                foreach (var info in e.ByFormType("INFO"))
                {
                    if (!topics.Contains(info.ParentObjectFormId)) continue;
                    // qnam holds the ANAM value; alias is set by an ALFA field or a GetIsID
                    // condition.
                    uint qnam = 0, itemSpec = 0; bool alias = false;
                    try
                    {
                        foreach (var f in info.Fields())
                        {
                            if (f.Type == SigANAM && f.Data.Length >= 4) qnam = BitConverter.ToUInt32(f.Data, 0);
                            else if (f.Type == SigALFA) alias = true;
                            else if (f.Type == SigCTDA && f.Data.Length >= 16)
                            {
                                ushort fn = BitConverter.ToUInt16(f.Data, 8);
                                if (fn == GetIsIdFunctionIndex) alias = true;
                                else if (fn == GetIsVoiceTypeFunctionIndex) itemSpec = BitConverter.ToUInt32(f.Data, 12);
                            }
                        }
                    } catch { }
                    if (alias) continue;                     // alias- or actor-specific lines are not voice-type greetings
                    List<uint>? ids;
                    // ANAM takes precedence. Example: ANAM 0 with a GetIsVoiceType condition
                    // naming a FLST of two voice types files the INFO under both; with a non-zero
                    // ANAM, the condition is ignored.
                    if (qnam == 0) ids = itemSpec != 0 ? ExpandVoiceParam(itemSpec) : null;
                    else ids = new List<uint> { qnam };
                    if (ids == null) continue;
                    foreach (uint v in ids)
                    {
                        if (!map.TryGetValue(v, out var list)) map[v] = list = new();
                        // The INFO is filed once per voice type even when several plugins hold a
                        // copy.
                        if (!list.Contains(info.FormId)) list.Add(info.FormId);
                    }
                }
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Debug, "RawEsmReader: built voice-type greeting index ({0} voice types)", map.Count);
            return map;
        }

        /// <summary>
        /// Appends to the key's list and creates the list on first use; duplicates are kept.
        /// </summary>
        internal static void AddToBucket<TKey>(Dictionary<TKey, List<uint>> map, TKey key, uint formId) where TKey : notnull
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<uint>();
            list.Add(formId);
        }

        /// <summary>
        /// Closes every loaded archive before the base disposal runs.
        /// </summary>
        public override void Dispose()
        {
            foreach (var archive in ba2.GetBA2List())
                archive.Close();
            base.Dispose();
        }

        /// <summary>
        /// BaseTag is the base object's record tag when resolvable in the same plugin, else the
        /// child's own tag; RecordTag is always the child's own tag.
        /// </summary>
        public readonly record struct RawCellChild(uint FormId, uint BaseObject, string BaseTag, bool Deleted, bool Persistent, string RecordTag);
        #endregion
    }
}
