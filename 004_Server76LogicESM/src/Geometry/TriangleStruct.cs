using System.Numerics;
using Server76.Common;

namespace Server76.Logic.ESM
{
    /// <summary>A navmesh triangle as read from NAVM, FURN or STAT data, with its vertices copied in.</summary>
    public class TriangleStruct
    {
        public short V0 { get; set; }
        public short V1 { get; set; }
        public short V2 { get; set; }
        /// <summary>A triangle index in the same mesh, or an edge-link index when the edge's portal flag is set.</summary>
        public short Edge01 { get; set; }
        public short Edge12 { get; set; }
        public short Edge20 { get; set; }
        public float Vec0X { get; set; }
        public float Vec0Y { get; set; }
        public float Vec0Z { get; set; }
        public float Vec1X { get; set; }
        public float Vec1Y { get; set; }
        public float Vec1Z { get; set; }
        public float Vec2X { get; set; }
        public float Vec2Y { get; set; }
        public float Vec2Z { get; set; }
        public TriFlags Flags { get; set; }
        public CoverFlags CoverFlags { get; set; }

        public Triangle ToTriangle() => new Triangle(new Vector3(Vec0X, Vec0Y, Vec0Z), new Vector3(Vec1X, Vec1Y, Vec1Z),
            new Vector3(Vec2X, Vec2Y, Vec2Z), Flags, CoverFlags);
    }
}
