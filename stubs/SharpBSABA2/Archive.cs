// Stand-in for the SharpBSABA2 library (not served by any package registry): a small reader and
// writer for general-file BA2 archives, with only the members this project calls.
using System.IO.Compression;

namespace SharpBSABA2;

/// <summary>An open archive: its file list, read once, and the stream the entries read from.</summary>
public abstract class Archive
{
    private readonly object _lock = new();
    private FileStream _stream;

    public string FullPath { get; }
    public string FileName => Path.GetFileName(FullPath);
    public List<ArchiveEntry> Files { get; } = new();

    protected Archive(string path)
    {
        FullPath = Path.GetFullPath(path);
        _stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>A reader over the archive file; disposing it closes the file, so entries read nothing after.</summary>
    public BinaryReader BinaryReader
    {
        get { lock (_lock) return new BinaryReader(_stream ?? throw new ObjectDisposedException(FileName), System.Text.Encoding.ASCII); }
    }

    protected BinaryReader OpenHeaderReader() => new BinaryReader(_stream, System.Text.Encoding.ASCII, leaveOpen: true);

    internal byte[] ReadStored(ulong offset, int size)
    {
        lock (_lock)
        {
            if (_stream == null) throw new ObjectDisposedException(FileName);
            _stream.Position = (long)offset;
            var data = new byte[size];
            _stream.ReadExactly(data);
            return data;
        }
    }

    public void Close()
    {
        lock (_lock)
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}

/// <summary>One file of an archive. FullPath is the path stored in the archive, FileName its last part.</summary>
public class ArchiveEntry
{
    private readonly Archive _archive;
    private readonly ulong _offset;
    private readonly uint _packedSize;
    private readonly uint _size;

    public uint nameHash { get; }
    public uint dirHash { get; }
    public string FullPath { get; internal set; }
    public string FileName => Path.GetFileName(FullPath?.Replace('\\', '/'));
    public string Extension => Path.GetExtension(FileName);

    internal ArchiveEntry(Archive archive, uint nameHash, uint dirHash, ulong offset, uint packedSize, uint size)
    {
        _archive = archive;
        this.nameHash = nameHash;
        this.dirHash = dirHash;
        _offset = offset;
        _packedSize = packedSize;
        _size = size;
    }

    /// <summary>The bytes as stored: zlib data when the entry is packed.</summary>
    public MemoryStream GetRawDataStream() => new MemoryStream(_archive.ReadStored(_offset, (int)(_packedSize != 0 ? _packedSize : _size)));

    /// <summary>The file's own bytes, inflated when the entry is packed.</summary>
    public MemoryStream GetDataStream()
    {
        var raw = GetRawDataStream();
        if (_packedSize == 0) return raw;
        using var z = new ZLibStream(raw, CompressionMode.Decompress);
        var output = new MemoryStream((int)_size);
        z.CopyTo(output);
        if (output.Length != _size) throw new InvalidDataException($"{FullPath}: inflated to {output.Length} bytes, expected {_size}");
        output.Position = 0;
        return output;
    }
}
