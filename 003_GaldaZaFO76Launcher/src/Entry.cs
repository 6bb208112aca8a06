using DD_FO76.App;

namespace GaldaZa.FO76Launcher;

/// <summary>What the host exe calls after loading this assembly.</summary>
public static class Entry
{
    /// <summary>
    /// Start-up: clear .old leftovers of the last in-place update, apply a pending one (a new
    /// version then starts and this one exits), then show the window, which stages any sibling
    /// update once it has loaded.
    /// </summary>
    public static int Run(string[] args)
    {
        Updater.CleanupOld();
        if (Updater.CheckAndApply().GetAwaiter().GetResult())
            return 0;
        // The host exe is the entry assembly, so pack://application: URIs must name this one.
        System.Windows.Application.ResourceAssembly = typeof(Entry).Assembly;
        var app = new App();
        var window = new MainWindow();
        window.Loaded += async (_, _) => await window.RunAutoUpdate();
        return app.Run(window);
    }
}
