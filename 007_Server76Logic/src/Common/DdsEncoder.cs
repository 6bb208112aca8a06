using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Server76.Logic.Common
{
    /// <summary>
    /// Turns an image file (PNG, JPEG, BMP, GIF, TGA, WebP) into an uncompressed 32-bit BGRA DDS
    /// texture without mipmaps.
    /// </summary>
    public static class DdsEncoder
    {
        private const int DDSD_CAPS = 0x1, DDSD_HEIGHT = 0x2, DDSD_WIDTH = 0x4, DDSD_PITCH = 0x8, DDSD_PIXELFORMAT = 0x1000;
        private const int DDPF_ALPHAPIXELS = 0x1, DDPF_RGB = 0x40;
        private const int DDSCAPS_TEXTURE = 0x1000;

        /// <summary>The DDS file, or null when the bytes are no image ImageSharp can read.</summary>
        public static byte[] EncodeToDds(byte[] imageFile)
        {
            Image<Bgra32> image;
            try
            {
                image = Image.Load<Bgra32>(imageFile);
            }
            catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException)
            {
                return null;
            }

            using (image)
            {
                var pixels = new byte[image.Width * image.Height * 4];
                image.CopyPixelDataTo(pixels);

                using var stream = new MemoryStream(128 + pixels.Length);
                using var writer = new BinaryWriter(stream);
                writer.Write(0x20534444); // "DDS "
                writer.Write(124);
                writer.Write(DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PITCH | DDSD_PIXELFORMAT);
                writer.Write(image.Height);
                writer.Write(image.Width);
                writer.Write(image.Width * 4); // pitch
                writer.Write(0); // depth
                writer.Write(0); // mipmap count
                for (int i = 0; i < 11; i++)
                    writer.Write(0);
                // Pixel format: 32 bits, B G R A in byte order.
                writer.Write(32);
                writer.Write(DDPF_RGB | DDPF_ALPHAPIXELS);
                writer.Write(0); // no FourCC
                writer.Write(32);
                writer.Write(0x00FF0000);
                writer.Write(0x0000FF00);
                writer.Write(0x000000FF);
                writer.Write(unchecked((int)0xFF000000));
                writer.Write(DDSCAPS_TEXTURE);
                for (int i = 0; i < 4; i++)
                    writer.Write(0); // caps2, caps3, caps4, reserved
                writer.Write(pixels);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
