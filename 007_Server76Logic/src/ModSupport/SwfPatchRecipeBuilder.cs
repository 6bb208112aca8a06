using System.Security.Cryptography;
using Server76.Common;

namespace Server76.Logic.ModSupport;

/// <summary>
/// Expresses the difference between the stock SWF and a modified one as a recipe - tag-level
/// operations against the stock, with the per-tag diffs and bitmaps they reference written
/// out as asset files.
/// </summary>
public static class SwfPatchRecipeBuilder
{
    /// <summary>
    /// Deltas are used only when both bodies are at least this long; shorter changed tags are
    /// replaced whole.
    /// </summary>
    private const int DeltaThreshold = 4096;

    /// <summary>
    /// The recipe plus the assets it references. <see cref="Create"/> records every changed tag,
    /// so Skipped stays empty.
    /// </summary>
    public sealed record BuildReport(SwfPatchRecipe Recipe, IReadOnlyList<SkippedTag> Skipped, IReadOnlyList<string> Assets);

    /// <summary>A modified tag that was left identical rather than recorded.</summary>
    public sealed record SkippedTag(int TagIndex, int Code, int SourceLength, int TargetLength);

    public static BuildReport Create(byte[] stockSwf, byte[] moddedSwf, string outputDirectory,
        string assetPrefix = "", SwfBitmap.ExportFormat bitmapFormat = SwfBitmap.ExportFormat.Webp)
    {
        // Hashed after decompression, which is what Apply checks against.
        var stock = SwfContainer.Decompress(stockSwf);
        var source = SwfMovie.Parse(stock);
        var target = SwfMovie.Parse(SwfContainer.Decompress(moddedSwf));

        var recipe = new SwfPatchRecipe
        {
            SourceSha256 = Convert.ToHexString(SHA256.HashData(stock)),
            SourceTagCount = source.Tags.Count,
            Operations = [],
        };
        var skipped = new List<SkippedTag>();
        // Assets holds the bare file names; only the recipe's references carry assetPrefix.
        var assets = new List<string>();
        Directory.CreateDirectory(outputDirectory);

        // Align yields only the gaps between matched runs, so tags matched on type and content
        // produce no operation.
        foreach (var (sourceStart, sourceEnd, targetStart, targetEnd) in Align(source.Tags, target.Tags))
        {
            var sourceTags = source.Tags.GetRange(sourceStart, sourceEnd - sourceStart);
            var targetTags = target.Tags.GetRange(targetStart, targetEnd - targetStart);

            // A gap that absorbed nothing: the target holds new tags the source lacks. They go
            // after the preceding source tag.
            if (sourceTags.Count == 0)
            {
                // A leading gap with no source tags means the modded movie starts with new tags,
                // and InsertAfter has no index to name.
                if (sourceStart == 0)
                    // Nothing precedes a first tag to attach these to.
                    throw new NotSupportedException("cannot insert tags before the first tag of the movie");
                recipe.Operations.Add(new SwfPatchOperation
                {
                    Op = SwfPatchOp.InsertAfter,
                    TagIndex = sourceStart - 1,
                    Tags = targetTags.Select(t => Externalize(t, outputDirectory, assetPrefix, bitmapFormat, assets)).ToList(),
                });
                continue;
            }

            // Equal runs: pair tag i with tag i and diff it in place.
            if (sourceTags.Count == targetTags.Count && sourceTags.Zip(targetTags).All(p => p.First.Code == p.Second.Code))
            {
                // Tags here share a code but may still be identical in content, which EmitPair
                // drops.
                for (var k = 0; k < sourceTags.Count; k++)
                    EmitPair(recipe, sourceStart + k, sourceTags[k], targetTags[k], outputDirectory, assetPrefix, bitmapFormat, skipped, assets);
                continue;
            }

            // Anything else is replaced as a whole span: the first index takes all the target
            // tags, and the remaining source indexes of the span are emptied.
            recipe.Operations.Add(new SwfPatchOperation
            {
                Op = SwfPatchOp.Replace,
                TagIndex = sourceStart,
                Tags = targetTags.Select(t => Externalize(t, outputDirectory, assetPrefix, bitmapFormat, assets)).ToList(),
            });
            // Apply treats an empty Replace as a deletion. For example, 3 source tags replaced by
            // 2 target tags: the first index gets both, the other two get []. A gap with no target
            // tags deletes the whole span.
            for (var k = sourceStart + 1; k < sourceEnd; k++)
                recipe.Operations.Add(new SwfPatchOperation { Op = SwfPatchOp.Replace, TagIndex = k, Tags = [] });
        }

        // OrderBy is stable, so operations on the same index keep the order they were emitted in,
        // which is the order Apply concatenates them.
        recipe.Operations = recipe.Operations.OrderBy(o => o.TagIndex).ToList();
        return new BuildReport(recipe, skipped, assets);
    }

