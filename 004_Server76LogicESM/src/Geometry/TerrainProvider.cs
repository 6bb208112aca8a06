/*
 * Serves terrain from one BTD heightfield file as a process-wide singleton. The file is opened on
 * first use, and each cell's height grid is loaded when first asked for and kept in a bounded
 * cache. Callers can get a cell's triangles, its height range, a bilinear height sample, or
 * line-of-sight and ray-contact tests that march through the grid in 32-unit steps. Most queries
 * go through GetCell, which yields null when no file is open or the file lacks the cell; they then
 * return an empty mesh, false or maxRange.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.ESM.Geometry;

/// <summary>
/// Cell terrain samples only where a CELL references LAND — matching the client, which appends land
/// mesh only for cells that have it (CELL.txt). Unloaded/interior cells stay empty so VisionBlocksTable
/// can fall back to the forgiving bounds heuristic instead of invisible BTD wedges.
/// </summary>
public sealed class TerrainProvider
{
	const float CellSizeUnits = 4096f;
	const float SampleStep = 32f;
	const int MaxRaymarchSteps = 512;
	/// <summary>
	/// Cap on cached cells. A cache hit does not move its node, so eviction from the tail drops the
	/// earliest-inserted cell still cached.
	/// </summary>
	const int MaxCachedCells = 2048;
	const float TerrainEyeClearance = 48f;

	static readonly Lazy<TerrainProvider> _instance = new(() => new TerrainProvider());
	public static TerrainProvider Instance => _instance.Value;

	readonly object _lock = new();
	/// <summary>
	/// Cache hits read this without the lock; inserts and evictions change it only under _lock,
	/// together with _lru.
	/// </summary>
	readonly ConcurrentDictionary<(int x, int y), LinkedListNode<BtdCellHeights>> _byCell = new();
	readonly LinkedList<BtdCellHeights> _lru = new();
	BtdFile? _btd;
	bool _opened;

	private TerrainProvider() { }

	public bool Available => GetBtd() != null;

	//! Terrain triangles for one grid cell, or empty when the cell has no LAND (client parity).
	public IReadOnlyList<Triangle> BuildCellTerrain(int cellX, int cellY)
	{
		var cell = GetCell(cellX, cellY);
		return cell != null ? Triangulate(cell) : [];
	}

	public bool TryGetCellHeightRange(int cellX, int cellY, ref float min, ref float max)
	{
		// Both outputs are zeroed first, so a false return leaves them at 0.
		min = max = 0f;
		var cell = GetCell(cellX, cellY);
		if (cell == null)
			return false;
		min = cell.MinHeight;
		max = cell.MaxHeight;
		return true;
	}

	//! Vertical-band bounds in client game units (VERTEX.bt fixed-point decode, not BTD m → ÷8).
	public bool TryGetClientCellHeightBounds(int cellX, int cellY, out float min, out float max)
	{
		min = max = 0f;
		var btd = GetBtd();
		// Reads straight from the file rather than the cell cache, so these bounds come from a
		// different decode than MinHeight and MaxHeight.
		return btd != null && btd.TryGetCellHeightBounds(cellX, cellY, out min, out max);
	}

	/// <summary>Interpolated terrain height at (wx, wy), or false when the point is off this cell.</summary>
	public bool TrySampleHeight(int cellX, int cellY, float wx, float wy, out float z)
	{
		var cell = GetCell(cellX, cellY);
		if (cell == null)
		{
			z = 0;
			return false;
		}

		return TrySampleHeight(cell, wx, wy, out z);
	}

	public bool SegmentBlockedByTerrain(int cellX, int cellY, Vector3 a, Vector3 b)
	{
		var cell = GetCell(cellX, cellY);
		if (cell == null)
			return false;

		// Each endpoint is lifted to at least 48 units above the ground under it; an endpoint off
		// this cell keeps its own Z.
		float aZ = a.Z;
		if (TrySampleHeight(cell, a.X, a.Y, out var aTerrain))
			aZ = MathF.Max(a.Z, aTerrain + TerrainEyeClearance);

		float bZ = b.Z;
		if (TrySampleHeight(cell, b.X, b.Y, out var bTerrain))
			bZ = MathF.Max(b.Z, bTerrain + TerrainEyeClearance);

		var delta = b - a;
		var lenXY = MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
		// Example: a 1000-unit horizontal span gives 31 steps and samples t = 1/31 to 30/31. A
		// span under 32 units gets 1 step and no samples, so it is never blocked.
		var steps = Math.Clamp((int)(lenXY / SampleStep), 1, MaxRaymarchSteps);
		for (int s = 1; s < steps; s++)
		{
			var t = s / (float)steps;
			var p = a + delta * t;
			var rayZ = aZ + (bZ - aZ) * t;
			// Blocked only where the ray is more than 8 units below ground at an in-cell sample;
			// samples off the cell are skipped.
			if (TrySampleHeight(cell, p.X, p.Y, out var ground) && rayZ < ground - 8f)
				return true;
		}

		return false;
	}

	/// <summary>March along ray until ray drops into the heightfield; returns contact distance.</summary>
	public float TerrainRayDistance(int cellX, int cellY, Vector3 from, Vector3 dir, float maxRange)
	{
		var cell = GetCell(cellX, cellY);
		if (cell == null)
			return maxRange;

		// A start off the cell, or at or above ground, counts as above. A start below ground must
		// rise above it before a later dip counts as contact.
		bool wasAbove = !TrySampleHeight(cell, from.X, from.Y, out var gFirst) || from.Z >= gFirst;
		for (float d = SampleStep; d <= maxRange; d += SampleStep)
		{
			var p = from + dir * d;
			// Leaving the cell resets the state to above, so the first in-cell sample below ground
			// after re-entry is reported.
			if (!TrySampleHeight(cell, p.X, p.Y, out var ground))
			{
				wasAbove = true;
				continue;
			}

			bool above = p.Z >= ground;
			if (wasAbove && !above)
				return d;
			wasAbove = above;
		}

		return maxRange;
	}

	public static List<Triangle> Triangulate(BtdCellHeights cell)
	{
		var res = cell.Resolution;
		var tris = new List<Triangle>(2 * (res - 1) * (res - 1));
		if (res < 2)
			return tris;

		var origin = CellSpaceHelper.ToWorldSpace(new CellGrid(cell.CellX, cell.CellY), Vector3.Zero);
		// Heights are row-major, with i along X and j along Y. Example: res 33 gives 32 x 32
		// squares, a spacing of 128 units and 2048 triangles.
		var step = CellSizeUnits / (res - 1);

		Vector3 P(int i, int j) =>
			new(origin.X + i * step, origin.Y + j * step, cell.Heights[j * res + i]);

		for (int j = 0; j < res - 1; j++)
		{
			for (int i = 0; i < res - 1; i++)
			{
				var a = P(i, j);
				var b = P(i + 1, j);
				var c = P(i, j + 1);
				var d = P(i + 1, j + 1);
				const TriFlags f = TriFlags.BelowVisionCutoff;
				// Each square is split along its a-d diagonal, and both halves carry
				// BelowVisionCutoff.
				tris.Add(new Triangle(a, b, d, f, 0));
				tris.Add(new Triangle(a, d, c, f, 0));
			}
		}

		return tris;
	}

	public static bool TrySampleHeight(BtdCellHeights cell, float wx, float wy, out float z)
	{
		z = 0;
		var res = cell.Resolution;
		if (res < 2)
			return false;

		var origin = CellSpaceHelper.ToWorldSpace(new CellGrid(cell.CellX, cell.CellY), Vector3.Zero);
		var step = CellSizeUnits / (res - 1);
		float fi = (wx - origin.X) / step;
		float fj = (wy - origin.Y) / step;
		if (fi < 0 || fj < 0 || fi > res - 1 || fj > res - 1)
			return false;

		// Clamping to res-2 makes a point on the far edge use the last square with u or v of 1.
		// Example: res 33, 200 units in gives fi 1.5625, i0 1, u 0.5625.
		int i0 = Math.Min((int)fi, res - 2);
		int j0 = Math.Min((int)fj, res - 2);
		float u = fi - i0;
		float v = fj - j0;
		float h00 = cell.Heights[j0 * res + i0];
		float h10 = cell.Heights[j0 * res + i0 + 1];
		float h01 = cell.Heights[(j0 + 1) * res + i0];
		float h11 = cell.Heights[(j0 + 1) * res + i0 + 1];
		float h0 = h00 + (h10 - h00) * u;
		float h1 = h01 + (h11 - h01) * u;
		z = h0 + (h1 - h0) * v;
		return true;
	}

	BtdCellHeights? GetCell(int cellX, int cellY)
	{
		var btd = GetBtd();
		if (btd == null || !btd.HasCell(cellX, cellY))
			return null;

		var key = (cellX, cellY);
		if (_byCell.TryGetValue(key, out var existing))
			return existing.Value;

		// The load runs outside the lock, so two threads that miss together may both load; the
		// re-check below returns whichever node was inserted first.
		if (!btd.TryGetCell(cellX, cellY, out var cell))
			return null;

		lock (_lock)
		{
			if (_byCell.TryGetValue(key, out existing))
				return existing.Value;

			var node = new LinkedListNode<BtdCellHeights>(cell);
			_lru.AddFirst(node);
			_byCell[key] = node;

			while (_lru.Count > MaxCachedCells && _lru.Last != null)
			{
				var old = _lru.Last;
				_lru.RemoveLast();
				_byCell.TryRemove((old.Value.CellX, old.Value.CellY), out _);
			}
		}

		return cell;
	}

	BtdFile? GetBtd()
	{
		if (_opened)
			return _btd;

		lock (_lock)
		{
			if (_opened)
				return _btd;
			var root = Settings.Instance?.DataDirectory;
			if (!string.IsNullOrWhiteSpace(root))
				_btd = BtdFile.Open(PathHelper.Combine(root, "Terrain", "Appalachia.btd"));
			// Set even when no data directory is configured or Open yields null, so in those cases
			// no second open is tried.
			_opened = true;
		}

		return _btd;
	}
}
