/*
 * Loads every .ba2 archive in a directory and reads the game's localized string tables out of
 * them. Start fills the archive list that the other methods read. It can also decode each
 * archive's .strings, .ilstrings and .dlstrings entries into BA2String records, which pile up in a
 * shared list. After loading, StartHashReads builds a name-hash index over all archive entries,
 * GetFile returns an entry's inflated bytes by file name, and PurgeFiles drops the loaded
 * archives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using SharpBSABA2;
using SharpBSABA2.BA2Util;

namespace Server76.Logic.ESM;

/// <summary>
/// Imports strings from Bethesda's BA2 (BSArchive) files
/// Format Documentation: https://en.uesp.net/wiki/Skyrim_Mod:Archive_File_Format
/// </summary>
public class BA2Importer
{
    /// <summary>
    /// Archives opened by Start, in directory enumeration order; GetFile and GetBA2List read this
    /// list, and PurgeFiles replaces it with an empty one.
    /// </summary>
    private List<Archive> ba2Entries = [];

    /// <summary>
    /// Start returns this same list instance, so strings from repeated calls accumulate and
    /// ReleaseStrings also empties the list any caller holds.
    /// </summary>
    private readonly List<BA2String> strings = [];
    private readonly ConcurrentDictionary<long, BA2HashXRef> hashXRefs = new();

    /// <summary>
    /// Begins reading the BA2 files for Strings
    /// </summary>
    /// <param name="ba2DataPath"></param>
    /// <param name="readStrings"></param>
    /// <returns></returns>
    public List<BA2String> Start(string ba2DataPath, bool readStrings = true)
    {
        Logging.Write(LogLevel.Default, $"Loading BA2 files (Language: {Settings.Instance.Locale}) at {ba2DataPath}");

        // Only the top directory is scanned, and the extension test ignores case.
        var ba2Files = (from f in Directory.EnumerateFiles(ba2DataPath)
            where f.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase)
            select f).ToArray();

        Logging.Write(LogLevel.Default, $"BA2 files found: {ba2Files.Length}");

        foreach (string file in ba2Files)
        {
            // An archive that fails to open is logged and skipped, so the rest still load.
            try
            {
                ba2Entries.Add(new SharpBSABA2.BA2Util.BA2(file));
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, $"Failed to load BA2 file {file}: {ex.Message}");
            }
        }

        // With readStrings false only the archives are loaded, and the current string list is
        // returned unchanged.
        if (!readStrings)
        {
            return strings;
        }

        foreach (Archive item in ba2Entries)
        {
            ReadStrings(item, ".strings");
            ReadStrings(item, ".ilstrings", true);
            ReadStrings(item, ".dlstrings", true);
        }

        return strings;
    }

    public void ReleaseStrings()
    {
        strings.Clear();
        strings.TrimExcess();
    }

    public List<Archive> GetBA2List() => ba2Entries;

    public ArchiveEntry? GetFileInfo(BA2HashXRef fileData, BA2Importer importer)
    {
        foreach (var ba2 in importer.GetBA2List())
        {
            foreach (ArchiveEntry file in ba2.Files)
            {
                // The first matching entry across archives in load order is returned; null means
                // no archive has that hash.
                if (file.nameHash == fileData.NameHash) { return file; }
            }
        }

        return null;
    }

    public ConcurrentDictionary<long, BA2HashXRef> StartHashReads(BA2Importer importer)
    {
        Logging.Write(LogLevel.Default, $"Loading BA2 file hash data");

        foreach (Archive ba2 in importer.GetBA2List())
        {
            foreach (ArchiveEntry file in ba2.Files)
            {
                // When several archives contain the same hash, each later archive overwrites the
                // earlier entry, so the last archive in load order wins.
                if (hashXRefs.ContainsKey(file.nameHash))
                {
                    hashXRefs[file.nameHash] = new BA2HashXRef(file, ba2);
                    continue;
                }
                hashXRefs.TryAdd(file.nameHash, new BA2HashXRef(file, ba2));
            }
        }

        Logging.Write(LogLevel.Default, $"Hash data in memory for {hashXRefs.Count} files.");
        return hashXRefs;
    }

    public List<BA2String> GetStrings()
    {
        return strings;
    }
    /// <summary>
    /// Reads strings from a BA2 file
    /// </summary>
    /// <param name="item"></param>
    /// <param name="extension"></param>
    /// <param name="stringsHaveLength"></param>
    private void ReadStrings(Archive item, string extension, bool stringsHaveLength = false)
    {
        strings.AddRange(ReadArchiveStrings(item, extension, stringsHaveLength));
    }

    public static List<BA2String> ReadArchiveStrings(Archive item)
    {
        // Collect all types of strings used by the game from this archive, preserving
        // the historical output order (.strings, then .ilstrings, then .dlstrings).
        var result = ReadArchiveStrings(item, ".strings");
        result.AddRange(ReadArchiveStrings(item, ".ilstrings", true));
        result.AddRange(ReadArchiveStrings(item, ".dlstrings", true));
        return result;
    }

    public static List<BA2String> ReadArchiveStrings(Archive item, string extension, bool stringsHaveLength = false)
    {
        var localStrings = new List<BA2String>();

        // The suffix match is case-sensitive and runs on the full entry path.
        foreach (var file in item.Files.Where((file) => file.FileName.EndsWith(extension)))
        {
            // The locale is taken from the file name, for example "nw_seventysix_en.ilstrings"
            // becomes "nw_seventysix_en" and then "en", with isNW set because the name starts with
            // "nw".
            string locale = Path.GetFileName(file.FileName).Replace(extension, "");
            var isNW = locale.StartsWith("nw");
            locale = locale.Replace("nw_", "").Replace("seventysix_", "");
            locale = string.Intern(locale);

            var reader = new BinaryReader(file.GetDataStream());

            // Only tables whose stripped locale is exactly "en" are decoded, and all others are
            // logged and skipped.
            if (locale != "en")
            {
                Logging.Write(LogLevel.Warning, "Skipping non-English strings file: {0}", file.FileName);
                continue;
            }
            
            // The table header holds a count and a data length, followed by count pairs of form ID
            // and offset; only the count is used.
            uint count = reader.ReadUInt32();
            reader.ReadUInt32(); // dataLength

            var strings = new List<BA2String>((int) count);
            for (var i = 0; i < count; i++)
            {
                uint formID = reader.ReadUInt32();
                uint offset = reader.ReadUInt32();
                strings.Add(new BA2String
                {
                    FormID = formID,
                    Offset = offset,
                    Locale = locale,
                    IsNW = isNW,
                    ArchiveName = item.FileName
                });
            }

            // Get current position for relative string data
            long stringDataStart = reader.BaseStream.Position;

            // Offsets count from the end of the directory, for example with count 2 the data
            // starts at byte 24, so offset 5 seeks to byte 29.
            foreach (BA2String t in strings)
            {
                // Seek to the string's offset
                reader.BaseStream.Seek(stringDataStart + t.Offset, SeekOrigin.Begin);

                // ilstrings and dlstrings have length prefixes, but strings don't
                t.Text = stringsHaveLength
                    ? reader.ReadLengthString(4)
                    : reader.ReadNullTerminatedString();
            }

            localStrings.AddRange(strings);
        }

        return localStrings;
    }

    public void PurgeFiles()
    {
        Logging.Write(LogLevel.Default, "Cleaing up some stale data from memory..");
        ba2Entries.Clear();
        ba2Entries = [];
        GC.WaitForFullGCComplete();
    }

    public byte[] GetFile(string file)
    {
        string fileName = Path.GetFileName(file);

        foreach (var ba2 in ba2Entries)
        {
            // The match is a case-insensitive substring test on the bare file name, so "a.txt"
            // also matches "data.txt".
            ArchiveEntry? entry = ba2.Files.FirstOrDefault(item => item.FileName.Contains(fileName, StringComparison.OrdinalIgnoreCase));

            if (entry == null) { continue; }

            // The raw entry bytes are copied into memory and inflated as zlib, and the result
            // comes from the first archive with a matching name.
            using var stream = new ZLibStream(new MemoryStream(entry.GetRawDataStream().ToArray()),
                CompressionMode.Decompress);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        // An empty array means no loaded archive has a matching entry.
        return [];
    }
}
