using System.Numerics;
using Server76.Logic.WorldSpaceSim.Entities;

namespace Server76.Logic.WorldSpaceSim.Runtime;

/// <summary>Spatial hash over simulation entities, bucketed by LocationId + 2D grid. Queried by
/// perception (who can agent X see/hear).</summary>
public sealed class SimSpatialIndex
{
    private const float BucketSize = 2048f;  // HUU, ~32m cells

    /// <summary>
    /// Floor rather than a cast keeps negatives in their own cell: X = -1 lands in cell -1, not in
    /// cell 0 beside X = 1.
    /// </summary>
    private static (int bx, int by) BucketOf(Vector3 p)
        => ((int)MathF.Floor(p.X / BucketSize), (int)MathF.Floor(p.Y / BucketSize));

    private Dictionary<(uint loc, int bx, int by), List<SimEntity>> _buckets = new();

    /// <summary>Rebuild from scratch (cheap enough at the entity counts this serves: thousands).</summary>
    public void Rebuild(IEnumerable<SimEntity> entities)
    {
        var dict = new Dictionary<(uint, int, int), List<SimEntity>>();
        foreach (var e in entities)
        {
            // Dead entities never enter the index. An entity that dies after a rebuild is still
            // returned until the next rebuild.
            if (e == null || !e.Alive) continue;
            var (bx, by) = BucketOf(e.Position);
            var k = (e.LocationId, bx, by);
            if (!dict.TryGetValue(k, out var list)) dict[k] = list = new List<SimEntity>();
            list.Add(e);
        }
        // The new dictionary is swapped in whole, so an enumeration that has already started keeps
        // reading the old one.
        _buckets = dict;
    }

    /// <summary>Entities in the buckets covering radius around position, same location. Returns a
    /// lazy enumeration — don't mutate the index while iterating.</summary>
    public IEnumerable<SimEntity> Query(uint locationId, Vector3 position, float radius)
    {
        var b = _buckets;
        int minx = (int)MathF.Floor((position.X - radius) / BucketSize);
        int maxx = (int)MathF.Floor((position.X + radius) / BucketSize);
        int miny = (int)MathF.Floor((position.Y - radius) / BucketSize);
        int maxy = (int)MathF.Floor((position.Y + radius) / BucketSize);
        // This yields everything in whole cells, so results reach past the radius and callers must
        // filter by distance.
        for (int bx = minx; bx <= maxx; bx++)
            for (int by = miny; by <= maxy; by++)
                if (b.TryGetValue((locationId, bx, by), out var list))
                    foreach (var e in list) yield return e;
    }
}
