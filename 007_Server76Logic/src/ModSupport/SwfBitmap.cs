/*
 * Converts between ordinary image files and the body of a SWF DefineBitsLossless tag in its 24-bit
 * form. EncodeLossless decodes an image with ImageSharp, writes the 7-byte little-endian prefix,
 * then deflates one 4-byte record per pixel. DecodeLossless reads the prefix back, rejects other
 * bitmap formats, inflates the records and re-encodes the RGB pixels as lossless WebP or PNG.
 * Alpha is lost on encoding, since only R, G and B are written.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Webp;

namespace Server76.Logic.ModSupport
{
    /// <summary>
    /// Round trip between PNG/WebP and SWF's DefineBitsLossless body: format 5 scanlines
    /// (a reserved byte, then R, G, B per pixel) deflated into the tag.
    /// </summary>
    public static class SwfBitmap
    {
        /// <summary>
        /// This format code is written into the prefix, and it is the only one DecodeLossless
        /// accepts.
        /// </summary>
        private const byte Format24Bit = 5;
        /// <summary>
        /// Fills the first byte of each pixel record; DecodeLossless ignores that byte.
        /// </summary>
        private const byte PixelReserved = 255;
        private const int BodyPrefixLength = 7; // characterId + format + width + height

        /// <summary>Encode a PNG/WebP/etc. (anything ImageSharp reads) as DefineBitsLossless body bytes.</summary>
        public static byte[] EncodeLossless(byte[] imageBytes, int characterId)
        {
            System.ArgumentNullException.ThrowIfNull(imageBytes);
            // Loading as Rgba32 whatever the source format lets every row be read the same way;
            // the A channel is then discarded.
            using var image = Image.Load<Rgba32>(imageBytes);
            // Width and height are written as 16-bit fields, hence the 65535 limit.
            if (image.Width > ushort.MaxValue || image.Height > ushort.MaxValue)
                throw new System.IO.InvalidDataException($"image is {image.Width}x{image.Height}; SWF bitmaps cap at 65535 per side");

            // Scanlines, 4 bytes per pixel: the reserved byte, then R, G, B.
            var pixels = new byte[image.Width * image.Height * 4];
            // Rows run top to bottom and pixels left to right, so a 2x1 image yields 8 bytes:
            // reserved, R, G, B for the left pixel, then the same for the right.
            image.ProcessPixelRows(accessor =>
            {
                var o = 0;
                for (var y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (var x = 0; x < row.Length; x++)
                    {
                        ref var px = ref row[x];
                        pixels[o++] = PixelReserved;
                        pixels[o++] = px.R;
                        pixels[o++] = px.G;
                        pixels[o++] = px.B;
                    }
                }
            });

            using var body = new System.IO.MemoryStream();
            // leaveOpen keeps body usable after the writer is disposed. BinaryWriter writes the
            // ushort fields little-endian, matching the reads in DecodeLossless.
            using (var prefix = new System.IO.BinaryWriter(body, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                prefix.Write((ushort)characterId);
                prefix.Write(Format24Bit);
                prefix.Write((ushort)image.Width);
                prefix.Write((ushort)image.Height);
            }
            {
                // The inner block disposes the ZLibStream before ToArray, which flushes the final
                // deflate block; reading body any earlier would give truncated data.
                using var zlib = new ZLibStream(body, CompressionLevel.Optimal, leaveOpen: true);
                zlib.Write(pixels, 0, pixels.Length);
            }
            return body.ToArray();
        }

        public enum ExportFormat { Png, Webp }

        /// <summary>Decode DefineBitsLossless body bytes to (characterId, image bytes) as RGB; the
        /// reserved byte of each pixel is skipped.</summary>
        public static (int characterId, byte[] image) DecodeLossless(byte[] body, ExportFormat format = ExportFormat.Webp)
        {
            System.ArgumentNullException.ThrowIfNull(body);
            if (body.Length < BodyPrefixLength) throw new System.IO.InvalidDataException("DefineBitsLossless body is too short");

            // Prefix offsets: the id is at 0-1, the format at 2, the width at 3-4 and the height
            // at 5-6.
            var characterId = BinaryPrimitives.ReadUInt16LittleEndian(body);
            var bitmapFormat = body[2];
            var width = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(3));
            var height = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(5));
            if (bitmapFormat != Format24Bit)
                throw new System.NotSupportedException($"DefineBitsLossless format {bitmapFormat} is not supported (only 24-bit RGB).");

            // The compressed data starts right after the 7-byte prefix and runs to the end of
            // body.
            using var src = new System.IO.MemoryStream(body, BodyPrefixLength, body.Length - BodyPrefixLength, writable: false);
            using var zlib = new ZLibStream(src, CompressionMode.Decompress);
            using var decompressed = new System.IO.MemoryStream(width * height * 4);
            zlib.CopyTo(decompressed);
            // At least four bytes per pixel are required, so a 3x2 bitmap needs 24. Any extra
            // trailing bytes are ignored.
            if (decompressed.Length < (long)width * height * 4)
                throw new System.IO.InvalidDataException("DefineBitsLossless pixel data is short");
            // GetBuffer avoids a copy. Its array may be longer than the data, but the check above
            // ensures the first width*height*4 bytes are real pixels.
            var pixels = decompressed.GetBuffer();

            using var image = new Image<Rgb24>(width, height);
            image.ProcessPixelRows(accessor =>
            {
                var p = 0;
                for (var y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (var x = 0; x < row.Length; x++)
                    {
                        row[x] = new Rgb24(pixels[p + 1], pixels[p + 2], pixels[p + 3]); // skip reserved at [p]
                        p += 4;
                    }
                }
            });
            using var ms = new System.IO.MemoryStream();
            // WebP output uses lossless mode, so the decoded pixels come back unchanged.
            if (format == ExportFormat.Webp)
                image.SaveAsWebp(ms, new WebpEncoder
                {
                    FileFormat = WebpFileFormatType.Lossless,
                    Method = WebpEncodingMethod.BestQuality
                });
            else
                image.SaveAsPng(ms);
            return (characterId, ms.ToArray());
        }

        public static string Extension(ExportFormat format) => format == ExportFormat.Webp ? ".webp" : ".png";
    }
}
