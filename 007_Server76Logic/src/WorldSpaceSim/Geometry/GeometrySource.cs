/*
 * Assembles a SimCell for one location and grid cell from ESM data. Navmesh triangles are loaded
 * and cross-linked into a pathfinding graph. Placed references are decoded in parallel into
 * world-space collision triangles, each paired with the FormID of the reference that produced it,
 * and door references are added once the cell exists. A reference's collision comes from its
 * model's cached collision, then from SCOL static parts, then from its OBND bounding box, with
 * foliage and marker models filtered out. TrianglesForObject runs the same fallback chain for a
 * single base record placed outside any cell.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers.Cells;
using TriFlags = Server76.Common.TriFlags;

namespace Server76.Logic.WorldSpaceSim.Geometry
{
    /// <summary>
    /// Builds a simulation cell from ESM records: navmesh triangles for pathfinding, collision
    /// triangles from the cell's placed object references, and its doors.
    /// </summary>
    public static class GeometrySource
    {
        public static SimCell Build(
            uint locationId,
            CellGrid grid,
            ESMDataService esm,
            Cell cell)
        {
            // Only the Appalachia location counts as exterior; this picks the navmesh lookup in
            // LoadNav and whether the SimCell keeps the real grid or CellGrid.zero.
            var exterior = locationId == WorldStateService.Appalachia;

            // The null-forgiving operator matters because LoadNav calls this service without a
            // null check.
            var rawEsm = ServiceHost.GetService<ESMService>()!;
            var pathfinding = LoadNav(locationId, grid, rawEsm, exterior, out var source);
            // solid and owners are index-aligned: owners[i] is the FormID of the reference that
            // produced solid[i], and every append below keeps them in step.
            var solid = new List<Triangle>();
            var owners = new List<uint>();

            if (cell?.ObjectReferences != null)
            {
                // REFR decode is independent per reference, so it fans out across cores.
                // Workers collect into private lists that are then merged serially.
                var locals = new ConcurrentBag<(List<Triangle> Solid, List<uint> Owners)>();
                // A limit of zero or less becomes -1, which Parallel.ForEach treats as no limit.
                var decodeParallelism = new ParallelOptions
                {
                    MaxDegreeOfParallelism = MaxRefDecodeParallelism > 0 ? MaxRefDecodeParallelism : -1,
                };
                // Each worker starts with its own pair of lists from localInit, and localFinally
                // adds that pair to the bag once per worker, so AddRef never writes to lists
                // shared between threads.
                Parallel.ForEach(
                    cell.ObjectReferences,
                    decodeParallelism,
                    () => (new List<Triangle>(), new List<uint>()),
                    (refr, _, local) =>
                    {
                        AddRef(esm, rawEsm, refr, local.Item1, local.Item2);
                        return local;
                    },
                    local => locals.Add(local));
                // The bag's enumeration order is not fixed, so triangle order can differ between
                // builds, but each pair is appended whole and the two lists stay aligned.
                foreach (var local in locals)
                {
                    solid.AddRange(local.Solid);
                    owners.AddRange(local.Owners);
                }
            }

            // The graph also gets the source, which holds the per-mesh triangle arrays and the
            // portals that LoadNav could not resolve.
            var graph = new NavGraph(pathfinding, source);
            var world = new CollisionWorld(solid, owners);
            var simCell = new SimCell(locationId, exterior ? grid : CellGrid.zero, exterior, graph, world);
            
            // DOOR is not in AddRef's accepted signatures, so doors add no collision triangles and
            // reach the cell only through this call.
            AddDoors(esm, rawEsm, cell, simCell);
            
            return simCell;
        }

        /// <summary>
        /// Skips null references, initially disabled references and any whose base record is not
        /// DOOR. Rotation is passed as stored, without the degree-to-radian conversion AddRef
        /// applies, and a scale of 0 is passed as 1. bounds is null when esm is null or the DOOR
        /// lookup fails.
        /// </summary>
        private static void AddDoors(ESMDataService esm, ESMService rawEsm, Cell cell, SimCell simCell)
        {
            if (cell?.ObjectReferences == null) return;
            foreach (var r in cell.ObjectReferences)
            {
                if (r == null) continue;
                if (r.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled)) continue;
                
                var rawBase = rawEsm?.GetRawForm(r.Reference);
                if (rawBase == null || rawBase.Signature != "DOOR") continue;
                
                var doorBase = esm?.Get<DOOR>(r.Reference);
                var bounds = doorBase?.Objectbounds;
                var rot = r.Rotation;
                
                simCell.AddDoor(
                    r.FormID, 
                    r.Reference, 
                    r.Position.ToVector3(), 
                    new Vector3(rot[0], rot[1], rot[2]), 
                    r.Scale == 0 ? 1f : r.Scale, 
                    bounds);
            }
        }

        /// <summary>
        /// Exterior cells look up navmeshes by location and grid X/Y, interior cells by location
        /// only. Records that fail to load or have no triangles are dropped. The first pass
        /// converts each mesh and registers it under its FormID. This lets the second pass resolve
        /// edge links into any mesh from this same call, whatever order the meshes load in.
        /// </summary>
        private static List<Triangle> LoadNav(
            uint locationId,
            CellGrid grid,
            ESMService esm,
            bool exterior,
            out NavmeshSource source)
        {
            var records = (exterior
                ? esm.GetExteriorNavmeshIds(locationId, grid.X, grid.Y)
                : esm.GetInteriorNavmeshIds(locationId))
                .Select(id => esm.GetRawTyped<NAVM>(id, "NAVM")).Where(n => n?.Triangles != null).ToList();
            var meshes = source = new NavmeshSource();
            foreach (var nav in records)
            {
                var triangles = nav.Triangles;
                var objects = new Triangle[triangles.Count];
                for (var i = 0; i < objects.Length; ++i)
                {
                    objects[i] = triangles[i].ToTriangle();
                    // Each triangle is tagged with its own navmesh FormID so the graph can tell
                    // which mesh it belongs to.
                    objects[i].NavmeshId = nav.FormID;
                }
                meshes.Meshes[nav.FormID] = objects;
            }
            // Triangles are collected through a set, so one that is equal under Triangle's
            // equality to one already added is kept once; the returned order follows the set.
            var all = new HashSet<Triangle>();
            foreach (var nav in records)
            {
                var triangles = nav.Triangles;
                var objects = meshes.Meshes[nav.FormID];
                var links = nav.EdgeLinks;
                for (var i = 0; i < objects.Length; ++i)
                {
                    var triangle = triangles[i];
                    // Three links per triangle, in edge order 0-1, 1-2, 2-0; a null entry means no
                    // neighbour across that edge.
                    objects[i].Links = new[]
                    {
                        Resolve(i, 0, triangle.Edge01, TriFlags.PortalEdge0, meshes, objects, links, triangles, nav.FormID),
                        Resolve(i, 1, triangle.Edge12, TriFlags.PortalEdge1, meshes, objects, links, triangles, nav.FormID),
                        Resolve(i, 2, triangle.Edge20, TriFlags.PortalEdge2, meshes, objects, links, triangles, nav.FormID),
                    };
                }
                foreach (var tri in objects) all.Add(tri);
            }
            return all.ToList();
        }

        /// <summary>
        /// Resolves one edge of triangle tri to the neighbouring triangle. The edge's portal flag
        /// decides what value means: an index into this mesh's triangles, or an index into its
        /// edge-link list.
        /// </summary>
        private static Triangle? Resolve(
            int tri, int edge, short value, TriFlags linkFlag,
            NavmeshSource src,
            Triangle[] objs, List<NavmeshEdgeLink>? links, List<TriangleStruct> tris, uint navmesh)
        {
            // Without the flag, value is a local index: with 10 triangles, Edge01 = 5 returns
            // objs[5], while -1 or 10 returns null.
            if (!tris[tri].Flags.HasFlag(linkFlag)) return value < 0 || value >= objs.Length ? null : objs[value];
            // With the flag, value indexes the edge links; a missing list or an index out of range
            // gives no neighbour.
            if (links == null || value < 0 || value >= links.Count) return null;
            var link = links[value];
            // Only InternalTriangle links are followed; any other link type leaves the edge open.
            if (link.Type != NavmeshEdgeLinkType.InternalTriangle) return null;
            // The target mesh was loaded in this call, so the link resolves directly; an
            // out-of-range target index gives null without recording a portal.
            if (src.Meshes.TryGetValue(link.Navmesh, out var target))
                return link.Triangle < 0 || link.Triangle >= target.Length ? null : target[link.Triangle];
            // The target mesh is not loaded, so the crossing is recorded as a portal and the edge
            // stays null here.
            src.Portals.Add(new NavmeshSource.Portal(objs[tri], link.Navmesh, link.Triangle));
            return null;
        }

        /// <summary>
        /// The collision triangles of one base object record placed at the given position,
        /// rotation and scale, for a dynamic object. Falls back to SCOL parts and then the
        /// record's bounding box when the model has no collision.
        /// </summary>
        public static List<Triangle> TrianglesForObject(uint baseFormId, Vector3 position, Vector3 rotationRad, float scale)
        {
            var solid = new List<Triangle>();
            // Returns an empty list when ESMService is not registered or the form is not found.
            var baseForm = ServiceHost.GetService<ESMService>()?.GetRawForm(baseFormId);
            if (baseForm == null) return solid;
            // Only static-like, activator, door, furniture, tree and container records carry collision here.
            if (baseForm.Signature is not ("STAT" or "SCOL" or "MSTT" or "ACTI" or "DOOR" or "FURN" or "TREE" or "CONT")) return solid;
            if (scale == 0) scale = 1;

            var modelPaths = ResolveModelPaths(baseForm);
            var baseFlags = (ACTI_STAT_SCOL_TREEFlags)baseForm.Flags;
            if (baseFlags.HasFlag(ACTI_STAT_SCOL_TREEFlags.IsMarker) ||
                (modelPaths.Count > 0 && IsMarkerModel(modelPaths[0])))
                return solid;

            // AddScolParts and TryAddBoundingBox need an owners list; the owner IDs collected here
            // are discarded and only triangles are returned.
            var ownerOnly = new List<uint>();
            foreach (var modelPath in modelPaths)
            {
                var local = ModelCollisionCache.Instance.GetLocal(modelPath);
                if (local.Length == 0) continue;
                var flags = VegetationFlags(modelPath);
                solid.AddRange(NifGeometryExtractor.TransformLocal(local, position, rotationRad, scale, flags));
            }
            // Decoded model collision wins; the fallbacks below run only when every model path
            // produced nothing.
            if (solid.Count > 0) return solid;

            // Foliage with no decoded collision gets no fallback box.
            if (modelPaths.Count > 0 && modelPaths.TrueForAll(IsFoliageModel))
                return solid;

            if (baseForm.Signature == "SCOL")
            {
                var dataEsm = ServiceHost.GetService<ESMDataService>()!;
                // A temporary REFR carries the base id, scale and position so AddScolParts can be
                // reused. rotationRad goes in separately because it is already in radians.
                var scolRef = new REFR { Reference = baseFormId, Scale = scale, Position = new float[] { position.X, position.Y, position.Z } };
                AddScolParts(dataEsm, scolRef, rotationRad, solid, ownerOnly);
                if (solid.Count > 0) return solid;
            }
            // Last resort, with owner 0. If OBND is missing or degenerate, the result is an empty
            // list.
            TryAddBoundingBox(baseForm, position, rotationRad, scale, 0u, solid, ownerOnly);
            return solid;
        }

        private static void AddRef(ESMDataService esm, ESMService rawEsm, REFR refr, List<Triangle> solid, List<uint> owners)
        {
            // This writes back to the REFR itself, so code that reads refr.Scale after Build sees
            // 1 instead of 0.
            if (refr.Scale == 0) refr.Scale = 1f;
            if (refr.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled)) return;
            // Collision geometry filtered out (REFR flag 0x04000000).
            if (refr.REFRFlags.HasFlag(REFRFlags.FilterCollisionGeometry)) return;
            var baseForm = rawEsm?.GetRawForm(refr.Reference);
            if (baseForm == null) return;
            // DOOR, like every signature not listed, contributes no collision here.
            switch (baseForm.Signature)
            {
                case "STAT":
                case "SCOL":
                case "MSTT":
                case "ACTI":
                case "FURN":
                case "TREE":
                case "CONT": break;
                default: return;
            }
            if (SkipsHavok(refr, baseForm)) return;
            var baseFlags = (ACTI_STAT_SCOL_TREEFlags)baseForm.Flags;
            var modelPaths = ResolveModelPaths(baseForm);
            if (baseFlags.HasFlag(ACTI_STAT_SCOL_TREEFlags.IsMarker) ||
                (modelPaths.Count > 0 && IsMarkerModel(modelPaths[0])))
                return;

            // REFR rotation is authored in degrees; convert to the radians the rest of the
            // transform pipeline expects.
            var rot = refr.Rotation;
            var rotationRad = new Vector3(rot[0], rot[1], rot[2]) * (MathF.PI / 180f);
            var wc = refr.Position.ToVector3();
            // When the reference asks for bounding-box collision and OBND is usable, the box
            // replaces the model; if the box cannot be built, the model path below still runs.
            if (refr.REFRFlags.HasFlag(REFRFlags.BoundingBoxCollisionGeometry) &&
                TryAddBoundingBox(baseForm, wc, rotationRad, refr.Scale, refr.FormID, solid, owners))
                return;

            // A worker's list may already hold triangles from earlier references, so counts are
            // compared against this mark to see only this reference's output.
            var init = solid.Count;
            foreach (var modelPath in modelPaths)
            {
                var local = ModelCollisionCache.Instance.GetLocal(modelPath);
                if (local.Length == 0) continue;
                var flags = VegetationFlags(modelPath);
                foreach (var triangle in NifGeometryExtractor.TransformLocal(local, wc, rotationRad, refr.Scale, flags))
                {
                    solid.Add(triangle);
                    owners.Add(refr.FormID);
                }
            }
            // Decoded geometry wins.
            if (solid.Count > init) return;

            // Foliage that failed to decode contributes nothing rather than a bounds plate.
            if (modelPaths.Count > 0 && modelPaths.TrueForAll(IsFoliageModel))
                return;

            // SCOL references try their static parts first and fall back to the box only if no
            // part added anything. ACTI, FURN, TREE and CONT with no decoded geometry get no
            // fallback.
            if (baseForm.Signature == "SCOL")
            {
                AddScolParts(esm, refr, rotationRad, solid, owners);
                if (solid.Count == init)
                    TryAddBoundingBox(baseForm, wc, rotationRad, refr.Scale, refr.FormID, solid, owners);
            }
            // STAT/MSTT with no decoded collision fall back to their bounds box.
            else if (baseForm.Signature is "STAT" or "MSTT")
                TryAddBoundingBox(baseForm, wc, rotationRad, refr.Scale, refr.FormID, solid, owners);
        }

        /// <summary>
        /// True when the reference's ATX flags or the base record's <c>ATXF</c> field mark it
        /// to be left out of collision.
        /// </summary>
        private static bool SkipsHavok(REFR refr, TESForm baseForm)
        {
            if (refr.Atxflags.HasFlag(ATXFLAG.SkipHAVOKonload)) return true;
            var atxf = baseForm.Field("ATXF");
            // Only the lowest bit of the first ATXF byte is checked; a missing or empty field
            // means no skip.
            return atxf is { Length: >= 1 } && (atxf[0] & 0x01) != 0;
        }

        /// <summary>
        /// OBND is read as six signed 16-bit values, min X,Y,Z then max X,Y,Z. For example, min
        /// (-10,-10,0) and max (10,10,50) give a 20×20×50 box of 12 triangles flagged ProxyBounds.
        /// The method returns false, adding nothing, when the field is under 12 bytes or any axis
        /// has zero or negative extent; callers use false to move on.
        /// </summary>
        private static bool TryAddBoundingBox(
            TESForm baseForm,
            Vector3 refPos,
            Vector3 rotRad,
            float scale,
            uint owner,
            List<Triangle> solid,
            List<uint> owners)
        {
            var bytes = baseForm.Field("OBND");
            if (bytes is not { Length: >= 12 }) return false;
            float x1 = BitConverter.ToInt16(bytes, 0);
            float y1 = BitConverter.ToInt16(bytes, 2);
            float z1 = BitConverter.ToInt16(bytes, 4);
            float x2 = BitConverter.ToInt16(bytes, 6);
            float y2 = BitConverter.ToInt16(bytes, 8);
            float z2 = BitConverter.ToInt16(bytes, 10);
            if (x2 <= x1 || y2 <= y1 || z2 <= z1) return false;
            foreach (var triangle in NifGeometryExtractor.TransformLocal(BoxTriangles(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2)), refPos, rotRad, scale, TriFlags.ProxyBounds))
            {
                solid.Add(triangle);
                owners.Add(owner);
            }
            return true;
        }

        /// <summary>
        /// Two triangles per face: z = min, z = max, y = min, y = max, x = min, then x = max.
        /// </summary>
        private static Triangle[] BoxTriangles(Vector3 min, Vector3 max)
        {
            var p000 = new Vector3(min.X, min.Y, min.Z); var p100 = new Vector3(max.X, min.Y, min.Z);
            var p110 = new Vector3(max.X, max.Y, min.Z); var p010 = new Vector3(min.X, max.Y, min.Z);
            var p001 = new Vector3(min.X, min.Y, max.Z); var p101 = new Vector3(max.X, min.Y, max.Z);
            var p111 = new Vector3(max.X, max.Y, max.Z); var p011 = new Vector3(min.X, max.Y, max.Z);
            return new[]
            {
                new Triangle(p000, p100, p110), new Triangle(p000, p110, p010),
                new Triangle(p001, p011, p111), new Triangle(p001, p111, p101),
                new Triangle(p000, p001, p101), new Triangle(p000, p101, p100),
                new Triangle(p010, p110, p111), new Triangle(p010, p111, p011),
                new Triangle(p000, p010, p011), new Triangle(p000, p011, p001),
                new Triangle(p100, p101, p111), new Triangle(p100, p111, p110),
            };
        }

        /// <summary>
        /// Model paths come from applying the base record to a fresh CellVisualObject; callers
        /// check only the first path for a marker model.
        /// </summary>
        private static List<string> ResolveModelPaths(TESForm baseForm)
        {
            var visual = new CellVisualObject();
            CellVisualResolver.ApplyBaseObject(visual, baseForm);
            return visual.ModelPaths;
        }

        /// <summary>
        /// Finds the SCOL by the reference's base FormID, then each part's STAT model file. Parts
        /// with no model path, no cached collision or no placements are skipped. Each placement's
        /// local transform is combined with the reference position, rotation and scale in
        /// ScolPartMatrix, and every resulting triangle is owned by refr.FormID.
        /// </summary>
        private static void AddScolParts(ESMDataService esm, REFR refr, Vector3 refRotRad, List<Triangle> solid, List<uint> owners)
        {
            var scol = esm.QueryOne<SCOL>(item => item.FormID == refr.Reference);
            if (scol?.Staticparts == null) return;
            var refPos = refr.Position.ToVector3();
            foreach (var part in scol.Staticparts)
            {
                var path = esm.QueryOne<STAT>(item => item.FormID == part.Static.Static)?.Modelgroup?.Modelfilename;
                if (string.IsNullOrWhiteSpace(path)) continue;
                var local = ModelCollisionCache.Instance.GetLocal(path);
                if (local.Length == 0 || part.Placements == null) continue;
                var flags = VegetationFlags(path);
                foreach (var placement in part.Placements)
                {
                    var position = new Vector3(placement.Position[0], placement.Position[1], placement.Position[2]);
                    // SCOL placement rotation is authored in degrees, like REFRs.
                    var rotation = new Vector3(placement.Rotation[0], placement.Rotation[1], placement.Rotation[2]) * (MathF.PI / 180f);
                    var matrix = NifGeometryExtractor.ScolPartMatrix(position, rotation, refPos, refRotRad, refr.Scale);
                    foreach (var triangle in NifGeometryExtractor.TransformByMatrix(local, matrix, flags))
                    {
                        solid.Add(triangle);
                        owners.Add(refr.FormID);
                    }
                }
            }
        }

        /// <summary>
        /// Triangle flags for vegetation models: standing trees are a planar layer and shelter,
        /// other foliage a planar layer only.
        /// </summary>
        internal static TriFlags VegetationFlags(string modelPath)
        {
            // The tree test must come first because IsFoliageModel is also true for standing
            // trees, which would otherwise lose the Shelter flag.
            if (IsStandingTreeModel(modelPath)) return TriFlags.PlanarLayer | TriFlags.Shelter;
            return IsFoliageModel(modelPath) ? TriFlags.PlanarLayer : TriFlags.None;
        }

        /// <summary>Ground vegetation — small plants, grass, clutter, and harvestables.</summary>
        public static bool IsFoliageModel(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath)) return false;
            // Separators are normalised and matching is a case-insensitive substring test, so
            // "Meshes/Landscape/Grass/a.nif" counts as foliage.
            var p = modelPath.Replace('/', '\\');
            if (p.Contains("landscape\\plants\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.Contains("landscape\\grass\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.Contains("landscape\\harvestables\\", StringComparison.OrdinalIgnoreCase)) return true;
            // Standing trees count as foliage too, so the no-fallback rule for foliage in AddRef
            // and TrianglesForObject also covers trees.
            return IsStandingTreeModel(p);
        }

        /// <summary>
        /// A standing tree under <c>landscape\trees\</c>, not log/stump ground clutter.
        /// </summary>
        public static bool IsStandingTreeModel(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath)) return false;
            var p = modelPath.Replace('/', '\\');
            // For example, "landscape\trees\treeoak01.nif" is a standing tree, but
            // "landscape\trees\treelog02.nif" is clutter because its file name contains "log".
            return p.Contains("landscape\\trees\\", StringComparison.OrdinalIgnoreCase) && !IsTreeGroundClutter(p);
        }

        /// <summary>
        /// <c>landscape\trees\</c> is mostly standing trees, but log, stump, fallen branch and
        /// root props live there too; their file names carry one of these tokens.
        /// </summary>
        private static bool IsTreeGroundClutter(string path)
        {
            // Only the file name is tested, so a token in a directory name does not count; a token
            // anywhere inside the file name does.
            var last = path.LastIndexOf('\\');
            var file = last >= 0 ? path[(last + 1)..] : path;
            for (var i = 0; i < TreeClutterTokens.Length; ++i)
                if (file.Contains(TreeClutterTokens[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static readonly string[] TreeClutterTokens =
            { "log", "stump", "fall", "root", "branch", "driftwood", "pile", "nest", "mound" };

        /// <summary>
        /// Editor marker models, recognised by a file name starting with "marker".
        /// </summary>
        private static bool IsMarkerModel(string modelPath)
        {
            // The path is not normalised here, so both separators are checked:
            // "Markers/MarkerX.nif" gives "MarkerX.nif", which matches.
            if (string.IsNullOrEmpty(modelPath)) return false;
            var slash = modelPath.LastIndexOfAny(new[] { '\\', '/' });
            var file = slash >= 0 ? modelPath[(slash + 1)..] : modelPath;
            return file.StartsWith("marker", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read at the start of each Build call; -1 or 0 leaves reference decoding unlimited.
        /// </summary>
        public static int MaxRefDecodeParallelism = -1;
    }

    /// <summary>
    /// Meshes maps a navmesh FormID to its triangles in record order, so a record's edge indices
    /// are array indices. Portals lists edges that link into navmeshes not loaded in the same
    /// LoadNav call.
    /// </summary>
    public sealed class NavmeshSource
    {
        public Dictionary<uint, Triangle[]> Meshes { get; } = new();
        public List<Portal> Portals { get; } = new();
        /// <summary>
        /// TargetTriangle indexes the other mesh's triangles and has not been checked against that
        /// mesh's length.
        /// </summary>
        public readonly record struct Portal(Triangle From, uint Navmesh, int TargetTriangle);
    }
}
