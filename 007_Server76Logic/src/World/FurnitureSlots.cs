/*
 * Turns a furniture reference and its FURN record into the world-space spots an actor can use. The
 * TesObject overload unpacks the reference and defers to the explicit overload. That overload
 * builds one placement matrix from position, rotation and scale, pushes each active marker's local
 * offset through it, and reduces the marker's facing to a yaw with HeadingOf. Every slot it
 * returns carries the result of the sleep-keyword check.
 */
using System.Numerics;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.World;

/// <summary>
/// One usable spot on a furniture piece.
/// </summary>
public readonly struct FurnitureSlot
{
    public readonly uint EntityId;
    public readonly int MarkerIndex;
    public readonly Vector3 Position;
    public readonly Vector3 Rotation;
    public readonly bool SleepFurniture;

    public FurnitureSlot(uint entityId, int markerIndex, Vector3 position, Vector3 rotation, bool sleepFurniture = false)
    {
        EntityId = entityId;
        MarkerIndex = markerIndex;
        Position = position;
        Rotation = rotation;
        SleepFurniture = sleepFurniture;
    }
}

/// <summary>
/// FURN markers resolved to world space. Forward is +local-Y and only the
/// heading of a marker survives.
/// </summary>
public static class FurnitureSlots
{
    public const uint IsSleepFurnitureKeyword = 0x00021B18;

    /// <summary>
    /// Returns false for a null record or a missing keyword list; otherwise true only if the list
    /// holds IsSleepFurnitureKeyword.
    /// </summary>
    public static bool IsSleepFurniture(FURN furn)
    {
        if (furn is null)
            return false;

        return furn.Keywordslist?.Keywords?.Contains(IsSleepFurnitureKeyword) ?? false;
    }

    public static List<FurnitureSlot> Resolve(TesObject obj, FURN furn)
    {
        // A null reference gives an empty list, while the other overload always returns at least
        // one slot.
        if (obj is null)
            return new List<FurnitureSlot>();

        return Resolve(obj.EntityId, obj.Position, obj.Rotation, obj.Scale, furn);
    }

    /// <summary>
    /// Marker offsets go through one combined placement matrix,
    /// not two independent quaternion rotations.
    /// </summary>
    public static List<FurnitureSlot> Resolve(
        uint entityId,
        Vector3 position,
        Vector3 rotationRad,
        float scale,
        FURN furn)
    {
        var slots = new List<FurnitureSlot>(1);
        var sleepFurniture = IsSleepFurniture(furn);
        var markers = furn?.Markerparameters;

        if (markers == null || markers.Count == 0)
        {
            slots.Add(new FurnitureSlot(entityId, 0, position, rotationRad, sleepFurniture));
            return slots;
        }

        var placement = NifGeometryExtractor.ReferenceMatrix(position, rotationRad, scale);

        for (var i = 0; i < markers.Count; i++)
        {
            // Skipped markers leave a gap, so MarkerIndex always equals the marker's index in the
            // FURN list.
            if (!furn.IsMarkerActive(i))
                continue;
            var marker = markers[i];
            var localOffset = marker.Offset != null && marker.Offset.Length >= 3
                ? new Vector3(marker.Offset[0], marker.Offset[1], marker.Offset[2])
                : Vector3.Zero;
            var worldPosition = Vector3.Transform(localOffset, placement);
            if (TypeHelpers.IsNan(worldPosition))
                continue;

            slots.Add(new FurnitureSlot(
                entityId,
                i,
                worldPosition,
                HeadingOf(placement, marker.Rotationz),
                sleepFurniture));
        }

        // If every marker was inactive or NaN, the object's own placement becomes the only slot,
        // with index 0.
        if (slots.Count == 0)
            slots.Add(new FurnitureSlot(entityId, 0, position, rotationRad, sleepFurniture));

        return slots;
    }

    /// <summary>
    /// The marker heading, reduced to a pure yaw.
    /// </summary>
    private static Vector3 HeadingOf(Matrix4x4 placement, float localYaw)
    {
        // This is a unit direction in the local XY plane: a yaw of 0 gives (0,1,0), which is local
        // +Y, and a yaw of π/2 gives (1,0,0).
        var yaw = new Vector3(MathF.Sin(localYaw), MathF.Cos(localYaw), 0);
        // Both points go through the same matrix, so the translation cancels in the direction from
        // origin to tip.
        var origin = Vector3.Transform(Vector3.Zero, placement);
        var tip = Vector3.Transform(yaw, placement);
        var look = origin.LookAt(tip);
        // Only Z of the look rotation is kept, which drops any pitch or roll the placement adds.
        return new Vector3(0, 0, look.Z);
    }
}
