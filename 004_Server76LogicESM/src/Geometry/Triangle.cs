using System.Numerics;

namespace Server76.Common
{
    /// <summary>
    /// Triangle flags. The low 16 bits are the navmesh triangle flags as stored in NAVM, FURN and
    /// STAT data; the bits above mark where collision geometry came from and how the preview
    /// shades it.
    /// </summary>
    [Flags]
    public enum TriFlags : ulong
    {
        None = 0,
        PortalEdge0 = 1UL << 0,
        PortalEdge1 = 1UL << 1,
        PortalEdge2 = 1UL << 2,
        Debug = 1UL << 3,
        LargeCreatureOnly = 1UL << 4,
        Overwater = 1UL << 5,
        MonsterPreferred = 1UL << 6,
        Stairs = 1UL << 7,
        Underwatertriangles = 1UL << 8,
        Water = 1UL << 9,
        Door = 1UL << 10,
        OpenableDoor = 1UL << 11,
        NoCharacterCollisions = 1UL << 12,
        IgnoreBellow = 1UL << 13,
        PlayerCollisionOnly = 1UL << 14,
        AvoidanceTerminalPoint = 1UL << 15,
        CoverDoorTraverseAttack = 1UL << 16,
        CoverDoorTraverseFallback = 1UL << 17,
        Model = 1UL << 18,
        Terrain = 1UL << 19,
        Tree = 1UL << 20,
        Foliage = 1UL << 21,
        PlanarLayer = 1UL << 22,
        Shelter = 1UL << 23,
        ProxyBounds = 1UL << 24,
        DeColliderExportedMesh = 1UL << 25,
        BelowVisionCutoff = 1UL << 26,
        NavmeshOnly = 1UL << 27,
        /// <summary>Navigation made from solid geometry; it counts as navigation-only too.</summary>
        NavmeshSourceOnly = NavmeshOnly | 1UL << 28,
        FLAG_LIGHTING = 1UL << 30,
        FLAG_WALL = 1UL << 31,
        FLAG_OCCLUDE = 1UL << 32,
        FLAG_HIDDEN = 1UL << 33,
        FLAG_PROBE_LOCATION = 1UL << 34,
        FLAG_FX = 1UL << 35,
        FLAG_BLOCKING = 1UL << 36,
        FLAG_EXTERIOR_ONLY = 1UL << 37,
        FLAG_INTERIOR_ONLY = 1UL << 38,
        FLAG_ANGLE_THRESHOLD = 1UL << 39,
        DoorTri = Door,
    }

    /// <summary>
    /// Cover flags of a navmesh triangle, one byte an edge: edge 0-1 in bits 0-7, edge 1-2 in
    /// bits 8-15 (the 16 bits stored in the data), edge 2-0 in bits 16-23. A blocked edge is one
    /// with full cover.
    /// </summary>
    [Flags]
    public enum CoverFlags : uint
    {
        Edge01Left = 0x01, Edge01Right = 0x02, Edge01Cover = 0x04, Edge01Ledge = 0x08,
        Edge0QuarterCover = 0x10, Edge0HalfCover = 0x20, Edge0PartialCover = 0x40,
        Edge12Left = 0x01 << 8, Edge12Right = 0x02 << 8, Edge12Cover = 0x04 << 8, Edge12Ledge = 0x08 << 8,
        Edge1QuarterCover = 0x10 << 8, Edge1HalfCover = 0x20 << 8, Edge1PartialCover = 0x40 << 8,
        Edge20Left = 0x01 << 16, Edge20Right = 0x02 << 16, Edge20Cover = 0x04 << 16, Edge20Ledge = 0x08 << 16,
        Edge2QuarterCover = 0x10 << 16, Edge2HalfCover = 0x20 << 16, Edge2PartialCover = 0x40 << 16,
        Edge0Blocked = Edge01Cover, Edge1Blocked = Edge12Cover, Edge2Blocked = Edge20Cover,
    }

    /// <summary>A triangle of collision or navigation geometry, with its flags and neighbours.</summary>
    public class Triangle
    {
        public Vector3 A { get; set; }
        public Vector3 B { get; set; }
        public Vector3 C { get; set; }
        public TriFlags Flags { get; set; }
        public CoverFlags CoverFlags { get; set; }
        /// <summary>FormID of the navmesh (or the built piece) this triangle belongs to.</summary>
        public uint NavmeshId { get; set; }
        /// <summary>Neighbours across edges 0-1, 1-2 and 2-0; null where an edge has none.</summary>
        public Triangle[] Links { get; set; }

        public Triangle(Vector3 a, Vector3 b, Vector3 c, TriFlags flags = TriFlags.None, CoverFlags coverFlags = 0)
        {
            A = a;
            B = b;
            C = c;
            Flags = flags;
            CoverFlags = coverFlags;
        }

        /// <summary>Vertex 0, 1 or 2: A, B or C.</summary>
        public Vector3 this[int i] => i switch { 0 => A, 1 => B, 2 => C, _ => throw new IndexOutOfRangeException() };

        public Vector3 Center => (A + B + C) / 3f;

        /// <summary>
        /// A view cone as a flat triangle: A at the position, B and C at range along the cone's two
        /// edges, fovDegrees / 2 either side of the heading rotation.Z (radians, forward (sin Z, cos Z)).
        /// </summary>
        public static Triangle CreateFOVTriangle(float range, float fovDegrees, Vector3 position, Vector3 rotation)
        {
            float half = fovDegrees * MathF.PI / 360f;
            Vector3 Edge(float heading) => position + new Vector3(MathF.Sin(heading), MathF.Cos(heading), 0f) * range;
            return new Triangle(position, Edge(rotation.Z - half), Edge(rotation.Z + half));
        }

        /// <summary>Unit normal by the winding A, B, C; zero for a degenerate triangle.</summary>
        public Vector3 Normal()
        {
            var n = Vector3.Cross(B - A, C - A);
            return n == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(n);
        }

        /// <summary>
        /// True when the point lies inside the triangle seen from above (epsilon widens the edges)
        /// and its height is within heightTolerance of the triangle's height range.
        /// </summary>
        public bool ContainsPoint(Vector3 p, float heightTolerance, float epsilon)
        {
            float d = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
            if (d == 0f) return false;
            float u = ((B.Y - C.Y) * (p.X - C.X) + (C.X - B.X) * (p.Y - C.Y)) / d;
            float v = ((C.Y - A.Y) * (p.X - C.X) + (A.X - C.X) * (p.Y - C.Y)) / d;
            if (u < -epsilon || v < -epsilon || u + v > 1f + epsilon) return false;
            float minZ = MathF.Min(A.Z, MathF.Min(B.Z, C.Z)), maxZ = MathF.Max(A.Z, MathF.Max(B.Z, C.Z));
            return p.Z >= minZ - heightTolerance && p.Z <= maxZ + heightTolerance;
        }
    }
}
