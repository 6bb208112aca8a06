/*
 * Runs the server side of power armor: placing a suit chassis in the world from a chassis
 * inventory item, entering it, wearing the pieces and fusion core taken from the frame's
 * container, leaving with those items put back, and recalling or collecting standing frames. Entry
 * runs EnterChassis, then StartPowerArmorEntry, then the Settled, ExteriorOnly and UpdatingExtras
 * stages in PlayerEnteredPowerArmor. Exit runs PowerArmorExit, then the Exiting and Exited stages,
 * then DeletePowerArmorComponent on a two-second timer. Suits are tracked through chassis items
 * whose beacon extra (ids 0 to 254, with 255 meaning none) ties stored pieces to a frame, and
 * through the shared maps deployedFrames, standingMatchFrames, consumedWorldFrames and
 * worldFrames. The placed-frame list and the paint index are each built once, lazily, under their
 * own lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Structs;
using static Server76.Logic.Services.ServiceClasses.WorldStateService;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Timer callbacks for recall, refresh and component deletion call back into this instance, which
/// is why its frame maps are concurrent dictionaries.
/// </summary>
public class PowerArmorManager
{
    private readonly WorldStateService world;
    private const uint PowerArmorFrameForm = 255351u;
    private const uint PipBoyForm = 138043u;
    private const uint ChargenPipBoyForm = 3265295u;
    private const uint FusionCoreForm = 483300u;
    /// <summary>
    /// Sentinel for no beacon, equal to byte.MaxValue, which the rest of the class tests directly.
    /// It is the default beacon of a DeployedFrame.
    /// </summary>
    private const byte NoBeacon = 255;
    private const short PowerArmorFrameLevel = 5;
    private const short PowerArmorPieceLevel = 50;
    /// <summary>
    /// Health fraction given to newly built pieces when withHealth is set.
    /// SyncPowerArmorPieceConditionAV turns 0.8 into a condition value of 80.
    /// </summary>
    private const float PowerArmorPieceHealth = 0.8f;
    internal const uint PowerArmorT51SetKeyword = 1606002u;
    /// <summary>
    /// Built-in six-piece set. ResolvePowerArmorSetFor falls back to it when a set resolves to
    /// fewer than six forms, and its Length gives EquipmentCount 7 (six pieces plus the frame) in
    /// the ExtraDataPowerArmor values built here.
    /// </summary>
    private static readonly uint[] PowerArmorPieces = [4664590u, 4664591u, 4664592u, 4664593u, 4664594u, 4664595u];
    /// <summary>
    /// Sets a world frame can roll, each paired with the lowest player level that may receive it.
    /// At level 20 three entries qualify, at level 45 six, and at level 50 all eight.
    /// </summary>
    private static readonly (uint SetKeyword, int MinimumLevel)[] WorldPowerArmorPool = [(2145720u, 1), (1606001u, 1), (3376790u, 15), (1606002u, 25), (1605994u, 35), (1606003u, 45), (3376545u, 50), (5539240u, 50)];
    /// <summary>
    /// Maps each slot keyword to the actor value that holds that slot's condition. A nonzero lookup
    /// is also how the class recognises a piece and its slot, so grouping by this value yields one
    /// item per slot.
    /// </summary>
    private static readonly Dictionary<uint, uint> PowerArmorConditionAVBySlotKeyword = new Dictionary<uint, uint>
    {
        { 1606004u, 751u },
        { 1606009u, 752u },
        { 1606005u, 753u },
        { 1606007u, 861u },
        { 1606006u, 862u },
        { 1606008u, 904u }
    };
    /// <summary>
    /// Delays after a peer first sees a world frame at which FlushWorldFrameRefresh pulses it.
    /// There are at most three pulses, at 2, 8 and 20 seconds.
    /// </summary>
    private static readonly double[] FrameRefreshOffsetsSeconds = [2.0, 8.0, 20.0];
    private readonly object placedFramesLock = new object();
    /// <summary>
    /// Placed frame references from the data files. PlacedFrames builds this on its first call,
    /// under placedFramesLock, and reuses it afterwards.
    /// </summary>
    private List<FrameLocation> placedFrames;
    /// <summary>
    /// Keyword that IsPowerArmorFrameBase looks for on a base form.
    /// </summary>
    private const uint FurnitureTypePowerArmorKeyword = 213771u;
    /// <summary>
    /// Horizontal range within which FlushWorldFrameRefresh treats a world frame as near a peer.
    /// </summary>
    private const float FrameAttachRange = 10240f;
    private const uint FusionCoreItem = 483300u;
    /// <summary>
    /// Mod that SetFrameAppearance adds to a frame's appearance whenever the frame's inventory
    /// holds a fusion core.
    /// </summary>
    private const uint FusionCoreFrameMod = 354079u;
    /// <summary>
    /// Entitlement keyword and condition function number that PaintMods matches on recipes to find
    /// power armor paints.
    /// </summary>
    private const uint PowerArmorSkinFilterKeyword = 5420528u;
    private const int HasEntitlementFunction = 859;
    /// <summary>
    /// Maps an entitlement form id to the paint mods it unlocks. It stays null until PaintMods
    /// builds it under paintIndexLock.
    /// </summary>
    private Dictionary<uint, List<OMOD>> paintModsByEntitlement;
    /// <summary>
    /// Frames registered by PrepareWorldFrame for refresh pulses. Only the keys matter, and an
    /// entry is dropped once its frame is gone, deleted or consumed.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> worldFrames = new ConcurrentDictionary<uint, byte>();
    /// <summary>
    /// For each peer actor and each world frame: when the frame first counted as in range, and how
    /// many refresh pulses it has had.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ConcurrentDictionary<uint, (DateTime firstLook, int pass)>> frameDeliveries = new ConcurrentDictionary<uint, ConcurrentDictionary<uint, (DateTime, int)>>();
    /// <summary>
    /// Frames open to entry or collection in NukaWorld. EnterChassis and CollectPowerArmor claim a
    /// frame with TryRemove, so when two actors race for it only one succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> standingMatchFrames = new ConcurrentDictionary<uint, byte>();
    /// <summary>
    /// Frames already entered or taken. Nothing in this class removes entries, so a consumed frame
    /// stays out of refresh pulses, match lists and re-registration for the life of the manager.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> consumedWorldFrames = new ConcurrentDictionary<uint, byte>();
    internal const uint PowerArmorCollectionPerk = 130219u;
    /// <summary>
    /// Inventory item that stands for one owned suit. Its ExtraDataPowerArmorBeacon carries the
    /// beacon id, the beacon state and the frame it points at.
    /// </summary>
    private const uint PowerArmorChassisItem = 1315019u;
    /// <summary>
    /// Activation choice index at or above which IsCollectChoice reports false.
    /// </summary>
    private const byte DefaultFrameActivationChoice = 254;
    private readonly object paintIndexLock = new object();
    /// <summary>
    /// Frames standing in the world for an owner, keyed by frame entity id. Each entry holds the
    /// recall timer that TrackDeployedFrame armed.
    /// </summary>
    private readonly ConcurrentDictionary<uint, DeployedFrame> deployedFrames = new ConcurrentDictionary<uint, DeployedFrame>();
    /// <summary>
    /// Maps a slot keyword to the editor id of the part keyword that PaintModFor requires a paint
    /// mod to target.
    /// </summary>
    private static readonly Dictionary<uint, string> PaintPartBySlotKeyword = new Dictionary<uint, string>
    {
        { 1606004u, "ma_PA_Helmet" },
        { 1606009u, "ma_PA_Torso" },
        { 1606005u, "ma_PA_ArmLeft" },
        { 1606007u, "ma_PA_ArmRight" },
        { 1606006u, "ma_PA_LegLeft" },
        { 1606008u, "ma_PA_LegRight" }
    };
    /// <summary>
    /// Collaborators are read through the world on each access and are never cached here.
    /// </summary>
    private ESMDataService DataService => world.DataService;

    private NetworkQueueManager QueueService => world.QueueService;

    private InventorySystem Inventories => world.Inventories;

    private Server76.Logic.World.Managers.ObjectManager ObjectManager => world.ObjectManager;

    private OMODConstructor OMODConstructor => world.OMODConstructor;

    private WorldTypes WorldType => world.WorldType;

    public PowerArmorManager(WorldStateService worldStateService)
    {
        world = worldStateService;
    }

    public void PowerArmorExit(AccountSession session, PowerArmorRequestExitOnServer msg)
    {
        Actor actor = session.ActiveActor;
        Logging.Write(LogLevel.Info, "Player {0} - requests power armor exit", actor.EntityId.ToHex());
        uint requestedFrameId = msg.uiRequestedFurnitureId;
        ExtraPowerArmor_SnapshotComponent extraPowerArmor_SnapshotComponent = actor.GetComponent<ExtraPowerArmor_SnapshotComponent>();
        // When the suit state is already None and the actor already points at the requested frame,
        // the exit was handled before, so no reply is queued.
        if (extraPowerArmor_SnapshotComponent?.Data?.ArmorState == ArmorState.None && actor.PowerArmorId == requestedFrameId)
        {
            return;
        }

        // The exit is granted only while the actor is inside a suit (state UpdatingExtras), the
        // client-chosen furniture id names no existing object, and the actor can claim that id as
        // a predicted entity id. TryClaimPredictedEntityId runs last, only after the other checks
        // pass.
        bool adoptPredicted = extraPowerArmor_SnapshotComponent?.ExtraExists == true
            && extraPowerArmor_SnapshotComponent.Data?.ArmorState == ArmorState.UpdatingExtras
            && ObjectManager[requestedFrameId] == null
            && actor.TryClaimPredictedEntityId(requestedFrameId);
        if (!adoptPredicted)
        {
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - rejected exit furniture {1}",
                actor.EntityId.ToHex(), requestedFrameId.ToHex());
            // A refusal goes only to the requesting session and echoes the id it asked for.
            QueueService.Queue(session, MessageTransformer.New(delegate(PowerArmorRequestExitResult item)
            {
                item.bRequestGranted = false;
                item.FurnitureFormID = requestedFrameId;
                item.EntityId = actor.EntityId;
            }));
            return;
        }

        // Read before PowerArmorId is overwritten below. It names the frame the suit was entered
        // from, which may hold a fusion core.
        uint previousFrameId = actor.PowerArmorId;
        // Spawns the exit chassis under the predicted id, at the player's own position (distance
        // 0), facing the player's yaw as an absolute rotation. The returned id is the one passed
        // in.
        uint exitFrameId = SpawnPowerArmorChassis(session, new RequestOpenPowerArmorChassis
        {
            ChassisHandle = 0u,
            Rotation = actor.Rotation.Z,
            Distance = 0.0f
        }, requestedFrameId);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - adopted predicted exit furniture {1}",
            actor.EntityId.ToHex(), exitFrameId.ToHex());
        // The new chassis starts as a T51 set. It therefore takes the entered frame's set keyword,
        // or the actor's own keyword when that frame is gone or has none.
        if (exitFrameId != 0 && ObjectManager[exitFrameId] != null)
        {
            TesObject previousFrame = (previousFrameId != 0) ? ObjectManager[previousFrameId] : null;
            uint setKeyword = previousFrame?.PowerArmorSetKeyword ?? 0u;
            if (setKeyword == 0)
            {
                setKeyword = actor.PowerArmorSetKeyword;
            }

            if (setKeyword != 0)
            {
                ObjectManager[exitFrameId].PowerArmorSetKeyword = setKeyword;
            }
        }

        // Moves one fusion core from the entered frame's container to the new chassis. Nothing
        // moves when that frame holds no core.
        if (exitFrameId != 0 && previousFrameId != 0 && exitFrameId != previousFrameId)
        {
            TransferFusionCoreIntoChassis(session, previousFrameId, exitFrameId);
        }

        // From here on the actor's frame is the exit chassis, so a later Exited stage stores
        // pieces and the core into it.
        actor.PowerArmorId = exitFrameId;

        PowerArmorRequestExitResult Msg2 = MessageTransformer.New(delegate(PowerArmorRequestExitResult item)
        {
            item.bRequestGranted = true;
            item.FurnitureFormID = exitFrameId;
            item.EntityId = actor.EntityId;
        });
        // The grant goes to every session, unlike the refusal.
        world.QueueAll(Msg2);
        // Resets the actor's suit state to None on the exit chassis. This is the state the
        // duplicate check at the top looks for.
        actor.UpdateComponent<ExtraPowerArmor_SnapshotComponent>(delegate(ExtraPowerArmor_SnapshotComponent item)
        {
            item.ExtraExists = true;
            item.Data = new ExtraDataPowerArmor
            {
                AllowExit = true,
                ArmorState = ArmorState.None,
                id = exitFrameId,
                EquipmentCount = (byte)(PowerArmorPieces.Length + 1),
                ExtraDataType = ExtraData.PowerArmor
            };
        });
    }

    public void UsePowerArmorBeacon(AccountSession session, RequestUsePowerArmorBeacon msg)
    {
        Actor actor = session.ActiveActor;
        Logging.Write(LogLevel.Info, "Player {0} - uses power armor beacon {1} (rot {2}, dist {3})",
            actor.EntityId.ToHex(), msg.BeaconId.ToHex(), msg.Rotation, msg.Distance);
        // The beacon id is passed as the chassis handle; ResolveChassis matches handles below 255
        // against beacon ids. The rotation is an offset from the player's heading, not an absolute
        // yaw.
        OpenPowerArmorChassis(session, new RequestOpenPowerArmorChassis
        {
            ChassisHandle = msg.BeaconId,
            Rotation = msg.Rotation,
            Distance = msg.Distance
        }, rotationRelativeToPlayer: true);
    }

    public void PowerArmorModMenuEquipState(AccountSession session, RequestPowerArmorModMenuEquipState msg)
    {
        Actor actor = session.ActiveActor;
        Logging.Write(LogLevel.Info, "Player {0} - PA mod-menu {1} item {2}",
            actor.EntityId.ToHex(), msg.equip ? "equip" : "unequip", msg.itemId.ToHex());
        Inventories.Equip(actor.EntityId, msg.equip, msg.itemId);
    }

    public uint OpenPowerArmorChassis(AccountSession session, RequestOpenPowerArmorChassis msg, bool rotationRelativeToPlayer = false)
    {
        Actor actor = session?.ActiveActor;
        // Picks the chassis item the handle names. The result is null when the actor has no
        // chassis items, and then no beacon applies.
        InventoryItemNetworkData chassis = ResolveChassis(actor, msg.ChassisHandle);
        byte? targetBeacon = BeaconOf(chassis)?.BeaconId;
        // A beacon can stand for only one frame. Any frame this actor already has deployed under
        // the same beacon is recalled first, without announcement, which moves its contents back
        // into the actor's inventory and deletes it.
        if (targetBeacon.HasValue)
        {
            byte beaconId = targetBeacon.GetValueOrDefault();
            // ToArray takes a snapshot because RecallFrame removes entries from deployedFrames.
            foreach (var item in deployedFrames.ToArray())
            {
                uint frameId = item.Key;
                DeployedFrame deployed = item.Value;
                if (deployed.Owner == actor?.EntityId && deployed.Beacon == beaconId)
                {
                    RecallFrame(frameId, false);
                }
            }
        }

        // Takes a fresh entity id from the entity pool. Unlike PowerArmorExit, no client-predicted
        // id is used.
        uint chassisEntityId = SpawnPowerArmorChassis(session, msg, world.GetPoolId(PoolTypes.ENTITY), rotationRelativeToPlayer);
        if (targetBeacon.HasValue)
        {
            // Pieces stored under this beacon, including any just pulled back from a recalled
            // frame, are moved onto the new frame.
            AttachStoredPiecesToFrame(actor, chassisEntityId, targetBeacon.GetValueOrDefault());
        }

        // Registers the frame with its recall timer. With no beacon, TrackDeployedFrame also adds
        // a new chassis item in the Processing state for this frame.
        TrackDeployedFrame(actor, chassisEntityId, targetBeacon);
        return chassisEntityId;
    }

    private InventoryItemNetworkData ResolveChassis(Actor actor, uint handle)
    {
        // Tries four rules in order: a chassis whose SerializeID equals the handle; for handles
        // below 255, one whose beacon id equals it; the first chassis whose beacon is neither
        // Processing nor Standing (a chassis with no beacon extra also qualifies); and finally any
        // chassis. For handle 3 with no item serialized as 3, the chassis on beacon 3 wins.
        List<InventoryItemNetworkData> chassisItems = ChassisItems(actor).ToList();
        return chassisItems.FirstOrDefault((InventoryItemNetworkData i) => i.SerializeID == handle)
            ?? (handle < 255 ? chassisItems.FirstOrDefault((InventoryItemNetworkData i) => BeaconOf(i)?.BeaconId == handle) : null)
            ?? chassisItems.FirstOrDefault((InventoryItemNetworkData i) => BeaconOf(i)?.BeaconState is not (PowerArmorBeaconState.Processing or PowerArmorBeaconState.Standing))
            ?? chassisItems.FirstOrDefault();
    }

    private uint SpawnPowerArmorChassis(AccountSession session, RequestOpenPowerArmorChassis msg, uint chassisEntityId, bool rotationRelativeToPlayer = false)
    {
        Logging.Write(LogLevel.Info, "Player {0} - requests open power armor chassis {1}",
            session.ActiveActor.EntityId.ToHex(), msg.ChassisHandle.ToString());
        var (locationId, playerPosition, _) = session.GetCurrentLocationInfo();
        float heading = session.ActiveActor.Rotation.Z;
        // A non-finite requested rotation counts as a zero offset.
        float offsetDegFloat = float.IsFinite(msg.Rotation) ? msg.Rotation : 0.0f;
        // Relative mode adds the offset to the player's yaw and wraps the result into (-π, π].
        // Absolute mode uses the requested yaw, falling back to the player's yaw when it is not
        // finite.
        float chassisFacing = rotationRelativeToPlayer ? WrapAngle(heading + offsetDegFloat) : (float.IsFinite(msg.Rotation) ? msg.Rotation : heading);
        // The offset direction follows the player's heading, not the chassis facing, unless the
        // heading itself is not finite. So a chassis placed at relative offset π lands in front of
        // the player and faces back toward them.
        var (chassisPosition, chassisRotation) = GetChassisPlacement(playerPosition, float.IsFinite(heading) ? heading : chassisFacing, chassisFacing, msg.Distance);
        Logging.Write(LogLevel.Info, "Player {0} - chassis placement: player yaw {1:F3}, rotation {2:F3} ({3}), facing {4:F3}, distance {5:F1} -> {6}",
            session.ActiveActor.EntityId.ToHex(), heading, msg.Rotation, rotationRelativeToPlayer ? "relative" : "absolute", chassisFacing, msg.Distance, chassisPosition);
        ObjectManager.CreateAndSpawnObject(chassisEntityId, 133022u, 133022u,
            1f, chassisRotation, chassisPosition, locationId);
        // Every new chassis starts as the T51 set. Callers that know a different set overwrite it.
        ObjectManager[chassisEntityId].PowerArmorSetKeyword = PowerArmorT51SetKeyword;
        // In NukaWorld the chassis gets no ownership or extra data, so GetFrameOwner reports no
        // owner for it unless deployedFrames lists it.
        if (WorldType == WorldTypes.NukaWorld)
        {
            return chassisEntityId;
        }

        // The owner is the spawning actor, with no beacon (0xff) yet.
        ObjectManager[chassisEntityId].UpdateComponent((ExtraPowerArmorOwnership_SnapshotComponent item) => {
            item.ExtraExists = true;
            item.Data = new ExtraDataPowerArmorOwnership {
                mBeaconId = 0xff,
                mOwnerEntityId = session.ActiveActor.EntityId,
                ExtraDataType = ExtraData.PowerArmorOwnership
            };
        });
        // The same owner and no-beacon value are repeated in the core extra data. Alongside them
        // go a transient linked reference to the actor, a power armor extra pointing at the
        // chassis itself with EquipmentCount 7, an ownership extra with NoCrime, and a beacon
        // extra in the Processing state.
        ObjectManager[chassisEntityId].UpdateComponent((ExtraDataCoreSnapshotComponent item) =>
        {
            item.AddExtraDatas(new List<ExtraDataBase>
            {
                new ExtraDataLinkedRef
                {
                    linkCount = 1,
                    refDatas = new List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList>
                    {
                        new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                        {
                            KeywordIndex = DataService.GetKYWDIndex(490665u),
                            RefID = session.ActiveActor.EntityId
                        }
                    },
                    bTransientRef = true,
                    ExtraDataType = ExtraData.LinkedRef
                },
                new ExtraDataPowerArmor
                {
                    AllowExit = true,
                    ArmorState = ArmorState.None,
                    id = chassisEntityId,
                    EquipmentCount = (byte)(PowerArmorPieces.Length + 1),
                    ExtraDataType = ExtraData.PowerArmor
                },
                new ExtraDataPowerArmorOwnership
                {
                    mBeaconId = 0xff,
                    mOwnerEntityId = session.ActiveActor.EntityId,
                    ExtraDataType = ExtraData.PowerArmorOwnership
                },
                new ExtraDataOwnership
                {
                    FormID = chassisEntityId,
                    RefOwnerID = session.ActiveActor.EntityId,
                    NoCrime = true,
                    ExtraDataType = ExtraData.Ownership
                },
                new ExtraDataPowerArmorBeacon
                {
                    BeaconState = PowerArmorBeaconState.Processing,
                    BeaconId = 0xff,
                    ExtraDataType = ExtraData.PowerArmorBeacon
                }
            });
        });
        return chassisEntityId;
    }

    internal static float WrapAngle(float radians)
    {
        // Non-finite input maps to 0.
        if (!float.IsFinite(radians))
        {
            return 0f;
        }

        // The C# remainder keeps the sign of the input, so the value lies in (-2π, 2π) and the two
        // branches shift it into (-π, π]. For 4.0 the result is 4.0 - 2π ≈ -2.283. Exactly -π
        // becomes +π. For 7.0 the remainder alone gives about 0.717.
        radians %= (float)Math.PI * 2f;
        if (radians > MathF.PI)
        {
            radians -= (float)Math.PI * 2f;
        }
        else if (radians <= 0f - MathF.PI)
        {
            radians += (float)Math.PI * 2f;
        }

        return radians;
    }

    internal static (Vector3 ChassisPosition, Vector3 ChassisRotation) GetChassisPlacement(Vector3 origin, float offsetHeading, float facing, float distance)
    {
        // Non-finite angles become 0 and distance is clamped to at least 0, so bad input places
        // the chassis at the origin, facing yaw 0.
        offsetHeading = (float.IsFinite(offsetHeading) ? offsetHeading : 0f);
        facing = (float.IsFinite(facing) ? facing : 0f);
        distance = (float.IsFinite(distance) ? MathF.Max(0f, distance) : 0f);
        // Heading 0 points along +Y and π/2 along +X. With heading π/2 and distance 100 the
        // chassis sits at origin + (100, 0, 0). Only the Z rotation is set.
        Vector3 offset = new Vector3(MathF.Sin(offsetHeading), MathF.Cos(offsetHeading), 0f);
        return (origin + offset * distance, new Vector3(0f, 0f, facing));
    }

    private List<uint> ResolvePowerArmorSetFor(Actor actor)
    {
        TesObject wornFrame = ((actor.PowerArmorId != 0) ? ObjectManager[actor.PowerArmorId] : null);
        // Set keyword priority is the worn frame's keyword, then the actor's, then T51.
        uint setKeyword = ((wornFrame != null && wornFrame.PowerArmorSetKeyword != 0) ? wornFrame.PowerArmorSetKeyword : ((actor.PowerArmorSetKeyword != 0) ? actor.PowerArmorSetKeyword : PowerArmorT51SetKeyword));
        List<uint> pieces = DataService.ResolvePowerArmorPieces(setKeyword, WorldType == WorldTypes.NukaWorld);
        // A set that resolves to null or to fewer than six pieces falls back to the built-in six
        // forms.
        if (pieces == null || pieces.Count < PowerArmorPieces.Length)
        {
            return PowerArmorPieces.ToList();
        }

        return pieces;
    }

    public uint RollWorldPowerArmorSet(int level)
    {
        List<uint> eligibleSets = WorldPowerArmorPool.Where(((uint SetKeyword, int MinimumLevel) p) => p.MinimumLevel <= level).Select<(uint, int), uint>(((uint SetKeyword, int MinimumLevel) p) => p.SetKeyword).ToList();
        // Only a level below 1 leaves no eligible set, and then T51 is returned.
        if (eligibleSets.Count <= 0)
        {
            return PowerArmorT51SetKeyword;
        }

        // Each eligible set has equal weight. Higher levels add sets to the pool but never remove
        // lower ones.
        return eligibleSets[MersenneRandom.Random(0, eligibleSets.Count)];
    }

    private uint PowerArmorConditionAVFor(uint itemFormId)
    {
        // Returns the condition actor value of the first raw keyword that is a slot keyword, or 0
        // when none is. A 0 result means the item is not treated as a power armor piece.
        foreach (uint rawKeyword in DataService.GetRawKeywords(itemFormId))
        {
            if (PowerArmorConditionAVBySlotKeyword.TryGetValue(rawKeyword, out var conditionAV))
            {
                return conditionAV;
            }
        }

        return 0u;
    }

    public void SyncPowerArmorPieceConditionAV(Actor actor, InventoryItemNetworkData item)
    {
        // Actors without a bound session are skipped.
        if (actor == null || !actor.IsSessionBound)
        {
            return;
        }

        uint conditionAV = PowerArmorConditionAVFor(item.ItemFormID);
        if (conditionAV != 0)
        {
            // A piece with no health extra counts as full. Health is clamped to [0, 1], scaled and
            // rounded, so 0.8 becomes 80 and 0.456 becomes 46.
            float health = item.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault()?.health ?? 1f;
            actor.SetActorValue(conditionAV, MathF.Round(Math.Clamp(health, 0f, 1f) * 100f), boolVal: false);
        }
    }

    private void EquipPowerArmorPiece(Actor actor, uint pieceForm, short level, bool withHealth, bool withDefaultOmods, bool equipStateLocked = false)
    {
        // If the actor owns any copy of the form that already carries the power armor inventory
        // tag, that copy is equipped instead of building a new one, whatever its level, mods or
        // health.
        InventoryItemNetworkData reusable = FindReusablePowerArmorPiece(actor.Inventory?.GetAllItems(), pieceForm);
        if (reusable != null)
        {
            Inventories.Equip(actor.EntityId, equip: true, reusable.SerializeID);
            return;
        }

        // A paint override is used only in NukaWorld, only when default mods are requested, and
        // only when the actor has a paint chosen. PaintModFor returns 0 when no paint mod fits the
        // piece.
        uint paintMod = ((withDefaultOmods && WorldType == WorldTypes.NukaWorld && actor.PowerArmorPaint != 0) ? PaintModFor(pieceForm, actor.PowerArmorPaint) : 0u);
        // Without default mods the piece gets an empty mod list. Otherwise its mods are built with
        // the paint mod as an override, or the plain default mods are used.
        List<ExtraDataObjectInstance.ItemMods> modList = ((!withDefaultOmods) ? new List<ExtraDataObjectInstance.ItemMods>() : (paintMod != 0) ? OMODConstructor.BuildItemModsWithOverrides(pieceForm, new uint[1] { paintMod }) : OMODConstructor.BuildDefaultItemMods(pieceForm));
        List<ExtraDataBase> items = new List<ExtraDataBase>();
        items.Add(new ExtraDataObjectInstance
        {
            ItemIndex = 0,
            ItemInstanceLevel = level,
            DurabilityRoll = 1f,
            ModCount = (byte)modList.Count,
            ModList = modList,
            ExtraDataType = ExtraData.ObjectInstance
        });
        // The piece is tagged as a visible power armor inventory item on beacon 0.
        items.Add(new ExtraDataPowerArmorInventoryItem
        {
            BeaconId = 0,
            VisibleInventory = true,
            ExtraDataType = ExtraData.PowerArmorInventoryItem
        });
        if (withHealth)
        {
            items.Insert(0, new ExtraDataHealth
            {
                health = PowerArmorPieceHealth,
                ExtraDataType = ExtraData.Health
            });
        }

        Inventories.AddItem(actor.EntityId, pieceForm, 1, -2, false, ItemTransferReason.PowerArmor, false, false, items,
            true, false, false, equipStateLocked, false, false);
    }

    public void EquipPowerArmorSet(Actor actor)
    {
        // Takes off the outfit recorded at entry but leaves any Pip-Boy on. The flag is cleared
        // directly on the item rather than through Inventories.Equip.
        foreach (uint serializeId in actor.PrePowerArmorOutfit ?? new HashSet<uint>())
        {
            InventoryItemNetworkData outfitItem = actor.Inventory?.GetItem(serializeId);
            if (outfitItem != null && outfitItem.IsEquipped)
            {
                switch (outfitItem.ItemFormID)
                {
                    case PipBoyForm:
                    case ChargenPipBoyForm:
                        continue;
                }

                outfitItem.IsEquipped = false;
            }
        }

        // The steps run in this order: clear any worn suit items, equip the frame item, move and
        // wear the frame's pieces, sync condition values, then fit a fusion core.
        UnequipPowerArmorItems(actor);
        EquipPowerArmorFrame(actor);
        int piecesTaken = WearPiecesFromFrame(actor, actor.PowerArmorId);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - took {1} piece(s) from frame {2}", actor.EntityId.ToHex(), piecesTaken, actor.PowerArmorId.ToHex());
        // Only equipped items with a slot keyword change an actor value;
        // SyncPowerArmorPieceConditionAV does nothing for the rest.
        foreach (InventoryItemNetworkData item in actor.Inventory?.GetAllItems() ?? new List<InventoryItemNetworkData>())
        {
            if (item.IsEquipped)
            {
                SyncPowerArmorPieceConditionAV(actor, item);
            }
        }

        InsertFrameCoreIntoWearer(actor, actor.PowerArmorId);
    }

    private InventoryItemNetworkData WornCore(Actor actor)
    {
        // Returns the first equipped fusion core with a nonzero count, or null.
        return actor?.Inventory?.GetAllItems().FirstOrDefault((InventoryItemNetworkData i) => i.ItemFormID == FusionCoreForm && i.IsEquipped && i.Count != 0);
    }

    private static float CoreCharge(InventoryItemNetworkData core)
    {
        // Gives the charge in percent from the core's health fraction. A core with no health
        // extra, or a null core, reads as 100.
        return Math.Clamp(core?.ExtraDataList?.OfType<ExtraDataHealth>().FirstOrDefault()?.health ?? 1f, 0f, 1f) * 100f;
    }

    private static List<ExtraDataBase> CoreExtras(float charge)
    {
        return new List<ExtraDataBase>
        {
            new ExtraDataHealth
            {
                // Inverse of CoreCharge: 65 becomes health 0.65, and anything above 100 is stored
                // as 1.
                health = Math.Clamp(charge / 100f, 0f, 1f),
                ExtraDataType = ExtraData.Health
            }
        };
    }

    private static void TakeOne(ContainerInventoryState inventory, InventoryItemNetworkData row)
    {
        // Removes one unit. A row at count 1 (or 0) is removed from the container with a removal
        // update; otherwise the lowered count is sent, so 3 becomes 2.
        row.Count = ((row.Count > 1) ? (row.Count - 1) : 0u);
        if (row.Count == 0)
        {
            inventory.Remove(row.SerializeID);
            inventory.ItemUpdate(row, LargeDataInventoryUpdate.OperationTypes.Remove);
        }
        else
        {
            inventory.ItemUpdate(row);
        }
    }

    private void EquipCore(Actor actor, float charge)
    {
        // Adds one equipped core carrying the charge, then sets the suit battery to the same value
        // so the two agree.
        Inventories.AddItem(actor.EntityId, FusionCoreForm, 1, -2, true, ItemTransferReason.Move, false, false,
            CoreExtras(charge), true, false, false, false, true, false);
        actor.SetPowerArmorBattery(charge);
    }

    private void InsertFrameCoreIntoWearer(Actor actor, uint frameId)
    {
        if (actor?.Inventory == null)
        {
            return;
        }

        // A core already worn wins: the battery is set from it and the frame's core stays where it
        // is.
        InventoryItemNetworkData wornCore = WornCore(actor);
        if (wornCore != null)
        {
            actor.SetPowerArmorBattery(CoreCharge(wornCore));
            return;
        }

        // The frame's container is read only for a real id whose object still exists.
        ContainerInventoryState frameInventory = ((frameId != 0 && frameId != uint.MaxValue && ObjectManager[frameId] != null) ? Inventories.GetInventory(frameId) : null);
        InventoryItemNetworkData frameCore = frameInventory?.GetAllItems().FirstOrDefault((InventoryItemNetworkData i) => i.ItemFormID == FusionCoreForm && i.Count != 0);
        if (frameCore == null)
        {
            // With no core anywhere the battery stays at 0.
            actor.SetPowerArmorBattery(0f);
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - frame {1} has no fusion core: suit unpowered", actor.EntityId.ToHex(), frameId.ToHex());
            return;
        }

        // The charge is read before TakeOne may remove the row.
        float charge = CoreCharge(frameCore);
        TakeOne(frameInventory, frameCore);
        EquipCore(actor, charge);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - fusion core from frame {1} equipped at {2:0.#}%", actor.EntityId.ToHex(), frameId.ToHex(), charge);
    }

    private void ReturnWornCoreToFrame(Actor actor, uint frameId)
    {
        InventoryItemNetworkData wornCore = WornCore(actor);
        if (wornCore != null && frameId != 0 && frameId != uint.MaxValue && ObjectManager[frameId] != null)
        {
            // The live battery level is stored, not the health on the worn item, so the frame's
            // core carries whatever the battery was last set to while worn.
            float charge = actor.PowerArmorBattery;
            // The worn core leaves the actor, then the frame's container receives a core at that
            // charge. Nothing happens when no core is worn or the frame object is gone.
            TakeOne(actor.Inventory, wornCore);
            Inventories.CreateContainer(frameId);
            Inventories.AddItem(frameId, FusionCoreForm, 1, -2, true, ItemTransferReason.Move, false, false,
                CoreExtras(charge), false, false, false, false, true, false);
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - fusion core ({1:0.#}%) left in frame {2}", actor.EntityId.ToHex(), charge, frameId.ToHex());
        }
    }

    public bool SwapDepletedCore(Actor actor)
    {
        if (actor?.Inventory == null)
        {
            return false;
        }

        // The worn core is removed outright before a spare is looked for. When no unequipped spare
        // exists the method returns false with no core worn.
        InventoryItemNetworkData wornCore = WornCore(actor);
        if (wornCore != null)
        {
            TakeOne(actor.Inventory, wornCore);
        }

        InventoryItemNetworkData spareCore = actor.Inventory.GetAllItems().FirstOrDefault((InventoryItemNetworkData i) => i.ItemFormID == FusionCoreForm && !i.IsEquipped && i.Count != 0);
        if (spareCore == null)
        {
            return false;
        }

        float charge = CoreCharge(spareCore);
        TakeOne(actor.Inventory, spareCore);
        // A spare is equipped at its own charge. A spare with no health extra counts as 100%.
        EquipCore(actor, charge);
        return true;
    }

    private void EquipPowerArmorFrame(Actor actor)
    {
        // An existing frame item is reused: its extras are marked as the worn frame and it is
        // equipped. Otherwise a new frame item is added with those extras.
        InventoryItemNetworkData frameItem = actor.Inventory?.GetAllItems().FirstOrDefault((InventoryItemNetworkData item) => item.ItemFormID == PowerArmorFrameForm && item.Count != 0);
        if (frameItem != null)
        {
            frameItem.ExtraDataList = frameItem.ExtraDataList ?? new List<ExtraDataBase>();
            PrepareEquippedFrameExtras(frameItem.ExtraDataList);
            Inventories.Equip(actor.EntityId, equip: true, frameItem.SerializeID);
            return;
        }

        List<ExtraDataBase> extras = new List<ExtraDataBase>();
        PrepareEquippedFrameExtras(extras);
        Inventories.AddItem(actor.EntityId, PowerArmorFrameForm, 1, -2, false, ItemTransferReason.Move, false, false,
            extras, true, false, false, false, false, false);
    }

    internal static void PrepareEquippedFrameExtras(List<ExtraDataBase> extras)
    {
        // Reuses existing extras when present, so repeated calls leave one inventory-item extra
        // and one beacon extra. Both end with beacon 255, the item hidden and the beacon Standing.
        ExtraDataPowerArmorInventoryItem extraDataPowerArmorInventoryItem = extras.OfType<ExtraDataPowerArmorInventoryItem>().FirstOrDefault();
        if (extraDataPowerArmorInventoryItem == null)
        {
            extraDataPowerArmorInventoryItem = new ExtraDataPowerArmorInventoryItem();
            extras.Add(extraDataPowerArmorInventoryItem);
        }

        extraDataPowerArmorInventoryItem.BeaconId = byte.MaxValue;
        extraDataPowerArmorInventoryItem.VisibleInventory = false;
        ExtraDataPowerArmorBeacon extraDataPowerArmorBeacon = extras.OfType<ExtraDataPowerArmorBeacon>().FirstOrDefault();
        if (extraDataPowerArmorBeacon == null)
        {
            extraDataPowerArmorBeacon = new ExtraDataPowerArmorBeacon();
            extras.Add(extraDataPowerArmorBeacon);
        }

        extraDataPowerArmorBeacon.BeaconId = byte.MaxValue;
        extraDataPowerArmorBeacon.BeaconState = PowerArmorBeaconState.Standing;
    }

    public void EnterChassis(Actor actor, uint chassisEntityId)
    {
        // In NukaWorld only a frame still listed in standingMatchFrames can be entered. TryRemove
        // claims it, so a second actor entering the same frame returns here.
        if (WorldType == WorldTypes.NukaWorld && !standingMatchFrames.TryRemove(chassisEntityId, out var _))
        {
            return;
        }

        actor.PowerArmorId = chassisEntityId;
        // Marking the frame consumed ends its refresh pulses and keeps it out of the NukaWorld
        // match lists.
        consumedWorldFrames.TryAdd(chassisEntityId, 0);
        TesObject frame = ObjectManager[chassisEntityId];
        // A frame with no set yet, such as a world frame, rolls one at the entering actor's level
        // (1 without a player session). The actor then adopts the frame's set.
        if (frame != null && frame.PowerArmorSetKeyword == 0)
        {
            frame.PowerArmorSetKeyword = RollWorldPowerArmorSet(actor.Session?.PlayerSession?.Level ?? 1);
        }

        if (frame != null)
        {
            actor.PowerArmorSetKeyword = frame.PowerArmorSetKeyword;
        }

        byte? restoredBeacon = null;
        // Entering a deployed frame cancels its recall. Its beacon is kept only for the owner, and
        // only while that chassis item still exists.
        if (deployedFrames.TryRemove(chassisEntityId, out DeployedFrame deployed))
        {
            world.TimerService.Delete(deployed.TimerId);
            if (deployed.Owner == actor.EntityId && FindChassis(actor, deployed.Beacon) != null)
            {
                restoredBeacon = deployed.Beacon;
            }
        }

        // The actor's current beacon is kept only if its chassis points at this frame. Otherwise
        // the restored beacon is used, or none in NukaWorld, or else a new Standing chassis item.
        // NewChassis gives 255 when all 255 ids are taken.
        if (actor.PowerArmorBeacon == byte.MaxValue || BeaconOf(FindChassis(actor, actor.PowerArmorBeacon))?.ReferenceId != chassisEntityId)
        {
            actor.PowerArmorBeacon = restoredBeacon ?? ((WorldType == WorldTypes.NukaWorld) ? byte.MaxValue : NewChassis(actor, PowerArmorBeaconState.Standing, chassisEntityId));
        }

        // Does nothing when the beacon is 255. For a valid id whose chassis is missing,
        // SetBeaconState creates a new chassis.
        SetBeaconState(actor, actor.PowerArmorBeacon, PowerArmorBeaconState.Standing, chassisEntityId);
        // Snapshots the outfit and sends the open-menu result before any stage runs.
        StartPowerArmorEntry(actor, chassisEntityId);
        // When actor.AI has a Babylon value, the three entry stages are fed to
        // PlayerEnteredPowerArmor directly, in the order Settled, ExteriorOnly, UpdatingExtras.
        // The suit is therefore worn before ScheduleWornSuitReassert is called.
        if (actor.AI?.Babylon != null)
        {
            ArmorState[] entryStages = new ArmorState[3]
            {
                ArmorState.Settled,
                ArmorState.ExteriorOnly,
                ArmorState.UpdatingExtras
            };
            foreach (ArmorState armorState in entryStages)
            {
                PlayerEnteredPowerArmor(actor.Session, new PowerArmorEntryExitComplete
                {
                    PowerArmorState = armorState
                });
            }

            Inventories.ScheduleWornSuitReassert(actor.EntityId, null);
        }
    }

    public void StartPowerArmorEntry(Actor actor, uint chassisEntityId)
    {
        // The outfit snapshot is taken only when none is stored, so entering again before it is
        // restored keeps the first snapshot. It records the serialize ids of equipped armor
        // records that are not the frame, not slot pieces and not tagged as power armor inventory
        // items. With no inventory it is an empty set.
        actor.PrePowerArmorOutfit = actor.PrePowerArmorOutfit ?? actor.Inventory?.GetAllItems().Where((InventoryItemNetworkData item) => item.IsEquipped && item.Count > 0 && item.ItemFormID != PowerArmorFrameForm && PowerArmorConditionAVFor(item.ItemFormID) == 0 && !(item.ExtraDataList?.OfType<ExtraDataPowerArmorInventoryItem>().Any() ?? false) && DataService.Get<ARMO>(item.ItemFormID) != null).Select((InventoryItemNetworkData item) => item.SerializeID).ToHashSet() ?? new HashSet<uint>();
        // The actor occupies and desires the chassis but is not yet interacting; the Settled stage
        // changes this.
        actor.UpdateComponent((ActorCoreSnapshotComponent item) => {
            item.InteractingWithFurniture = false;
            item.OccupiedFurnitureId = chassisEntityId;
            item.DesiredFurnitureId = chassisEntityId;
            item.ProcessMe = true;
            item.ExitingFurniture = false;
        });
        // Sets suit state UpdatingExtras on this chassis, with no equipment counted yet.
        actor.UpdateComponent((ExtraPowerArmor_SnapshotComponent item) => {
            item.ExtraExists = true;
            item.Data = new ExtraDataPowerArmor {
                AllowExit = true,
                ArmorState = ArmorState.UpdatingExtras,
                id = chassisEntityId,
                EquipmentCount = 0,
                ExtraDataType = ExtraData.PowerArmor
            };
        });
        // Only the entering session is told to open the power armor menu.
        RequestActivateRefResultMsg openMenuResult = MessageTransformer.New(delegate (RequestActivateRefResultMsg item)
        {
            item.TargetObjectEID = chassisEntityId;
            item.ActivationResult = ActivationResult.OpenPowerArmorMenu;
        });
        QueueService.Queue(actor.Session, openMenuResult);
    }

    public void PlayerEnteredPowerArmor(AccountSession session, PowerArmorEntryExitComplete msg)
    {
        Actor actor = session.ActiveActor;
        // Set forms plus the frame are counted only for the log; -1 means the actor has no
        // inventory.
        HashSet<uint> setForms = ResolvePowerArmorSetFor(actor).ToHashSet();
        setForms.Add(PowerArmorFrameForm);
        var setItems = actor.Inventory?.GetAllItems().Where((InventoryItemNetworkData i) => setForms.Contains(i.ItemFormID)).ToList();
        int presentCount = setItems?.Count ?? (-1);
        int equippedCount = ((setItems == null) ? (-1) : setItems.Count((InventoryItemNetworkData i) => i.IsEquipped));
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} reported {1} (PA pieces present {2}, equipped {3}, of {4})",
            actor.EntityId.ToHex(), msg.PowerArmorState, presentCount, equippedCount, setForms.Count);
        switch (msg.PowerArmorState)
        {
            // Settled: the worn frame becomes owned by the actor with beacon 255, and the actor
            // switches to interacting with no furniture ids.
            case ArmorState.Settled:
                ObjectManager.SetPowerArmorOwnership(actor.PowerArmorId, actor.EntityId, 255, extra: true);
                actor.UpdateComponent((ActorCoreSnapshotComponent item) => {
                    item.InteractingWithFurniture = true;
                    item.OccupiedFurnitureId = 0u;
                    item.DesiredFurnitureId = 0u;
                    item.ProcessMe = true;
                });
                break;
            case ArmorState.ExteriorOnly:
                {
                    // ExteriorOnly: the frame object is disabled while the suit is worn.
                    if (actor.PowerArmorId != 0 && ObjectManager[actor.PowerArmorId] != null)
                    {
                        ObjectManager[actor.PowerArmorId].UpdateComponent((TESObjectREFRCoreSnapshotComponent item) => {
                            item.Disabled = true;
                        });
                    }
                    break;
                }
            case ArmorState.UpdatingExtras:
                // UpdatingExtras: the suit component gets id uint.MaxValue and EquipmentCount 7,
                // the same id RestorePowerArmorOnLogin sets.
                actor.UpdateComponent((ExtraPowerArmor_SnapshotComponent item) => {
                    item.ExtraExists = true;
                    item.Data = new ExtraDataPowerArmor {
                        AllowExit = true,
                        ArmorState = ArmorState.UpdatingExtras,
                        id = uint.MaxValue,
                        EquipmentCount = (byte)(PowerArmorPieces.Length + 1),
                        ExtraDataType = ExtraData.PowerArmor
                    };
                });
                actor.UpdateComponent((ActorCoreSnapshotComponent item) => {
                    item.InteractingWithFurniture = false;
                    item.OccupiedFurnitureId = 0u;
                    item.DesiredFurnitureId = 0u;
                    item.ProcessMe = true;
                });
                // When FrameAbilities is already set, a repeated UpdatingExtras skips
                // EquipPowerArmorSet, so pieces and the core are not moved again.
                // ApplyFrameAbilities also returns early in that case.
                if (actor.FrameAbilities == null)
                {
                    EquipPowerArmorSet(actor);
                }

                ApplyFrameAbilities(actor);
                world.PerkHandler.RefreshPerkAbilityGates(actor);
                break;
            // Exiting: abilities come off and the frame item leaves the inventory.
            case ArmorState.Exiting:
                RemoveFrameAbilities(actor);
                Inventories.Remove(actor.EntityId, PowerArmorFrameForm, false);
                break;
            case ArmorState.Exited:
                {
                    // Exited: pieces and the core go into the frame while still equipped, because
                    // StorePiecesInFrame selects equipped pieces. UnequipPowerArmorItems then
                    // takes off whatever set items remain.
                    RemoveFrameAbilities(actor);
                    StorePiecesInFrame(actor, actor.PowerArmorId);
                    UnequipPowerArmorItems(actor);
                    world.PerkHandler.RefreshPerkAbilityGates(actor);
                    // The current beacon, if any, goes with the frame into TrackDeployedFrame,
                    // which arms the recall timer. The actor is then left with no beacon.
                    byte? beacon = ((actor.PowerArmorBeacon == byte.MaxValue) ? null : new byte?(actor.PowerArmorBeacon));
                    TrackDeployedFrame(actor, actor.PowerArmorId, beacon);
                    actor.PowerArmorBeacon = byte.MaxValue;
                    actor.UpdateComponent<ActorCoreSnapshotComponent>(CompletePowerArmorFurnitureExit);
                    // The extra is marked absent now. DeletePowerArmorComponent removes the
                    // component only if it is still absent when the timer fires.
                    actor.UpdateComponent((ExtraPowerArmor_SnapshotComponent item) => {
                        item.ExtraExists = false;
                        item.Data = null;
                    });
                    // All six condition values and the battery are zeroed.
                    foreach (uint conditionAV in PowerArmorConditionAVBySlotKeyword.Values)
                    {
                        actor.SetActorValue(conditionAV, 0f, boolVal: false);
                    }

                    actor.SetPowerArmorBattery(0f);
                    // Two seconds later the component is deleted, which also puts the stored
                    // outfit back on.
                    world.TimerService.CreateTimer(2.0, delegate
                    {
                        DeletePowerArmorComponent(actor);
                    });
                    break;
                }
        }
    }

    internal static bool IsPowerArmorWorkbench(FURN furniture)
    {
        // A furniture record counts as a power armor workbench when any attached script is named
        // PowerArmorWorkbench, compared case-insensitively. A null record or script list gives
        // false.
        return furniture?.Virtualmachineadapter?.Scripts?.Any((script) => string.Equals(script.Scriptname, "PowerArmorWorkbench", StringComparison.OrdinalIgnoreCase)) == true;
    }

    internal static bool CanUseWorkbenchFrame(uint owner, uint actor, float distanceSquared)
    {
        // Unowned frames (owner 0 or uint.MaxValue) and the actor's own frames qualify within 500
        // units, since 250000 is 500 squared. A frame 400 units away gives 160000 and passes.
        if ((owner == 0 || owner == uint.MaxValue || owner == actor) && distanceSquared <= 250000f)
        {
            return true;
        }

        return false;
    }

    public bool BeginWorkbench(Actor actor, uint stationId, Vector3 position)
    {
        // An actor inside a suit (suit state present and not None) cannot start; an actor with no
        // suit component can.
        ArmorState? armorState = actor.GetComponent<ExtraPowerArmor_SnapshotComponent>()?.Data?.ArmorState;
        if (armorState.HasValue && armorState.GetValueOrDefault() != ArmorState.None)
        {
            return false;
        }

        // Picks the nearest enabled frame in the same space (same location, or both exterior) that
        // this actor may use, measured from the given position.
        TesObject frame = ObjectManager.AllObjects.Where((TesObject o) => !o.Disabled && SameSpace(o.LocationId, actor.LocationId) && IsPowerArmorFrameBase(o.ReferenceFormID) && CanUseWorkbenchFrame(GetFrameOwner(o.EntityId), actor.EntityId, Vector3.DistanceSquared(o.Position, position))).OrderBy((TesObject o) => Vector3.DistanceSquared(o.Position, position)).FirstOrDefault();
        if (frame == null)
        {
            return false;
        }

        // Makes sure the frame's inventory exists, rolled at the nearest player's level, before a
        // forced full sync sends it to this session.
        Inventories.GetItemsFor(frame.EntityId, NearestPlayerLevel(frame));
        Inventories.SendContainerFullSync(actor.Session, frame.EntityId, 0, forceResync: true);
        // RecallFrame reads these fields and postpones recalling a frame the owner is working on.
        actor.UpdateComponent(delegate (ActorPowerArmorWorkbenchComponent state)
        {
            state.PowerArmorFurnID = frame.EntityId;
            state.PowerArmorStationID = stationId;
            state.IsInWorkbench = true;
        });
        return true;
    }

    public void EndWorkbench(Actor actor)
    {
        // Clears the workbench fields only when the actor is in a workbench, so an actor that
        // never entered one gets no component update.
        if (actor.GetComponent<ActorPowerArmorWorkbenchComponent>()?.IsInWorkbench == true)
        {
            actor.UpdateComponent(delegate (ActorPowerArmorWorkbenchComponent state)
            {
                state.IsInWorkbench = false;
                state.PowerArmorFurnID = 0u;
                state.PowerArmorStationID = 0u;
            });
        }
    }

    public uint FindFrameHoldingItem(Actor actor, uint itemHandle)
    {
        if (actor == null || itemHandle == 0)
        {
            return 0u;
        }

        // Candidates come in this order: the worn frame, this actor's deployed frames, then frames
        // in the same location within 1500 units (2250000 is 1500 squared), nearest first.
        // Distinct keeps the first occurrence, so earlier sources win. The first candidate whose
        // inventory holds the handle is returned, else 0.
        List<uint> candidates = new List<uint>();
        if (actor.PowerArmorId != 0 && actor.PowerArmorId != uint.MaxValue)
        {
            candidates.Add(actor.PowerArmorId);
        }

        candidates.AddRange(from kv in deployedFrames
                      where kv.Value.Owner == actor.EntityId
                      select kv.Key);
        candidates.AddRange(from o in ObjectManager.AllObjects.Where(
                          (TesObject o) => !o.Disabled && o.LocationId == actor.LocationId && IsPowerArmorFrameBase(o.ReferenceFormID) && Vector3.DistanceSquared(o.Position, actor.Position) < 2250000f)
                      orderby Vector3.DistanceSquared(o.Position, actor.Position)
                      select o.EntityId);
        foreach (uint frameId in candidates.Distinct())
        {
            if (ObjectManager[frameId] != null && Inventories.GetInventory(frameId)?.GetItem(itemHandle) != null)
            {
                return frameId;
            }
        }

        return 0u;
    }

    private List<FrameLocation> PlacedFrames()
    {
        // The lock makes the first build happen once even with concurrent callers. Later calls
        // return the same list object.
        lock (placedFramesLock)
        {
            if (placedFrames != null)
            {
                return placedFrames;
            }

            // The bases are furniture with the frame keyword, plus leveled lists whose editor ids
            // contain both PowerArmor and Furn, compared case-insensitively.
            var items = DataService.GetAll<FURN>().Where((FURN f) => IsPowerArmorFrameBase(f.FormID)).Select((FURN f) => (f.FormID, f.EditorId)).Concat(DataService.GetAll<LVLI>().Where((LVLI l) => l.EditorId != null && l.EditorId.Contains("PowerArmor", StringComparison.OrdinalIgnoreCase) && l.EditorId.Contains("Furn", StringComparison.OrdinalIgnoreCase)).Select((LVLI l) => (l.FormID, l.EditorId)))
                .ToList();
            List<FrameLocation> frames = new List<FrameLocation>();
            foreach (var item in items)
            {
                uint formId = item.FormID;
                string editorId = item.EditorId;
                // Each base's placed references become entries with their data-file position and
                // location. References without a world space model are skipped.
                uint[] referenceIds = world.ESM?.GetRawReferenceIdsByBaseObject(formId)?.ToArray() ?? Array.Empty<uint>();
                foreach (uint referenceId in referenceIds)
                {
                    WorldSpaceModel worldSpaceModel = DataService.QueryByFormID(referenceId);
                    if (worldSpaceModel != null)
                    {
                        frames.Add(new FrameLocation(referenceId, editorId, new Vector3(worldSpaceModel.positionX, worldSpaceModel.positionY, worldSpaceModel.positionZ), worldSpaceModel.locationId, Spawned: false));
                    }
                }
            }

            Logging.Write(LogLevel.Info, "nearestpa: {0} placed power armor frames across {1} bases", frames.Count, items.Count);
            return placedFrames = frames;
        }
    }

    public List<(FrameLocation Frame, float Distance)> FindPowerArmorFrames(Actor actor)
    {
        // Live frame objects come first. A placed reference is added only when no live object
        // already has the same id.
        var spawned = ObjectManager.AllObjects.Where((TesObject o) => !o.Disabled && IsPowerArmorFrameBase(o.ReferenceFormID)).Select((TesObject o) => new FrameLocation(o.EntityId, DataService.Get<FURN>(o.ReferenceFormID)?.EditorId ?? o.EditorID, o.Position, o.LocationId, Spawned: true)).ToList();
        HashSet<uint> spawnedIds = spawned.Select((FrameLocation f) => f.Id).ToHashSet();
        bool nukaWorld = WorldType == WorldTypes.NukaWorld;
        // Frames whose name contains Babylon are left out except in NukaWorld. Frames outside the
        // actor's space get distance float.MaxValue and sort last. Ties go to non-test cells
        // first, then to live frames.
        return spawned.Concat(from f in PlacedFrames()
            where !spawnedIds.Contains(f.Id)
            select f).Where((FrameLocation f) => nukaWorld || f.Name == null || !f.Name.Contains("Babylon", StringComparison.OrdinalIgnoreCase)).Select((FrameLocation f) => (Frame: f, Distance: SameSpace(actor.LocationId, f.LocationId) ? Vector3.Distance(actor.Position, f.Position) : float.MaxValue)).OrderBy(((FrameLocation Frame, float Distance) x) => x.Distance)
            .ThenBy<(FrameLocation Frame, float Distance), int>(((FrameLocation Frame, float Distance) x) => IsTestCell(x.Frame.LocationId) ? 1 : 0)
            .ThenBy<(FrameLocation Frame, float Distance), int>(((FrameLocation Frame, float Distance) x) => (!x.Frame.Spawned) ? 1 : 0)
            .ToList();
    }

    private bool IsExteriorLocation(uint locationId)
    {
        // Appalachia and any location without a CELL record count as exterior. A cell is exterior
        // unless its Interior flag is set.
        if (locationId != Appalachia && DataService.Get<CELL>(locationId) is CELL cell)
        {
            return !cell.Flags.HasFlag(CellFlags.Interior);
        }

        return true;
    }

    private bool SameSpace(uint a, uint b)
    {
        // Equal ids always match. Different ids match only when both are exterior, so two exterior
        // cells share a space, but an interior never shares one with another location.
        if (a != b)
        {
            if (IsExteriorLocation(a))
            {
                return IsExteriorLocation(b);
            }

            return false;
        }

        return true;
    }

    private bool IsTestCell(uint locationId)
    {
        string editorId = DataService.Get<CELL>(locationId)?.EditorId;
        if (editorId != null)
        {
            // Test, Debug and zz match in any case; QA matches only in capitals. A location with
            // no cell or no editor id is not a test cell.
            if (!editorId.Contains("Test", StringComparison.OrdinalIgnoreCase) && !editorId.Contains("QA", StringComparison.Ordinal) && !editorId.Contains("Debug", StringComparison.OrdinalIgnoreCase))
            {
                return editorId.Contains("zz", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        return false;
    }

    public bool IsPowerArmorFrameBase(uint baseForm)
    {
        // Form 0 is never a frame.
        if (baseForm == 0)
        {
            return false;
        }

        return DataService.GetRawKeywords(baseForm).Contains(FurnitureTypePowerArmorKeyword);
    }

    internal bool IsPowerArmorPiece(InventoryItemNetworkData item)
    {
        // An item counts as a piece only with a positive count, a form other than the frame, and a
        // slot keyword.
        if (item != null && item.Count > 0 && item.ItemFormID != PowerArmorFrameForm)
        {
            return PowerArmorConditionAVFor(item.ItemFormID) != 0;
        }

        return false;
    }

    internal bool IsWornSuitItem(InventoryItemNetworkData item)
    {
        // An equipped frame item counts by itself; other equipped items must be pieces.
        if (item != null && item.IsEquipped && item.Count > 0)
        {
            if (item.ItemFormID != PowerArmorFrameForm)
            {
                return IsPowerArmorPiece(item);
            }

            return true;
        }

        return false;
    }

    private static void TagPowerArmorPiece(InventoryItemNetworkData item, bool visible, byte beacon = byte.MaxValue)
    {
        // Keeps a single power armor inventory tag per item, creating it if absent. Visible pieces
        // are worn or on a frame; hidden ones are stored under the given beacon, which
        // AttachStoredPiecesToFrame and AttachLoosePiecesToChassis match on.
        item.ExtraDataList = item.ExtraDataList ?? new List<ExtraDataBase>();
        ExtraDataPowerArmorInventoryItem extraDataPowerArmorInventoryItem = item.ExtraDataList.OfType<ExtraDataPowerArmorInventoryItem>().FirstOrDefault();
        if (extraDataPowerArmorInventoryItem == null)
        {
            extraDataPowerArmorInventoryItem = new ExtraDataPowerArmorInventoryItem
            {
                ExtraDataType = ExtraData.PowerArmorInventoryItem
            };
            item.ExtraDataList.Add(extraDataPowerArmorInventoryItem);
        }

        extraDataPowerArmorInventoryItem.BeaconId = beacon;
        extraDataPowerArmorInventoryItem.VisibleInventory = visible;
    }

    private static ExtraDataPowerArmorInventoryItem PieceTag(InventoryItemNetworkData item)
    {
        return item?.ExtraDataList?.OfType<ExtraDataPowerArmorInventoryItem>().FirstOrDefault();
    }

    internal void WearFramePieces(ContainerInventoryState frame)
    {
        HashSet<uint> wornSlots = new HashSet<uint>();
        // Every piece is tagged visible with beacon 255. The first piece of each slot is equipped
        // and later duplicates are unequipped, because HashSet.Add returns false for a slot
        // already seen. With two helmets, the first is worn and the second stays loose.
        foreach (InventoryItemNetworkData item in frame.GetAllItems())
        {
            if (IsPowerArmorPiece(item))
            {
                TagPowerArmorPiece(item, visible: true);
                item.IsEquipped = wornSlots.Add(PowerArmorConditionAVFor(item.ItemFormID));
            }
        }

        // The frame's appearance is rebuilt from its equipped pieces, but only when the frame
        // object exists.
        TesObject frameObject = ObjectManager[frame.EntityId];
        if (frameObject != null)
        {
            SetFrameAppearance(frameObject, frame);
        }
    }

    public void PrepareWorldFrame(TesObject frame, int? level = null)
    {
        // Ignores null and non-frame objects.
        if (frame != null && IsPowerArmorFrameBase(frame.ReferenceFormID))
        {
            frame.CanActivate = true;
            // World frames lose the ownership extra, so GetFrameOwner sees them as unowned unless
            // they are deployed.
            frame.UpdateComponent((ExtraPowerArmorOwnership_SnapshotComponent item) =>
            {
                item.ExtraExists = false;
            });
            // Without a given level, contents are rolled at the level of the nearest player in the
            // frame's location, at least 1.
            int rollLevel = level ?? NearestPlayerLevel(frame);
            Inventories.GetItemsFor(frame.EntityId, rollLevel);
            // In NukaWorld an unconsumed frame becomes available for match entry and collection.
            if (WorldType == WorldTypes.NukaWorld && !IsConsumedWorldFrame(frame.EntityId))
            {
                standingMatchFrames.TryAdd(frame.EntityId, 0);
            }

            // Only frames without a transform are scheduled for refresh pulses.
            if (!frame.HasTransform)
            {
                worldFrames[frame.EntityId] = 0;
            }

            Logging.Write(LogLevel.Info, "World power armor frame {0} ({1}) ready, suit rolled at level {2}",
                frame.EntityId.ToHex(), frame.ReferenceFormID.ToHex(), rollLevel);
        }
    }

    internal IEnumerable<TesObject> AvailableMatchFrames(Actor actor, float radius)
    {
        // Yields lazily from the concurrent dictionary. A frame must exist, be neither deleted,
        // disabled nor consumed, share the actor's location, and lie within radius; distances are
        // compared squared, so radius 100 admits 10000.
        foreach (KeyValuePair<uint, byte> pair in standingMatchFrames)
        {
            TesObject frame = ObjectManager[pair.Key];
            if (frame != null && !frame.Deleted && !frame.Disabled && frame.LocationId == actor.LocationId && !IsConsumedWorldFrame(pair.Key) && Vector3.DistanceSquared(actor.Position, frame.Position) <= radius * radius)
            {
                yield return frame;
            }
        }
    }

    public void FlushWorldFrameRefresh(AccountSession peer)
    {
        Actor actor = peer?.ActiveActor;
        // Nothing happens for a peer with no actor, or when no world frames are registered.
        if (actor == null || worldFrames.IsEmpty)
        {
            return;
        }

        // Delivery records are kept per peer actor and created on that peer's first flush.
        ConcurrentDictionary<uint, (DateTime firstLook, int pass)> delivered = frameDeliveries.GetOrAdd(actor.EntityId, (uint _) => new ConcurrentDictionary<uint, (DateTime, int)>());
        DateTime now = DateTime.UtcNow;
        foreach (uint frameId in worldFrames.Keys)
        {
            TesObject frame = ObjectManager[frameId];
            // Gone, deleted or consumed frames are dropped from worldFrames for every peer.
            if (frame == null || frame.Deleted || IsConsumedWorldFrame(frameId))
            {
                worldFrames.TryRemove(frameId, out _);
            }
            else if (!peer.HasBaseOf(frameId))
            {
                // While the peer has no base of the frame, its record is cleared so the schedule
                // restarts once it does.
                delivered.TryRemove(frameId, out _);
            }
            else if (!(frame.Position == Vector3.Zero) && (frame.LocationId != actor.LocationId || Vector2.Distance(new Vector2(actor.Position.X, actor.Position.Y), new Vector2(frame.Position.X, frame.Position.Y)) > FrameAttachRange))
            {
                // A frame at exactly the origin skips the range test. Any other frame in another
                // location, or more than FrameAttachRange away in the horizontal plane, also has
                // its record reset.
                delivered.TryRemove(frameId, out _);
            }
            else
            {
                // The first in-range flush only records the time, since 0 seconds is below the
                // first offset. Each later flush fires at most one pulse: with first look at t,
                // pulses fire on flushes at or after t+2, t+8 and t+20. A peer next flushed at
                // t+30 gets all three pulses on three successive flushes.
                var (firstLook, pass) = delivered.GetOrAdd(frameId, (uint _) => (firstLook: now, pass: 0));
                if (pass < FrameRefreshOffsetsSeconds.Length && !((now - firstLook).TotalSeconds < FrameRefreshOffsetsSeconds[pass]))
                {
                    delivered[frameId] = (firstLook, pass + 1);
                    RefreshFrameCore(frame);
                }
            }
        }
    }

    private void RefreshFrameCore(TesObject frame)
    {
        uint frameId = frame.EntityId;
        // Disables the frame, then re-enables it half a second later unless it has since been
        // deleted, consumed or removed.
        frame.UpdateComponent(delegate (TESObjectREFRCoreSnapshotComponent c)
        {
            c.Disabled = true;
        });
        world.TimerService.CreateTimer(0.5, delegate {
            TesObject tesObject = ObjectManager[frameId];
            if (tesObject != null && !tesObject.Deleted && !IsConsumedWorldFrame(frameId))
            {
                tesObject.UpdateComponent(delegate (TESObjectREFRCoreSnapshotComponent c)
                {
                    c.Disabled = false;
                });
            }
        }, false, true);
    }

    private void SetFrameAppearance(TesObject frame, ContainerInventoryState inventory)
    {
        List<ExtraDataObjectInstance.ItemMods> materialMods = new List<ExtraDataObjectInstance.ItemMods>();
        // For each equipped piece, its own mod list is used, or the piece's default mods when that
        // list is empty. Only mods whose editor id contains _Material are kept.
        foreach (InventoryItemNetworkData item in inventory.GetAllItems().Where((InventoryItemNetworkData i) => i.IsEquipped && IsPowerArmorPiece(i)))
        {
            ExtraDataObjectInstance instance = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
            IEnumerable<uint> modForms = ((instance?.ModList == null || instance.ModList.Count <= 0) ? OMODConstructor.GetDefaultItemModForms(item.ItemFormID) : instance.ModList.Select((ExtraDataObjectInstance.ItemMods m) => DataService.GetOModFormByWireIndex(m.index)));
            foreach (uint modForm in modForms)
            {
                string editorId = ((modForm != 0) ? DataService.Get<OMOD>(modForm)?.EditorId : null);
                if (editorId != null && editorId.Contains("_Material", StringComparison.OrdinalIgnoreCase))
                {
                    materialMods.Add(new ExtraDataObjectInstance.ItemMods
                    {
                        index = DataService.GetIndexOfoMod(modForm),
                        ModData_Index = 0,
                        ModData_Disabled = false
                    });
                }
            }
        }

        // A frame that holds a fusion core also gets the core mod.
        if (inventory.GetAllItems().Any((InventoryItemNetworkData i) => i.ItemFormID == FusionCoreForm && i.Count != 0))
        {
            materialMods.Add(new ExtraDataObjectInstance.ItemMods
            {
                index = DataService.GetIndexOfoMod(FusionCoreFrameMod),
                ModData_Index = 0,
                ModData_Disabled = false
            });
        }

        // With nothing collected, the frame's extra data is left unchanged. Otherwise one object
        // instance extra is added, with ModCount capped at 255.
        if (materialMods.Count != 0)
        {
            frame.EnableComponent<ExtraDataCoreSnapshotComponent>();
            frame.UpdateComponent(delegate (ExtraDataCoreSnapshotComponent core)
            {
                core.AddExtraData(new ExtraDataObjectInstance
                {
                    ItemIndex = 0,
                    ItemInstanceLevel = 0,
                    DurabilityRoll = 1f,
                    ModCount = (byte)Math.Min(materialMods.Count, 255),
                    ModList = materialMods,
                    ExtraDataType = ExtraData.ObjectInstance
                });
            });
        }
    }

    public bool IsConsumedWorldFrame(uint frameId)
    {
        return consumedWorldFrames.ContainsKey(frameId);
    }

    private int NearestPlayerLevel(TesObject frame)
    {
        // Only peers in the frame's location count. With no such peer, or no player session, the
        // level is 1, and a lower reported level is raised to 1.
        Actor nearest = null;
        float nearestDistanceSquared = float.MaxValue;
        foreach (AccountSession peer in world.ActorManager.GetPeers())
        {
            Actor candidate = peer?.ActiveActor;
            if (candidate != null && candidate.LocationId == frame.LocationId)
            {
                float distanceSquared = Vector3.DistanceSquared(candidate.Position, frame.Position);
                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearest = candidate;
                }
            }
        }

        return Math.Max(1, nearest?.Session?.PlayerSession?.Level ?? 1);
    }

    private List<InventoryItemNetworkData> FramePieces(Actor actor, uint frameId)
    {
        // The frame's inventory is fetched, rolled at the actor's level (1 without a session), and
        // reduced to one piece per slot, the first one found.
        int playerLevel = actor?.Session?.PlayerSession?.Level ?? 1;
        return (from i in Inventories.GetItemsFor(frameId, playerLevel, actor).Item2
                where IsPowerArmorPiece(i)
                group i by PowerArmorConditionAVFor(i.ItemFormID) into g
                select g.First()).ToList();
    }

    private int WearPiecesFromFrame(Actor actor, uint frameId)
    {
        // Returns 0 without an inventory, or for frame id 0 or uint.MaxValue.
        if (actor?.Inventory == null || frameId == 0 || frameId == uint.MaxValue)
        {
            return 0;
        }

        int moved = 0;
        foreach (InventoryItemNetworkData item in FramePieces(actor, frameId))
        {
            // One unit per slot moves. The new handle is what the actor's copy is found and
            // equipped by.
            if (Inventories.TransferItem(frameId, actor.EntityId, item.SerializeID, 1u, out var newHandle))
            {
                InventoryItemNetworkData piece = actor.Inventory.GetAllItems().FirstOrDefault((InventoryItemNetworkData i) => i.SerializeID == newHandle);
                if (piece != null)
                {
                    // The moved piece is retagged visible, repainted in NukaWorld, and its update
                    // sent before it is equipped.
                    TagPowerArmorPiece(piece, visible: true);
                    ApplyPaintToPiece(actor, piece);
                    actor.Inventory.ItemUpdate(piece);
                }

                Inventories.Equip(actor.EntityId, equip: true, newHandle);
                // Counts only successful transfers; this is the number EquipPowerArmorSet logs.
                moved++;
            }
        }

        return moved;
    }

    private void StorePiecesInFrame(Actor actor, uint frameId)
    {
        // Skips invalid ids and frames whose object is gone, so in that case the pieces stay on
        // the actor.
        if (actor?.Inventory == null || frameId == 0 || frameId == uint.MaxValue || ObjectManager[frameId] == null)
        {
            return;
        }

        Inventories.CreateContainer(frameId);
        // The worn core goes back first, at the live battery level.
        ReturnWornCoreToFrame(actor, frameId);
        // The list is taken before the loop because unequipping and transferring change the
        // inventory.
        List<InventoryItemNetworkData> pieces = actor.Inventory.GetAllItems().Where((InventoryItemNetworkData i) => i.IsEquipped && IsPowerArmorPiece(i)).ToList();
        foreach (InventoryItemNetworkData item in pieces)
        {
            Inventories.Equip(actor.EntityId, equip: false, item.SerializeID);
            // Each piece is unequipped first, then its whole count is moved.
            Inventories.TransferItem(actor.EntityId, frameId, item.SerializeID, item.Count);
        }

        // The frame then wears its pieces, one per slot, and its appearance is rebuilt before the
        // owner's session gets a full sync.
        WearFramePieces(Inventories.GetInventory(frameId));
        if (actor.Session != null)
        {
            Inventories.SendContainerFullSync(actor.Session, frameId, 0, forceResync: true);
        }

        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - left {1} piece(s) on frame {2}", actor.EntityId.ToHex(), pieces.Count, frameId.ToHex());
    }

    private void MoveFrameContentsTo(Actor taker, uint frameId, byte beacon)
    {
        if (taker?.Inventory == null)
        {
            return;
        }

        // Every item with a nonzero count moves, the core included. Level 0 is passed when
        // fetching the frame's items.
        foreach (InventoryItemNetworkData item in (from i in Inventories.GetItemsFor(frameId, 0, taker).Item2
                                                   where i.Count != 0
                                                   select i).ToList())
        {
            bool isPiece = IsPowerArmorPiece(item);
            // Moved pieces are unequipped and hidden under the beacon, so a later deploy of that
            // beacon puts them back on its frame. Other items move untagged.
            if (Inventories.TransferItem(frameId, taker.EntityId, item.SerializeID, item.Count, out var newHandle) && isPiece)
            {
                InventoryItemNetworkData piece = taker.Inventory.GetAllItems().FirstOrDefault((InventoryItemNetworkData i) => i.SerializeID == newHandle);
                if (piece != null)
                {
                    piece.IsEquipped = false;
                    TagPowerArmorPiece(piece, visible: false, beacon);
                    taker.Inventory.ItemUpdate(piece);
                }
            }
        }
    }

    private void AttachStoredPiecesToFrame(Actor owner, uint frameId, byte beacon)
    {
        if (owner?.Inventory == null || frameId == 0 || ObjectManager[frameId] == null)
        {
            return;
        }

        // Only unequipped, hidden pieces tagged with this beacon qualify, one per slot. With none,
        // the frame is left alone.
        List<InventoryItemNetworkData> pieces = (from g in owner.Inventory.GetAllItems().Where((InventoryItemNetworkData i) => !i.IsEquipped && IsPowerArmorPiece(i) && PieceTag(i) is { VisibleInventory: false } tag && tag.BeaconId == beacon).GroupBy((InventoryItemNetworkData i) => PowerArmorConditionAVFor(i.ItemFormID))
            select g.First()).ToList();
        if (pieces.Count == 0)
        {
            return;
        }

        Inventories.CreateContainer(frameId);
        foreach (InventoryItemNetworkData item in pieces)
        {
            // One unit each. WearFramePieces then retags them visible with beacon 255 and equips
            // them on the frame.
            Inventories.TransferItem(owner.EntityId, frameId, item.SerializeID, 1u);
        }

        WearFramePieces(Inventories.GetInventory(frameId));
        if (owner.Session != null)
        {
            Inventories.SendContainerFullSync(owner.Session, frameId, 0, forceResync: true);
        }
    }

    private void ApplyPaintToPiece(Actor actor, InventoryItemNetworkData piece)
    {
        // Paint applies only in NukaWorld and only when a paint is chosen.
        if (WorldType != WorldTypes.NukaWorld || actor.PowerArmorPaint == 0)
        {
            return;
        }

        uint paintMod = PaintModFor(piece.ItemFormID, actor.PowerArmorPaint);
        ExtraDataObjectInstance instance = piece.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
        // A piece with no object instance extra, or with no matching paint mod, keeps its mods.
        if (paintMod != 0 && instance != null)
        {
            List<ExtraDataObjectInstance.ItemMods> mods = OMODConstructor.BuildItemModsWithOverrides(piece.ItemFormID, new uint[1] { paintMod });
            instance.ModList = mods;
            instance.ModCount = (byte)mods.Count;
        }
    }

    private Dictionary<uint, List<OMOD>> PaintMods
    {
        get
        {
            // The index is built once, under the lock, on first use.
            lock (paintIndexLock)
            {
                if (paintModsByEntitlement != null)
                {
                    return paintModsByEntitlement;
                }

                Dictionary<uint, List<OMOD>> byEntitlement = new Dictionary<uint, List<OMOD>>();
                foreach (COBJ recipe in DataService.GetAll<COBJ>())
                {
                    // A recipe counts when one of its conditions uses the entitlement function,
                    // the condition's first parameter names an entitlement carrying the skin
                    // keyword, and the mod the recipe creates has target keywords.
                    CTDA.ConditionsStruct condition = recipe.Conditions?.FirstOrDefault((CTDA.ConditionsStruct c) => c.Function == HasEntitlementFunction);
                    if (condition == null)
                    {
                        continue;
                    }

                    ENTM entitlement = DataService.Get<ENTM>(condition.Paramone);
                    if (entitlement?.Keywordslist?.Keywords?.Contains(PowerArmorSkinFilterKeyword) != true)
                    {
                        continue;
                    }

                    OMOD mod = DataService.Get<OMOD>(recipe.Createdobject);
                    if (mod?.TargetKeywords != null && mod.TargetKeywords.Count != 0)
                    {
                        if (!byEntitlement.TryGetValue(entitlement.FormID, out var mods))
                        {
                            // Mods are grouped under the entitlement form id, which is the id
                            // callers pass as the paint.
                            byEntitlement[entitlement.FormID] = mods = new List<OMOD>();
                        }

                        mods.Add(mod);
                    }
                }

                Logging.Write(LogLevel.Info, "Power armor paint index: {0} atom shop paints, {1} part mods", byEntitlement.Count, byEntitlement.Values.Sum((List<OMOD> v) => v.Count));
                return paintModsByEntitlement = byEntitlement;
            }
        }
    }

    internal static string PaintShortName(string editorId)
    {
        // Null or empty gives ?. Otherwise the text after the last Paint_ (in any case) is
        // returned, so X_Paint_Blue gives Blue. Without the marker the whole editor id is
        // returned.
        if (string.IsNullOrEmpty(editorId))
        {
            return "?";
        }

        int index = editorId.LastIndexOf("Paint_", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return editorId;
        }

        return editorId.Substring(index + "Paint_".Length);
    }

    public List<(uint FormId, string Name)> ListPowerArmorPaints()
    {
        // Returns one entry per indexed entitlement, ordered by short name regardless of case.
        return (from k in PaintMods.Keys
                select (FormId: k, Name: PaintShortName(DataService.Get<ENTM>(k)?.EditorId))).OrderBy(((uint FormId, string Name) p) => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public uint FindPowerArmorPaint(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return 0u;
        }

        string trimmed = query.Trim();
        // The query is first read as hex, with or without 0x, and accepted only if it names an
        // indexed paint. So 12 is tried as 0x12 and, if that is not a paint, falls through to name
        // matching like any other text.
        if (uint.TryParse(trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(2) : trimmed, NumberStyles.HexNumber, null, out uint result) && PaintMods.ContainsKey(result))
        {
            return result;
        }

        List<(uint FormId, string Name)> paints = ListPowerArmorPaints();
        // Next comes an exact short-name match, then a case-insensitive substring match on the
        // short name or the full editor id. The default tuple has FormId 0, which is what a miss
        // returns.
        var (exactMatch, _) = paints.FirstOrDefault(((uint FormId, string Name) p) => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exactMatch != 0)
        {
            return exactMatch;
        }

        var (partialMatch, _) = paints.FirstOrDefault(((uint FormId, string Name) p) => p.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase) || (DataService.Get<ENTM>(p.FormId)?.EditorId?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false));
        return partialMatch;
    }

    internal uint PaintModFor(uint pieceForm, uint paintEntitlement)
    {
        // An entitlement with no indexed mods gives 0.
        if (!PaintMods.TryGetValue(paintEntitlement, out var mods))
        {
            return 0u;
        }

        HashSet<uint> pieceKeywords = DataService.GetRawKeywords(pieceForm).ToHashSet();
        // Looks for a slot keyword on the piece and takes that slot's part editor id. A piece with
        // no slot keyword gets part null.
        string part = pieceKeywords.Select((uint k) => PaintPartBySlotKeyword.TryGetValue(k, out string value) ? value : null).FirstOrDefault((string p) => p != null);
        foreach (OMOD mod in mods)
        {
            // The first mod whose target keywords are all on the piece wins. When a part was
            // found, one of those keywords must also have the part's editor id.
            if (mod.TargetKeywords.All((uint k) => pieceKeywords.Contains(k)) && (part == null || mod.TargetKeywords.Any((uint k) => string.Equals(DataService.Get<KYWD>(k)?.EditorId, part, StringComparison.OrdinalIgnoreCase))))
            {
                return mod.FormID;
            }
        }

        return 0u;
    }

    internal static bool IsCollectChoice(byte choiceIndex)
    {
        // Indices 0 to 253 are collect choices; 254 and 255 are not.
        return choiceIndex < DefaultFrameActivationChoice;
    }

    public void OnPlayerLoaded(Actor actor)
    {
        if (actor == null)
        {
            return;
        }

        // Beacon ids are made unique first. This also gives every chassis a beacon extra, so
        // BeaconOf is never null in the loop below.
        NormalizeChassisBeacons(actor);
        actor.PowerArmorBeacon = byte.MaxValue;
        foreach (InventoryItemNetworkData item in ChassisItems(actor))
        {
            ExtraDataPowerArmorBeacon beacon = BeaconOf(item);
            // The first Standing chassis becomes the current beacon. Every other Processing or
            // Standing chassis is set to Exited with no frame, so after load at most one chassis
            // is Standing and none is Processing.
            if (beacon.BeaconState == PowerArmorBeaconState.Standing && actor.PowerArmorBeacon == byte.MaxValue)
            {
                actor.PowerArmorBeacon = beacon.BeaconId;
            }
            else if (beacon.BeaconState == PowerArmorBeaconState.Processing || beacon.BeaconState == PowerArmorBeaconState.Standing)
            {
                beacon.BeaconState = PowerArmorBeaconState.Exited;
                beacon.ReferenceId = uint.MaxValue;
            }
        }

        // Stray pieces are regrouped under stowed chassis without sending item updates.
        AttachLoosePiecesToChassis(actor, false);
    }

    private void SettleWornChassis(Actor actor)
    {
        // The chassis of the current beacon, if still present, is marked Exited with no frame. The
        // actor is then left with no beacon.
        if (actor.PowerArmorBeacon != byte.MaxValue)
        {
            ExtraDataPowerArmorBeacon beacon = BeaconOf(FindChassis(actor, actor.PowerArmorBeacon));
            if (beacon != null)
            {
                beacon.BeaconState = PowerArmorBeaconState.Exited;
                beacon.ReferenceId = uint.MaxValue;
            }
        }

        actor.PowerArmorBeacon = byte.MaxValue;
    }

    private IEnumerable<InventoryItemNetworkData> ChassisItems(Actor actor)
    {
        // Empty for a null actor or inventory; zero-count rows are ignored.
        return actor?.Inventory?.GetAllItems().Where((InventoryItemNetworkData i) => i.ItemFormID == PowerArmorChassisItem && i.Count != 0) ?? Enumerable.Empty<InventoryItemNetworkData>();
    }

    private static ExtraDataPowerArmorBeacon BeaconOf(InventoryItemNetworkData item)
    {
        return item?.ExtraDataList?.OfType<ExtraDataPowerArmorBeacon>().FirstOrDefault();
    }

    private InventoryItemNetworkData FindChassis(Actor actor, byte beacon)
    {
        // Beacon 255 never matches a chassis.
        if (beacon == byte.MaxValue)
        {
            return null;
        }

        return ChassisItems(actor).FirstOrDefault((InventoryItemNetworkData i) => BeaconOf(i)?.BeaconId == beacon);
    }

    private byte NextBeaconId(Actor actor)
    {
        // Returns the lowest id from 0 to 254 not used by any chassis. Chassis without a beacon
        // count as 255 and block nothing. With 0, 1 and 3 in use it returns 2; when all are taken
        // it returns 255.
        HashSet<byte> used = ChassisItems(actor).Select((InventoryItemNetworkData i) => BeaconOf(i)?.BeaconId ?? byte.MaxValue).ToHashSet();
        for (byte b = 0; b < byte.MaxValue; b++)
        {
            if (!used.Contains(b))
            {
                return b;
            }
        }

        return byte.MaxValue;
    }

    private byte NewChassis(Actor actor, PowerArmorBeaconState state, uint frameId)
    {
        byte beaconId = NextBeaconId(actor);
        // No item is added when there is no inventory or no free id, and 255 is returned.
        if (actor?.Inventory != null && beaconId != byte.MaxValue)
        {
            Inventories.AddItem(actor.EntityId, PowerArmorChassisItem, 1, -2, true, ItemTransferReason.Move, false, false,
                new List<ExtraDataBase> {
                    new ExtraDataPowerArmorBeacon {
                        BeaconId = beaconId,
                        BeaconState = state,
                        ReferenceId = frameId,
                        ExtraDataType = ExtraData.PowerArmorBeacon
                    }
                }, false, false, false, false, true, false);
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - new suit chassis, beacon {1}", actor.EntityId.ToHex(), beaconId);
            return beaconId;
        }

        return byte.MaxValue;
    }

    private void NormalizeChassisBeacons(Actor actor)
    {
        HashSet<byte> used = new HashSet<byte>();
        // Works on a copy of the chassis list while editing the extras in place.
        foreach (InventoryItemNetworkData chassis in ChassisItems(actor).ToList())
        {
            chassis.ExtraDataList = chassis.ExtraDataList ?? new List<ExtraDataBase>();
            ExtraDataPowerArmorBeacon beacon = BeaconOf(chassis);
            // A chassis without a beacon extra gets one set to no beacon, Exited, with no frame.
            if (beacon == null)
            {
                beacon = new ExtraDataPowerArmorBeacon
                {
                    BeaconId = byte.MaxValue,
                    BeaconState = PowerArmorBeaconState.Exited,
                    ReferenceId = uint.MaxValue,
                    ExtraDataType = ExtraData.PowerArmorBeacon
                };
                chassis.ExtraDataList.Add(beacon);
            }

            // The first chassis holding an id keeps it; duplicates and 255 are reassigned.
            if (beacon.BeaconId != byte.MaxValue && used.Add(beacon.BeaconId))
            {
                continue;
            }

            byte freeId = 0;
            // The new id is the lowest one neither assigned in this pass nor held by another
            // chassis. For chassis A and B both on 2 and C on none: A keeps 2, B gets 0 and C gets
            // 1. When every id is taken, the loop stops at 255.
            while (freeId < byte.MaxValue && (used.Contains(freeId) || ChassisItems(actor).Any((InventoryItemNetworkData c) => c != chassis && (BeaconOf(c)?.BeaconId == freeId))))
            {
                freeId = (byte)(freeId + 1);
            }

            beacon.BeaconId = freeId;
            used.Add(freeId);
        }
    }

    internal void AttachLoosePiecesToChassis(Actor actor, bool sendUpdates)
    {
        List<InventoryItemNetworkData> items = actor?.Inventory?.GetAllItems();
        if (items == null)
        {
            return;
        }

        // Only stowed chassis, in neither Processing nor Standing, can take loose pieces. Each one
        // tracks which slots it already holds.
        List<byte> storedBeacons = ChassisItems(actor).Select(BeaconOf).Where((ExtraDataPowerArmorBeacon b) => b != null && b.BeaconState != PowerArmorBeaconState.Processing && b.BeaconState != PowerArmorBeaconState.Standing).Select((ExtraDataPowerArmorBeacon b) => b.BeaconId).ToList();
        Dictionary<byte, HashSet<uint>> filled = storedBeacons.ToDictionary((byte b) => b, (byte _) => new HashSet<uint>());
        int attached = 0;
        int surplus = 0;
        // Hidden pieces on a stowed beacon are handled first, since false orders before true. They
        // keep their places before any other piece is assigned.
        foreach (InventoryItemNetworkData item in (from i in items.Where((InventoryItemNetworkData i) => !i.IsEquipped && IsPowerArmorPiece(i) && PieceTag(i) != null)
                                                  orderby PieceTag(i).VisibleInventory || !filled.ContainsKey(PieceTag(i).BeaconId)
                                                  select i).ToList())
        {
            ExtraDataPowerArmorInventoryItem tag = PieceTag(item);
            uint slot = PowerArmorConditionAVFor(item.ItemFormID);
            // A hidden piece keeps its beacon when that beacon has no piece of its slot yet.
            if (!tag.VisibleInventory && filled.TryGetValue(tag.BeaconId, out var slots) && slots.Add(slot))
            {
                continue;
            }

            // Otherwise the piece goes, hidden, to the first stowed beacon missing its slot. With
            // stowed beacons 0 and 1 and two hidden helmets on 0, the first stays and the second
            // moves to 1; a third helmet finds no room.
            byte freeBeacon = storedBeacons.FirstOrDefault((byte b) => !filled[b].Contains(slot), byte.MaxValue);
            if (freeBeacon != byte.MaxValue)
            {
                filled[freeBeacon].Add(slot);
                TagPowerArmorPiece(item, visible: false, freeBeacon);
                attached++;
            }
            else
            {
                // Pieces that fit nowhere lose their tag and become ordinary inventory items.
                item.ExtraDataList.Remove(tag);
                surplus++;
            }

            // Updates go out only for pieces that were moved or untagged, and only when
            // sendUpdates is set.
            if (sendUpdates)
            {
                actor.Inventory.ItemUpdate(item);
            }
        }

        if (attached + surplus > 0)
        {
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - {1} loose piece(s) attached to the chassis, {2} surplus made ordinary inventory", actor.EntityId.ToHex(), attached, surplus);
        }
    }

    private void SetBeaconState(Actor actor, byte beaconId, PowerArmorBeaconState state, uint frameId)
    {
        // No beacon means nothing to update.
        if (actor?.Inventory == null || beaconId == byte.MaxValue)
        {
            return;
        }

        // A valid id with no chassis item gets a new chassis carrying that id, state and frame.
        InventoryItemNetworkData chassis = FindChassis(actor, beaconId);
        if (chassis == null)
        {
            Inventories.AddItem(actor.EntityId, PowerArmorChassisItem, 1, -2, true, ItemTransferReason.Move, false, false,
                new List<ExtraDataBase> {
                    new ExtraDataPowerArmorBeacon {
                        BeaconId = beaconId,
                        BeaconState = state,
                        ReferenceId = frameId,
                        ExtraDataType = ExtraData.PowerArmorBeacon
                    }
                }, false, false, false, false, true, false);
            return;
        }

        ExtraDataPowerArmorBeacon beaconExtra = BeaconOf(chassis);
        beaconExtra.BeaconState = state;
        beaconExtra.ReferenceId = frameId;
        // Changes the state and frame on the existing chassis and sends its update.
        actor.Inventory.ItemUpdate(chassis);
    }

    private void TrackDeployedFrame(Actor owner, uint frameId, byte? beacon)
    {
        // Only session-bound owners and live frames are tracked.
        if (owner == null || !owner.IsSessionBound || frameId == 0 || ObjectManager[frameId] == null)
        {
            return;
        }

        // In NukaWorld a standing frame just becomes available to match entry again, unless it is
        // consumed. There is no chassis and no recall timer.
        if (WorldType == WorldTypes.NukaWorld)
        {
            if (!IsConsumedWorldFrame(frameId))
            {
                standingMatchFrames.TryAdd(frameId, 0);
            }

            return;
        }

        // An existing chassis for the beacon is reused; otherwise a new Processing chassis is
        // created.
        byte beaconId = ((beacon.HasValue && FindChassis(owner, beacon.Value) != null) ? beacon.Value : NewChassis(owner, PowerArmorBeaconState.Processing, frameId));
        float cooldown = DataService.GetGameSettingFloat("fPowerArmorBeaconCooldownMs", 120000f) / 1000f;
        // A setting of 120000 gives 120 seconds. Zero, negative or NaN values also end up as 120,
        // since NaN > 0 is false.
        if (!(cooldown > 0f))
        {
            cooldown = 120f;
        }

        DeployedFrame newEntry = new DeployedFrame
        {
            Owner = owner.EntityId,
            Beacon = beaconId
        };
        // The setting is in milliseconds; CreateTimer and the log take seconds.
        newEntry.TimerId = world.TimerService.CreateTimer(cooldown, delegate
        {
            RecallFrame(frameId, true);
        });
        // When a frame is tracked again, its entry is replaced and the old timer deleted, so only
        // the newest recall fires.
        if (deployedFrames.TryGetValue(frameId, out DeployedFrame existing))
        {
            world.TimerService.Delete(existing.TimerId);
        }

        deployedFrames[frameId] = newEntry;
        // The chassis now points at the standing frame, in the Processing state.
        SetBeaconState(owner, beaconId, PowerArmorBeaconState.Processing, frameId);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - suit {1} (beacon {2}) standing; recall in {3:0}s", owner.EntityId.ToHex(), frameId.ToHex(), beaconId, cooldown);
    }

    private uint GetFrameOwner(uint frameId)
    {
        // A deployed entry decides the owner first. Otherwise the frame's ownership extra decides,
        // and a frame with neither is unowned (0).
        if (deployedFrames.TryGetValue(frameId, out var deployed))
        {
            return deployed.Owner;
        }

        ExtraPowerArmorOwnership_SnapshotComponent component = ObjectManager[frameId]?.GetComponent<ExtraPowerArmorOwnership_SnapshotComponent>();
        if (component?.ExtraExists != true || component.Data == null)
        {
            return 0u;
        }

        return component.Data.mOwnerEntityId;
    }

    private void RecallFrame(uint frameId, bool announce)
    {
        // While the owner works on this frame at its workbench station, the recall is retried
        // every five seconds. The entry stays in deployedFrames with the new timer id.
        if (deployedFrames.TryGetValue(frameId, out DeployedFrame deployed))
        {
            Actor owner = world.ActorManager.GetActor(deployed.Owner);
            ActorPowerArmorWorkbenchComponent component = owner?.GetComponent<ActorPowerArmorWorkbenchComponent>();
            if (component?.IsInWorkbench == true && component.PowerArmorFurnID == frameId && owner.GetFurnitureFormID() == component.PowerArmorStationID)
            {
                deployed.TimerId = world.TimerService.CreateTimer(5.0, delegate {
                    RecallFrame(frameId, announce);
                });
                return;
            }
        }

        // A frame no longer tracked, such as one already entered or collected, is left alone.
        if (!deployedFrames.TryRemove(frameId, out DeployedFrame removed))
        {
            return;
        }

        world.TimerService.Delete(removed.TimerId);
        if (ObjectManager[frameId] != null)
        {
            Actor actor = world.ActorManager.GetActor(removed.Owner);
            // An owner still bound to a session receives the frame's contents. Otherwise the frame
            // object is deleted and its contents are not moved.
            TakeFrame((actor?.IsSessionBound == true) ? actor : null, frameId, announce, removed.Beacon);
            Logging.Write(LogLevel.Debug, "[PA-STATE] Suit {0} recalled to {1}", frameId.ToHex(), removed.Owner.ToHex());
        }
    }

    public void CollectPowerArmor(Actor actor, uint frameId)
    {
        uint frameOwner = GetFrameOwner(frameId);
        // Collection needs a live frame that is unowned or owned by the collector. In NukaWorld it
        // must also still be claimable from standingMatchFrames.
        bool taken = ObjectManager[frameId] != null && (frameOwner == 0 || frameOwner == uint.MaxValue || frameOwner == actor.EntityId);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - COLLECT suit {1} (owner {2}): {3}",
            actor.EntityId.ToHex(), frameId.ToHex(), frameOwner.ToHex(), taken ? "taken" : "refused");
        if (taken && WorldType == WorldTypes.NukaWorld)
        {
            taken = standingMatchFrames.TryRemove(frameId, out var _);
        }

        if (taken)
        {
            byte? beacon = null;
            // The deployed entry and its timer go away. The beacon is reused only when the
            // collector is the owner.
            if (deployedFrames.TryRemove(frameId, out DeployedFrame deployed))
            {
                world.TimerService.Delete(deployed.TimerId);
                if (deployed.Owner == actor.EntityId)
                {
                    beacon = deployed.Beacon;
                }
            }

            TakeFrame(actor, frameId, announce: true, beacon);
        }

        // The activation gets a NoResult reply whether or not the frame was taken.
        QueueService.Queue(actor.Session, MessageTransformer.New(delegate (RequestActivateRefResultMsg item)
        {
            item.TargetObjectEID = frameId;
            item.ActivationResult = ActivationResult.NoResult;
        }));
    }

    private void TakeFrame(Actor taker, uint frameId, bool announce, byte? beacon = null)
    {
        // The frame is marked consumed before anything else, in both branches.
        consumedWorldFrames.TryAdd(frameId, 0);
        if (taker != null)
        {
            // The taker's existing chassis for the beacon is reused; otherwise a new Exited
            // chassis is made.
            byte beaconId = ((beacon.HasValue && FindChassis(taker, beacon.Value) != null) ? beacon.Value : NewChassis(taker, PowerArmorBeaconState.Exited, uint.MaxValue));
            // Contents move before the frame object is deleted.
            MoveFrameContentsTo(taker, frameId, beaconId);
            ObjectManager[frameId]?.Delete();
            SetBeaconState(taker, beaconId, PowerArmorBeaconState.Exited, uint.MaxValue);
            // Afterwards loose pieces are rebalanced across stowed chassis, with item updates
            // sent.
            AttachLoosePiecesToChassis(taker, sendUpdates: true);
        }
        else
        {
            ObjectManager[frameId]?.Delete();
        }
    }

    private uint FrameEnchantment()
    {
        // Uses the frame armor record's object effect, or a fixed fallback form when it has none.
        uint objectEffect = DataService.Get<ARMO>(PowerArmorFrameForm)?.Objecteffect ?? 0;
        if (objectEffect != 0)
        {
            return objectEffect;
        }

        return 255353u;
    }

    private static float ReadActorValue(Actor actor, uint av)
    {
        // Bool values read as 1 or 0; a missing value, or any other kind, reads as 0.
        switch (actor.GetActorValue(av))
        {
            case FloatActorValue floatActorValue:
                return floatActorValue.Value;
            case ShortActorValue shortActorValue:
                return shortActorValue.Value;
            case BoolActorValue boolActorValue:
                if (!boolActorValue.Value)
                {
                    return 0f;
                }

                return 1f;
            default:
                return 0f;
        }
    }

    internal void ApplyFrameAbilities(Actor actor)
    {
        // Returns early when abilities are already on, so they are never applied twice.
        if (actor == null || actor.FrameAbilities != null)
        {
            return;
        }

        uint enchantment = FrameEnchantment();
        List<Server76.Logic.ESM.SubSignatures.EFID.EffectStruct> effects = DataService.Get<ENCH>(enchantment)?.Effects?.Effects?.ToList();
        if (effects != null && effects.Count != 0)
        {
            PowerArmorFrameAbilities powerArmorFrameAbilities = new PowerArmorFrameAbilities
            {
                Enchantment = enchantment
            };
            // Records the indices of effects whose conditions pass for this actor.
            for (int i = 0; i < effects.Count; i++)
            {
                if (world.PerkHandler.EffectItemConditionsPass(actor, effects[i]))
                {
                    powerArmorFrameAbilities.Items.Add(i);
                }
            }

            List<uint> actorValues = (from i in powerArmorFrameAbilities.Items
                               select DataService.Get<MGEF>(effects[i].Baseeffect)?.Actorvalue ?? 0).Where((uint av) => av != 0).Distinct().ToList();
            // The actor values touched by the chosen effects are read before and after applying,
            // and only nonzero changes are kept. A value at 100 before and 150 after stores +50.
            Dictionary<uint, float> before = actorValues.ToDictionary((uint av) => av, (uint av) => ReadActorValue(actor, av));
            foreach (int effectIndex in powerArmorFrameAbilities.Items)
            {
                world.PerkHandler.ApplySpellEffectItem(actor, enchantment, effects[effectIndex], effectIndex);
            }

            foreach (uint actorValue in actorValues)
            {
                float delta = ReadActorValue(actor, actorValue) - before[actorValue];
                if (delta != 0f)
                {
                    powerArmorFrameAbilities.AvDeltas[actorValue] = delta;
                }
            }

            // With no effects, FrameAbilities stays null.
            actor.FrameAbilities = powerArmorFrameAbilities;
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - frame abilities on: items [{1}], AV deltas [{2}]", actor.EntityId.ToHex(), string.Join(",", powerArmorFrameAbilities.Items), string.Join(", ", powerArmorFrameAbilities.AvDeltas.Select((KeyValuePair<uint, float> kv) => kv.Key.ToHex() + " " + kv.Value.ToString("+0.##;-0.##"))));
        }
    }

    internal void RefreshFrameAbilities(Actor actor)
    {
        // Only when abilities are on: removes and reapplies them so their conditions are checked
        // again.
        if (actor?.FrameAbilities != null)
        {
            RemoveFrameAbilities(actor);
            ApplyFrameAbilities(actor);
        }
    }

    internal void RemoveFrameAbilities(Actor actor)
    {
        PowerArmorFrameAbilities powerArmorFrameAbilities = actor?.FrameAbilities;
        if (powerArmorFrameAbilities != null)
        {
            // The field is cleared first so ApplyFrameAbilities can run again later.
            actor.FrameAbilities = null;
            List<Server76.Logic.ESM.SubSignatures.EFID.EffectStruct> effects = DataService.Get<ENCH>(powerArmorFrameAbilities.Enchantment)?.Effects?.Effects?.ToList();
            if (effects != null)
            {
                foreach (int effectIndex in powerArmorFrameAbilities.Items)
                {
                    // Indices beyond the current effect list are skipped.
                    if (effectIndex < effects.Count)
                    {
                        world.PerkHandler.RemoveSpellEffectItem(actor, effects[effectIndex], true);
                    }
                }

                Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - frame abilities off", actor.EntityId.ToHex());
            }
        }
    }

    public void RestorePowerArmorOnLogin(Actor actor, uint setKeyword, float battery)
    {
        // The saved set is restored, but no frame object exists, so PowerArmorId is 0.
        actor.PowerArmorSetKeyword = setKeyword;
        actor.PowerArmorId = 0u;
        HashSet<uint> setForms = ResolvePowerArmorSetFor(actor).ToHashSet();
        setForms.Add(PowerArmorFrameForm);
        // If nothing is worn from the set, the frame or the tagged items, the suit is not
        // restored: the worn chassis is settled and the saved outfit goes back on.
        if (SelectEquippedPowerArmorItems(actor.Inventory?.GetAllItems(), setForms).Count == 0)
        {
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - saved in power armor but wears no PA pieces; not restoring", actor.EntityId.ToHex());
            SettleWornChassis(actor);
            RestorePrePowerArmorOutfit(actor);
            return;
        }

        int storedOff = 0;
        // Equipped armor that is not a Pip-Boy, the frame, a slot piece or a tagged item is taken
        // off and added to the outfit snapshot.
        foreach (InventoryItemNetworkData item in actor.Inventory?.GetAllItems() ?? new List<InventoryItemNetworkData>())
        {
            if (item.IsEquipped)
            {
                switch (item.ItemFormID)
                {
                    case PipBoyForm:
                    case ChargenPipBoyForm:
                    case PowerArmorFrameForm:
                        continue;
                }

                if (item.ExtraDataList?.OfType<ExtraDataPowerArmorInventoryItem>().Any() != true && PowerArmorConditionAVFor(item.ItemFormID) == 0 && DataService.Get<ARMO>(item.ItemFormID) != null)
                {
                    item.IsEquipped = false;
                    (actor.PrePowerArmorOutfit ?? (actor.PrePowerArmorOutfit = new HashSet<uint>())).Add(item.SerializeID);
                    storedOff++;
                }
            }
        }

        if (storedOff > 0)
        {
            Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - {1} outfit item(s) stored off for the suit at login", actor.EntityId.ToHex(), storedOff);
        }

        // The frame item is equipped before worn items are counted, so the frame is included.
        EquipPowerArmorFrame(actor);
        int wornCount = SelectEquippedPowerArmorItems(actor.Inventory?.GetAllItems(), setForms).Count;
        // EquipmentCount is the number of worn set items, capped at 255.
        actor.UpdateComponent((ExtraPowerArmor_SnapshotComponent item) => {
            item.ExtraExists = true;
            item.Data = new ExtraDataPowerArmor {
                AllowExit = true,
                ArmorState = ArmorState.UpdatingExtras,
                id = uint.MaxValue,
                EquipmentCount = (byte)Math.Min(wornCount, 255),
                ExtraDataType = ExtraData.PowerArmor
            };
        });
        foreach (InventoryItemNetworkData wornItem in actor.Inventory?.GetAllItems() ?? new List<InventoryItemNetworkData>())
        {
            if (wornItem.IsEquipped)
            {
                SyncPowerArmorPieceConditionAV(actor, wornItem);
            }
        }

        // With a worn core, the battery takes the saved value when it is above 0, else the core's
        // own charge. With no worn core, a positive saved value adds a new core at that charge.
        // Otherwise the suit is unpowered.
        InventoryItemNetworkData wornCore = WornCore(actor);
        if (wornCore != null)
        {
            actor.SetPowerArmorBattery((battery > 0f) ? battery : CoreCharge(wornCore));
        }
        else if (battery > 0f)
        {
            EquipCore(actor, battery);
        }
        else
        {
            actor.SetPowerArmorBattery(0f);
        }
        ApplyFrameAbilities(actor);
        world.PerkHandler.RefreshPerkAbilityGates(actor);
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - restored inside power armor at login ({1} worn PA items, set {2}, core {3:0.#}%)",
            actor.EntityId.ToHex(), wornCount, setKeyword.ToHex(), actor.PowerArmorBattery);
    }

    internal static InventoryItemNetworkData FindReusablePowerArmorPiece(IEnumerable<InventoryItemNetworkData> items, uint pieceForm)
    {
        // Matches on form, a positive count and the power armor inventory tag, whether or not the
        // item is equipped.
        return items?.FirstOrDefault((InventoryItemNetworkData item) => item.ItemFormID == pieceForm && item.Count > 0 && (item.ExtraDataList?.Any((ExtraDataBase extra) => extra is ExtraDataPowerArmorInventoryItem) ?? false));
    }

    internal static List<InventoryItemNetworkData> SelectEquippedPowerArmorItems(IEnumerable<InventoryItemNetworkData> items, ISet<uint> setForms)
    {
        // Selects equipped items whose form is in the set or that carry the tag. Null input gives
        // an empty list.
        return items?.Where((InventoryItemNetworkData item) => item.IsEquipped && (setForms.Contains(item.ItemFormID) || (item.ExtraDataList?.Any((ExtraDataBase extra) => extra is ExtraDataPowerArmorInventoryItem) ?? false))).ToList() ?? new List<InventoryItemNetworkData>();
    }

    private void UnequipPowerArmorItems(Actor actor)
    {
        // The set comes from ResolvePowerArmorSetFor plus the frame, so items of another set are
        // caught only through the tag.
        HashSet<uint> setForms = ResolvePowerArmorSetFor(actor).ToHashSet();
        setForms.Add(PowerArmorFrameForm);
        List<InventoryItemNetworkData> wornItems = SelectEquippedPowerArmorItems(actor.Inventory?.GetAllItems(), setForms);
        foreach (InventoryItemNetworkData item in wornItems)
        {
            Inventories.Equip(actor.EntityId, equip: false, item.SerializeID);
        }

        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - unequipped {1} power armor inventory entries", actor.EntityId.ToHex(), wornItems.Count);
    }

    internal static void CompletePowerArmorFurnitureExit(ActorCoreSnapshotComponent core)
    {
        // Clears every furniture field, including the marker index, and marks the component for
        // processing.
        core.ExitingFurniture = false;
        core.InteractingWithFurniture = false;
        core.OccupiedFurnitureId = 0u;
        core.DesiredFurnitureId = 0u;
        core.FurnitureMarkerIndex = 0;
        core.ProcessMe = true;
    }

    public void DeletePowerArmorComponent(Actor actor)
    {
        // Skips missing or disabled actors.
        if (actor == null || actor.Disabled)
        {
            return;
        }

        ExtraPowerArmor_SnapshotComponent component = actor.GetComponent<ExtraPowerArmor_SnapshotComponent>();
        // Proceeds only when the extra is still marked absent. A suit re-entered within the
        // two-second delay therefore keeps its component and its outfit snapshot.
        if (component == null || component.ExtraExists || !actor.RemoveComponent<ExtraPowerArmor_SnapshotComponent>())
        {
            return;
        }

        foreach (AccountSession peer in world.ActorManager.GetPeers())
        {
            // Peers that hold, or are about to hold, the component are told to delete it.
            if (peer?.ActiveActor != null && peer.HasBaseOrPendingBaseOf(actor.EntityId, (uint)ComponentType.ExtraPowerArmor_SnapshotComponent))
            {
                QueueService.Queue(peer, new DeleteComponentComponent(actor.EntityId, (uint)ComponentType.ExtraPowerArmor_SnapshotComponent));
            }
        }

        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - ExtraPowerArmor component deleted after exit", actor.EntityId.ToHex());
        // The stored outfit is then equipped again.
        RestorePrePowerArmorOutfit(actor);
    }

    internal void RestorePrePowerArmorOutfit(Actor actor)
    {
        // Only snapshot items still in the inventory are equipped, and the snapshot is cleared
        // either way.
        List<InventoryItemNetworkData> outfit = SelectOutfitToRestore(actor.Inventory?.GetAllItems(), actor.PrePowerArmorOutfit);
        foreach (InventoryItemNetworkData item in outfit)
        {
            Inventories.Equip(actor.EntityId, equip: true, item.SerializeID);
        }

        actor.PrePowerArmorOutfit = null;
        Logging.Write(LogLevel.Debug, "[PA-STATE] Player {0} - restored {1} pre-entry clothing items", actor.EntityId.ToHex(), outfit.Count);
    }

    internal static List<InventoryItemNetworkData> SelectOutfitToRestore(IEnumerable<InventoryItemNetworkData> items, ISet<uint> outfit)
    {
        if (items == null || outfit == null)
        {
            return new List<InventoryItemNetworkData>();
        }

        // Skips zero-count items, the frame and anything tagged as a power armor inventory item.
        // Null input gives an empty list.
        return items.Where((InventoryItemNetworkData item) => item.Count > 0 && outfit.Contains(item.SerializeID) && item.ItemFormID != PowerArmorFrameForm && (item.ExtraDataList?.All((ExtraDataBase extra) => !(extra is ExtraDataPowerArmorInventoryItem)) ?? true)).ToList();
    }

    public void PowerArmorBatteryTransfer(AccountSession session, PowerArmorRequestBatteryTransfer msg)
    {
        Actor actor = session.ActiveActor;
        Logging.Write(LogLevel.Debug, "Player {0} requested power armor core transfer to {1}", actor.EntityId.ToHex(), msg.EntityID.ToHex());
        bool insertedCore;
        // There are three outcomes. The request is refused when the target is not a frame this
        // actor may use. It is reported as inserted, with nothing moved, when the frame already
        // holds a core. Otherwise one core moves from the actor.
        if (!CanInsertCoreInto(actor, msg.EntityID))
        {
            insertedCore = false;
            Logging.Write(LogLevel.Debug, "Power armor core insert into {0} refused: not a power armor frame open to player {1}", msg.EntityID.ToHex(), actor.EntityId.ToHex());
        }
        else if (Inventories.ContainerHasItem(msg.EntityID, FusionCoreForm))
        {
            insertedCore = true;
            Inventories.SendContainerFullSync(session, msg.EntityID, 0, forceResync: false);
        }
        else
        {
            insertedCore = TransferFusionCoreIntoChassis(session, actor.EntityId, msg.EntityID);
        }

        // The transfer result is always sent. For any real target id an activation result follows,
        // which opens the power armor menu on success.
        QueueService.Queue(actor.Session, MessageTransformer.New(delegate (PowerArmorBatteryTransferResult item)
        {
            item.bResult = insertedCore;
        }));
        if (msg.EntityID != 0 && msg.EntityID != uint.MaxValue)
        {
            QueueService.Queue(actor.Session, CreateCoreInsertionActivationResult(msg.EntityID, insertedCore));
        }
    }

    private bool CanInsertCoreInto(Actor actor, uint chassisEntityId)
    {
        TesObject frame = (chassisEntityId != 0 && chassisEntityId != uint.MaxValue) ? ObjectManager[chassisEntityId] : null;
        // The target must exist, must be a frame base, a deployed frame or the actor's own frame,
        // and must be unowned or owned by the actor.
        if (actor == null || frame == null || !(IsPowerArmorFrameBase(frame.ReferenceFormID) || deployedFrames.ContainsKey(chassisEntityId) || chassisEntityId == actor.PowerArmorId))
        {
            return false;
        }

        uint owner = GetFrameOwner(chassisEntityId);
        return owner == 0 || owner == uint.MaxValue || owner == actor.EntityId;
    }

    internal static RequestActivateRefResultMsg CreateCoreInsertionActivationResult(uint chassisId, bool inserted)
    {
        return MessageTransformer.New(delegate (RequestActivateRefResultMsg item)
        {
            item.TargetObjectEID = chassisId;
            // A failed insert gives NoResult, so no menu opens.
            item.ActivationResult = ((!inserted) ? ActivationResult.NoResult : ActivationResult.OpenPowerArmorMenu);
        });
    }

    private bool TransferFusionCoreIntoChassis(AccountSession session, uint sourceContainerId, uint chassisEntityId)
    {
        // Rejects invalid ids and sources that hold no core.
        if (chassisEntityId == 0 || chassisEntityId == uint.MaxValue || sourceContainerId == 0)
        {
            return false;
        }

        if (!Inventories.ContainerHasItem(sourceContainerId, FusionCoreForm))
        {
            Logging.Write(LogLevel.Debug, "Power armor core insert into {0} refused: source {1} holds no fusion core", chassisEntityId.ToHex(), sourceContainerId.ToHex());
            return false;
        }

        Inventories.CreateContainer(chassisEntityId);
        // One core moves, chosen by form since the handle passed is 0. The calling session then
        // gets a non-forced full sync.
        if (!Inventories.TransferItem(sourceContainerId, chassisEntityId, 0u, 1u, true, FusionCoreForm))
        {
            return false;
        }

        Inventories.SendContainerFullSync(session, chassisEntityId, 0, forceResync: false);
        Logging.Write(LogLevel.Debug, "Fusion core moved from {0} into power armor chassis {1}", sourceContainerId.ToHex(), chassisEntityId.ToHex());
        return true;
    }

    /// <summary>
    /// Spawned is true for live objects and false for references read from the data files. Name is
    /// the editor id checked by the Babylon filter.
    /// </summary>
    public readonly record struct FrameLocation(uint Id, string Name, Vector3 Position, uint LocationId, bool Spawned);

    /// <summary>
    /// Owner and beacon are set when the frame is tracked. TimerId changes whenever RecallFrame
    /// postpones the recall.
    /// </summary>
    private sealed class DeployedFrame
    {
        public uint Owner;
        public uint TimerId;
        public byte Beacon = NoBeacon;
    }
}
