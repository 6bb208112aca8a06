namespace Server76.Launcher.Bridge;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Photino.NET;
using Server76.Logic.ESM.Raw;

public partial class CreationKitApi : IBridgeApi
{
    public string Prefix => "ck";
    private const int DefaultRecordLimit = 2000;
    private Dictionary<string, int>? _countCache; // signature -> count, from the last Overview

    // ── Mod-builder configuration ───────────────────────────────────────────
    private const string BuilderAuthor = "Server76 Mod Builder"; // author stamp that marks a plugin as ours
    private DataConfig? _config;          // the load order the user chose (masters + new plugin) — set via SetActiveConfig

    // ── Cell editor state ───────────────────────────────────────────────────
    // At most one cell is "open" at a time. `_edit` holds the editable state for that cell.
    private CellEdit? _edit;
    private QuestEdit? _quest;                                   // at most one quest is "open" at a time

    private static EsmBrowserApi Esm()
    {
        var instance = EsmBrowserApi.Instance ?? throw new InvalidOperationException("The ESM subsystem is not ready yet.");
        // This loads when nothing is loaded yet, e.g. on first use.
        if (!instance.HasPlugins) instance.Load(); // first use, or after the data dir was (re)detected — load whatever's there (safe even with none)
        return instance;
    }

    // ── External conversion tools + active Papyrus compile ──────────────────

    private static string ToolConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Server76", "ck_tools.json");

    private CkToolPaths? _tools;

    private CkToolPaths Tools()
    {
        // This stays cached until SetFo4Root or SetToolPaths replaces it.
        if (_tools is not null) return _tools;
        string? dataDir = null;
        // A failure to read the data directory is ignored, and detection runs without it.
        try { dataDir = EsmBrowserApi.Instance?.DataDirectory; } catch { }
        _tools = CkToolchain.LoadOrDetect(ToolConfigPath, dataDir);
        return _tools;
    }

    public object GetToolPaths()
    {
        var t = Tools();
        string? dataDir = null;
        try { dataDir = EsmBrowserApi.Instance?.DataDirectory; } catch { }
        // Auto-detection runs on every call, separately from the saved settings.
        var auto = CkToolchain.AutoDetect(dataDir);
        return new
        {
            t.XwmaEncode, t.PapyrusCompiler,
            t.PapyrusFlags, t.PapyrusImports,
            t.HasEncoder, t.HasCompiler, ConfigPath = ToolConfigPath,
            // What auto-detect found right now — so the UI can show "detected" placeholders and
            // drive the one-folder picker without a second round trip.
            DetectedFo4Root = CkToolchain.DetectFo4Root(dataDir),
            Detected = new { auto.XwmaEncode, auto.PapyrusCompiler, auto.PapyrusFlags, auto.PapyrusImports },
        };
    }

    /// <summary>Point every tool at a Fallout 4 install root in one go. Saved; anything the folder
    /// doesn't contain keeps its current setting.</summary>
    public object SetFo4Root(string fo4Root)
    {
        var derived = CkToolchain.FromFo4Root(fo4Root);
        var existing = Tools();
        // Fold the derived paths over what was already there, so toggling one folder never
        // silently drops the import list or other tools that were already configured.
        var merged = new CkToolPaths
        {
            XwmaEncode = derived.XwmaEncode ?? existing.XwmaEncode,
            PapyrusCompiler = derived.PapyrusCompiler ?? existing.PapyrusCompiler,
            PapyrusFlags = derived.PapyrusFlags ?? existing.PapyrusFlags,
            PapyrusImports = derived.PapyrusImports ?? existing.PapyrusImports,
        };
        CkToolchain.Save(ToolConfigPath, merged);
        _tools = merged;
        // Success is judged on what the folder itself provided. Paths kept from the earlier
        // settings don't count.
        bool ok = derived.HasEncoder || derived.HasCompiler;
        // The anonymous object from GetToolPaths is read through `dynamic`, which needs the C#
        // runtime binder.
        dynamic state = GetToolPaths();
        return new
        {
            XwmaEncode = state.XwmaEncode,
            PapyrusCompiler = state.PapyrusCompiler,
            PapyrusFlags = state.PapyrusFlags,
            PapyrusImports = state.PapyrusImports,
            HasEncoder = state.HasEncoder,
            HasCompiler = state.HasCompiler,
            ConfigPath = state.ConfigPath,
            FoundTools = ok,
            Message = ok
                ? "Found Fallout 4 tools."
                : "No xWMAEncode/PapyrusCompiler under that folder — check it points at the Fallout 4 install root (the folder with Fallout4.exe).",
        };
    }

