using Server76.Common.Storage;

namespace Server76.Logic.Data.Models.DBModels;

/// <summary>
/// Event declaration for one HKXROOT graph path.
/// </summary>
public class HkxBehaviorEvents
{
    [AutoIncrement, PrimaryKey]
    public uint Id { get; set; }
    [Index]
    public string GraphPath { get; set; } = "";
    /// <summary>
    /// Newline-delimited, lowercase event names in stable graph order.
    /// </summary>
    public string Events { get; set; } = "";

    /// <summary>
    /// Removes mesh-root prefix and normalizes graph path lookup.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Slashes are unified and leading backslashes removed before the prefix test, e.g. "
        // /Meshes/A/b.hkx" becomes "a\b.hkx".
        string normalized = path.Replace('/', '\\').Trim().TrimStart('\\').ToLowerInvariant();
        // Ordinal comparison is correct here because the text is already lowercased.
        if (normalized.StartsWith("meshes\\", StringComparison.Ordinal))
            normalized = normalized["meshes\\".Length..];
        return normalized;
    }
}
