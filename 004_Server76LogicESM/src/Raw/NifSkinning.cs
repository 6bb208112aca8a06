/*
 * Skins a mesh onto a skeleton. Each skin bone's palette matrix is its stored bind matrix times
 * the matching skeleton bone's world, and each point is the weighted sum of up to four palette
 * transforms.
 */
#nullable disable
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.ESM.Raw
{
    public static class NifSkinning
    {
        public static List<NifVector3> SkinToSkeleton(NifMeshInfo mesh, NifSkeleton skeleton, out int matched, out int total)
            => SkinVertices(mesh, skeleton, mesh?.Vertices, out matched, out total);

        /// <summary>Skin any parallel array expressed in the mesh's bind vertex space.</summary>
        public static List<NifVector3> SkinVertices(NifMeshInfo mesh, NifSkeleton skeleton, IReadOnlyList<NifVector3> source,
            out int matched, out int total)
        {
            matched = 0; total = 0;
            if (mesh is null || skeleton is null || source is null || !mesh.HasSkin || mesh.SkinBoneBind is null
                || mesh.SkinBoneNames is null || mesh.BoneWeights is null || mesh.BoneIndices is null) return null;
            // total counts every skin bone name; matched counts only those with complete bind data
            // and a bone of the same name in the skeleton.
            total = mesh.SkinBoneNames.Length;
            var palette = new Matrix4x4[total]; var resolved = new bool[total];
            for (int i = 0; i < total; i++)
            {
                if (i * 16 + 15 >= mesh.SkinBoneBind.Length || !skeleton.TryGetBoneWorld(mesh.SkinBoneNames[i], out var bw)) continue;
                palette[i] = ToMatrix(mesh.SkinBoneBind, i * 16) * bw;
                resolved[i] = true; matched++;
            }
            // With no bone resolved there is nothing to skin against, so null is returned even
            // though total has been set.
            if (matched == 0) return null;
            int count = source.Count;
            var skinned = new List<NifVector3>(count);
            for (int i = 0; i < count; i++)
            {
                var v = source[i]; var p = new Vector3(v.X, v.Y, v.Z);
                var skinnedPoint = Vector3.Zero;
                float wSum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    int slot = i * 4 + k;
                    if (slot >= mesh.BoneWeights.Length) break;
                    float w = mesh.BoneWeights[slot];
                    int ix = mesh.BoneIndices[slot];
                    // Influences with non-positive weight, an out-of-range index, or an unresolved
                    // bone are dropped.
                    if (w <= 0f || ix < 0 || ix >= total || !resolved[ix]) continue;
                    // The weighted sum is not divided by wSum. With weights 0.75 and 0.25 the
                    // point is 0.75·p·PA + 0.25·p·PB.
                    skinnedPoint += w * Vector3.Transform(p, palette[ix]);
                    wSum += w;
                }
                // A point with no usable influence follows the first resolved bone alone, so it is
                // not left at its bind position.
                if (wSum <= 0f) { int first = System.Array.IndexOf(resolved, true); skinnedPoint = first >= 0 ? Vector3.Transform(p, palette[first]) : p; }
                skinned.Add(new NifVector3(skinnedPoint.X, skinnedPoint.Y, skinnedPoint.Z));
            }
            return skinned;
        }

        /// <summary>
        /// Reads sixteen floats in order into M11 through M44.
        /// </summary>
        private static Matrix4x4 ToMatrix(float[] m, int o) => new Matrix4x4(
            m[o + 0], m[o + 1], m[o + 2], m[o + 3],
            m[o + 4], m[o + 5], m[o + 6], m[o + 7],
            m[o + 8], m[o + 9], m[o + 10], m[o + 11],
            m[o + 12], m[o + 13], m[o + 14], m[o + 15]);
    }
}
