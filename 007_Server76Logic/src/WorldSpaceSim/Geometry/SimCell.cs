using Server76.Logic.ESM;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Logic.WorldSpaceSim.Geometry;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.WorldSpaceSim.Entities;
using CellGrid = Server76.Common.Common.CellGrid;
using Box = Server76.Common.Common.Box;

namespace Server76.Logic.WorldSpaceSim.Geometry
{
	/// <summary>
	/// One map cell: collision world, walkable nav graph and, for exterior cells, the terrain grid
	/// at Grid.X/Grid.Y, queried together. Every public query refreshes LastTouched.
	/// </summary>
	public sealed class SimCell
	{
		public uint LocationId { get; }
		public CellGrid Grid { get; }
		public bool IsExterior { get; }
		public bool IsLoaded { get; internal set; }
		public DateTime LastTouched { get; private set; }
		/// <summary>
		/// Volatile so readers pick up the new graph after RebuildNav swaps it, without taking a
		/// lock.
		/// </summary>
		private volatile NavGraph _nav;
		/// <summary>Immutable nav graph snapshot. Swap wholesale when geometry changes; never mutate in place.</summary>
		public NavGraph Nav => _nav;
		/// <summary>
		/// Kept so every rebuild starts from the original triangles; synthesized triangles from
		/// earlier rebuilds never pile up.
		/// </summary>
		private readonly Triangle[] _baseNavTris;
		public CollisionWorld Collision { get; }
		internal volatile Dictionary<int, NavPortal[]> PortalMap;
		/// <summary>
		/// PortalMap is read once into a local, so a concurrent swap cannot land between the null
		/// check and the lookup. Null means no map or no entry.
		/// </summary>
		internal NavPortal[] PortalsFor(int tri)
		{
			var m = PortalMap;
			return m != null && m.TryGetValue(tri, out var v) ? v : null;
		}
		internal int Slot = -1; // neighbor-grid slot for door hot-swap current-faces refresh
		private readonly List<SimDoor> _doors = new List<SimDoor>();
		private readonly object _doorLock = new object();
		/// <summary>
		/// Mirrors _doors.Count, written only under _doorLock, so IsDoorOpen can return early
		/// without locking.
		/// </summary>
		private volatile int _doorCount;

		private const float DoorMatchRadius = 128f;
		private const float DoorNavMatchRadius = 160f;
		private const float HeightProbeTop = 65000f;
		private const float HeightProbeBottom = -16000f;
		private const float DegToRad = 0.017453292f;

		public SimCell(uint locationId, CellGrid grid, bool isExterior, NavGraph nav, CollisionWorld collision)
		{
			LocationId = locationId;
			Grid = grid;
			IsExterior = isExterior;
			_nav = nav;
			_baseNavTris = nav?.Source ?? Array.Empty<Triangle>();
			Collision = collision;
			LastTouched = DateTime.Now;
			// Headroom is attached before IsLoaded is set.
			_nav?.AttachHeadroom(ComputeHeadroom()); // plot stretch-lane eligibility (step 9)
			IsLoaded = true;
		}

		/// <summary>Re-voxelise the walkability graph with extra triangles without touching the collision
		/// world. Replaces the whole graph atomically.</summary>
		public void RebuildNav(IReadOnlyList<Triangle> synthesizedTris)
		{
			List<Triangle> src;
			if (synthesizedTris == null || synthesizedTris.Count == 0)
				src = new List<Triangle>(_baseNavTris);
			else
			{
				src = new List<Triangle>(_baseNavTris.Length + synthesizedTris.Count);
				src.AddRange(_baseNavTris);
				src.AddRange(synthesizedTris);
			}
			// The new graph is completed, headroom included, before one assignment publishes it,
			// so readers never see a graph without headroom.
			var fresh = new NavGraph(src);
			fresh.CopySourceFrom(_nav);
			// Footholds/planks changed → headroom depends on their geometry.
			fresh.AttachHeadroom(ComputeHeadroomFor(fresh));
			_nav = fresh;
			Touch();
		}

		private void Touch() => LastTouched = DateTime.Now;

