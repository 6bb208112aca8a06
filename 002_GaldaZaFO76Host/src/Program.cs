/*
 * Loads an application assembly and runs its static Entry.Run with the command-line args,
 * returning its result as the exit code. A loose DLL beside the executable is preferred unless
 * DDFO76_EMBEDDED is "1". The embedded resource copy is used when that file is missing, fails to
 * load, or lacks the Entry type.
 */
using System;
using System.IO;
using System.Reflection;

namespace GaldaZa.FO76Host;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Assembly? app = null;
        // Falls back to AppContext.BaseDirectory when the process path yields no directory.
        var loosePath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "RENLAVO-FO76.App.dll");
        if (File.Exists(loosePath) &&
            Environment.GetEnvironmentVariable("DDFO76_EMBEDDED") != "1")
        {
            try
            {
                app = Assembly.LoadFrom(loosePath);
                if (app.GetType("GaldaZa.FO76Launcher.Entry") == null)
                    app = null;
            }
            catch
            {
                app = null;
            }
        }

        if (app == null)
        {
            using var stream = typeof(Program).Assembly.GetManifestResourceStream("RENLAVO-FO76.App.dll")
                ?? throw new InvalidOperationException(
                    "RENLAVO-FO76.App.dll missing (loose file and embedded fallback). Rebuild with publish-delta.ps1.");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            app = Assembly.Load(ms.ToArray());
        }

        // Both load paths guarantee Entry exists here, except an embedded copy lacking it.
        var entry = app.GetType("GaldaZa.FO76Launcher.Entry")!;
        var run = entry.GetMethod("Run")!;
        return (int)run.Invoke(null, new object[] { args })!;
    }
}
