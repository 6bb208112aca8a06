/*
 * Checks whether an actor save state can become a durable adventure record and moves it onto
 * Appalachia exterior coordinates. TryPrepare keeps Appalachia states that pass the checks and
 * moves other states onto a supplied exterior point. UseNearestSpawn snaps a state to the closest
 * acceptable marker. HasValidExteriorDestination runs the Appalachia check without changing
 * anything.
 */
using System.Numerics;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;

namespace Server76.Logic.Services.ServiceClasses;

/// <summary>
/// Map-specific policy for durable adventure records. A stored record must hold a valid
/// Appalachia exterior <see cref="SaveStateActorModel.Position"/> and must never be taken
/// from the character generation buffer.
/// </summary>
internal static class AdventureSavePolicy
{
    internal static bool TryPrepare(SaveStateActorModel state, bool inCharGen, Vector3? exteriorPosition)
    {
        // A LocationId of 0 counts as having no location, so nothing is stored.
        if (state == null || state.LocationId == 0 || inCharGen) return false;

        if (state.LocationId == WorldStateService.Appalachia)
            return ValidPosition(state.Position) && ValidRotation(state.Rotation);

        // For a state outside Appalachia, Vector3.Zero is treated as having no recorded exterior
        // point. Only LocationId and Position are rewritten, and the rotation is kept.
        if (!exteriorPosition.HasValue || exteriorPosition.Value == Vector3.Zero) return false;

        float[] exterior = [exteriorPosition.Value.X, exteriorPosition.Value.Y, exteriorPosition.Value.Z];
        if (!ValidPosition(exterior) || !ValidRotation(state.Rotation)) return false;

        state.LocationId = WorldStateService.Appalachia;
        state.Position = exterior;
        return true;
    }

    internal static void UseNearestSpawn(
        SaveStateActorModel state,
        IEnumerable<(Vector3 Position, Vector3 Rotation)> markers)
    {
        // state.Position must hold at least three values. A tie keeps the earlier marker because
        // the comparison is strict, and if no marker is acceptable the state is unchanged.
        Vector3 point = new(state.Position[0], state.Position[1], state.Position[2]);
        float bestDistance = float.PositiveInfinity;

        foreach ((Vector3 markerPosition, Vector3 markerRotation) in markers)
        {
            float[] position = [markerPosition.X, markerPosition.Y, markerPosition.Z];
            float[] rotation = [markerRotation.X, markerRotation.Y, markerRotation.Z];
            if (markerPosition == Vector3.Zero || !ValidPosition(position) || !ValidRotation(rotation)) continue;
            float distance = Vector3.DistanceSquared(point, markerPosition);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            state.Position = position;
            state.Rotation = rotation;
        }
    }

    internal static bool HasValidExteriorDestination(SaveStateActorModel state)
    {
        return state != null && state.LocationId == WorldStateService.Appalachia
            && ValidPosition(state.Position) && ValidRotation(state.Rotation);
    }

    private static bool ValidPosition(float[] position)
    {
        // Only X and Y are bounded, so a Z of 300000 passes while an X of 266240 fails.
        if (!ValidRotation(position)) return false;
        return Math.Abs(position[0]) < 266240f && Math.Abs(position[1]) < 266240f;
    }

    private static bool ValidRotation(float[] values)
    {
        return values != null && values.Length == 3
            && float.IsFinite(values[0]) && float.IsFinite(values[1]) && float.IsFinite(values[2]);
    }
}
