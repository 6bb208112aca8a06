/*
 * Outcome of a waypoint request: placed (0), removed (1) or failed (2).
 */
namespace Server76.Common.Common;

public enum PlaceWaypointResult : uint
{
    WaypointPlaced = 0,
    WaypointRemoved,
    WaypointRequestFailed
}
