/*
 * Builds per-cell water heights for the Appalachia worldspace and answers whether a cell has water
 * and at what height. Prep must run first: it loads the worldspace's paired location and height
 * lists, then copies usable entries into the elevated and swim tables. TryResolveCellWaterHeight
 * walks a chain of fallbacks, checks the result against the client's terrain bounds, and caches
 * each success in swimHeights, which TryGetSwimHeight reads before falling back to the raw
 * worldspace entries.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Managers;

public class WaterManager(WorldStateService world)
{
    /// <summary>
    /// Keyed as (Y, X) in the worldspace's own coordinate order, so every lookup swaps the grid's X
    /// and Y.
    /// </summary>
    private readonly Dictionary<(int, int), float> waterLookup = new();

    /// <summary>
    /// Holds only cells with a usable height; TryAdd keeps the first value for a grid.
    /// </summary>
    private readonly Dictionary<CellGrid, float> elevatedHeights = new();

    /// <summary>
    /// The only concurrent table, and the only one written after Prep.
    /// </summary>
    private readonly ConcurrentDictionary<CellGrid, float> swimHeights = new();

    /// <summary>
    /// float.MaxValue throughout this class means no height was set.
    /// </summary>
    private float defaultWaterHeight = float.MaxValue;

    /// <summary>
    /// A cell water height at or above this counts as unset, so the worldspace default is used
    /// instead.
    /// </summary>
    private const float ClientPlaceholderWaterHeight = 2147483648f;

    private const float MinDefaultWaterDepth = 2f;

    public int ElevatedCount => elevatedHeights.Count;

    public void Prep()
    {
        // Guard against a second call once either table holds entries.
        if (waterLookup.Count != 0 || elevatedHeights.Count != 0)
            return;

        var apWorldSpace = world.DataService.Get<WRLD>(WorldStateService.Appalachia);
        if (apWorldSpace == null)
        {
            Logging.Write(LogLevel.Warning, "WaterManager: no worldspace record to build water heights from.");
            return;
        }

        defaultWaterHeight = apWorldSpace.Landdata?.Defaultwaterheight ?? float.MaxValue;

        var locations = apWorldSpace.Cellwaterheightlocations;
        var heights = apWorldSpace.Waterheights;
        // Pairs the lists by index and stops at the shorter one; a repeated location keeps the
        // later height.
        for (var i = 0; i < locations.Count && i < heights.Count; i++)
        {
            var loc = locations[i];
            if (loc != null && loc.Length >= 2)
                waterLookup[(loc[0], loc[1])] = heights[i];
        }

        foreach (var lookup in waterLookup)
        {
            var height = lookup.Value;
            // Both 0 and float.MaxValue mean the entry has no elevated water.
            if (height == float.MaxValue || height == 0)
                continue;
            var grid = new CellGrid(lookup.Key.Item2, lookup.Key.Item1);

            var cell = world.ESM.GetExteriorCellAtGrid(grid.X, grid.Y);
            // For these cells the cell's own height replaces the worldspace entry, and a missing
            // cell height drops the cell instead of falling back.
            if (cell != null && cell.Flags.HasFlag(CellFlags.BehaveLikeExterior))
            {
                var cellWater = cell.Waterheight;
                if (cellWater == float.MaxValue || cellWater == 0)
                    continue;
                height = cellWater;
            }

            if (elevatedHeights.TryAdd(grid, height))
                swimHeights[grid] = height;
        }

        Logging.Write(
            LogLevel.Info,
            "WaterManager: registered {0} elevated water heights (of {1} worldspace water entries).",
            elevatedHeights.Count,
            waterLookup.Count
        );
    }

    public bool TryResolveCellWaterHeight(CellGrid cellGrid, CELL? cellRef, out float height)
    {
        if (!Resolve(cellGrid, cellRef, out height))
            return false;

        // When client terrain bounds are known, the client's view decides: resolved 40 with client
        // water 30 over a terrain minimum of 35 gives false and 0, while client water 50 over 35
        // returns 50.
        if (TerrainProvider.Instance.TryGetClientCellHeightBounds(cellGrid.X, cellGrid.Y, out var terrainMin, out _))
        {
            if (!TryGetClientWaterHeight(cellRef, out var clientWater) || !(clientWater > terrainMin))
            {
                Logging.Write(
                    LogLevel.Debug,
                    "WaterManager: cell {0}/{1} (resolved {2:0.#}) has no client water over its terrain minimum {3:0.#}; the client treats it as dry, no water ref.",
                    cellGrid.X,
                    cellGrid.Y,
                    height,
                    terrainMin
                );
                height = 0f;
                return false;
            }

            height = clientWater;
        }

        // Only successes are cached, so a failure leaves any earlier swim height in place.
        swimHeights[cellGrid] = height;
        return true;
    }

    /// <summary>
    /// The client's cell water decision: HasWater → waterHeight if stored below the placeholder,
    /// else the WRLD default water height; if that's uninitialized too the cell has no water.
    /// </summary>
    private bool TryGetClientWaterHeight(CELL? cellRef, out float height)
    {
        height = 0f;
        if (cellRef == null || !cellRef.Flags.HasFlag(CellFlags.HasWater))
            return false;

        height = cellRef.Waterheight < ClientPlaceholderWaterHeight ? cellRef.Waterheight : defaultWaterHeight;
        return height != float.MaxValue;
    }

    /// <summary>
    /// Tries the elevated table, then the cell's own height, then for cells not flagged
    /// BehaveLikeExterior the raw ESM height, worldspace entry and default, and finally the
    /// sea-level rule.
    /// </summary>
    private bool Resolve(CellGrid cellGrid, CELL? cellRef, out float height)
    {
        if (elevatedHeights.TryGetValue(cellGrid, out height))
            return true;

        height = 0f;
        if (cellRef == null || !cellRef.Flags.HasFlag(CellFlags.HasWater))
            return false;

        if (cellRef.Waterheight != float.MaxValue)
        {
            // An explicit 0 means no water and skips every fallback.
            if (cellRef.Waterheight == 0)
                return false;

            height = cellRef.Waterheight;
            return true;
        }

        if (!cellRef.Flags.HasFlag(CellFlags.BehaveLikeExterior))
        {
            if (world.ESM.TryGetRawCellWaterHeight(cellGrid, cellRef.FormID, true, out height))
                return true;

            if (waterLookup.TryGetValue((cellGrid.Y, cellGrid.X), out height) && height != 0 && height != float.MaxValue)
                return true;

            if (defaultWaterHeight != 0 && defaultWaterHeight != float.MaxValue)
            {
                height = defaultWaterHeight;
                return true;
            }
        }

        // With a default of 0, terrain dipping below -2 counts as water at height 0: a minimum of
        // -5 gives true, -1 gives false.
        float minHeight = 0f, maxHeight = 0f;
        if (
            defaultWaterHeight == 0
            && TerrainProvider.Instance.TryGetCellHeightRange(cellGrid.X, cellGrid.Y, ref minHeight, ref maxHeight)
            && minHeight < -MinDefaultWaterDepth
        )
        {
            height = 0f;
            return true;
        }

        height = 0f;
        return false;
    }

    public bool TryGetSwimHeight(CellGrid cellGrid, out float height)
    {
        if (swimHeights.TryGetValue(cellGrid, out height))
            return true;

        // Cells never resolved fall back to the raw worldspace entry, with the same 0 and
        // float.MaxValue filter.
        if (waterLookup.TryGetValue((cellGrid.Y, cellGrid.X), out height) && height != 0 && height != float.MaxValue)
            return true;

        height = 0f;
        return false;
    }

    /// <summary>
    /// Every cell that carries an authored worldspace water height, with its height.
    /// </summary>
    public IEnumerable<(int gridX, int gridY, float height)> EnumerateAuthoredWaterBodies()
    {
        // Swaps the key back to (X, Y) and yields every entry, including 0 and float.MaxValue
        // heights.
        foreach (var kvp in waterLookup)
            yield return (kvp.Key.Item2, kvp.Key.Item1, kvp.Value);
    }
}
