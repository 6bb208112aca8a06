using System.Diagnostics;
using System.IO;
using System.Windows;
using GaldaZa.FO76Launcher;

namespace DD_FO76.App;

/// <summary>The launcher's WPF application; <see cref="Entry.Run"/> creates and runs it.</summary>
public class App : Application
{
    /// <summary>
    /// Starts the staged new version and shuts this one down. False (and this copy keeps running)
    /// when the exe is missing or can't be started.
    /// </summary>
    public static bool HandOffTo(string exe)
    {
        try
        {
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
        }
        catch (Exception e)
        {
            Updater.Log("hand-off failed: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
        Updater.Log("handed off to " + exe);
        Current?.Shutdown();
        return true;
    }
}
