using Server76.Logic.ESM;
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;

namespace Server76.Logic.WorldSpaceSim.Geometry;

/// <summary>
/// Door collision with hinge-swing. A door panel is registered with a hinge pivot and its triangles relative to it.
/// Opening or closing rotates the triangles in place around the pivot.
/// </summary>
public sealed class SimDoor
{
	public uint FormId { get; }
	/// <summary>The door panel's lowest-surface (floor-contact) triangle nearest the panel center — door lookups
	/// match against it.</summary>
	public Triangle CenterTriangle { get; }


	private readonly Triangle[] _tris;
	/// <summary>
	/// Rotation rewrites these triangle objects in place, and the collision overlay holds this same
	/// reference.
	/// </summary>
	public IReadOnlyList<Triangle> Triangles => _tris; // overlay (CollisionWorld.AddOverlayGroup) takes this reference live
	private readonly Vector3 _pivot;
	/// <summary>
	/// Vertex offsets from the pivot in the closed pose. Every rotation starts from them, so
	/// repeated toggles do not drift.
	/// </summary>
	private readonly Vector3[] _a0, _b0, _c0;

	private const float OpenAngle = MathF.PI / 2f;

	public bool IsOpen { get; private set; }


	public SimDoor(uint formId, IReadOnlyList<Triangle> doorTriangles)
	{
		FormId = formId;
		_tris = new Triangle[doorTriangles.Count];
		for (int i = 0; i < _tris.Length; i++) _tris[i] = doorTriangles[i];
		_pivot = ComputeHingePivot(_tris);
		_a0 = new Vector3[_tris.Length]; _b0 = new Vector3[_tris.Length]; _c0 = new Vector3[_tris.Length];
		for (int i = 0; i < _tris.Length; i++)
		{
			_a0[i] = _tris[i].A - _pivot;
			_b0[i] = _tris[i].B - _pivot;
			_c0[i] = _tris[i].C - _pivot;
		}
		// Lowest real door surface + nearest the panel's flat center.
		CenterTriangle = PickBottomCenterTriangle(_tris);
	}


	/// <summary>Set the open state. Re-writes triangles by rotating around the hinge pivot.</summary>
	public bool SetOpen(bool open)
	{
		if (IsOpen == open) return false;
		// Open is a quarter turn about Z through the pivot; closed is angle 0, the registered
		// pose.
		Rotate(open ? OpenAngle : 0);
		IsOpen = open;
		return true;
	}

	private void Rotate(float angle)
	{
		Matrix4x4 rot = Matrix4x4.CreateFromAxisAngle(Vector3.UnitZ, angle);
		for (int i = 0; i < _tris.Length; i++)
		{
			_tris[i].A = Vector3.Transform(_a0[i], rot) + _pivot;
			_tris[i].B = Vector3.Transform(_b0[i], rot) + _pivot;
			_tris[i].C = Vector3.Transform(_c0[i], rot) + _pivot;
		}
	}

	private static Vector3 ComputeHingePivot(Triangle[] tris)
	{
		// Hinge at the min-X edge of the panel: average the verts on the min-X bound.
		float minX = float.PositiveInfinity;
		// The pivot is the mean of every vertex within 0.001 of the minimum X. Only an empty list
		// yields zero.
		foreach (var t in tris) { if (t.A.X < minX) minX = t.A.X; if (t.B.X < minX) minX = t.B.X; if (t.C.X < minX) minX = t.C.X; }
		var pivot = Vector3.Zero; int count = 0;
		foreach (var t in tris)
		{
			if (MathF.Abs(t.A.X - minX) <= 0.001f) { pivot += t.A; count++; }
			if (MathF.Abs(t.B.X - minX) <= 0.001f) { pivot += t.B; count++; }
			if (MathF.Abs(t.C.X - minX) <= 0.001f) { pivot += t.C; count++; }
		}
		return count > 0 ? pivot / count : Vector3.Zero;
	}

	/// <summary>
	/// Needs at least one triangle; AddDoor never passes an empty list.
	/// </summary>
	private static Triangle PickBottomCenterTriangle(Triangle[] tris)
	{
		float lo = float.PositiveInfinity;
		foreach (var t in tris)
		{
			if (t.A.Z < lo) lo = t.A.Z;
			if (t.B.Z < lo) lo = t.B.Z;
			if (t.C.Z < lo) lo = t.C.Z;
		}
		var bottom = new List<Triangle>(2);
		foreach (var t in tris)
			if (MathF.Abs(t.A.Z - lo) <= 0.001f && MathF.Abs(t.B.Z - lo) <= 0.001f && MathF.Abs(t.C.Z - lo) <= 0.001f)
				bottom.Add(t);
		if (bottom.Count == 0) // no single-plane floor ring — lowest average height overall
		{
			var best2 = tris[0]; float bestD2 = float.PositiveInfinity;
			foreach (var t in tris)
			{
				float d = (t.A.Z + t.B.Z + t.C.Z) / 3f;
				if (d < bestD2) { bestD2 = d; best2 = t; }
			}
			return best2;
		}
		// Here hinge is the mean of all vertices (the panel's middle), not the pivot; the floor
		// triangle closest to it in XY wins.
		Vector3 hinge = Vector3.Zero; int n = 0;
		foreach (var t in tris) { hinge += t.A + t.B + t.C; n += 3; }
		hinge /= n;
		var best = bottom[0]; float bestD = float.PositiveInfinity;
		foreach (var t in bottom)
		{
			var c = (t.A + t.B + t.C) / 3f;
			float d = Vector2.Distance(new Vector2(c.X, c.Y), new Vector2(hinge.X, hinge.Y));
			if (d < bestD) { bestD = d; best = t; }
		}
		return best;
	}
}
