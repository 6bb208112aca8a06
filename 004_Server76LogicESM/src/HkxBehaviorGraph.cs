/*
 * Locates a Havok behavior file by relative path, first as a loose file under the data directory
 * and then inside the BA2 archives the importer lists, and summarises it into an
 * HkxBehaviorGraphInfo. LoadAndAnalyze chains Load and Analyze. Analyze reads fixed header fields
 * only when the first eight bytes match the two magic constants, then always runs ScanStrings.
 * ScanStrings pulls printable ASCII runs out of the whole buffer and files them as class names or
 * behavior strings. Any exception becomes the Error text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpBSABA2;

namespace Server76.Logic.ESM;

/// <summary>
/// Found is set only after Analyze completes, so false means the file was not found or analysis
/// threw. After a throw the header fields may be partly filled and Error holds the message.
/// </summary>
public sealed class HkxBehaviorGraphInfo
{
    public string Path { get; set; }
    public string Source { get; set; }
    public bool Found { get; set; }
    public int Size { get; set; }
    public bool IsPackfile { get; set; }
    public uint Magic0 { get; set; }
    public uint Magic1 { get; set; }
    public int FileVersion { get; set; }
    public byte[] LayoutRules { get; set; } = Array.Empty<byte>();
    public int NumSections { get; set; }
    public int ContentsSectionIndex { get; set; }
    public int ContentsSectionOffset { get; set; }
    public int ContentsClassNameSectionIndex { get; set; }
    public int ContentsClassNameSectionOffset { get; set; }
    public string ContentsVersion { get; set; }
    /// <summary>
    /// Filled by ScanStrings in sorted order and capped at 80 entries.
    /// </summary>
    public List<string> HavokClassNames { get; } = new List<string>();
    /// <summary>
    /// Filled by ScanStrings in sorted order and capped at 120 entries.
    /// </summary>
    public List<string> BehaviorStrings { get; } = new List<string>();
    public string Error { get; set; }
}

public static class HkxBehaviorGraphLoader
{
    /// <summary>
    /// Compared with the first two 32-bit words of the file, as read by BitConverter, to tell a
    /// packfile apart.
    /// </summary>
    private const uint HavokMagic0 = 0x57E0E057;
    private const uint HavokMagic1 = 0x10C0C0C0;

    public static HkxBehaviorGraphInfo LoadAndAnalyze(string relativePath, string dataDirectory, BA2Importer ba2)
    {
        var info = new HkxBehaviorGraphInfo { Path = relativePath };
        try
        {
            var loaded = Load(relativePath, dataDirectory, ba2);
            // A missing or empty file returns the info with Found false and no Error.
            if (loaded.data == null || loaded.data.Length == 0) return info;
            Analyze(loaded.data, info);
            // Set only after Analyze returns, so an exception inside it leaves Found false.
            info.Found = true;
            info.Source = loaded.source;
            info.Size = loaded.data.Length;
            return info;
        }
        catch (Exception ex)
        {
            info.Error = ex.Message;
            return info;
        }
    }

    public static (byte[] data, string source) Load(string relativePath, string dataDirectory, BA2Importer ba2)
    {
        // A loose file is tried first, so it takes priority over any archived copy. Archives are
        // then tried in the order GetBA2List yields them, and the first hit wins.
        if (string.IsNullOrWhiteSpace(relativePath)) return (null, null);

        string norm = Normalize(relativePath);
        if (!string.IsNullOrEmpty(dataDirectory))
        {
            var loose = System.IO.Path.Combine(dataDirectory, norm);
            if (File.Exists(loose)) return (File.ReadAllBytes(loose), loose);
        }

        if (ba2 == null) return (null, null);
        foreach (var archive in ba2.GetBA2List())
        {
            var entry = FindEntry(archive.Files, norm);
            if (entry != null)
                return (entry.GetDataStream().ToArray(), archive.FileName + ":" + entry.FullPath);
        }
        return (null, null);
    }

    private static ArchiveEntry FindEntry(IEnumerable<ArchiveEntry> files, string normalized)
    {
        // Three passes run, each only if the previous one found nothing: the exact normalized
        // path, then any path ending with the request, then the bare file name. So a request for a
        // file named A.hkx can fall back to an archived A.hkx in a different folder.
        string lower = normalized.ToLowerInvariant();
        string baseName = System.IO.Path.GetFileName(normalized);
        return files.FirstOrDefault(file => Normalize(file.FullPath).Equals(lower, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(file => Normalize(file.FullPath).EndsWith(lower, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(file => file.FileName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
    }

    private static void Analyze(byte[] data, HkxBehaviorGraphInfo info)
    {
        info.Size = data.Length;
        // The header fields below reach byte 56, so buffers under 64 bytes skip them and go
        // straight to the string scan.
        if (data.Length < 64)
        {
            ScanStrings(data, info);
            return;
        }

        info.Magic0 = BitConverter.ToUInt32(data, 0);
        info.Magic1 = BitConverter.ToUInt32(data, 4);
        info.IsPackfile = info.Magic0 == HavokMagic0 && info.Magic1 == HavokMagic1;
        if (info.IsPackfile)
        {
            info.FileVersion = BitConverter.ToInt32(data, 12);
            // Four raw bytes at offsets 16 to 19, kept uninterpreted.
            info.LayoutRules = data.Skip(16).Take(4).ToArray();
            info.NumSections = BitConverter.ToInt32(data, 20);
            info.ContentsSectionIndex = BitConverter.ToInt32(data, 24);
            info.ContentsSectionOffset = BitConverter.ToInt32(data, 28);
            info.ContentsClassNameSectionIndex = BitConverter.ToInt32(data, 32);
            info.ContentsClassNameSectionOffset = BitConverter.ToInt32(data, 36);
            // Up to 16 bytes starting at offset 40, cut at the first NUL.
            info.ContentsVersion = ReadAscii(data, 40, 16);
        }

        ScanStrings(data, info);
    }

    private static void ScanStrings(byte[] data, HkxBehaviorGraphInfo info)
    {
        // The set is case-insensitive, so strings that differ only in case are kept once.
        var strings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = new List<byte>();

        void Flush()
        {
            // Runs shorter than four printable bytes are dropped as noise. A run of spaces trims
            // to empty and is rejected by LooksUseful.
            if (current.Count >= 4)
            {
                string text = Encoding.ASCII.GetString(current.ToArray()).Trim();
                if (LooksUseful(text)) strings.Add(text);
            }
            current.Clear();
        }

        foreach (byte b in data)
        {
            // Bytes 32 to 126 extend the current run; any other byte ends it.
            if (b >= 32 && b <= 126) current.Add(b);
            else Flush();
        }
        // Flushes a run that reaches the end of the buffer.
        Flush();

        foreach (string text in strings.OrderBy(s => s))
        {
            // Every kept string starting with hk or BS counts as a class name. The rest reached
            // the set through the Behavior, Event, Attack or .hkx tests. When one list is full,
            // further matches for it are skipped, but the loop keeps filling the other list.
            if (IsHavokClassName(text))
            {
                if (info.HavokClassNames.Count < 80) info.HavokClassNames.Add(text);
            }
            else if (info.BehaviorStrings.Count < 120)
            {
                info.BehaviorStrings.Add(text);
            }
        }
    }

    private static bool LooksUseful(string text)
    {
        // Text that is all whitespace or longer than 160 characters after trimming is rejected.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 160) return false;
        return text.StartsWith("hk", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("BS", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Behavior", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Event", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Attack", StringComparison.OrdinalIgnoreCase)
            || text.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHavokClassName(string text)
    {
        return text.StartsWith("hk", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("hkb", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("BS", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadAscii(byte[] data, int offset, int length)
    {
        int end = offset;
        // The window is clamped to the buffer end, so a short buffer yields a shorter string
        // instead of throwing.
        int max = Math.Min(data.Length, offset + length);
        while (end < max && data[end] != 0) end++;
        return Encoding.ASCII.GetString(data, offset, end - offset);
    }

    private static string Normalize(string path)
    {
        // Turns forward slashes into backslashes, drops leading backslashes and lowercases; null
        // passes through as null. Example: "/Meshes/A.HKX" becomes "meshes\a.hkx".
        return path?.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
    }
}
