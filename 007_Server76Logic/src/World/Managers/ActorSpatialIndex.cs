/*
 * Groups actors into square grid cells 2048 world units wide on X and Y, separately per location
 * id, so nearby actors can be found without scanning every actor. Rebuild builds a whole new
 * bucket map and swaps it in. Query reads one map and yields every actor in the cells that its
 * search square touches.
 */
using System.Numerics;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// Uniform-grid spatial index over actors, bucketed per
    /// (locationId, 2048 world units).
    /// </summary>
    public class ActorSpatialIndex
    {
        private const float BucketSize = 2048f;

        private Dictionary<(uint Location, int BX, int BY), List<Actor>> _buckets = new();

        private static (int BX, int BY) BucketOf(Vector3 p)
        {
            // Floor rounds negative coordinates down, so X = -10 gives bucket -1 while X = 10
            // gives 0; Z plays no part.
            return ((int)MathF.Floor(p.X / BucketSize), (int)MathF.Floor(p.Y / BucketSize));
        }

        public void Rebuild(IEnumerable<Actor> actors)
        {
            var buckets = new Dictionary<(uint, int, int), List<Actor>>();
            foreach (var actor in actors)
            {
                if (actor == null)
                    continue;

                var (bx, by) = BucketOf(actor.Position);
                var key = (actor.LocationId, bx, by);
                if (!buckets.TryGetValue(key, out var list))
                    buckets[key] = list = new List<Actor>();

                list.Add(actor);
            }

            _buckets = buckets;
        }

        /// <summary>
        /// Results are whole buckets, not a distance test: with X = 1000 and radius 1500 the X
        /// range is floor(-500/2048) = -1 to floor(2500/2048) = 1, so actors beyond the radius can
        /// come back and callers must filter by distance.
        /// </summary>
        public IEnumerable<Actor> Query(uint locationId, Vector3 position, float radius)
        {
            var buckets = _buckets;
            var minX = (int)MathF.Floor((position.X - radius) / BucketSize);
            var maxx = (int)MathF.Floor((position.X + radius) / BucketSize);
            var miny = (int)MathF.Floor((position.Y - radius) / BucketSize);
            var maxy = (int)MathF.Floor((position.Y + radius) / BucketSize);

            for (var bx = minX; bx <= maxx; bx++)
            for (var by = miny; by <= maxy; by++)
            {
                if (!buckets.TryGetValue((locationId, bx, by), out var list))
                    continue;

                foreach (var actor in list)
                    yield return actor;
            }
        }
    }
}
