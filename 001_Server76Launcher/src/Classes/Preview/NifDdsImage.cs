using BCnEncoder.Decoder;
using BCnEncoder.Shared.ImageFiles;

namespace Server76.Launcher.Classes.Preview
{
    /// <summary>
    /// The top mip level of a DDS texture as BGRA bytes, four per pixel, rows top to bottom. The
    /// block and pixel formats are decoded by the BCnEncoder.Net package.
    /// </summary>
    public sealed class NifDdsImage
    {
        public int Width { get; }
        public int Height { get; }
        public byte[] Bgra { get; }

        private NifDdsImage(int width, int height, byte[] bgra)
        {
            Width = width;
            Height = height;
            Bgra = bgra;
        }

        /// <summary>Null when the file's pixel format is one the decoder doesn't handle; a file that
        /// isn't a DDS at all throws.</summary>
        public static NifDdsImage? Decode(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var dds = DdsFile.Load(stream);
            var decoder = new BcDecoder();
            if (!decoder.IsSupportedFormat(dds))
                return null;
            var pixels = decoder.Decode(dds);
            var bgra = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                bgra[i * 4] = pixels[i].b;
                bgra[i * 4 + 1] = pixels[i].g;
                bgra[i * 4 + 2] = pixels[i].r;
                bgra[i * 4 + 3] = pixels[i].a;
            }
            return new NifDdsImage((int)dds.header.dwWidth, (int)dds.header.dwHeight, bgra);
        }
    }
}
