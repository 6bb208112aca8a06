using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// SWF file container: the 3-byte signature (FWS/CWS/ZWS) selects what follows the 8-byte
    /// header - "FWS" plain, "CWS" zlib, "ZWS" LZMA.
    /// </summary>
    internal static class SwfContainer
    {
        private const int HeaderLength = 8;

        /// <summary>Quick check that data is a SWF at all.</summary>
        public static bool IsSwf(byte[] data)
        {
            // Eight bytes is the full header: signature, version and the four-byte length field.
            if (data == null || data.Length < HeaderLength)
                return false;
            var signature = new string(new[] { (char)data[0], (char)data[1], (char)data[2] });
            return signature is "FWS" or "CWS" or "ZWS";
        }

        /// <summary>Inflate a CWS (or pass FWS through) into an uncompressed FWS. The output is pre-sized
        /// from the header's own UncompressedLength field.</summary>
        public static byte[] Decompress(byte[] data)
        {
            if (!IsSwf(data))
                throw new InvalidDataException("Not a SWF file (expected an FWS/CWS/ZWS signature).");

            // The declared length comes from the file and is only used to size the output buffer.
            var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4, 4));

            if (data[0] == 'F') // "FWS" already
            {
                // FWS input is cloned, so edits to the result never touch data. The length field
                // is set to the real size.
                var copy = (byte[])data.Clone();
                BinaryPrimitives.WriteUInt32LittleEndian(copy.AsSpan(4, 4), (uint)copy.Length);
                return copy;
            }
            if (data[0] == 'Z')
                throw new NotSupportedException("LZMA-compressed SWF (ZWS) is not supported.");

            // Declared lengths of 8 or less, or above int.MaxValue, fall back to 8; the stream
            // grows as needed.
            int capacity = declaredLength > HeaderLength && declaredLength <= int.MaxValue
                ? (int)declaredLength
                : HeaderLength;

            using var src = new MemoryStream(data, HeaderLength, data.Length - HeaderLength, writable: false);
            using var zlib = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream(capacity);
            // The header bytes go first because the zlib stream starts at offset 8.
            dst.Write(data, 0, HeaderLength);
            zlib.CopyTo(dst);
            var result = dst.ToArray();
            result[0] = (byte)'F'; // normalise CWS to FWS so the rest of the pipeline sees one shape
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4, 4), (uint)result.Length);
            return result;
        }

        /// <summary>Wrap an uncompressed FWS back into CWS with the real UncompressedLength in the header.
        /// The output buffer starts at half the input size.</summary>
        public static byte[] Compress(byte[] uncompressed)
        {
            if (!IsSwf(uncompressed))
                throw new InvalidDataException("Not a SWF file (expected an FWS/CWS/ZWS signature).");
            // CWS and ZWS input come back as copies, without recompression.
            if (uncompressed[0] != 'F')
                return (byte[])uncompressed.Clone(); // only FWS gets deflated - CWS in, same out

            using var dst = new MemoryStream(uncompressed.Length / 2);
            dst.Write(uncompressed, 0, HeaderLength);
            // Disposing the zlib stream before ToArray writes its last block and checksum.
            using (var zlib = new ZLibStream(dst, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlib.Write(uncompressed, HeaderLength, uncompressed.Length - HeaderLength);
            }
            var result = dst.ToArray();
            result[0] = (byte)'C';
            // The length field holds the uncompressed size. A 1,000-byte FWS yields a CWS whose
            // field reads 1000, whatever its compressed size.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4, 4), (uint)uncompressed.Length);
            return result;
        }
    }
}
