/*
 * Streams a cell's placed references into the shared Renderer3D viewer as an interactive 3D
 * preview. The constructor orders references nearest the player-start marker first. Open shows the
 * viewer, pushes lights and places the camera, then a background task loads the first 320
 * references and queues a loop that loads the rest in batches of 360. Every batch goes through
 * LoadModelsForObjects, which parses each NIF once per path and can skin actor parts to a merged
 * skeleton. It reserves a vertex and triangle budget, uploads each unique mesh-and-texture pair
 * once, adds one instance per use and decodes its texture. Progress goes out through
 * StatusChanged, and Close cancels the shared token, stops the overlay timer and clears the
 * renderer.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Raylib_cs;
using Server76.Launcher.Classes.Rendering;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Raw;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Color = Raylib_cs.Color;
using Logging = Server76.Logic.Common.Logging;

namespace Server76.Launcher.Classes.Preview
{
    /// <summary>
    /// Holds every per-preview cache, lock and counter. After Close, _closed stays set and
    /// _loadCancel stays cancelled, so the same instance does not stream geometry again.
    /// </summary>
    public sealed class CellPreviewDriver : IDisposable
    {
        /// <summary>
        /// The first argument is a short progress line and the second a full summary text;
        /// RaiseStatus callers pass null for whichever of the two they do not supply.
        /// </summary>
        public event Action<string, string>? StatusChanged;

        private readonly CellVisualPlan _plan;
        /// <summary>
        /// Snapshot taken once in the constructor. Objects added later through AddObject are not in
        /// it, so the full-cell loop never selects them and live-add has to load them itself.
        /// </summary>
        private readonly List<CellVisualObject> _prioritizedObjects;
        /// <summary>
        /// When null or empty, PreloadInitialViewAsync and QueueFullGeometryLoad return at once, so
        /// no geometry streams and only lights and camera placement happen.
        /// </summary>
        private readonly string? _dataDirectory;
        private readonly BA2Importer? _ba2;
        /// <summary>
        /// Built on the first asset read, and only when _ba2 is set (see LoadAssetBytes).
        /// ExecutionAndPublication makes concurrent workers wait for one shared build instead of
        /// each building their own.
        /// </summary>
        private readonly Lazy<NifAssetIndex?> _assetIndex;
        /// <summary>
        /// Case-insensitive keys, so two paths that differ only in letter case share one parse.
        /// Guarded by _nifCacheLock.
        /// </summary>
        private readonly Dictionary<string, Lazy<NifFile?>> _nifCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Next renderer mesh id, handed out under _statLock in ReserveAndUploadMesh; ids start at
        /// 0 and are never reused.
        /// </summary>
        private int _nextMeshKey;
        /// <summary>
        /// The budgets count each distinct NifMeshInfo once, not each instance: 100 instances of a
        /// 1,000-vertex mesh cost 1,000 vertices against the limit.
        /// </summary>
        private const int MaxPreviewVertices = 2_500_000;
        private const int MaxPreviewTriangles = 3_500_000;
        /// <summary>
        /// The first 320 prioritized references load before the camera pose is applied again;
        /// everything after that streams in batches of 360.
        /// </summary>
        private const int InitialStreamBatchRefs = 320;
        private const int FullGeometryBatchRefs = 360;
        /// <summary>
        /// Shared by every background load, live-add included. Close cancels it and Dispose
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _loadCancel = new();
        private int _skippedMeshesForBudget;
        private int _loadedVertexCount;
        private int _loadedTriangleCount;
        private int _instanceCount;
        /// <summary>
        /// Raised with Interlocked.Increment from parallel workers. It counts every reference a
        /// worker claims, lights and robots included, even when nothing of it was uploaded.
        /// </summary>
        private int _streamedRefs;
        /// <summary>
        /// Set and cleared under _assetLock so at most one full-cell loop runs at a time.
        /// </summary>
        private bool _fullGeometryLoadRunning;
        /// <summary>
        /// Set when LoadNavmeshAsync begins, so later toggles never start a second scan, even if
        /// the first one found no triangles or failed.
        /// </summary>
        private bool _navmeshLoadStarted;
        private bool _navmeshVisible;
        private bool _markersVisible;
        /// <summary>
        /// When non-null, the overlay timer pulls scenes from this provider, and
        /// ToggleNavmeshAsync, ToggleMarkers and RebuildOverlay leave the overlay alone.
        /// </summary>
        private Func<Scene3D>? _overlayProvider;
        private Timer? _overlayTimer;
        private bool _hasInitialCamera;
        private System.Numerics.Vector3 _initialCamPos;
        private System.Numerics.Vector3 _initialCamRot;
        /// <summary>
        /// Volatile because the timer callback and worker tasks read it on other threads after
        /// Close sets it.
        /// </summary>
        private volatile bool _closed;

        // Parse+decode per mesh is the slow part, and LoadModelsForObjects may
        // be re-entered by live-add while the cell stream is still inserting:
        // every shared structure below is guarded, with the decode kept
        // outside the lock.
        private static readonly int MaxPreloadWorkers = Math.Max(2, Math.Min(6, Environment.ProcessorCount - 1));
        /// <summary>
        /// Form ids already claimed by a worker, guarded by _assetLock. Claiming first is what
        /// stops the initial batch, the full-cell loop and live-add from loading one reference
        /// twice.
        /// </summary>
        private readonly HashSet<uint> _loadedObjectRefs = new();
        // Per-NIF part skeletons, cached by model path.
        private readonly Dictionary<string, NifSkeleton?> _skeletons = new(StringComparer.OrdinalIgnoreCase);
        // Skinned meshes are cached per skeleton instance, and the source mesh
        // is the key so shared NIFs resolve to the shared skin correctly.
        private readonly Dictionary<(NifMeshInfo Mesh, NifSkeleton Skel), NifMeshInfo?> _skinnedMeshes = new();
        /// <summary>
        /// Guards both _skeletons and _skinnedMeshes. Loading and skinning run outside it, so two
        /// threads can compute the same entry and the later write wins.
        /// </summary>
        private readonly object _skinLock = new();
        /// <summary>
        /// Plan rotations are in degrees; they are multiplied by this before WorldMatrix, so 90°
        /// becomes about 1.5708 rad.
        /// </summary>
        private const float Deg2Rad = MathF.PI / 180f;

        /// <summary>
        /// Maps a mesh together with its texture path to one renderer mesh id. The same geometry
        /// drawn with two different diffuse textures therefore becomes two uploaded meshes.
        /// </summary>
        private readonly Dictionary<(NifMeshInfo Mesh, string Texture), int> _meshKeys = new();
        /// <summary>
        /// Meshes whose vertices and triangles are already counted in the budget totals. Guarded by
        /// _statLock, like _meshKeys and _primedMeshes.
        /// </summary>
        private readonly HashSet<NifMeshInfo> _countedMeshes = new();
        /// <summary>
        /// Mesh-and-texture pairs whose texture decode has already been attempted, whether or not
        /// it produced an image.
        /// </summary>
        private readonly HashSet<(NifMeshInfo Mesh, string Texture)> _primedMeshes = new();
        /// <summary>
        /// Holds resolved swap diffuse paths, or "" for failed resolves; see ResolveSwappedDiffuse
        /// for the key.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _swapDiffuseCache = new(StringComparer.Ordinal);
        private readonly object _statLock = new();
        private readonly object _assetLock = new();
        private readonly object _nifCacheLock = new();
        /// <summary>
        /// Serializes every read that goes through LoadAssetBytes, including the reads made by the
        /// material-swap resolver.
        /// </summary>
        private readonly object _archiveLock = new();
        private readonly object _notesLock = new();
        /// <summary>
        /// Held for the whole robot build in GetRobotMeshes, so robot assemblies run one at a time.
        /// </summary>
        private readonly object _robotLock = new();
        /// <summary>
        /// Keyed by base form id, so every reference of the same base reuses one assembled mesh
        /// list. Empty lists from failed builds are cached too.
        /// </summary>
        private readonly Dictionary<uint, List<RobotMesh>> _robotMeshCache = new();

        /// <summary>
        /// plan is required; dataDirectory and ba2 are optional. The preview order is computed here
        /// once and does not change for the driver's lifetime.
        /// </summary>
        public CellPreviewDriver(CellVisualPlan plan, string? dataDirectory = null, BA2Importer? ba2 = null)
        {
            _plan = plan ?? throw new ArgumentNullException(nameof(plan));
            _prioritizedObjects = PrioritizeObjectsForPreview(_plan.Objects).ToList();
            _dataDirectory = dataDirectory;
            _ba2 = ba2;
            // Deferred so cells that read no assets never build the index.
            _assetIndex = new Lazy<NifAssetIndex?>(
                () => NifAssetIndex.Create(_ba2),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public CellVisualPlan Plan => _plan;
        /// <summary>
        /// Scans all plan objects on every read.
        /// </summary>
        public bool HasCocMarker => _plan.Objects.Any(IsCocMarker);
        public bool NavmeshVisible => _navmeshVisible;
        /// <summary>
        /// Open and the step after the initial preload use this pose instead of the COC marker. It
        /// only affects the opening view if it is called before Open.
        /// </summary>
        public void SetInitialCamera(System.Numerics.Vector3 position, System.Numerics.Vector3 rotation)
        {
            _initialCamPos = position;
            _initialCamRot = rotation;
            _hasInitialCamera = true;
        }

        /// <summary>
        /// The first call starts a timer that fires after 500 ms and then every 500 ms; later calls
        /// only replace the provider. Passing null leaves the timer running, but it then pushes
        /// nothing.
        /// </summary>
        public void SetOverlayProvider(Func<Scene3D>? provider)
        {
            _overlayProvider = provider;
            if (_overlayTimer == null)
            {
                // Runs on a thread-pool thread, so it reads _closed and the provider without the
                // UI thread.
                _overlayTimer = new Timer(_ =>
                {
                    if (_closed)
                        return;
                    Scene3D? next = _overlayProvider?.Invoke();
                    // A null scene leaves the previous overlay in place.
                    if (next != null)
                        Renderer3D.SetOverlay(next);
                }, null, 500, 500);
            }
        }

        /// <summary>
        /// The synchronous part shows the window, resets static geometry, pushes lights and places
        /// the camera. Streaming runs on a discarded background task, so Open returns before any
        /// mesh loads.
        /// </summary>
        public void Open()
        {
            Renderer3D.Show($"Cell 0x{_plan.CellFormId:X8}");
            Renderer3D.ResetStatic();
            PushLights();
            if (_hasInitialCamera)
            {
                Renderer3D.MoveCameraTo(_initialCamPos, _initialCamRot);
            }
            else
            {
                // With no initial pose and no COC marker, the camera stays wherever Renderer3D
                // puts it.
                PlaceCameraAtCocMarker();
            }
            // The task is not awaited. Cancellation ends it quietly, and any other exception ends
            // as a warning log.
            _ = Task.Run(async () =>
            {
                try
                {
                    await PreloadInitialViewAsync();
                    if (_closed)
                        return;
                    // The pose is applied again once nearby geometry exists, so a camera move made
                    // while the first batch was loading is replaced.
                    if (_hasInitialCamera)
                        Renderer3D.MoveCameraTo(_initialCamPos, _initialCamRot);
                    else
                        MoveCameraToCocMarker(automatic: true);
                }
                catch (OperationCanceledException)
                {
                    // Viewer was closed while geometry was still preparing.
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warn, "Cell preview stream failed: {0}", ex.ToString());
                }
            });
        }

        /// <summary>
        /// Counters are copied together under _statLock so the three figures come from the same
        /// moment. Notes are joined under _notesLock because workers add notes concurrently. The
        /// skipped line appears only when non-zero, and the navmesh line only when triangles exist.
        /// </summary>
        public string BuildSummary()
        {
            int instances;
            int vertices;
            int triangles;
            string notes;
            lock (_statLock)
            {
                instances = _instanceCount;
                vertices = _loadedVertexCount;
                triangles = _loadedTriangleCount;
            }
            lock (_notesLock)
            {
                // No notes gives "", otherwise a blank line followed by one note per line.
                notes = _plan.Notes.Count == 0 ? "" : "\r\n\r\n" + string.Join("\r\n", _plan.Notes);
            }
            return _plan.Summary +
                   $"\r\nRender instances: {instances}" +
                   $"\r\nStreamed refs: {_streamedRefs:N0} / {_plan.Objects.Count:N0}" +
                   $"\r\nUnique decoded vertices: {vertices:N0}" +
                   $"\r\nUnique decoded triangles: {triangles:N0}" +
                   (_skippedMeshesForBudget == 0 ? "" : $"\r\nSkipped meshes for preview memory budget: {_skippedMeshesForBudget:N0}") +
                   notes +
                   "\r\n\r\n3D viewer: WASD move, Space/Ctrl up/down, Shift sprint, mouse look, Esc close." +
                   "\r\nCOC Camera places the camera at the cell's player-start marker." +
                   (_plan.Navmesh.Count == 0 ? "" : "\r\nNavmesh layer: loaded.");
        }

        /// <summary>
        /// automatic=true is the silent path used after preload and returns null when no marker
        /// exists. A manual call with no marker reports the miss in the status and returns that
        /// message.
        /// </summary>
        public string? MoveCameraToCocMarker(bool automatic)
        {
            var marker = _plan.Objects.FirstOrDefault(IsCocMarker);
            if (marker == null)
            {
                if (!automatic)
                {
                    string notFound = "No COCMarkerHeading [STAT:00000032] reference was found in this cell.";
                    RaiseStatus(null, BuildSummary() + "\r\n\r\n" + notFound);
                    return notFound;
                }
                return null;
            }

            Renderer3D.MoveCameraTo(marker.Position, marker.Rotation);
            string result = $"Camera placed at COCMarkerHeading ref 0x{marker.ReferenceFormId:X8}.";
            RaiseStatus(null, BuildSummary() + "\r\n\r\n" + result);
            return result;
        }

        /// <summary>
        /// Flips visibility. The first switch-on with no triangles scans NAVM records and returns;
        /// every other change rebuilds the overlay. With a provider set, it returns the current
        /// flag unchanged.
        /// </summary>
        public async Task<bool> ToggleNavmeshAsync()
        {
            if (_overlayProvider != null)
            {
                return _navmeshVisible;
            }
            _navmeshVisible = !_navmeshVisible;
            // Trace: first call false→true with no triangles and no load started, so it loads.
            // Second call true→false and rebuilds without navmesh. Third call false→true with the
            // load already started, so it only rebuilds, drawing nothing if none were found.
            if (_navmeshVisible && _plan.Navmesh.Count == 0 && !_navmeshLoadStarted)
            {
                // LoadNavmeshAsync rebuilds the overlay itself after appending triangles.
                await LoadNavmeshAsync();
                return _navmeshVisible;
            }

            RebuildOverlay();
            return _navmeshVisible;
        }

        public bool ToggleMarkers()
        {
            if (_overlayProvider != null)
            {
                return _markersVisible;
            }
            _markersVisible = !_markersVisible;
            RebuildOverlay();
            return _markersVisible;
        }

        /// <summary>
        /// Builds a fresh scene on every call and replaces the whole overlay, so navmesh and
        /// markers are always redrawn together from the current flags.
        /// </summary>
        private void RebuildOverlay()
        {
            if (_overlayProvider != null)
            {
                return;
            }
            var scene = new Scene3D();
            if (_navmeshVisible && _plan.Navmesh.Count > 0)
            {
                SceneBuilders.AddNavmesh(scene, _plan.Navmesh);
            }

            if (_markersVisible)
            {
                var color = new Color(90, 200, 255, 255);
                foreach (var obj in _plan.Objects)
                {
                    // Only references with no model paths get a 24-unit wire box and a label.
                    if (obj.ModelPaths.Count == 0)
                    {
                        scene.AddWireBox(obj.Position, new System.Numerics.Vector3(24, 24, 24), color);
                        // Label fallback order: base editor id, then reference editor id, then
                        // base signature, then "marker".
                        string label = string.IsNullOrEmpty(obj.BaseEditorId)
                            ? (string.IsNullOrEmpty(obj.ReferenceEditorId) ? obj.BaseSignature ?? "marker" : obj.ReferenceEditorId)
                            : obj.BaseEditorId;
                        // Lifts the label 20 units above the box centre.
                        scene.AddLabel(obj.Position + new System.Numerics.Vector3(0f, 0f, 20f), label, color);
                    }
                }
            }
            Renderer3D.SetOverlay(scene);
        }

        // Live-add for the "place object" flow: streams the NEW reference's
        // own geometry into the already-open viewer, so the spawn is seen on
        // screen immediately instead of waiting for the preview to reopen.
        public void AddObject(CellVisualObject obj)
        {
            // Null objects are ignored, and so is any object after Close.
            if (obj == null || _closed)
                return;
            // Adding to the plan makes the object count in the summary total, the marker overlay
            // and HasCocMarker. It is not added to _prioritizedObjects.
            _plan.Objects.Add(obj);
            // Draggable before any geometry exists. The unchecked cast turns form ids above
            // int.MaxValue into negative keys instead of throwing. The pick radius is 96 × scale
            // but never below 96: scale 2 gives 192, and scale 0.5 gives 96.
            Renderer3D.RegisterDraggable(
                unchecked((int)obj.ReferenceFormId),
                obj.Position,
                96f * Math.Max(1f, obj.Scale));
            // Captured before the task starts, so Close also cancels this load.
            var token = _loadCancel.Token;
            _ = Task.Run(() =>
            {
                try
                {
                    // If this form id was already claimed, for example when the same reference is
                    // added twice, LoadModelsForObjects returns without uploading.
                    LoadModelsForObjects(new[] { obj }, token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    RaiseStatus(null, "Live-add failed: " + ex.Message);
                }
            }, token);
        }

        /// <summary>
        /// Silent variant used by Open; unlike MoveCameraToCocMarker it raises no status.
        /// </summary>
        private void PlaceCameraAtCocMarker()
        {
            var marker = _plan.Objects.FirstOrDefault(IsCocMarker);
            if (marker != null)
            {
                Renderer3D.MoveCameraTo(marker.Position, marker.Rotation);
            }
        }
        /// <summary>
        /// Tolerates null entries and treats them as non-markers.
        /// </summary>
        private static bool IsCocMarker(CellVisualObject obj)
        {
            return obj?.IsCocMarker == true;
        }

        /// <summary>
        /// Called only from Open, so references added later through AddObject contribute no light.
        /// </summary>
        private void PushLights()
        {
            // Derive interior lighting sources from the cell's own LIGH references
            // and lamp-like STAT references so the reconstructed interior reads the
            // way it does in-game instead of lit uniformly by the sky.
            var lights = new List<Renderer3D.LightSource>();
            foreach (var obj in _plan.Objects)
            {
                if (string.Equals(obj.BaseSignature, "LIGH", StringComparison.Ordinal))
                {
                    // When the reference supplies no colour, a warm white is used; a radius that
                    // is zero or negative falls back to 800.
                    Vector3 color = obj.LightColor ?? new Vector3(1f, 0.9f, 0.7f);
                    float radius = obj.LightRadius > 0f ? obj.LightRadius : 800f;
                    lights.Add(new Renderer3D.LightSource(obj.Position, color, radius));
                }
                else if (string.Equals(obj.BaseSignature, "STAT", StringComparison.Ordinal) &&
                         LooksLikeLamp(obj.BaseEditorId))
                {
                    // Lamp-like statics get a fixed warm light 40 units above their origin with
                    // radius 600.
                    lights.Add(new Renderer3D.LightSource(
                        obj.Position + new Vector3(0f, 0f, 40f),
                        new Vector3(1f, 0.85f, 0.6f),
                        600f));
                }
            }
            Renderer3D.SetLights(lights);
        }

        /// <summary>
        /// Case-insensitive substring test: "OfficeLampDesk" and "Lightbulb01" both match.
        /// </summary>
        private static bool LooksLikeLamp(string? editorId)
        {
            return !string.IsNullOrEmpty(editorId) &&
                   (editorId.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    editorId.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns silently when there is no data directory, or when the viewer was already closed
        /// or cancelled.
        /// </summary>
        private async Task PreloadInitialViewAsync()
        {
            var token = _loadCancel.Token;
            if (string.IsNullOrEmpty(_dataDirectory) || _closed || token.IsCancellationRequested)
                return;

            // Cells with 320 or fewer references load fully here; the full-cell loop then finds
            // nothing left and reports completion.
            var initial = _prioritizedObjects.Take(InitialStreamBatchRefs).ToList();
            if (initial.Count > 0)
            {
                RaiseStatus($"Streaming nearby geometry... {initial.Count:N0} refs", null);
                // Task.Run keeps the blocking Parallel.ForEach off the caller's thread.
                await Task.Run(() => LoadModelsForObjects(initial, token), token);
                if (token.IsCancellationRequested || _closed)
                    return;
            }
            // Posted even when the initial list was empty, and the background loop is queued in
            // every case that reaches this point.
            RaiseStatus(null, BuildSummary() + "\r\n\r\nNearby geometry ready; full-cell geometry is streaming in the background.");
            QueueFullGeometryLoad();
        }

        /// <summary>
        /// The test-and-set under _assetLock guarantees a single loop; a second call while one runs
        /// returns at once.
        /// </summary>
        private void QueueFullGeometryLoad()
        {
            if (_closed || IsLoadCanceled || string.IsNullOrEmpty(_dataDirectory))
                return;
            lock (_assetLock)
            {
                if (_fullGeometryLoadRunning)
                    return;
                _fullGeometryLoadRunning = true;
            }
            // Not awaited; its finally block clears the running flag.
            _ = LoadFullCellGeometryAsync();
        }

        /// <summary>
        /// Each pass selects the first 360 prioritized references not yet claimed. References
        /// loaded by the initial batch or by live-add are skipped, and the nearest-first order is
        /// kept.
        /// </summary>
        private async Task LoadFullCellGeometryAsync()
        {
            var token = _loadCancel.Token;
            try
            {
                while (!_closed && !token.IsCancellationRequested)
                {
                    var batch = _prioritizedObjects
                        .Where(o =>
                        {
                            // Locks per element because workers from other loads add to the set
                            // concurrently.
                            lock (_assetLock) return !_loadedObjectRefs.Contains(o.ReferenceFormId);
                        })
                        .Take(FullGeometryBatchRefs)
                        .ToList();
                    // The loop ends once every prioritized reference has been claimed.
                    if (batch.Count == 0)
                        break;

                    await Task.Run(() => LoadModelsForObjects(batch, token), token);
                    if (_closed || token.IsCancellationRequested)
                        break;

                    // An empty plan reports 100 instead of dividing by zero. Example: 540 streamed
                    // of 1,200 gives 45%.
                    float progress = _plan.Objects.Count == 0
                        ? 100f
                        : Math.Min(100f, (_streamedRefs * 100f) / _plan.Objects.Count);
                    RaiseStatus(
                        $"Streaming full-cell geometry... {_streamedRefs:N0} / {_plan.Objects.Count:N0} refs ({progress:0.#}%)",
                        BuildSummary());
                    // A short pause between batches; cancellation during the delay throws
                    // OperationCanceledException, which the catch below absorbs.
                    await Task.Delay(40, token);
                }
                if (!_closed && !token.IsCancellationRequested)
                    RaiseStatus($"Cell geometry streamed: {_streamedRefs:N0} refs.", BuildSummary());
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Failures are reported only while the viewer is still open and not cancelled.
                if (!_closed && !token.IsCancellationRequested)
                    RaiseStatus(null, BuildSummary() + "\r\n\r\nFull-cell geometry stream failed: " + ex.Message);
            }
            finally
            {
                // Cleared on every exit path, so a later QueueFullGeometryLoad can start a new
                // loop.
                lock (_assetLock)
                    _fullGeometryLoadRunning = false;
            }
        }

        /// <summary>
        /// Worker count is ProcessorCount − 1 clamped to 2..6: 8 cores give 6, 4 give 3, and 1 or 2
        /// give 2. Each worker claims its form id first, then handles lights, robots or ordinary
        /// model references. Cancellation from ParallelOptions or ThrowIfCancellationRequested
        /// reaches the caller as OperationCanceledException.
        /// </summary>
        private void LoadModelsForObjects(IReadOnlyList<CellVisualObject> objects, CancellationToken token)
        {
            if (objects == null || objects.Count == 0)
                return;

            // Each reference parses+decodes its models in parallel; the
            // shared state each step touches is guarded individually.
            Parallel.ForEach(objects, new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxPreloadWorkers,
                CancellationToken = token
            }, obj =>
            {
                token.ThrowIfCancellationRequested();
                lock (_assetLock)
                {
                    // Claiming happens before any work, so a reference whose load throws stays
                    // claimed and later batches do not pick it up again.
                    if (!_loadedObjectRefs.Add(obj.ReferenceFormId))
                        return;
                }
                // LIGH references carry no model here; their position is the
                // light source itself (fed to the renderer's lights separately).
                if (string.Equals(obj.BaseSignature, "LIGH", StringComparison.Ordinal))
                {
                    // Counted as streamed even though nothing is uploaded for it.
                    Interlocked.Increment(ref _streamedRefs);
                    return;
                }
                // The same key AddObject registers, so the drag target and the uploaded instances
                // agree.
                int objDragKey = unchecked((int)obj.ReferenceFormId);

                if (obj.IsModularRobot)
                {
                    UploadRobotActor(obj, objDragKey, token);
                    Interlocked.Increment(ref _streamedRefs);
                    return;
                }

                // Built only for actors. It is null when no part yields bones, and then the
                // marker-transform ground offset and unskinned meshes are used.
                NifSkeleton? skeleton = obj.IsActorReference ? BuildActorSkeleton(obj) : null;

                // Actor-only: pin the static pose's feet to the placement
                // marker's Z, as the game does. The sink is NOT baked into the
                // mesh matrices; instead every actor part shifts by the same
                // delta, keeping assembled outfits together. Skinned parts
                // compute their offset from the skin-space vertices; the
                // fallback computes it via the marker transform. The
                // reference's own position is left intact.
                Vector3 drawPosition = obj.Position;
                // Example: if the lowest skinned vertex sits at Z = −12, the offset is +12, so the
                // parts draw 12 units above the reference Z. No geometry gives an offset of 0.
                if (obj.IsActorReference)
                {
                    drawPosition.Z += skeleton != null
                        ? ComputeSkinnedGroundOffset(obj, skeleton)
                        : ComputeActorGroundOffset(obj);
                }

                // Right-clicking ANY of this reference's geometry drags the
                // whole reference.
                if (objDragKey != 0 && obj.ModelPaths.Count > 0)
                {
                    // Registered at the reference position, not drawPosition. Key 0 is skipped
                    // because 0 is the default drag key ReserveAndUploadMesh uses when none is
                    // given.
                    Renderer3D.RegisterDraggable(
                        objDragKey, obj.Position, 96f * Math.Max(1f, obj.Scale));
                }

                // Built only when the reference has substitutions. A null map makes
                // ResolveSwappedDiffuse return null, so the mesh's own diffuse is used.
                var swapMap = obj.MaterialSubstitutions.Count > 0
                    ? MaterialSwapResolver.BuildMap(obj.MaterialSubstitutions)
                    : null;
                // Stays false when every mesh was missing or refused by the budget; in that case
                // actors get a placement marker.
                bool uploaded = false;
                foreach (var modelPath in obj.ModelPaths)
                {
                    token.ThrowIfCancellationRequested();
                    // Null means the file was missing or failed to parse, which LoadNif has
                    // already noted.
                    var model = GetOrLoadNif(modelPath);
                    if (model == null)
                        continue;

                    foreach (var mesh in model.Meshes)
                    {
                        token.ThrowIfCancellationRequested();
                        // Effect-shader meshes are never drawn.
                        if (mesh.IsEffectShader) continue;
                        var drawMesh = mesh;
                        Matrix4x4 mat;
                        // GetSkinnedMesh returns null when skinning binds no vertex; the mesh then
                        // falls through to the unskinned actor branch below at the same
                        // drawPosition.
                        if (obj.IsActorReference && skeleton != null &&
                            mesh.HasSkin &&
                            GetSkinnedMesh(mesh, skeleton) is { } skinned)
                        {
                            // Rigid actor part: bind vertices back to its own
                            // skeleton and skin them by their bone weights --
                            // the game renders skinned actor shapes this way,
                            // which is what keeps assembled parts (arms to a
                            // shoulder, a backpack on a torso) on the body.
                            drawMesh = skinned;
                            mat = NifGeometryExtractor.WorldMatrix(
                                drawMesh, drawPosition, obj.Rotation * Deg2Rad, obj.Scale);
                        }
                        else if (obj.IsActorReference)
                        {
                            // Unskinned actor fallback: it still uses drawPosition, so every part
                            // shares one ground offset.
                            mat = NifGeometryExtractor.WorldMatrix(
                                mesh, drawPosition, obj.Rotation * Deg2Rad, obj.Scale);
                        }
                        else
                        {
                            // Non-actors draw at their unchanged reference position.
                            mat = TransformMatrix(obj, mesh);
                        }
                        // SWAP bind-file recolors: the override replaces the
                        // mesh's resolved diffuse, keyed per material path.
                        var overrideDiffuse = ResolveSwappedDiffuse(mesh, swapMap);
                        string? uploadDiffuse = overrideDiffuse ?? drawMesh.DiffuseTexturePath;
                        // A texture is only decoded when the upload was accepted, so a mesh
                        // refused by the budget decodes nothing.
                        if (ReserveAndUploadMesh(drawMesh, mat, uploadDiffuse, objDragKey))
                        {
                            PrimeMeshTexture(drawMesh, uploadDiffuse, token);
                            uploaded = true;
                        }
                    }
                }
                // Unresolved actor model (no body NIF found): still show a
                // marker where the ACHR sits so the cell stays readable.
                if (!uploaded && obj.IsActorReference)
                {
                    // The marker's vertices are already in world coordinates, so the identity
                    // transform is used. Drag key 0 leaves it undraggable. Each call builds a new
                    // mesh object, so every marker counts separately against the budget.
                    var marker = CreateActorMarkerMesh(obj);
                    ReserveAndUploadMesh(marker, Matrix4x4.Identity, null);
                }
                Interlocked.Increment(ref _streamedRefs);
            });
        }

        /// <summary>
        /// Budget check and id reservation run under _statLock; geometry expansion and the enqueue
        /// run outside it. Returns false only when the budget refuses. Example: uploading the same
        /// mesh and texture twice enqueues mesh id 5 once and adds two instances of 5.
        /// </summary>
        private bool ReserveAndUploadMesh(
            NifMeshInfo mesh, Matrix4x4 transform, string? texPath, int dragObj = 0)
        {
            // A null texture path forms its own key, distinct from every named texture.
            var key = (mesh, texPath);
            int id;
            bool isNewMesh;
            lock (_statLock)
            {
                // Checked before an id is handed out, so a refused mesh never gets an id and is
                // not counted as an instance.
                if (!TryReserveMeshBudget(mesh))
                    return false;
                if (!_meshKeys.TryGetValue(key, out id))
                {
                    id = _nextMeshKey++;
                    _meshKeys[key] = id;
                    isNewMesh = true;
                }
                else
                {
                    isNewMesh = false;
                }
                _instanceCount++;
            }
            // Only the thread that created the id builds and enqueues the arrays, so each id is
            // enqueued once.
            if (isNewMesh)
            {
                var (vertices, uvs, normals) = BuildMeshArrays(mesh);
                Renderer3D.EnqueueMesh(id, vertices, uvs, normals);
            }
            Renderer3D.AddInstance(id, transform, dragObj);
            return true;
        }

        // Expands a mesh's indexed triangles into flat per-vertex xyz/uv/normal
        // streams (3 vertices per triangle), the shape Renderer3D's mesh queue
        // expects. Pure math on the source mesh; safe to run from worker threads.
        private static (float[] Vertices, float[]? Uvs, float[] Normals) BuildMeshArrays(NifMeshInfo mesh)
        {
            var verts = mesh.Vertices;
            int vertexCount = verts.Count;
            // UVs are used only when there is exactly one per vertex; otherwise the uv stream is
            // null.
            bool hasUvs = mesh.HasUVs && mesh.UVs.Count == vertexCount;
            // Capacity is 9 floats per triangle (3 vertices × xyz), and 6 floats per triangle for
            // uv.
            var vertices = new List<float>(mesh.Triangles.Count * 9);
            var normals = new List<float>(mesh.Triangles.Count * 9);
            var uvs = hasUvs ? new List<float>(mesh.Triangles.Count * 6) : null;
            foreach (var tri in mesh.Triangles)
            {
                // Triangles with an index past the vertex list are dropped, so the output can hold
                // fewer than 3 × triangle-count vertices.
                if (tri.A >= vertexCount || tri.B >= vertexCount || tri.C >= vertexCount)
                    continue;
                var a = ToVec(verts[tri.A]);
                var b = ToVec(verts[tri.B]);
                var c = ToVec(verts[tri.C]);
                // Flat face normal from the a→b→c winding: a=(0,0,0), b=(1,0,0), c=(0,1,0) gives
                // (0,0,1). A degenerate face with squared length ≤ 1e-12 gets +Z.
                var normal = Vector3.Cross(b - a, c - a);
                normal = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : Vector3.UnitZ;
                AddVec(vertices, a); AddVec(vertices, b); AddVec(vertices, c);
                AddVec(normals, normal); AddVec(normals, normal); AddVec(normals, normal);
                if (hasUvs)
                {
                    AddUv(uvs!, mesh.UVs[tri.A]);
                    AddUv(uvs!, mesh.UVs[tri.B]);
                    AddUv(uvs!, mesh.UVs[tri.C]);
                }
            }
            return (vertices.ToArray(), uvs?.ToArray(), normals.ToArray());
        }

        private static Vector3 ToVec(NifVector3 v) => new Vector3(v.X, v.Y, v.Z);
        private static void AddVec(List<float> dst, Vector3 v) { dst.Add(v.X); dst.Add(v.Y); dst.Add(v.Z); }
        private static void AddUv(List<float> dst, NifVector2 uv) { dst.Add(uv.U); dst.Add(uv.V); }

        /// <summary>
        /// The caller holds _statLock. A mesh already counted always passes. Example: 2,499,000
        /// loaded vertices plus a 2,000-vertex mesh is 2,501,000, which exceeds 2,500,000, so it is
        /// refused and uncounted. A later try with that mesh is checked again, and each refusal
        /// adds one to the skip count.
        /// </summary>
        private bool TryReserveMeshBudget(NifMeshInfo mesh)
        {
            if (_countedMeshes.Add(mesh))
            {
                if (_loadedVertexCount + mesh.Vertices.Count > MaxPreviewVertices ||
                    _loadedTriangleCount + mesh.Triangles.Count > MaxPreviewTriangles)
                {
                    // Marker and proxy meshes can reuse the same NIF; do not
                    // permanently exclude that shared data just because its
                    // first use overshot the preview memory budget.
                    _countedMeshes.Remove(mesh);
                    _skippedMeshesForBudget++;
                    return false;
                }

                _loadedVertexCount += mesh.Vertices.Count;
                _loadedTriangleCount += mesh.Triangles.Count;
            }
            return true;
        }

        /// <summary>
        /// Skips meshes without UVs or without a texture path. The pair is marked primed under the
        /// lock, so only one thread ever decodes it. A failed decode still leaves it marked, so it
        /// is not retried.
        /// </summary>
        private void PrimeMeshTexture(NifMeshInfo mesh, string? texPath, CancellationToken token)
        {
            if (mesh == null || !mesh.HasUVs || string.IsNullOrWhiteSpace(texPath))
                return;

            int meshId;
            lock (_statLock)
            {
                if (!_primedMeshes.Add((mesh, texPath)) || !_meshKeys.TryGetValue((mesh, texPath), out meshId))
                    return;
            }

            token.ThrowIfCancellationRequested();
            // The decode runs outside _statLock; only the archive read inside it is serialized.
            byte[]? rgba = DecodeTextureRgba(texPath, token, out int width, out int height);
            if (rgba != null)
                Renderer3D.SetMeshTexture(meshId, texPath, rgba, width, height);
        }

        // Material swaps: when this reference declares an override for the
        // mesh's material path, return the replacement material's resolved
        // diffuse.
        private string? ResolveSwappedDiffuse(
            NifMeshInfo mesh, Dictionary<string, string>? swaps)
        {
            if (swaps == null || swaps.Count == 0)
                return null;
            // A null key, such as when the mesh has no material path the resolver accepts, means
            // no swap applies.
            string? key = MaterialSwapResolver.Normalize(mesh.MaterialPath);
            if (key == null || !swaps.ContainsKey(key))
                return null;
            // The cache is keyed by the normalized material path together with its replacement, so
            // references swapping the same path to different materials resolve separately. A
            // failed resolve is stored as an empty string, so it is not retried and comes back as
            // null.
            string result = _swapDiffuseCache.GetOrAdd(key + "\n" + swaps[key], _ =>
                MaterialSwapResolver.ResolveDiffuse(
                    mesh.MaterialPath, swaps,
                    LoadAssetLocked, AddPlanNote) ?? "");
            return result.Length > 0 ? result : null;
        }

        /// <summary>
        /// Passed to the resolver as its loader, so material reads share _archiveLock with every
        /// other asset read.
        /// </summary>
        private byte[]? LoadAssetLocked(string path)
        {
            lock (_archiveLock)
            {
                return LoadAssetBytes(path);
            }
        }

        /// <summary>
        /// Returns null with a 0×0 size when bytes are missing, empty or undecodable. Every
        /// exception inside the try becomes null, including the cancellation check there.
        /// </summary>
        private byte[]? DecodeTextureRgba(string path, CancellationToken token, out int width, out int height)
        {
            width = height = 0;

            NifDdsImage? image;
            try
            {
                byte[]? bytes;
                lock (_archiveLock)
                {
                    bytes = LoadAssetBytes(path);
                }
                token.ThrowIfCancellationRequested();
                image = bytes == null || bytes.Length == 0 ? null : NifDdsImage.Decode(bytes);
            }
            catch
            {
                image = null;
            }
            if (image == null)
                return null;

            width = image.Width;
            height = image.Height;

            // Renderer3D.SetMeshTexture consumes straight RGBA; NifDdsImage
            // decodes to BGRA channel order, so swap R/B before upload.
            byte[] bgra = image.Bgra;
            byte[] rgba = new byte[bgra.Length];
            // Steps one pixel (4 bytes) at a time: B=10, G=20, R=30, A=255 becomes 30, 20, 10,
            // 255. Trailing bytes beyond a multiple of 4 stay zero.
            for (int i = 0; i + 3 < bgra.Length; i += 4)
            {
                rgba[i]     = bgra[i + 2];
                rgba[i + 1] = bgra[i + 1];
                rgba[i + 2] = bgra[i];
                rgba[i + 3] = bgra[i + 3];
            }
            return rgba;
        }

        /// <summary>
        /// The Lazy is created under the lock, but its Value is read outside it, so a slow parse
        /// blocks only threads wanting the same path. Failed loads are cached as null and not
        /// retried; blank paths return null without caching.
        /// </summary>
        private NifFile? GetOrLoadNif(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // One Lazy per path: concurrent references to the same model
            // share a single load/parse instead of racing.
            Lazy<NifFile?> entry;
            lock (_nifCacheLock)
            {
                if (!_nifCache.TryGetValue(path, out entry!))
                {
                    entry = new Lazy<NifFile?>(() => LoadNif(path),
                        LazyThreadSafetyMode.ExecutionAndPublication);
                    _nifCache[path] = entry;
                }
            }
            return entry.Value;
        }

        /// <summary>
        /// Missing bytes and parse errors each become a plan note, deduplicated by AddPlanNote, and
        /// the method returns null.
        /// </summary>
        private NifFile? LoadNif(string path)
        {
            try
            {
                byte[]? bytes;
                lock (_archiveLock)
                {
                    bytes = LoadAssetBytes(path);
                }
                if (bytes == null || bytes.Length == 0)
                {
                    AddPlanNote("Model not found: " + path);
                    return null;
                }
                return NifFile.Parse(bytes);
            }
            catch (Exception ex)
            {
                AddPlanNote("Model load error (" + path + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Callers hold _archiveLock around this. The asset index is only built when an archive
        /// importer was supplied.
        /// </summary>
        private byte[]? LoadAssetBytes(string path)
        {
            var index = _ba2 == null ? null : _assetIndex.Value;
            return NifAssetLoader.Load(path, _dataDirectory, _ba2, index);
        }

        /// <summary>
        /// Deduplicates by exact text with a linear Contains under _notesLock.
        /// </summary>
        private void AddPlanNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note))
                return;
            lock (_notesLock)
            {
                if (!_plan.Notes.Contains(note))
                    _plan.Notes.Add(note);
            }
        }

        /// <summary>
        /// With a COC marker, the order is: the marker first, then squared distance from it, then
        /// references with models before those without, then actors, then form id. Without one, it
        /// is actors, then references with models, then form id. For bools, descending puts true
        /// first and ascending puts false first.
        /// </summary>
        private static IEnumerable<CellVisualObject> PrioritizeObjectsForPreview(IReadOnlyList<CellVisualObject> objects)
        {
            var coc = objects.FirstOrDefault(IsCocMarker);
            if (coc == null)
            {
                return objects
                    .OrderByDescending(o => o.IsActorReference)
                    .ThenBy(o => o.ModelPaths.Count == 0)
                    .ThenBy(o => o.ReferenceFormId);
            }

            return objects
                .OrderByDescending(o => o.IsCocMarker)
                .ThenBy(o => Vector3.DistanceSquared(o.Position, coc.Position))
                .ThenBy(o => o.ModelPaths.Count == 0)
                .ThenByDescending(o => o.IsActorReference)
                .ThenBy(o => o.ReferenceFormId);
        }

        /// <summary>
        /// A null data directory reaches LoadMatchingNavmesh and yields an empty list. Found
        /// triangles are appended to the plan, so later toggles only rebuild the overlay.
        /// </summary>
        private async Task LoadNavmeshAsync()
        {
            var token = _loadCancel.Token;
            _navmeshLoadStarted = true;
            RaiseStatus("Loading matching NAVM for navmesh layer...", null);
            try
            {
                var triangles = await Task.Run(() => LoadMatchingNavmesh(_dataDirectory!, token), token);
                if (_closed || token.IsCancellationRequested)
                    return;
                _plan.Navmesh.AddRange(triangles);
                RebuildOverlay();
                RaiseStatus(triangles.Count == 0 ? "No matching NAVM triangles found." : $"Loaded {triangles.Count:N0} NAVM triangles.", BuildSummary());
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!_closed && !token.IsCancellationRequested)
                    RaiseStatus(null, BuildSummary() + "\r\n\r\nNAVM load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every discovered plugin in order and keeps the NAVM records that match this cell;
        /// matches from several plugins are all appended. The cache budget is at least 64 MB: a 32
        /// MB setting becomes 67,108,864 bytes.
        /// </summary>
        private List<CellVisualNavTriangle> LoadMatchingNavmesh(string dataDirectory, CancellationToken token)
        {
            var result = new List<CellVisualNavTriangle>();
            if (string.IsNullOrEmpty(dataDirectory) || !Directory.Exists(dataDirectory))
                return result;

            var plugins = EsmLoadOrder.Discover(dataDirectory);
            long budget = Math.Max(64, Settings.Instance.ESMCacheBudgetMB) * 1024L * 1024L;
            var cache = new EsmCache(budget);

            foreach (var plugin in plugins)
            {
                token.ThrowIfCancellationRequested();
                var (_, nodes) = cache.GetOrLoad(plugin.Path);
                foreach (var node in EnumerateRecords(nodes))
                {
                    token.ThrowIfCancellationRequested();
                    if (node.Tag != "NAVM")
                        continue;
                    if (!CellVisualNavmeshReader.MatchesCell(node, _plan))
                        continue;

                    var triangles = CellVisualNavmeshReader.ReadTriangles(node);
                    if (triangles.Count > 0)
                        result.AddRange(triangles);
                }
                // Cleared after each plugin so only one plugin's nodes are held at a time.
                cache.Clear();
            }
            return result;
        }

        /// <summary>
        /// Depth-first. It yields every non-group node and descends into the children of any node,
        /// group or record.
        /// </summary>
        private static IEnumerable<EsmNode> EnumerateRecords(IReadOnlyList<EsmNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (!node.IsGroup)
                    yield return node;
                if (node.Children.Count > 0)
                {
                    foreach (var child in EnumerateRecords(node.Children))
                        yield return child;
                }
            }
        }

        /// <summary>
        /// Square pyramid built in world coordinates with a 72×72 base at the reference Z and an
        /// apex 128 above it. It has four side faces and two base triangles, and empty UVs so it is
        /// never textured. Position (100,200,0) gives base corners (64,164,0) to (136,236,0) and
        /// apex (100,200,128).
        /// </summary>
        private static NifMeshInfo CreateActorMarkerMesh(CellVisualObject obj)
        {
            System.Numerics.Vector3 origin = obj.Position;
            float half = 36f;
            var mesh = new NifMeshInfo
            {
                ShapeName = $"{obj.ReferenceFormId:X8}:ACHR marker",
                ShapeType = "ACHR",
                DecodeStatus = "generated ACHR placement marker",
                Vertices = new List<NifVector3>
                {
                    new NifVector3(origin.X - half, origin.Y - half, origin.Z),
                    new NifVector3(origin.X + half, origin.Y - half, origin.Z),
                    new NifVector3(origin.X + half, origin.Y + half, origin.Z),
                    new NifVector3(origin.X - half, origin.Y + half, origin.Z),
                    new NifVector3(origin.X, origin.Y, origin.Z + 128f)
                },
                Triangles = new List<NifTriangle>
                {
                    new NifTriangle(0, 1, 4),
                    new NifTriangle(1, 2, 4),
                    new NifTriangle(2, 3, 4),
                    new NifTriangle(3, 0, 4),
                    new NifTriangle(0, 2, 1),
                    new NifTriangle(0, 3, 2)
                },
                UVs = new List<NifVector2>()
            };
            return mesh;
        }

        // A reference's rigid parts share its model's skeleton: bind each part
        // back to the bones authored in the model's own NIFs, then skin by that
        // shared skeleton. This stops assembled equipment from drifting around
        // on the actor.
        private NifSkeleton? BuildActorSkeleton(CellVisualObject obj)
        {
            // Merge the skeletons of ALL of the model's parts: a part's
            // palette indexes the model's shared bone list, and a single
            // part's skeleton misses bones it references.
            NifSkeleton? merged = null;
            // Parts that fail to load or carry no bones are skipped. The first part with bones
            // creates the merged skeleton, which is a new object on every call.
            foreach (var modelPath in obj.ModelPaths)
            {
                var part = GetOrLoadPartSkeleton(modelPath);
                if (part == null || part.BoneCount == 0)
                    continue;
                (merged ??= new NifSkeleton()).MergeFrom(part);
            }
            if (merged == null || merged.BoneCount <= 0)
                return null;
            return merged;
        }

        /// <summary>
        /// Missing or failing files are cached as null so they are not read again. The check and
        /// the store are separate lock sections, so two threads may load the same path. These bytes
        /// are read separately from GetOrLoadNif's read of the same file.
        /// </summary>
        private NifSkeleton? GetOrLoadPartSkeleton(string path)
        {
            lock (_skinLock)
            {
                if (_skeletons.TryGetValue(path, out var cached))
                    return cached;
            }
            NifSkeleton? skel = null;
            try
            {
                byte[]? bytes;
                lock (_archiveLock)
                {
                    bytes = LoadAssetBytes(path);
                }
                if (bytes != null && bytes.Length > 0)
                    skel = NifSkeleton.Load(bytes);
            }
            catch
            {
                skel = null;
            }
            lock (_skinLock)
            {
                _skeletons[path] = skel;
            }
            return skel;
        }

        // Actor-only (see callers): the low point of the SKINNED geometry
        // itself -- a bounds-corner estimate miscounts broad art that stands
        // proud of the body.
        private float ComputeSkinnedGroundOffset(CellVisualObject obj, NifSkeleton skeleton)
        {
            // MaxValue marks "nothing seen". The offset is the negated minimum Z of the skinned
            // vertices, taken before the reference rotation and scale: a minimum of −3.5 gives
            // 3.5.
            float lowest = float.MaxValue;
            foreach (var modelPath in obj.ModelPaths)
            {
                var model = GetOrLoadNif(modelPath);
                if (model == null)
                    continue;
                foreach (var mesh in model.Meshes)
                {
                    if (mesh.IsEffectShader)
                        continue;
                    var skinned = GetSkinnedMesh(mesh, skeleton);
                    if (skinned == null)
                        continue;
                    foreach (var v in skinned.Vertices)
                        if (v.Z < lowest) lowest = v.Z;
                }
            }
            return lowest == float.MaxValue ? 0f : -lowest;
        }

        /// <summary>
        /// The result, including null, is cached per mesh and skeleton object.
        /// ComputeSkinnedGroundOffset and the upload loop pass the same skeleton for one reference,
        /// so the second lookup hits the cache.
        /// </summary>
        private NifMeshInfo? GetSkinnedMesh(NifMeshInfo mesh, NifSkeleton skeleton)
        {
            if (mesh == null || !mesh.HasSkin)
                return null;
            var key = (mesh, skeleton);
            lock (_skinLock)
            {
                if (_skinnedMeshes.TryGetValue(key, out var cached))
                    return cached;
            }
            // A result exists only when at least one vertex was bound; UVs, triangles and texture
            // paths are shared with the source mesh.
            var vertices = NifSkinning.SkinToSkeleton(mesh, skeleton, out int bound, out _);
            NifMeshInfo? result = null;
            if (vertices != null && bound > 0)
            {
                result = new NifMeshInfo
                {
                    ShapeName = mesh.ShapeName,
                    ShapeType = mesh.ShapeType,
                    Vertices = vertices,
                    UVs = mesh.UVs,
                    Triangles = mesh.Triangles,
                    DiffuseTexturePath = mesh.DiffuseTexturePath,
                    PaletteTexturePath = mesh.PaletteTexturePath,
                    IsEffectShader = mesh.IsEffectShader,
                    // Skin space is model space; the shape's own scale is
                    // already applied.
                    ShapeScale = 1f
                };
            }
            lock (_skinLock)
            {
                _skinnedMeshes[key] = result;
            }
            return result;
        }

        /// <summary>
        /// Empty assemblies get the placement marker. Otherwise the lowest assembled vertex Z sets
        /// the ground offset, the same rule used for actors, and every mesh draws at the shifted
        /// position while dragging uses the reference position.
        /// </summary>
        private void UploadRobotActor(CellVisualObject obj, int dragObj, CancellationToken token)
        {
            var meshes = GetRobotMeshes(obj);
            if (meshes.Count == 0)
            {
                var marker = CreateActorMarkerMesh(obj);
                ReserveAndUploadMesh(marker, Matrix4x4.Identity, null);
                return;
            }

            float lowest = float.MaxValue;
            foreach (var robotMesh in meshes)
            {
                foreach (var vertex in robotMesh.Mesh.Vertices)
                    if (vertex.Z < lowest) lowest = vertex.Z;
            }
            var position = obj.Position;
            if (lowest != float.MaxValue)
                position.Z += -lowest;

            if (dragObj != 0)
            {
                Renderer3D.RegisterDraggable(
                    dragObj,
                    obj.Position,
                    96f * Math.Max(1f, obj.Scale));
            }

            foreach (var robotMesh in meshes)
            {
                token.ThrowIfCancellationRequested();
                var matrix = NifGeometryExtractor.WorldMatrix(
                    robotMesh.Mesh, position, obj.Rotation * Deg2Rad, obj.Scale);
                if (ReserveAndUploadMesh(robotMesh.Mesh, matrix, robotMesh.Diffuse, dragObj))
                    PrimeMeshTexture(robotMesh.Mesh, robotMesh.Diffuse, token);
            }
        }

        /// <summary>
        /// Held across the build, so each base form id is assembled once even when several workers
        /// reach it together.
        /// </summary>
        private List<RobotMesh> GetRobotMeshes(CellVisualObject obj)
        {
            lock (_robotLock)
            {
                if (_robotMeshCache.TryGetValue(obj.BaseFormId, out var cached))
                    return cached;
                var meshes = BuildRobotMeshes(obj);
                _robotMeshCache[obj.BaseFormId] = meshes;
                return meshes;
            }
        }

        /// <summary>
        /// Wraps the reference's model paths and swaps into an NpcVisualPlan and lets
        /// NpcPreviewDriver assemble the parts. Each part is copied with ShapeScale 1 and the
        /// assembled diffuse. An exception becomes a plan note, and the parts added before it are
        /// returned.
        /// </summary>
        private List<RobotMesh> BuildRobotMeshes(CellVisualObject obj)
        {
            var result = new List<RobotMesh>();
            try
            {
                var plan = new NpcVisualPlan
                {
                    RaceSkeletonPath = obj.RaceSkeletonPath
                };
                foreach (var p in obj.ModelPaths)
                    plan.Models.Add(new NpcVisualModelCandidate { Part = "Object mod part", Path = p });
                plan.MaterialSubstitutions.AddRange(obj.MaterialSubstitutions);
                var literalAssembly = new NpcPreviewDriver(plan, _dataDirectory, _ba2, _assetIndex.Value);
                foreach (var (part, diffuse) in literalAssembly.GetAssembledMeshes())
                {
                    result.Add(new RobotMesh
                    {
                        Mesh = new NifMeshInfo
                        {
                            ShapeName = part.ShapeName,
                            ShapeType = part.ShapeType,
                            Vertices = part.Vertices,
                            UVs = part.UVs,
                            Triangles = part.Triangles,
                            DiffuseTexturePath = diffuse,
                            IsEffectShader = part.IsEffectShader,
                            ShapeScale = 1f
                        },
                        Diffuse = diffuse
                    });
                }
            }
            catch (Exception ex)
            {
                AddPlanNote($"Robot assembly failed for 0x{obj.BaseFormId:X8}: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Shape-local and reference matrices are applied with zero translation, so the result does
        /// not depend on position. Empty meshes are skipped. A lowest transformed Z of −40 gives
        /// +40.
        /// </summary>
        private float ComputeActorGroundOffset(CellVisualObject obj)
        {
            var refMatrix = NifGeometryExtractor.ReferenceMatrix(
                Vector3.Zero, obj.Rotation * Deg2Rad, obj.Scale);
            float lowest = float.MaxValue;
            foreach (var modelPath in obj.ModelPaths)
            {
                var model = GetOrLoadNif(modelPath);
                if (model == null)
                    continue;
                foreach (var mesh in model.Meshes)
                {
                    if (mesh.IsEffectShader || mesh.Vertices.Count == 0)
                        continue;
                    var matrix = NifGeometryExtractor.ShapeLocalMatrix(mesh) * refMatrix;
                    foreach (var v in mesh.Vertices)
                    {
                        float z = Vector3.Transform(new Vector3(v.X, v.Y, v.Z), matrix).Z;
                        if (z < lowest) lowest = z;
                    }
                }
            }
            return lowest == float.MaxValue ? 0f : -lowest;
        }

        /// <summary>
        /// Non-actors use the raw reference position with no ground offset.
        /// </summary>
        private static Matrix4x4 TransformMatrix(CellVisualObject obj, NifMeshInfo mesh)
        {
            return NifGeometryExtractor.WorldMatrix(
                mesh, obj.Position, obj.Rotation * Deg2Rad, obj.Scale);
        }

        private bool IsLoadCanceled => _loadCancel.IsCancellationRequested;

        /// <summary>
        /// Called from background tasks as well as from caller threads, so subscribers may run on
        /// any thread.
        /// </summary>
        private void RaiseStatus(string? status, string? summary)
        {
            try
            {
                StatusChanged?.Invoke(status, summary);
            }
            catch
            {
                // Keep the renderer thread alive even if a UI hook throws.
            }
        }

        /// <summary>
        /// _closed is set first so the timer callback and workers stop early. Calling Close again
        /// finds no timer, skips the already-requested cancel and only resets the renderer again.
        /// </summary>
        public void Close()
        {
            _closed = true;
            _overlayTimer?.Dispose();
            _overlayTimer = null;
            if (!_loadCancel.IsCancellationRequested)
                _loadCancel.Cancel();
            Renderer3D.ResetStatic();
        }

        /// <summary>
        /// Closes before disposing the token, so cancellation is signalled while the token is still
        /// usable.
        /// </summary>
        public void Dispose()
        {
            Close();
            _loadCancel.Dispose();
        }

        /// <summary>
        /// Diffuse holds the same value as Mesh.DiffuseTexturePath and is used as the upload
        /// texture key.
        /// </summary>
        private sealed class RobotMesh
        {
            public NifMeshInfo Mesh = null!;
            public string? Diffuse;
        }
    }
}
