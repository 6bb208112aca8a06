using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.ESM;

/// <summary>
/// Applies FaceGen FGGS morph vectors as geometry displacement at compose time. Each
/// non-zero position delta on a morph region is scattered to the vertices weighted by
/// their skin-bone weights on that region's bones — "the mesh pushed toward where the
/// morph wants it". Scale is the unit factor applied to the deltas.
///
/// Any unknown/unmapped region, missing bone, or zero delta is a no-op for that morph.
/// </summary>
public static class FaceMorphApplier
{
    // Region name -> NIF bone name suffixes that can move it. Suffixes match by EndsWith
    // (case-insensitive).
    private static readonly Dictionary<string, string[]> RegionBones = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Eyebrows - Full"]  = new[] { "_MasterEyebrow" },
        ["Eyebrows - Inner"] = new[] { "_EyebrowIn" },
        ["Eyebrows - Outer"] = new[] { "_EyebrowOut" },
        ["Eyebrows - Middle"] = new[] { "_EyebrowMid" },
        ["Cheekbones"]       = new[] { "_Cheekbone" },
        ["Cheekbones - Back"] = new[] { "_CheekBoneBack" },
        ["Cheeks"]           = new[] { "_Cheek" },
        ["Ears - Full"]       = new[] { "_Ear" },
        ["Ears - Top"]        = new[] { "_EarTop" },
        ["Ears - Middle"]     = new[] { "_EarMid" },
        ["Earlobes"]          = new[] { "_EarBot" },
        ["Nose - Full"]       = new[] { "_MasterNose", "_Nose" },
        ["Nose - Tip"]        = new[] { "_Nose" },
        ["Nose - Bridge"]     = new[] { "_Nose_Bridge" },
        ["Nose - Ridge"]      = new[] { "_Nose_Bridge" },
        ["Nostrils"]          = new[] { "_Nostril" },
        ["Jaw - Outer"]       = new[] { "_JawSide" },
        ["Jaw - Middle"]      = new[] { "_JawMid" },
        ["Temples"]           = new[] { "_Temple" },
        ["Chin"]              = new[] { "_Chin" },
        ["Neck"]              = new[] { "_NeckMuscle", "_Neckmuscle2", "Adam'sApple" },
        ["Eyes"]              = new[] { "_Eye" },
        ["Mouth - Full"]      = new[] { "_MasterMouth" },
        ["Mouth - Corners"]   = new[] { "_MouthCorner" },
        ["Mouth - Top"]       = new[] { "_MouthTop" },
        ["Mouth - Bottom"]    = new[] { "_MouthBot" },
        ["Forehead"]          = new[] { "_ForeheadMid" },
        ["Face - Lower"]      = new[] { "_MasterBot" },
        ["Jowls - Upper"]     = new[] { "_Dimple" },
        ["Jowls - Lower"]     = new[] { "_SideNodeFat" },
        ["Eyelids - Top"]     = new[] { "_Eyelid_Top" },
        ["Eyelids - Bottom"]  = new[] { "_Eyelid_Bot" },
    };

    // Default unit factor from FGGS morph deltas to NIF geometry.
    public const float MorphScale = 0.5f;

    /// <summary>Applies all morphs in place to the skinned meshes. <paramref name="useBindRotation"/>
    /// is off by default: the FGGS delta is then applied as-is in head-local space instead of
    /// being rotated by the bone's rotation.</summary>
    public static void Apply(NifFile nif, IReadOnlyList<FaceMorph> morphs, float scale = MorphScale, bool useBindRotation = false)
    {
        // A null mesh, a null morph list or an empty morph list leaves the mesh untouched.
        if (nif == null || morphs == null || morphs.Count == 0) return;
        foreach (var mesh in nif.Meshes) ApplyToMesh(mesh, morphs, scale, useBindRotation);
    }

    private static void ApplyToMesh(NifMeshInfo mesh, IReadOnlyList<FaceMorph> morphs, float scale, bool useBindRotation)
    {
        // Meshes without skin data are never moved.
        if (!mesh.HasSkin) return;
        var names = mesh.SkinBoneNames;
        var rots = mesh.SkinBoneRotations;

        // Net delta per matched bone; each vertex then takes the skin-weighted sum.
        var boneDelta = new (float x, float y, float z)[names.Length];
        bool any = false;

        foreach (var m in morphs)
        {
            // A null region becomes "", which is not in the table, so that morph is skipped.
            if (!RegionBones.TryGetValue(m.Region ?? "", out string[] suffixes)) continue;
            var (dx, dy, dz) = m.Translation;
            if (dx == 0f && dy == 0f && dz == 0f) continue;
            for (int b = 0; b < names.Length; b++)
            {
                // EndsWith matching keeps "_Nose" from catching "_Nose_Bridge" and "_Cheek" from
                // catching "_Cheekbone". One morph can still hit several bones, and each gets the
                // full delta.
                if (!MatchesAny(names[b], suffixes)) continue;
                float tx = dx, ty = dy, tz = dz;
                // Bones with "_R_" in the name get X mirrored. Example: dx = 2 at scale 0.5 gives
                // +1 on the left bone and -1 on the right.
                if (names[b].IndexOf("_R_", StringComparison.OrdinalIgnoreCase) >= 0) tx = -tx;
                tx *= scale; ty *= scale; tz *= scale;
                float px, py, pz;
                if (useBindRotation) { var r = Rotate(rots, b, tx, ty, tz); px = r.Item1; py = r.Item2; pz = r.Item3; }
                else { px = tx; py = ty; pz = tz; }
                // Deltas add up, so several morphs on the same bone sum.
                boneDelta[b].x += px; boneDelta[b].y += py; boneDelta[b].z += pz;
                any = true;
            }
        }
        // When no morph matched a bone, vertices are left exactly as they were.
        if (!any) return;

        for (int v = 0; v < mesh.Vertices.Count; v++)
        {
            float dx = 0, dy = 0, dz = 0;
            // BoneWeights and BoneIndices hold four influences per vertex, at v * 4 + i.
            for (int i = 0; i < 4; i++)
            {
                // Weights are not normalised here. Example: 0.6 on a bone with delta (1,0,0) plus
                // 0.4 on one with (0,1,0) gives (0.6,0.4,0).
                float w = mesh.BoneWeights[v * 4 + i];
                if (w == 0f) continue;
                int b = mesh.BoneIndices[v * 4 + i];
                // An influence pointing outside the skin bone list is ignored.
                if (b < 0 || b >= boneDelta.Length) continue;
                dx += w * boneDelta[b].x; dy += w * boneDelta[b].y; dz += w * boneDelta[b].z;
            }
            if (dx != 0f || dy != 0f || dz != 0f)
            {
                var p = mesh.Vertices[v];
                mesh.Vertices[v] = new NifVector3(p.X + dx, p.Y + dy, p.Z + dz);
            }
        }
    }

    /// <summary>Bone's rotation (nine floats per bone) applied to a vector. Falls back to the
    /// unrotated vector when the bone has no rotation entry.</summary>
    private static (float, float, float) Rotate(float[] rots, int b, float tx, float ty, float tz)
    {
        // Each bone has a row-major 3x3 block at b * 9. A missing or short array returns the
        // vector unrotated.
        if (rots == null || (b + 1) * 9 > rots.Length) return (tx, ty, tz);
        int o = b * 9;
        return (
            rots[o + 0] * tx + rots[o + 1] * ty + rots[o + 2] * tz,
            rots[o + 3] * tx + rots[o + 4] * ty + rots[o + 5] * tz,
            rots[o + 6] * tx + rots[o + 7] * ty + rots[o + 8] * tz);
    }

    /// <summary>
    /// Carries the head morph over to an attachment mesh: each target vertex takes the
    /// displacement of its nearest rest-pose head vertex.
    /// </summary>
    public static void TransferToAttachment(IReadOnlyList<NifVector3> headRest, IReadOnlyList<NifVector3> headDisp, NifMeshInfo target)
    {
        // Brute-force nearest search costs target vertices times head vertices. headDisp is read
        // at the same index as headRest, so it needs at least as many entries.
        if (headRest == null || headDisp == null || headRest.Count == 0 || target?.Vertices == null) return;
        for (int i = 0; i < target.Vertices.Count; i++)
        {
            var p = target.Vertices[i];
            int best = -1; float bestD = float.MaxValue;
            for (int j = 0; j < headRest.Count; j++)
            {
                var r = headRest[j];
                float d = (r.X - p.X) * (r.X - p.X) + (r.Y - p.Y) * (r.Y - p.Y) + (r.Z - p.Z) * (r.Z - p.Z);
                // Strict < keeps the first vertex on a tie.
                if (d < bestD) { bestD = d; best = j; }
            }
            // best stays -1 only when no distance compares below float.MaxValue, for example with
            // NaN coordinates.
            if (best < 0) continue;
            var hd = headDisp[best];
            target.Vertices[i] = new NifVector3(p.X + hd.X, p.Y + hd.Y, p.Z + hd.Z);
        }
    }

    private static bool MatchesAny(string boneName, string[] suffixes)
    {
        if (string.IsNullOrEmpty(boneName)) return false;
        foreach (var s in suffixes)
            if (boneName.EndsWith(s, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
