using System.Diagnostics;
using System.Windows;

namespace GaldaZa.FO76Launcher;

public static partial class DotNetRuntime
{
    /// <summary>
    /// Offers to install the missing runtimes with winget; without winget the .NET download page
    /// opens instead.
    /// </summary>
    public static void PromptInstall(Window owner, DotNetRuntimeCheck check)
    {
        if (MessageBox.Show(owner,
                "OfficialPlay needs matching .NET runtimes:\n" + check.Summary + "\n\nInstall them now with winget?",
                ".NET runtime", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var ids = check.Missing.Select(n => n.Name == AspNetCore ? "Microsoft.DotNet.AspNetCore." + n.MinVersion.Major
                                                                 : "Microsoft.DotNet.Runtime." + n.MinVersion.Major).Distinct();
        try
        {
            // Each install runs in its own console window; a missing winget throws here.
            foreach (var id in ids)
                Process.Start(new ProcessStartInfo("winget", "install --id " + id + " -e --accept-package-agreements --accept-source-agreements"));
        }
        catch
        {
            try { Process.Start(new ProcessStartInfo("https://dotnet.microsoft.com/download/dotnet/10.0") { UseShellExecute = true }); } catch { }
        }
    }
}