    public object SetToolPaths(string xwmaEncode, string papyrusCompiler, string papyrusFlags, string papyrusImports)
    {
        // Blank or whitespace-only input becomes null, i.e. "not set".
        static string? Norm(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        // All four settings are replaced, so a blank field clears that tool, unlike SetFo4Root.
        var t = new CkToolPaths
        {
            XwmaEncode = Norm(xwmaEncode), PapyrusCompiler = Norm(papyrusCompiler),
            PapyrusFlags = Norm(papyrusFlags), PapyrusImports = Norm(papyrusImports),
        };
        CkToolchain.Save(ToolConfigPath, t);
        _tools = t;
        return GetToolPaths();
    }

    /// <summary>Show a native open-file dialog. `filter` is "Label|ext1,ext2". Empty on cancel.</summary>
    public object PickFile(string title, string filter)
    {
        var win = BridgeHost.Instance?.Window;
        if (win is null) return new { Error = "No window available for a file dialog." };

        // Build Photino's filter list (null ⇒ all files).
        (string Label, string[] Extensions)[]? filters = null;
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Only the label and the first extension list are used. With no '|', every file type
            // is allowed.
            var parts = filter.Split('|');
            var label = parts[0];
            var exts = parts.Length > 1 ? parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToArray() : new[] { "*" };
            filters = new[] { (label, exts) };
        }

        string[]? result = null;
        using var done = new ManualResetEventSlim(false);
        // The dialog is run through the window's Invoke, and this call blocks until it signals.
        win.Invoke(() =>
        {
            try
            {
                result = win.ShowOpenFile(string.IsNullOrWhiteSpace(title) ? "Choose file" : title, null, false, filters);
            }
            catch { result = null; }
            finally { done.Set(); }
        });
        // The wait is capped at two minutes. Past that, Path comes back null.
        done.Wait(TimeSpan.FromMinutes(2));

        return new { Path = (result is { Length: > 0 }) ? result[0] : null };
    }

    /// <summary>Write the open quest's Papyrus source and compile it with the configured tools, putting the .pex under the data folder's Scripts.</summary>
    public object CompileScript()
    {
        // Holding the edit lock keeps the open quest from being swapped while its source is
        // written and compiled.
        lock (_editSync)
        {
            if (_quest is null) return new { Error = "Start or load a quest first." };
            if (_config is null) return new { Error = "Set an active file in the Data dialog first." };
            var dir = Esm().DataDirectory;
            var psc = WriteQuestScript(dir, _quest);
            if (psc is null) return new { Error = "Could not write the .psc source." };
            // The compiled .pex goes under the data folder's Scripts directory.
            var result = CkToolchain.CompilePapyrus(Tools(), psc, Path.Combine(dir, "Scripts"));
            return new { result.Ok, result.Output, Pex = result.OutputPath, ScriptPath = psc };
        }
    }

    // ── Categories ───────────────────────────────────────────────────────────

    public object Overview()
    {
        var esm = Esm();
        // The counts only cover plugins that have been parsed, so every master is parsed first.
        esm.EnsureAllPluginsParsed(); // the full picture — every master
        // This is cached so that SignaturesForCategory can resolve "Miscellaneous" to the same set
        // Overview listed.
        var counts = _countCache = esm.CountRecordSignatures();
        var mapped = new HashSet<string>(StringComparer.Ordinal);
        var groups = new List<object>();
        int total = 0;

        foreach (var (cat, sigs) in CategoryMap)
        {
            var entries = new List<object>();
            int catTotal = 0;
            foreach (var sig in sigs)
            {
                mapped.Add(sig);
                // The signature is added to `mapped` before the zero check. That way a known
                // signature with no records never shows up under Miscellaneous.
                if (!counts.TryGetValue(sig, out int count) || count == 0) continue;
                entries.Add(new { Signature = sig, Name = EsmBrowserApi.DisplayName(sig) ?? sig, Count = count });
                catTotal += count;
            }
            if (entries.Count == 0) continue;
            total += catTotal;
            groups.Add(new { Name = cat, Total = catTotal, Signatures = entries });
        }

