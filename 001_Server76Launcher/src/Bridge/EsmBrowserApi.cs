/*
 * Serves a tree browser over plugin record files to a JavaScript front end through a bridge host.
 * Load or Reload discovers plugins and resets all state; ExpandPlugin and ExpandNode parse lazily
 * and hand out integer node ids; Select, FieldDetail and the other entry points turn those ids
 * back into nodes and build text payloads. Every parse goes through EnsureLoaded. It drains the
 * byte-budgeted cache's evictions, drops the evicted plugins' FormID index entries and node ids,
 * and then indexes the newly loaded plugin by FormID. That shared index drives navigation,
 * reference labels, pointer flags and visual asset discovery, so results depend on which plugins
 * are resident.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge
{
    /// <summary>
    /// Browse backend: discovers plugins (master-first, pinned-master aware), lazily
    /// parses each plugin on demand, keeps a byte-budgeted cache of
    /// decompressed records that EVICTS whole plugins under memory pressure
    /// (evicted nodes' maps are dropped so their buffers are collectible), and serves
    /// tree nodes by integer IDs the JS tree round-trips.
    /// </summary>
    public class EsmBrowserApi : IBridgeApi, IBridgeApiLifecycle
    {
        public string Prefix => "esm";
        /// <summary>
        /// Assigned by the constructor, so it refers to the most recently constructed instance;
        /// nothing in this class clears it.
        /// </summary>
        internal static EsmBrowserApi Instance { get; private set; }

        /// <summary>
        /// Null until OnHostReady runs; every push goes through a null-conditional call, so status
        /// and eviction events are silently skipped before then.
        /// </summary>
        private BridgeHost _host;
        /// <summary>
        /// Guards the plugin maps, node id maps, FormID index, cache and history. Monitor locks are
        /// re-entrant, so the reference resolver installed in LoadFilesCore can take this lock
        /// again while locked code on the same thread calls into it.
        /// </summary>
        private readonly object _sync = new object();

        // Plugin list and lazily-parsed root lists.
        private sealed class PluginEntry
        {
            public string Key;             // "p0","p1"... stable JS handle
            public EsmPlugin Plugin;
            public readonly List<int> NodeIds = new List<int>(); // all materialized nodes, for invalidation
        }
        /// <summary>
        /// Kept in discovery order, which is also the order BuildNavigation searches and every
        /// whole-load scan (QueryRecords, ReferencesTo and the rest) walks plugins.
        /// </summary>
        private readonly List<PluginEntry> _plugins = new List<PluginEntry>();
        private readonly Dictionary<string, PluginEntry> _pluginsByKey = new Dictionary<string, PluginEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive so a node's SourcePath finds its entry even when the path casing
        /// differs from the discovered path.
        /// </summary>
        private readonly Dictionary<string, PluginEntry> _pluginsByPath = new Dictionary<string, PluginEntry>(StringComparer.OrdinalIgnoreCase);

        // Integer IDs the JS tree round-trips instead of EsmNode references.
        private readonly Dictionary<int, EsmNode> _nodeById = new Dictionary<int, EsmNode>();
        /// <summary>
        /// Reverse map so expanding the same node twice returns the same id instead of minting a
        /// new one.
        /// </summary>
        private readonly Dictionary<EsmNode, int> _idByNode = new Dictionary<EsmNode, int>();
        /// <summary>
        /// Never reset, not even by Reload, so an id the front end still holds from an earlier load
        /// cannot collide with a newly assigned one; the lookup simply misses.
        /// </summary>
        private int _nextNodeId = 1;

        // Global FormID -> record node index, built per plugin on first parse, so
        // `Search` and references can jump across files.
        private readonly Dictionary<uint, EsmNode> _formIndex = new Dictionary<uint, EsmNode>();
        /// <summary>
        /// Lists exactly the FormIDs a plugin added to _formIndex, so eviction removes only those.
        /// The presence of a key also marks the plugin as already indexed, which EnsureLoaded
        /// checks before indexing again.
        /// </summary>
        private readonly Dictionary<string, List<uint>> _formsByPath = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced with a fresh instance on every LoadFilesCore call, which discards all resident
        /// plugin data.
        /// </summary>
        private EsmCache _cache;
        /// <summary>
        /// Stays null until the background archive load finishes, and stays null if that load
        /// fails.
        /// </summary>
        private BA2Importer _ba2;
        private Func<uint, string> _stringResolver;
        /// <summary>
        /// Set before the background load starts and never cleared, so a failed load is not retried
        /// by later Load calls.
        /// </summary>
        private bool _ba2LoadStarted;
        /// <summary>
        /// Side channel between BuildFaceMorphAnnotations, which sets it for the record being
        /// shown, and FieldSummary's fallback preview, which reads it.
        /// </summary>
        private bool _currentLocalizedForSummary;
        /// <summary>
        /// Holds FormIDs rather than node ids, so history entries survive eviction and are
        /// re-resolved through BuildNavigation when revisited.
        /// </summary>
        private readonly List<uint> _recordHistory = new List<uint>();
        /// <summary>
        /// Points at the current entry in _recordHistory; -1 means the history is empty.
        /// </summary>
        private int _recordHistoryIndex = -1;

        /// <summary>
        /// Ordinal keys, so lookups are case-sensitive. Signatures missing from the table yield
        /// null from RecordTypeName, and callers then fall back to the raw four-character tag.
        /// </summary>
        private static readonly Dictionary<string, string> RecordTypeNames = new(StringComparer.Ordinal)
        {
            ["AACT"] = "Action",
            ["AAPD"] = "Aim Assist Pose Data",
            ["ACHR"] = "Placed NPC",
            ["ACTI"] = "Activator",
            ["ADDN"] = "Addon Node",
            ["AECH"] = "Audio Effect Chain",
            ["ALCH"] = "Ingestible",
            ["AMDL"] = "Aim Model",
            ["AMMO"] = "Ammunition",
            ["ANIO"] = "Animated Object",
            ["AORU"] = "Attraction Rule",
            ["ARMA"] = "Armor Addon",
            ["ARMO"] = "Armor",
            ["ARTO"] = "Art Object",
            ["ASPC"] = "Acoustic Space",
            ["ASTP"] = "Association Type",
            ["AUVF"] = "AUVF - Unknown",
            ["AVIF"] = "Actor Value Information",
            ["AVTR"] = "Avatar",
            ["BNDS"] = "Bendable Spline",
            ["BOOK"] = "Book",
            ["BPTD"] = "Body Part Data",
            ["CAMS"] = "Camera Shot",
            ["CELL"] = "Cell",
            ["CHAL"] = "Challenge",
            ["CLAS"] = "Class",
            ["CLFM"] = "Color",
            ["CLMT"] = "Climate",
            ["CMPO"] = "Component",
            ["CNCY"] = "Currency",
            ["CNDF"] = "Condition Form",
            ["COBJ"] = "Constructible Object",
            ["COEN"] = "Consumable Entitlement",
            ["COLL"] = "Collision Layer",
            ["CONT"] = "Container",
            ["CPRD"] = "Challenge Pass Reward Data",
            ["CPTH"] = "Camera Path",
            ["CSEN"] = "Crate Service Entitlement",
            ["CSTY"] = "Combat Style",
            ["CURV"] = "Curve Table",
            ["DEBR"] = "Debris",
            ["DFOB"] = "Default Object",
            ["DMGT"] = "Damage Type",
            ["DOBJ"] = "Default Object Manager",
            ["DOOR"] = "Door",
            ["ECAT"] = "Event Category",
            ["EFSH"] = "Effect Shader",
            ["EMOT"] = "Emote",
            ["ENCH"] = "Enchantment",
            ["ENTM"] = "Entitlement",
            ["EQUP"] = "Equip Type",
            ["EXPL"] = "Explosion",
            ["FACT"] = "Faction",
            ["FLOR"] = "Flora",
            ["FLST"] = "Form List",
            ["FSTP"] = "Footstep",
            ["FSTS"] = "Footstep Set",
            ["FURN"] = "Furniture",
            ["GCVR"] = "Ground Cover",
            ["GLOB"] = "Global",
            ["GMST"] = "Game Setting",
            ["GRAS"] = "Grass",
            ["HAZD"] = "Hazard",
            ["HDPT"] = "Head Part",
            ["IDLE"] = "Idle Animation",
            ["IDLM"] = "Idle Marker",
            ["IMAD"] = "Image Space Modifier",
            ["IMGS"] = "Image Space",
            ["INGR"] = "Ingredient",
            ["INNR"] = "Instance Naming Rules",
            ["IPCT"] = "Impact",
            ["IPDS"] = "Impact Data Set",
            ["KEYM"] = "Key",
            ["KSSM"] = "Sound Keyword Mapping",
            ["KYWD"] = "Keyword",
            ["LAYR"] = "Layer",
            ["LCRT"] = "Location Reference Type",
            ["LCTN"] = "Location",
            ["LENS"] = "Lens Flare",
            ["LGDI"] = "Legendary Item",
            ["LGTM"] = "Lighting Template",
            ["LIGH"] = "Light",
            ["LSCR"] = "Load Screen",
            ["LTEX"] = "Landscape Texture",
            ["LVLI"] = "Leveled Item",
            ["LVLN"] = "Leveled NPC",
            ["LVLP"] = "Leveled Pack-in",
            ["LVPC"] = "Leveled Pack-in Character",
            ["MATO"] = "Material Object",
            ["MATT"] = "Material Type",
            ["MDSP"] = "Material Swap",
            ["MESG"] = "Message",
            ["MGEF"] = "Magic Effect",
            ["MISC"] = "Misc. Item",
            ["MOVT"] = "Movement Type",
            ["MSCS"] = "Material Sequence",
            ["MSTT"] = "Moveable Static",
            ["MSWP"] = "Modular Swap",
            ["MUSC"] = "Music Type",
            ["MUST"] = "Music Track",
            ["NAVI"] = "Navigation",
            ["NOCM"] = "Navigation Obstacle",
            ["NOTE"] = "Note",
            ["NPC_"] = "Non-Player Character",
            ["OMOD"] = "Object Modification",
            ["OTFT"] = "Outfit",
            ["OVIS"] = "Object Visibility",
            ["PACH"] = "Power Armor Chassis",
            ["PACK"] = "Package",
            ["PCRD"] = "Package Record",
            ["PERK"] = "Perk",
            ["PKIN"] = "Pack-In",
            ["PMFT"] = "Photo Mode Feature",
            ["PPAK"] = "Power Armor Pack-In",
            ["PROJ"] = "Projectile",
            ["QUST"] = "Quest",
            ["RACE"] = "Race",
            ["REFR"] = "Placed Object",
            ["REGN"] = "Region",
            ["RELA"] = "Relationship",
            ["RESO"] = "Resource",
            ["REVB"] = "Reverb Parameters",
            ["RFCT"] = "Visual Effect",
            ["SCCO"] = "Scene Collection",
            ["SCOL"] = "Static Collection",
            ["SCSN"] = "Scene",
            ["SECH"] = "Sound Echo",
            ["SMBN"] = "Story Manager Branch Node",
            ["SMEN"] = "Story Manager Event Node",
            ["SMQN"] = "Story Manager Quest Node",
            ["SNCT"] = "Sound Category",
            ["SNDR"] = "Sound Descriptor",
            ["SOUN"] = "Sound",
            ["SOPM"] = "Sound Output Model",
            ["SPED"] = "SpeedTree Seed",
            ["SPEL"] = "Spell",
            ["SPGD"] = "Shader Particle Geometry",
            ["STAG"] = "Animation Sound Tag Set",
            ["STAT"] = "Static",
            ["STHD"] = "Snap Template",
            ["STMP"] = "System Template",
            ["STND"] = "Static Node",
            ["TACT"] = "Talking Activator",
            ["TERM"] = "Terminal",
            ["TES4"] = "Plugin Header",
            ["TRNS"] = "Transform",
            ["TXST"] = "Texture Set",
            ["UTIL"] = "Utility",
            ["VOLI"] = "Volumetric Lighting",
            ["VTYP"] = "Voice Type",
            ["WATR"] = "Water",
            ["WAVE"] = "Wave",
            ["WEAP"] = "Weapon",
            ["WSPR"] = "Workshop Recipe",
            ["WTHR"] = "Weather",
            ["ZOOM"] = "Zoom Data"
        };

        public EsmBrowserApi()
        {
            // The static Instance gives internal callers access to this object without a reference
            // being passed to them.
            Instance = this;
        }

        public void OnHostReady(BridgeHost host) => _host = host;
        /// <summary>
        /// Nothing needs releasing here: the cache and maps are plain managed objects, and the
        /// background archive task is not tracked.
        /// </summary>
        public void OnWindowClosing()
        {
        }

        // ------------------------------------------------------------- load

        internal string DataDirectory
        {
            get
            {
                // Resolution order: the explicit data directory setting, then the game directory's
                // "Data" subfolder, then the server data path. A null explicit setting falls
                // through, but an empty string does not.
                var d = Settings.Instance.DataDirectory;
                if (d == null && !string.IsNullOrEmpty(Settings.Instance.GameDirectory))
                    d = Path.Combine(Settings.Instance.GameDirectory, "Data");
                return d ?? Settings.Instance.ServerDataPath;
            }
        }

        internal BA2Importer Ba2 => _ba2;
        /// <summary>
        /// Falls back to the shared localization resolver until the background archive load has
        /// installed its own.
        /// </summary>
        internal Func<uint, string> StringResolver => _stringResolver ?? EsmLocalization.Resolver;

        internal bool TryGetRecordNode(int nodeId, out EsmNode node)
        {
            // Returns true for group nodes as well as records; callers that need a record must
            // check IsGroup themselves.
            lock (_sync) return _nodeById.TryGetValue(nodeId, out node) && node != null;
        }

        internal TESForm LookupForm(uint id)
        {
            // Only plugins already parsed and still resident are in _formIndex, so this returns
            // null for forms in unparsed or evicted plugins.
            lock (_sync) return _formIndex.TryGetValue(id, out var node) ? TESForm.Wrap(node) : null;
        }

        internal string LookupFormName(uint id)
        {
            // Looks for a display name on the indexed record: FULL first, then SHRT, then SNAM,
            // but SNAM only for CNCY records. The first tag that yields non-blank text wins.
            lock (_sync)
            {
                if (!_formIndex.TryGetValue(id, out var node)) return null;
                foreach (var tag in new[] { "FULL", "SHRT", "SNAM" })
                {
                    if (tag == "SNAM" && node.Tag != "CNCY") continue;
                    byte[] data = null;
                    // The loop keeps overwriting, so when a tag occurs more than once the last
                    // occurrence is used.
                    foreach (var f in node.Fields()) if (f.Tag == tag) data = f.Data;
                    if (data == null || data.Length == 0) continue;
                    // In localized plugins a 4-byte field holds a string id, which is looked up
                    // through the resolver; otherwise the bytes are read as a NUL-terminated UTF-8
                    // string.
                    var name = node.PluginLocalized && data.Length == 4
                        ? StringResolver?.Invoke(BitConverter.ToUInt32(data, 0))
                        : ReadString(data);
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
                return null;
            }
        }

        private void PushStatus(string text)
            => _host?.Push("esm.status", new { Text = text });

        public object Load()
        {
            // The file list is built first so the front end gets its plugins even while the
            // archive strings are still loading in the background.
            var result = LoadFilesCore();

            _stringResolver ??= EsmLocalization.Resolver;
            // The archive load starts at most once per process. Later Load calls only repeat the
            // ready message, and only once the archive or the shared localization is available.
            if (!EsmLocalization.IsLoaded && !_ba2LoadStarted)
                LoadLocalizedStrings();
            else if (_ba2 != null || EsmLocalization.IsLoaded)
                PushStatus("BA2 loaded — strings resolve to text; double-click a VMAD script line to view the Papyrus.");
            return result;
        }

        public object Reload()
        {
            // Rebuilds the plugin list and cache but never restarts the archive load, so the
            // current string resolver and archive stay in use.
            return LoadFilesCore();
        }

        private object LoadFilesCore()
        {
            lock (_sync)
            {
                // The budget comes from the settings in megabytes with a floor of 64. For example
                // a setting of 0 gives 64 × 1024 × 1024 = 67,108,864 bytes, and a setting of 256
                // gives 268,435,456.
                _cache = new EsmCache((long)Math.Max(64, Settings.Instance.ESMCacheBudgetMB) * 1024 * 1024);
                // Every map is cleared under the lock together with the new cache, so no node id,
                // FormID entry or history step from the previous load survives.
                _plugins.Clear(); _pluginsByKey.Clear(); _pluginsByPath.Clear();
                _nodeById.Clear(); _idByNode.Clear(); _formsByPath.Clear(); _formIndex.Clear();
                _recordHistory.Clear(); _recordHistoryIndex = -1;
                // Installs a process-wide resolver that labels a FormID with its editor id, but
                // only while the owning plugin is indexed here; otherwise it returns null and
                // callers show the bare number.
                EsmReferences.Resolver = id =>
                {
                    lock (_sync)
                        return _formIndex.TryGetValue(id, out var node) && !string.IsNullOrEmpty(node.EditorId) ? node.EditorId : null;
                };

                var dir = DataDirectory;
                // An empty or missing directory returns an empty list with a status message
                // instead of throwing, so the front end can show the problem.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return new { Plugins = new List<object>(), Status = "Data directory not found: " + dir };

                List<EsmPlugin> discovered;
                // Discovery errors are turned into a status message. The maps were already cleared
                // above, so the browser is left empty but consistent.
                try { discovered = EsmLoadOrder.Discover(dir); }
                catch (Exception ex) { return new { Plugins = new List<object>(), Status = "Error scanning: " + ex.Message }; }

                int i = 0;
                var payload = new List<object>();
                foreach (var p in discovered)
                {
                    // Keys follow discovery order, so after a reload the same key can name a
                    // different plugin if the folder contents changed.
                    var entry = new PluginEntry { Key = "p" + (i++), Plugin = p };
                    _plugins.Add(entry);
                    _pluginsByKey[entry.Key] = entry;
                    _pluginsByPath[p.Path] = entry;
                    var master = p.IsMaster ? "[M] " : "    ";
                    // Example label: a master file of 1,536 bytes named "A.esm" becomes "[M] A.esm
                    // (1.5 KB)". Non-masters get four spaces instead so the names line up.
                    payload.Add(new { Key = entry.Key, Name = p.Name, Label = $"{master}{p.Name}  ({FormatSize(p.Size)})", IsMaster = p.IsMaster });
                }
                return new { Plugins = payload, Status = $"{discovered.Count} plugin(s) in {dir}  —  masters first, SeventySix.esm pinned." };
            }
        }

        private void LoadLocalizedStrings()
        {
            var dir = DataDirectory;
            // The archive load needs the data directory too; without it the method reports the
            // problem and leaves _ba2LoadStarted false, so a later Load can try again.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                PushStatus("Data directory not found.");
                return;
            }

            _ba2LoadStarted = true;
            PushStatus("Loading localized strings from BA2…");
            // Archive parsing runs off the bridge thread. The task returns a pair of importer and
            // resolver, or a pair of nulls on failure, and the continuation applies whichever it
            // got.
            Task.Run(() =>
            {
                try
                {
                    var ba2 = new BA2Importer();
                    // The helper is built from what Start returns, and the resolver closure always
                    // asks for English strings.
                    var helper = new BA2StringHelper(ba2.Start(dir, true));
                    return (ba2, id => helper.GetString(id, "en"));
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, "ESM browser: failed to load BA2: {0}", ex);
                    return ((BA2Importer)null, (Func<uint, string>)null);
                }
            }).ContinueWith(t =>
            {
                // The continuation runs after the task finishes and assigns the shared fields
                // without taking _sync.
                _ba2 = t.Result.Item1;
                if (t.Result.Item2 != null)
                {
                    // Only a successful load replaces the resolvers; on failure the previous
                    // resolver, if any, stays in place.
                    _stringResolver = t.Result.Item2;
                    EsmLocalization.Resolver = t.Result.Item2;
                }
                PushStatus(_stringResolver != null ? "BA2 loaded — strings resolve to text; double-click a VMAD script line to view the Papyrus." : "Could not load BA2 (see log).");
            });
        }

        /// <summary>Parse the plugin and return its top-level records (groups + leaves).</summary>
        public object ExpandPlugin(string key)
        {
            lock (_sync)
            {
                // The null-coalesce matters because a null key would make the dictionary lookup
                // throw.
                if (!_pluginsByKey.TryGetValue(key ?? "", out var entry)) return new { Error = "Unknown plugin." };
                // This may evict other plugins to make room, which pushes eviction events for them
                // before the reply is returned.
                var roots = EnsureLoaded(entry);
                if (roots == null) return new { Error = "<error: could not read file>" };
                return new { Children = BuildChildDescriptors(entry, roots, true), Status = CacheStatus() };
            }
        }

        /// <summary>Return a materialized node's children descriptors (no reparse — it's still loaded).</summary>
        public object ExpandNode(int id)
        {
            lock (_sync)
            {
                // A miss means the id was dropped when its plugin was evicted, or it came from an
                // earlier load.
                if (!_nodeById.TryGetValue(id, out var node)) return new { Error = "Node no longer loaded (plugin may have been evicted)." };
                // Nodes without a known source path still get ids, but with a null entry those ids
                // are not tracked for eviction.
                var entry = node.SourcePath != null && _pluginsByPath.TryGetValue(node.SourcePath, out var p) ? p : null;
                return new { Children = BuildChildDescriptors(entry, node.Children, false) };
            }
        }

        /// <summary>
        /// Turns nodes into the rows the JavaScript tree renders: id, label, group flag, whether an
        /// expander is needed, and a colour class that is "group", "compressed" or null.
        /// </summary>
        private List<object> BuildChildDescriptors(PluginEntry entry, IReadOnlyList<EsmNode> nodes, bool topLevel)
        {
            IEnumerable<EsmNode> ordered = nodes;
            // Only a plugin's top level is re-sorted: by display name, case-insensitively, with
            // ties kept in file order through the original index. A "WEAP" group sorts as
            // "Weapon", so it lands among the W entries.
            if (topLevel)
                ordered = nodes
                    .Select((node, index) => (node, index))
                    .OrderBy(x => TopLevelGroupSortName(x.node), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.index)
                    .Select(x => x.node);

            var list = new List<object>();
            foreach (var c in ordered)
            {
                var id = GetOrAssignId(entry, c);
                var kind = c.IsGroup ? "group" : (c.Compressed ? "compressed" : null);
                // HasChildren reflects the already-parsed children, which is what lets ExpandNode
                // return them without reparsing.
                list.Add(new { Id = id, Label = TreeLabel(c), IsGroup = c.IsGroup, HasChildren = c.Children.Count > 0, Color = kind });
            }
            return list;
        }

        private int GetOrAssignId(PluginEntry entry, EsmNode node)
        {
            // Reuses an existing id so the front end can match rows to nodes it already shows.
            if (_idByNode.TryGetValue(node, out var id)) return id;
            id = _nextNodeId++;
            _idByNode[node] = id;
            _nodeById[id] = node;
            // The id is recorded on the plugin entry so ResetEvicted can invalidate it; with a
            // null entry the id is never invalidated by eviction.
            entry?.NodeIds.Add(id);
            return id;
        }

        // ---------------------------------------------------------- cache core

        private List<EsmNode> EnsureLoaded(PluginEntry entry)
        {
            try
            {
                // The cache either returns the resident roots or parses the file, which may push
                // other plugins over the budget and evict them.
                var (_, roots) = _cache.GetOrLoad(entry.Plugin.Path);
                // Evictions are applied before indexing, so stale FormIDs and node ids of evicted
                // plugins are gone before this plugin's records claim index slots.
                foreach (var evictedPath in _cache.DrainEvicted())
                    ResetEvicted(evictedPath);
                // A plugin is indexed once per residency; eviction removes its _formsByPath key,
                // so reloading it later indexes it again.
                if (!_formsByPath.ContainsKey(entry.Plugin.Path))
                    IndexForms(entry.Plugin.Path, roots);
                return roots;
            }
            catch (Exception ex)
            {
                // Read failures are logged and reported as null; every caller treats null as "skip
                // this plugin" or returns an error payload.
                Logging.Write(LogLevel.Error, "ESM browser: failed to read {0}: {1}", entry.Plugin.Path, ex);
                return null;
            }
        }

        /// <summary>
        /// Example output: "Cache: 2 file(s) resident, 48.5 MB / 64 MB budget." The sizes go
        /// through FormatSize.
        /// </summary>
        private string CacheStatus() => $"Cache: {_cache.Count} file(s) resident, {FormatSize(_cache.CurrentBytes)} / {FormatSize(_cache.BudgetBytes)} budget.";

        /// <summary>Drop everything materialized/indexed for an evicted plugin; invalidate its JS handles.</summary>
        private void ResetEvicted(string path)
        {
            // Removes only the FormIDs this plugin added, so entries claimed by other plugins stay
            // in the index.
            if (_formsByPath.TryGetValue(path, out var forms))
            {
                foreach (var fid in forms) _formIndex.Remove(fid);
                _formsByPath.Remove(path);
            }
            if (_pluginsByPath.TryGetValue(path, out var entry))
            {
                // Both directions of the id map are cleared, so later lookups of these ids miss
                // and the JavaScript side must re-expand the plugin.
                foreach (var id in entry.NodeIds)
                    if (_nodeById.TryGetValue(id, out var n)) { _idByNode.Remove(n); _nodeById.Remove(id); }
                entry.NodeIds.Clear();
                // Tells the front end which plugin key lost its nodes so it can collapse or
                // refresh that branch.
                _host?.Push("esm.evicted", new { PluginKey = entry.Key });
            }
        }

        /// <summary>
        /// Walks all groups recursively and indexes every record with a non-zero FormID.
        /// </summary>
        private void IndexForms(string path, IReadOnlyList<EsmNode> nodes)
        {
            // Reuses an existing list if one is present, so indexing the same path twice appends
            // to one list instead of replacing it.
            if (!_formsByPath.TryGetValue(path, out var ids)) _formsByPath[path] = ids = new List<uint>();
            void Walk(IReadOnlyList<EsmNode> ns)
            {
                foreach (var n in ns)
                {
                    // TryAdd keeps the first plugin that indexed a FormID. A later plugin holding
                    // the same FormID neither replaces the entry nor lists it, so evicting that
                    // later plugin leaves the first plugin's entry untouched.
                    if (!n.IsGroup && n.FormId != 0 && _formIndex.TryAdd(n.FormId, n)) ids.Add(n.FormId);
                    if (n.Children.Count > 0) Walk(n.Children);
                }
            }
            Walk(nodes);
        }

        // ------------------------------------------------------------- select

        public object SelectPlugin(string key)
        {
            lock (_sync)
            {
                if (!_pluginsByKey.TryGetValue(key ?? "", out var entry)) return new { Error = "Unknown plugin." };
                var p = entry.Plugin;
                var h = p.Header;
                var sb = new StringBuilder();
                // Example first line: "A.esm   [MASTER] [LOCALIZED]". The localized marker appears
                // only when a header was read and it sets the localized flag.
                sb.AppendLine($"{p.Name}   {(p.IsMaster ? "[MASTER]" : "[plugin]")}{(h != null && h.Localized ? " [LOCALIZED]" : "")}");
                if (h != null)
                {
                    // The next object id is shown as eight hex digits, for example 0x00001234.
                    sb.AppendLine($"HEDR version {h.Version}  •  numRecords {h.NumRecords}  •  nextObjectID 0x{h.NextObjectId:X8}");
                    if (!string.IsNullOrEmpty(h.Author)) sb.AppendLine($"Author: {h.Author}");
                    if (h.Masters.Count > 0) sb.AppendLine($"Masters: {string.Join(", ", h.Masters)}");
                }
                return new { Kind = "plugin", Header = sb.ToString().TrimEnd(), Detail = "Expand the file node to browse its groups and records.", History = HistoryFlags() };
            }
        }

        public object Select(int id, bool fromHistory = false)
        {
            lock (_sync)
            {
                if (!_nodeById.TryGetValue(id, out var n)) return new { Error = "Node no longer loaded." };
                // Groups produce only a header line with type, total size and direct child count;
                // they are never added to record history.
                if (n.IsGroup)
                    return new
                    {
                        Kind = "group",
                        Header = $"GRUP {n.GroupLabelText}\r\nGroup type {n.GroupType}  •  total size {n.GroupSize}  •  {n.Children.Count} direct child(ren)",
                        History = HistoryFlags()
                    };
                // History replays pass fromHistory so stepping Back or Forward does not push new
                // entries and cut off the forward branch.
                if (!fromHistory) TrackRecordHistory(n);
                return BuildRecordPayload(n);
            }
        }

        /// <summary>
        /// Builds the full record view: header text, fields as a flat list or, for QUST, a grouped
        /// tree, a help text, and flags that enable the action buttons.
        /// </summary>
        private object BuildRecordPayload(EsmNode n)
        {
            bool isNpc = string.Equals(n.Tag, "NPC_", StringComparison.Ordinal);
            bool isCell = string.Equals(n.Tag, "CELL", StringComparison.Ordinal);
            bool isAttackBehaviorCandidate = string.Equals(n.Tag, "RACE", StringComparison.Ordinal) || isNpc;
            bool localized = n.PluginLocalized;
            var fv = n.FormVersion;

            var parentFormId = n.ParentObjectFormId;
            // The parent line is shown only when the record has a non-zero parent object FormID.
            var parentLine = parentFormId == 0 ? "" : "\r\nParent object: " + FormatRef(parentFormId);

            var header = $"{n.Tag}   FormID 0x{n.FormId:X8}   Resource ID 0x{n.ResourceId:X8}   flags 0x{n.Flags:X8}"
                         + (n.Compressed ? " (COMPRESSED)" : "") + (localized ? " (LOCALIZED)" : "") + "\r\n"
                         + $"form version {n.FormVersion}   •   on-disk data size {n.DataSize}   •   file offset {n.ResourceId}"
                         + parentLine;

            byte[] data;
            // If the record cannot be read or inflated, the payload still carries the header and
            // node id so the user sees which record failed.
            try { data = n.GetData(); }
            catch (Exception ex) { return new { Kind = "record", NodeId = _idByNode[n], Header = header, Detail = "Failed to read/inflate record: " + ex.Message, History = HistoryFlags() }; }

            // Candidate paths come from the record's own fields first; then records it references
            // through the FormID index are searched, which needs those plugins to be resident.
            var nifCandidates = FindNifCandidates(n, data);
            AddReferencedNifCandidates(TESForm.Wrap(n), nifCandidates);
            // ARMO, WEAP and AVTR records enable the visual button even with no paths found,
            // because their visuals can come from linked records.
            bool canRenderVisuals = nifCandidates.Count > 0 || IsIndirectVisualRecord(n.Tag);

            var fields = EsmReader.ReadFields(data).ToList();
            // Must run before any FieldSummary call, because it sets the localized flag the
            // summary fallback reads. For NPC_ records it also supplies face and body morph
            // summaries keyed by field index.
            var fieldAnnotations = BuildFaceMorphAnnotations(n, fields);
            bool isQuest = string.Equals(n.Tag, "QUST", StringComparison.Ordinal);
            // The script button is offered whenever any field has the VMAD signature.
            bool canGenerateVmadScripts = fields.Any(f => f.Type == TESForm.ToSig("VMAD"));
            List<object> flatFields = null;
            object fieldTree = null;
            // QUST records are shown as a grouped tree instead of a flat list, so exactly one of
            // Fields and Quest is non-null in the payload.
            if (isQuest)
            {
                fieldTree = BuildQuestFieldTree(n.Tag, fv, fields, fieldAnnotations);
            }
            else
            {
                flatFields = new List<object>(fields.Count);
                // Index is the field's position in the parsed list; FieldDetail re-parses the
                // record and uses the same position, so both must parse the data the same way.
                for (int i = 0; i < fields.Count; i++)
                {
                    var f = fields[i];
                    fieldAnnotations.TryGetValue(i, out var ann);
                    flatFields.Add(new
                    {
                        Index = i,
                        Tag = f.Tag,
                        Name = EsmSchemas.FriendlyName(n.Tag, f.Type) ?? "",
                        Size = f.Data.Length,
                        Value = FieldSummary(n.Tag, fv, f, ann),
                        IsPointer = PointerTarget(f) != 0
                    });
                }
            }

            // Direct asset paths give a count-based hint; otherwise only the indirect record types
            // get the softer hint.
            var visualHint = nifCandidates.Count > 0
                ? $"\r\nThis record has {nifCandidates.Count} visual asset path(s); use NIF Visual to render them."
                : (IsIndirectVisualRecord(n.Tag) ? "\r\nThis record may resolve renderable NIFs or DDS images through linked records; use NIF Visual to check." : "");
            // The hint is assembled from optional lines, so each applicable action adds one
            // sentence to the detail pane.
            var hint = $"{fields.Count} field(s). Decompressed size {data.Length} bytes.\r\n"
                       + (isQuest ? "Expand Stages, Objectives, and Aliases to inspect grouped quest fields; double-click a blue reference field to jump to it." : "Select a field to view its bytes; double-click a blue (reference) field to jump to it.")
                       + (canGenerateVmadScripts ? "\r\nThis record has VMAD data; use Generate VMAD Scripts to reconstruct Papyrus." : "")
                       + (isNpc ? "\r\nThis NPC_ record can be assembled with NPC Visual." : "")
                       + (isCell ? "\r\nThis CELL record can be assembled with Cell Visual." : "")
                       + visualHint
                       + (isAttackBehaviorCandidate ? "\r\nUse Attack Behavior to resolve ATKD/ATKE into IDLE, AACT, and behavior graph data." : "");

            return new
            {
                Kind = "record",
                NodeId = _idByNode[n],
                FormId = n.FormId.ToString("X8"),
                Signature = n.Tag,
                Header = header,
                Fields = flatFields,
                Quest = fieldTree,
                Detail = hint,
                Buttons = new
                {
                    Papyrus = canGenerateVmadScripts,
                    Npc = isNpc,
                    Cell = isCell,
                    Nif = canRenderVisuals,
                    Attack = isAttackBehaviorCandidate
                },
                History = HistoryFlags()
            };
        }

        private object HistoryFlags()
            => new { Back = _recordHistoryIndex > 0, Forward = _recordHistoryIndex >= 0 && _recordHistoryIndex < _recordHistory.Count - 1 };

        private void TrackRecordHistory(EsmNode record)
        {
            // Records with FormID 0 cannot be re-found by navigation, so they are not recorded.
            if (record == null || record.FormId == 0)
                return;

            // Selecting the record that is already current adds nothing, so repeated clicks do not
            // create duplicate steps.
            if (_recordHistoryIndex >= 0 && _recordHistoryIndex < _recordHistory.Count && _recordHistory[_recordHistoryIndex] == record.FormId)
                return;

            // Selecting a new record while back in history drops the forward branch. With [A, B,
            // C] at index 0, selecting D gives [A, D] at index 1.
            if (_recordHistoryIndex >= 0 && _recordHistoryIndex < _recordHistory.Count - 1)
                _recordHistory.RemoveRange(_recordHistoryIndex + 1, _recordHistory.Count - _recordHistoryIndex - 1);

            _recordHistory.Add(record.FormId);
            _recordHistoryIndex = _recordHistory.Count - 1;
        }

        public object Back() => NavigateHistory(-1);
        public object Forward() => NavigateHistory(+1);

        private object NavigateHistory(int delta)
        {
            lock (_sync)
            {
                // The delta is -1 or +1, and an out-of-range target leaves the index unchanged.
                int target = _recordHistoryIndex + delta;
                if (target < 0 || target >= _recordHistory.Count)
                    return new { Found = false, Status = "No further history.", History = HistoryFlags() };

                int old = _recordHistoryIndex;
                uint targetFormId = _recordHistory[target];
                // The index moves before navigation so the status line can report the new
                // position; it is restored below if the target cannot be found.
                _recordHistoryIndex = target;
                // This may parse other plugins to find the FormID, which can evict plugins and
                // push eviction events.
                var navigation = BuildNavigation(targetFormId);
                if (navigation == null)
                {
                    _recordHistoryIndex = old;
                    return new { Found = false, Status = $"History target 0x{targetFormId:X8} was not found.", History = HistoryFlags() };
                }

                return new
                {
                    Found = true,
                    PluginKey = navigation.Value.pluginKey,
                    NodeIds = navigation.Value.path,
                    Status = $"History: {_recordHistoryIndex + 1} / {_recordHistory.Count}  -  0x{targetFormId:X8}",
                    History = HistoryFlags()
                };
            }
        }

        /// <summary>
        /// Navigate the tree to a record by FormID (hex, optional "0x"). Jumps across plugins.
        /// </summary>
        public object Search(string text)
        {
            var s = (text ?? "").Trim();
            // The "0x" prefix is stripped first because hexadecimal parsing does not accept it.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            if (!uint.TryParse(s, NumberStyles.HexNumber, null, out var target)) return new { Found = false, Status = "Enter a FormID in hex, e.g. 0058912D." };
            // The parsed value is re-formatted as eight hex digits so both entry points share one
            // validation path; for example "0x58912d" becomes "0058912D".
            return NavigateToFormId($"{target:X8}");
        }

        public object NavigateToFormId(string formIdHex)
        {
            var s = formIdHex ?? "";
            // FormID 0 is rejected because unnamed entries use 0 and the index never contains it.
            if (!uint.TryParse(s, NumberStyles.HexNumber, null, out var target) || target == 0)
                return new { Found = false, Status = "Invalid FormID." };

            lock (_sync)
            {
                var navigation = BuildNavigation(target);
                if (navigation == null) return new { Found = false, Status = $"FormID 0x{target:X8} not found in any loaded plugin." };
                // The index is checked again because BuildNavigation may have just loaded and
                // indexed the plugin; a target found by tree walk alone gets the shorter message.
                string msg = _formIndex.TryGetValue(target, out var foundNode)
                    ? $"Found {TypeHelpers.ToHex(target)} (Resource ID {TypeHelpers.ToHex(foundNode.ResourceId)})."
                    : $"Found 0x{target:X8}.";
                return new { Found = true, PluginKey = navigation.Value.pluginKey, NodeIds = navigation.Value.path, Status = msg };
            }
        }

        /// <summary>
        /// Returns the plugin key and the id of every node from the root down to the record, so the
        /// front end can expand each step and select the last one.
        /// </summary>
        private (string pluginKey, List<int> path)? BuildNavigation(uint target)
        {
            // Fast path: an indexed record already knows its path from the root, and GetOrAssignId
            // registers each step so the front end can expand them.
            if (_formIndex.TryGetValue(target, out var known) && known.SourcePath != null && _pluginsByPath.TryGetValue(known.SourcePath, out var knownEntry))
            {
                var knownPath = known.PathFromRoot();
                return (knownEntry.Key, knownPath.Select(step => GetOrAssignId(knownEntry, step)).ToList());
            }

            // Slow path: plugins are parsed in discovery order until one contains the FormID. Each
            // EnsureLoaded can evict earlier plugins, and a pushed status line shows progress on
            // each one.
            foreach (var entry in _plugins)
            {
                PushStatus($"Searching {entry.Plugin.Name} for {TypeHelpers.ToHex(target)}…");
                var roots = EnsureLoaded(entry);
                if (roots == null) continue;
                var pathBuf = new List<EsmNode>();
                // The tree walk finds records that the index skipped, such as a second plugin's
                // copy of a FormID that the first plugin already claimed.
                if (FindPath(roots, target, pathBuf))
                    return (entry.Key, pathBuf.Select(step => GetOrAssignId(entry, step)).ToList());
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that keeps path as a stack: each node is pushed before testing and
        /// popped when neither it nor its subtree matched, so on success path holds root-to-record
        /// order.
        /// </summary>
        private static bool FindPath(IReadOnlyList<EsmNode> nodes, uint formId, List<EsmNode> path)
        {
            foreach (var n in nodes)
            {
                path.Add(n);
                if (!n.IsGroup && n.FormId == formId) return true;
                if (n.Children.Count > 0 && FindPath(n.Children, formId, path)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        /// <summary>Decoded view + full hex dump of one field, by node id and field index.</summary>
        public object FieldDetail(int nodeId, int fieldIndex)
        {
            lock (_sync)
            {
                // Group ids are rejected here even though they resolve, since groups have no
                // fields.
                if (!_nodeById.TryGetValue(nodeId, out var n) || n.IsGroup) return new { Error = "Record no longer loaded." };
                byte[] data;
                // The data is read again on every call rather than cached per node, so detail
                // views for large compressed records repeat the inflate.
                try { data = n.GetData(); }
                catch (Exception ex) { return new { Error = "Failed to read/inflate record: " + ex.Message }; }
                var fields = EsmReader.ReadFields(data).ToList();
                if (fieldIndex < 0 || fieldIndex >= fields.Count) return new { Error = "Field index out of range." };
                // Recomputing the annotations keeps the face morph details consistent with the
                // summaries shown in the field list.
                BuildFaceMorphAnnotations(n, fields).TryGetValue(fieldIndex, out var ann);
                var questAliases = string.Equals(n.Tag, "QUST", StringComparison.Ordinal) ? BuildQuestAliasMap(fields) : null;
                var f = fields[fieldIndex];
                var friendly = EsmSchemas.FriendlyName(n.Tag, f.Type);
                // A schema decode gives labelled rows aligned to 22 columns; without one, the
                // generic preview is shown instead.
                var decoded = EsmSchemas.Decode(n.Tag, f.Type, f.Data, n.FormVersion, StringResolver);
                var sb = new StringBuilder();
                sb.AppendLine($"{f.Tag}{(friendly != null ? " - " + friendly : "")}   ({f.Data.Length} bytes)");
                if (decoded != null)
                {
                    foreach (var kv in decoded) sb.AppendLine($"  {kv.Key,-22}: {kv.Value}");
                }
                else
                {
                    sb.AppendLine(PreviewOf(f.Type, f.Data, n.PluginLocalized, StringResolver));
                }
                var aliasNote = questAliases != null ? QuestAliasNote(f, questAliases) : "";
                var extraDetail = CombineDetails(ann?.Detail, aliasNote);
                if (!string.IsNullOrWhiteSpace(extraDetail))
                {
                    sb.AppendLine();
                    sb.AppendLine(extraDetail);
                }
                sb.AppendLine();
                // The hex dump always follows the decoded view and is capped at 8,192 bytes.
                sb.Append(HexDump(f.Data));
                var ptr = PointerTarget(f);
                // PointerFormId is set only when the first four bytes name an indexed record,
                // which lets the front end offer a jump.
                return new { Text = sb.ToString(), PointerFormId = ptr == 0 ? null : $"{ptr:X8}" };
            }
        }

        public object DetailLineAction(string line)
        {
            // Script lines are checked first and outside the lock, since opening a script does not
            // touch the node or index maps.
            var scriptName = ExtractScriptName(line);
            if (scriptName != null) return OpenScriptCore(scriptName);

            lock (_sync)
            {
                // The FormID scan reads _formIndex, so it runs under the lock.
                if (TryExtractLoadedFormId(line, out var fid))
                    return new { Kind = "navigate", FormId = $"{fid:X8}" };
            }

            return new { Kind = "none", Status = "Double-click a VMAD script line or decoded FormID line to open it." };
        }

        public object OpenScript(string scriptName) => OpenScriptCore(scriptName);

        private object OpenScriptCore(string scriptName)
        {
            byte[] pex;
            try
            {
                // Loading uses the loose script folder under the data directory and, when
                // available, the archive importer.
                pex = PexScriptLoader.Load(scriptName, DataDirectory, _ba2);
            }
            catch (Exception ex)
            {
                return new { Kind = "none", Status = "Error loading script " + scriptName + ": " + ex.Message };
            }
            // A missing script is reported differently while the archive is still null, since the
            // script may become findable once loading finishes.
            if (pex == null || pex.Length == 0)
                return new { Kind = "none", Status = _ba2 == null ? "Script '" + scriptName + "' not found (BA2 still loading — try again in a moment)." : "Script '" + scriptName + "' not found in loose Scripts or BA2." };
            var script = PexFile.Parse(pex);
            var papyrus = PapyrusDecompiler.Decompile(script);
            return new { Kind = "script", Name = scriptName, Decompiled = papyrus, Disassembly = script.Disassembly, Status = $"Opened script {scriptName} ({pex.Length} bytes)." };
        }

        /// <summary>
        /// Takes the text after the first colon of a trimmed line starting with "Script[" and cuts
        /// it at a double space followed by "(". For example "Script[0]: MyQuestScript  (v2)" gives
        /// "MyQuestScript". An empty result is null.
        /// </summary>
        private static string ExtractScriptName(string line)
        {
            if (line == null) return null;
            var text = line.Trim();
            if (!text.StartsWith("Script[", StringComparison.Ordinal)) return null;
            var redirect = text.IndexOf(':');
            if (redirect < 0) return null;
            var name = text.Substring(redirect + 1).Trim();
            var version = name.IndexOf("  (", StringComparison.Ordinal);
            if (version > 0) name = name.Substring(0, version);
            name = name.Trim();
            return name.Length == 0 ? null : name;
        }

        private bool TryExtractLoadedFormId(string line, out uint formId)
        {
            formId = 0;
            // Only lines containing a colon are considered, which matches the "label: value" rows
            // of decoded detail text.
            if (string.IsNullOrWhiteSpace(line) || !line.Contains(':')) return false;

            // Each "0x" must be followed by exactly eight characters inside the line. For "Owner:
            // 0x0001A2B3 (NPC_)", idx + 10 stays within the length, and the eight digits are
            // parsed and accepted only if that FormID is indexed.
            for (int idx = line.IndexOf("0x", StringComparison.OrdinalIgnoreCase); idx >= 0 && idx + 10 <= line.Length; idx = line.IndexOf("0x", idx + 2, StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(line.Substring(idx + 2, 8), NumberStyles.HexNumber, null, out var candidate)
                    && _formIndex.ContainsKey(candidate))
                {
                    formId = candidate;
                    return true;
                }
            }
            return false;
        }

        public object AttackBehavior(int nodeId)
        {
            lock (_sync)
            {
                // Only records are accepted. The error text names RACE and NPC_, but any record
                // type passes this check.
                if (!_nodeById.TryGetValue(nodeId, out var node) || node.IsGroup)
                    return new { Error = "Select a RACE or NPC_ record first." };
                if (node.SourcePath == null || !_pluginsByPath.TryGetValue(node.SourcePath, out var entry))
                    return new { Error = "The selected record's plugin is no longer loaded." };

                try
                {
                    // The plugin is re-ensured because it may have been evicted since the node id
                    // was handed out.
                    var roots = EnsureLoaded(entry);
                    if (roots == null) return new { Error = "Could not read the selected record's plugin." };
                    // The index is built from the selected record's own plugin roots only, then
                    // the behavior graphs are attached using the data directory and the archive
                    // importer.
                    var index = new EsmIndex(roots);
                    var plan = index.GetAttackBehavior(node.FormId);
                    EsmAttackBehaviorResolver.AttachBehaviorGraphs(plan, DataDirectory, _ba2);
                    var text = FormatAttackBehavior(plan);
                    // Example: 1 attack gives "Resolved 1 attack behavior entry for …"; 3 gives
                    // "entries".
                    var status = plan != null && plan.Attacks.Count > 0
                        ? $"Resolved {plan.Attacks.Count} attack behavior entr{(plan.Attacks.Count == 1 ? "y" : "ies")} for {TypeHelpers.ToHex(node.FormId)}."
                        : "No ATKD attacks found for " + TypeHelpers.ToHex(node.FormId) + ".";
                    return new { Text = text, Status = status };
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, "ESM browser: attack behavior failed: {0}", ex);
                    return new { Error = "Could not resolve attack behavior: " + ex.Message };
                }
            }
        }

        private string FormatAttackBehavior(EsmAttackBehaviorPlan plan)
        {
            if (plan == null)
                return "No attack behavior could be resolved.";

            var sb = new StringBuilder();
            // The first line names the record; the editor id is quoted only when present.
            sb.AppendLine($"{plan.Signature} 0x{plan.FormId:X8}{(string.IsNullOrEmpty(plan.EditorId) ? "" : " \"" + plan.EditorId + "\"")}");
            // A separate source line appears only when the attacks were taken from a different
            // form than the one selected.
            if (plan.SourceFormId != 0 && plan.SourceFormId != plan.FormId)
                sb.AppendLine($"Attack source: {plan.SourceSignature} 0x{plan.SourceFormId:X8}{(string.IsNullOrEmpty(plan.SourceEditorId) ? "" : " \"" + plan.SourceEditorId + "\"")}");
            sb.AppendLine();

            if (plan.Attacks.Count == 0)
            {
                sb.AppendLine("No ATKD attack entries were found.");
                return sb.ToString();
            }

            foreach (var attack in plan.Attacks)
            {
                var d = attack.Data;
                // Attacks without an event name show "<no ATKE>" so the entry index is still
                // listed.
                sb.AppendLine($"Attack[{attack.Index}] {(string.IsNullOrEmpty(attack.Event) ? "<no ATKE>" : attack.Event)}");
                sb.AppendLine($"  Damage x{d.DamageMult:0.###}   Chance {d.AttackChance:0.###}   Spell {FormatRef(d.AttackSpellFormId)}   Flags 0x{d.AttackFlags:X8}");
                sb.AppendLine($"  Angle {d.AttackAngle:0.###}   Strike {d.StrikeAngle:0.###}   Stagger {d.Stagger:0.###}   Knockdown {d.Knockdown:0.###}");
                // The extra value is printed only when the data carries it.
                sb.AppendLine($"  Recovery {d.RecoveryTime:0.###}   AP x{d.ActionPointsMult:0.###}   Stagger Offset {d.StaggerOffset}{(d.Extra.HasValue ? $"   Extra {d.Extra.Value:0.###}" : "")}");
                if (attack.WeaponSlotFormId != 0)
                    sb.AppendLine($"  Weapon Slot: {FormatRef(attack.WeaponSlotFormId)}");
                if (attack.RequiredSlotFormId != 0)
                    sb.AppendLine($"  Required Slot: {FormatRef(attack.RequiredSlotFormId)}");
                if (!string.IsNullOrEmpty(attack.Description))
                    sb.AppendLine($"  Description: {attack.Description}");
                if (attack.ConditionCount != 0)
                    sb.AppendLine($"  Conditions: {attack.ConditionCount}");

                // Without a binding, none of the animation or graph lines are printed.
                if (attack.Binding == null)
                {
                    sb.AppendLine("  Behavior: <no matching IDLE/AACT resolved>");
                }
                else
                {
                    var binding = attack.Binding;
                    sb.AppendLine($"  IDLE: {FormatRef(binding.IdleFormId)}");
                    if (!string.IsNullOrEmpty(binding.BehaviorGraph))
                        sb.AppendLine($"  Behavior Graph: {binding.BehaviorGraph}");
                    AppendHkxInfo(sb, binding.BehaviorGraphInfo);
                    if (!string.IsNullOrEmpty(binding.AnimationFile))
                        sb.AppendLine($"  Animation File: {binding.AnimationFile}");
                    if (!string.IsNullOrEmpty(binding.AnimationEvent))
                        sb.AppendLine($"  Animation Event: {binding.AnimationEvent}");
                    if (binding.ActionFormIds.Count != 0)
                        sb.AppendLine($"  AACT: {string.Join(", ", binding.ActionFormIds.Select(FormatRef))}");
                    else
                        sb.AppendLine("  AACT: <none resolved>");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static void AppendHkxInfo(StringBuilder sb, HkxBehaviorGraphInfo info)
        {
            // Nothing is printed when no lookup was made; a failed lookup prints one line with the
            // optional error and stops.
            if (info == null) return;
            if (!info.Found)
            {
                sb.AppendLine($"  HKX: not found{(string.IsNullOrEmpty(info.Error) ? "" : " (" + info.Error + ")")}");
                return;
            }

            sb.AppendLine($"  HKX: {info.Size:N0} bytes from {info.Source}");
            // The header line differs by format: packfile details when recognised, otherwise the
            // two leading magic words in hex.
            sb.AppendLine(info.IsPackfile
                ? $"  HKX Header: packfile v{info.FileVersion}, sections {info.NumSections}, contents {info.ContentsSectionIndex}:{info.ContentsSectionOffset}, class {info.ContentsClassNameSectionIndex}:{info.ContentsClassNameSectionOffset}, {info.ContentsVersion}"
                : $"  HKX Header: unknown/non-packfile magic 0x{info.Magic0:X8} 0x{info.Magic1:X8}");

            // Lists are capped at 12 class names and 10 strings, and " ..." marks that more exist.
            if (info.HavokClassNames.Count != 0)
                sb.AppendLine($"  HKX Classes: {string.Join(", ", info.HavokClassNames.Take(12))}{(info.HavokClassNames.Count > 12 ? " ..." : "")}");
            if (info.BehaviorStrings.Count != 0)
                sb.AppendLine($"  HKX Strings: {string.Join(", ", info.BehaviorStrings.Take(10))}{(info.BehaviorStrings.Count > 10 ? " ..." : "")}");
        }

        /// <summary>
        /// Lets other internal callers get the same candidates as the record view; read failures
        /// return an empty list instead of throwing.
        /// </summary>
        internal List<RecordNifCandidate> BuildNifCandidates(EsmNode record)
        {
            lock (_sync)
            {
                byte[] data;
                try { data = record.GetData(); }
                catch { return new List<RecordNifCandidate>(); }
                var candidates = FindNifCandidates(record, data);
                AddReferencedNifCandidates(TESForm.Wrap(record), candidates);
                return candidates;
            }
        }

        /// <summary>
        /// Collects asset paths from the record's own fields only. Duplicates are dropped
        /// case-insensitively, so the first field mentioning a path keeps it.
        /// </summary>
        private static List<RecordNifCandidate> FindNifCandidates(EsmNode record, byte[] data)
        {
            var candidates = new List<RecordNifCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (record == null || data == null || data.Length == 0)
                return candidates;

            foreach (var f in EsmReader.ReadFields(data))
            {
                foreach (var path in ExtractNifPaths(f.Data))
                {
                    if (!seen.Add(path)) continue;
                    candidates.Add(new RecordNifCandidate
                    {
                        RecordFormId = record.FormId,
                        RecordSignature = record.Tag,
                        Field = f.Tag,
                        Path = path,
                        Kind = RecordVisualKind.Nif
                    });
                }
            }
            return candidates;
        }

        /// <summary>
        /// Adds candidates reachable through referenced records. It starts at the record itself,
        /// follows 4-byte FormID fields through _formIndex up to depth 2, and collects both model
        /// and texture paths.
        /// </summary>
        private void AddReferencedNifCandidates(TESForm form, List<RecordNifCandidate> candidates)
        {
            if (form == null || candidates == null)
                return;

            // Seeded with the paths already found so referenced records cannot add the same asset
            // again.
            var seenPaths = new HashSet<string>(
                candidates.Where(c => !string.IsNullOrWhiteSpace(c.Path)).Select(c => NormalizeAssetPath(c.Path)),
                StringComparer.OrdinalIgnoreCase);
            // Visited FormIDs stop reference cycles, and each record is expanded at most once.
            var visited = new HashSet<uint>();

            void AddCandidate(TESForm source, string field, string path, RecordVisualKind kind)
            {
                path = NormalizeAssetPath(path);
                // Each path must end with the extension expected for its kind, so a texture path
                // found in a model field is rejected as a model.
                var expectedExt = kind == RecordVisualKind.Dds ? ".dds" : ".nif";
                if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(expectedExt, StringComparison.OrdinalIgnoreCase))
                    return;
                if (!seenPaths.Add(path)) return;

                candidates.Add(new RecordNifCandidate
                {
                    RecordFormId = source.FormId,
                    RecordSignature = source.Signature,
                    Field = source.FormId == form.FormId ? field : source.Signature + " " + field,
                    Path = path,
                    Kind = kind
                });
            }

            // Returns whether any path was found in the record, even when all were duplicates and
            // nothing new was added; Visit uses this to decide whether to keep following
            // references.
            bool AddDirectVisuals(TESForm source)
            {
                if (source == null) return false;
                var added = false;
                foreach (var f in source.Fields())
                {
                    foreach (var path in ExtractNifPaths(f.Data))
                    {
                        AddCandidate(source, f.Tag, path, RecordVisualKind.Nif);
                        added = true;
                    }
                    foreach (var path in ExtractDdsPaths(f.Data))
                    {
                        AddCandidate(source, f.Tag, path, RecordVisualKind.Dds);
                        added = true;
                    }
                }
                return added;
            }

            void Visit(TESForm source, int depth)
            {
                // Depth 0 is the starting record, so with the limit of 2 at most two hops of
                // references are followed.
                if (source == null || depth > 2 || source.FormId == 0 || !visited.Add(source.FormId))
                    return;

                var hasDirectVisuals = AddDirectVisuals(source);

                // Below the root, a record with no paths of its own is only followed further when
                // its type is allowed to carry models.
                if (depth > 0 && !hasDirectVisuals && !ShouldFollowVisualReferences(form.Signature, source.Signature))
                    return;

                foreach (var f in source.Fields())
                {
                    foreach (var refId in ExtractLikelyFormIds(source.Signature, f))
                    {
                        if (!_formIndex.TryGetValue(refId, out var node)) continue;
                        var refForm = TESForm.Wrap(node);
                        if (refForm == null) continue;
                        // References that are not followed still contribute their own direct
                        // paths, one level only.
                        if (!ShouldFollowVisualReferences(form.Signature, refForm.Signature))
                        {
                            AddDirectVisuals(refForm);
                            continue;
                        }
                        Visit(refForm, depth + 1);
                    }
                }
            }

            Visit(form, 0);
        }

        private static IEnumerable<uint> ExtractLikelyFormIds(string sourceSignature, EsmField field)
        {
            // Only fields of exactly four bytes with a non-zero value are treated as possible
            // FormIDs; the caller then checks each value against the index.
            if (field.Data == null || field.Data.Length != 4)
                yield break;

            uint id = BitConverter.ToUInt32(field.Data, 0);
            if (id == 0) yield break;

            // The listed signature and tag pairs return their value at once; any other field is
            // used only when the source record type is an indirect visual or a model carrier.
            if (sourceSignature == "ARMO" && field.Tag == "MODL")
            {
                yield return id;
                yield break;
            }
            if (sourceSignature == "WEAP" && (field.Tag == "NNAM" || field.Tag == "MODL" || field.Tag == "MOD4"))
            {
                yield return id;
                yield break;
            }
            if (sourceSignature == "AVTR" && field.Tag == "RENT")
            {
                yield return id;
                yield break;
            }

            if (IsIndirectVisualRecord(sourceSignature) || IsVisualModelCarrier(sourceSignature))
                yield return id;
        }

        private static bool ShouldFollowVisualReferences(string rootSignature, string targetSignature)
        {
            if (targetSignature == null) return false;
            if (rootSignature == "ARMO" || rootSignature == "WEAP" || rootSignature == "AVTR")
                return IsVisualModelCarrier(targetSignature);
            return IsVisualModelCarrier(targetSignature);
        }

        private static bool IsIndirectVisualRecord(string signature)
            => signature == "ARMO" || signature == "WEAP" || signature == "AVTR";

        /// <summary>
        /// Record types whose references are followed while collecting visual assets.
        /// </summary>
        private static bool IsVisualModelCarrier(string signature)
        {
            return signature switch
            {
                "ACTI" or "ALCH" or "AMMO" or "ARMA" or "ARMO" or "ARTO" or "AVTR"
                or "BOOK" or "COBJ" or "CONT" or "DOOR" or "ENTM" or "EXPL"
                or "FLOR" or "FURN" or "GRAS" or "HAZD" or "INGR" or "KEYM"
                or "LIGH" or "LSCR" or "MISC" or "MSTT" or "OMOD" or "PROJ"
                or "SCOL" or "STAT" or "TACT" or "TERM" or "TREE" or "WEAP" => true,
                _ => false
            };
        }

        private static string NormalizeAssetPath(string path)
        {
            // Null or blank input is returned unchanged so callers can test it with
            // IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Forward slashes become backslashes and leading separators are removed, so marker
            // matching sees one style.
            path = path.Replace('/', '\\').Trim().TrimStart('\\');
            int root = LastPathStart(path);
            // The path is cut to start at the last known asset root folder. For example
            // "data/Meshes/armor/helm.nif" becomes "data\Meshes\armor\helm.nif" and then
            // "Meshes\armor\helm.nif". A marker at index 0 or no marker leaves the path as it is.
            return root <= 0 ? path : path.Substring(root);
        }

        private static IEnumerable<string> ExtractNifPaths(byte[] data)
        {
            // Fields shorter than five bytes cannot hold a name plus ".nif" and are skipped.
            if (data == null || data.Length < 5)
                yield break;
            foreach (var token in ExtractPrintableTokens(data))
            {
                // The token is cut just after the first ".nif", so trailing text in the same
                // printable run is dropped.
                var nifIndex = token.IndexOf(".nif", StringComparison.OrdinalIgnoreCase);
                if (nifIndex < 0) continue;
                var path = NormalizeAssetPath(token.Substring(0, nifIndex + 4));
                // A bare ".nif" with no name in front is rejected.
                if (path.Length > ".nif".Length) yield return path;
            }
        }

        /// <summary>
        /// Same scan as ExtractNifPaths but for ".dds" texture paths.
        /// </summary>
        private static IEnumerable<string> ExtractDdsPaths(byte[] data)
        {
            if (data == null || data.Length < 5)
                yield break;
            foreach (var token in ExtractPrintableTokens(data))
            {
                var ddsIndex = token.IndexOf(".dds", StringComparison.OrdinalIgnoreCase);
                if (ddsIndex < 0) continue;
                var path = NormalizeAssetPath(token.Substring(0, ddsIndex + 4));
                if (path.Length > ".dds".Length) yield return path;
            }
        }

        /// <summary>
        /// Splits raw bytes into runs of printable ASCII (32 to 126). Any other byte, including
        /// NUL, ends a run, so "a.nif\0b.nif" yields two tokens.
        /// </summary>
        private static IEnumerable<string> ExtractPrintableTokens(byte[] data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b >= 32 && b < 127)
                    sb.Append((char)b);
                else if (sb.Length != 0)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
            }
            if (sb.Length != 0)
                yield return sb.ToString();
        }

        /// <summary>
        /// Returns the largest start index among the folder markers, so the deepest root wins.
        /// Returning 0 means either a marker at the start or no marker at all.
        /// </summary>
        private static int LastPathStart(string value)
        {
            int best = 0;
            foreach (var marker in new[] { "meshes\\", "interface\\", "terrain\\", "actors\\", "workshop\\" })
            {
                int idx = value.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                    best = Math.Max(best, idx);
            }
            return best;
        }

        /// <summary>
        /// Mutable tree node used only while the quest field tree is built; ToWire then copies it
        /// into anonymous objects for the front end. FieldIndex is set only on leaf field rows so
        /// clicks can fetch FieldDetail.
        /// </summary>
        private sealed class QuestTreeNode
        {
            public string Text { get; set; }
            public int? FieldIndex { get; set; }
            public bool IsPointer { get; set; }
            public List<QuestTreeNode> Children { get; set; }

            /// <summary>
            /// Creates the child list on the first add, so leaf nodes keep Children null, which
            /// ToWire passes on as null.
            /// </summary>
            public QuestTreeNode Add(QuestTreeNode child)
            {
                (Children ??= new List<QuestTreeNode>()).Add(child);
                return child;
            }
        }

        /// <summary>
        /// Per-field override text: Summary replaces the list preview and Detail is appended in the
        /// field detail view.
        /// </summary>
        internal sealed class FaceMorphFieldAnnotation
        {
            public string Summary { get; set; }
            public string Detail { get; set; }
        }

        /// <summary>
        /// Alias id, kind label and name gathered from a quest's alias fields, used to label alias
        /// references.
        /// </summary>
        internal sealed class QuestAliasInfo
        {
            public int Id { get; set; }
            public string Kind { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Walks the QUST fields in order with a cursor, current, that section marker tags move.
        /// Each field is added under wherever the cursor points, so untagged fields attach to the
        /// last opened stage, objective, alias or section. Fields before any marker land in
        /// General.
        /// </summary>
        private object BuildQuestFieldTree(string recordType, ushort formVersion, IReadOnlyList<EsmField> fields, Dictionary<int, FaceMorphFieldAnnotation> annotations)
        {
            var aliases = BuildQuestAliasMap(fields);
            var root = new QuestTreeNode { Text = "General" };
            var stages = new QuestTreeNode { Text = "Stages" };
            var objectives = new QuestTreeNode { Text = "Objectives" };
            var questAliases = new QuestTreeNode { Text = "Aliases" };
            var publicEventData = new QuestTreeNode { Text = "Public Event Data" };
            var qqsModules = new QuestTreeNode { Text = "QQS / Modules" };

            // All fields up to the first section marker become children of General.
            QuestTreeNode current = root;
            QuestTreeNode currentStage = null;
            QuestTreeNode currentObjective = null;
            QuestTreeNode currentAlias = null;
            QuestTreeNode currentAliasEventData = null;
            QuestTreeNode currentAliasFillData = null;
            QuestTreeNode currentAliasConditions = null;
            int logEntryIndex = 0;
            int targetIndex = 0;

            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                annotations.TryGetValue(i, out var ann);
                switch (f.Tag)
                {
                    // Each INDX opens a new stage named from its 16-bit index and resets the log
                    // entry counter, so log entries are numbered per stage from 1.
                    case "INDX":
                        currentStage = stages.Add(new QuestTreeNode { Text = "Stage " + ReadQuestIndex(f.Data) });
                        current = currentStage;
                        logEntryIndex = 0;
                        break;
                    case "QSDT":
                        // A QSDT before any INDX is left under whatever the cursor points to,
                        // since there is no stage to attach it to.
                        if (currentStage != null)
                        {
                            current = currentStage.Add(new QuestTreeNode { Text = "Log Entry " + (++logEntryIndex) });
                        }
                        break;
                    case "QOBJ":
                        // QOBJ opens an objective and resets the target count, so targets are
                        // numbered per objective.
                        currentObjective = objectives.Add(new QuestTreeNode { Text = "Objective " + ReadQuestIndex(f.Data) });
                        current = currentObjective;
                        targetIndex = 0;
                        break;
                    case "QSTA":
                        if (currentObjective != null)
                        {
                            // Targets carry an alias id, so the label can show the alias name, for
                            // example "Target 1 - Alias 3 \"Boss\"".
                            var note = QuestAliasNote(f, aliases);
                            current = currentObjective.Add(new QuestTreeNode { Text = "Target " + (++targetIndex) + (note.Length == 0 ? "" : " - " + note) });
                        }
                        break;
                    case "ANAM":
                        // ANAM moves the cursor to the Aliases section and clears all alias state,
                        // so following fields attach to the section itself until an alias start
                        // tag appears.
                        current = questAliases;
                        currentAlias = null;
                        currentAliasEventData = null;
                        currentAliasFillData = null;
                        currentAliasConditions = null;
                        break;
                    case "ALST":
                    case "ALLS":
                    case "ALCS":
                        // Each alias start tag creates a fresh alias node and clears its
                        // sub-groups, so the event, fill and condition groups are created anew for
                        // each alias.
                        currentAlias = questAliases.Add(CreateQuestAliasNode(f, aliases));
                        current = currentAlias;
                        currentAliasEventData = null;
                        currentAliasFillData = null;
                        currentAliasConditions = null;
                        break;
                    case "ALED":
                        // The ALED field is placed under its alias; the reset after
                        // AddQuestFieldNode then returns the cursor to the Aliases section.
                        current = currentAlias ?? questAliases;
                        break;
                    case "ESAV":
                    case "ESDA":
                    case "ESRV":
                    case "ESRP":
                        if (currentAlias != null)
                        {
                            // Sub-groups are created lazily on their first field, so an alias
                            // without such fields shows no empty group.
                            currentAliasEventData ??= currentAlias.Add(new QuestTreeNode { Text = "Event Score Data" });
                            current = currentAliasEventData;
                        }
                        break;
                    case "CITC":
                    case "CTDA":
                    case "CIS1":
                    case "CIS2":
                    case "CIS3":
                    case "CIS4":
                    case "NEXT":
                        // Condition tags outside an alias leave the cursor unchanged, so stage or
                        // objective conditions stay under their stage or objective.
                        if (currentAlias != null)
                        {
                            currentAliasConditions ??= currentAlias.Add(new QuestTreeNode { Text = "Conditions" });
                            current = currentAliasConditions;
                        }
                        break;
                    case "ALID":
                    case "ALMI":
                        // ALID and ALMI return the cursor from a sub-group to the alias node
                        // itself.
                        if (currentAlias != null)
                            current = currentAlias;
                        break;
                    case "ALFI":
                    case "ALFR":
                    case "ALUA":
                    case "ALFA":
                    case "ALRT":
                    case "ALEQ":
                    case "ALEA":
                    case "ALCO":
                    case "ALCA":
                    case "ALCL":
                    case "ALNA":
                    case "ALNT":
                    case "ALFE":
                    case "ALFD":
                    case "ALCC":
                    case "ALLA":
                    case "SPOR":
                    case "OCOR":
                    case "GWOR":
                    case "ECOR":
                    case "ALDN":
                    case "ALFV":
                    case "ALDI":
                    case "ALSP":
                    case "ALFC":
                    case "ALFF":
                    case "ALPC":
                    case "VTCK":
                    case "ALFL":
                    case "KNAM":
                        // Fill tags outside any alias do not move the cursor.
                        if (currentAlias != null)
                        {
                            currentAliasFillData ??= currentAlias.Add(new QuestTreeNode { Text = "Fill Data" });
                            current = currentAliasFillData;
                        }
                        break;
                    case "QARV":
                    case "QARF":
                    case "QARP":
                    case "PEDF":
                    case "PEPI":
                    case "PERM":
                    case "PERT":
                    case "PEWI":
                    case "PEWR":
                        // These tags switch the cursor to a top-level section regardless of any
                        // open alias; the alias state is kept, so a later alias-specific tag can
                        // return to it.
                        current = publicEventData;
                        break;
                    case "QQSD":
                    case "QQSK":
                    case "QQSV":
                    case "QTFS":
                    case "QMDE":
                        current = qqsModules;
                        break;
                }

                // Placement happens after the switch, so a marker field itself becomes the first
                // child of the node it opened.
                AddQuestFieldNode(current, recordType, formVersion, i, f, ann, aliases);

                // The reset comes after placement so the ALED field stays under its own alias.
                if (f.Tag == "ALED")
                {
                    currentAlias = null;
                    currentAliasEventData = null;
                    currentAliasFillData = null;
                    currentAliasConditions = null;
                    current = questAliases;
                }
            }

            var sections = new List<QuestTreeNode> { root, stages, objectives, questAliases, publicEventData, qqsModules };
            // Sections without children are omitted, so a quest with no objectives shows no
            // Objectives node.
            return ToWire(sections.Where(s => s.Children != null && s.Children.Count > 0));
        }

        /// <summary>
        /// Recursively copies the tree into anonymous objects; Children stays null for leaves.
        /// </summary>
        private static List<object> ToWire(IEnumerable<QuestTreeNode> nodes)
        {
            return nodes.Select(n => (object)new
            {
                Text = n.Text,
                FieldIndex = n.FieldIndex,
                IsPointer = n.IsPointer,
                Children = n.Children == null ? null : ToWire(n.Children)
            }).ToList();
        }

        /// <summary>
        /// Label format is "TAG - Friendly (size): summary  [alias note]", with the summary cut to
        /// 150 characters. IsPointer is set when the first four bytes name an indexed record.
        /// </summary>
        private void AddQuestFieldNode(QuestTreeNode parent, string recordType, ushort formVersion, int index, EsmField field, FaceMorphFieldAnnotation annotation, IReadOnlyDictionary<int, QuestAliasInfo> aliases)
        {
            var friendly = EsmSchemas.FriendlyName(recordType, field.Type) ?? "Field";
            var summary = FieldSummary(recordType, formVersion, field, annotation);
            var label = $"{field.Tag} - {friendly} ({field.Data.Length})";
            if (!string.IsNullOrWhiteSpace(summary))
                label += ": " + TrimTreeText(summary, 150);
            var aliasNote = QuestAliasNote(field, aliases);
            if (!string.IsNullOrWhiteSpace(aliasNote))
                label += "  [" + aliasNote + "]";

            parent.Add(new QuestTreeNode { Text = label, FieldIndex = index, IsPointer = PointerTarget(field) != 0 });
        }

        /// <summary>
        /// Uses the pre-built alias map when the id is known. Otherwise it falls back to the tag's
        /// kind and the raw id, or "?" when the field is shorter than four bytes.
        /// </summary>
        private static QuestTreeNode CreateQuestAliasNode(EsmField field, IReadOnlyDictionary<int, QuestAliasInfo> aliases)
        {
            var info = QuestAliasInfoForField(field, aliases);
            var kind = info?.Kind ?? QuestAliasKind(field.Tag);
            var id = info != null ? info.Id.ToString() : ReadQuestAliasId(field.Data);
            var name = info != null && !string.IsNullOrWhiteSpace(info.Name) ? " - " + info.Name : "";
            return new QuestTreeNode { Text = kind + " " + id + name };
        }

        /// <summary>
        /// Pre-pass over all fields that builds alias id to kind and name before the tree is built,
        /// so references that appear before an alias's definition can still show its name.
        /// </summary>
        private static Dictionary<int, QuestAliasInfo> BuildQuestAliasMap(IReadOnlyList<EsmField> fields)
        {
            var map = new Dictionary<int, QuestAliasInfo>();
            QuestAliasInfo current = null;

            foreach (var f in fields)
            {
                switch (f.Tag)
                {
                    case "ALST":
                    case "ALLS":
                    case "ALCS":
                        current = null;
                        // Ids above int.MaxValue are skipped, and current stays null, so a
                        // following ALID is not attached to any alias.
                        if (!TryReadU32(f.Data, out var rawId) || rawId > int.MaxValue)
                            break;

                        var id = (int)rawId;
                        // A repeated alias id reuses the existing entry and only updates its kind,
                        // so the name from an earlier ALID is kept unless a later one overwrites
                        // it.
                        if (!map.TryGetValue(id, out current))
                        {
                            current = new QuestAliasInfo { Id = id };
                            map[id] = current;
                        }
                        current.Kind = QuestAliasKind(f.Tag);
                        break;

                    case "ALID":
                        if (current != null)
                            current.Name = ReadString(f.Data);
                        break;

                    case "ALED":
                        current = null;
                        break;
                }
            }

            return map;
        }

        private static QuestAliasInfo QuestAliasInfoForField(EsmField field, IReadOnlyDictionary<int, QuestAliasInfo> aliases)
        {
            // Returns null when the field carries no alias id or the id is not in the map.
            if (aliases == null || !TryReadAliasId(field, out var id))
                return null;
            return aliases.TryGetValue(id, out var info) ? info : null;
        }

        private static string QuestAliasNote(EsmField field, IReadOnlyDictionary<int, QuestAliasInfo> aliases)
        {
            if (aliases == null || !TryReadAliasId(field, out var id)) return "";
            // Negative ids, possible from signed reads, are shown without a name lookup.
            if (id < 0) return $"Alias {id}";
            if (!aliases.TryGetValue(id, out var info))
                return $"Alias {id}";
            var name = string.IsNullOrWhiteSpace(info.Name) ? "" : " \"" + info.Name + "\"";
            return $"Alias {id}{name}";
        }

        /// <summary>
        /// Reads an alias id according to the tag: unsigned 32-bit for alias start tags, signed
        /// 32-bit for the reference tags, signed 16-bit for ALCA, and for CTDA a signed 32-bit at
        /// offset 28. Short data returns false.
        /// </summary>
        private static bool TryReadAliasId(EsmField field, out int id)
        {
            id = 0;
            switch (field.Tag)
            {
                case "ALST":
                case "ALLS":
                case "ALCS":
                    if (!TryReadU32(field.Data, out var rawAlias) || rawAlias > int.MaxValue)
                        return false;
                    id = (int)rawAlias;
                    return true;

                case "ALCC":
                case "QSTA":
                case "ALFI":
                case "ALFA":
                case "ALEA":
                case "ALNA":
                    if (field.Data == null || field.Data.Length < 4)
                        return false;
                    id = BitConverter.ToInt32(field.Data, 0);
                    return true;

                case "ALCA":
                    if (field.Data == null || field.Data.Length < 2)
                        return false;
                    id = BitConverter.ToInt16(field.Data, 0);
                    return true;

                case "CTDA":
                    if (field.Data == null || field.Data.Length < 32)
                        return false;
                    // CTDA fields count only when the 32-bit value at offset 20 equals 5; other
                    // conditions are not treated as alias references.
                    if (BitConverter.ToUInt32(field.Data, 20) != 5)
                        return false;
                    id = BitConverter.ToInt32(field.Data, 28);
                    return true;

                default:
                    return false;
            }
        }

        private static bool TryReadU32(byte[] data, out uint value)
        {
            value = 0;
            // Fields shorter than four bytes report false and leave value at 0.
            if (data == null || data.Length < 4)
                return false;
            value = BitConverter.ToUInt32(data, 0);
            return true;
        }

        private static string ReadQuestAliasId(byte[] data)
        {
            return TryReadU32(data, out var id) ? id.ToString() : "?";
        }

        private static string QuestAliasKind(string fieldTag)
        {
            // Tags other than the three alias start tags fall back to the generic "Alias" label.
            return fieldTag switch
            {
                "ALST" => "Reference Alias",
                "ALLS" => "Location Alias",
                "ALCS" => "Ref Collection Alias",
                _ => "Alias",
            };
        }

        private static string CombineDetails(string detail, string aliasNote)
        {
            // With a face morph detail and an alias note, the result is the detail, a blank line,
            // then "Alias Reference: …"; either one alone is returned by itself.
            if (string.IsNullOrWhiteSpace(aliasNote))
                return detail;
            var row = "Alias Reference: " + aliasNote;
            return string.IsNullOrWhiteSpace(detail) ? row : detail + Environment.NewLine + Environment.NewLine + row;
        }

        private string FieldSummary(string recordType, ushort formVersion, EsmField field, FaceMorphFieldAnnotation annotation)
        {
            // Face morph and tint annotations take priority, then the schema summary, then the
            // generic preview. The preview's localized flag comes from the last
            // BuildFaceMorphAnnotations call.
            if (annotation != null && !string.IsNullOrWhiteSpace(annotation.Summary))
                return annotation.Summary;
            return EsmSchemas.Summarize(recordType, field.Type, field.Data, formVersion, StringResolver)
                ?? PreviewOf(field.Type, field.Data, _currentLocalizedForSummary, StringResolver);
        }

        private static string TrimTreeText(string value, int max)
        {
            // Example: a 200-character summary with max 150 becomes its first 147 characters plus
            // "...".
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            return value.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        private static string ReadQuestIndex(byte[] data)
        {
            // Stage and objective labels show "?" when the index field is shorter than two bytes.
            if (data == null || data.Length < 2) return "?";
            return BitConverter.ToUInt16(data, 0).ToString();
        }

        /// <summary>
        /// Builds summary and detail overrides for NPC_ face morph, body morph and face tint
        /// fields, keyed by field index. Pairs are matched by order: an index field sets state that
        /// the next data field consumes and clears.
        /// </summary>
        private Dictionary<int, FaceMorphFieldAnnotation> BuildFaceMorphAnnotations(EsmNode record, IReadOnlyList<EsmField> fields)
        {
            // Set for every record type, not just NPC_, because FieldSummary's fallback preview
            // reads it for whatever record is being shown.
            _currentLocalizedForSummary = record?.PluginLocalized ?? false;
            var result = new Dictionary<int, FaceMorphFieldAnnotation>();
            if (record == null || fields == null || !string.Equals(record.Tag, "NPC_", StringComparison.Ordinal))
                return result;

            // Region names come from the NPC's race record, so they appear only when that race's
            // plugin is indexed; otherwise the label is "region N".
            var regionNames = ResolveNpcFaceMorphRegionNames(fields);
            uint? currentIndex = null;
            string currentName = null;
            short? tintType = null;
            ushort? tintIndex = null;

            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                // FMRI fields shorter than four bytes are ignored, so the next FMRS is labelled
                // "<unpaired>".
                if (f.Tag == "FMRI" && f.Data.Length >= 4)
                {
                    uint idx = BitConverter.ToUInt32(f.Data, 0);
                    var name = regionNames.TryGetValue(idx, out var regionName) ? regionName : $"region {idx}";
                    currentIndex = idx;
                    currentName = name;
                    result[i] = new FaceMorphFieldAnnotation
                    {
                        Summary = $"Index {idx} ({name})",
                        Detail = $"Face morph region index\r\nIndex: {idx}\r\nRegion: {name}\r\nThe following FMRS field contains this region's sculpt values."
                    };
                }
                else if (f.Tag == "FMRS")
                {
                    var values = ReadFloatArray(f.Data);
                    string region = currentName ?? "<unpaired>";
                    string index = currentIndex.HasValue ? currentIndex.Value.ToString() : "<none>";
                    result[i] = new FaceMorphFieldAnnotation
                    {
                        Summary = FormatFaceMorphSummary(region, values),
                        Detail = FormatFaceMorphDetail(index, region, values)
                    };
                    // State is cleared after each FMRS so one FMRI never labels two value sets.
                    currentIndex = null;
                    currentName = null;
                }
                else if (f.Tag == "MRSV")
                {
                    var values = ReadFloatArray(f.Data);
                    result[i] = new FaceMorphFieldAnnotation
                    {
                        Summary = FormatBodyMorphSummary(values),
                        Detail = FormatBodyMorphDetail(values)
                    };
                }
                else if (f.Tag == "TETI" && f.Data.Length >= 4)
                {
                    // TETI holds a signed 16-bit type at offset 0 and an unsigned 16-bit index at
                    // offset 2; both are kept for the next TEND.
                    var type = BitConverter.ToInt16(f.Data, 0);
                    var index = BitConverter.ToUInt16(f.Data, 2);
                    tintType = type;
                    tintIndex = index;
                    result[i] = new FaceMorphFieldAnnotation
                    {
                        Summary = $"Type {FaceTintTypeName(type)}, Index {index}",
                        Detail = FormatFaceTintIndexDetail(type, index)
                    };
                }
                else if (f.Tag == "TEND")
                {
                    result[i] = new FaceMorphFieldAnnotation
                    {
                        Summary = FormatFaceTintDataSummary(f.Data, tintType, tintIndex),
                        Detail = FormatFaceTintDataDetail(f.Data, tintType, tintIndex)
                    };
                    // Cleared after each TEND so a second TEND without its own TETI shows "Tint
                    // data" with no index.
                    tintType = null;
                    tintIndex = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the first RNAM with at least four bytes as the race FormID, then pairs each FMRI
        /// index in the race record with the FMRN name that follows it.
        /// </summary>
        private Dictionary<uint, string> ResolveNpcFaceMorphRegionNames(IReadOnlyList<EsmField> npcFields)
        {
            var result = new Dictionary<uint, string>();
            uint race = 0;
            foreach (var f in npcFields)
            {
                if (f.Tag == "RNAM" && f.Data.Length >= 4)
                {
                    race = BitConverter.ToUInt32(f.Data, 0);
                    break;
                }
            }
            // A missing RNAM or a race outside the index returns an empty map, and callers fall
            // back to numeric region labels.
            if (race == 0 || !_formIndex.TryGetValue(race, out var raceNode)) return result;

            uint? pendingIndex = null;
            foreach (var f in raceNode.Fields())
            {
                if (f.Tag == "FMRI" && f.Data.Length >= 4)
                {
                    pendingIndex = BitConverter.ToUInt32(f.Data, 0);
                    continue;
                }
                if (f.Tag == "FMRN" && pendingIndex.HasValue)
                {
                    var name = DecodeFaceMorphRegionName(f.Data);
                    // Blank names are stored as "region N" so the caller still gets an entry for
                    // the index.
                    result[pendingIndex.Value] = string.IsNullOrWhiteSpace(name) ? $"region {pendingIndex.Value}" : name;
                    pendingIndex = null;
                }
            }

            return result;
        }

        private string DecodeFaceMorphRegionName(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            // Four-byte data is read as a string id, shown as "lstring 0x…" when unresolved; other
            // lengths are read as NUL-terminated text.
            if (data.Length == 4)
            {
                var id = BitConverter.ToUInt32(data, 0);
                return StringResolver?.Invoke(id) ?? $"lstring 0x{id:X8}";
            }
            return ReadString(data);
        }

        private static float[] ReadFloatArray(byte[] data)
        {
            if (data == null || data.Length < 4) return Array.Empty<float>();
            // Trailing bytes beyond a multiple of four are ignored. For example 10 bytes give 2
            // floats, and under 4 bytes give an empty array.
            int count = data.Length / 4;
            var values = new float[count];
            for (int i = 0; i < count; i++)
                values[i] = BitConverter.ToSingle(data, i * 4);
            return values;
        }

        /// <summary>
        /// Example: values [1, 0, 0.5, 0, 0, 0, 1] give "Jaw: T=(1, 0, 0.5), R=(0, 0, 0), Scale=1".
        /// Fewer than three values show only the count.
        /// </summary>
        private static string FormatFaceMorphSummary(string region, float[] values)
        {
            if (values == null || values.Length == 0) return region + ": <empty>";
            string vector = values.Length >= 3
                ? $"T=({Fmt(values[0])}, {Fmt(values[1])}, {Fmt(values[2])})"
                : $"values={values.Length}";
            string rotation = values.Length >= 6
                ? $", R=({Fmt(values[3])}, {Fmt(values[4])}, {Fmt(values[5])})"
                : "";
            string scale = values.Length >= 7 ? ", Scale=" + Fmt(values[6]) : "";
            return $"{region}: {vector}{rotation}{scale}";
        }

        /// <summary>
        /// Lists the values in groups by position: 0–2, 3–5, 6, 7–8, then any trailing values,
        /// followed by every raw float.
        /// </summary>
        private static string FormatFaceMorphDetail(string indexText, string region, float[] values)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Face morph sculpt values for {region}");
            sb.AppendLine($"FMRI index: {indexText}");
            if (values == null || values.Length == 0)
            {
                sb.AppendLine("No float values were present.");
                return sb.ToString().TrimEnd();
            }

            if (values.Length >= 3)
                sb.AppendLine($"Translation: X {Fmt(values[0])}, Y {Fmt(values[1])}, Z {Fmt(values[2])}  (preview applies translation to face bones at scale {0.5f:0.###})");
            if (values.Length >= 6)
                sb.AppendLine($"Rotation/intensity: X {Fmt(values[3])}, Y {Fmt(values[4])}, Z {Fmt(values[5])}");
            if (values.Length >= 7)
                sb.AppendLine($"Scale intensity: {Fmt(values[6])}");
            if (values.Length >= 9)
                sb.AppendLine($"Unused/extra: {Fmt(values[7])}, {Fmt(values[8])}");
            if (values.Length > 9)
                sb.AppendLine($"Trailing values: {string.Join(", ", values.Skip(9).Select(Fmt))}");
            sb.AppendLine($"Raw floats: {string.Join(", ", values.Select(Fmt))}");
            return sb.ToString().TrimEnd();
        }

        private static string FormatBodyMorphSummary(float[] values)
        {
            // Fewer than five floats are reported as truncated rather than partly labelled.
            if (values == null || values.Length < 5) return "Body morphs: <truncated>";
            return $"Head={Fmt(values[0])}, Upper={Fmt(values[1])}, Arms={Fmt(values[2])}, Lower={Fmt(values[3])}, Legs={Fmt(values[4])}";
        }

        /// <summary>
        /// Labels the first five floats by body region, followed by a fixed description text; any
        /// values after the fifth are listed as trailing.
        /// </summary>
        private static string FormatBodyMorphDetail(float[] values)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Body morph region values");
            if (values == null || values.Length < 5)
            {
                sb.AppendLine("MRSV did not contain the expected 5 float values.");
                if (values != null && values.Length > 0)
                    sb.AppendLine($"Raw floats: {string.Join(", ", values.Select(Fmt))}");
                return sb.ToString().TrimEnd();
            }

            sb.AppendLine($"Head:        {Fmt(values[0])}");
            sb.AppendLine($"Upper Torso: {Fmt(values[1])}");
            sb.AppendLine($"Arms:        {Fmt(values[2])}");
            sb.AppendLine($"Lower Torso: {Fmt(values[3])}");
            sb.AppendLine($"Legs:        {Fmt(values[4])}");
            sb.AppendLine();
            sb.AppendLine("NPC Visual applies this as an approximate regional width/depth deformation before face morphs:");
            sb.AppendLine("Head affects head-part meshes; upper/lower/legs are vertical body bands; arms are weighted toward the outside of the silhouette.");
            if (values.Length > 5)
                sb.AppendLine($"Trailing values: {string.Join(", ", values.Skip(5).Select(Fmt))}");
            return sb.ToString().TrimEnd();
        }

        private static string FormatFaceTintIndexDetail(short dataType, ushort index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Face tint layer index");
            sb.AppendLine($"Data Type: {dataType} ({FaceTintTypeName(dataType)})");
            sb.AppendLine($"Index:     {index}");
            sb.AppendLine();
            sb.AppendLine("The following TEND field carries this layer's value, optional color, and optional template color index.");
            return sb.ToString().TrimEnd();
        }

        private static string FormatFaceTintDataSummary(byte[] data, short? dataType, ushort? index)
        {
            // Without a preceding TETI the prefix has no index; with an index but no type, -1 maps
            // the type to "Unknown".
            string prefix = index.HasValue ? $"Tint {index.Value} ({FaceTintTypeName(dataType ?? -1)}): " : "Tint data: ";
            if (data == null || data.Length == 0) return prefix + "<empty>";
            // The first byte is a percentage. For example byte 50 gives Value=0.5, and with seven
            // or more bytes the colour bytes 1–3 and the 16-bit template index at offset 5 follow.
            float value = data[0] / 100f;
            if (data.Length >= 7)
                return prefix + $"Value={Fmt(value)}, RGB({data[1]}, {data[2]}, {data[3]}), Template={BitConverter.ToInt16(data, 5)}";
            return prefix + $"Value={Fmt(value)}";
        }

        private static string FormatFaceTintDataDetail(byte[] data, short? dataType, ushort? index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Face tint layer data");
            if (index.HasValue) sb.AppendLine($"Index: {index.Value}");
            if (dataType.HasValue) sb.AppendLine($"Data Type: {dataType.Value} ({FaceTintTypeName(dataType.Value)})");
            if (data == null || data.Length == 0)
            {
                sb.AppendLine("No payload bytes were present.");
                return sb.ToString().TrimEnd();
            }

            sb.AppendLine($"Value: {Fmt(data[0] / 100f)}");
            // Seven or more bytes give value, RGB, alpha at byte 4 and the template index at bytes
            // 5–6. Two to six bytes are dumped from byte 1, and bytes past the seventh are dumped
            // separately.
            if (data.Length >= 7)
            {
                sb.AppendLine($"Color: RGB({data[1]}, {data[2]}, {data[3]})");
                sb.AppendLine($"Alpha: {data[4]}");
                sb.AppendLine($"Template Color Index: {BitConverter.ToInt16(data, 5)}");
            }
            else if (data.Length > 1)
            {
                sb.AppendLine($"Trailing bytes: {BitConverter.ToString(data, 1)}");
            }
            if (data.Length > 7)
                sb.AppendLine($"Trailing bytes: {BitConverter.ToString(data, 7)}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Type numbers 0, 1 and 2 are named; anything else, including the -1 placeholder, is
        /// "Unknown".
        /// </summary>
        private static string FaceTintTypeName(short value)
            => value switch
            {
                0 => "Value",
                1 => "Color",
                2 => "Value/Color",
                _ => "Unknown"
            };

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, using the current culture: 0.5 prints
        /// as "0.5" and 2.0 as "2".
        /// </summary>
        private static string Fmt(float value) => value.ToString("0.###");

        /// <summary>
        /// Treats the first four bytes of any field as a possible FormID and reports it only when
        /// non-zero and indexed, so whether a field counts as a pointer depends on which plugins
        /// are resident.
        /// </summary>
        private uint PointerTarget(EsmField f)
        {
            if (f.Data.Length < 4) return 0;
            uint id = BitConverter.ToUInt32(f.Data, 0);
            return id != 0 && _formIndex.ContainsKey(id) ? id : 0;
        }

        private string FormatRef(uint formId)
        {
            // Known records print as "TAG 0xXXXXXXXX \"EditorId\""; unknown ones print only the
            // hex FormID.
            if (_formIndex.TryGetValue(formId, out var n))
            {
                string edid = string.IsNullOrEmpty(n.EditorId) ? "" : " \"" + n.EditorId + "\"";
                return $"{n.Tag} 0x{formId:X8}{edid}";
            }
            return $"0x{formId:X8}";
        }

        // -------------------------------------------------------- previews

        private static string PreviewOf(uint type, byte[] data, bool localized, Func<uint, string> resolver)
        {
            // Interpretations are tried in a fixed order: localized string id, FormID with a
            // reference label, text, then a rendering chosen by byte length.
            if (data.Length == 0) return "<empty>";

            // A string id is resolved only for localized plugins and field types the classifier
            // marks as reliable; when unresolved, the raw id is still shown.
            if (localized && data.Length == 4 && EsmFieldTypes.IsReliableLString(type))
            {
                uint sid = BitConverter.ToUInt32(data);
                var text = resolver?.Invoke(sid);
                if (!string.IsNullOrEmpty(text)) return $"\"{text}\"  (lstring 0x{sid:X8})";
                return $"lstring 0x{sid:X8}";
            }

            if (data.Length == 4)
            {
                uint fid = BitConverter.ToUInt32(data);
                // Any 4-byte value that passes the plausibility check and has a reference label is
                // shown as a FormID, even in fields that are not references.
                if (EsmFieldTypes.IsPlausibleFormId(fid))
                {
                    var refLabel = EsmReferences.Resolve(fid);
                    if (!string.IsNullOrEmpty(refLabel))
                        return $"0x{fid:X8} ({refLabel})";
                }
            }

            if (EsmFieldTypes.IsString(type) || EsmFieldTypes.IsLString(type))
            {
                // String-typed fields fall through to the length-based cases when their bytes do
                // not look like text.
                if (LooksLikeText(data)) return Quote(ReadString(data));
            }
            switch (data.Length)
            {
                case 1: return $"{data[0]}  (0x{data[0]:X2})";
                case 2:
                    {
                        ushort u = BitConverter.ToUInt16(data);
                        short s = BitConverter.ToInt16(data);
                        // Two bytes show unsigned and hex, plus the signed value when negative.
                        // For example FF FF shows "65535  (0xFFFF, i16 -1)".
                        return $"{u}  (0x{u:X4}{(s < 0 ? $", i16 {s}" : "")})";
                    }
                case 4: return Describe4(data);
                case 8:
                    {
                        ulong v = BitConverter.ToUInt64(data);
                        return $"0x{v:X16}  (u64 {v})";
                    }
                default:
                    // Other sizes try text first, then show up to 24 hex bytes with an ellipsis
                    // when longer.
                    if (LooksLikeText(data)) return Quote(ReadString(data));
                    var sb = new StringBuilder();
                    for (int i = 0; i < Math.Min(data.Length, 24); i++) sb.Append(data[i].ToString("X2")).Append(' ');
                    if (data.Length > 24) sb.Append("…");
                    return sb.ToString().TrimEnd();
            }
        }

        private static string Describe4(byte[] d)
        {
            uint u = BitConverter.ToUInt32(d);
            int i = BitConverter.ToInt32(d);
            float f = BitConverter.ToSingle(d);
            var sb = new StringBuilder($"0x{u:X8}  (u32 {u}");
            if (i < 0) sb.Append($", i32 {i}");
            float af = Math.Abs(f);
            // The float reading is added only when it is exactly zero or finite with a magnitude
            // between 0.001 and 1e9. This keeps small integer bit patterns, which read as tiny
            // denormal floats, from showing a meaningless float.
            if (f == 0f || (!float.IsNaN(f) && !float.IsInfinity(f) && af >= 0.001f && af < 1e9f))
                sb.Append($", flt {f:0.###}");
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Requires every non-NUL byte to be printable ASCII and at least two printable bytes
        /// before the first NUL. "AB\0" passes; "\0AB" fails because nothing printable comes before
        /// the NUL.
        /// </summary>
        private static bool LooksLikeText(byte[] d)
        {
            if (d.Length < 2) return false;
            int printable = 0; bool sawNul = false;
            foreach (var b in d)
            {
                if (b == 0) { sawNul = true; continue; }
                if (b < 32 || b > 126) return false;
                if (!sawNul) printable++;
            }
            return printable >= 2;
        }

        private static string ReadString(byte[] d)
        {
            // Decoding stops at the first NUL, or uses the whole array when there is none.
            int n = Array.IndexOf(d, (byte)0);
            return Encoding.UTF8.GetString(d, 0, n < 0 ? d.Length : n);
        }

        private static string Quote(string s) => "\"" + s + "\"";

        /// <summary>
        /// Each row shows the offset, 16 hex columns padded with blanks on a short last row, and an
        /// ASCII column with '.' for non-printable bytes. Example: 20 bytes give rows at 00000000
        /// and 00000010, the second with four bytes.
        /// </summary>
        private static string HexDump(byte[] data, int max = 8192)
        {
            int len = Math.Min(data.Length, max);
            var sb = new StringBuilder(len * 4);
            for (int i = 0; i < len; i += 16)
            {
                sb.Append(i.ToString("X8")).Append("  ");
                int row = Math.Min(16, len - i);
                for (int j = 0; j < 16; j++) sb.Append(j < row ? data[i + j].ToString("X2") + " " : "   ");
                sb.Append(' ');
                for (int j = 0; j < row; j++)
                {
                    byte b = data[i + j];
                    sb.Append(b < 32 || b > 126 ? '.' : (char)b);
                }
                sb.AppendLine();
            }
            // Only the first 8,192 bytes are dumped, and a footer states how many more remain.
            if (data.Length > max) sb.AppendLine($"… ({data.Length - max} more bytes)");
            return sb.ToString();
        }

        private static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes;
            int u = 0;
            // Divides by 1024 until below 1024 or at GB. Example: 1,536 gives "1.5 KB", 5,242,880
            // gives "5 MB", and 500 gives "500 B".
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return $"{v:0.#} {units[u]}";
        }

        private static string TopLevelGroupSortName(EsmNode node)
        {
            // Only top-level record groups (type 0) sort by friendly name; other nodes sort by
            // their label.
            if (node?.IsGroup != true || node.GroupType != 0)
                return node?.Label ?? "";

            var signature = node.GroupLabelText;
            return RecordTypeName(signature) ?? signature;
        }

        private static string TreeLabel(EsmNode node)
        {
            if (node == null) return "";
            if (node.IsGroup)
            {
                string label = node.GroupLabelText;
                // Type 0 groups get the friendly name added, for example "GRUP WEAP - Weapon (type
                // 0) [42]", where 42 is the direct child count.
                if (node.GroupType == 0)
                {
                    var name = RecordTypeName(label);
                    if (!string.IsNullOrEmpty(name)) label += " - " + name;
                }
                return $"GRUP {label} (type {node.GroupType}) [{node.Children.Count}]";
            }

            var recordName = RecordTypeName(node.Tag);
            var tag = string.IsNullOrEmpty(recordName) ? node.Tag : node.Tag + " - " + recordName;
            var comp = node.Compressed ? " *" : "";
            var edid = string.IsNullOrEmpty(node.EditorId) ? "" : "  \"" + node.EditorId + "\"";
            // Record rows show tag and name, FormID, quoted editor id, form version, resource id,
            // and a trailing asterisk when compressed.
            return $"{tag}  {node.FormId:X8}{edid}  fv{node.FormVersion}  res:{node.ResourceId:X8}{comp}";
        }

        private static string RecordTypeName(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature)) return null;
            return RecordTypeNames.TryGetValue(signature, out var name) ? name : null;
        }

        /// <summary>
        /// Exposes the signature-to-name table to other internal callers.
        /// </summary>
        internal static string DisplayName(string signature) => RecordTypeName(signature);

        internal bool HasPlugins { get { lock (_sync) return _plugins.Count > 0; } }

        /// <summary>
        /// Parses every plugin in discovery order so the index covers as much as fits. With a small
        /// budget, later parses can evict earlier plugins.
        /// </summary>
        internal void EnsureAllPluginsParsed()
        {
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    PushStatus($"Parsing {entry.Plugin.Name}…");
                    EnsureLoaded(entry);
                }
            }
        }

        /// <summary>
        /// Counts records per signature across all plugins. A FormID present in several plugins is
        /// counted once per plugin that holds it.
        /// </summary>
        internal Dictionary<string, int> CountRecordSignatures()
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n => { counts.TryGetValue(n.Tag, out var c); counts[n.Tag] = c + 1; });
                }
            }
            return counts;
        }

        /// <summary>
        /// Scan every plugin for records whose signature is in <paramref name="signatures"/>.
        /// Returns up to <paramref name="limit"/> rows (node id for jump-to, formId hex, editorId,
        /// signature, record type name, plugin name) plus the total match count found (which may exceed
        /// rows returned if capped).
        /// </summary>
        internal (List<object> rows, int total) QueryRecords(HashSet<string> signatures, string filter, int limit)
        {
            var rows = new List<object>();
            int total = 0;
            // The filter is trimmed; an empty or null filter matches every record of the requested
            // signatures.
            string f = filter?.Trim();
            bool hasFilter = !string.IsNullOrEmpty(f);
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        if (!signatures.Contains(n.Tag)) return;
                        string eid = null;
                        // Editor id read failures are swallowed so one bad record cannot abort the
                        // scan.
                        try { eid = n.EditorId; } catch { }
                        var fid = n.FormId.ToString("X8");
                        // Matches on a case-insensitive substring of the eight-digit hex FormID or
                        // of the editor id. For example "12AB" matches FormID 000012AB and an
                        // editor id containing "12ab".
                        if (hasFilter && !fid.Contains(f, StringComparison.OrdinalIgnoreCase)
                            && (eid == null || !eid.Contains(f, StringComparison.OrdinalIgnoreCase)))
                            return;
                        total++;
                        // Only the first limit matches get rows and node ids, but total keeps
                        // counting all matches. Loading later plugins can evict earlier ones and
                        // invalidate ids already placed in rows.
                        if (rows.Count < limit)
                        {
                            var nodeId = GetOrAssignId(entry, n);
                            rows.Add(new
                            {
                                Id = nodeId,
                                FormId = fid,
                                EditorId = eid ?? "",
                                Signature = n.Tag,
                                Name = RecordTypeName(n.Tag) ?? "",
                                Plugin = entry.Plugin.Name
                            });
                        }
                    });
                }
            }
            return (rows, total);
        }

        /// <summary>
        /// Depth-first, pre-order visit of every record with a non-zero FormID, with groups entered
        /// but not reported.
        /// </summary>
        private static void WalkRecords(IReadOnlyList<EsmNode> nodes, Action<EsmNode> onRecord)
        {
            foreach (var n in nodes)
            {
                if (!n.IsGroup && n.FormId != 0) onRecord(n);
                if (n.Children.Count > 0) WalkRecords(n.Children, onRecord);
            }
        }

        /// <summary>Resolve FormIDs to tree-node rows (id, formId, editorId, signature) for display.</summary>
        internal List<object> RowsForFormIds(IReadOnlyCollection<uint> formIds, int limit)
        {
            // Copied into a set so the per-record membership test is constant time and duplicate
            // inputs collapse.
            var want = new HashSet<uint>(formIds);
            var rows = new List<object>();
            var seen = new HashSet<uint>();
            if (want.Count == 0) return rows;
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        // The seen set keeps only the first plugin's record for each FormID, in
                        // discovery order.
                        if (rows.Count >= limit || !want.Contains(n.FormId) || !seen.Add(n.FormId)) return;
                        string eid = null;
                        try { eid = n.EditorId; } catch { }
                        rows.Add(new { Id = GetOrAssignId(entry, n), FormId = n.FormId.ToString("X8"), EditorId = eid ?? "", Signature = n.Tag });
                    });
                    // Stops opening further plugins once the limit is reached, which also avoids
                    // extra parsing and eviction.
                    if (rows.Count >= limit) break;
                }
            }
            return rows;
        }

        /// <summary>
        /// Scan every plugin for records whose decompressed data contains the literal FormID.
        /// Returns up to <paramref name="limit"/> distinct referencing records (node id, formId hex, editorId,
        /// signature, the referencing field tag, and a reference category).
        /// </summary>
        internal (List<object> rows, bool capped) ReferencesTo(uint target, int limit)
        {
            // Results are keyed by the referencing record's FormID, so a later plugin's record
            // with the same FormID replaces the earlier row.
            var byId = new Dictionary<uint, object>();
            bool capped = false;
            if (target == 0) return (new List<object>(), false);
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        if (n.FormId == target) return; // skip self
                        // Once the limit is reached, only records already in the result are
                        // re-examined; capped is set at the first new record met, before checking
                        // whether it refers to the target at all.
                        if (byId.Count >= limit && !byId.ContainsKey(n.FormId)) { capped = true; return; }
                        byte[] data;
                        try { data = n.GetData(); } catch { return; }
                        string via = null;
                        foreach (var f in EsmReader.ReadFields(data))
                        {
                            var fd = f.Data;
                            // Scans each field in 4-byte steps from its start, so only FormIDs at
                            // offsets 0, 4, 8 and so on are found, and the first matching field's
                            // tag becomes Via.
                            for (int i = 0; i + 4 <= fd.Length; i += 4)
                            {
                                if (BitConverter.ToUInt32(fd, i) == target) { via = f.Tag; break; }
                            }
                            if (via != null) break;
                        }
                        if (via == null) return;
                        string eid = null;
                        try { eid = n.EditorId; } catch { }
                        byId[n.FormId] = new { Id = GetOrAssignId(entry, n), FormId = n.FormId.ToString("X8"), EditorId = eid ?? "", Signature = n.Tag, Via = via, Kind = ClassifyReference(n.Tag, via) };
                    });
                }
            }
            return (byId.Values.ToList(), capped);
        }

        /// <summary>
        /// Maps the referencing field tag, and for NAME also the record signature, to a category
        /// label; unknown tags give "Field TAG".
        /// </summary>
        private static string ClassifyReference(string sig, string via)
        {
            switch (via)
            {
                case "NAME":
                    switch (sig)
                    {
                        case "REFR": case "ACHR": case "PGRE": case "PARW": case "PHZD":
                        case "PMIS": case "PBEA": case "PFLA": case "PCON": case "PBAR":
                            return "Placement";
                        default:
                            return "Base object";
                    }
                case "KWDA": return "Keyword use";
                case "CNTO": return "Inventory";
                case "LVLO": return "Leveled entry";
                case "VMAD": return "Script property";
                case "XLKR": return "Linked ref";
                case "PNAM": case "QNAM": case "QSTA": case "QSTI": return "Quest/alias";
                default: return "Field " + via;
            }
        }

        /// <summary>Find the exterior CELL of a worldspace at the given grid coordinates (XCLC), across all plugins.</summary>
        internal (int nodeId, uint formId, string editorId)? FindExteriorCell(uint worldFormId, int gridX, int gridY)
        {
            (int nodeId, uint formId, string editorId)? found = null;
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        // Only CELL records whose parent object is the given worldspace are read.
                        if (n.Tag != "CELL" || n.ParentObjectFormId != worldFormId) return;
                        byte[] data;
                        try { data = n.GetData(); }
                        catch { return; }
                        foreach (var f in EsmReader.ReadFields(data))
                        {
                            // XCLC holds the grid X and Y as signed 32-bit values at offsets 0 and
                            // 4; at least eight bytes are required.
                            if (f.Tag == "XCLC" && f.Data.Length >= 8 &&
                                BitConverter.ToInt32(f.Data, 0) == gridX &&
                                BitConverter.ToInt32(f.Data, 4) == gridY)
                            {
                                string edid = null;
                                try { edid = n.EditorId; } catch { }
                                // The walk does not stop at a match, so a later matching cell, for
                                // example from a plugin later in discovery order, replaces the
                                // earlier result.
                                found = (GetOrAssignId(entry, n), n.FormId, edid ?? "");
                                return;
                            }
                        }
                    });
                }
            }
            return found;
        }

        /// <summary>Return up to <paramref name="limit"/> OMOD records that target the given form type sig.</summary>
        internal List<object> OmodsByFormType(uint formTypeSig, int limit)
        {
            var rows = new List<object>();
            var seen  = new HashSet<uint>();
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        // The FormID is marked seen before the type check, so only the first
                        // plugin's copy of each OMOD is tested even if a later copy would match.
                        if (n.Tag != "OMOD" || rows.Count >= limit || !seen.Add(n.FormId)) return;
                        byte[] data;
                        try { data = n.GetData(); } catch { return; }
                        // OMOD DATA: targetFormType = bytes 10-13
                        byte[] dataBuf = null;
                        foreach (var f in EsmReader.ReadFields(data))
                            if (f.Tag == "DATA") { dataBuf = f.Data; break; }
                        // DATA fields shorter than 14 bytes cannot hold the target type and are
                        // skipped.
                        if (dataBuf == null || dataBuf.Length < 14) return;
                        uint targetType = BitConverter.ToUInt32(dataBuf, 10);
                        if (targetType != formTypeSig) return;
                        string edid = null;
                        try { edid = n.EditorId; } catch { }
                        rows.Add(new { Id = GetOrAssignId(entry, n), FormId = n.FormId.ToString("X8"), EditorId = edid ?? "", Signature = "OMOD" });
                    });
                    if (rows.Count >= limit) break;
                }
            }
            return rows;
        }

        /// <summary>
        /// Find OMOD records that are "related" to the given keyword set — i.e. any FNAM or MNAM
        /// array in the OMOD contains at least one of the provided keyword FormIDs.
        /// </summary>
        internal List<object> RelatedOmods(HashSet<uint> matchKeywords, int limit)
        {
            var rows = new List<object>();
            // A null or empty keyword set returns no rows without parsing any plugin.
            if (matchKeywords == null || matchKeywords.Count == 0) return rows;
            var seen = new HashSet<uint>();
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        if (n.Tag != "OMOD" || rows.Count >= limit || !seen.Add(n.FormId)) return;
                        byte[] data;
                        try { data = n.GetData(); } catch { return; }
                        bool matched = false;
                        foreach (var f in EsmReader.ReadFields(data))
                        {
                            if (f.Tag != "FNAM" && f.Tag != "MNAM") continue;
                            var d = f.Data;
                            // FNAM and MNAM are scanned as arrays of 32-bit values; any one listed
                            // keyword matches the whole record.
                            for (int i = 0; i + 4 <= d.Length && !matched; i += 4)
                                if (matchKeywords.Contains(BitConverter.ToUInt32(d, i))) matched = true;
                            if (matched) break;
                        }
                        if (!matched) return;
                        string edid = null;
                        try { edid = n.EditorId; } catch { }
                        rows.Add(new { Id = GetOrAssignId(entry, n), FormId = n.FormId.ToString("X8"), EditorId = edid ?? "", Signature = "OMOD" });
                    });
                    if (rows.Count >= limit) break;
                }
            }
            return rows;
        }

        /// <summary>
        /// Gather REFR and ACHR records whose parent object is this cell, with their data
        /// and the type of the child group they are stored in.
        /// </summary>
        internal List<(uint formId, string sig, byte[] data, uint parentGroupType)> CellRefs(uint cellFormId, int limit)
        {
            // Keyed by FormID, so a later plugin's copy of a reference replaces the earlier one
            // before the limit is applied.
            var byId = new Dictionary<uint, (string Tag, byte[] Data, uint ParentGroupType)>();
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        if ((n.Tag != "REFR" && n.Tag != "ACHR")) return;
                        if (n.ParentObjectFormId != cellFormId) return;
                        // Records whose data cannot be read are skipped silently.
                        try { byId[n.FormId] = (n.Tag, n.GetData(), n.ChildGroupType); } catch { }
                    });
                }
            }
            // The limit is applied only after every plugin has been scanned, so all plugins are
            // parsed even when few references are wanted.
            return byId.Take(limit).Select(kv => (kv.Key, kv.Value.Tag, kv.Value.Data, kv.Value.ParentGroupType)).ToList();
        }

        /// <summary>Return up to <paramref name="limit"/> SCEN records (formID, editorId) whose PNAM points to the quest.</summary>
        internal List<(uint formId, string editorId)> ScenesForQuest(uint questFormId, int limit)
        {
            // Duplicates are not removed, so a scene present in several plugins can appear once
            // per plugin.
            var result = new List<(uint, string)>();
            lock (_sync)
            {
                foreach (var entry in _plugins)
                {
                    var roots = EnsureLoaded(entry);
                    if (roots == null) continue;
                    WalkRecords(roots, n =>
                    {
                        if (n.Tag != "SCEN" || result.Count >= limit) return;
                        try
                        {
                            uint parentQuest = 0;
                            foreach (var f in EsmReader.ReadFields(n.GetData()))
                            {
                                // Only the first PNAM with at least four bytes is read as the
                                // owning quest.
                                if (f.Tag == "PNAM" && f.Data.Length >= 4)
                                {
                                    parentQuest = BitConverter.ToUInt32(f.Data, 0);
                                    break;
                                }
                            }
                            // Records without PNAM keep 0 and so never match a non-zero quest
                            // FormID; read errors are swallowed per record.
                            if (parentQuest == questFormId)
                                result.Add((n.FormId, n.EditorId));
                        }
                        catch { }
                    });
                }
            }
            return result;
        }
    }
}
