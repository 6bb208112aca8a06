/*
 * Caches collision triangles decoded from model files in one shared instance, keyed by a
 * normalized path. GetLocal looks up the key under a lock and decodes outside it. It then inserts
 * the result and evicts least-recently-used entries once the total triangle count passes the
 * budget. Decode sets up its archive source lazily through EnsureArchive on first use. A missing
 * asset or a decode failure yields the shared empty array, which is cached like any other result.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Geometry
{
    /// <summary>
    /// Process-wide LRU of model-local triangles decoded from NIF files, bounded by a triangle budget.
    /// Uses the ESM service's shared archives and asset index when available, otherwise opens the
    /// data directory itself.
    /// </summary>
    public sealed class ModelCollisionCache
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialization, so concurrent first calls to
        /// Instance share one cache.
        /// </summary>
        private static readonly Lazy<ModelCollisionCache> _instance = new Lazy<ModelCollisionCache>(() => new ModelCollisionCache());
        public static ModelCollisionCache Instance => _instance.Value;

        private static readonly Triangle[] Empty = Array.Empty<Triangle>();
        private const int MaxCachedTriangles = 2_500_000; // process-wide triangle budget

        private readonly object _lock = new object();
        /// <summary>
        /// Each map value is the node inside _lru, so a hit can move its entry to the front without
        /// searching the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<Entry>> _byPath = new Dictionary<string, LinkedListNode<Entry>>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<Entry> _lru = new LinkedList<Entry>();
        private readonly HashSet<string> _missingLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private long _triangleCount;
        private BA2Importer? _ba2;
        private NifAssetIndex? _index;
        private string _dataDir = string.Empty;
        private volatile bool _archiveReady;

        private ModelCollisionCache()
        {
        }

        /// <summary>Local-space triangles for a model path, decoded once and cached.</summary>
        public Triangle[] GetLocal(string? modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
                return Empty;

            // Normalize turns "Meshes/Foo.nif" and "\meshes\foo.nif" into the same key
            // "meshes\foo.nif".
            string key = Normalize(modelPath);
            lock (_lock)
            {
                if (_byPath.TryGetValue(key, out var hit))
                {
                    _lru.Remove(hit);
                    _lru.AddFirst(hit);
                    return hit.Value.Local;
                }
            }

            // The lock is released during decoding so slow parsing does not block other lookups,
            // which means two threads may decode the same path at once.
            var decoded = Decode(modelPath);
            lock (_lock)
            {
                // Another thread may have inserted this key while this one was decoding; the
                // earlier entry is kept and this decode is discarded, so _triangleCount counts
                // each key once.
                if (_byPath.TryGetValue(key, out var hit))
                {
                    _lru.Remove(hit);
                    _lru.AddFirst(hit);
                    return hit.Value.Local;
                }

                var node = new LinkedListNode<Entry>(new Entry { Path = key, Local = decoded });
                _byPath[key] = node;
                _lru.AddFirst(node);
                _triangleCount += decoded.Length;
                // Eviction runs after the insert and takes entries from the tail, so the entry
                // just added at the head survives.
                Evict();
                return decoded;
            }
        }

        private Triangle[] Decode(string modelPath)
        {
            try
            {
                // _lock is not held while decoding.
                if (!EnsureArchive())
                    return Empty;

                // _ba2 is non-null here because EnsureArchive returns true only after assigning
                // it.
                byte[]? bytes = NifAssetLoader.Load(modelPath, _dataDir, _ba2!, _index);
                if (bytes == null || bytes.Length == 0)
                {
                    LogMissingOnce(modelPath);
                    return Empty;
                }

                var nif = NifFile.Parse(bytes);
                var tris = NifGeometryExtractor.ExtractLocal(nif, maxTriangles: 200_000);
                return tris.Count == 0 ? Empty : tris.ToArray();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Warning, "ModelCollisionCache: failed to decode {0}: {1}", modelPath, ex.Message);
                return Empty;
            }
        }

        private bool EnsureArchive()
        {
            // This fast path reads the volatile flag without locking. Once the flag is set, setup
            // is never retried, so a missing data directory stays missing for the life of the
            // process.
            if (_archiveReady)
                return _ba2 != null;

            lock (_lock)
            {
                if (_archiveReady)
                    return _ba2 != null;

                // Prefer the ESM service's shared archives and index; otherwise open the data directory here.
                var esm = ServiceHost.GetService<ESMService>();
                if (esm != null)
                {
                    _dataDir = ESMService.SharedArchiveDirectory;
                    _index = esm.SharedNifAssetIndex;
                    _ba2 = esm.SharedArchives;
                    // If the service exists but lacks either shared member, control falls through
                    // to the data directory, which overwrites _dataDir and _index.
                    if (_ba2 != null && _index != null)
                    {
                        _archiveReady = true;
                        return true;
                    }
                }

                _dataDir = Settings.Instance?.DataDirectory ?? string.Empty;
                if (string.IsNullOrWhiteSpace(_dataDir) || !Directory.Exists(_dataDir))
                {
                    Logging.Write(LogLevel.Debug, "ModelCollisionCache: data directory '{0}' missing; no model occluders.", _dataDir);
                    // The flag is set even on failure, so later calls return false immediately
                    // instead of probing the directory again.
                    _archiveReady = true;
                    return false;
                }

                var esmSvc = new BA2Importer();
                esmSvc.Start(_dataDir);
                _index = NifAssetIndex.Create(esmSvc);
                _ba2 = esmSvc;
                _archiveReady = true;
                return true;
            }
        }

        private void Evict()
        {
            // The Count > 1 guard keeps the newest entry even when it alone exceeds the budget; a
            // single 3,000,000-triangle model stays cached.
            while (_triangleCount > MaxCachedTriangles && _lru.Last != null && _lru.Count > 1)
            {
                var oldest = _lru.Last!;
                _lru.RemoveLast();
                _byPath.Remove(oldest.Value.Path);
                _triangleCount -= oldest.Value.Local.Length;
            }
        }

        private void LogMissingOnce(string path)
        {
            // The set has its own lock, so logging never needs _lock.
            lock (_missingLogged)
            {
                if (_missingLogged.Add(Normalize(path)))
                    Logging.Write(LogLevel.Warning, "ModelCollisionCache: model not found in BA2: {0}", path);
            }
        }

        /// <summary>
        /// Example: "/Meshes/Rock.NIF" becomes "meshes\rock.nif".
        /// </summary>
        private static string Normalize(string path) => path.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

        private sealed class Entry
        {
            public string Path;
            public Triangle[] Local;
        }
    }
}
