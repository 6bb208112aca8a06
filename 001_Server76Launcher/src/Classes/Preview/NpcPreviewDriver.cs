using System.Numerics;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Classes.Preview
{
    /// <summary>
    /// Puts an NPC visual plan's model parts together in model space: each model NIF is read from a
    /// loose file or the archives; with a race skeleton, parts that carry connect points are placed
    /// by <see cref="NifRobotAssembler"/> and skinned parts are bound to the skeleton; the diffuse of
    /// each shape follows the plan's material swaps. The result feeds the web NPC view and the cell
    /// preview's robot actors.
    /// </summary>
    public sealed class NpcPreviewDriver
    {
        private readonly NpcVisualPlan _plan;
        private readonly string? _dataDirectory;
        private readonly BA2Importer? _ba2;
        private readonly NifAssetIndex? _assetIndex;
        // Loaded model per path, in plan order; a path that can't be read maps to null.
        private readonly Dictionary<string, NifFile?> _models = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<(NifMeshInfo Part, string? Diffuse)> _assembled = new();

        /// <summary>assetIndex, when given, is an index of ba2 built by the caller; else one is built here.</summary>
        public NpcPreviewDriver(NpcVisualPlan plan, string? dataDirectory, BA2Importer? ba2, NifAssetIndex? assetIndex = null)
        {
            _plan = plan ?? throw new ArgumentNullException(nameof(plan));
            _dataDirectory = dataDirectory;
            _ba2 = ba2;
            _assetIndex = ba2 == null ? null : assetIndex ?? NifAssetIndex.Create(ba2);
            Assemble();
        }

        /// <summary>What the robot assembler did for this plan; null when no part was placed by connect points.</summary>
        public string? LastRobotReport { get; private set; }

        /// <summary>Every shape of every loaded part in model space, with the diffuse texture it draws with.</summary>
        public IReadOnlyList<(NifMeshInfo Part, string? Diffuse)> GetAssembledMeshes() => _assembled;

        /// <summary>The parts and their assembled geometry for the web viewer: flat vertex, index and UV
        /// arrays per shape, and the decoded diffuse textures as PNG data URLs.</summary>
        public object BuildWebModel()
        {
            var textures = new List<object>();
            var textureIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var meshes = new List<object>();
            foreach (var (part, diffuse) in _assembled)
            {
                if (part.Vertices.Count == 0)
                    continue;
                var uvs = part.UVs.Count == part.Vertices.Count
                    ? part.UVs.SelectMany(uv => new[] { uv.U, uv.V }).ToArray()
                    : null;
                meshes.Add(new
                {
                    Name = part.ShapeName ?? "",
                    Vertices = part.Vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(),
                    Triangles = part.Triangles
                        .Where(t => t.A < part.Vertices.Count && t.B < part.Vertices.Count && t.C < part.Vertices.Count)
                        .SelectMany(t => new int[] { t.A, t.B, t.C }).ToArray(),
                    Uvs = uvs,
                    TextureId = uvs == null ? -1 : TextureId(diffuse, textures, textureIds)
                });
            }
            return new
            {
                Summary = _plan.Summary,
                Parts = _plan.Models.Select(m => new
                {
                    m.Part,
                    m.Path,
                    Loaded = m.Path != null && _models.TryGetValue(m.Path, out var nif) && nif != null
                }).ToList(),
                Meshes = meshes,
                Textures = textures,
                Notes = _plan.Notes.ToList()
            };
        }

        /// <summary>Block and shape details of one of the plan's loaded models; null when that path isn't loaded.</summary>
        public object? BuildNifDetails(string path) =>
            path != null && _models.TryGetValue(path, out var nif) && nif != null ? NifDetailsPayload.Build(path, nif) : null;

        private void Assemble()
        {
            // The bytes of each model, kept for the robot assembler.
            var modelBytes = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in _plan.Models)
            {
                if (string.IsNullOrWhiteSpace(model.Path) || _models.ContainsKey(model.Path))
                    continue;
                NifFile? nif = null;
                try
                {
                    var bytes = LoadAsset(model.Path);
                    modelBytes[model.Path] = bytes;
                    if (bytes != null && bytes.Length > 0)
                        nif = NifFile.Parse(bytes);
                    else
                        _plan.Notes.Add($"Model not found: {model.Path}");
                }
                catch (Exception ex)
                {
                    _plan.Notes.Add($"Model read error ({model.Path}): {ex.Message}");
                }
                _models[model.Path] = nif;
            }

            byte[]? skeletonBytes = null;
            NifSkeleton? skeleton = null;
            if (!string.IsNullOrWhiteSpace(_plan.RaceSkeletonPath))
            {
                try
                {
                    skeletonBytes = LoadAsset(_plan.RaceSkeletonPath);
                    if (skeletonBytes is { Length: > 0 })
                        skeleton = NifSkeleton.Load(skeletonBytes);
                }
                catch (Exception ex)
                {
                    _plan.Notes.Add($"Skeleton read error ({_plan.RaceSkeletonPath}): {ex.Message}");
                }
            }

            // Parts with connect points are placed by the assembler, keyed by their model path.
            NifRobotAssembler? robot = null;
            var connected = _models.Where(m => m.Value?.HasConnectPoints == true).Select(m => m.Key).ToList();
            if (skeletonBytes is { Length: > 0 } && connected.Count > 0)
            {
                var parts = connected.Select(path => (path, modelBytes[path] ?? Array.Empty<byte>())).ToList();
                robot = NifRobotAssembler.Build(skeletonBytes, parts);
                LastRobotReport = $"Robot: {connected.Count} connected part(s), {robot.DebugSummary()}, skeleton sockets [{robot.SkeletonSockets()}]";
            }

            var swaps = _plan.MaterialSubstitutions.Count > 0 ? MaterialSwapResolver.BuildMap(_plan.MaterialSubstitutions) : null;
            foreach (var (path, nif) in _models)
            {
                if (nif == null)
                    continue;
                Matrix4x4? partWorld = null;
                if (robot != null && connected.Contains(path, StringComparer.OrdinalIgnoreCase) && robot.TryGetPartWorld(path, out var world))
                    partWorld = world;
                foreach (var mesh in nif.Meshes)
                {
                    List<NifVector3> vertices;
                    if (partWorld == null && skeleton != null && mesh.HasSkin
                        && NifSkinning.SkinToSkeleton(mesh, skeleton, out int bound, out _) is { } skinned && bound > 0)
                    {
                        vertices = skinned;
                    }
                    else
                    {
                        var m = NifGeometryExtractor.ShapeLocalMatrix(mesh) * (partWorld ?? Matrix4x4.Identity);
                        vertices = mesh.Vertices.Select(v =>
                        {
                            var p = Vector3.Transform(new Vector3(v.X, v.Y, v.Z), m);
                            return new NifVector3(p.X, p.Y, p.Z);
                        }).ToList();
                    }
                    var diffuse = MaterialSwapResolver.ResolveDiffuse(mesh.MaterialPath, swaps, LoadAsset, _plan.Notes.Add)
                                  ?? mesh.DiffuseTexturePath;
                    _assembled.Add((new NifMeshInfo
                    {
                        ShapeName = mesh.ShapeName,
                        ShapeType = mesh.ShapeType,
                        Vertices = vertices,
                        UVs = mesh.UVs,
                        Triangles = mesh.Triangles,
                        DiffuseTexturePath = diffuse,
                        PaletteTexturePath = mesh.PaletteTexturePath,
                        IsEffectShader = mesh.IsEffectShader,
                        // Model space: the shape's own transform is already applied.
                        ShapeScale = 1f
                    }, diffuse));
                }
            }
        }

        private int TextureId(string? path, List<object> textures, Dictionary<string, int> ids)
        {
            if (string.IsNullOrWhiteSpace(path))
                return -1;
            if (ids.TryGetValue(path, out var cached))
                return cached;
            int id = -1;
            try
            {
                var bytes = LoadAsset(path);
                var dds = bytes == null || bytes.Length == 0 ? null : NifDdsImage.Decode(bytes);
                if (dds != null)
                {
                    id = textures.Count;
                    textures.Add(new { Id = id, DataUrl = WebImage.BgraToPngDataUrl(dds.Bgra, dds.Width, dds.Height) });
                }
            }
            catch (Exception)
            {
                id = -1;
            }
            ids[path] = id;
            return id;
        }

        private byte[]? LoadAsset(string path) => NifAssetLoader.Load(path, _dataDirectory, _ba2, _assetIndex);
    }
}
