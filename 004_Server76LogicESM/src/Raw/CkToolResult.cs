using System.IO;

namespace Server76.Logic.ESM.Raw;

/// <summary>Paths and settings for external tools: the xWMA audio encoder
/// and the Papyrus compiler with its flags and import folders.</summary>
public sealed class CkToolPaths
{
    public string? XwmaEncode { get; set; }
    public string? PapyrusCompiler { get; set; }
    public string? PapyrusFlags { get; set; }
    public string? PapyrusImports { get; set; }

    public CkToolPaths Clone() => new()
    {
        XwmaEncode = XwmaEncode,
        PapyrusCompiler = PapyrusCompiler,
        PapyrusFlags = PapyrusFlags,
        PapyrusImports = PapyrusImports,
    };

    /// <summary>
    /// Both checks look at the disk on every access. A set path to a missing file counts as absent.
    /// </summary>
    public bool HasEncoder => !string.IsNullOrWhiteSpace(XwmaEncode) && File.Exists(XwmaEncode);
    public bool HasCompiler => !string.IsNullOrWhiteSpace(PapyrusCompiler) && File.Exists(PapyrusCompiler);
}

/// <summary>Outcome of an external tool call.</summary>
public sealed class CkToolResult
{
    public bool Ok { get; init; }
    public string? Output { get; init; }
    public string? OutputPath { get; init; }

    /// <summary>
    /// The failure message is carried in Output, and OutputPath stays null.
    /// </summary>
    public static CkToolResult Fail(string message) => new()
    {
        Ok = false,
        Output = message,
    };
}
