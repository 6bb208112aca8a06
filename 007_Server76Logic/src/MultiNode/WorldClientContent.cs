/*
 * Merges the client-content manifests of several nodes into one list with a single entry per mod
 * name, compared case-insensitively. Each entry is copied through a JSON round trip and cut down
 * to files with SyncWithClient set. Its files, delivered content and INI settings are then checked
 * against everything merged so far, and any disagreement throws InvalidDataException. Entries that
 * share a mod name are folded into the first one seen, and every plugin load order is combined
 * into one order that respects each list, stored on the first mod only.
 */
using Server76.Common;
using Server76.Logic.ModSupport;

namespace Server76.Logic.MultiNode;

public static class WorldClientContent
{
    public static IReadOnlyList<ModEntry> Merge(IEnumerable<IReadOnlyList<ModEntry>> manifests)
    {
        Dictionary<string, ModEntry> mods = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> content = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase);
        List<string> plugins = [];
        List<List<string>> pluginOrders = [];
        foreach (IReadOnlyList<ModEntry> manifest in manifests)
        foreach (ModEntry encoded in manifest)
        {
            // Working on a deserialized copy keeps the SyncedFiles filtering and the later folding
            // off the entries passed in.
            ModEntry entry = Server76.Common.Json.Deserialize<ModEntry>(Server76.Common.Json.Serialize(encoded));
            entry.SyncedFiles = entry.SyncedFiles?.Where(f => f.SyncWithClient).ToList() ?? [];
            if (entry.ClientPluginLoadOrder != null)
            {
                pluginOrders.Add(entry.ClientPluginLoadOrder);
                foreach (string plugin in entry.ClientPluginLoadOrder)
                    if (!plugins.Contains(plugin, StringComparer.OrdinalIgnoreCase)) plugins.Add(plugin);
            }
            foreach (ModSyncFileEntry file in entry.SyncedFiles)
            {
                // Files are keyed by absolute path: a blank TargetDir means Data, backslashes
                // become slashes, and Path.GetFullPath resolves the result against the process's
                // current directory. Two mods writing the same target must therefore agree on CRC,
                // ApplyToINI and Overwrite.
                string path = Path.GetFullPath(Path.Combine(string.IsNullOrWhiteSpace(file.TargetDir) ? "Data" : file.TargetDir, file.FileName).Replace('\\', '/'));
                string value = Server76.Common.Json.Serialize(new { file.CRC, file.ApplyToINI, file.Overwrite });
                if (files.TryGetValue(path, out string? prior) && prior != value)
                    throw new InvalidDataException($"Nodes require conflicting client files: {path}");
                files[path] = value;
                string delivered = $"{entry.ModName}/{file.FileName.Replace('\\', '/')}";
                // Appending the path makes the same mod and file name aimed at two different
                // directories count as a conflict too.
                string deliveredValue = value + path;
                if (content.TryGetValue(delivered, out prior) && prior != deliveredValue)
                    throw new InvalidDataException($"Nodes require conflicting client content: {delivered}");
                content[delivered] = deliveredValue;
            }
            foreach (ModSyncSettingEntry setting in entry.IniValues ?? [])
            {
                // Settings are keyed by category and key, so two nodes may repeat a setting only
                // with an identical value.
                string key = $"{setting.Category}/{setting.Key}";
                if (settings.TryGetValue(key, out string? prior) && prior != setting.Value)
                    throw new InvalidDataException($"Nodes require conflicting client settings: {key}");
                settings[key] = setting.Value;
            }
            // The first entry with a given name becomes canonical, and later ones add only the
            // files and settings it lacks, matched by FileName and by category and key. The
            // conflict checks above already force such repeats to match, so skipping them drops
            // nothing.
            if (!mods.TryGetValue(entry.ModName, out ModEntry? canonical))
                mods.Add(entry.ModName, entry);
            else
            {
                canonical.RequiresFSE |= entry.RequiresFSE;
                canonical.SyncedFiles ??= [];
                foreach (ModSyncFileEntry file in entry.SyncedFiles ?? [])
                    if (!canonical.SyncedFiles.Any(f =>
                            string.Equals(f.FileName, file.FileName, StringComparison.OrdinalIgnoreCase)))
                        canonical.SyncedFiles.Add(file);
                canonical.IniValues ??= [];
                foreach (ModSyncSettingEntry setting in entry.IniValues ?? [])
                    if (!canonical.IniValues.Any(s => s.Category == setting.Category && s.Key == setting.Key))
                        canonical.IniValues.Add(setting);
            }
        }
        if (pluginOrders.Count > 0)
        {
            // Each plugin maps to the set of plugins that directly precede it in at least one of
            // the collected orders.
            Dictionary<string, HashSet<string>> predecessors = plugins.ToDictionary(p => p, _ =>
                new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            foreach (List<string> order in pluginOrders)
            {
                NodePluginContent.ValidateOrder(order);
                for (int i = 1; i < order.Count; i++) predecessors[order[i]].Add(order[i - 1]);
            }
            HashSet<string> remaining = new(plugins, StringComparer.OrdinalIgnoreCase);
            List<string> merged = [];
            // Repeatedly takes the earliest first-seen plugin whose predecessors are all placed.
            // With orders [A, B] and [A, C, B], B needs A and C and C needs A, so the result is A,
            // C, B. With [A, B] and [B, A] neither plugin can go first, and the loop throws.
            while (remaining.Count > 0)
            {
                string? ready = plugins.FirstOrDefault(p =>
                    remaining.Contains(p) && !predecessors[p].Overlaps(remaining));
                if (ready == null) throw new InvalidDataException("Nodes require conflicting plugin load orders.");
                merged.Add(ready);
                remaining.Remove(ready);
            }
            plugins = merged;
            NodePluginContent.ValidateOrder(plugins);
            // The combined order is stored once, on the first mod the dictionary enumerates. That
            // mod exists because a collected order implies at least one entry.
            foreach (ModEntry entry in mods.Values) entry.ClientPluginLoadOrder = null;
            mods.Values.First().ClientPluginLoadOrder = plugins;
        }
        return mods.Values.ToArray();
    }
}
