/*
 * Each instance starts a fresh play.log, replacing any earlier one, and mirrors every line to an
 * optional UI callback. Writes and disposal share one lock so lines from several threads don't
 * interleave.
 */
using System;
using System.IO;
using System.Text;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Durable play trace. Every line is written to play.log in the state
/// directory and optionally forwarded to the UI.
/// </summary>
public sealed class PlayLog : IDisposable
{
    public string Path { get; }
    private readonly StreamWriter writer;
    private readonly object gate = new();
    private readonly Action<string>? also;

    public PlayLog(Action<string>? alsoUi = null)
    {
        Directory.CreateDirectory(Core.StateDir);
        Path = System.IO.Path.Combine(Core.StateDir, "play.log");
        also = alsoUi;
        // FileShare.ReadWrite lets other readers open the log while it is held, and AutoFlush
        // pushes each line to disk at once.
        writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write,
            FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
        Write($"=== CYNOVEX Play {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
        Write("stateDir=" + Core.StateDir);
        Write("appDir=" + Core.AppDir);
        Write("version=" + Updater.CurrentText);
    }

    public void Write(string msg)
    {
        var line = msg ?? "";
        lock (gate)
        {
            try { writer.WriteLine(line); } catch { }
        }
        // The callback runs outside the lock, and its failures are swallowed like writer failures,
        // so Write never throws to callers, even after disposal.
        try { also?.Invoke(line); } catch { }
    }

    public void Dispose()
    {
        lock (gate)
        {
            try { writer.Flush(); } catch { }
            try { writer.Dispose(); } catch { }
        }
    }
}