		// —— Perception (step 5) ——

		/// <summary>True when no static blocker sits on the segment AND (exterior) terrain doesn't cross it.</summary>
		public bool LineOfSight(Vector3 a, Vector3 b)
		{
			Touch();
			if (!Collision.SegmentClear(a, b)) return false;
			if (IsExterior && TerrainProvider.Instance.SegmentBlockedByTerrain(Grid.X, Grid.Y, a, b)) return false;
			return true;
		}

		/// <summary>Body-pass test along the segment from a to b. Stricter than the center-ray LineOfSight.</summary>
		public bool MovementBlocked(Vector3 a, Vector3 b)
		{
			Touch();
			Vector3 d = b - a;
			float len = d.Length();
			// A near-zero segment counts as unblocked and is never cast.
			if (len < 1e-4f) return false;
			return Collision.Raycast(a, d, len, true, true).Hit;
		}

		/// <summary>What stands between a and b — solid: owner refid, terrain, or "clear" (diagnostics).</summary>
		public string LineOfSightBlocker(Vector3 a, Vector3 b)
		{
			uint owner = Collision.SegmentBlockerOwner(a, b);
			if (owner != 0) return "solid:" + TypeHelpers.ToHex(owner);
			if (IsExterior && TerrainProvider.Instance.SegmentBlockedByTerrain(Grid.X, Grid.Y, a, b)) return "terrain";
			return "clear";
		}

		/// <summary>Nearest surface along a ray: static clip + (exterior) terrain grid. Distance = maxRange on miss.</summary>
		public RayHit Raycast(Vector3 from, Vector3 dir, float maxRange)
		{
			Touch();
			RayHit hit = Collision.Raycast(from, dir, maxRange);
			// Terrain is searched only up to the collision hit and replaces it only when strictly
			// closer.
			float maxT = hit.Hit ? hit.Distance : maxRange;
			if (IsExterior)
			{
				float dl = dir.Length();
				// The direction is normalised so the terrain distance is measured in world units
				// along the ray.
				Vector3 ndir = dl > 1e-6f ? dir / dl : dir;
				float th = TerrainProvider.Instance.TerrainRayDistance(Grid.X, Grid.Y, from, ndir, maxT);
				if (th < maxT)
				{
					Vector3 p = from + ndir * th;
					return new RayHit(true, th, p, TerrainNormal(p), SurfaceKind.Terrain, 0u);
				}
			}
			return hit;
		}

		/// <summary>Scalar distance along an occlusion ray, hits and misses both capped at maxRange. A miss means
		/// clear air.</summary>
		public float RayDistance(Vector3 from, Vector3 dir, float maxRange)
		{
			RayHit h = Raycast(from, dir, maxRange);
			return h.Hit ? h.Distance : maxRange;
		}

		// —— Nav height ——

		/// <summary>Ground Z under a position: nav surface → exterior terrain grid → collision downcast → passthrough.</summary>
		public float Height(Vector3 position)
		{
			Touch();
			if (Nav != null && Nav.SampleHeight(position, out var h)) return h;
			if (IsExterior && TerrainProvider.Instance.TrySampleHeight(Grid.X, Grid.Y, position.X, position.Y, out var th)) return th;
			if (Collision.SampleHeight(position, HeightProbeBottom, HeightProbeTop, out var ch)) return ch;
			return position.Z;
		}

		/// <summary>Stand height at the agent's given bottom, allowing a step UP onto a higher surface.
		/// Returns Height(position) when nothing higher lies within maxStepUp.</summary>
		public float WalkHeight(Vector3 position, float maxStepUp)
		{
			float feet = Height(position);
			if (maxStepUp <= 0f || Collision.TriangleCount == 0) return feet;
			float top = position.Z + maxStepUp;
			// Needs room above feet + 2 to step onto. Example: feet 100, Z 100, maxStepUp 30
			// samples between 102 and 130.
			if (top <= feet + 2f) return feet;
			var high = new Vector3(position.X, position.Y, top);
			if (Collision.SampleHeight(high, feet + 2, top, out var up) && up > feet) return up;
			return feet;
		}

