/*
 * Builds collision triangles from NIF meshes and places them with System.Numerics matrices. These
 * act on row vectors, so in A * B the transform A applies first. A shape's local matrix (its own
 * scale, rotation and translation, then its parent) is followed by the reference's matrix (scale,
 * rotations, translation). ExtractLocal bakes the local matrix into the vertices, and
 * TransformLocal or TransformByMatrix then apply the reference matrix or any other one.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.ESM.Geometry;

public static class NifGeometryExtractor
{
    public static Matrix4x4 ShapeLocalMatrix(NifMeshInfo? mesh)
    {
        Matrix4x4 own;
        // With fewer than nine rotation values no rotation is used, only scale and then
        // translation. A null mesh gives identity before any parent is applied.
        if (mesh?.ShapeRotation == null || mesh.ShapeRotation.Length < 9)
        {
            float s = mesh != null && mesh.ShapeScale > 0f ? mesh.ShapeScale : 1f;
            NifVector3 t = mesh?.ShapeTranslation ?? default;
            own = Matrix4x4.CreateScale(s) * Matrix4x4.CreateTranslation(t.X, t.Y, t.Z);
            return ApplyParent(own, mesh?.ParentTransform);
        }

        var r = mesh.ShapeRotation;
        // A non-positive scale falls back to 1.
        float scale = mesh.ShapeScale > 0f ? mesh.ShapeScale : 1f;
        NifVector3 trans = mesh.ShapeTranslation;
        // The rotation values go in transposed, with r[0], r[3], r[6] on the first row. As a
        // result, v * M equals r read as a row-major 3x3 matrix applied to a column vector. Scale
        // multiplies every rotation term, and the translation fills the fourth row.
        own = new Matrix4x4(
            r[0] * scale, r[3] * scale, r[6] * scale, 0f,
            r[1] * scale, r[4] * scale, r[7] * scale, 0f,
            r[2] * scale, r[5] * scale, r[8] * scale, 0f,
            trans.X, trans.Y, trans.Z, 1f);
        return ApplyParent(own, mesh.ParentTransform);
    }

    /// <summary>
    /// Compose a shape's own transform with its parent transform, given as a
    /// row-major float[16]. Without a usable parent transform the shape's own
    /// transform is returned unchanged.
    /// </summary>
    private static Matrix4x4 ApplyParent(Matrix4x4 own, float[]? parent)
    {
        if (parent == null || parent.Length < 16) return own;
        // The sixteen values are copied in order, without the transposition used for the shape
        // rotation.
        var p = new Matrix4x4(
            parent[0], parent[1], parent[2], parent[3],
            parent[4], parent[5], parent[6], parent[7],
            parent[8], parent[9], parent[10], parent[11],
            parent[12], parent[13], parent[14], parent[15]);
        // The shape's own transform applies first, then the parent's.
        return own * p;
    }

    /// <summary>
    /// Scales first, then rotates about Z, Y and X by the negated angles, then translates. A
    /// non-positive scale is treated as 1.
    /// </summary>
    public static Matrix4x4 ReferenceMatrix(Vector3 position, Vector3 rotationRad, float scale)
    {
        if (scale <= 0f) scale = 1f;
        return Matrix4x4.CreateScale(scale)
               * Matrix4x4.CreateRotationZ(-rotationRad.Z)
               * Matrix4x4.CreateRotationY(-rotationRad.Y)
               * Matrix4x4.CreateRotationX(-rotationRad.X)
               * Matrix4x4.CreateTranslation(position);
    }

    public static Matrix4x4 WorldMatrix(NifMeshInfo mesh, Vector3 position, Vector3 rotationRad, float scale) =>
        ShapeLocalMatrix(mesh) * ReferenceMatrix(position, rotationRad, scale);

    /// <summary>
    /// Each mesh's vertices are transformed once by its local matrix and then shared by its
    /// triangles. Null or empty meshes are skipped, as are triangles with an index past the vertex
    /// array, and every triangle is tagged DeColliderExportedMesh. Output stops at maxTriangles
    /// across all meshes: with the default of 200,000, the mesh that reaches that count is cut off
    /// and later meshes are not read.
    /// </summary>
    public static List<Triangle> ExtractLocal(NifFile nif, int maxTriangles = 200_000)
    {
        var list = new List<Triangle>();
        if (nif == null) return list;

        foreach (var mesh in nif.Meshes)
        {
            if (mesh == null || mesh.Triangles.Count == 0 || mesh.Vertices.Count == 0) continue;
            var shapeMatrix = ShapeLocalMatrix(mesh);
            var verts = new Vector3[mesh.Vertices.Count];
            for (int i = 0; i < verts.Length; i++)
            {
                var v = mesh.Vertices[i];
                verts[i] = Vector3.Transform(new Vector3(v.X, v.Y, v.Z), shapeMatrix);
            }

            foreach (var tri in mesh.Triangles)
            {
                if (tri.A >= verts.Length || tri.B >= verts.Length || tri.C >= verts.Length) continue;
                list.Add(new Triangle(verts[tri.A], verts[tri.B], verts[tri.C], TriFlags.DeColliderExportedMesh));
                if (list.Count >= maxTriangles) return list;
            }
        }

        return list;
    }

    public static List<Triangle> TransformLocal(IReadOnlyList<Triangle> localTris, Vector3 position, Vector3 rotationRad,
        float scale, TriFlags extraFlags = TriFlags.None)
    {
        return TransformByMatrix(localTris, ReferenceMatrix(position, rotationRad, scale), extraFlags);
    }

    /// <summary>
    /// Flags are ORed, so each triangle keeps the flags it already has and gains extraFlags.
    /// </summary>
    public static List<Triangle> TransformByMatrix(IReadOnlyList<Triangle> localTris, Matrix4x4 m,
        TriFlags extraFlags = TriFlags.None)
    {
        var list = new List<Triangle>(localTris.Count);
        foreach (var t in localTris)
        {
            list.Add(new Triangle(
                Vector3.Transform(t.A, m),
                Vector3.Transform(t.B, m),
                Vector3.Transform(t.C, m),
                t.Flags | extraFlags));
        }

        return list;
    }

    /// <summary>
    /// Placement of a static collection part: the part's own unscaled
    /// placement followed by the reference's scaled placement.
    /// </summary>
    public static Matrix4x4 ScolPartMatrix(Vector3 partPos, Vector3 partRotRad, Vector3 refPos, Vector3 refRotRad,
        float refScale)
    {
        // The part's scale is fixed at 1; only the reference scale applies, after the part's own
        // placement.
        return ReferenceMatrix(partPos, partRotRad, 1f) * ReferenceMatrix(refPos, refRotRad, refScale);
    }

    /// <summary>Convenience: static NIF collision at a reference world transform.</summary>
    public static List<Triangle> ExtractWorld(NifFile nif, Vector3 position, Vector3 rotationRad, float scale)
    {
        var local = ExtractLocal(nif);
        // Passing TriFlags.None leaves each triangle with only the DeColliderExportedMesh tag set
        // by ExtractLocal.
        return TransformLocal(local, position, rotationRad, scale, TriFlags.None);
    }
}