        var unmapped = new List<object>();
        int otherTotal = 0;
        // Ordinal order keeps the Miscellaneous list stable between calls.
        foreach (var kv in counts.Where(kv => !mapped.Contains(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (kv.Value == 0) continue;
            unmapped.Add(new { Signature = kv.Key, Name = EsmBrowserApi.DisplayName(kv.Key) ?? kv.Key, Count = kv.Value });
            otherTotal += kv.Value;
        }
        if (unmapped.Count > 0)
        {
            total += otherTotal;
            groups.Add(new { Name = "Miscellaneous", Total = otherTotal, Signatures = unmapped });
        }

        return new { Categories = groups, GrandTotal = total };
    }

    /// <summary>Records of every type in a category (or one signature), optionally filtered by EditorID/FormID substring.
    /// signature overrides category. Returns rows + the total match count (rows are capped).</summary>
    public object Records(string? category = null, string? signature = null, string? filter = null, int limit = 0)
    {
        var esm = Esm();
        // Zero or a negative limit means the default of 2000 rows.
        if (limit <= 0) limit = DefaultRecordLimit;

        HashSet<string> sigs;
        // A signature takes precedence over a category when both are given.
        if (!string.IsNullOrEmpty(signature)) sigs = new HashSet<string>(StringComparer.Ordinal) { signature };
        else if (!string.IsNullOrEmpty(category)) sigs = SignaturesForCategory(esm, category!);
        else return new { Error = "Provide a category or a signature." };

        // An unknown category resolves to no signatures and gives an empty result, not an error.
        if (sigs.Count == 0) return new { Rows = new List<object>(), Total = 0, Shown = 0, Limit = limit };

        var (rows, total) = esm.QueryRecords(sigs, filter, limit);
        return new { Rows = rows, Total = total, Shown = rows.Count, Limit = limit };
    }

    // ── Conditions ──────────────────────────────────────────────────────────

    /// <summary>The full condition-function catalog (index -> name), for the Conditions panel's function picker.</summary>
    public object ConditionFunctions() =>
        new { Functions = EsmSchemas.AllConditionFunctions().OrderBy(f => f.Item2, StringComparer.OrdinalIgnoreCase)
            .Select(f => new { Index = f.Item1, Name = f.Item2 }).ToList() };

    // ── Worldspaces (exterior cell coordinates) ──────────────────────────────

    /// <summary>Every worldspace in the load order, filtered by EditorID/FormID substring. Picking one
    /// lets you look up its exterior cells by grid coordinate (see WorldCell).</summary>
    public object Worldspaces(string? filter = null)
    {
        // The worldspace list is capped at a fixed 1000 rows.
        var (rows, total) = Esm().QueryRecords(Set("WRLD"), filter, 1000);
        return new { Rows = rows, Total = total, Shown = rows.Count };
    }

    /// <summary>Find the exterior cell at grid (gridX, gridY) of a worldspace (selected in the list): its node, form ID
    /// and EditorID. Errors come back as an {Error} field.</summary>
    public object WorldCell(int worldNodeId, int gridX, int gridY)
    {
        var esm = Esm();
        // The node must be a WRLD record. Any other node id is rejected.
        if (!esm.TryGetRecordNode(worldNodeId, out var wrld) || wrld.Tag != "WRLD")
            return new { Error = "Select a worldspace (WRLD) first." };
        var found = esm.FindExteriorCell(wrld.FormId, gridX, gridY);
        // A worldspace without an EditorID is labelled by its form ID as 8 hex digits, e.g. 0x3C →
        // "0000003C".
        if (found is null) return new { Error = $"No cell at grid {gridX}, {gridY} in {wrld.EditorId ?? wrld.FormId.ToString("X8")}." };
        var cell = found.Value;
        return new
        {
            NodeId = cell.Item1,
            FormId = cell.Item2.ToString("X8"),
            EditorId = cell.Item3,
            World = wrld.EditorId ?? wrld.FormId.ToString("X8"),
            GridX = gridX,
            GridY = gridY,
        };
    }

    /// <summary>NEW EXTERIOR CELL in a worldspace (selected in the list) at grid (gridX, gridY) — only when no cell exists
    /// there yet (see WorldCell for an existing one). Opens it in the cell editor as a new cell.</summary>
    public object NewWorldCell(int worldNodeId, int gridX, int gridY)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(worldNodeId, out var wrld) || wrld.Tag != "WRLD")
            return new { Error = "Select a worldspace (WRLD) first." };
        // Only an empty grid slot can get a new cell.
        if (esm.FindExteriorCell(wrld.FormId, gridX, gridY) is not null)
            return new { Error = $"A cell already exists at grid {gridX}, {gridY} — use the World editor to edit it." };
        byte[] sourceData;
        // The worldspace data is read before the lock is taken, so a read failure returns early
        // without touching the open cell.
        try { sourceData = wrld.GetData(); }
        catch (Exception ex) { return new { Error = "Couldn't read the worldspace: " + ex.Message }; }
        string wrldEdid = wrld.EditorId ?? wrld.FormId.ToString("X8");
        lock (_editSync)
        {
            _edit = new CellEdit
            {
                NewCell = true,
                NewEditorId = $"{wrldEdid}_{gridX}_{gridY}",
                FormVersion = wrld.FormVersion == 0 ? (ushort)184 : wrld.FormVersion,
                Localized = wrld.PluginLocalized,
                Label = $"new cell @ {gridX},{gridY} in {wrldEdid}",
                WorldFormId = wrld.FormId,
                WorldData = sourceData,
                GridX = gridX,
                GridY = gridY,
            };
            // The previous cell's placement state is cleared so none of it carries into the new
            // cell.
            _placements.Clear();
            _placedBySynthetic.Clear();
            _movable.Clear();
            return CellEditState();
        }
    }

