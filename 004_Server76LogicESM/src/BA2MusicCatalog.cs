/*
 * Lists music tracks found inside .ba2 archives by reading only each archive's header and name
 * table directly from the file. GetMusicTracks caches one scan per full directory path, ignoring
 * case, so later calls get the same list instance. Scan merges all archives into one sorted,
 * case-insensitive set, which collapses duplicates across archives. ScanArchive adds the names
 * under music/ that end in .xwm or .wav.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.ESM
{
    public static class BA2MusicCatalog
    {
        private static readonly ConcurrentDictionary<string, List<string>> cache = new(StringComparer.OrdinalIgnoreCase);

        public static List<string> GetMusicTracks(string dataDir)
        {
            // A blank or missing directory yields a fresh empty list that is not cached, so the
            // directory is still scanned if it exists on a later call.
            if (string.IsNullOrWhiteSpace(dataDir) || !Directory.Exists(dataDir)) return new List<string>();
            return cache.GetOrAdd(Path.GetFullPath(dataDir), Scan);
        }

        private static List<string> Scan(string dataDir)
        {
            var tracks = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.EnumerateFiles(dataDir, "*.ba2"))
            {
                // An archive that throws while being read is logged and skipped; tracks gathered
                // from the other archives are kept.
                try { ScanArchive(path, tracks); }
                catch (Exception ex) { Logging.Write(LogLevel.Warning, "Menu-music scan skipped {0}: {1}", path, ex.Message); }
            }
            Logging.Write(LogLevel.Warning, "Menu-music scan found {0} tracks under {1}", tracks.Count, dataDir);
            return tracks.ToList();
        }

        public static void ScanArchive(string path, SortedSet<string> tracks)
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII);
            // The 24 bytes are the header read here: a 4-byte magic, a uint version, a 4-byte
            // type, a uint count and a ulong name-table offset.
            if (stream.Length < 24 || new string(reader.ReadChars(4)) != "BTDX") return;
            reader.ReadUInt32(); // version
            reader.ReadChars(4); // type
            uint count = reader.ReadUInt32();
            ulong table = reader.ReadUInt64();
            // A zero or out-of-range table offset leaves no name table to read, so the archive
            // adds nothing.
            if (table == 0 || (long)table >= stream.Length) return;
            stream.Seek((long)table, SeekOrigin.Begin);
            for (uint i = 0; i < count; i++)
            {
                ushort len = reader.ReadUInt16();
                string name = new string(reader.ReadChars(len)).Replace('\\', '/');
                if (name.StartsWith("music/", StringComparison.OrdinalIgnoreCase) &&
                    (name.EndsWith(".xwm", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)))
                    tracks.Add(name.Substring("music/".Length).Replace('/', '\\'));
            }
        }
    }
}
