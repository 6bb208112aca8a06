/*
 * Places or enables seasonal decorations according to the Christmas and Halloween settings. Apply
 * reads the settings and calls EnableChristmas and SpawnHalloween. SpawnHalloween reads the anchor
 * reference and passes its position and yaw to PlaceHalloween. PlaceHalloween spawns each
 * non-scaffolding object of the kit's cell around that pivot and records each created entity.
 * ClearHalloween deletes what was recorded and resets the flag that keeps SpawnHalloween from
 * running twice.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Server-authored seasonal decorations. Christmas is a single enable call on its
/// enable marker; Halloween spawns its pack-in kit piece by piece.
/// </summary>
public sealed class HolidayDecorations
{
    private const uint StagingArea = 0x002B802D;

    private const uint HalloweenKit = 0x0057794C;
    /// <summary>
    /// Reference the Halloween kit is pivoted on.
    /// </summary>
    private const uint HalloweenAnchor = 0x0057D04A;
    /// <summary>
    /// Height of the kit pivot above the authored floor.
    /// </summary>
    public const float HalloweenPivotAboveFloor = 224f;

    private const uint ChristmasEnabler = 0x005A172A;

    private readonly WorldStateService world;
    /// <summary>
    /// Set once a placement starts; it blocks SpawnHalloween until ClearHalloween resets it.
    /// </summary>
    private bool halloweenSpawned;
    /// <summary>
    /// Entity ids of the spawned pieces, which ClearHalloween deletes.
    /// </summary>
    private readonly List<uint> halloweenPieces = new();

    public HolidayDecorations(WorldStateService world)
    {
        this.world = world;
    }

    public void Apply()
    {
        var settings = Settings.Instance;
        // Nothing is applied without settings, and both holidays can be active together.
        if (settings == null)
        {
            return;
        }

        if (settings.ChristmasDecorations)
        {
            EnableChristmas();
        }

        if (settings.HalloweenDecorations)
        {
            SpawnHalloween();
        }
    }

    public void EnableChristmas()
    {
        // There is no spawned-state guard here, so each call repeats the refresh.
        world.CellManager.RefreshEnableParentChildren(ChristmasEnabler, parentEnabled: true);

        Logging.Write(
            LogLevel.Debug,
            "Holiday decorations: Christmas enabled (marker {0}).",
            TypeHelpers.ToHex(ChristmasEnabler));
    }

    public void SpawnHalloween()
    {
        if (halloweenSpawned)
        {
            return;
        }

        var anchor = world.DataService.Get<REFR>(HalloweenAnchor);

        if (anchor == null)
        {
            Logging.Write(
                LogLevel.Warning,
                "Holiday decorations: Halloween anchor {0} is missing from the ESM.",
                TypeHelpers.ToHex(HalloweenAnchor));

            return;
        }

        // Only the Z rotation is used, treated as degrees and converted to radians; for example,
        // 90 becomes π/2 ≈ 1.571.
        PlaceHalloween(anchor.Position.ToVector3(), anchor.Rotation.ToVector3().Z * (MathF.PI / 180f));
    }

    public void PlaceHalloween(Vector3 pivot, float yawRadians)
    {
        var kit = world.DataService.Get<PKIN>(HalloweenKit);

        // The kit's cell must also exist, because its objects are the pieces to spawn.
        if (kit == null || world.DataService.Get<CELL>(kit.Cell) == null)
        {
            Logging.Write(
                LogLevel.Warning,
                "Holiday decorations: Halloween kit {0} is missing from the ESM.",
                TypeHelpers.ToHex(HalloweenKit));
            return;
        }

        // Earlier pieces are deleted first, so a direct call re-places the kit rather than
        // doubling it.
        ClearHalloween();
        halloweenSpawned = true;

        var anchor = PackInPlacement.AnchorMatrix(pivot, yawRadians);
        // The bounds start inverted so the first placed piece sets both; if no piece is created,
        // they are logged unchanged.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);

        foreach (var data in world.DataService.QueryObjectsByCell(kit.Cell))
        {
            if (PackInPlacement.IsScaffolding(data.referenceFormID))
            {
                continue;
            }

            var placement = PackInPlacement.For(data, anchor, yawRadians);
            // Pieces without a known signature are spawned as Movable.
            var spaceSignature = world.DataService.GetSignatureByFormID(data.referenceFormID)?.Signature ?? WorldSpaceSignature.Movable;

            var obj = world.ObjectManager.CreateAndSpawnObject(
                world.PoolService.GetFreeID(PoolTypes.ENTITY),
                data.referenceFormID,
                data.referenceFormID,
                placement.Scale,
                placement.RotationRad,
                placement.Position,
                StagingArea,
                1,
                HalloweenKit,
                data.FormID,
                ismarker: true,
                reservedForEdit: false,
                builtby: 0,
                hasExtraData: true,
                extraKeyword: 0,
                extraRefid: 0,
                hasExtraOwnership: false,
                extraForm: 0,
                extraRefOwner: 0,
                extraHasCrime: false,
                destructible: false,
                health: 500f,
                isOpen: false,
                isLocked: false,
                lockLevel: LockLevel.NoneUnlocked,
                isDestroyed: false,
                usesScripts: false,
                hasExtraDisplayData: false,
                uiKeywords: 0u,
                formType: spaceSignature);

            if (obj != null)
            {
                // Only pieces that were created are flagged, recorded and counted toward the
                // logged bounds.
                obj.IsQuestItem = true;
                halloweenPieces.Add(obj.EntityId);
                min = Vector3.Min(min, placement.Position);
                max = Vector3.Max(max, placement.Position);
            }
        }

        Logging.Write(
            LogLevel.Warning,
            "Holiday decorations: Halloween kit {0}: {1} pieces, pivot {2} yaw {3:0.#} deg, landing from {4} to {5}.",
            TypeHelpers.ToHex(HalloweenKit),
            halloweenPieces.Count,
            pivot,
            yawRadians / (MathF.PI / 180f),
            min,
            max);
    }

    public void ClearHalloween()
    {
        // Entities already gone are skipped by the null check, and resetting the flag lets
        // SpawnHalloween run again.
        foreach (var entityId in halloweenPieces) world.ObjectManager[entityId]?.Delete();
        halloweenPieces.Clear();
        halloweenSpawned = false;
    }
}
