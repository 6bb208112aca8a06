/*
 * Stores a curve table record as a list of points and reads values from it by level. Id, FormID
 * and Filename carry storage attributes for the persisted record. The two static helpers recognise
 * paths under the curve table JSON root and shorten them. Lookups either take the nearest point,
 * interpolate linearly between neighbours with clamping at both ends, or find the first level
 * whose value is positive.
 */
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.World.Classes
{
    public class CurvePoint
    {
        public float X { get; set; }
        public float Y { get; set; }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }

    public class CurveTable
    {
        [PrimaryKey]
        [AutoIncrement]
        public uint Id { get; set; }

        [Index]
        public uint FormID { get; set; }

        [Index]
        public string Filename { get; set; }
        public string AssetPath { get; set; }

        public List<CurvePoint> curve { get; set; }

        public string ArchiveName { get; set; } = "";

        private const string AssetRoot = "misc/curvetables/json/";

        /// <summary>
        /// Backslashes count as slashes, but a leading slash is not trimmed here as it is in
        /// NormalizeAssetPath, so "/misc/curvetables/json/a.json" is not recognised.
        /// </summary>
        internal static bool IsCurveAsset(string path)
        {
            return path != null && path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && path.Replace('\\', '/').StartsWith(AssetRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "\misc\curvetables\json\xp.json" becomes "xp.json". A path outside the root
        /// comes back with its slashes normalised but otherwise unchanged, and blank input gives
        /// null.
        /// </summary>
        internal static string NormalizeAssetPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            path = path.Replace('\\', '/').TrimStart('/');
            if (!path.StartsWith(AssetRoot, StringComparison.OrdinalIgnoreCase))
                return path;

            return path.Substring(AssetRoot.Length);
        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }

        /// <summary>
        /// Scans in list order, so it relies on the points being sorted by level. A result of 0
        /// means there is no curve or no positive value.
        /// </summary>
        public float FirstNonZeroLevel()
        {
            if (curve == null) return 0;
            foreach (var point in curve)
                if (point.Y > 0f) return point.X;
            return 0;
        }

        /// <summary>
        /// Throws when curve is null or empty. On a tie, such as points at 4 and 6 for level 5, the
        /// point earlier in the list wins.
        /// </summary>
        public float GetCurvePointForLevel(int level)
        {
            // find curve point with level closest to the requested one
            var point = curve.OrderBy(p => Math.Abs(p.X - level)).First();
            return point.Y;
        }

        /// <summary>
        /// Assumes the points are sorted by ascending X. Example: points (10,100) and (20,200) at
        /// level 15 give a fraction of 0.5 and a result of 150.
        /// </summary>
        public double GetInterpolatedPointForLevel(float level)
        {
            if (curve == null || curve.Count == 0) return 0;

            var firstPoint = curve[0];
            var lastPoint = curve[curve.Count - 1];

            if (curve.Count == 1 || level <= firstPoint.X)
                return firstPoint.Y;

            if (level >= lastPoint.X)
                return lastPoint.Y;

            var prevPoint = firstPoint;

            foreach (var point in curve)
            {
                if (point.X == level)
                    return point.Y;

                if (point.X > level)
                {
                    // Linear interpolation
                    double fraction = (double)(level - prevPoint.X) / (double)(point.X - prevPoint.X);
                    return prevPoint.Y + fraction * (point.Y - prevPoint.Y);
                }

                prevPoint = point;
            }

            return lastPoint.Y;
        }
    }
}