    // -----------------------------------------------------------------------

    private static void EmitPair(SwfPatchRecipe recipe, int index, SwfTag from, SwfTag to,
        string outputDirectory, string assetPrefix, SwfBitmap.ExportFormat bitmapFormat,
        List<SkippedTag> skipped, List<string> assets)
    {
        if (from.Data.AsSpan().SequenceEqual(to.Data))
            return;

        if (from.Data.Length >= DeltaThreshold && to.Data.Length >= DeltaThreshold)
        {
            // The tag index makes the name unique per build, for example index 42 gives tag0042_
            // followed by the code.
            var deltaFile = $"tag{index:D4}_{from.Code}.s76patch";
            // The delta is taken from the stock body, which is what Apply patches.
            File.WriteAllBytes(Path.Combine(outputDirectory, deltaFile), FilePatch.Create(from.Data, to.Data, PatchCodec.Raw));
            assets.Add(deltaFile);
            recipe.Operations.Add(new SwfPatchOperation { Op = SwfPatchOp.Delta, TagIndex = index, DeltaFile = assetPrefix + deltaFile });
        }
        else
        {
            recipe.Operations.Add(new SwfPatchOperation
            {
                Op = SwfPatchOp.Replace,
                TagIndex = index,
                Tags = [Externalize(to, outputDirectory, assetPrefix, bitmapFormat, assets)],
            });
        }
    }

    /// <summary>
    /// Moves a lossless bitmap out of the recipe into an asset file in the chosen export format;
    /// any other tag travels inline as base64.
    /// </summary>
    private static SwfPatchTag Externalize(SwfTag tag, string outputDirectory, string assetPrefix,
        SwfBitmap.ExportFormat bitmapFormat, List<string> assets)
    {
        // 20: DefineBitsLossless
        if (tag.Code != 20)
            return new SwfPatchTag { Code = tag.Code, Data = Convert.ToBase64String(tag.Data) };

        var (characterId, pixels) = SwfBitmap.DecodeLossless(tag.Data, bitmapFormat);
        var extension = SwfBitmap.Extension(bitmapFormat);
        // The format is in the name, so both can sit in one directory without one overwriting
        // the other.
        var bitmapFile = $"bitmap{characterId}{extension}";
        File.WriteAllBytes(Path.Combine(outputDirectory, bitmapFile), pixels);
        assets.Add(bitmapFile);
        return new SwfPatchTag { Code = tag.Code, CharacterId = characterId, BitmapFile = assetPrefix + bitmapFile };
    }

    /// <summary>
    /// Aligns two tag sequences, returning (sourceStart, sourceEnd, targetStart, targetEnd)
    /// spans for the gaps between matched runs. Tags match on type and content together.
    /// </summary>
    private static List<(int SourceStart, int SourceEnd, int TargetStart, int TargetEnd)> Align(
        List<SwfTag> source, List<SwfTag> target)
    {
        var s = source.Select(Signature).ToArray();
        var t = target.Select(Signature).ToArray();

        // Longest common subsequence, then walked forwards into spans.
        var lcs = new int[s.Length + 1, t.Length + 1];
        // lcs[i, j] is the common-subsequence length of the suffixes from i and j. The last row
        // and column stay 0 as the base case.
        for (var i = s.Length - 1; i >= 0; i--)
            for (var j = t.Length - 1; j >= 0; j--)
                lcs[i, j] = s[i] == t[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        // Matches are taken greedily in tag order, which is deterministic.
        var spans = new List<(int, int, int, int)>();
        int si = 0, ti = 0;
        while (si < s.Length || ti < t.Length)
        {
            if (si < s.Length && ti < t.Length && s[si] == t[ti])
            {
                si++; ti++;
                continue;
            }

            var spanSourceStart = si;
            var spanTargetStart = ti;
            while (si < s.Length || ti < t.Length)
            {
                if (si < s.Length && ti < t.Length && s[si] == t[ti]) break;
                // On a tie the target advances first, and once the source is used up only the
                // target can advance.
                if (ti < t.Length && (si == s.Length || lcs[si, ti + 1] >= lcs[si + 1, ti]))
                    ti++;
                else
                    si++;
            }

            // A span may have no source tags, meaning a pure insert, or no target tags, meaning a
            // pure deletion.
            spans.Add((spanSourceStart, si, spanTargetStart, ti));
        }

        return spans;
    }

    // Type plus a prefix of the content hash is enough to tell matchable tags apart; it is
    // not a security identity, just a comparison key.
    private static string Signature(SwfTag tag)
        => $"{tag.Code}:{Convert.ToHexString(SHA256.HashData(tag.Data))[..16]}";
}