		/// <summary>Ceiling distance above a point, capped at maxProbe.</summary>
		public float CeilingDistance(Vector3 from, float maxProbe)
		{
			Touch();
			// Starts 16 units up so the floor under the point is not hit; the distance is measured
			// from that raised start.
			return Collision.RayDistance(from + new Vector3(0, 0, 16f), Vector3.UnitZ, maxProbe, true);
		}

		// —— Doors ——

		/// <summary>Register a door panel for hinge-swing collision swap. The panel becomes an overlay group keyed by
		/// its refid until it is opened.</summary>
		public void AddDoor(uint formId, IReadOnlyList<Triangle> triangles)
		{
			if (triangles == null || triangles.Count == 0) return;
			var door = new SimDoor(formId, triangles);
			lock (_doorLock)
			{
				_doors.Add(door);
				_doorCount = _doors.Count;
			}
			// The overlay is registered outside the lock.
			Collision.AddOverlayGroup(formId, door.Triangles);
		}

		/// <summary>Register a door from its base object's geometry, falling back to its object bounds.</summary>
		public void AddDoor(uint formId, uint baseFormId, Vector3 position, Vector3 rotation, float scale, ObjectboundsStruct bounds)
		{
			// A zero scale is treated as 1 so the geometry does not collapse.
			if (scale == 0f) scale = 1f;
			Vector3 rad = rotation * DegToRad;
			if (baseFormId != 0)
			{
				List<Triangle> tris = GeometrySource.TrianglesForObject(baseFormId, position, rad, scale);
				if (tris.Count > 0)
				{
					// Flags are set before registration so the overlay carries door triangles.
					foreach (var t in tris) t.Flags |= TriFlags.Door;
					AddDoor(formId, tris);
					return;
				}
			}
			AddDoorFromBounds(formId, position, rotation, scale, bounds);
		}

		private void AddDoorFromBounds(uint formId, Vector3 position, Vector3 rotation, float scale, ObjectboundsStruct bounds)
		{
			// Zero width becomes 12. A negative width flips width and depth to positive; height is
			// left as given.
			if (bounds.Width == 0f)
				bounds.Width = 12f;
			else if (bounds.Width < 0f)
			{
				bounds.Width = MathF.Abs(bounds.Width);
				bounds.Depth = MathF.Abs(bounds.Depth);
			}
			float w = bounds.Width * scale;
			float d = bounds.Depth * scale;
			float h = bounds.Height * scale;
			var offset = new Vector3(bounds.PositionX, bounds.PositionY, bounds.PositionZ);
			// The offset acts as the box's minimum corner. Example: offset (-10,-2,0), w 20, d 4,
			// h 100, scale 1 gives center = position + (0,0,50).
			Vector3 center = position + offset * scale + new Vector3(w / 2f, d / 2f, h / 2f);
			float[] rot = TypeHelpers.ToFloat(rotation);
			var box = new Box(center, w, d, h, rot[0] * DegToRad, rot[1] * DegToRad, rot[2] * DegToRad);
			AddDoor(formId, box.GenerateTriangles(false, TriFlags.Door));
		}

		public void ToggleDoor(Vector3 position, bool open) => ToggleDoor(0u, position, open);

		/// <summary>Open or close a door by refid, or the nearest door to the position within the match radius.</summary>
		public void ToggleDoor(uint doorId, Vector3 position, bool open)
		{
			Touch();
			SimDoor door = null;
			lock (_doorLock)
			{
				if (doorId != 0)
				{
					foreach (var d in _doors)
					{
						if (d.FormId == doorId) { door = d; break; }
					}
				}
				if (door == null)
				{
					float best = DoorMatchRadius * DoorMatchRadius;
					foreach (var d in _doors)
					{
						float dist = Vector3.DistanceSquared(d.CenterTriangle.Center, position);
						if (dist < best) { best = dist; door = d; }
					}
				}
			}
			if (door == null) return;
			// SetOpen returns false when the state already matches, so the overlay is never
			// removed or added twice.
			if (!door.SetOpen(open)) return;
			// Opening drops the collision group. Closing re-adds the same triangles, which SetOpen
			// has just rotated back.
			if (open) Collision.RemoveOverlayGroup(door.FormId);
			else Collision.AddOverlayGroup(door.FormId, door.Triangles);
		}

