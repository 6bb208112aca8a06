/*
 * Builds the list of plugin files a server loads from up to three folders, reading each file's
 * header. Files come from the priority folder, then the data folder, then the additional folder,
 * and the first file seen with a given name wins, so earlier folders shadow later ones. A
 * caller-given selection is validated and kept in its own order; otherwise the list is sorted.
 */
namespace Server76.Logic.ESM.Raw {
    using Server76.Logic.Common;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System;

    /// <summary>
    /// Server-side load order: every .esm/.esp in the game's Data folder, pinned files
    /// first, then masters, then alphabetical. NW.esm is skipped unless the server
    /// mode is NUCLEAR_WINTER or it is asked for explicitly.
    /// </summary>
    public static class EsmLoadOrder
    {
        /// <summary>Files that always lead the load order, in this order.</summary>
        static readonly string[] PinnedFirst = { "Fallout76.esp", "SeventySix.esm", "NW.esm" };

        /// <summary>
        /// Returns an empty list when the data folder is missing and nothing was selected; with a
        /// selection, every problem with it throws instead of being skipped.
        /// </summary>
        public static List<EsmPlugin> Discover(string dataDirectory, bool? includeNuclearWinter = null,
            string additionalDirectory = null, string priorityDirectory = null, IReadOnlyList<string> selectedFiles = null)
        {
            var result = new List<EsmPlugin>();
            if (string.IsNullOrEmpty(dataDirectory) || !Directory.Exists(dataDirectory))
            {
                // A caller that explicitly named its files cannot operate without the base folder.
                if (selectedFiles?.Count > 0) throw new DirectoryNotFoundException(dataDirectory);
                return result;
            }

            // A null argument defers to the server mode setting; an explicit true or false
            // overrides it.
            bool includeNW = includeNuclearWinter ?? Settings.Instance.ServerMode == WorldTypes.NUCLEAR_WINTER;
            var candidates = Directory.EnumerateFiles(dataDirectory);
            if (!string.IsNullOrEmpty(priorityDirectory) && Directory.Exists(priorityDirectory))
                candidates = Directory.EnumerateFiles(priorityDirectory).Concat(candidates);
            if (!string.IsNullOrEmpty(additionalDirectory) && Directory.Exists(additionalDirectory))
                candidates = candidates.Concat(Directory.EnumerateFiles(additionalDirectory));
            // Keyed by file name only, ignoring case, so A.esm present in two folders yields one
            // entry, from the earlier folder.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The NW.esm filter is skipped whenever a selection is given, so a selection may name
            // that file in any mode.
            foreach (var path in candidates
                .Where(f => f.EndsWith(".esm", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".esp", StringComparison.OrdinalIgnoreCase))
                .Where(f => selectedFiles != null || includeNW || !string.Equals(Path.GetFileName(f), "NW.esm", StringComparison.OrdinalIgnoreCase))
                .Where(f => seen.Add(Path.GetFileName(f))))
            {
                Tes4Header header = null;
                // An unreadable header is swallowed and stored as null; the file is still listed.
                try { header = EsmReader.ReadHeaderOnly(path); } catch { }
                var name = Path.GetFileName(path);
                // A file counts as a master if its header carries the master flag or its extension
                // is .esm.
                bool master = header?.IsMaster == true || path.EndsWith(".esm", StringComparison.OrdinalIgnoreCase);
                result.Add(new EsmPlugin { Path = path, Name = name, IsMaster = master, Size = new FileInfo(path).Length, Header = header });
            }

            // An explicit selection is the load order: accept only file names found above,
            // keep the caller's order, and require every master to come earlier.
            if (selectedFiles != null)
            {
                var selected = new List<EsmPlugin>();
                var seenSelected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var supplied in selectedFiles)
                {
                    // The separator checks also catch a backslash on platforms where
                    // Path.GetFileName does not split on it.
                    if (string.IsNullOrWhiteSpace(supplied) || supplied != Path.GetFileName(supplied) || supplied.Contains('/') || supplied.Contains('\\'))
                        throw new InvalidDataException("Node ESM selections must be file names, not paths.");
                    if (!seenSelected.Add(supplied))
                        throw new InvalidDataException($"Duplicate node ESM selection '{supplied}'.");
                    // Names resolve against the discovered list, so they obey the same folder
                    // shadowing and case-insensitive matching.
                    var plugin = result.FirstOrDefault(p => string.Equals(p.Name, supplied, StringComparison.OrdinalIgnoreCase))
                        ?? throw new FileNotFoundException($"Selected node ESM '{supplied}' was not found.");
                    if (plugin.Header == null) throw new InvalidDataException($"Selected node ESM '{supplied}' has an unreadable header.");
                    // Masters must already be selected: when B.esp needs A.esm, the order A.esm,
                    // B.esp passes and B.esp, A.esm throws.
                    foreach (var master in plugin.Header.Masters)
                        if (!selected.Any(p => string.Equals(p.Name, master, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException($"Node ESM '{supplied}' requires '{master}' earlier in its load order.");
                    selected.Add(plugin);
                }
                return selected;
            }

            // Pinned files sort by their position in PinnedFirst and every other file comes after
            // them; ties go masters first, then by name ignoring case, so x.esp, B.esm and a.esm
            // come out as a.esm, B.esm, x.esp.
            return result.OrderBy(p => Array.FindIndex(PinnedFirst, n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)) is var pinned && pinned >= 0 ? pinned : int.MaxValue)
                .ThenBy(p => p.IsMaster ? 0 : 1)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
