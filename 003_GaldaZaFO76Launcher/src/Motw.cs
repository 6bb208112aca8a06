using System.IO;
using System.Runtime.InteropServices;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Strips the Mark-of-the-Web (Zone.Identifier NTFS alternate data stream) from
/// files. A browser-downloaded zip carries it, so every file extracted from an
/// update would otherwise stay flagged.
/// </summary>
public static class Motw
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteFile(string lpFileName);

    /// <summary>Delete :Zone.Identifier from every file under dir. Returns count cleared.</summary>
    public static int UnblockTree(string? dir)
    {
        // A null or missing directory clears nothing and returns 0.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
        var n = 0;
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            // This removes only the alternate stream, never the file. DeleteFile returns false
            // where no stream exists, so n counts only files that were marked.
            try { if (DeleteFile(f + ":Zone.Identifier")) n++; }   // ignore "no stream"
            catch { }
        }
        return n;
    }
}
