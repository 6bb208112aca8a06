using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server76.Logic.ModSupport;

/// <summary>
/// A mod's changes to the game's SWF as data rather than as a whole SWF: tag-level operations
/// against the stock movie, plus the asset files those operations reference.
/// </summary>
public class SwfPatchRecipe
{
    /// <summary>The recipe format version.</summary>
    [JsonPropertyName("$schema")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Schema { get; set; }

    /// <summary>SHA-256 of the decompressed game SWF this recipe was built against. Checked at apply.</summary>
    public string? SourceSha256 { get; set; }

    /// <summary>Top-level tag count of the source movie. A size check; the SHA is the identity.</summary>
    public int SourceTagCount { get; set; }

    /// <summary>The operations, ordered by TagIndex.</summary>
    public List<SwfPatchOperation>? Operations { get; set; }

    /// <summary>Every asset file name the recipe references, for archiving.</summary>
    public IEnumerable<string> AssetFiles()
    {
        // A name is yielded once per reference, so the same file can appear more than once.
        foreach (var operation in Operations ?? [])
        {
            if (!string.IsNullOrWhiteSpace(operation.DeltaFile))
                yield return operation.DeltaFile!;
            foreach (var tag in operation.Tags ?? [])
                if (!string.IsNullOrWhiteSpace(tag.BitmapFile))
                    yield return tag.BitmapFile!;
        }
    }

    /// <summary>
    /// Applies the recipe to the stock SWF and returns the recompressed bytes.
    /// </summary>
    public byte[] Apply(byte[] stockSwf, Func<string, byte[]> readAsset)
    {
        ArgumentNullException.ThrowIfNull(stockSwf);
        ArgumentNullException.ThrowIfNull(readAsset);

        // The hash is taken over the decompressed bytes, the same form the builder hashes when it
        // sets SourceSha256.
        var decompressed = SwfContainer.Decompress(stockSwf);

        // The identity check. Everything a recipe does names tags by index, and an index names
        // the same tag only of the movie it was built against.
        var sha = Convert.ToHexString(SHA256.HashData(decompressed));
        // A null SourceSha256 never matches, so such a recipe always fails here with an empty
        // expected value in the message.
        if (!string.Equals(sha, SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"recipe source mismatch: expected {SourceSha256?[..Math.Min(16, SourceSha256?.Length ?? 0)]}, got {sha[..16]}");

        var movie = SwfMovie.Parse(decompressed);
        // A SourceTagCount of 0 turns this check off.
        if (SourceTagCount > 0 && movie.Tags.Count != SourceTagCount)
            throw new InvalidDataException($"recipe expects {SourceTagCount} tags, movie has {movie.Tags.Count}");

        // Operations are only collected here and spliced in after the loop, so an insert never
        // shifts the stock indexes that later operations name.
        Dictionary<int, List<SwfTag>> replaced = new();       // index -> replacement tags
        Dictionary<int, List<SwfTag>> inserted = new();       // index -> tags placed after it

        foreach (var op in Operations ?? [])
        {
            if (op.TagIndex < 0 || op.TagIndex >= movie.Tags.Count)
                throw new InvalidDataException($"recipe operation targets tag {op.TagIndex}, movie has {movie.Tags.Count}");

            switch (op.Op)
            {
                case SwfPatchOp.InsertAfter:
                    Add(inserted, op.TagIndex, Build(op.Tags, readAsset));
                    break;

                case SwfPatchOp.Replace:
                    Add(replaced, op.TagIndex, Build(op.Tags, readAsset));
                    break;

                case SwfPatchOp.Delta:
                    {
                        if (string.IsNullOrWhiteSpace(op.DeltaFile))
                            throw new InvalidDataException($"recipe delta on tag {op.TagIndex} has no DeltaFile");
                        // A delta always patches the stock tag body, not an earlier replacement of
                        // the same index.
                        var tag = movie.Tags[op.TagIndex];
                        var rebuilt = FilePatch.Apply(tag.Data, readAsset(op.DeltaFile!));
                        // The rebuilt tag keeps the stock tag's code and header form.
                        Add(replaced, op.TagIndex, [new SwfTag(tag.Code, rebuilt, tag.LongHeader)]);
                        break;
                    }

                default:
                    throw new InvalidDataException($"unknown recipe operation '{op.Op}'");
            }
        }

        var tags = new List<SwfTag>(movie.Tags.Count + inserted.Sum(i => i.Value.Count));
        for (var i = 0; i < movie.Tags.Count; i++)
        {
            // A replacement with no tags deletes the stock tag. Tags inserted after an index
            // follow its replacement, so Replace 3 with [] plus InsertAfter 3 with [X] puts X
            // where tag 3 was.
            tags.AddRange(replaced.TryGetValue(i, out var rep) ? rep : [movie.Tags[i]]);
            if (inserted.TryGetValue(i, out var ins))
                tags.AddRange(ins);
        }
        movie.Tags = tags;

        return SwfContainer.Compress(movie.ToBytes());
    }

    // -----------------------------------------------------------------------

    private static void Add(Dictionary<int, List<SwfTag>> map, int index, List<SwfTag> tags)
    {
        // Several operations on one index concatenate their tags in recipe order.
        if (map.TryGetValue(index, out var existing))
            existing.AddRange(tags);
        else
            map[index] = tags;
    }

    private static List<SwfTag> Build(List<SwfPatchTag>? tags, Func<string, byte[]> readAsset)
    {
        var result = new List<SwfTag>(tags?.Count ?? 0);
        foreach (var tag in tags ?? [])
        {
            // BitmapFile wins when a tag carries both it and Data.
            if (!string.IsNullOrWhiteSpace(tag.BitmapFile))
                result.Add(new SwfTag(tag.Code, SwfBitmap.EncodeLossless(readAsset(tag.BitmapFile!), tag.CharacterId), longHeader: true));
            else if (tag.Data is not null)
                result.Add(new SwfTag(tag.Code, Convert.FromBase64String(tag.Data), longHeader: false));
            else
                throw new InvalidDataException($"recipe tag {tag.Code} has neither Data nor BitmapFile");
        }
        return result;
    }
}