		/// <summary>Whether the door nearest to the given nav triangle is open.</summary>
		public bool IsDoorOpen(Triangle doorTriangle)
		{
			// Uses a wider radius (160) than ToggleDoor. With no door in range the answer is
			// closed.
			if (_doorCount == 0 || doorTriangle is null) return false;
			Vector3 c = doorTriangle.Center;
			lock (_doorLock)
			{
				SimDoor nearest = null;
				float best = DoorNavMatchRadius * DoorNavMatchRadius;
				foreach (var d in _doors)
				{
					float dist = Vector3.DistanceSquared(d.CenterTriangle.Center, c);
					if (dist < best) { best = dist; nearest = d; }
				}
				return nearest?.IsOpen ?? false;
			}
		}

		// =====================================================================
		//  Destructible lifecycle
		// =====================================================================

		/// <summary>Remove a destructible's collision by its form id.</summary>
		public void RemoveDestructible(uint formId)
		{
			Collision.MarkRemoved(formId);
		}

		// =====================================================================
		//  Headroom (step 9): written at warm-up, read lock-free after
		// =====================================================================

		/// <summary>Ceiling clear-above distance cap for every nav triangle. "No ceiling" caps at HeadroomCap.</summary>
		private const float HeadroomCap = 1024f;

		/// <summary>Step-up grounding tolerance: any surface within this of the agent's feet is "ground".</summary>
		private const float StepLedgeEpsilon = 2f;

		private float[] ComputeHeadroom() => ComputeHeadroomFor(_nav);

		private float[] ComputeHeadroomFor(NavGraph nav)
		{
			// An empty or missing graph yields an empty array.
			if (nav == null || nav.Count == 0) return Array.Empty<float>();
			int n = nav.Count;
			var hr = new float[n];
			var up = new Vector3(0, 0, 16f);
			// At least 2 workers, at most half the cores.
			var pOpts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) };
			System.Threading.Tasks.Parallel.For(0, n, pOpts, i =>
			{
				Triangle t = nav.Source[i];
				Vector3 c = nav.Centroid[i];
				// centroid + the three inset probes
				float h = Collision.RayDistance(c + up, Vector3.UnitZ, HeadroomCap, true);
				h = MathF.Max(h, Collision.RayDistance(Vector3.Lerp(c, t.A, 0.6f) + up, Vector3.UnitZ, HeadroomCap, true));
				h = MathF.Max(h, Collision.RayDistance(Vector3.Lerp(c, t.B, 0.6f) + up, Vector3.UnitZ, HeadroomCap, true));
				h = MathF.Max(h, Collision.RayDistance(Vector3.Lerp(c, t.C, 0.6f) + up, Vector3.UnitZ, HeadroomCap, true));
				// Each iteration writes only its own slot, so no lock is needed.
				hr[i] = h;
			});
			return hr;
		}

		/// <summary>
		/// Central difference over 64 units, falling back to straight up if any sample fails.
		/// Example: hl 0, hr 64 gives x-slope 1, normal (-1,0,1)/√2.
		/// </summary>
		private Vector3 TerrainNormal(Vector3 p)
		{
			if (!TerrainProvider.Instance.TrySampleHeight(Grid.X, Grid.Y, p.X - 32, p.Y, out var hl)
				|| !TerrainProvider.Instance.TrySampleHeight(Grid.X, Grid.Y, p.X + 32, p.Y, out var hr)
				|| !TerrainProvider.Instance.TrySampleHeight(Grid.X, Grid.Y, p.X, p.Y - 32, out var hd)
				|| !TerrainProvider.Instance.TrySampleHeight(Grid.X, Grid.Y, p.X, p.Y + 32, out var hu)) return Vector3.UnitZ;
			return Vector3.Normalize(new Vector3(-(hr - hl) / 64f, -(hu - hd) / 64f, 1f));
		}
	}
}
