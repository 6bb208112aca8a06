/*
 * Encodes a BGRA pixel buffer as a PNG and returns it as a base64 data URL the page can use
 * directly.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Server76.Launcher.Classes.Preview;

/// <summary>Raw BGRA pixel buffer → PNG data URL.</summary>
internal static class WebImage
{
    public static string? BgraToPngDataUrl(byte[]? bgra, int width, int height)
    {
        // A 2×2 image needs at least 16 bytes; a shorter buffer or a non-positive size yields
        // null, and extra trailing bytes are ignored.
        if (bgra == null || width <= 0 || height <= 0 || bgra.Length < width * height * 4) return null;

        using var img = Image.LoadPixelData<Bgra32>(bgra.AsSpan(0, width * height * 4), width, height);
        using var ms = new MemoryStream();
        img.SaveAsPng(ms);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
