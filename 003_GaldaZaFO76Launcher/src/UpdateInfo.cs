namespace GaldaZa.FO76Launcher;

/// <summary>
/// A newer launcher build named by the update manifest: its version, the zip to stage (URL or
/// local path), the zip's lowercase SHA-256, its size in bytes (0 = unknown) and optional notes.
/// </summary>
public record UpdateInfo(Version Version, string ZipUrl, string Sha256, long Size, string? Notes);
