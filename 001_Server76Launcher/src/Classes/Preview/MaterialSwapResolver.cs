using System.Text;

namespace Server76.Launcher.Classes.Preview;

/// <summary>
/// Resolves ConsoleSwap-style material substitutions so a mod's replaced diffuse is used by
/// preview renderers instead of the base asset's texture.
/// </summary>
internal static class MaterialSwapResolver
{
    /// <summary>
    /// Build a normalized-path map: base material (or mesh) path → replacement texture path.
    /// The first mapping for a given base path wins.
    /// </summary>
    public static Dictionary<string, string> BuildMap(IEnumerable<(string FilePath, string SwappedWith)>? substitutions)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (substitutions is null)
        {
            return map;
        }

        foreach (var (file, swappedWith) in substitutions)
        {
            var key = Normalize(file);
            if (key is null || string.IsNullOrWhiteSpace(swappedWith))
            {
                continue;
            }

            // Later entries for the same key are skipped rather than overwriting, so the first one
            // wins.
            if (!map.ContainsKey(key))
            {
                map[key] = swappedWith;
            }
        }

        return map;
    }

    /// <summary>Normalize a material path: trim, backslashes, lowercase, strip leading "materials\".</summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var p = path.Trim().Replace('/', '\\').ToLowerInvariant();
        // After stripping, "Materials/Foo.BGSM" and "foo.bgsm" both give the key "foo.bgsm".
        if (p.StartsWith(@"materials\", StringComparison.Ordinal))
        {
            p = p[@"materials\".Length..];
        }

        return p;
    }

    /// <summary>
    /// Return a replacement diffuse texture path (fallout76 root-relative, backslashes) when
    /// <paramref name="materialPath"/> (or its mesh path) has a ConsoleSwap entry. Loads the
    /// replacing .bgsm and extracts its Diffuse. Returns null if no swap applies or the
    /// replacement material can't be read — the caller then falls back to its normal path.
    /// </summary>
    public static string? ResolveDiffuse(
        string materialPath,
        Dictionary<string, string>? swaps,
        Func<string, byte[]?> loadAsset,
        Action<string>? note = null)
    {
        if (swaps is null || swaps.Count == 0 || loadAsset is null)
        {
            return null;
        }

        var key = Normalize(materialPath);
        if (key is null || !swaps.TryGetValue(key, out var replacement))
        {
            return null;
        }

        // Replacement ConsoleSwap paths are usually just the filename: "foo.bgsm" → "materials\foo.bgsm".
        var target = replacement.Replace('/', '\\');
        // The replacement is not normalized, so the check ignores case. This stops
        // "Materials\foo.bgsm" from gaining a second prefix.
        if (!target.StartsWith("materials\\", StringComparison.OrdinalIgnoreCase))
        {
            target = @"materials\" + target;
        }

        // A throwing loader or parser only produces a note, and the method returns null.
        try
        {
            var bytes = loadAsset(target);
            var diffuse = ReadBgsmDiffuse(bytes);
            if (!string.IsNullOrWhiteSpace(diffuse))
            {
                return diffuse.Replace('/', '\\');
            }

            note?.Invoke($"Material swap: no diffuse found in {target}.");
        }
        catch (Exception ex)
        {
            note?.Invoke($"Material swap load error ({target}): {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Find the first embedded ".dds" path in a .bgsm byte stream and return it (root-relative, as found).
    /// </summary>
    public static string? ReadBgsmDiffuse(byte[]? bytes)
    {
        static bool IsPathChar(byte b) =>
            (b is >= (byte)'a' and <= (byte)'z') || (b is >= (byte)'A' and <= (byte)'Z') ||
            (b is >= (byte)'0' and <= (byte)'9') || b is (byte)' ' or (byte)'-' or (byte)'.' or (byte)'/' or (byte)'\\' or (byte)'_';

        if (bytes is null || bytes.Length < 8)
        {
            return null;
        }

        var src = -1;
        // The bound i + 4 <= Length keeps bytes[i + 3] inside the array.
        for (var i = 0; i + 4 <= bytes.Length; i++)
        {
            // OR-ing with 32 folds ASCII upper case to lower, so ".DDS" and ".Dds" also match. The
            // dot itself is compared exactly.
            if (bytes[i] == (byte)'.' && (bytes[i + 1] | 32) == 'd' && (bytes[i + 2] | 32) == 'd' && (bytes[i + 3] | 32) == 's')
            {
                src = i;
                break; // BGSM: first embedded texture is Diffuse
            }
        }

        if (src < 0)
        {
            return null;
        }

        var end = src + 4;
        var start = src;
        // Walks back over path characters until a non-path byte, such as a length prefix or a
        // zero, or the start of the array. The start > 0 guard keeps start - 1 in range.
        while (start > 0 && IsPathChar(bytes[start - 1]))
        {
            start--;
        }

        // At least one character must precede ".dds", so "a.dds" (5 bytes) is returned but a bare
        // ".dds" gives null.
        return end - start >= 5 ? Encoding.ASCII.GetString(bytes, start, end - start) : null;
    }
}
