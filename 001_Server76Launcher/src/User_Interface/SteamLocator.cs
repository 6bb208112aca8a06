/*
 * Finds a Steam install folder, trying Windows registry keys first and then a list of likely disk
 * paths, and returns null when neither gives an existing directory. Disk candidates are produced
 * lazily, so probing stops at the first folder that exists. Errors while reading a key or checking
 * a path are swallowed, and that candidate is skipped.
 */
using Microsoft.Win32;

namespace Server76.Launcher.User_Interface;

public static class SteamLocator
{
    public static string? FindSteamFolder()
    {
        return FromRegistry() ?? FromDisk();
    }

    private static string? FromRegistry()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        (string Path, string Value)[] sources =
        [
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Valve\Steam", "InstallPath"),
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath"),
            (@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath"),
        ];

        // Keys are tried in order, and a value counts only if it is non-blank and names an
        // existing directory.
        foreach (var (path, value) in sources)
        {
            try
            {
                var raw = Registry.GetValue(path, value, null)?.ToString();
                if (!string.IsNullOrWhiteSpace(raw) && Directory.Exists(raw))
                    return raw;
            }
            catch { }
        }

        return null;
    }

    private static string? FromDisk()
    {
        foreach (var candidate in CandidatePaths())
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                    return candidate;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Yields the two Program Files folders first, then every home root combined with each Linux
    /// suffix.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        var x86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (!string.IsNullOrWhiteSpace(x86))
            yield return Path.Combine(x86, "Steam");

        var pf = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrWhiteSpace(pf))
            yield return Path.Combine(pf, "Steam");

        // Linux / Proton: Steam folders under the user's home, both native
        // and through the Z: drive mapping of a wine prefix.
        string[] linuxSteamSuffixes =
        [
            Path.Combine(".steam", "steam"),
            Path.Combine(".steam", "root"),
            Path.Combine(".local", "share", "Steam"),
            Path.Combine(".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
        ];

        var roots = new List<string>();

        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrWhiteSpace(home))
        {
            roots.Add(home);
            roots.Add("Z:" + home.Replace('/', '\\'));
        }

        foreach (var drive in new[] { "Z:\\home", "Z:\\root" })
        {
            if (!SafeDirExists(drive))
                continue;

            // Z:\root is itself a home, while every subfolder of Z:\home is taken as one user's
            // home.
            if (drive.EndsWith("root", StringComparison.OrdinalIgnoreCase))
                roots.Add(drive);
            else
                foreach (var user in SafeEnumerateDirectories(drive))
                    roots.Add(user);
        }

        foreach (var root in roots)
            foreach (var suffix in linuxSteamSuffixes)
                yield return Path.Combine(root, suffix);
    }

    /// <summary>
    /// These probes return false or an empty list instead of throwing, so an unreadable drive only
    /// drops its own candidates.
    /// </summary>
    private static bool SafeDirExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string path)
    {
        try { return Directory.EnumerateDirectories(path); }
        catch { return Array.Empty<string>(); }
    }
}