    // ── Cells (interiors/exteriors/worldspaces) ─────────────────────────────

    /// <summary>Cells, optionally filtered by EditorID/FormID substring.</summary>
    public object Cells(string? filter = null, int limit = 0)
    {
        var esm = Esm();
        if (limit <= 0) limit = DefaultRecordLimit;
        var (rows, total) = esm.QueryRecords(Set("CELL"), filter, limit);
        return new { Rows = rows, Total = total, Shown = rows.Count, Limit = limit };
    }

    /// <summary>Resolve a category label to its set of record signatures. "Miscellaneous" → signatures with no known mapping;
    /// an unknown label → an empty set.</summary>
    private HashSet<string> SignaturesForCategory(EsmBrowserApi esm, string category)
    {
        // The first category whose label matches, ignoring case, wins. This happens before the
        // "Miscellaneous" check below.
        foreach (var (cat, sigs) in CategoryMap)
            if (string.Equals(cat, category, StringComparison.OrdinalIgnoreCase)) return new HashSet<string>(sigs, StringComparer.Ordinal);

        if (string.Equals(category, "Miscellaneous", StringComparison.OrdinalIgnoreCase))
        {
            // This uses the counts from the last Overview when there are any, otherwise it counts
            // fresh.
            var counts = _countCache ?? esm.CountRecordSignatures();
            var mapped = new HashSet<string>(CategoryMap.SelectMany(c => c.Item2), StringComparer.Ordinal);
            return new HashSet<string>(counts.Keys.Where(k => !mapped.Contains(k)), StringComparer.Ordinal);
        }

        return new HashSet<string>(StringComparer.Ordinal);
    }

    private static HashSet<string> Set(string signature) => new(StringComparer.Ordinal) { signature };

    // ── Data dialog (load order + active file) ──────────────────────────────

    /// <summary>Every plugin in the data directory, plus the current active configuration.</summary>
    public object DataPlugins()
    {
        var dir = Esm().DataDirectory;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new { Error = "Data directory not found." };
        List<EsmPlugin> plugins;
        try { plugins = EsmLoadOrder.Discover(dir); }
        catch (Exception ex) { return new { Error = "Could not scan the data directory: " + ex.Message }; }
        return new
        {
            DataDirectory = dir,
            Plugins = plugins.Select(p => new { p.Name, p.IsMaster, p.Size }).ToList(),
            Active = GetActiveConfigObject(),
        };
    }

    /// <summary>Choose the masters and the plugin the builder writes to. The base master always comes first;
    /// an existing file is only accepted if the builder made it.</summary>
    public object SetActiveConfig(string[] masters, string activeFile, bool asEsm = false)
    {
        var dir = Esm().DataDirectory;
        List<EsmPlugin> plugins;
        try { plugins = EsmLoadOrder.Discover(dir); }
        catch (Exception ex) { return new { Error = "Could not scan the data directory: " + ex.Message }; }
        var byName = plugins.ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        // Only the file name is kept, so the plugin always lands in the data directory. A blank
        // name becomes "MyMod".
        activeFile = string.IsNullOrWhiteSpace(activeFile) ? "MyMod" : Path.GetFileName(activeFile.Trim());
        // The extension is added only when none is given. For example, "Foo" with asEsm gives
        // "Foo.esm", while "Foo.esp" stays .esp whatever asEsm is.
        if (!activeFile.EndsWith(".esp", StringComparison.OrdinalIgnoreCase) && !activeFile.EndsWith(".esm", StringComparison.OrdinalIgnoreCase))
            activeFile += asEsm ? ".esm" : ".esp";

