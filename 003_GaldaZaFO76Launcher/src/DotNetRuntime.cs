using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Checks that the shared .NET frameworks OfficialPlay's runtimeconfig names are installed, starts
/// it under the same roll-forward rule the check assumes, explains host (hostfxr) exit codes, and
/// formats transfer progress.
/// </summary>
public static partial class DotNetRuntime
{
    public const string NetCore = "Microsoft.NETCore.App";
    public const string AspNetCore = "Microsoft.AspNetCore.App";
    internal const int FrameworkMissingFailure = unchecked((int)0x80008096);
    const int FrameworkCompatFailure = unchecked((int)0x8000809C);
    const string RuntimeConfigName = "DD-FO76.OfficialPlay.runtimeconfig.json";

    /// <summary>
    /// A framework passes with an installed version of the same major at or above the one named.
    /// ASP.NET Core also needs a NETCore.App at least as new as the ASP.NET Core patch it runs on.
    /// Without a runtimeconfig the helper is self-contained and passes.
    /// </summary>
    public static DotNetRuntimeCheck CheckOfficialPlay(string officialPlayDir)
    {
        var path = Path.Combine(officialPlayDir, RuntimeConfigName);
        if (!File.Exists(path))
            return new DotNetRuntimeCheck(true, Array.Empty<DotNetFrameworkNeed>(), path, "no runtimeconfig (self-contained)");
        var missing = new List<DotNetFrameworkNeed>();
        var parts = new List<string>();
        Version? asp = null;
        foreach (var need in ReadFrameworks(path))
        {
            var best = Installed(need.Name).Where(v => v.Major == need.MinVersion.Major && v >= need.MinVersion).DefaultIfEmpty().Max();
            if (best == null) { missing.Add(need); parts.Add($"{need.Name} {need.MinVersion} missing"); continue; }
            parts.Add($"{need.Name} {best}");
            if (need.Name == AspNetCore) asp = best;
        }
        if (asp != null && !Installed(NetCore).Any(v => v.Major == asp.Major && v >= asp))
        {
            missing.Add(new DotNetFrameworkNeed(NetCore, asp));
            parts.Add($"{NetCore} >= {asp} missing");
        }
        return new DotNetRuntimeCheck(missing.Count == 0, missing, path, string.Join(", ", parts));
    }

    static IEnumerable<DotNetFrameworkNeed> ReadFrameworks(string runtimeConfig)
    {
        var opts = JsonNode.Parse(File.ReadAllText(runtimeConfig))?["runtimeOptions"];
        var list = opts?["frameworks"] as JsonArray ?? new JsonArray(opts?["framework"]?.DeepClone());
        foreach (var f in list)
        {
            var name = f?["name"]?.GetValue<string>();
            if (name != null && Version.TryParse((f?["version"]?.GetValue<string>() ?? "0.0").Split('-')[0], out var v))
                yield return new DotNetFrameworkNeed(name, v);
        }
    }

    /// <summary>Versions of a shared framework under every dotnet root the host may use.</summary>
    static IEnumerable<Version> Installed(string framework)
    {
        var roots = new List<string?>
        {
            Environment.GetEnvironmentVariable("DOTNET_ROOT"),
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location) ?? ".", "..", "..", "..")),
        };
        if (OperatingSystem.IsWindows())
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct())
        {
            var dir = Path.Combine(root!, "shared", framework);
            if (!Directory.Exists(dir)) continue;
            foreach (var d in Directory.GetDirectories(dir))
                if (Version.TryParse(Path.GetFileName(d), out var v)) yield return v;
        }
    }

    /// <summary>
    /// Pins the roll-forward rule CheckOfficialPlay assumes (same major, newest patch), so a rule
    /// inherited from the user's environment can't make the host pick another framework.
    /// </summary>
    public static void ApplyRollForward(string officialPlayDir, ProcessStartInfo psi)
    {
        if (File.Exists(Path.Combine(officialPlayDir, RuntimeConfigName)))
            psi.Environment["DOTNET_ROLL_FORWARD"] = "Minor";
    }

    public static bool IsHostFxrFrameworkError(int exitCode) =>
        exitCode == FrameworkMissingFailure || exitCode == FrameworkCompatFailure;

    public static string FriendlyHostFxrMessage(int exitCode, DotNetRuntimeCheck check) =>
        "The .NET host could not start OfficialPlay (" + FormatExitCode(exitCode) + "): " + check.Summary +
        ". Install/upgrade BOTH: winget install Microsoft.DotNet.Runtime.10 Microsoft.DotNet.AspNetCore.10.";

    public static string FormatExitCode(int exitCode) => $"{exitCode} (0x{exitCode:X8})";

    /// <summary>"40%" without a byte total, else "40% (1.2 GB / 3.0 GB)".</summary>
    public static string FormatProgress(double pct01, long got, long total)
    {
        var pct = (int)Math.Round(Math.Clamp(pct01, 0, 1) * 100) + "%";
        return total > 0 ? $"{pct} ({Size(got)} / {Size(total)})" : pct;
    }

    static string Size(long b) =>
        b >= 1L << 30 ? $"{b / (double)(1L << 30):0.0} GB" : b >= 1L << 20 ? $"{b / (double)(1L << 20):0.0} MB" : $"{b / 1024.0:0} KB";

    static readonly Regex Percent = new(@"^\s*(\d{1,3}(?:\.\d+)?)%\s", RegexOptions.Compiled);

    /// <summary>
    /// DepotDownloader prints one line per finished file, starting with the depot's overall percent
    /// ("  12.50% Data\file.ba2"). Such lines carry no byte counts, so got and total stay 0.
    /// </summary>
    public static bool TryParseTransferProgress(string line, out double pct01, out long got, out long total)
    {
        got = total = 0;
        pct01 = 0;
        var m = Percent.Match(line ?? "");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p))
            return false;
        pct01 = Math.Clamp(p / 100.0, 0, 1);
        return true;
    }
}
