using System;
using System.Numerics;

namespace Server76.Common.Common
{
    /// <summary>
    /// A circle on the world's X/Y plane. Normalized coordinates span the circle's bounding
    /// square from 0 to 1, with Y inverted (0 is the top, the largest world Y).
    /// </summary>
    public class Circle
    {
        public Vector2 Center { get; set; }
        public float Radius { get; set; }

        public Circle(Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public bool PointWithinCircle(Vector2 point) => Vector2.DistanceSquared(point, Center) <= Radius * Radius;

        /// <summary>
        /// A uniformly spread random point inside the circle, in world coordinates.
        /// </summary>
        public Vector2 RandomPositionWithin() => RandomPointInCircle(Center, Radius);

        /// <summary>
        /// A random point inside the circle, in normalized coordinates.
        /// </summary>
        public Vector2 RandomPositionWithinNormalized()
        {
            Vector2 point = RandomPositionWithin();
            float diameter = Radius * 2f;
            if (diameter <= 0f)
                return new Vector2(0.5f, 0.5f);
            return new Vector2((point.X - (Center.X - Radius)) / diameter, ((Center.Y + Radius) - point.Y) / diameter);
        }

        /// <summary>
        /// The world coordinate of a normalized point.
        /// </summary>
        public Vector2 GetCoordinate(Vector2 normalized)
        {
            return new Vector2(Center.X - Radius + normalized.X * Radius * 2f, Center.Y + Radius - normalized.Y * Radius * 2f);
        }

        /// <summary>
        /// A random centre for a circle of innerRadius that lies wholly inside the circle at
        /// center with the given radius.
        /// </summary>
        public Vector2 GetRandomCenterPointInCircle(float radius, Vector2 center, float innerRadius)
        {
            return RandomPointInCircle(center, MathF.Max(0f, radius - innerRadius));
        }

        private static Vector2 RandomPointInCircle(Vector2 center, float radius)
        {
            float angle = MersenneRandom.RandomFloat() * MathF.PI * 2f;
            float distance = radius * MathF.Sqrt(MersenneRandom.RandomFloat());
            return center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
        }

        public override string ToString() => $"Circle({Center}, {Radius})";
    }
}
