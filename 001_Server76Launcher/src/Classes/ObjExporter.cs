using Server76.Common;
using System.Numerics;

namespace Server76.Launcher.Classes
{
    public class ObjExporter
    {
        /// <summary>
        /// Identical vertices, by exact Vector3 equality, are written once and shared. IndexOf is
        /// linear, so export time grows with the square of the vertex count.
        /// </summary>
        public static void ExportTrianglesToObj(string filePath, List<Triangle> triangles)
        {
            var vertices = new List<Vector3>();
            var faces = new List<(int, int, int)>();

            foreach (var tri in triangles)
            {
                int indexA = AddVertex(tri.A, vertices);
                int indexB = AddVertex(tri.B, vertices);
                int indexC = AddVertex(tri.C, vertices);

                faces.Add((indexA, indexB, indexC));
            }

            using (var writer = new StreamWriter(filePath))
            {
                foreach (var v in vertices)
                    writer.WriteLine(FormattableString.Invariant($"v {v.X} {v.Y} {v.Z}"));

                foreach (var f in faces)
                    writer.WriteLine($"f {f.Item1} {f.Item2} {f.Item3}");
            }
        }

        private static int AddVertex(Vector3 vertex, List<Vector3> vertices)
        {
            int index = vertices.IndexOf(vertex);
            if (index == -1)
            {
                vertices.Add(vertex);
                index = vertices.Count - 1;
            }
            // OBJ indices are 1-based, e.g. the vertex stored at 0 is written as 1.
            return index + 1;
        }
    }
}
