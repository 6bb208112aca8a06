/*
 * Records a player's entry position and rotation each time the location changes. Appalachia is
 * stored as 0, which TryGet treats as having no checkpoint, so only other locations yield a
 * respawn point.
 */
using System.Numerics;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Classes;

internal sealed class InteriorRespawnCheckpoint
{
    private uint location;
    private Vector3 position;
    private Vector3 rotation;

    internal void Observe(uint previousLocation, uint nextLocation, Vector3 entryPosition, Vector3 entryRotation)
    {
        if (previousLocation == nextLocation) return;
        location = nextLocation == WorldStateService.Appalachia ? 0 : nextLocation;
        position = entryPosition;
        rotation = entryRotation;
    }

    /// <summary>
    /// The out values are filled even when the method returns false. It returns true only while the
    /// player is still in the recorded location.
    /// </summary>
    internal bool TryGet(uint currentLocation, out Vector3 entryPosition, out Vector3 entryRotation)
    {
        entryPosition = position;
        entryRotation = rotation;
        return location != 0 && location == currentLocation;
    }
}
