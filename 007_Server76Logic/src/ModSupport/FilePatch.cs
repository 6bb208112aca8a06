using System.IO.Compression;
using System.Security.Cryptography;

namespace Server76.Logic.ModSupport;

/// <summary>
/// Binary file patch
/// </summary>
public static class FilePatch
{
    /// <summary>
    /// ops compared through this codec: the raw file for plain assets, the inner
    /// uncompressed body for SWFs.
    /// </summary>
    public static byte[] Create(byte[] source, byte[] target, PatchCodec codec = PatchCodec.Raw)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(target, nameof(target));

        // Both sides go through the codec first, so the hashes and lengths in the header describe
        // decoded bytes, not the files as stored.
        var fromFile = Decode(source, codec);
        var toFile = Decode(target, codec);

        using var ops = new MemoryStream();
        WriteOps(ops, fromFile, toFile);

        using var output = new MemoryStream();
        // leaveOpen keeps the output stream usable when the header writer is disposed, so the
        // compressed ops can follow straight after it.
        using (var header = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Header layout, in this order: 8-byte magic, version byte, codec byte, two 32-byte
            // SHA-256 hashes, then source and target lengths as Int64. That is 90 bytes, and
            // ReadHeader must read them in the same order.
            header.Write(Magic);
            header.Write(FormatVersion);
            header.Write((byte)codec);
            header.Write(SHA256.HashData(fromFile));
            header.Write(SHA256.HashData(toFile));
            header.Write((long)fromFile.Length);
            header.Write((long)toFile.Length);
        }

