/*
 * Hashes each client-synced file of the server-enabled mods, publishes that manifest to the
 * Master, uploads the files the Master reports missing in 256 KiB chunks, then publishes the same
 * manifest again and requires nothing to remain missing. Any rejection, unknown hash or
 * cancellation throws, so the ready message is logged only after every step has passed.
 */
using Server76.Logic.Common;
using Server76.Logic.ModSupport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Server76.Logic.MultiNode;

/// <summary>
///     Publishes the Node's client-synced mod manifest to the Master first; the Master reports the hashes it is
///     missing, which are then uploaded as 256 KiB chunks before the manifest is published again.
/// </summary>
public static class NodeContentPublisher
{
    public static async Task PublishAsync(NodeControlClient client,
                                          NodeAdvertisement identity,
                                          ModManager mods,
                                          CancellationToken token)
    {
        List<ModEntry> entries = mods.GetServerEnabledMods();

        var files = new List<NodeContentFile>();

        var sources = new Dictionary<string, string>();

        foreach (ModEntry mod in entries)

            foreach (ModSyncFileEntry file in (mod.SyncedFiles ?? new List<ModSyncFileEntry>()).Where(f => f.SyncWithClient))
            {
                token.ThrowIfCancellationRequested();
                // A synced file with no client path fails the whole publish instead of being
                // skipped.
                string path = mods.GetClientFilePath(mod.ModName, file.FileName) ?? throw new InvalidDataException("Missing client file.");
                using FileStream stream = File.OpenRead(path);
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
                // Identical files share a hash, and one path per hash is enough because their
                // bytes match.
                files.Add(new NodeContentFile(mod.ModName,file.FileName,stream.Length,hash)); sources[hash]=path;
            }

        var manifest = new NodeContentManifest(identity.NodeId, identity.InstanceId, entries, files);
        NodeRegistrationResult result = await client.PublishContentAsync(manifest, token).ConfigureAwait(false);
        if (!result.Ok) throw new InvalidOperationException("Content manifest rejected: " + result.Error);
        foreach (string hash in result.MissingContent ?? Array.Empty<string>())
        {
            if (!sources.TryGetValue(hash, out string path)) throw new InvalidDataException("Master requested an unknown content hash.");
            using FileStream stream = File.OpenRead(path);
            // Offsets count from zero, so a 614400-byte file goes up as chunks at 0, 262144 and
            // 524288, and the last chunk holds 90112 bytes.
            var buffer = new byte[256 * 1024]; long offset = 0;
            // The do-while sends at least one chunk, so an empty file is still uploaded as a
            // single empty chunk at offset 0.
            do
            {
                int count = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                var chunk = new NodeContentChunk(identity.NodeId,identity.InstanceId,hash,offset,buffer.AsSpan(0,count).ToArray());
                result = await client.UploadContentAsync(chunk, token).ConfigureAwait(false);
                if (!result.Ok) throw new InvalidOperationException("Content upload rejected: " + result.Error);
                offset += count;
            } while (offset < stream.Length);
        }
        result = await client.PublishContentAsync(manifest, token).ConfigureAwait(false);
        // The second answer must carry a non-null, empty missing list, and anything still listed
        // means the uploads did not satisfy the Master.
        if (!result.Ok || result.MissingContent?.Count != 0) throw new InvalidOperationException("Node client content is incomplete.");
        Logging.Write(LogLevel.Info,
                      "Node {0} content accepted by master: {1} mods, {2} files, {3} bytes. Ready for matchmaking.",
                      identity.NodeId, entries.Count, files.Count, files.Sum(f=>f.Length));
    }
}
