/*
 * Stores node content files on disk as blobs named by their uppercase SHA-256 hex, and keeps each
 * node's manifest in memory. Register validates a manifest, keeps a copy keyed by node id and
 * instance, and returns the hashes still missing. Upload writes chunks for those hashes into a
 * partial file, checks the hash once the file reaches its declared length, and moves it into
 * place. Get, ReadFile and ReadChunk serve content only after every listed file is verified, and
 * one lock guards the map, the verified cache and the disk writes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Server76.Logic.ModSupport;
namespace Server76.Logic.MultiNode
{
    public sealed record NodeContentFile(string Mod, string File, long Length, string Sha256);
    public sealed record NodeContentManifest(string NodeId, Guid InstanceId, List<ModEntry> Mods, List<NodeContentFile> Files);
    public sealed record NodeContentChunk(string NodeId, Guid InstanceId, string Sha256, long Offset, byte[] Data);
    public sealed class NodeContentStore
    {
        /// <summary>
        /// Chunk size limit: a 600 KiB file takes chunks at offsets 0, 262144 and 524288, and the
        /// last chunk carries 88 KiB.
        /// </summary>
        public const int ChunkSize = 256 * 1024;
        private readonly string directory;
        private readonly object gate = new();
        private readonly Dictionary<(string, Guid), NodeContentManifest> manifests = new();
        /// <summary>
        /// Hashes that already passed a full SHA-256 check, so Available can skip re-reading their
        /// blobs.
        /// </summary>
        private readonly HashSet<string> verified = new(StringComparer.Ordinal);
        public NodeContentStore(string directory) { this.directory = Path.GetFullPath(directory); }
        private static (string, Guid) Key(string id, Guid instance) => (id.ToUpperInvariant(), instance);
        private string Blob(string hash) => Path.Combine(directory, hash);
        /// <summary>
        /// Accepts relative paths only: the path has no colon, and every segment split on either
        /// slash is non-empty and is not . or ..
        /// </summary>
        private static bool SafePath(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || path.Contains(':') || Path.IsPathRooted(path)) return false;
            return path.Replace('\\', '/').Split('/').All(p => p.Length > 0 && p != "." && p != "..");
        }
        /// <summary>
        /// Requires exactly 64 uppercase hex digits, the form Convert.ToHexString produces, so the
        /// value compares directly with computed hashes and also serves as a file name.
        /// </summary>
        private static bool Hash(string? hash) => hash?.Length == 64 && hash.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
        public IReadOnlyList<string> Register(NodeContentManifest manifest)
        {
            if (manifest?.NodeId == null || manifest.InstanceId == Guid.Empty || manifest.Mods == null || manifest.Files == null || manifest.Mods.Count > 1024 || manifest.Files.Count > 16384) throw new InvalidDataException("Invalid node content manifest.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // The mod/file key, compared ignoring case with backslashes turned into slashes,
                // must not repeat, and each length is capped at 8 GiB.
                if (file == null || !SafePath(file.Mod) || file.Mod.Contains('/') || file.Mod.Contains('\\') || !SafePath(file.File) || file.Length < 0 || file.Length > 8L * 1024 * 1024 * 1024 || !Hash(file.Sha256) || !paths.Add(file.Mod + "/" + file.File.Replace('\\','/'))) throw new InvalidDataException("Invalid or duplicate node content file.");
            }
            if (manifest.Mods.Any(m => m == null || !SafePath(m.ModName) || m.ModName.Contains('/') || m.ModName.Contains('\\')) || manifest.Mods.Select(m => m.ModName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Mods.Count) throw new InvalidDataException("Invalid node mod list.");
            // The manifest's files must match exactly the mod/file keys that the mod list marks
            // for client sync.
            var declared = manifest.Mods.SelectMany(m => (m.SyncedFiles ?? []).Where(f => f.SyncWithClient).Select(f => m.ModName + "/" + f.FileName?.Replace('\\','/'))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!paths.SetEquals(declared)) throw new InvalidDataException("Manifest and client mod files disagree.");
            // Blobs are keyed by hash alone, so entries that share a hash must agree on length.
            foreach (var group in manifest.Files.GroupBy(f => f.Sha256)) if (group.Select(f => f.Length).Distinct().Count() != 1) throw new InvalidDataException("Hash has conflicting lengths.");
            lock (gate)
            {
                Directory.CreateDirectory(directory);
                // Stores a JSON round-trip copy, so later changes to the caller's object do not
                // alter the stored manifest.
                manifests[Key(manifest.NodeId, manifest.InstanceId)] = JsonSerializer.Deserialize<NodeContentManifest>(JsonSerializer.Serialize(manifest))!;
                return manifest.Files.Where(f => !Available(f)).Select(f => f.Sha256).Distinct().ToArray();
            }
        }
        private bool Available(NodeContentFile file)
        {
            if (verified.Contains(file.Sha256)) return true;
            string path = Blob(file.Sha256);
            // Checks the size first; only a file of the right length is hashed in full.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Length) return false;
            using var stream = File.OpenRead(path);
            if (Convert.ToHexString(SHA256.HashData(stream)) != file.Sha256) return false;
            verified.Add(file.Sha256); return true;
        }
        public void Upload(NodeContentChunk chunk)
        {
            if (chunk?.NodeId == null || !Hash(chunk.Sha256) || chunk.Data == null || chunk.Data.Length > ChunkSize || chunk.Offset < 0) throw new InvalidDataException("Invalid content chunk.");
            lock (gate)
            {
                if (!manifests.TryGetValue(Key(chunk.NodeId, chunk.InstanceId), out var manifest)) throw new InvalidDataException("Unknown content owner.");
                var file = manifest.Files.FirstOrDefault(f => f.Sha256 == chunk.Sha256) ?? throw new InvalidDataException("File is not in the node manifest.");
                // For a 1000-byte file, a chunk at offset 900 may carry at most 100 bytes.
                if (chunk.Offset > file.Length || chunk.Data.Length > file.Length - chunk.Offset) throw new InvalidDataException("Content chunk exceeds file length.");
                if (Available(file)) return;
                string temporary = Blob(file.Sha256) + ".partial";
                using (var stream = new FileStream(temporary, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // A chunk may overwrite earlier data but may not start past the written end,
                    // so the partial file has no holes.
                    if (chunk.Offset > stream.Length) throw new InvalidDataException("Content chunk leaves a gap.");
                    stream.Position = chunk.Offset;
                    stream.Write(chunk.Data);
                    // The hash is checked only when the partial file reaches exactly the declared
                    // length.
                    if (stream.Length != file.Length) return;
                    stream.Flush(true); stream.Position = 0;
                    // Emptying the partial file forces the upload to restart from offset 0.
                    if (Convert.ToHexString(SHA256.HashData(stream)) != file.Sha256) { stream.SetLength(0); throw new InvalidDataException("Content checksum mismatch."); }
                }
                File.Move(temporary, Blob(file.Sha256), true); verified.Add(file.Sha256);
            }
        }
        public NodeContentManifest? Get(string nodeId, Guid instance)
        {
            lock (gate)
            {
                if (!manifests.TryGetValue(Key(nodeId, instance), out var manifest)) return null;
                // Returns a copy only when every listed file is available, and null otherwise.
                return manifest.Files.Any(f => !Available(f)) ? null : JsonSerializer.Deserialize<NodeContentManifest>(JsonSerializer.Serialize(manifest))!;
            }
        }

        /// <summary>
        /// Reads one complete, verified content file from the node-local store.
        /// </summary>
        public byte[] ReadFile(string nodeId, Guid instance, string mod, string file)
        {
            lock (gate)
            {
                var manifest = Get(nodeId, instance) ?? throw new InvalidDataException("Node content is not ready.");
                // Mod and file must match exactly, including case, unlike the case-insensitive
                // duplicate check in Register.
                var entry = manifest.Files.SingleOrDefault(f => f.Mod == mod && f.File == file) ?? throw new InvalidDataException("Unknown client content file.");
                return File.ReadAllBytes(Blob(entry.Sha256));
            }
        }

        public ClientContentChunk ReadChunk(string nodeId, Guid instance, string mod, string file, long offset)
        {
            lock (gate)
            {
                var manifest = Get(nodeId, instance) ?? throw new InvalidDataException("Node content is not ready.");
                var entry = manifest.Files.SingleOrDefault(f => f.Mod == mod && f.File == file) ?? throw new InvalidDataException("Unknown client content file.");
                // Unlike ReadFile, this passes the blob path and offset on instead of loading the
                // whole file.
                return ClientContentTransfer.Read(Blob(entry.Sha256), offset);
            }
        }
    }
}
