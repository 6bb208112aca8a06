using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using SharpBSABA2;


namespace Server76.Logic.Services.ServiceClasses
{
    public partial class ESMHelper
    {
        /// <summary>
        /// Calculates the duration for an Audio File
        /// </summary>
        /// <param name="ba2Hashfiles"></param>
        /// <param name="ba2"></param>
        /// <param name="fileData"></param>
        public static void CalculateAudioDuration(ConcurrentDictionary<long, BA2HashXRef> ba2Hashfiles, BA2Importer ba2, BA2HashXRef fileData)
        {

            if(ba2Hashfiles.ContainsKey(fileData.NameHash))
            {
                // A nonzero stored duration means this file was already measured.
                if(ba2Hashfiles[fileData.NameHash].AudioDuration != default)
                    return;

                var ext = Path.GetExtension(fileData.Filename);

                if (!String.IsNullOrEmpty(ext) && (ext == ".fuz" || ext == ".xwm"))
                {
                   var entry = ba2.GetFileInfo(fileData, ba2);
                   ESMHelper.CalculateAudioDuration(entry, fileData);
                }

            }
        }

        /// <summary>
        /// Calculate the audiolength of a given ArchiveEntry
        /// This is an extremely hacky solution, though it's hard to find a better alternative for this
        /// without using external dependencies
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="fileData"></param>
        public static void CalculateAudioDuration(ArchiveEntry entry, BA2HashXRef fileData)
        {
            if (entry == null)
                return;

            // Errors are logged and swallowed, so a bad file leaves its duration unset.
            try
            {
                switch (entry.Extension)
                {
                    // Extension here carries a trailing NUL, unlike the ".fuz"/".xwm" form checked
                    // by the caller.
                    case "fuz\0":
                        ProcessFuz(entry.GetDataStream(), fileData);
                        break;
                    case "xwm\0":
                        ProcessRIFF(entry.GetDataStream(), fileData);
                        break;

                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Failed reading audio duration for {0}", fileData.Filename, ex.Message);
            }
        }
        /// <summary>
        /// A .fuz file holds "FUZE", a version, the length of the lip data, the lip data, and then
        /// the xwm (RIFF) audio, which is measured as ProcessRIFF does.
        /// </summary>
        private static void ProcessFuz(MemoryStream ms, BA2HashXRef fileData)
        {
            if (!ms.TryGetBuffer(out var data))
                data = ms.ToArray(); // fallback
            if (data.Count < 12 || !data.AsSpan(0, 4).SequenceEqual("FUZE"u8))
                return;
            long audioStart = 12L + BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8, 4));
            if (audioStart > data.Count)
                return;
            ProcessRIFF(new MemoryStream(data.Array, data.Offset + (int)audioStart, data.Count - (int)audioStart, false, true), fileData);
        }

        private static void ProcessRIFF(MemoryStream ms, BA2HashXRef fileData)
        {
            ReadOnlySpan<byte> data;
            if (ms.TryGetBuffer(out var buffer))
                data = buffer.AsSpan();
            else
                data = ms.ToArray(); // fallback

            var riffMagic = "RIFF"u8;
            // The header is searched for rather than read at offset 0, so bytes preceding it are
            // skipped.
            int riffOffset = data.IndexOf(riffMagic);
            if (riffOffset < 0 || riffOffset + 12 > data.Length)
                return;

            int pos = riffOffset + 12; // skip RIFF header + "WAVE"
            uint byteRate = 0;
            uint dataSize = 0;

            while (pos + 8 <= data.Length)
            {
                var chunkId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(pos, 4));
                uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(pos + 4, 4));
                int chunkDataPos = pos + 8;

                // Safety check
                if (chunkDataPos + chunkSize > data.Length)
                    break;

                // "fmt " = 0x20746D66
                if (chunkId == 0x20746D66 && chunkSize >= 16)
                {
                    // The byte rate sits 8 bytes into the fmt chunk, after the 2-byte format tag,
                    // 2-byte channel count and 4-byte sample rate.
                    byteRate = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(chunkDataPos + 8, 4));
                }
                // "data" = 0x61746164
                else if (chunkId == 0x61746164)
                {
                    // Duration is dataSize / byteRate; 441000 bytes at 44100 bytes per second
                    // gives 10 seconds.
                    dataSize = chunkSize;
                    break; // we can stop after data chunk
                }

                // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one pad byte.
                // A 7-byte chunk advances pos by 8 + 7 + 1 = 16.
                pos = chunkDataPos + (int)chunkSize + (int)(chunkSize & 1); // pad to WORD
            }

            // Audio duration in seconds = total bytes / byte rate
            if (byteRate != 0)
                fileData.AudioDuration = (double)dataSize / byteRate;
        }
    }
}
