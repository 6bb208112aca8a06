using System.Buffers.Binary;
using System.IO;

namespace Server76.Logic.ModSupport
{
    /// <summary>One SWF tag body, opaque: the patchers never need to know what a tag does,
    /// only how to find, copy, replace, insert, and drop it. Tags that were already long-form
    /// stay long-form.</summary>
    public sealed class SwfTag
    {
        /// <summary>Bodies of this length or longer cannot use the short header, whose six length bits
        /// reserve 0x3F to announce a four-byte length.</summary>
        internal const int ShortLengthLimit = 63;

        public int Code { get; init; }
        public byte[] Data { get; init; }

        /// <summary>Long-form encoding: set when requested, or whenever Data is too long for a short header.</summary>
        public bool LongHeader { get; init; }

        public SwfTag(int code, byte[] data, bool longHeader = false)
        {
            Code = code;
            // A null body becomes empty, so such a tag serializes as a bare two-byte short header.
            Data = data ?? System.Array.Empty<byte>();
            // Short headers hold lengths below 63 only; anything longer must be long-form.
            LongHeader = longHeader || Data.Length >= ShortLengthLimit;
        }
    }

    /// <summary>
    /// Parsed uncompressed SWF: header (version + RECT + rates + frame count, kept as one opaque
    /// prologue blob) plus the tag list. Serializable back to bytes.
    /// </summary>
    public sealed class SwfMovie
    {
        private const int HeaderLength = 8;

        public byte Version { get; private set; }
        public byte[] Prologue { get; private set; }
        public List<SwfTag> Tags { get; set; } = new();

        public static SwfMovie Parse(byte[] uncompressed)
        {
            System.ArgumentNullException.ThrowIfNull(uncompressed);
            if (uncompressed.Length < HeaderLength || uncompressed[0] != 'F' || uncompressed[1] != 'W' || uncompressed[2] != 'S')
                throw new InvalidDataException("not an uncompressed SWF movie");

            // Header bytes 4-7 (the file length) are not read; ToBytes recomputes them.
            var movie = new SwfMovie { Version = uncompressed[3] };

            // RECT: 5-bit nbits, then four nbits-wide coords, byte-aligned after.
            int nbits = uncompressed[HeaderLength] >> 3;
            // For example, nbits = 15 gives 5 + 60 = 65 bits, which rounds up to 9 bytes, making
            // the prologue 13 bytes.
            int rectBytes = (5 + nbits * 4 + 7) / 8;
            // prologue = RECT + FrameRate(2) + FrameCount(2)
            int prologueLength = rectBytes + 4;
            if (HeaderLength + prologueLength > uncompressed.Length)
                throw new InvalidDataException("truncated SWF header");
            movie.Prologue = uncompressed[HeaderLength..(HeaderLength + prologueLength)];

            int offset = HeaderLength + prologueLength;
            // Parsing stops at the End tag or when fewer than two bytes remain. Bytes after End,
            // or one trailing byte, are not kept, so ToBytes can emit less than was parsed.
            while (offset + 2 <= uncompressed.Length)
            {
                var word = BinaryPrimitives.ReadUInt16LittleEndian(uncompressed.AsSpan(offset));
                offset += 2;
                // The header word holds the code in its upper 10 bits and the length in its lower
                // 6. A length of 0x3F means a 32-bit length follows.
                int code = word >> 6;
                int length = word & 0x3F;
                bool longHeader = length == 0x3F;
                if (longHeader)
                {
                    if (offset + 4 > uncompressed.Length)
                        throw new InvalidDataException("truncated SWF tag header");
                    // Lengths of 2^31 or more turn negative in the int cast and are rejected just
                    // below.
                    length = (int)BinaryPrimitives.ReadUInt32LittleEndian(uncompressed.AsSpan(offset));
                    offset += 4;
                }
                if (length < 0 || offset + length > uncompressed.Length)
                    throw new InvalidDataException($"truncated SWF tag (code {code}, length {length})");

                // Passing longHeader keeps tags that arrived long-form in long form, even when
                // they are short enough for a short header.
                movie.Tags.Add(new SwfTag(code, uncompressed[offset..(offset + length)], longHeader));
                offset += length;

                if (code == 0) break; // End
            }
            return movie;
        }

        /// <summary>Serialize back to an uncompressed FWS byte array. Header FileLength is rewritten;
        /// everything else (version, stage rect) is the parsed prologue verbatim.</summary>
        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write("FWS"u8);
                w.Write(Version);
                // The file length is only known after every tag is written.
                w.Write((uint)0); // placeholder, patched below
                w.Write(Prologue);
                foreach (var tag in Tags)
                {
                    if (tag.LongHeader)
                    {
                        w.Write((ushort)((tag.Code << 6) | 0x3F));
                        w.Write((uint)tag.Data.Length);
                    }
                    else
                    {
                        // This relies on SwfTag forcing LongHeader for bodies of 63 bytes or more,
                        // so Data.Length fits the six length bits here.
                        w.Write((ushort)((tag.Code << 6) | tag.Data.Length));
                    }
                    w.Write(tag.Data);
                }
                // Flushing before ms.ToArray ensures bytes buffered in the writer are included.
                w.Flush();
                var result = ms.ToArray();
                // File length covers the whole file, header included.
                BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4, 4), (uint)result.Length);
                return result;
            }
        }
    }
}
