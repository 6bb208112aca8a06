/*
 * Keeps the circular nuke zones that are currently lit and drives the player-facing nuke and perk
 * flow. Each zone holds one of a fixed set of region slots, and the zone list is read and changed
 * only under one lock. Activate records a zone and schedules its own expiry, RefreshCells repaints
 * the exterior cells under the lit zones, and the point queries read the same list. For a launch,
 * ShowTargetingMap with targeting mode on grants a one-time right, and TargetingDone consumes that
 * right, turns the chosen map point into a world position and starts the quest strike. The
 * Mysterious Stranger methods spawn a helper actor and schedule its despawn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Methods here may run on several threads, so shared state is held only in the locked list and the
/// concurrent dictionary.
/// </summary>
public class NukeZoneManager {
    public sealed class NukeZone {
        public uint RegionSlot { get; init; }
        public Circle Area { get; init; }
    }

    private readonly WorldStateService world;

    /// <summary>
    /// Zones are appended in activation order, so index 0 is always the oldest. Read or change it
    /// only while holding gate.
    /// </summary>
    private readonly List<NukeZone> active = new();

    private readonly object gate = new();

    public static readonly uint[] NukeRegionSlots = {
        0x219E2,
        0x219DD,
        0x219E3,
    };

    /// <summary>
    /// Holds the entity ids that have an open targeting grant. Only the presence of a key matters,
    /// and TargetingDone removes the key, so each grant allows a single launch.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> targetingGranted = new();

    public NukeZoneManager(WorldStateService world) {
        this.world = world;
    }

    // ---------------------------------------------------------------------
    // Queries
    // ---------------------------------------------------------------------

    public static bool IsNukeRegionSlot(uint regionId) => Array.IndexOf(NukeRegionSlots, regionId) >= 0;

    /// <summary>Snapshot of every zone currently lit.</summary>
    public List<NukeZone> ActiveZones() {
        // Returns a copy so callers can iterate without holding the lock while Activate or
        // Deactivate change the list.
        lock (gate) {
            return active.ToList();
        }
    }

    /// <summary>Whether any zone is lit.</summary>
    public bool HasActiveZones {
        get {
            lock (gate) {
                return active.Count > 0;
            }
        }
    }

    /// <summary>
    /// Returns the region slot lit by this detonation. When every slot is taken the
    /// oldest zone's slot is reused for the new area.
    /// </summary>
    public uint Activate(Vector2 groundZero, float radius, uint durationSeconds) {
        uint slot;
        NukeZone zone;
        lock (gate) {
            // FirstOrDefault yields 0 when every listed slot is already in use, because none of
            // the listed slots is 0.
            slot = NukeRegionSlots.FirstOrDefault(s => active.All(z => z.RegionSlot != s));
            // All slots are taken, so the oldest zone gives up its slot. For example, with three
            // zones lit, a fourth detonation drops the first-added zone and appends the new area
            // under that slot.
            if (slot == 0) {
                slot = active[0].RegionSlot;
                active.RemoveAll(z => z.RegionSlot == slot);
            }

            zone = new NukeZone {
                RegionSlot = slot,
                Area = new Circle(groundZero, radius),
            };
            active.Add(zone);
        }

        Logging.Write(LogLevel.Nuke,
            $"NukeZone: region 0x{slot.ToHex()} lit at ({groundZero.X},{groundZero.Y}) r={radius} for {durationSeconds}s");

        // The lit zones affect leveled pool lookups, so the cache is cleared here and again when a
        // zone expires. Cells are not repainted here; RefreshCells must be called for that.
        world.NPCDataHelper.ClearLeveledPoolCache();
        // A duration of 0 schedules no expiry, and the zone stays lit until Deactivate(uint)
        // removes it or a later activation reuses its slot.
        if (durationSeconds > 0)
            world.TimerService.CreateTimer(durationSeconds, _ => Deactivate(slot, zone));

        return slot;
    }

    /// <summary>
    /// Refreshes the exterior cells under every lit zone.
    /// </summary>
    public void RefreshCells() {
        // Works on a snapshot, so the cell refresh runs outside the lock.
        foreach (var zone in ActiveZones())
            world.CellManager.RefreshExteriorCellsInArea(zone.Area.Center, zone.Area.Radius,
                NoEbsCells, BlockedRespawnLocations);
    }

    /// <summary>
    /// Timer callback. Resyncs both the level lock and the radiation painted by RefreshCells.
    /// </summary>
    public void Deactivate(uint regionSlot) => Deactivate(regionSlot, null);

    /// <summary>
    /// With only set to null, the first zone using the slot is removed. Otherwise only that exact
    /// instance is removed, so the call does nothing if the zone was already replaced.
    /// </summary>
    private void Deactivate(uint regionSlot, NukeZone? only) {
        NukeZone? zone = null;
        lock (gate) {
            zone = active.FirstOrDefault(z => z.RegionSlot == regionSlot && (only == null || ReferenceEquals(z, only)));
            if (zone != null)
                active.Remove(zone);
        }

        // Nothing matched, so no log entry is written and the cache and cells are left as they
        // are.
        if (zone == null)
            return;

        Logging.Write(LogLevel.Nuke, $"NukeZone: region 0x{regionSlot.ToHex()} expired");
        world.NPCDataHelper.ClearLeveledPoolCache();

        // The zone is already gone from the list, so this refresh repaints its former area as if
        // it had never been lit.
        world.CellManager.RefreshExteriorCellsInArea(zone.Area.Center, zone.Area.Radius,
            NoEbsCells, BlockedRespawnLocations);
    }

    /// <summary>
    /// Whether the point lies inside a lit zone that uses the given region slot.
    /// </summary>
    public bool IsPointInActiveNukeRegion(uint regionId, Vector2 worldXY) {
        // Slots outside the nuke set return false without taking the lock.
        if (!IsNukeRegionSlot(regionId))
            return false;

        lock (gate) {
            return active.Any(z => z.RegionSlot == regionId && z.Area.PointWithinCircle(worldXY));
        }
    }

    /// <summary>Whether the point lies inside any lit zone.</summary>
    public bool IsPointInAnyNukeZone(Vector2 worldXY) {
        lock (gate) {
            // The Count check skips the lambda when no zone is lit; the answer is the same either
            // way.
            return active.Count > 0 && active.Any(z => z.Area.PointWithinCircle(worldXY));
        }
    }

    // ---------------------------------------------------------------------
    // Game flow
    // ---------------------------------------------------------------------

    private Services.ServiceClasses.ESMDataService DataService => world.DataService;
    /// <summary>
    /// Each of these properties reads the matching service from world on every access instead of
    /// caching it.
    /// </summary>
    private NetworkQueueManager QueueService => world.QueueService;
    private ActorManager ActorManager => world.ActorManager;
    private ObjectManager ObjectManager => world.ObjectManager;
    private TimerManager TimerService => world.TimerService;
    private EffectsManager EffectsManager => world.EffectsManager;
    private Spawners Spawners => world.Spawners;
    private QuestManager QuestManager => world.QuestManager;
    private DialogueManager DialogueManager => world.DialogueManager;
    private WorldSpaceSim.WorldSim WorldSim => world.WorldSim;
    private static uint Appalachia => WorldStateService.Appalachia;
    private const uint MysteriousStrangerStealthSpellFormId = 0x3408B1;
    private const uint AutomaticWeaponKeywordFormId = 0x04A0A2;
    private static readonly uint[] BlockedRespawnLocations = {
        0x3A8CD8,
    };
    private static readonly uint[] NoEbsCells = {
        0x42F4,
        0x530EBC,
        0x36DABA,
    };

    /// <summary>
    /// Only queues the client message. No actor is spawned.
    /// </summary>
    public void MysteriousSavior(AccountSession session) {
        var actor = session.ActiveActor;
        if (actor == null)
            return;

        Logging.Write(LogLevel.Info, $"Sending mysterious savior to {actor.EntityId.ToHex()} ");
        QueueService.Queue(session, MessageTransformer.New<MysteriousSaviorMsg>());
    }

    public void MysteriousStranger(AccountSession session) {
        var actor = session.ActiveActor;
        if (actor == null)
            return;

        // The stranger appears 15 units along Y from the player.
        var offset = new Vector3(0, 15, 0);
        var stranger = Spawners.SpawnMysteriousStranger(session, actor.Position + offset);
        if (stranger == null)
            return;

        Logging.Write(LogLevel.Info,
            $"Sending mysterious stranger to {actor.EntityId.ToHex()} ");
        QueueService.Queue(session, MessageTransformer.New<MysteriousStrangerMsg>());
        // Despawns the stranger when its lifetime ends, unless it has already died.
        TimerService.CreateTimer(GetMysteriousStrangerLifetimeSeconds(), _ => {
            if (!stranger.IsDead)
                world.DespawnActor(stranger);
        }, false, true);
    }

    public bool TryMysteriousStranger(Actor owner, Actor enemy, WeaponAmmoMapModel weaponInfo) {
        // Rejects the case when the owner has no session, the target is missing, dead or not AI,
        // the owner targets itself, or the two are in different locations.
        if (owner?.Session == null || enemy == null || enemy.IsDead || !enemy.IsAI || ReferenceEquals(owner, enemy) || owner.LocationId != enemy.LocationId)
            return false;

        if (!TryGetMysteriousStrangerChance(owner, weaponInfo, out var chance))
            return false;

        // Locking the owner makes the check and set of the perk flag one step, so two hits at the
        // same time cannot both spawn a stranger.
        lock (owner) {
            if (owner.MysteriousStrangerPerkActive || MersenneRandom.RandomFloat() >= chance)
                return false;

            owner.MysteriousStrangerPerkActive = true;
        }

        var spawnPosition = GetMysteriousStrangerSpawnPosition(owner, enemy);
        var stranger = Spawners.SpawnMysteriousStranger(owner.Session, spawnPosition, enemy);
        // The spawn failed, so the flag is cleared again to let a later hit try.
        if (stranger == null) {
            owner.MysteriousStrangerPerkActive = false;
            return false;
        }

        Logging.Write(LogLevel.Info,
            $"Mysterious Stranger {stranger.EntityId.ToHex()} spawned for player {owner.EntityId.ToHex()} against {enemy.EntityId.ToHex()} (chance {chance:P0})");
        QueueService.Queue(owner.Session, MessageTransformer.New<MysteriousStrangerMsg>());
        var lifetimeSeconds = GetMysteriousStrangerLifetimeSeconds();
        // The flag stays set for the stranger's whole lifetime, which blocks further procs until
        // this timer clears it.
        TimerService.CreateTimer(lifetimeSeconds, _ => {
            owner.MysteriousStrangerPerkActive = false;
            if (!stranger.IsDead)
                world.DespawnActor(stranger);
        }, false, true);
        return true;
    }

    private bool TryGetMysteriousStrangerChance(Actor owner, WeaponAmmoMapModel weaponInfo, out float chance) {
        chance = 0f;
        // A weapon counts as automatic when its raw keywords include the automatic keyword form.
        var isAutomatic = weaponInfo != null && DataService.GetRawKeywords(weaponInfo.FormID).Contains(AutomaticWeaponKeywordFormId);
        // Perks are checked in the order they are listed. The first one the owner has decides the
        // result, and later perks are never tried, even when this one has no usable values.
        foreach (var perkFormId in MysteriousStrangerPerkFormIds) {
            var perkIndex = DataService.GetPERKIndex(perkFormId, world.WorldType);
            if (!owner.ActorPerkIndexes.Contains(perkIndex))
                continue;

            var values = DataService.Get<PERK>(perkFormId)?.Perkeffects
                .Where(effect => effect.HeaderType == 0x02 && effect.Entrypoint == 0xA8 && effect.FunctionparametersFloat > 0)
                .Select(effect => effect.FunctionparametersFloat)
                .ToList();
            if (values == null || values.Count == 0)
                return false;

            // Automatic weapons get the smallest value and other weapons the largest. For example,
            // values 0.05 and 0.10 give 0.05 for an automatic weapon and 0.10 for any other.
            chance = isAutomatic ? values.Min() : values.Max();
            return chance > 0;
        }

        return false;
    }

    private uint GetMysteriousStrangerLifetimeSeconds() {
        // The lifetime is the longest positive effect duration on the stealth spell.
        var seconds = DataService.Get<SPEL>(MysteriousStrangerStealthSpellFormId)?.Effects?.Effects
            .Where(effect => effect.Effectdata is { Duration: > 0 })
            .Select(effect => effect.Effectdata!.Duration);
        // This is null when the spell or its effect list cannot be found. That case, and the case
        // with no positive duration, falls back to 3 seconds.
        if (seconds == null)
            return 3;
        return seconds.DefaultIfEmpty(3u).Max();
    }

    private static Vector3 GetMysteriousStrangerSpawnPosition(Actor owner, Actor enemy) {
        // The direction is flattened to the ground plane. When the two actors are less than 1 unit
        // apart, +X is used so that normalizing never divides by zero.
        var direction = enemy.Position - owner.Position;
        direction.Z = 0;
        if (direction.LengthSquared() < 1)
            direction = Vector3.UnitX;
        else
            direction = Vector3.Normalize(direction);

        // Turns the facing direction 90 degrees in the XY plane to get the sideways direction.
        var side = new Vector3(-direction.Y, direction.X, 0);
        // Spawn on the player's side of the enemy, offset sideways.
        var position = enemy.Position - direction * 128 + side * 96;
        // Example: with the owner at (0,0) and the enemy at (1000,0), the direction is (1,0) and
        // the side is (0,1), so the stranger spawns at (872,96) at the enemy's height.
        position.Z = enemy.Position.Z;
        return position;
    }

    public void NukeEMPStart(AccountSession session) {
        var actor = session.ActiveActor;
        if (actor == null)
            return;

        Logging.Write(LogLevel.Info, $"Sending Nuke EMP start to { actor.EntityId.ToHex() } ");
        QueueService.Queue(session, MessageTransformer.New<NukeEMPStartMessage>());
    }

    public void NukeLaunchResult(AccountSession session) {
        var actor = session.ActiveActor;
        if (actor == null)
            return;

        Logging.Write(LogLevel.Info, $"Sending Nuke result to { actor.EntityId.ToHex() } ");
        QueueService.Queue(session, MessageTransformer.New<NukeLaunchResultMsg>(item => {
            item.Result = 0x01;
        }));
    }

    /// <summary>
    /// The x and y arguments are only written to the log. The object is placed at the caller's
    /// actor.
    /// </summary>
    public void NukeArea(AccountSession session, int x, int y) {
        var actor = session.ActiveActor;
        if (actor == null)
            return;

        Logging.Write(LogLevel.Warning, $"Celled in nuke on Cell {x},{y}");
        // Plays the dialogue for every peer, including peers with no active actor, who are passed
        // entity id 0.
        foreach (var sess in ActorManager.GetPeers()) {
            DialogueManager.PlayDialog(0x2D0F77, sess.ActiveActor?.EntityId ?? 0, sess.ActiveActor);
        }

        var armadegonCore = ObjectManager[0x8CC9D];
        armadegonCore.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => {
            item.AddExtraDatas([
                new ExtraDataTextDisplayData {
                    QuestFormIndex = 0x129,
                    MessageFormIndex1 = 0x162,
                    MessageFormIndex2 = 0,
                    QuestInstanceId = 0x63,
                    ServerHandle = 0xFFFFFFFF,
                    EntityID = 0x8CC9D,
                    ResetOverrideName = false,
                    CustomID = 0,
                    StreamingDataSequenceNumber = 0x01,
                }
            ]);
        });

        // Stick Armadegon on session
        armadegonCore.UpdateComponent<TESObjectREFRTransformSnapshotComponent>(item => {
            item.Angle = new Vector3(0, 0, 4.183184f);
            item.Transform = session.ActiveActor.Position;
            item.LocationId = Appalachia;
        });
    }

    public void TargetingDone(AccountSession session, OnTargetingMapDoneMsg msg) {
        if (session?.ActiveActor == null)
            return;

        // TryRemove both checks and consumes the grant. A reply without a grant only closes the
        // map and launches nothing.
        if (!targetingGranted.TryRemove(session.ActiveActor.EntityId, out _)) {
            Logging.Write(LogLevel.Error,
                $"Nuke targeting from player {session.ActiveActor.EntityId.ToHex()} ignored: the server never opened the targeting map for them");
            ShowTargetingMap(session, false);
            return;
        }

        // Closes the map on the actor and takes it out of its furniture state before the launch
        // runs.
        session.ActiveActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item => {
            item.BehaviorComponent.MapOpen = false;
        });
        session.ActiveActor.UpdateComponent<ActorCoreSnapshotComponent>(item => {
            item.ExitingFurniture = true;
            item.InteractingWithFurniture = false;
            item.DesiredFurnitureId = 0;
            item.OccupiedFurnitureId = 0;
        });


        // Uses targeting mode off, which also removes any grant; the grant was already consumed
        // above.
        ShowTargetingMap(session, false); //Reset this status

        var desiredLocationPt = msg.DesiredMovePt;
        Logging.Write(LogLevel.Info, $"Nuke requested at {desiredLocationPt.X},{desiredLocationPt.Y}. Value= {msg.Value}");
        Server76.Logic.QuestsContainer.EN07_MQ_Death.OnNukeLaunched(world, session.ActiveActor);
        world.ChallengeManager?.RecordStat(session.ActiveActor, "Total Meltdowns");
        var meltdowns = Server76.Logic.QuestsContainer.EN07_MQ_Nuke_Master.RecordLaunch(session.ActiveActor);
        // The world position comes from PosFromMapCoord, while the raw map point and the meltdown
        // count from RecordLaunch are passed along as well.
        QuestManager.DeathFromAbove(session, PosFromMapCoord(desiredLocationPt), babylon: false, originalNukePoint: desiredLocationPt, silo: meltdowns);
    }

    public Vector3 PosFromMapCoord(Vector2 mapCoord) {
        var mapBoundsX = 51;
        var mapBoundsXMin = -46;

        var mapBoundsXLowest = -51;
        var mapBoundsYHigh = 51;

        var finalPos = Vector3.Zero;
        // Bounds are scaled by 4096 through the shift. X spans from -208896 to 208896, so map X
        // 0.5 gives 0.
        finalPos.X = ((mapBoundsX << 12) - (mapBoundsXLowest << 12)) * mapCoord.X + (mapBoundsXLowest << 12);
        // Y runs from 208896 at map Y 0 down to -188416 at map Y 1, so the world Y decreases as
        // map Y grows.
        finalPos.Y = ((mapBoundsXMin << 12) - (mapBoundsYHigh << 12)) * mapCoord.Y + (mapBoundsYHigh << 12);
        // Only X and Y come from the map, so the height is filled in from the world simulation.
        finalPos = WorldSim.SetHeight(finalPos, WorldStateService.Appalachia);

        return finalPos;
    }

    public void ShowTargetingMap(AccountSession session, bool targetingMode = false, bool arvalue1 = false, bool arvalue2 = false, bool arvalue3 = false, uint arvalue4 = 0, uint arvalue5 = 0, uint arvalue6 = 0, string mapTexture = "") {
        var actor = session?.ActiveActor;
        if (actor != null) {
            // Opening in targeting mode records a grant for TargetingDone. Any other call revokes
            // it, and a session without an active actor records nothing.
            if (targetingMode)
                targetingGranted[actor.EntityId] = 0x01;
            else
                targetingGranted.TryRemove(actor.EntityId, out _);
        }

        QueueService.Queue(session, MessageTransformer.New<ShowTargetingMapRequestMsg>(item => {
            item.TargetingMode = targetingMode;
            item.arValue1 = arvalue1;
            item.arValue2 = arvalue2;
            item.arValue3 = arvalue3;
            item.arValue4 = arvalue4;
            item.arValue5 = arvalue5;
            item.arValue6 = arvalue6;
            item.MapTexture = mapTexture;
        }));
    }

    /// <summary>
    /// Order matters: TryGetMysteriousStrangerChance uses the first perk in this list that the
    /// owner has.
    /// </summary>
    private static readonly uint[] MysteriousStrangerPerkFormIds = {
        0x1D2494,
        0x1D2493,
        0x04C929
    };
}
