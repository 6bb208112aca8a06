/*
 * Waypoint outcomes 0 to 3; Nothing (3) follows RequestFailed.
 */
namespace Server76.Common.Common;

public enum WayPointResult : uint
{
    Placed = 0,
    Removed,
    RequestFailed,
    Nothing
}
