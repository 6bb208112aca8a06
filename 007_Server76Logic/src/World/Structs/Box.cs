using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;

namespace Server76.Common.Common
{
    /// <summary>
    /// A box centred on Position with full extents XSize, YSize and ZSize, turned by RotationX,
    /// then RotationY, then RotationZ (radians).
    /// </summary>
    public class Box
    {
        public Vector3 Position { get; set; }
        public float XSize { get; set; }
        public float YSize { get; set; }
        public float ZSize { get; set; }
        public float RotationX { get; set; }
        public float RotationY { get; set; }
        public float RotationZ { get; set; }

        public Box(Vector3 position, float xSize, float ySize, float zSize, float rotationX, float rotationY, float rotationZ)
        {
            Position = position;
            XSize = xSize;
            YSize = ySize;
            ZSize = zSize;
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
        }

        private Matrix4x4 Rotation => Matrix4x4.CreateRotationX(RotationX) * Matrix4x4.CreateRotationY(RotationY) * Matrix4x4.CreateRotationZ(RotationZ);

        /// <summary>
        /// Tests the point in the box's own axes against the half-extents.
        /// </summary>
        public bool Contains(Vector3 point)
        {
            Matrix4x4.Invert(Rotation, out var inverse);
            Vector3 local = Vector3.Transform(point - Position, inverse);
            return MathF.Abs(local.X) <= XSize / 2f
                && MathF.Abs(local.Y) <= YSize / 2f
                && MathF.Abs(local.Z) <= ZSize / 2f;
        }

        /// <summary>
        /// The faces of the box in world space, two triangles a face: the four sides, and the top
        /// and bottom when withCaps is set.
        /// </summary>
        public List<Triangle> GenerateTriangles(bool withCaps, TriFlags flags)
        {
            Matrix4x4 rotation = Rotation;
            Vector3 half = new Vector3(XSize, YSize, ZSize) / 2f;
            Vector3 Corner(float x, float y, float z) => Position + Vector3.Transform(new Vector3(x * half.X, y * half.Y, z * half.Z), rotation);

            Vector3[] bottom = { Corner(-1, -1, -1), Corner(1, -1, -1), Corner(1, 1, -1), Corner(-1, 1, -1) };
            Vector3[] top = { Corner(-1, -1, 1), Corner(1, -1, 1), Corner(1, 1, 1), Corner(-1, 1, 1) };

            var triangles = new List<Triangle>(12);
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                triangles.Add(new Triangle(bottom[i], bottom[next], top[next], flags));
                triangles.Add(new Triangle(bottom[i], top[next], top[i], flags));
            }

            if (withCaps)
            {
                triangles.Add(new Triangle(bottom[0], bottom[2], bottom[1], flags));
                triangles.Add(new Triangle(bottom[0], bottom[3], bottom[2], flags));
                triangles.Add(new Triangle(top[0], top[1], top[2], flags));
                triangles.Add(new Triangle(top[0], top[2], top[3], flags));
            }

            return triangles;
        }

        public override string ToString() => $"Box({Position}, {XSize}x{YSize}x{ZSize})";
    }
}