        // The deflate stream has to be disposed before ToArray, or its last block is never written
        // to output.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            ops.WriteTo(deflate);
        }

        return output.ToArray();
    }

    /// <summary>
    /// just the header of a patch file - codec, hashes and lengths, without applying the delta.
    /// </summary>
    public static PatchInfo ReadInfo(byte[] patch)
    {
        using var stream = new MemoryStream(patch, writable: false);
        return ReadHeader(new BinaryReader(stream));
    }

    /// <summary>
    /// Applies a patch to <paramref name="source"/> and returns the exact target bytes. Refuses
    /// to run on a source that isn't the one the patch was made for, and verifies the result's
    /// hash before returning it.
    /// </summary>
    public static byte[] Apply(byte[] source, byte[] patch)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(patch, nameof(patch));

        using var stream = new MemoryStream(patch, writable: false);
        using var reader = new BinaryReader(stream);

        var info = ReadHeader(reader);

        var fromFile = Decode(source, info.Codec);
        // The length is compared first, so a source of the wrong size is rejected without hashing
        // it.
        if (fromFile.Length != info.SourceLength || !SHA256.HashData(fromFile).AsSpan().SequenceEqual(info.SourceHash))
        {
            throw new InvalidDataException(
                $"patch source mismatch: expected {info.SourceLength} bytes / {Convert.ToHexString(info.SourceHash)[..16]}, " +
                $"got {fromFile.Length} bytes / {Convert.ToHexString(SHA256.HashData(fromFile))[..16]}");
        }

        // ReadHeader caps TargetLength at int.MaxValue, so it fits a single array.
        var toFile = new byte[info.TargetLength];

        var written = 0;
        // Decompression starts where ReadHeader stopped, right after the 90-byte header.
        using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
        using (var opsReader = new BinaryReader(deflate))
        {
            // The loop ends once the buffer is full, and any ops after that are never read. An
            // empty target reads no ops at all. A stream that ends early throws from ReadByte.
            while (written < toFile.Length)
            {
                var tag = opsReader.ReadByte();
                if (tag == OpCopy)
                {
                    var offset = opsReader.Read7BitEncodedInt64();
                    var length = opsReader.Read7BitEncodedInt64();
                    // Every copy has to stay inside both the source and the buffer still left to
                    // fill.
                    if (offset < 0 || length < 0 || offset + length > fromFile.Length || written + length > toFile.Length)
                    {
                        throw new InvalidDataException("corrupt patch: copy op out of range");
                    }

                    Array.Copy(fromFile, offset, toFile, written, length);
                    // The range check above keeps written + length within toFile.Length, so the
                    // cast cannot truncate.
                    written += (int)length;
                }
                else if (tag == OpAdd)
                {
                    var length = opsReader.Read7BitEncodedInt64();
                    if (length < 0 || written + length > toFile.Length)
                    {
                        throw new InvalidDataException("corrupt patch: add op out of range");
                    }

                    // The literal bytes follow their length directly in the decompressed op
                    // stream. ReadExactly throws if the stream ends early.
                    opsReader.BaseStream.ReadExactly(toFile.AsSpan(written, (int)length));
                    written += (int)length;
                }
                else
                {
                    throw new InvalidDataException($"corrupt patch: unknown op {tag}");
                }
            }
        }

        // The target hash is checked against the decoded body. For Swf, the result is recompressed
        // only after this check.
        if (!SHA256.HashData(toFile).AsSpan().SequenceEqual(info.TargetHash))
        {
            throw new InvalidDataException("patch produced unexpected output (target hash mismatch)");
        }

        return Encode(toFile, info.Codec);
    }

    private static PatchInfo ReadHeader(BinaryReader reader)
    {
        // On a patch shorter than the magic, ReadBytes returns fewer bytes, and it is rejected
        // here as not being a patch.
        var magic = reader.ReadBytes(Magic.Length);
        if (!magic.AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("not a Server76 file patch");
        }

        var version = reader.ReadByte();
        if (version != FormatVersion)
        {
            throw new InvalidDataException($"unsupported patch format version {version} (expected {FormatVersion})");
        }

        // The codec byte is cast first and checked with IsDefined second, so an unknown value is
        // rejected rather than carried forward.
        var codec = (PatchCodec)reader.ReadByte();
        if (!Enum.IsDefined(codec))
        {
            throw new InvalidDataException($"unsupported patch codec {(byte)codec}");
        }

        var sourceHash = reader.ReadBytes(SHA256.HashSizeInBytes);
        var targetHash = reader.ReadBytes(SHA256.HashSizeInBytes);
        var sourceLength = reader.ReadInt64();
        var targetLength = reader.ReadInt64();
        // Negative lengths are rejected. The target is capped because Apply allocates it as one
        // byte array.
        if (sourceLength < 0 || targetLength < 0 || targetLength > int.MaxValue)
        {
            throw new InvalidDataException("corrupt patch header");
        }

        return new PatchInfo(codec, sourceHash, targetHash, sourceLength, targetLength);
    }

    /// <summary>
    /// compressed SWFs can't be delta-matched byte-wise, so we diff their uncompressed bodies
    /// and recompress the result; raw files pass through unchanged.
    /// </summary>
    private static byte[] Decode(byte[] data, PatchCodec codec)
        => codec == PatchCodec.Swf ? SwfContainer.Decompress(data) : data;

    private static byte[] Encode(byte[] data, PatchCodec codec)
        => codec == PatchCodec.Swf ? SwfContainer.Compress(data) : data;

    /// <summary>
    /// Greedy match-window encoder: hash every MatchWindow-byte window of <paramref name="from"/>,
    /// then walk <paramref name="to"/> probing the hash, extending any hit as far as it goes and
    /// emitting the gap as a literal add. Ops carry the offsets, so a match only costs a few
    /// bytes.
    /// </summary>
    private static void WriteOps(Stream output, byte[] from, byte[] to)
    {
        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);

        var index = BuildIndex(from);
        var literal = new List<byte>();

        var position = 0;
        while (position < to.Length)
        {
            // A match is only tried while a full MatchWindow remains. A tail shorter than 24 bytes
            // is always emitted as a literal.
            var match = position + MatchWindow <= to.Length ? FindMatch(index, from, to, position) : -1;
            if (match < 0)
            {
                literal.Add(to[position]);
                position++;
                continue;
            }

            // extend the match as far as the next bytes agree
            var length = MatchWindow;
            while (match + length < from.Length && position + length < to.Length
                   && from[match + length] == to[position + length])
            {
                length++;
            }

            // and backwards, over bytes already buffered as literal.
            var backward = 0;
            // The literal buffer always holds the bytes of to just before position, so comparing
            // backwards against it compares against to.
            while (backward < literal.Count && match - backward - 1 >= 0
                   && from[match - backward - 1] == literal[^(backward + 1)])
            {
                backward++;
            }

            if (backward > 0)
            {
                // Example: a match found at from 100 and to position 50, where the last 2 literal
                // bytes also agree, becomes a copy from 98 at position 48 that is 2 bytes longer.
                literal.RemoveRange(literal.Count - backward, backward);
                match -= backward;
                length += backward;
                position -= backward;
            }

            // The pending literal is written before the copy so that ops appear in output order.
            FlushLiteral(writer, literal);

            writer.Write(OpCopy);
            writer.Write7BitEncodedInt64(match);
            writer.Write7BitEncodedInt64(length);
            position += length;
        }

        // Bytes left over after the final match become a trailing add op.
        FlushLiteral(writer, literal);
    }

    /// <summary>
    /// Add op layout: tag, 7-bit length, then the raw bytes. Nothing is written when the buffer is
    /// empty.
    /// </summary>
    private static void FlushLiteral(BinaryWriter writer, List<byte> literal)
    {
        if (literal.Count == 0)
        {
            return;
        }

        writer.Write(OpAdd);
        writer.Write7BitEncodedInt64(literal.Count);
        foreach (var value in literal)
        {
            writer.Write(value);
        }

        literal.Clear();
    }

    /// <summary>
    /// Computes HashBase^(MatchWindow-1), the weight of the byte that leaves the rolling window.
    /// This relies on unchecked ulong wrap-around, and a checked build would throw here.
    /// </summary>
    private static ulong HashPower()
    {
        ulong power = 1;
        for (var i = 1; i < MatchWindow; i++)
        {
            power *= HashBase;
        }

        return power;
    }

    /// <summary>
    /// hash of every MatchWindow-byte window of <paramref name="from"/>, mapped to its position.
    /// Collisions keep the first occurrence — any of them is verified byte-wise before it's used.
    /// </summary>
    private static Dictionary<ulong, int> BuildIndex(byte[] from)
    {
        // The dictionary is presized because there is at most one entry per window position.
        var index = new Dictionary<ulong, int>(Math.Max(16, from.Length));
        if (from.Length < MatchWindow)
        {
            return index;
        }

        var power = HashPower();

        ulong hash = 0;
        for (var i = 0; i < MatchWindow; i++)
        {
            hash = (hash * HashBase) + from[i];
        }

        index[hash] = 0;
        for (var position = 1; position + MatchWindow <= from.Length; position++)
        {
            // Rolling update: remove the outgoing byte, shift by the base, add the incoming byte.
            // Wrap-around mod 2^64 keeps the result equal to the direct hash that FindMatch
            // computes.
            hash = ((hash - (from[position - 1] * power)) * HashBase) + from[position + MatchWindow - 1];
            // TryAdd keeps the earliest position for each hash.
            index.TryAdd(hash, position);
        }

        return index;
    }

    /// <summary>
    /// Hashes the window from scratch with the same formula as BuildIndex. Only one candidate is
    /// stored per hash, so a collision returns -1 even if another source position would have
    /// matched.
    /// </summary>
    private static int FindMatch(Dictionary<ulong, int> index, byte[] from, byte[] to, int position)
    {
        ulong hash = 0;
        for (var i = 0; i < MatchWindow; i++)
        {
            hash = (hash * HashBase) + to[position + i];
        }

        if (!index.TryGetValue(hash, out var candidate))
        {
            return -1;
        }

        // the hash is only a probe — confirm the window actually matches.
        return from.AsSpan(candidate, MatchWindow).SequenceEqual(to.AsSpan(position, MatchWindow)) ? candidate : -1;
    }

    private static readonly byte[] Magic = "S76PATCH"u8.ToArray();
    /// <summary>
    /// The reader accepts only this exact version, so any change to the header or op layout needs a
    /// new number.
    /// </summary>
    private const byte FormatVersion = 1;

    /// <summary>
    /// These tag values are part of the stored format and must not be renumbered.
    /// </summary>
    private const byte OpAdd = 0;
    private const byte OpCopy = 1;

    /// <summary>
    /// bytes a candidate has to share at a position before it's considered — long enough that
    /// unrelated content rarely matches, short enough that real edits do.
    /// </summary>
    private const int MatchWindow = 24;

    private const ulong HashBase = 1_000_003;

    public sealed record PatchInfo(PatchCodec Codec, byte[] SourceHash, byte[] TargetHash, long SourceLength, long TargetLength);
}