        // SeventySix.esm is always the first master.
        var order = new List<string> { "SeventySix.esm" };
        foreach (var name in masters ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The base master and the active file itself are never added again as extra masters.
            if (name.Equals("SeventySix.esm", StringComparison.OrdinalIgnoreCase) || name.Equals(activeFile, StringComparison.OrdinalIgnoreCase)) continue;
            // Names not found in the data directory are dropped silently. Duplicates are compared
            // ignoring case.
            if (byName.ContainsKey(name) && !order.Contains(name, StringComparer.OrdinalIgnoreCase)) order.Add(name);
        }

        var config = new DataConfig { AsEsm = asEsm };
        foreach (var name in order)
        {
            // Extra masters were already checked against byName, so only a missing SeventySix.esm
            // can fail here.
            if (!byName.TryGetValue(name, out var plugin)) return new { Error = "Master '" + name + "' not found in the data directory." };
            config.Masters.Add((plugin.Name, (ulong)plugin.Size));
        }
        config.ActiveFile = activeFile;

        var path = Path.Combine(dir, activeFile);
        // An existing file is only accepted when its header carries the builder's author stamp.
        if (File.Exists(path) && !IsBuilderPlugin(path))
            return new { Error = "'" + activeFile + "' already exists and was not created by the Mod Builder. Choose a different name to avoid overwriting it." };

        // The config is stored only after every check has passed. A rejected call leaves the
        // previous config in place.
        _config = config;
        return GetActiveConfig();
    }

    public object GetActiveConfig() => new { Active = GetActiveConfigObject() };

    private object? GetActiveConfigObject()
    {
        if (_config is null) return null;
        return new { _config.ActiveFile, _config.AsEsm, Masters = _config.Masters.Select(m => m.Item1).ToList() };
    }

    /// <summary>True when the plugin's header carries the builder's author stamp.</summary>
    private static bool IsBuilderPlugin(string path)
    {
        // A header that can't be read counts as not the builder's, so that file is refused.
        try { return string.Equals(EsmReader.ReadHeaderOnly(path)?.Author, BuilderAuthor, StringComparison.Ordinal); }
        catch { return false; }
    }

    /// <summary>Write a plugin, merging into an existing file. If overwriting in place fails, write beside it and swap it in.</summary>
    private static void WritePluginBytes(string path, byte[] bytes)
    {
        if (File.Exists(path))
        {
            try { bytes = PluginMerger.Merge(File.ReadAllBytes(path), bytes); }
            catch (Exception ex) { throw new IOException("Could not read or merge the existing plugin '" + path + "': " + ex.Message, ex); }
        }
        // This is checked again, not reused from above. When there is no file, a plain write is
        // enough and there is nothing to swap.
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, bytes);
            return;
        }
        // Overwriting in place is tried first. Only IO and access errors fall through to the swap
        // below; any other exception reaches the caller.
        try
        {
            File.WriteAllBytes(path, bytes);
            return;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // Clear leftovers from earlier swaps.
        var dir = Path.GetDirectoryName(path);
        if (dir != null)
        {
            try
            {
                // This matches the backups made below, e.g. "MyMod.esp.1a2b3c4d.old". Ones that
                // still can't be deleted are left for a later call.
                foreach (var stale in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*.old"))
                {
                    try { File.Delete(stale); } catch { }
                }
            }
            catch { }
        }

        // The full new content goes to ".new" before the original is moved. The original is only
        // moved aside once the replacement exists on disk.
        var temp = path + ".new";
        try { File.Delete(temp); } catch { }
        File.WriteAllBytes(temp, bytes);
        // The random 8-character suffix keeps this backup from colliding with an older ".old" that
        // could not be removed.
        var backup = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old";
        File.Move(path, backup);
        try
        {
            File.Move(temp, path);
        }
        catch
        {
            // Put the original back under its own name, then rethrow so the caller still sees the
            // failure.
            try { File.Move(backup, path); } catch { }
            try { File.Delete(temp); } catch { }
            throw;
        }
        // If the backup can't be deleted now, the cleanup step above removes it on the next swap
        // of this file.
        try { File.Delete(backup); } catch { }
    }
}
