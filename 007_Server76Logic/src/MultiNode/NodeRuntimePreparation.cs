/*
 * Builds a standalone runtime for one cluster node: it copies the host settings through a JSON
 * round trip, applies the node's profile, and mirrors allowed content from the host ServerDataPath
 * into runtimeRoot/<node id>/ServerData. It then deletes files recorded in the previous run's
 * manifest that were not visited this time, saves a new manifest, rewrites the settings for a
 * single node and saves them as runtime.json. The manifest is the only state shared between calls.
 * Every helper checks paths for reparse points before using them, and files and the manifest are
 * written to a temporary file that is then moved into place.
 */
namespace Server76.Logic.MultiNode;

using Server76.Common;
using Server76.Logic.Common;
using System.IO;

/// <summary>
/// Builds isolated runtime settings and content trees from a parent install.
/// </summary>
public static class NodeRuntimePreparation
{
    /// <summary>
    /// Creates one child runtime by overlaying per-node settings on host settings and replacing only provisioned content.
    /// </summary>
    public static PreparedNode Prepare(SettingsContainer host, string nodeId, string runtimeRoot)
    {
        ArgumentNullException.ThrowIfNull(host);
        // The serialize/deserialize round trip builds a separate object, so ApplyProfile and the
        // overrides below change that copy rather than host.
        var original = Json.Deserialize<SettingsContainer>(Json.Serialize(host))!;
        ServerNodeConfiguration.ApplyProfile(original, nodeId);
        // Single throws if no node, or more than one node, matches nodeId case-insensitively.
        var node = original.Nodes.Single(n =>
            string.Equals(n.Id, nodeId, StringComparison.OrdinalIgnoreCase));
        // Uses the configured node.Id rather than the caller's casing, e.g. root "/srv/nodes" and
        // node "Alpha" give "/srv/nodes/Alpha".
        var runtime = Path.GetFullPath(Path.Combine(runtimeRoot, node.Id));
        var source = Path.GetFullPath(host.ServerDataPath
            ?? throw new ArgumentException("Host ServerDataPath is required."));
        var destination = Path.Combine(runtime, "ServerData");
        // IsWithin also treats equal paths as contained, so identical, nested and enclosing
        // directories are all rejected before anything is created.
        if (IsWithin(source, runtime) || IsWithin(runtime, source))
            throw new ArgumentException("Node runtime and source content directories must not contain one another.");
        EnsureNoLinks(runtime);
        EnsureNoLinks(source);
        Directory.CreateDirectory(destination);
        var manifestPath = Path.Combine(runtime, "provisioned-content.json");
        EnsureNoLinks(manifestPath);
        // A missing manifest means nothing has been provisioned yet; a manifest whose JSON is null
        // is rejected.
        string[] previous = File.Exists(manifestPath)
            ? Json.Deserialize<string[]>(File.ReadAllText(manifestPath))!
              ?? throw new InvalidDataException("Invalid node content manifest.")
            : [];
        // Every entry is validated before any deletion, so one bad entry leaves the content tree
        // untouched.
        foreach (var path in previous)
        {
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
                throw new InvalidDataException("Invalid node content manifest path.");
            // Both separators are normalised so that "Mods\\a.esp" and "Mods/a.esp" split the same
            // way.
            var parts = path.Replace('\\', '/').Split('/');
            // A single-segment entry needs an allowed extension; a nested entry must start under
            // Mods, dds or StoryTeller, but not Mods/GeneratedEsm. For example "dds/a/b.dds"
            // passes, while "readme.md" and "Mods/GeneratedEsm/x.esp" fail. Indexing parts[1] is
            // safe because this branch has at least two segments.
            bool safeContent = parts.Length == 1
                ? (string[])[".esm", ".esp", ".ba2", ".dll", ".txt"] is { } extensions
                  && extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                : (string[])["Mods", "dds", "StoryTeller"] is { } roots
                  && roots.Contains(parts[0], StringComparer.OrdinalIgnoreCase)
                  && (!parts[0].Equals("Mods", StringComparison.OrdinalIgnoreCase)
                      || !parts[1].Equals("GeneratedEsm", StringComparison.OrdinalIgnoreCase));
            if (!safeContent || parts.Any(p => p is "." or ".." || p.Length is 0))
                throw new InvalidDataException("Node content manifest contains a non-content path.");
        }
        // Holds every file visited in this pass, including files CopyFile skipped as unchanged, as
        // paths relative to destination; this set becomes the next manifest.
        var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Passed to CopyDirectory as its copy callback so that files in nested directories are
        // recorded as well.
        void CopyRootFile(string from, string to)
        {
            CopyFile(from, to);
            copied.Add(Path.GetRelativePath(destination, to));
        }

        // Only top-level files with these extensions are taken from the source root; other root
        // files and subdirectories are ignored.
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var extension = Path.GetExtension(file);
            if ((string[])[".esm", ".esp", ".ba2", ".dll", ".txt"] is { } allowed
                && allowed.Contains(extension, StringComparer.OrdinalIgnoreCase))
                CopyRootFile(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        // modsRoot is set only for Mods, so a GeneratedEsm folder is skipped only directly under
        // Mods.
        foreach (var name in (string[])["Mods", "dds", "StoryTeller"])
        {
            var directory = Path.Combine(source, name);
            if (Directory.Exists(directory))
                CopyDirectory(directory, Path.Combine(destination, name),
                    CopyRootFile, modsRoot: name == "Mods");
        }
        // Removes files this node owned last time that no longer exist in the source; matching
        // against copied is case-insensitive.
        foreach (var relative in previous.Where(p => !copied.Contains(p)))
        {
            var file = Path.GetFullPath(Path.Combine(destination, relative));
            // Checks the resolved path again, because a valid-looking entry must still land
            // strictly inside destination and not on destination itself.
            if (!IsWithin(file, destination) || string.Equals(file, destination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Node content manifest escapes its content directory.");
            EnsureNoLinks(file);
            File.Delete(file);
            // Walks upward deleting directories left empty, stopping at destination, at a missing
            // directory or at the first non-empty one.
            for (var parent = Path.GetDirectoryName(file);
                 parent != destination && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent!).Any();
                 parent = Path.GetDirectoryName(parent))
            {
                Directory.Delete(parent);
            }
        }
        // The manifest is written only after the deletions. Moving a uniquely named temp file
        // means a failed write leaves the old manifest in place, and the finally block removes a
        // leftover temp file.
        var tempManifest = $"{manifestPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempManifest,
                Json.Serialize(copied.OrderBy(p => p).ToArray()));
            File.Move(tempManifest, manifestPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempManifest))
                File.Delete(tempManifest);
        }
        // Mods always exists in the node's tree, even when the host has none.
        Directory.CreateDirectory(Path.Combine(destination, "Mods"));
        // Game resources are file-locked by the parent and are never node-owned.
        original.ServerDataPath = destination;
        original.CacheDirectory = Path.Combine(runtime, "Cache");
        original.GameDirectory = Path.GetFullPath(host.GameDirectory);
        // Only a blank OverrideIP left by the profile is filled in: loopback for Local, the LAN
        // address for Lan, and the host ExternalIP otherwise.
        if (string.IsNullOrWhiteSpace(original.OverrideIP))
        {
            original.OverrideIP = host.RunServerAs switch
            {
                Settings.RunServerAsTypes.Local => "127.0.0.1",
                Settings.RunServerAsTypes.Lan => NetworkHelper.GetLANIP(),
                Settings.RunServerAsTypes.Remote => host.ExternalIP,
                _ => host.ExternalIP
            };
        }
        // A single node never inherits a cluster topology.
        original.Nodes = [];
        // The child is saved with update checks, the Discord bot and the registration key switched
        // off or cleared.
        original.AutoUpdate = false;
        original.CheckForUpdates = false;
        original.EnableDiscordBot = false;
        original.NodeRegistrationKey = "";
        var settingsFile = Path.Combine(runtime, "runtime.json");
        new SettingsFileStore(settingsFile, writeBackup: false).Save(original);
        return new(node.Id, original, settingsFile,
            Path.Combine(runtime, "logs", "Log.txt"), node.ServerKey);
    }

    /// <summary>
    /// Compares case-insensitively and ignores a trailing separator, e.g. with parent "C:\a",
    /// "C:\a\b" is within but "C:\ab" is not; callers pass full paths.
    /// </summary>
    static bool IsWithin(string path, string parent)
        => path.TrimEnd(Path.DirectorySeparatorChar).Equals(parent.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the path and each ancestor up to the root; parts that do not exist yet are skipped,
    /// and the first reparse point found throws.
    /// </summary>
    static void EnsureNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Node content paths must not traverse symbolic links: " + current);
            }
        }
    }

    /// <summary>
    /// Files are copied before subdirectories are entered; modsRoot is not passed to the recursion,
    /// so only the top level skips GeneratedEsm.
    /// </summary>
    static void CopyDirectory(string source, string destination, Action<string, string> copy, bool modsRoot = false)
    {
        EnsureNoLinks(source);
        EnsureNoLinks(destination);
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            // Every child gets a private runtime-only generated overlay.
            if (modsRoot && string.Equals(Path.GetFileName(directory), "GeneratedEsm",
                    StringComparison.OrdinalIgnoreCase))
                continue;
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), copy);
        }
    }

    static void CopyFile(string source, string destination)
    {
        EnsureNoLinks(source);
        EnsureNoLinks(destination);
        var sourceInfo = new FileInfo(source);
        var destinationInfo = new FileInfo(destination);
        // A destination with the same length and last-write time is treated as unchanged; contents
        // are not compared.
        if (destinationInfo.Exists
            && destinationInfo.Length == sourceInfo.Length
            && destinationInfo.LastWriteTimeUtc == sourceInfo.LastWriteTimeUtc)
        {
            return;
        }

        // The temp file sits next to destination and has a unique name, so File.Copy without
        // overwrite does not collide, and the move replaces any existing copy.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(source, temporary);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
