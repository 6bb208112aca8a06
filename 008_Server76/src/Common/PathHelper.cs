namespace Server76.Common;

/// <summary>
/// Paths written for a case-insensitive file system (game data names) found on a case-sensitive
/// one.
/// </summary>
public static class PathHelper
{
    public static string Combine(params string[] parts) => Path.Combine(parts);

    public static string Combine(string first, string[] rest) => Path.Combine([first, .. rest]);

    /// <summary>
    /// The path as it stands on disk, each part matched without case; the path unchanged when a
    /// part is not there.
    /// </summary>
    public static string ResolveCaseInsensitive(string path)
    {
        if (string.IsNullOrEmpty(path) || File.Exists(path) || Directory.Exists(path)) return path;
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full) ?? "";
        string current = root;
        foreach (string part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            string exact = Path.Combine(current, part);
            if (File.Exists(exact) || Directory.Exists(exact))
            {
                current = exact;
                continue;
            }

            if (!Directory.Exists(current)) return path;
            string match = Directory.EnumerateFileSystemEntries(current)
                .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
            if (match == null) return path;
            current = match;
        }

        return current;
    }

    public static bool FileExistsCaseInsensitive(string path) => File.Exists(ResolveCaseInsensitive(path));
}
