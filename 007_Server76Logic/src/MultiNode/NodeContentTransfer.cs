/*
 * Serves a mod client file in chunks of at most 256 KiB and reassembles it on the receiving side.
 * Download asks a fetch callback for each next offset, checks every chunk, writes to a private
 * part file, verifies an optional CRC-32 and then moves the part over the target.
 */
using Server76.Logic.Common;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using Crc32 = Force.Crc32.Crc32Algorithm;

namespace Server76.Logic.MultiNode;

/// <summary>A request for one chunk of a mod's client file. Offset is authoritative, so an interrupted transfer resumes safely.</summary>
public sealed record ClientContentRequest(string Mod, string File, long Offset);
public sealed record ClientContentChunk(long Offset, long TotalLength, byte[] Data);

public static class ClientContentTransfer
{
    public static ClientContentChunk Read(string path, long offset)
    {
        using FileStream stream = File.OpenRead(path);
        if (offset < 0 || offset > stream.Length) throw new InvalidDataException("Invalid content offset.");
        stream.Position = offset;
        // A 300000-byte file read at 262144 yields 37856 bytes, and a read at an offset equal to
        // the length yields an empty chunk.
        var data = new byte[(int)Math.Min(256 * 1024, stream.Length - offset)];
        stream.ReadExactly(data);
        return new ClientContentChunk(offset, stream.Length, data);
    }

    public static uint Crc(string path)
    {
        using FileStream stream = File.OpenRead(path); using var crc = new Crc32();
        return BinaryPrimitives.ReadUInt32BigEndian(crc.ComputeHash(stream));
    }

    /// <summary>Download to a unique part, verify checksum, then atomically replace.</summary>
    public static void Download(string target, uint? expectedCrc, Func<long,ClientContentChunk> fetch)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        // A fresh name per download, opened with CreateNew, keeps concurrent downloads of one
        // target from sharing a part file.
        string part = target + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using (var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                long offset = 0; long? total = null;
                do
                {
                    var chunk = fetch(offset);
                    // A chunk must start at the requested offset, fit within 256 KiB and within
                    // the remaining length, keep the first total length and stay at or under 8
                    // GiB. It may be empty only at the end, as for an empty file.
                    if (chunk?.Data == null || chunk.Offset != offset || chunk.TotalLength < offset || chunk.TotalLength > 8L*1024*1024*1024 ||
                        chunk.Data.Length > 256*1024 || chunk.Data.Length > chunk.TotalLength - offset || (total != null && total != chunk.TotalLength) ||
                        (chunk.Data.Length == 0 && offset != chunk.TotalLength)) throw new InvalidDataException("Invalid or changed client content chunk.");
                    total = chunk.TotalLength; stream.Write(chunk.Data); offset += chunk.Data.Length;
                } while (offset < total.Value);
                stream.Flush(flushToDisk:true);
            }
            // The check runs after the stream is closed, so the CRC covers the flushed bytes, and
            // the target is left untouched on a mismatch.
            if (expectedCrc != null && Crc(part) != expectedCrc.Value) throw new InvalidDataException("Downloaded content checksum mismatch.");
            File.Move(part, target, overwrite:true);
        }
        finally { if (File.Exists(part)) File.Delete(part); }
    }
}
