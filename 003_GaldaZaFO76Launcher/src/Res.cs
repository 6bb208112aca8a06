using System.IO;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Launcher assets: the Assets folder beside the exe holds loose files that callers look for
/// first; <see cref="Open"/> reads the copies embedded in this assembly under their file names.
/// </summary>
public static class Res
{
    public static string AssetsDir => Path.Combine(Core.AppDir, "Assets");

    /// <summary>Returns null when no resource of that name is embedded.</summary>
    public static Stream? Open(string name) => typeof(Res).Assembly.GetManifestResourceStream(name);
}
