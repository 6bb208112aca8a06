/*
 * Exposes the visual-preview operations to the web UI and returns JSON-shaped anonymous objects,
 * or an object with an Error message in place of an exception for expected failures. A CELL
 * preview is built into a visual plan on a worker thread and handed to a single static cell
 * driver. The driver is guarded by DriverLock, and the later cell calls (camera, navmesh, markers,
 * summary, live placement, close) act on whichever driver is current. Placement moves, picks and
 * docking go through static Renderer3D state that the UI polls. NPC, NIF/DDS and VMAD calls
 * resolve a record node, load assets from the data directory or BA2 archives, and report per-item
 * status rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Server76.Launcher.Classes.Preview;
using Server76.Launcher.Classes.Rendering;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge;

/// <summary>
/// JSON bridge for the visual previews: the CELL 3D preview window with live object
/// placement, the NPC visual preview, NIF/DDS visuals of a record, and VMAD script
/// reconstruction.
/// </summary>
public class PreviewApi : IBridgeApi, IBridgeApiLifecycle
{
    /// <summary>
    /// Serialises the replacement and disposal of the cell driver with the calls that read it.
    /// Because it is static, every PreviewApi instance shares one cell preview.
    /// </summary>
    private static readonly object DriverLock = new();
    /// <summary>
    /// Process-wide current cell preview. Opening another cell disposes this one before installing
    /// the new one.
    /// </summary>
    private static CellPreviewDriver? _cellDriver;
    /// <summary>
    /// Most recently opened NPC driver. NpcNifDetails reads it and CloseNpc drops it.
    /// </summary>
    private static NpcPreviewDriver? _npcDriver;
    // Synthetic placed-object RefIds start in the 0xFF high-byte range.
    private static uint _nextSyntheticRefId = 0xFF000000;

    /// <summary>
    /// Prefix string this API reports to the bridge host.
    /// </summary>
    public string Prefix => "preview";

    /// <summary>
    /// Set by OnHostReady. Until then, progress and status pushes are skipped by the
    /// null-conditional calls.
    /// </summary>
    private BridgeHost? _host;

    public void OnHostReady(BridgeHost host) => _host = host;
    /// <summary>
    /// Disposes and clears the open cell driver under the lock when the host window closes.
    /// </summary>
    public void OnWindowClosing()
    {
        lock (DriverLock) { _cellDriver?.Dispose(); _cellDriver = null; }
    }


    // Cap the object records sent to the browser; huge interior cells can expand to
    // thousands of persistent/temporary refs and freeze the WebView when they are all
    // serialized into one response.
    private static int MaxListedObjects => 2500;

    /// <summary>
    /// Validates the selected node, builds the cell plan off the calling thread while streaming
    /// progress, then opens a driver with no camera override or overlay.
    /// </summary>
    public async Task<object> OpenCell(int nodeId)
    {
        var esm = EsmBrowserApi.Instance;
        // A missing browser, an unknown node id or a tag other than CELL each yield an error
        // object rather than an exception.
        if (esm == null || !esm.TryGetRecordNode(nodeId, out var node) || !string.Equals(node.Tag, "CELL", StringComparison.Ordinal))
            return new { Error = "Select a CELL record first." };

        // Copied into locals so the background lambda captures plain values.
        uint cellFormId = node.FormId;
        string dataDirectory = esm.DataDirectory;

        CellVisualPlan plan;
        try
        {
            // Progress<T> posts each report to the synchronization context captured here, if there
            // is one, before it is pushed as a preview.cellProgress event.
            var progress = new Progress<(int Percent, string Message)>(p =>
                _host?.Push("preview.cellProgress", new { Percent = p.Percent, Message = p.Message }));
            // The plan build runs on the thread pool so the caller is not blocked. The progress
            // object is passed through its IProgress interface.
            plan = await Task.Run(() => CellVisualPlanBuilder.Build(
                cellFormId, dataDirectory,
                (IProgress<(int Percent, string Message)>)progress));
            // Opening the driver is inside the try, so its failures get the same logged error
            // reply as a failed build.
            return OpenCellDriver(plan, dataDirectory, esm.Ba2, null, null, null);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while only its Message reaches the UI.
            Logging.Write(LogLevel.Error, "ESM browser: CELL visual plan failed: {0}", ex);
            return new { Error = "Could not build CELL visual plan: " + ex.Message };
        }
    }

    /// <summary>Opens a new cell preview driver (replacing any previous one), optionally
    /// positions the camera and supplies an overlay scene, streams status changes to the
    /// web UI and returns the cell-preview panel model.</summary>
    internal object OpenCellDriver(CellVisualPlan plan, string dataDirectory, BA2Importer? ba2,
        Vector3? cameraPos, Vector3? cameraRot, Func<Scene3D?>? overlayProvider)
    {
        CellPreviewDriver driver;
        // Disposal of the old driver and installation of the new one happen together under the
        // lock, so readers see either the previous driver or the new one.
        lock (DriverLock)
        {
            _cellDriver?.Dispose();
            driver = new CellPreviewDriver(plan, dataDirectory, ba2);
            _cellDriver = driver;
        }

        // When a position is given without a rotation, the rotation defaults to zero.
        if (cameraPos.HasValue)
            driver.SetInitialCamera(cameraPos.Value, cameraRot ?? Vector3.Zero);
        if (overlayProvider != null)
            driver.SetOverlayProvider(overlayProvider);

        // Subscribed before Open() so any status raised while opening is forwarded as
        // preview.cellStatus.
        driver.StatusChanged += (status, summary) =>
            _host?.Push("preview.cellStatus", new { Status = status, Summary = summary });

        driver.Open();
        return BuildCellPanel(plan, driver);
    }

    /// <summary>
    /// Builds the panel model with one row per plan object, capped at MaxListedObjects. IDs are
    /// formatted as eight hex digits, for example 0x0001A2B3.
    /// </summary>
    private static object BuildCellPanel(CellVisualPlan plan, CellPreviewDriver driver)
    {
        // Position uses the "0.#" format, so 12.34 becomes "12.3" and 5.0 becomes "5". Path joins
        // at most the first three model paths, and a BaseFormId of 0 shows as <unresolved>.
        var objectRows = plan.Objects
            .Take(MaxListedObjects)
            .Select(obj => (object)new
            {
                Ref = $"0x{obj.ReferenceFormId:X8}",
                Type = obj.ReferenceSignature ?? "????",
                Base = obj.BaseFormId != 0 ? $"{obj.BaseSignature ?? "????"} 0x{obj.BaseFormId:X8}" : "<unresolved>",
                Models = obj.ModelPaths.Count,
                Position = $"{obj.Position.X:0.#}, {obj.Position.Y:0.#}, {obj.Position.Z:0.#}",
                Path = obj.ModelPaths.Count == 0 ? "" : string.Join("; ", obj.ModelPaths.Take(3))
            })
            .ToList();

        // Adds a trailer row with the same shape as the other rows so the table still renders. For
        // example, 3000 objects give 2500 rows plus "... 500 more".
        if (plan.Objects.Count > MaxListedObjects)
        {
            objectRows.Add(new
            {
                Ref = $"... {plan.Objects.Count - MaxListedObjects:N0} more",
                Type = "",
                Base = "not listed for UI speed",
                Models = 0,
                Position = "",
                Path = ""
            });
        }

        // ObjectCount and ModelPathCount come from the full plan, not the capped row list.
        return new
        {
            Title = $"Cell Visual - 0x{plan.CellFormId:X8}",
            Summary = driver.BuildSummary() + "\r\n\r\nLoading render assets...",
            Status = "3D view opens in a separate window. Preloading nearby geometry...",
            HasCocMarker = driver.HasCocMarker,
            Objects = objectRows,
            ObjectCount = plan.Objects.Count,
            ModelPathCount = plan.Objects.Sum(o => o.ModelPaths.Count)
        };
    }

    public object CellCocCamera()
    {
        // The camera move runs inside the lock so the driver cannot be disposed by a concurrent
        // close while it is in use. automatic: false marks the move as a user request.
        lock (DriverLock)
        {
            if (_cellDriver == null)
                return new { Error = "No cell preview is open." };
            return new { Message = _cellDriver.MoveCameraToCocMarker(automatic: false) };
        }
    }

    public async Task<object> CellToggleNavmesh()
    {
        CellPreviewDriver driver;
        // The driver is copied out under the lock and awaited afterwards, because C# does not
        // allow await inside a lock statement.
        lock (DriverLock)
        {
            if (_cellDriver == null)
                return new { Error = "No cell preview is open." };
            driver = _cellDriver;
        }

        return new { Visible = await driver.ToggleNavmeshAsync() };
    }

    /// <summary>Live-adds a placed object to the open cell preview: resolves the base form
    /// for geometry, places it in the scene, and returns its synthetic RefId (0 when no
    /// cell preview is open).</summary>
    internal static uint TryLiveAddObject(uint baseFormId, Vector3 position, Vector3 rotationDegrees, float scale)
    {
        // Snapshot of the current driver. With no open preview, the method returns 0 and nothing
        // is created.
        CellPreviewDriver? driver;
        lock (DriverLock) driver = _cellDriver;
        if (driver == null) return 0u;

        var esm = EsmBrowserApi.Instance;
        // If the browser is null, baseForm is null too, and the object is added without geometry
        // resolution.
        var baseForm = esm?.LookupForm(baseFormId);
        // Interlocked.Increment returns the incremented value, so the first synthetic id is
        // 0xFF000001. Concurrent callers each get a distinct id.
        uint refId = System.Threading.Interlocked.Increment(ref _nextSyntheticRefId);
        // A scale of zero or below is replaced by 1.
        var obj = new CellVisualObject
        {
            ReferenceFormId = refId,
            ReferenceSignature = "REFR",
            BaseFormId = baseFormId,
            BaseSignature = baseForm?.Signature,
            Position = position,
            Rotation = rotationDegrees,
            Scale = scale <= 0f ? 1f : scale
        };
        // Resolve base-form geometry so the placed object is rendered.
        if (baseForm != null)
        {
            // The base object is applied before swaps are resolved. The esm! assertion holds here
            // because a non-null baseForm could only come from a non-null esm.
            CellVisualResolver.ApplyBaseObject(obj, baseForm);
            CellVisualResolver.ResolveObjectSwaps(obj, id => esm!.LookupForm(id));
        }
        driver.AddObject(obj);
        // The caller keeps this id to match later moves reported by CellPollMove.
        return refId;
    }

    /// <summary>Drains a pending placement move from the shared 3D window. Returns
    /// {Moved:false} when nothing is pending.</summary>
    public object CellPollMove()
    {
        // TryGetMove hands over a pending move once. Casting the int id to uint restores synthetic
        // ids, so 0xFF000001 comes back as such instead of as a negative number.
        if (!Renderer3D.TryGetMove(out int refId, out var pos, out var rot))
            return new { Moved = false };
        return new
        {
            Moved = true,
            RefId = (uint)refId,
            X = pos.X,
            Y = pos.Y,
            Z = pos.Z,
            RotX = rot.X,
            RotY = rot.Y,
            RotZ = rot.Z
        };
    }

    /// <summary>Enables/disables the shared window's click-to-pick placement mode.</summary>
    public object CellSetPickMode(bool on)
    {
        // The reply echoes the requested value rather than reading the mode back.
        Renderer3D.SetPickMode(on);
        return new { On = on };
    }

    /// <summary>Docks (or undocks, when <paramref name="dock"/> is false) the shared 3D
    /// window into the launcher window at the given bounds.</summary>
    public object DockCellWindow(int x, int y, int w, int h, bool dock = true)
    {
        // Zero when the host, its window or the handle is absent.
        nint parent = BridgeHost.Instance?.Window?.WindowHandle ?? nint.Zero;
        // Only docking needs a parent handle, so undocking still proceeds with a zero handle.
        if (dock && parent == nint.Zero)
            return new { Docked = false, Error = "No launcher window handle." };
        // The reply reports the requested dock state, not a confirmed result.
        Renderer3D.RequestDock(parent, x, y, w, h, dock);
        return new { Docked = dock };
    }

    /// <summary>True once if the user closed the shared 3D window via its own title bar,
    /// so the web UI can untoggle its 3D button.</summary>
    public object CellRenderClosed() => new { Closed = Renderer3D.TryConsumeUserClosed() };

    /// <summary>Current placement pick-mode state, so the web UI can show it as a mode.</summary>
    public object CellPickModeState() => new { On = Renderer3D.PickMode };

    /// <summary>A pending pick position since the last poll, consumed once.</summary>
    public object CellPollPick()
    {
        // A pick is consumed by this call, so a second poll without a new click returns Picked =
        // false.
        if (!Renderer3D.TryGetPick(out var pos))
            return new { Picked = false };
        return new { Picked = true, X = pos.X, Y = pos.Y, Z = pos.Z };
    }

    public object CellToggleMarkers()
    {
        lock (DriverLock)
        {
            if (_cellDriver == null)
                return new { Error = "No cell preview is open." };
            // Returns the marker visibility after the toggle.
            return new { Visible = _cellDriver.ToggleMarkers() };
        }
    }

    public object CellSummary()
    {
        lock (DriverLock)
        {
            if (_cellDriver == null)
                return new { Error = "No cell preview is open." };
            return new { Summary = _cellDriver.BuildSummary() };
        }
    }

    public void CellClose()
    {
        // Performs the same teardown as OnWindowClosing.
        lock (DriverLock) { _cellDriver?.Dispose(); _cellDriver = null; }
    }

    public object OpenNpc(int nodeId)
    {
        // Local helper that gives the editor ID, or "-" when the form or its editor ID is null.
        static string Nm(TESForm? f) => f?.EditorId ?? "-";
        var esm = EsmBrowserApi.Instance;
        // Accepts only nodes tagged NPC_.
        if (esm == null || !esm.TryGetRecordNode(nodeId, out var node) || !string.Equals(node.Tag, "NPC_", StringComparison.Ordinal))
            return new { Error = "Select an NPC_ record first." };

        try
        {
            // The resolver is given LookupForm so it can follow the record's form references, such
            // as template, race, skin and outfit.
            var plan = new NpcVisualResolver(esm.LookupForm).Resolve(TESForm.Wrap(node));
            var npcDriver = new NpcPreviewDriver(plan, esm.DataDirectory, esm.Ba2);
            // Replaces the previously kept NPC driver reference.
            _npcDriver = npcDriver;
            var healthWebModel = npcDriver.BuildWebModel();
            // Diagnostic line covering the resolved template, race, skin, outfit and counts. At
            // most 24 notes are appended.
            var resolveDiag = $"::PLAN:: tmpl={Nm(plan.Template)}({plan.TemplateFormId?.ToString("X8") ?? "-"}) " +
                              $"race={Nm(plan.Race)} skin={Nm(plan.Skin)} outfit={Nm(plan.DefaultOutfit)} " +
                              $"outfitItems={plan.OutfitItems.Count} armorAddons={plan.ArmorAddons.Count} models={plan.Models.Count}" +
                              (plan.Notes.Count > 0 ? " ::NOTES:: " + string.Join(" | ", plan.Notes.Take(24)) : "");
            // A null LastRobotReport concatenates as empty, so the report then begins with a
            // space.
            var robotReport = npcDriver.LastRobotReport + " " + resolveDiag;
            return new
            {
                Model = healthWebModel,
                RobotReport = robotReport,
                Status = $"Resolved NPC visual plan for 0x{node.FormId:X8}: {plan.Models.Count} model path(s)." +
                    (npcDriver.LastRobotReport != null ? " · " + npcDriver.LastRobotReport : "")
            };
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "ESM browser: NPC visual plan failed: {0}", ex);
            return new { Error = "Could not build NPC visual plan: " + ex.Message };
        }
    }

    /// <summary>Diagnostic: sets the robot part assembler's transform/wiring convention
    /// from the UI. Separate flags so each can be flipped independently:
    /// <c>quatXyzw</c>: true = Rot stored XYZW in file order; false = WXYZ.
    /// <c>applyBoneWorld</c>: compose the NiNode bone's full chain.
    /// <c>ownerOuter</c>: place the owner part at its transform and chain children inside it.
    /// <c>alignChildConnector</c>: align each child part to its connector.</summary>
    public object SetRobotConvention(bool quatXyzw, bool applyBoneWorld, bool ownerOuter, bool alignChildConnector = true)
    {
        // Replaces the whole static options object at once, so all four flags change together.
        NifRobotAssembler.Convention = new NifRobotAssembler.ConventionOptions
        {
            QuaternionXyzw = quatXyzw,
            ApplyBoneWorld = applyBoneWorld,
            OwnerOuter = ownerOuter,
            AlignChildConnector = alignChildConnector,
        };
        // The reply echoes the four flags that were just applied.
        return new
        {
            Ok = true,
            QuaternionXyzw = quatXyzw,
            ApplyBoneWorld = applyBoneWorld,
            OwnerOuter = ownerOuter,
            AlignChildConnector = alignChildConnector
        };
    }

    /// <summary>Head-mesh choice for the NPC preview: true = the facebones head.</summary>
    public object SetHeadMesh(bool useFacebones)
    {
        // Process-wide static setting. Nothing here rebuilds the open NPC preview.
        NpcVisualResolver.UseFacebonesHead = useFacebones;
        return new { Ok = true, UseFacebones = useFacebones };
    }

    public object GetHeadMesh() => new { UseFacebones = NpcVisualResolver.UseFacebonesHead };


    public object GetRobotConvention() => new
    {
        QuaternionXyzw = NifRobotAssembler.Convention.QuaternionXyzw,
        ApplyBoneWorld = NifRobotAssembler.Convention.ApplyBoneWorld,
        OwnerOuter = NifRobotAssembler.Convention.OwnerOuter,
        AlignChildConnector = NifRobotAssembler.Convention.AlignChildConnector,
    };

    public object NpcNifDetails(string path)
    {
        // Returns an error when no NPC driver is held or when it returns null for the path.
        return _npcDriver?.BuildNifDetails(path) ?? new { Error = "Model not loaded." };
    }

    public void CloseNpc()
    {
        // After this, NpcNifDetails reports "Model not loaded."
        _npcDriver = null;
    }

    /// <summary>
    /// Loads every visual path the record exposes and returns one row per candidate with its
    /// meshes, textures or image, plus a loaded-count summary.
    /// </summary>
    public object OpenNifVisual(int nodeId)
    {
        var esm = EsmBrowserApi.Instance;
        if (esm == null || !esm.TryGetRecordNode(nodeId, out var node))
            return new { Error = "Select a record with a NIF model path first." };

        try
        {
            var candidates = esm.BuildNifCandidates(node);
            if (candidates.Count == 0)
                return new { Error = $"{node.Tag} 0x{node.FormId:X8} does not expose a NIF model, DDS image, or indexed visual reference." };

            var dataDir = esm.DataDirectory;
            var ba2 = esm.Ba2;
            // The asset index is built once for the whole call and shared by every candidate and
            // its textures. It is cleared after the loop.
            var index = ba2 != null ? NifAssetIndex.Create(ba2) : null;
            var rows = new List<object>();
            var ok = 0;
            foreach (var candidate in candidates)
            {
                try
                {
                    // An empty or null result counts as not found. The message mentions BA2
                    // loading only when no archive is available yet.
                    var bytes = NifAssetLoader.Load(candidate.Path, dataDir, ba2, index);
                    if (bytes == null || bytes.Length == 0)
                    {
                        rows.Add(NifVisualRow(candidate, null, null,
                            ba2 == null ? "Not found; BA2 may still be loading" : "Not found"));
                        continue;
                    }

                    // DDS candidates are decoded straight to a PNG data URL. An unsupported format
                    // gives a row with a null image and does not count as loaded.
                    if (candidate.Kind == RecordVisualKind.Dds)
                    {
                        var dds = NifDdsImage.Decode(bytes);
                        rows.Add(new
                        {
                            Field = candidate.Field ?? "",
                            Kind = "DDS",
                            Path = candidate.Path ?? "",
                            Status = dds == null ? "DDS format not supported for preview" : $"OK: DDS {dds.Width} x {dds.Height}",
                            Image = dds == null ? null : WebImage.BgraToPngDataUrl(dds.Bgra, dds.Width, dds.Height),
                            Meshes = (List<object>?)null,
                            Textures = (List<object>?)null
                        });
                        if (dds != null) ok++;
                        continue;
                    }
                    // NIF candidates are parsed and flattened into browser meshes and textures.
                    var nif = NifFile.Parse(bytes);
                    var (meshes, textures) = BuildRenderableMeshes(nif, dataDir, ba2, index);
                    rows.Add(NifVisualRow(candidate, meshes, textures, "OK: " + nif.Summary()));
                    ok++;
                }
                catch (Exception ex)
                {
                    // A failure in one candidate becomes an error row, and the loop continues with
                    // the rest.
                    rows.Add(NifVisualRow(candidate, null, null,
                        candidate.Kind == RecordVisualKind.Dds
                            ? "DDS read error: " + ex.Message
                            : "NIF read error: " + ex.Message));
                }
            }
            index?.Clear();

            // For example, 3 NIF and 1 DDS candidates with 3 loaded give a status of "3 / 4
            // model(s) loaded".
            var nifCount = candidates.Count(c => c.Kind != RecordVisualKind.Dds);
            var ddsCount = candidates.Count(c => c.Kind == RecordVisualKind.Dds);
            var recordLabel = $"{node.Tag} 0x{node.FormId:X8}";

            return new
            {
                Title = $"NIF Visual - {recordLabel}",
                Summary =
                    $"{recordLabel}\r\nVisual paths: {candidates.Count}  (NIF {nifCount}, DDS {ddsCount})\r\nLoaded: {ok}\r\n\r\n" +
                    "Select a visual to render it. Double-click a NIF model for full block/shape details.",
                Models = rows,
                Status = $"Opened NIF visual for {recordLabel}: {ok} / {candidates.Count} model(s) loaded."
            };
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "ESM browser: NIF visual failed: {0}", ex);
            return new { Error = "Could not open NIF visual: " + ex.Message };
        }
    }

    /// <summary>
    /// Row shape shared with the DDS branch. Image is always null here, and the meshes and textures
    /// are passed through.
    /// </summary>
    private static object NifVisualRow(
        RecordNifCandidate candidate,
        List<object>? meshes,
        List<object>? textures,
        string status)
        => new
        {
            Field = candidate.Field ?? "",
            Kind = candidate.Kind == RecordVisualKind.Dds ? "DDS" : "NIF",
            Path = candidate.Path ?? "",
            Status = status,
            Image = (string?)null,
            Meshes = meshes,
            Textures = textures
        };

    /// <summary>
    /// Converts each non-empty mesh into flat arrays for the browser and gives textures integer ids
    /// that are shared across meshes.
    /// </summary>
    private static (List<object> Meshes, List<object> Textures) BuildRenderableMeshes(
        NifFile nif,
        string dataDirectory,
        BA2Importer? ba2,
        NifAssetIndex? index)
    {
        var textures = new List<object>();
        // Case-insensitive cache, so "Textures\A.dds" and "textures\a.dds" are loaded once.
        // Failures are cached as -1, so they are not retried.
        var textureIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int ResolveTexture(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return -1;
            if (textureIds.TryGetValue(path, out var cached))
                return cached;

            var id = -1;
            try
            {
                var texBytes = NifAssetLoader.Load(path, dataDirectory, ba2, index);
                var dds = texBytes == null || texBytes.Length == 0 ? null : NifDdsImage.Decode(texBytes);
                if (dds != null)
                {
                    // The id is the texture's index in the textures list that is returned.
                    id = textures.Count;
                    textures.Add(new
                    {
                        Id = id,
                        DataUrl = WebImage.BgraToPngDataUrl(dds.Bgra, dds.Width, dds.Height)
                    });
                }
            }
            catch
            {
                // Any load or decode error leaves the texture id at -1, so the mesh is sent
                // untextured instead of the whole build failing.
                id = -1;
            }

            textureIds[path] = id;
            return id;
        }

        var meshes = new List<object>();
        foreach (var mesh in nif.Meshes)
        {
            // Meshes without vertices are skipped entirely.
            if (mesh.Vertices.Count == 0)
                continue;

            // Vertices are flattened to x,y,z triples and rounded to 2 decimals, so 1.23456
            // becomes 1.23.
            var positions = new float[mesh.Vertices.Count * 3];
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                positions[i * 3] = MathF.Round(mesh.Vertices[i].X, 2);
                positions[i * 3 + 1] = MathF.Round(mesh.Vertices[i].Y, 2);
                positions[i * 3 + 2] = MathF.Round(mesh.Vertices[i].Z, 2);
            }

            var vertexCount = mesh.Vertices.Count;
            var indices = new List<int>(mesh.Triangles.Count * 3);
            foreach (var tri in mesh.Triangles)
            {
                // A triangle is dropped if any index is at or beyond the vertex count. With 100
                // vertices, an index of 100 drops the triangle.
                if (tri.A >= vertexCount || tri.B >= vertexCount || tri.C >= vertexCount)
                    continue;
                indices.Add(tri.A);
                indices.Add(tri.B);
                indices.Add(tri.C);
            }

            float[]? uvs = null;
            // UVs are used only when there is exactly one per vertex. They are rounded to 4
            // decimals.
            if (mesh.HasUVs && mesh.UVs.Count == vertexCount)
            {
                uvs = new float[vertexCount * 2];
                for (var i = 0; i < vertexCount; i++)
                {
                    uvs[i * 2] = MathF.Round(mesh.UVs[i].U, 4);
                    uvs[i * 2 + 1] = MathF.Round(mesh.UVs[i].V, 4);
                }
            }

            // Meshes without usable UVs get no texture lookup and a TextureId of -1.
            var diffuseTextureIndex = uvs != null ? ResolveTexture(mesh.DiffuseTexturePath) : -1;

            meshes.Add(new
            {
                Name = mesh.ShapeName ?? "",
                Vertices = positions,
                Triangles = indices.ToArray(),
                Uvs = uvs,
                TextureId = diffuseTextureIndex
            });
        }

        return (meshes, textures);
    }

    public object NifDetails(int nodeId, string path)
    {
        var esm = EsmBrowserApi.Instance;
        if (esm == null) return new { Error = "ESM browser not initialised." };

        try
        {
            // Loads the model without an asset index.
            var bytes = NifAssetLoader.Load(path, esm.DataDirectory, esm.Ba2);
            if (bytes == null || bytes.Length == 0)
                return new { Error = "Model not found." };

            // A parse failure falls through to the catch and becomes an error message.
            return NifDetailsPayload.Build(path, NifFile.Parse(bytes));
        }
        catch (Exception ex)
        {
            return new { Error = "NIF read error: " + ex.Message };
        }
    }

    public object GenerateVmad(int nodeId)
    {
        var esm = EsmBrowserApi.Instance;
        if (esm == null || !esm.TryGetRecordNode(nodeId, out var node))
            return new { Error = "Select a record with VMAD data first." };

        try
        {
            // Rebuilds script sources from the record's VMAD data.
            var result = PapyrusReconstructor.Reconstruct(TESForm.Wrap(node));
            // A record with no VMAD, or with VMAD but no reconstructed sources, returns the
            // reconstructor's message or a default error.
            if (!result.HasVmad || result.Sources.Count == 0)
                return new { Error = result.Message ?? "No VMAD scripts were found on this record." };

            // Stages and objectives are sorted by number. Objectives with empty text show their
            // lstring id, and a TimerGlobal of 0 is sent as null.
            return new
            {
                Result = new
                {
                    FormId = $"{result.FormId:X8}",
                    RecordType = result.RecordType,
                    EditorId = result.EditorId ?? "",
                    ResourceId = $"{result.ResourceId:X8}",
                    Message = result.Message,
                    IsPartial = result.IsPartial,
                    VmadVersion = result.Vmad?.Version,
                    VmadObjectFormat = result.Vmad?.ObjectFormat,
                    Stages = result.QuestStages
                        .OrderBy(s => s.Stage)
                        .Select(s => new { Stage = s.Stage, Name = s.Name, Comment = s.Comment ?? "" })
                        .ToList(),
                    Objectives = result.QuestObjectives
                        .OrderBy(o => o.Objective)
                        .Select(o => new
                        {
                            Objective = o.Objective,
                            Text = string.IsNullOrEmpty(o.Text) ? $"lstring 0x{o.TextStringId:X8}" : o.Text,
                            TimerGlobal = o.TimerGlobal == 0 ? null : o.TimerGlobal.ToString("X8")
                        })
                        .ToList(),
                    Sources = result.Sources.Select(s => new
                    {
                        FileName = s.FileName,
                        SourceKind = s.SourceKind,
                        SourceText = s.SourceText
                    }).ToList()
                },
                Status = $"Generated {result.Sources.Count} script(s) from {node.Tag} 0x{node.FormId:X8}."
            };
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while only its Message reaches the UI.
            Logging.Write(LogLevel.Error, "ESM browser: VMAD script generation failed: {0}", ex);
            return new { Error = "Could not generate VMAD scripts: " + ex.Message };
        }
    }
}
