/*
 * Records describe the outcome of checking for required .NET frameworks, and the exception carries
 * that outcome to whoever catches it.
 */
using System.Text.Json;

namespace GaldaZa.FO76Launcher;

public record DotNetFrameworkNeed(string Name, Version MinVersion);

public record DotNetRuntimeCheck(
    bool Ok,
    IReadOnlyList<DotNetFrameworkNeed> Missing,
    string RuntimeConfigPath,
    string Summary);

public sealed class DotNetRuntimeMissingException : Exception
{
    public DotNetRuntimeCheck Check { get; }

    public DotNetRuntimeMissingException(DotNetRuntimeCheck check, string? message = null)
        : base(message ?? BuildMessage(check))
    {
        Check = check;
    }

    /// <summary>
    /// The check's Summary is embedded in this message, which is used only when the caller passes
    /// no message of its own.
    /// </summary>
    static string BuildMessage(DotNetRuntimeCheck check) =>
        "OfficialPlay needs matching .NET 10 runtimes (" + check.Summary + "). " +
        "Install/upgrade BOTH: winget install Microsoft.DotNet.Runtime.10 " +
        "Microsoft.DotNet.AspNetCore.10 (or open the Microsoft .NET 10 download page).";
}
