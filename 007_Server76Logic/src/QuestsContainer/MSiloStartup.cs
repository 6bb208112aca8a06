/*
 * Keeps one shared SiloSite per silo interior, created on first query under siteLock and replaced
 * whole by ResetSite. Tick notices each peer's silo changes to start that player's mission and
 * catch the client up. Then, about once a second, it runs each site's residential, reactor, crew,
 * wave, lockdown, sign and storage door logic. Hook and terminal callbacks route activations,
 * keyword checks and menu choices into per-area handlers that update the site and push object
 * states to clients. A launch runs as timed steps tied to LaunchGeneration, then a lockdown that
 * moves everyone out and resets the site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Server-side runner of QUST_0050FDEE: the shared state of every missile silo site (areas,
/// reactor, mainframes, launch crew, launch and lockdown) for all players inside.
/// </summary>
public class MSiloStartup : QuestBase, IQuestObjectHooks
{
    /// <summary>
    /// Keyword carried by the story manager script event that Tick raises each time a player is
    /// seen entering a silo.
    /// </summary>
    private const uint MSiloQuestKeyword = 5307887;
    /// <summary>
    /// ScannerHasKeyword answers only this keyword; for any other it returns null and leaves the
    /// decision to its caller.
    /// </summary>
    private const uint MSiloPermitEntryKeyword = 5423271;
    /// <summary>
    /// Minutes a site with progress must stay empty before Tick resets it; compared against
    /// EmptyFor after a pass finds nobody in the site.
    /// </summary>
    private const double ResetWhenEmptyMinutes = 10;
    /// <summary>
    /// Last silo interior resolved for each actor entity id, 0 for outside. Tick treats any change
    /// as leaving or entering. Removing an entry, as DebugStartOver does, makes the next pass
    /// handle a player inside as newly entered.
    /// </summary>
    private readonly Dictionary<uint, uint> lastSiloLocationPerPlayer = new();
    /// <summary>
    /// Site state keyed by silo interior location id. Every read or write of the dictionary itself
    /// takes siteLock; the SiloSite objects inside are changed without it.
    /// </summary>
    private readonly Dictionary<uint, SiloSite> sites = new();
    private readonly object siteLock = new();
    /// <summary>
    /// Set on the first Init so the ActorRemoved and DestructibleDestroyed handlers are subscribed
    /// once per instance even if Init runs again.
    /// </summary>
    private bool hooksInstalled;
    /// <summary>
    /// Wall-clock seconds gathered since the last per-site pass; the site logic in Tick runs only
    /// once this reaches one second.
    /// </summary>
    private float secondAccumulator;
    /// <summary>
    /// Still default before the first Tick, which then counts as a full second so sites are
    /// processed straight away.
    /// </summary>
    private DateTime lastTickAt;

    /// <summary>
    /// World units from an area's center marker within which a player counts as inside that area;
    /// only tried after the area's triggers don't contain the player.
    /// </summary>
    private const float AreaCenterRadius = 512;
    /// <summary>
    /// Floor for each wave's interval. Every SecurityWaves interval (5 or 10) is below it, so the
    /// next wave of an area comes no sooner than 30 seconds after the last spawn attempt.
    /// </summary>
    private const double WaveCooldownSeconds = 30;
    /// <summary>
    /// Built lazily by TickSecurityWaves from quest 4027110; while the lookup yields null it is
    /// tried again on every pass.
    /// </summary>
    private QuestPlan securityWavePlan;

    /// <summary>
    /// Actor value ids that TerminalActorValue answers for silo terminals; SyncReactor and
    /// TickControl also write several of them onto the players in a site.
    /// </summary>
    private const uint EventDisabledTerminalStatusAv = 5425403;
    private const uint ReactorStatusAv = 4057041;
    private const uint ReactorSecurityStatusAv = 4057049;
    private const uint ReactorRepairPercentAv = 5442826;
    private const uint StorageRepairedAv = 5353519;
    private const uint StorageSecurityAv = 5442543;
    private const uint LaunchControlTerminalStatusAv = 4081721;
    private const uint RobotFabricatorTerminalStatusAv = 4081710;
    private const uint RobotFabricatorTerminalIndexAv = 5442547;
    private const uint OperationsSecurityLevelAv = 5353403;
    private const uint LaunchPrepPercentAv = 5442546;
    private const uint TargetingComputerFurniture = 3422500;
    private const uint LaunchPrepCompleteKeyword = 5280096;

    /// <summary>
    /// Mission items, internal so the personal mission code shares them; DebugStartOver strips all
    /// of them through MissionItems.
    /// </summary>
    internal const uint OldCard = 4056977;
    internal const uint BlankCard = 4056978;
    internal const uint PlayerCard = 4056979;
    internal const uint BioData = 4056980;
    internal const uint AuthorizedCard = 4057004;
    private const uint IDCardActivatorBase = 4056981;
    private const uint BiometricScannerBase = 4056995;
    private const uint IDCardEraserBase = 4056992;
    private const uint IDCardRegistrarBase = 5439326;
    private const uint RegistrationTerminalBase = 4057003;
    private const uint FabricationTerminalBase = 4056996;
    private const uint ResidentialLaserGridRefType = 4056999;
    private const uint IDCardActivatorRefType = 4027089;
    /// <summary>
    /// How many ID card spots are visible at once; LoadIDCards picks them at random and
    /// TakeIDCardSpot shows a replacement for each one taken.
    /// </summary>
    private const int IDCardsShownCount = 12;
    /// <summary>
    /// A scan plays its animation after ScanSeatDelaySeconds and hands out bio data once both
    /// delays have passed, 1 + 5 = 6 seconds after the press.
    /// </summary>
    private const double BiometricScanSeconds = 5;
    private const double ScanSeatDelaySeconds = 1;

    private const uint ReactorControlTerminalBase = 4057042;
    private const uint ReactorOverrideConfirmBase = 5442541;
    private const uint StorageMainframeTerminalBase = 5353463;
    private const uint StorageDoorControlBase = 5353546;
    private const uint LaunchControlTerminalBase = 4081719;
    private const uint RobotFabricatorTerminalBase = 4081709;
    private const uint StorageSuccessfulBootValue = 5442542;

    private const uint ReactorPartRefType = 4057039;
    private const uint ReactorSecurityDoorRefType = 4057048;
    /// <summary>
    /// Length of the reactor repair countdown started from the reactor control terminal; every part
    /// must be fixed before it runs out.
    /// </summary>
    private const float ReactorRepairSeconds = 183;

    private const uint OperationsPanelBase = 5352822;
    private const uint OperationsLaserGridBase = 5352823;
    private const uint OperationsPanelRefType = 5353338;
    private const uint OperationsLaserGridRefType = 5353342;
    /// <summary>
    /// Security level bounds used by SecurityFraction: a level of 1000 maps to a fraction of 1, a
    /// level of 400 or less maps to 0.
    /// </summary>
    private const float SecurityLevelMax = 1000;
    private const float SecurityLevelMin = 400;

    internal const uint StorageCoreIntact = 5353468;
    internal const uint StorageCoreDamaged = 5353467;
    private const uint StorageConsolePanelBase = 5353410;
    private const uint StorageReplacementPanelBase = 5353466;
    private const uint StorageMainframePanelRefType = 5353411;
    private const uint StorageReplacementPanelRefType = 5353465;
    private const uint StorageDoorRefType = 5353408;
    /// <summary>
    /// Number of replacement panels LoadStorage stocks at random; if fewer markers exist, all of
    /// them are stocked.
    /// </summary>
    private const int ReplacementPanelsToEnable = 35;
    /// <summary>
    /// Storage console panel states kept in SiloSite.StoragePanels and sent as the console's synced
    /// state value.
    /// </summary>
    private const int PanelDamaged = 0;
    private const int PanelEmpty = 1;
    private const int PanelReplaced = 2;

    private const uint ChiefPatrolPackage = 4081717;
    /// <summary>
    /// Points needed to finish launch prep. With only the first chief on station it takes 495
    /// seconds; with all five on station the rate is 1 + 0.5 × 4 = 3 points a second, so 165
    /// seconds.
    /// </summary>
    private const float LaunchPrepPointsMax = 495;
    private const float FirstRobotPointsPerSecond = 1;
    private const float ExtraRobotPointsPerSecond = 0.5f;
    private const float ArrivalRadius = 150;
    /// <summary>
    /// Seconds a fabricator reads busy after a rebuild request, and the delay before the chief
    /// respawns.
    /// </summary>
    private const double FabricatorBusySeconds = 3;
    /// <summary>
    /// A chief that hasn't reached its station this many seconds after spawning is counted as
    /// arrived anyway.
    /// </summary>
    private const double ChiefArrivalTimeoutSeconds = 45;
    private const double ChiefStaggerSeconds = 2;

    private const uint LightsOffRefType = 5439343;
    private const uint LightsOnRefType = 5439342;
    private const uint LightsLaunchRefType = 5442795;
    private const uint ReactorSoundsBrokenRefType = 3662902;
    private const uint ReactorSoundsRepairedRefType = 3662901;
    private const uint ReactorRadiationRefType = 4071296;
    private const uint HazmatSpawnMarkerRefType = 5439329;
    private const uint HazmatSuit = 846532;
    private const uint HazmatSuitDamaged = 1618452;
    private const int HazmatSuitsToSpawn = 3;
    /// <summary>
    /// Percent chance per spawned suit of the damaged variant: Random.Next(100) below 60 picks it,
    /// 60 of the 100 possible values.
    /// </summary>
    private const int HazmatSuitDamagedChance = 60;
    private const uint ReactorKlaxonsRefType = 5439328;
    private const uint ControlKlaxonsRefType = 5442787;
    private const uint SiloKlaxonsRefType = 5235985;
    /// <summary>
    /// ManagedKlaxonScript state values per klaxon group, remembered in SiloSite.Klaxons and resent
    /// to arriving players.
    /// </summary>
    private const int KlaxonOpenAndAlarm = 1;
    private const int KlaxonClosedNoAlarm = 2;
    private const uint SignsRefType = 5235976;
    /// <summary>
    /// Sign synced state values; SetSigns stores the current one in SiloSite.SignState.
    /// </summary>
    internal const int SignArmed = 0;
    internal const int SignLaunching = 1;
    internal const int SignReloading = 2;
    internal const int SignOff = 3;
    /// <summary>
    /// Ref types of the blast doors and windows that the launch sequence closes; a fresh site
    /// starts with both open.
    /// </summary>
    private const uint DoorsToSealRefType = 5235981;
    private const uint WindowsToSealRefType = 5235984;
    private const uint KillTriggerRefType = 2953547;
    private const uint CountdownMarkerRefType = 2953542;
    private const uint InteriorMissileRefType = 3051656;
    private const uint LaunchCompleteTopic = 5343525;
    private const uint CountdownToReopeningTopic = 5343524;
    private const uint SiloResetTopic = 5235958;
    /// <summary>
    /// Launch timeline in seconds after StartLaunchSequence: ignition at 30, after which the
    /// missile animation runs for 31.
    /// </summary>
    private const double IgnitionSeconds = 30;
    private const double MissileFlightSeconds = 31;
    private const double KillTriggerProgress = 0.096;
    private const double SealWindowsProgress = 0.435;
    private const uint LightsOnSound = 5365841;
    private const uint ControlRoomExitDoorRefType = 5321113;

    /// <summary>
    /// Maps each silo cell to its interior location, built from MSiloPersonal.Sites when the type
    /// initialises; ToDictionary throws there if two sites share a cell.
    /// </summary>
    private static readonly Dictionary<uint, uint> SiloInteriorByCell = MSiloPersonal.Sites.ToDictionary(s => s.Cell, s => s.Interior);

    /// <summary>
    /// Lockdown timeline: seconds after LockdownStart and the scene to play. The final entry, scene
    /// 0 at 608 seconds, ends the lockdown instead of playing anything.
    /// </summary>
    private static readonly (double Time, uint Scene)[] LockdownScenes =
    [
        (10, 5400587),
        (150, 5400589),
        (300, 5400590),
        (540, 5400591),
        (600, 5400592),
        (608, 0),
    ];

    /// <summary>
    /// Entry scanner reference form id to the silo interior it guards, read by ScannerHasKeyword.
    /// </summary>
    private static readonly Dictionary<uint, uint> SiloByAccessPanel = new()
    {
        [3051646] = 598446,
        [2157870] = 598547,
        [3008518] = 598548,
    };

    /// <summary>
    /// Silo interior each actor was last seen in, 0 once outside; static, so shared by every
    /// instance. Tick writes it while PlayersIn and ResolveSiloFor read it, so a player only counts
    /// as inside a site after the Tick that notices the entry.
    /// </summary>
    public static readonly Dictionary<uint, uint> ActorCurrentSilo = new();

    /// <summary>
    /// These four arrays are indexed by the integer value of MSiloPersonal.Area, one entry per area
    /// in the enum's order; a new area needs an entry in each of them.
    /// </summary>
    private static readonly ushort[] AreaEntryStages = [100, 200, 300, 400, 500];
    private static readonly uint[] AreaEntryTriggerRefTypes = [4057083, 4057051, 5353340, 5353520, 4081713];
    private static readonly uint[] AreaTriggerRefTypes = [4057082, 4057081, 5353339, 5353521, 4081714];
    private static readonly uint[] AreaCenterRefTypes = [4057088, 4057087, 5353404, 5353526, 4081724];

    /// <summary>Per-area security waves: wave id, spawn marker ref type, announcement scene, interval.</summary>
    private static readonly (string Wave, uint RefType, uint ClearScene, double Interval)[] SecurityWaves =
    [
        ("Residential_1", 4057088, 5400546, 5),
        ("Reactor_1", 4057087, 5400557, 5),
        ("Operations_1", 5353404, 5400565, 5),
        ("Storage_1", 5353526, 5400569, 10),
        ("Control_1", 4081724, 5400593, 5),
    ];

    /// <summary>
    /// Entry door per site index, where DebugPrepare drops the player.
    /// </summary>
    private static readonly uint[] EntryDoors = [3051647, 3008389, 2078253];
    private static readonly uint[] MissionItems = [OldCard, BlankCard, PlayerCard, BioData, AuthorizedCard, StorageCoreIntact, StorageCoreDamaged];

    /// <summary>
    /// One row per launch crew slot: NPC base form, then the ref types of its spawn marker,
    /// fabricator, station and station trigger. Slot numbers index these rows and every per-slot
    /// array in LaunchCrew.
    /// </summary>
    private static readonly (uint Npc, uint Spawn, uint Fabricator, uint Station, uint StationTrigger)[] ControlRobots =
    [
        (4081716, 3702366, 3702386, 3702440, 3702383),
        (4081725, 3702439, 3702387, 3705609, 3702349),
        (4081727, 3704069, 3704871, 3705770, 3705533),
        (4081726, 3704068, 3702350, 3704870, 3705534),
        (4081728, 3705833, 3705610, 3702367, 3705771),
    ];

    /// <summary>
    /// Scenes announced per slot when its chief comes online and when it is destroyed.
    /// </summary>
    private static readonly uint[] ChiefActivatedScenes = [5400576, 5400580, 5400578, 5400577, 5400579];
    private static readonly uint[] ChiefDestroyedScenes = [5400581, 5400585, 5400583, 5400582, 5400584];
    /// <summary>
    /// Points at which each phase unlocks, and the slots it brings: phase 0 at 0 points (slot 0),
    /// phase 1 at 45 (slots 1 and 2), phase 2 at 135 (slots 3 and 4).
    /// </summary>
    private static readonly float[] PhasePointThresholds = [0, 45, 135];
    private static readonly int[][] PhaseChiefs = new[] { new[] { 0 }, new[] { 1, 2 }, new[] { 3, 4 } };
    /// <summary>
    /// Launch sound groups enabled in turn at 0, 10, 25 and 30 seconds into the launch sequence.
    /// </summary>
    private static readonly uint[] LaunchSoundRefTypes = [4068696, 4068698, 4068699, 4068700];

    /// <summary>
    /// Countdown dialogue topics with the second after launch start at which each is said.
    /// </summary>
    private static readonly (double Time, uint Topic)[] LaunchCountdownLines =
    [
        (0, 5235963),
        (10, 5235962),
        (20, 5235961),
        (25, 5235960),
        (27, 5235959),
    ];

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MSilo_Startup;
        base.Init(eventData);
        if (!hooksInstalled)
        {
            hooksInstalled = true;
            WorldState.ActorManager.ActorRemoved += DropSiteActor;
            WorldState.ObjectManager.DestructibleDestroyed += OnDestructibleDestroyed;
        }

        Logging.Write(LogLevel.Info, $"Server creating instance of QUST_0050FDEE <MSiloStartup>");
    }

    /// <summary>
    /// Finds the running instance among the active private quests by form id 5307886; null when the
    /// world is null, the quest isn't active or the quest is of another type. Static callers reach
    /// site state through it.
    /// </summary>
    internal static MSiloStartup For(WorldStateService world) =>
        world?.QuestManager.ActivePrivateQuests.TryGetValue(5307886u, out var quest) == true ? quest as MSiloStartup : null;

    /// <summary>
    /// Null for interiors MSiloPersonal doesn't know. Otherwise returns the stored site or creates
    /// and stores one under the lock, so even read-only queries such as GetLaunchPrepPercent create
    /// a site; a new site has no world state until EnsureWorldState runs.
    /// </summary>
    internal SiloSite SiteState(uint siloInteriorLctn)
    {
        if (MSiloPersonal.SiteFor(siloInteriorLctn) is not { } site)
            return null;
        lock (siteLock)
            return sites.TryGetValue(siloInteriorLctn, out var state) ? state : sites[siloInteriorLctn] = new SiloSite(site);
    }

    /// <summary>
    /// Resolves only through the cell table, so the object's LocationId must be a silo cell itself.
    /// </summary>
    private SiloSite SiteForObject(TesObject obj) =>
        obj != null && SiloInteriorByCell.TryGetValue(obj.LocationId, out var interior) ? SiteState(interior) : null;

    /// <summary>
    /// Uses the actor's current location rather than ActorCurrentSilo, so it answers before Tick
    /// has recorded an entry.
    /// </summary>
    private SiloSite SiteForPlayer(Actor player)
    {
        var location = player == null ? 0u : ResolveSiloLocation(player);
        return location == 0 ? null : SiteState(location);
    }

    /// <summary>
    /// Keeps the signs in line with the site: a reloading sign goes back to armed/off once the silo
    /// is available again, and any sign whose synced state disagrees is restored.
    /// </summary>
    private void TickSigns(SiloSite site)
    {
        // Nothing to correct before the initial world state has chosen a sign state.
        if (!site.WorldInitialized)
            return;
        // A reloading sign turns back once nothing is running and the master quest reports the
        // silo available: armed when launch prep is already complete, off otherwise.
        if (site.SignState == SignReloading && !site.Launching && site.LockdownStart == null && EN07_MQ_Nuke_Master.GetSiloStatus(WorldState, site.Data.Index) == EN07_MQ_Nuke_Master.SiloStatus.Available)
            SetSigns(site, site.Control.Complete ? SignArmed : SignOff);
        // Only signs loaded as objects are checked. Those without a script snapshot component
        // (states null) are left alone; one with several states or a different value is rewritten
        // and kicked through RestoreWorldObject.
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [SignsRefType]))
        {
            if (WorldState.ObjectManager.TryGet(marker) is not { } sign)
                continue;
            var states = sign.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
            if (states != null && (states.Count != 1 || states[0] != (uint)site.SignState))
                RestoreWorldObject(sign);
        }
    }

    /// <summary>
    /// Lazy: membership is read from ActorCurrentSilo each time it is enumerated, so callers that
    /// change state while iterating take a ToList snapshot first.
    /// </summary>
    private IEnumerable<Actor> PlayersIn(SiloSite site) =>
        WorldState.ActorManager.GetPeers().Select(peer => peer?.ActiveActor)
            .Where(actor => actor != null && ActorCurrentSilo.TryGetValue(actor.EntityId, out var silo) && silo == site.Data.Interior);

    private void ForEachMission(SiloSite site, Action<MSiloPersonal> action)
    {
        // Players without a personal mission are skipped.
        foreach (var player in PlayersIn(site).ToList())
            if (MSiloPersonal.For(WorldState, player) is { } mission)
                action(mission);
    }

    /// <summary>Plays a scene for every player in the site.</summary>
    private void Announce(SiloSite site, uint scene) => ForEachMission(site, mission => mission.PlayScene(scene));

    /// <summary>Refreshes every player's mission objectives in the site.</summary>
    private void RefreshMissions(SiloSite site) => ForEachMission(site, mission => mission.Refresh());

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        // Runs every frame: each peer's freshly resolved silo is compared with the last recorded
        // one to detect entering and leaving.
        foreach (var peer in WorldState.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor == null)
                continue;
            var location = ResolveSiloLocation(actor);
            var previous = lastSiloLocationPerPlayer.TryGetValue(actor.EntityId, out var recorded) ? recorded : 0u;
            // Moving straight from one silo to another is handled like a fresh entry into the new
            // one.
            if (location != previous)
            {
                lastSiloLocationPerPlayer[actor.EntityId] = location;
                ActorCurrentSilo[actor.EntityId] = location;
                // Leaving only drops the silo music; ActorCurrentSilo keeps the player with the
                // value 0.
                if (location == 0)
                    SyncSiloMusic(null, actor, false);
                else
                {
                    SyncSiloMusic(SiteState(location), actor, true);
                    // The delayed sign kick is scheduled only when the site already has its world
                    // state. On the first arrival at a fresh site, SyncWorldStateTo initialises
                    // it, and SetSigns there kicks the loaded signs on every client.
                    if (SiteState(location) is { WorldInitialized: true } signSite)
                        WorldState.TimerService.CreateTimer(4, _ => KickSignsFor(signSite, actor), false, true);
                    Logging.Write(LogLevel.Quest, $"MSiloStartup: player {actor.EntityId.ToHex()} entered silo {location.ToHex()}");
                    // The script event goes out before MSiloPersonal.StartFor starts the player's
                    // mission.
                    WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = MSiloQuestKeyword });
                    MSiloPersonal.StartFor(WorldState, actor);
                    if (SiteState(location) is { } site)
                    {
                        site.MarkOccupied();
                        // Sends the arriving client the site's klaxon states, first applying the
                        // initial world state if this is the site's first visitor.
                        SyncWorldStateTo(site, actor);
                    }
                }
            }
        }

        var now = DateTime.UtcNow;
        // Example: frames 0.3 seconds apart add up to 0.3, 0.6, 0.9, then 1.2, and the site logic
        // runs once with elapsed 1.2 before the accumulator restarts at 0.
        secondAccumulator += lastTickAt == default ? 1f : (float)(now - lastTickAt).TotalSeconds;
        lastTickAt = now;
        if (secondAccumulator < 1f)
            return;
        var elapsed = secondAccumulator;
        secondAccumulator = 0f;
        SiloSite[] current;
        // A snapshot taken under the lock, so ResetSite replacing dictionary entries during the
        // loop doesn't disturb the iteration.
        lock (siteLock)
            current = sites.Values.ToList().ToArray();
        foreach (var site in current)
        {
            var players = PlayersIn(site).ToList();
            if (players.Count > 0)
                site.MarkOccupied();
            foreach (var player in players)
                TickPlayerInSilo(site, player);
            // Per-site subsystems run in this fixed order each pass; the residential, reactor and
            // control ticks receive the same elapsed seconds.
            TickResidential(site, elapsed);
            TickReactor(site, elapsed);
            TickControl(site, elapsed);
            TickSecurityWaves(site);
            TickLockdown(site);
            TickSigns(site);
            TickStorageDoor(site);
            // A site with progress that has been empty for ten minutes starts over.
            if (players.Count == 0 && site.HasProgress && site.EmptyFor.TotalMinutes >= ResetWhenEmptyMinutes)
                ResetSite(site, $"empty for {ResetWhenEmptyMinutes} minutes");
        }

        // Every peer's personal mission ticks, told whether the player is currently inside a silo,
        // so players outside all silos tick too.
        foreach (var peer in WorldState.ActorManager.GetPeers())
        {
            var actor = peer?.ActiveActor;
            if (actor is { } decayingPlayer && MSiloPersonal.For(WorldState, decayingPlayer) is { } decaying)
                decaying.Tick(ResolveSiloLocation(decayingPlayer) != 0);
        }
    }

    private void TickPlayerInSilo(SiloSite site, Actor player)
    {
        // Lights that are still off come on when any player reaches the control area's entry.
        if (site.Lighting == Lighting.Off && IsInsideAreaEntry(site, player, MSiloPersonal.Area.Control))
            SetLighting(site, Lighting.Normal);
        if (MSiloPersonal.For(WorldState, player) is not { } personal)
            return;
        // Each area whose entry stage the player lacks is tested on every pass until the player is
        // found inside it.
        foreach (MSiloPersonal.Area area in Enum.GetValues<MSiloPersonal.Area>())
            if (!personal.HasStage(AreaEntryStages[(int)area]) && IsInsideAreaEntry(site, player, area))
                MarkAreaEntered(site, player, area);
    }

    internal void MarkAreaEntered(SiloSite site, Actor player, MSiloPersonal.Area area)
    {
        // Null sites, players without a mission and areas already entered do nothing, so repeat
        // calls from terminals and activations have no effect.
        if (site == null || MSiloPersonal.For(WorldState, player) is not { } personal || personal.HasStage(AreaEntryStages[(int)area]))
            return;
        // Whether the player may already pass into the area: residential needs stage 180 or the
        // authorised card, reactor a complete or overridden reactor, operations and storage their
        // finished event; control falls through to false.
        var accessible = area switch
        {
            MSiloPersonal.Area.Residential => personal.HasStage(180) || WorldState.Inventories.ContainerHasItem(player.EntityId, AuthorizedCard),
            MSiloPersonal.Area.Reactor => site.Reactor.Complete || site.Reactor.Override,
            MSiloPersonal.Area.Operations => site.OperationsComplete,
            MSiloPersonal.Area.Storage => site.StorageDoorOpen,
            _ => false,
        };
        personal.OnAreaEntered(area, accessible);
        OnAreaEventSeen(site, area);
        // The control area scene depends on launch prep: one scene when complete, another while it
        // runs, a third before it has started.
        if (area == MSiloPersonal.Area.Control)
            personal.PlayScene(site.Control.Complete ? 5439321u : site.Control.Active ? 5439322u : 5400570u);
    }

    /// <summary>
    /// Starts the shared part of an area the first time any player enters it: operations announces
    /// once and only before completion, the reactor event guards itself, storage loads its panels
    /// once; residential and control need nothing here.
    /// </summary>
    private void OnAreaEventSeen(SiloSite site, MSiloPersonal.Area area)
    {
        switch (area)
        {
            case MSiloPersonal.Area.Operations when !site.OperationsComplete && !site.OperationsStarted:
                site.OperationsStarted = true;
                Announce(site, 5400560);
                break;
            case MSiloPersonal.Area.Reactor:
                OnReactorEventStarted(site);
                break;
            case MSiloPersonal.Area.Storage when !site.StorageStarted:
                site.StorageStarted = true;
                EnsureStorage(site);
                break;
        }
    }

    // An area is entered through its entry or area trigger, or by coming close to its center marker.
    private bool IsInsideAreaEntry(SiloSite site, Actor actor, MSiloPersonal.Area area)
    {
        // Entry and area triggers are tried first; the center marker distance is the fallback when
        // neither trigger contains the actor.
        if (InsideAnyTrigger(site, actor, AreaEntryTriggerRefTypes[(int)area]) ||
            InsideAnyTrigger(site, actor, AreaTriggerRefTypes[(int)area]))
            return true;
        return MarkerPosition(site, AreaCenterRefTypes[(int)area]) is { } center &&
               Vector3.Distance(center, actor.Position) <= AreaCenterRadius;
    }

    // Triggers are looked up by original form id in the actor's location first, then by entity id.
    private bool InsideAnyTrigger(SiloSite site, Actor actor, uint refType)
    {
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [refType]))
        {
            // The trigger is sought first as an object in the actor's location that has this
            // marker as its reference, then by the marker id as an entity id.
            var trigger = WorldState.ObjectManager.GetByOriginalFormId(marker, actor.LocationId)
                          ?? WorldState.ObjectManager.TryGet(marker);
            // A trigger in another location never counts, even at the same coordinates.
            if (trigger == null || trigger.LocationId != actor.LocationId)
                continue;
            // Triggers without bounds are skipped; the actor position is wrapped into the
            // trigger's cell frame before the box test so both are in the same coordinates.
            if (trigger.Bounds != default && trigger.GetTriggerBox().Contains(ObjectManager.WrapToCellFrame(actor.Position, trigger.Position)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Waves spawn only while an area's event runs: residential once the registration terminal was
    /// opened without the card, reactor during the repair countdown, operations and storage between
    /// start and completion, control while launch prep is active.
    /// </summary>
    private bool WaveActive(SiloSite site, MSiloPersonal.Area area) => area switch
    {
        MSiloPersonal.Area.Residential => site.ResidentialSecurityActive,
        MSiloPersonal.Area.Reactor => site.Reactor.Remaining > 0,
        MSiloPersonal.Area.Operations => site.OperationsStarted && !site.OperationsComplete,
        MSiloPersonal.Area.Storage => site.StorageStarted && !site.StorageDoorOpen,
        MSiloPersonal.Area.Control => site.Control.Active,
        _ => false,
    };

    private void TickSecurityWaves(SiloSite site)
    {
        // The wave definitions come from quest 4027110: the raw ESM record when available,
        // otherwise the data service copy.
        securityWavePlan ??= StoryTellerManager.PlanFor(
            FormIndexLists.Quests.MQ11_Shutdown_Nav,
            WorldState.ESM?.GetRawTyped<QUST>(4027110u, "QUST")
                ?? WorldState.DataService.Get<QUST>(4027110u),
            WorldState.DataService);
        if (securityWavePlan == null)
            return;
        for (var i = 0; i < SecurityWaves.Length; i++)
        {
            var area = (MSiloPersonal.Area)i;
            var state = site.Waves[i];
            // Null, dead or deleted wave members are pruned first, so a wave counts as cleared
            // once its last robot dies.
            state.Actors.RemoveAll(actor => actor == null || actor.IsDead || actor.Deleted);
            // A new wave waits until the area event is running, the previous wave is gone and the
            // cooldown has passed.
            if (!WaveActive(site, area) || state.Actors.Count > 0 || DateTime.UtcNow < state.NextSpawn)
                continue;
            var spec = SecurityWaves[i];
            // Spawning needs the area's marker and at least one player in the site, whose location
            // the wave spawns into.
            if (MarkerPosition(site, spec.RefType) is not { } point || PlayersIn(site).FirstOrDefault() is not { } player)
                continue;
            var spawned = EncounterWaveSpawner.Spawn(WorldState, securityWavePlan.WaveById(spec.Wave), point,
                player.LocationId, null, true);
            // NextSpawn is set before the result is checked, so a spawn that yields nothing is
            // retried only after the same cooldown. Example: Storage's 10-second interval becomes
            // Max(10, 30) = 30 seconds.
            state.NextSpawn = DateTime.UtcNow.AddSeconds(Math.Max(spec.Interval, WaveCooldownSeconds));
            // Count and announcement only for a wave that produced robots.
            if (spawned.Count == 0)
                continue;
            state.Actors.AddRange(spawned);
            state.Count++;
            Announce(site, spec.ClearScene);
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: {spec.Wave} security wave #{state.Count} — {spawned.Count} robot(s)");
        }
    }

    private void ClearWave(SiloSite site, MSiloPersonal.Area area, bool kill)
    {
        // kill true marks members dead, as launch prep completion does; false removes them from
        // the world, as resets and forced completion do. Already dead members are left alone, and
        // the list is emptied either way.
        var state = site.Waves[(int)area];
        foreach (var actor in state.Actors.ToList())
        {
            if (actor == null || actor.IsDead)
                continue;
            if (kill)
                actor.SetDead("MSilo area event complete", false, false, true, false);
            else
                WorldState.ObjectManager.RemoveObject(actor.EntityId, actor.ResourceId, actor.ReferenceFormID);
        }
        state.Actors.Clear();
    }

    /// <summary>Position of the first placed reference of a ref type in the silo interior.</summary>
    private Vector3? MarkerPosition(SiloSite site, uint refType)
    {
        // Only the first marker of the ref type counts, and the position comes from its placed
        // REFR data rather than any live object; no marker gives null.
        var reference = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [refType]).FirstOrDefault();
        var placement = reference == 0 ? null : WorldState.DataService.Get<REFR>(reference);
        return placement?.Position is { } position ? position.ToVector3() : null;
    }

    /// <summary>Forgets a removed actor in every site's waves and launch crew.</summary>
    private void DropSiteActor(Actor removed)
    {
        // Runs from the ActorRemoved event for any removed actor. Null wave entries go along the
        // way, and a matching crew slot becomes null, which TickControl treats as empty rather
        // than dead and the fabricator offers as rebuildable.
        lock (siteLock)
        {
            foreach (var site in sites.Values)
            {
                foreach (var state in site.Waves)
                    state.Actors.RemoveAll(actor => actor == null || actor.EntityId == removed.EntityId);
                for (var i = 0; i < site.Control.Robots.Length; i++)
                    if (site.Control.Robots[i]?.EntityId == removed.EntityId)
                        site.Control.Robots[i] = null;
            }
        }
    }

    // ================================================================= entry and launch

    /// <summary>
    /// Silo entry scanner: permits entry only when the site is neither locked down nor launching
    /// and the silo is available.
    /// </summary>
    internal static bool? ScannerHasKeyword(WorldStateService world, TesObject scanner, uint scannerForm, uint keyword)
    {
        if (keyword != MSiloPermitEntryKeyword)
            return null;
        // originalFormID values of 0 and uint.MaxValue count as absent, and the passed form id is
        // used instead.
        var scannerId = scanner?.originalFormID is > 0 and not uint.MaxValue ? scanner.originalFormID : scannerForm;
        if (!SiloByAccessPanel.TryGetValue(scannerId, out var interior))
            return null;
        var site = For(world)?.SiteState(interior);
        // With the quest not running there is no site, so only the master quest's silo status
        // decides.
        var locked = site is { LockdownStart: not null } or { Launching: true };
        var status = EN07_MQ_Nuke_Master.GetSiloStatus(world, MSiloPersonal.SiteFor(interior).Index);
        // Entry is allowed only when the site is neither in lockdown nor launching and the master
        // quest reports the silo available.
        var allowed = !locked && status == EN07_MQ_Nuke_Master.SiloStatus.Available;
        Logging.Write(LogLevel.Quest, $"MSilo entry scanner {scannerId.ToHex()}: lockdown={locked} silo={status} -> {(allowed ? "permit" : "deny")}");
        return allowed;
    }

    /// <summary>A launch from the player's silo: seals the control room exit and starts the launch sequence.</summary>
    internal static void OnLaunched(WorldStateService world, Actor launcher)
    {
        // A launcher outside any silo, or a site already launching or in lockdown, is ignored, so
        // a second launch request does nothing.
        if (For(world) is not { } quest || quest.SiteForPlayer(launcher) is not { } site || site.Launching || site.LockdownStart != null)
            return;
        // Both flags are set before the doors are synced: ControlledDoorOpen derives the control
        // room exit door's state from Launching, and TerminalActorValue reports launch status 3
        // from them.
        site.Launching = true;
        site.Control.LaunchInProgress = true;
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: launch by {launcher.EntityId:X8} — launch sequence started");
        quest.SyncControlledDoors(site, ControlRoomExitDoorRefType);
        quest.StartLaunchSequence(site);
        // Terminal tokens refresh so the new launch status shows at once.
        world.TerminalNetManager.RefreshTokenData();
    }

    private void TickLockdown(SiloSite site)
    {
        if (site.LockdownStart is not { } started)
            return;
        // Seconds since the final launch step set LockdownStart.
        var elapsed = (DateTime.UtcNow - started).TotalSeconds;
        // The loop catches up on entries a late pass skipped. Example: a pass at 155 seconds with
        // index 0 plays the 10 and 150 second scenes and leaves the index at 2.
        while (site.LockdownIndex < LockdownScenes.Length && elapsed >= LockdownScenes[site.LockdownIndex].Time)
        {
            var scene = LockdownScenes[site.LockdownIndex++].Scene;
            // The index was incremented before this test, so the zero-scene entry at 608 seconds
            // leaves it equal to the array length and ends the lockdown.
            if (scene != 0)
                Announce(site, scene);
            else if (site.LockdownIndex >= LockdownScenes.Length)
            {
                // Lockdown over: everyone's mission ends, they are moved out and the site resets.
                EndLaunchSequence(site, PlayersIn(site).ToList());
                // Each player in the site has the mission ended and is transported to the site's
                // exit door before the reset.
                foreach (var player in PlayersIn(site).ToList())
                {
                    MSiloPersonal.For(WorldState, player)?.EndMission();
                    WorldState.TransportToDoor(player, site.Data.ExitDoor);
                }
                // The index now equals the array length, so the loop ends after the reset.
                ResetSite(site, "launch lockdown ended");
            }
        }
    }

    /// <summary>
    /// Takes a site back to a fresh visit: missions end, waves, crew and hazmat suits are removed,
    /// panels are repaired, grids close, pending launch steps are cancelled and the world state is reapplied.
    /// </summary>
    private void ResetSite(SiloSite site, string reason)
    {
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: reset ({reason})");
        // Missions of every player whose mission belongs to this site end first, including players
        // no longer inside.
        EndMissions(site);
        for (var i = 0; i < site.Waves.Length; i++)
            ClearWave(site, (MSiloPersonal.Area)i, false);
        // Crew robots still alive are removed from the world; dead ones stay where they fell.
        foreach (var robot in site.Control.Robots.Where(r => r != null && !r.IsDead))
            WorldState.ObjectManager.RemoveObject(robot.EntityId, robot.ResourceId, robot.ReferenceFormID);
        // Panels are repaired and grids closed on the loaded objects of the silo cell;
        // UpdateOperationsGrid only messages clients for grids whose state changes.
        foreach (var panel in WorldState.ObjectManager.ObjectsOfBaseTypeInLocation(site.Data.Cell, OperationsPanelBase))
            WorldState.ObjectManager.RepairDestructible(panel.Value);
        foreach (var grid in WorldState.ObjectManager.ObjectsOfBaseTypeInLocation(site.Data.Cell, OperationsLaserGridBase))
            UpdateOperationsGrid(site, grid.Value, false);
        // Hazmat suits spawned by the reactor event are removed unless already deleted.
        foreach (var suit in site.HazmatSuits)
            if (!suit.Deleted)
                WorldState.ObjectManager.RemoveObject(suit.EntityId, suit.ResourceId, suit.ReferenceFormID);
        site.LaunchGeneration++; // whatever launch step is still queued must do nothing
        // EndLaunchSequence bumps the generation again and stops every participant's finale quest;
        // with no players given it says no line.
        EndLaunchSequence(site, Array.Empty<Actor>());
        // A new SiloSite for the same data replaces the old one, so every flag, wave, crew slot
        // and panel state starts from its constructor value; launch steps also compare SiteState
        // with their captured site and stop.
        var fresh = new SiloSite(site.Data);
        lock (siteLock)
            sites[site.Data.Interior] = fresh;
        // The initial world state is applied to the fresh site at once, so lights, klaxons, signs,
        // doors and synced objects go back to their starting look even while nobody is inside.
        ApplyInitialWorldState(fresh);
        SetLaunchPrepGlobal(fresh, false);
        WorldState.TerminalNetManager.RefreshTokenData();
    }

    // ================================================================= terminals

    internal float? TerminalActorValue(TesObject terminal, uint actorValue)
    {
        // Terminals outside silo cells get null, as does any actor value not listed.
        if (SiteForObject(terminal) is not { } site)
            return null;
        switch (actorValue)
        {
            case EventDisabledTerminalStatusAv: return 0;
            case ReactorStatusAv: return site.Reactor.Status;
            case ReactorSecurityStatusAv: return site.Reactor.Override ? 1 : 0;
            case ReactorRepairPercentAv: return site.Reactor.Percent;
            case StorageRepairedAv: return site.StorageAllReplaced ? 1 : 0;
            case StorageSecurityAv: return site.StorageDoorOpen ? 0 : 1;
            // Fraction to percent: a fraction of 0.5 reads 50.
            case OperationsSecurityLevelAv: return MathF.Round(site.OperationsSecurityFraction * 100);
            case LaunchPrepPercentAv: return MathF.Round(site.Control.Percent);
            // Status 3 while a launch, a lockdown or the launch-in-progress flag is set, 4 when
            // the master quest reports cooldown, else 2 complete, 1 launch prep running, 0 idle.
            case LaunchControlTerminalStatusAv:
                if (site.Launching || site.LockdownStart != null || site.Control.LaunchInProgress)
                    return 3;
                return EN07_MQ_Nuke_Master.GetSiloStatus(WorldState, site.Data.Index) == EN07_MQ_Nuke_Master.SiloStatus.Cooldown
                    ? 4
                    : site.Control.Complete ? 2 : site.Control.Active ? 1 : 0;
            case 3976889: return 0;
            // -1 when no fabricator marker lies within 600 units of the terminal.
            case RobotFabricatorTerminalIndexAv: return RobotSlotForTerminal(site, terminal.Position) ?? -1;
            case RobotFabricatorTerminalStatusAv:
                // Status of the slot whose fabricator is nearest, as FabricatorStatus reports it;
                // 0 when none is in range.
                return RobotSlotForTerminal(site, terminal.Position) is { } slot ? site.Control.FabricatorStatus(slot) : 0;
            default: return null;
        }
    }

    private uint ResolveSiloLocation(Actor actor) => ResolveSiloLctn(WorldState, actor.LocationId);

    /// <summary>The silo interior an actor is in: the tracked one, else resolved from its current or initial location.</summary>
    public static uint ResolveSiloFor(Actor actor)
    {
        // Actors without a world resolve to 0.
        var world = actor?.worldState;
        if (world == null)
            return 0;
        // The tracked silo wins; a recorded 0 falls through to resolving from locations.
        if (ActorCurrentSilo.TryGetValue(actor.EntityId, out var silo) && silo != 0)
            return silo;
        var resolved = ResolveSiloLctn(world, actor.LocationId);
        // The initial location is tried only when the current one resolves to nothing.
        return resolved == 0 ? ResolveSiloLctn(world, actor.InitialLocationId) : resolved;
    }

    /// <summary>
    /// Resolves a cell or location id (instanced cells map to their parent cell) to the silo
    /// interior location it belongs to, walking up the location parents; 0 if none.
    /// </summary>
    private static uint ResolveSiloLctn(WorldStateService world, uint locationId)
    {
        // 0 and uint.MaxValue mean no location.
        if (locationId == 0 || locationId == uint.MaxValue)
            return 0;
        // Ids in this range are looked up in the instanced cell table with the low 14 bits
        // cleared; for example 0xFC001234 looks up 0xFC000000 and continues with that entry's
        // parent cell.
        if (locationId is >= 0xFC000000u and <= 0xFC7FFFFFu &&
            world.CellManager.instancedCells.TryGetValue(locationId & 0xFFFFC000u, out var instanced))
            locationId = instanced.ParentCell;
        // A silo cell maps straight to its interior.
        if (SiloInteriorByCell.TryGetValue(locationId, out var fromCell))
            return fromCell;
        // Otherwise a cell becomes its location, a location id stays as it is, and anything else
        // becomes 0.
        locationId = world.DataService.Get<CELL>(locationId)?.Location
                     ?? (world.DataService.Get<LCTN>(locationId) != null ? locationId : 0);
        // Walks up the location parents, testing at most 16 locations including the starting one,
        // and returns the first that MSiloPersonal knows as a site interior.
        for (var depth = 0; locationId != 0 && depth++ < 16; locationId = world.DataService.Get<LCTN>(locationId)?.Parentlocation ?? 0)
            if (MSiloPersonal.SiteFor(locationId) != null)
                return locationId;
        return 0;
    }

    public override void ActorJoinQuest(AccountSession session)
    {
    }

    public override void QuestObjectives(QuestObjects objects, Actor actor)
    {
    }

    public override void QuestStages(QuestObjects objects, Actor actor)
    {
    }

    public override FormIndexLists.Quests GetQuestIndex() => QuestIndex;

    public override uint GetQuestFormID() => QuestFormID;

    // ================================================================= debug

    internal static string DebugPrepare(WorldStateService world, Actor player, int siteIndex)
    {
        // Rejects a missing player and site indexes outside MSiloPersonal.Sites.
        if (player == null || siteIndex < 0 || siteIndex >= MSiloPersonal.Sites.Length)
            return "bad player or site";
        // Marks quest 1104874 completed and sets actor value 1581410 to 1 for the player; the
        // returned text reports these as the officer requirements.
        var mentionedIndex = world.DataService.GetQUSTIndex(1104874u);
        if (!player.completedQuestIndexes.Contains(mentionedIndex))
            player.completedQuestIndexes.Add(mentionedIndex);
        player.SetActorValue(1581410u, 1f, true, 0f, 0f, 0f, 1);
        // When this quest isn't active the reset is skipped, yet launch access is still granted
        // and the player still moved to the entry door.
        var state = For(world)?.DebugStartOver(player, siteIndex) ?? "MSiloStartup not running — nothing reset";
        var gate = EN07_MQ_Nuke_Master.DebugGrantLaunchAccess(world, player, siteIndex);
        world.TransportToDoor(player, EntryDoors[siteIndex]);
        return $"silo {siteIndex}: {state}; officer requirements set, {gate}; entering";
    }

    /// <summary>
    /// Restarts one silo run for a player: the mission quest is stopped and forgotten, mission
    /// items are taken, the player's silo tracking is cleared and the shared site is reset.
    /// </summary>
    private string DebugStartOver(Actor player, int siteIndex)
    {
        const FormIndexLists.Quests quest = FormIndexLists.Quests.MSilo_Mission;
        // The mission quest is stopped and its teller removed, so the next entry starts the
        // mission from scratch.
        WorldState.StoryTellers.Get(player.EntityId, quest)?.StopQuest();
        WorldState.StoryTellers.Remove(player.EntityId, quest);
        // Both index lists change under the completed list's lock.
        lock (player.completedQuestIndexes)
        {
            player.completedQuestIndexes.RemoveAll(value => value == (uint)quest);
            player.inProgressQuestIndexes.RemoveAll(value => value == (uint)quest);
        }
        foreach (var item in MissionItems)
            TakeAll(player, item);
        // The storage boot actor value goes back to 0 along with the items.
        player.SetActorValue(StorageSuccessfulBootValue, 0);
        lock (siteLock)
            lastSiloLocationPerPlayer.Remove(player.EntityId); // the next location check re-enters for real
        ActorCurrentSilo.Remove(player.EntityId);
        // The chosen site is reset even if other players are in it.
        if (SiteState(MSiloPersonal.Sites[siteIndex].Interior) is { } shared)
            ResetSite(shared, "silotest");
        EN07_MQ_Nuke_Master.DebugResetSiloStatus(WorldState, siteIndex);
        // The player's cleared state is saved at once.
        WorldState.SaveService.SavePlayerObject(player.GetSaveState());
        return "silo + mission reset";
    }

    /// <summary>Completes every area before the given one for the player's silo and mission.</summary>
    internal string DebugCompleteThrough(Actor player, MSiloPersonal.Area through)
    {
        if (SiteForPlayer(player) is not { } site)
            return "player is not in a silo";
        // The site's world state is initialised first, so the completion steps act on lights,
        // klaxons and doors already in their starting state.
        EnsureWorldState(site);
        var mission = MSiloPersonal.For(WorldState, player);
        foreach (MSiloPersonal.Area area in Enum.GetValues<MSiloPersonal.Area>())
        {
            // Relies on the enum order: with through = Storage, residential, reactor and
            // operations are completed.
            if (area >= through)
                break;
            CompleteAreaForSite(site, player, area);
            mission?.OnAreaEntered(area, true);
        }
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
        return $"silo {site.Data.Index}: completed every area before {through}";
    }

    /// <summary>Completes every area and moves the player right in front of the targeting computer.</summary>
    internal string DebugSkipToLaunch(Actor player)
    {
        if (SiteForPlayer(player) is not { } site)
            return "player is not in a silo";
        EnsureWorldState(site);
        var mission = MSiloPersonal.For(WorldState, player);
        foreach (MSiloPersonal.Area area in Enum.GetValues<MSiloPersonal.Area>())
        {
            CompleteAreaForSite(site, player, area);
            mission?.OnAreaEntered(area, true);
        }
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: siloskip launch — launch prep complete");
        // The first loaded, undeleted targeting computer in the silo cell.
        var computer = WorldState.ObjectManager.ObjectsOfBaseTypeInLocation(site.Data.Cell, TargetingComputerFurniture)
            .Select(pair => pair.Value).FirstOrDefault(obj => obj != null && !obj.Deleted);
        // Nothing to teleport to when the control room isn't loaded; the areas are completed
        // regardless.
        if (computer == null)
            return $"silo {site.Data.Index}: launch prep complete, but the targeting computer isn't loaded — walk to the control room";
        var facing = computer.Rotation.Z;
        // Rotation.Z is taken as a heading in radians: Z = 0 gives forward (0, 1, 0), so the
        // player stands 90 units along +Y from the computer and 10 units up.
        var forward = new Vector3(MathF.Sin(facing), MathF.Cos(facing), 0);
        var standAt = computer.Position + forward * 90 + new Vector3(0, 0, 10);
        WorldState.CellManager.TeleportCell(player, player.LocationId, standAt, true);
        return $"silo {site.Data.Index}: launch prep complete, all objectives cleared; moved to the targeting computer " +
               "(insert the launch card and enter the code to launch)";
    }

    private void CompleteAreaForSite(SiloSite site, Actor player, MSiloPersonal.Area area)
    {
        switch (area)
        {
            // Residential: the authorised card once, security and wave ended, and only this
            // player's grids lowered.
            case MSiloPersonal.Area.Residential:
                GiveOnce(player, AuthorizedCard);
                site.ResidentialSecurityActive = false;
                site.ResidentialSecurityDone = true;
                ClearWave(site, area, false);
                RefreshResidentialGrids(player);
                break;
            case MSiloPersonal.Area.Reactor:
                // Every known part counts as repaired and the countdown stops. The reactor event
                // starts first if nobody saw it, so hazmat suits still spawn, then its klaxons
                // stop and the repaired world shows.
                var repair = Reactor(site);
                foreach (var part in repair.Parts)
                    repair.Repaired.Add(part);
                repair.Remaining = 0;
                repair.Complete = true;
                OnReactorEventStarted(site);
                OnReactorLockdownEnded(site);
                SyncReactor(site);
                break;
            case MSiloPersonal.Area.Operations:
                var mainframes = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [OperationsPanelRefType]);
                site.OperationsPanelCount = mainframes.Count;
                // Destroys the first 60 percent of panel markers, rounded up, which brings
                // security to 0. Example: 10 panels → 6 destroyed, 1000 × 4 / 10 = 400, (400 −
                // 400) / 600 = 0.
                foreach (var panel in mainframes.Take((int)Math.Ceiling(mainframes.Count * 0.6)))
                {
                    site.OperationsDestroyed.Add(panel);
                    if (WorldState.ObjectManager.TryGet(panel) is { } panelObject)
                        WorldState.ObjectManager.DamageDestructible(0, panelObject, float.MaxValue, true);
                }
                site.OperationsStarted = site.OperationsComplete = true;
                // Every operations grid opens since the area now counts complete.
                foreach (var grid in WorldState.ObjectManager.ObjectsOfBaseTypeInLocation(site.Data.Cell, OperationsLaserGridBase))
                    UpdateOperationsGrid(site, grid.Value, true);
                ClearWave(site, area, false);
                break;
            case MSiloPersonal.Area.Storage:
                EnsureStorage(site);
                // Every console panel is marked replaced, the boot actor value set for this player
                // and the door opened.
                foreach (var panel in site.StoragePanels.Keys.ToList())
                    site.StoragePanels[panel] = PanelReplaced;
                site.StorageStarted = true;
                SyncStorage(site);
                player.SetActorValue(StorageSuccessfulBootValue, 1f);
                OpenStorageDoor(site);
                ClearWave(site, area, false);
                break;
            case MSiloPersonal.Area.Control:
                var crew = site.Control;
                // Control: points at their maximum and the same finishing steps as TickControl's
                // completion, without its announcement and music update.
                crew.Points = LaunchPrepPointsMax;
                crew.Active = false;
                crew.Complete = true;
                for (var i = 0; i < site.Waves.Length; i++)
                    ClearWave(site, (MSiloPersonal.Area)i, true);
                KillSiloRobots(site);
                SetLaunchPrepGlobal(site, true);
                SetLighting(site, Lighting.LaunchReady);
                SetKlaxons(site, ControlKlaxonsRefType, false);
                SetSigns(site, SignArmed);
                break;
        }
    }

    /// <summary>
    /// A resumed mission that already records an area's completion restores that area on the
    /// site when the site doesn't show it yet.
    /// </summary>
    internal void ReconcileFromMission(Actor player, MSiloPersonal mission)
    {
        // Nothing to restore for a player outside a silo or without a mission.
        if (SiteForPlayer(player) is not { } site || mission == null)
            return;
        EnsureWorldState(site);
        var restored = false;
        // The mission stage proving each area done, paired with the site's own flag for it;
        // residential isn't reconciled, and the flags are read once when the array is built.
        foreach (var (area, stage, local) in new[]
                 {
                     (MSiloPersonal.Area.Reactor, (ushort)250, site.Reactor.Complete),
                     (MSiloPersonal.Area.Operations, (ushort)320, site.OperationsComplete),
                     (MSiloPersonal.Area.Storage, (ushort)440, site.StorageDoorOpen),
                     (MSiloPersonal.Area.Control, (ushort)530, site.Control.Complete),
                 })
        {
            // Only areas the mission records but the site lacks are completed.
            if (local || !mission.HasStage(stage))
                continue;
            CompleteAreaForSite(site, player, area);
            restored = true;
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: restored {area} from player {player.EntityId:X8}'s resumed mission");
        }
        // Clients and terminals update only when something was restored.
        if (restored)
        {
            RefreshMissions(site);
            WorldState.TerminalNetManager.RefreshTokenData();
        }
    }

    internal string DebugReset(Actor player)
    {
        if (SiteForPlayer(player) is not { } site)
            return "player is not in a silo";
        ResetSite(site, "console");
        return $"silo {site.Data.Index}: reset";
    }

    // ================================================================= object hooks

    void IQuestObjectHooks.OnObjectSpawned(TesObject obj) => RestoreOperationsObjectState(obj);

    bool IQuestObjectHooks.OnObjectActivated(Actor actor, TesObject obj)
    {
        // Activations of objects outside silo cells return false at once.
        if (SiteForObject(obj) == null)
            return false;
        // ID card eraser and registrar presses go to the residential logic.
        if (obj.ReferenceFormID is IDCardEraserBase or IDCardRegistrarBase)
            return actor != null && UseResidential(actor, obj);
        // A reactor pipe press is consumed whether or not it repaired anything.
        if (actor != null && TryRepairReactor(actor, obj))
            return true;
        // Remaining objects: a door the site controls is re-posed and reported handled; anything
        // else returns false.
        return BlockControlledDoorPress(obj);
    }

    bool? IQuestObjectHooks.ObjectHasKeyword(TesObject obj, uint objForm, uint keyword)
    {
        // The launch-prep-complete keyword is answered from the object's site, null outside silos.
        if (keyword == LaunchPrepCompleteKeyword)
            return SiteForObject(obj)?.Control.Complete;
        return ScannerHasKeyword(WorldState, obj, objForm, keyword);
    }

    /// <summary>
    /// Null when the gate is neither a residential laser grid nor the reactor security door.
    /// </summary>
    bool? IQuestObjectHooks.GatePassage(Actor actor, TesObject gate) =>
        TryPuzzleAccess(actor, gate, out var allowed) ? allowed : null;

    bool IQuestObjectHooks.OnScriptRMI(AccountSession session, string scriptName, string functionName, uint entityId)
    {
        // Only MSiloLaserGridScript.RequestCollisionUpdate calls are answered, names matched
        // ignoring case; every other call returns false.
        if (!string.Equals(scriptName, "MSiloLaserGridScript", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(functionName, "RequestCollisionUpdate", StringComparison.OrdinalIgnoreCase))
            return false;
        AnswerOperationsGridCollision(session, entityId);
        return true;
    }

    // ================================================================= inventory helpers

    private bool CanUse(Actor player, TesObject target) =>
        player != null && target != null && ResolveSiloLocation(player) != 0 &&
        ResolveSiloLctn(WorldState, target.LocationId) == ResolveSiloLocation(player) &&
        Vector3.DistanceSquared(player.Position, target.Position) <= 300f * 300f;

    /// <summary>
    /// Presence only; quantities come from GetQuantity.
    /// </summary>
    private bool Has(Actor player, uint item) => WorldState.Inventories.ContainerHasItem(player.EntityId, item);

    private void GiveOnce(Actor player, uint item)
    {
        // Adds one only when the player holds none, so repeated grants don't stack.
        if (!Has(player, item))
            WorldState.Inventories.AddItem(player.EntityId, item, 1);
    }

    private void Take(Actor player, uint item)
    {
        if (Has(player, item))
            WorldState.Inventories.RemoveSome(player.EntityId, item, 1u, true);
    }

    private void TakeAll(Actor player, uint item)
    {
        // Quantity is read only when the item is held, and all of it goes in one call.
        var count = Has(player, item) ? WorldState.Inventories.GetQuantity(player.EntityId, item) : 0u;
        if (count > 0)
            WorldState.Inventories.RemoveSome(player.EntityId, item, count, true);
    }

    // ================================================================= residential (ID cards)

    /// <summary>
    /// ID card pickups, the biometric scanner, the card eraser and the card registrar.
    /// Returns true when the activation is handled here.
    /// </summary>
    internal bool UseResidential(Actor player, TesObject target)
    {
        // False for anything but the four residential devices.
        if (target is not { ReferenceFormID: IDCardActivatorBase or IDCardEraserBase or BiometricScannerBase or IDCardRegistrarBase })
            return false;
        // Presses by a player outside a silo, in another silo, or more than 300 units away (CanUse
        // compares squared distance with 90000) are swallowed with nothing done.
        if (SiteForPlayer(player) is not { } site || !CanUse(player, target))
            return true;
        // Using any residential device counts as entering the residential area.
        MarkAreaEntered(site, player, MSiloPersonal.Area.Residential);
        var mission = MSiloPersonal.For(WorldState, player);
        switch (target.ReferenceFormID)
        {
            case IDCardActivatorBase:
                // A card pickup works only for a player holding none of the old, blank, player or
                // authorised cards; the spot then hides and another appears.
                if (!Has(player, OldCard) && !Has(player, BlankCard) && !Has(player, PlayerCard) && !Has(player, AuthorizedCard))
                {
                    GiveOnce(player, OldCard);
                    TakeIDCardSpot(site, target);
                }
                break;
            case BiometricScannerBase:
                // A scan starts only without bio data and without a scan in progress; its deadline
                // is now + 1 + 5 seconds.
                if (!Has(player, BioData) && !site.IsScanning(player.EntityId))
                {
                    site.ScanningUntil[player.EntityId] = DateTime.UtcNow.AddSeconds(ScanSeatDelaySeconds + BiometricScanSeconds);
                    var scanner = target.EntityId;
                    // One second later every client is told to play the scan animation on this
                    // scanner's entity.
                    WorldState.TimerService.CreateTimer(ScanSeatDelaySeconds, _ =>
                        WorldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                        {
                            item.ScriptRMIMsg = new ScriptRMIMsg
                            {
                                m_entityId = scanner,
                                m_functionName = "PlayBiometricScanAnimation",
                                m_scriptName = "MSiloBiometricScannerScript",
                            };
                        })), false, true);
                }
                break;
            case IDCardEraserBase:
                // Without the old card the eraser returns false, reporting the press as not
                // handled; the registrar does the same without the player card.
                if (!Has(player, OldCard))
                    return false;
                TakeAll(player, OldCard);
                GiveOnce(player, BlankCard);
                break;
            case IDCardRegistrarBase:
                if (!Has(player, PlayerCard))
                    return false;
                TakeAll(player, PlayerCard);
                GiveOnce(player, AuthorizedCard);
                // Registering completes the residential event for the whole site: security stops,
                // wave robots are removed and this player's mission completes the area.
                site.ResidentialSecurityActive = false;
                site.ResidentialSecurityDone = true;
                ClearWave(site, MSiloPersonal.Area.Residential, false);
                mission?.CompleteArea(MSiloPersonal.Area.Residential, true);
                // Other players in the site get the registration scene; only the registering
                // player's grids are lowered here.
                foreach (var other in PlayersIn(site).Where(p => !ReferenceEquals(p, player)))
                    MSiloPersonal.For(WorldState, other)?.PlayScene(5400545);
                RefreshResidentialGrids(player);
                break;
        }
        // Every path that handled the device refreshes the player's objectives.
        mission?.Refresh();
        return true;
    }

    private void LoadIDCards(SiloSite site)
    {
        // Loaded once per site; later calls return at once while any spot is shown.
        if (site.IDCardsShown.Count > 0)
            return;
        // A random 12 of the card spot markers, ordered by a random key.
        foreach (var spot in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [IDCardActivatorRefType])
                     .OrderBy(_ => Random.Shared.Next()).Take(IDCardsShownCount))
            site.IDCardsShown.Add(spot);
    }

    /// <summary>A taken card spot hides and another, not yet shown spot takes its place.</summary>
    private void TakeIDCardSpot(SiloSite site, TesObject spot)
    {
        LoadIDCards(site);
        // A spot is keyed by its originalFormID, or its entity id when that is 0.
        var taken = spot.originalFormID != 0 ? spot.originalFormID : spot.EntityId;
        site.IDCardsShown.Remove(taken);
        // A replacement is any marker neither shown nor just taken, so a spot taken earlier can
        // return later. With none left, FirstOrDefault gives 0, nothing is added and the visible
        // count shrinks.
        var replacement = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [IDCardActivatorRefType])
            .Where(other => other != taken && !site.IDCardsShown.Contains(other))
            .OrderBy(_ => Random.Shared.Next())
            .FirstOrDefault();
        if (replacement != 0)
            site.IDCardsShown.Add(replacement);
        SyncIDCards(site);
    }

    private void SyncIDCards(SiloSite site)
    {
        LoadIDCards(site);
        // Only card activators in the silo cell are updated, iterating a snapshot.
        foreach (var obj in WorldState.ObjectManager.SpawnedObjects.Values.Where(obj => obj.LocationId == site.Data.Cell).ToList())
            if (obj.ReferenceFormID == IDCardActivatorBase)
                ApplyIDCardSpot(site, obj);
    }

    private static void ApplyIDCardSpot(SiloSite site, TesObject obj)
    {
        var reference = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        var shown = site.IDCardsShown.Contains(reference);
        // Shown spots can be activated, hidden ones can't.
        obj.CanActivate = shown;
        // The reference core is written when it was just created or when Disabled contradicts the
        // wanted visibility (Disabled equal to shown); otherwise nothing changes.
        if (EnsureRefCore(obj) || obj.Disabled == shown)
        {
            obj.Disabled = !shown;
            obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(value =>
            {
                value.Disabled = !shown;
                value.DisableFade = false;
            }, false, false);
        }
    }

    /// <summary>Gives the object a reference core component if it has none; true when one was added.</summary>
    private static bool EnsureRefCore(TesObject obj)
    {
        // Objects that already have the component are left untouched and report false.
        if (obj.GetComponent<TESObjectREFRCoreSnapshotComponent>() != null)
            return false;
        // The new component gets base form, scale and count 1 before the caller sets its disabled
        // state.
        obj.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(value =>
        {
            value.BaseObjectID = obj.ReferenceFormID;
            value.Scale = obj.Scale;
            value.Count = 1;
        }, false, false);
        return true;
    }

    /// <summary>Finished biometric scans hand out the bio data.</summary>
    private void TickResidential(SiloSite site, float seconds)
    {
        // Iterates a copy so finished scans can be removed from the dictionary.
        foreach (var (scanningPlayer, until) in site.ScanningUntil.ToList())
        {
            if (DateTime.UtcNow < until)
                continue;
            site.ScanningUntil.Remove(scanningPlayer);
            // A player no longer found is dropped without a reward.
            if (WorldState.ActorManager.GetActor(scanningPlayer) is { } scanned)
            {
                GiveOnce(scanned, BioData);
                MSiloPersonal.For(WorldState, scanned)?.Refresh();
            }
        }
    }

    /// <summary>Lowers the residential laser grids on the player's client and drops their collision.</summary>
    private void RefreshResidentialGrids(Actor player)
    {
        // Players outside a silo or without a session get nothing.
        if (SiteForPlayer(player) is not { } site || player.Session == null)
            return;
        foreach (var grid in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ResidentialLaserGridRefType]))
        {
            // The grid entity is the object in the player's location with this marker as its
            // reference, or the marker id itself when none is loaded.
            var entity = WorldState.ObjectManager.GetByOriginalFormId(grid, player.LocationId)?.EntityId ?? grid;
            // Only this player's client gets the animation and the collision change; other clients
            // keep their grids as they were.
            WorldState.QueueService.Queue(player.Session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
            {
                item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_scriptName = "LaserGridScript",
                    m_functionName = "UpdateClientAnimationStateValue",
                    m_entityId = entity,
                    paramValues = [new Tuple<byte, object>(5, true), new Tuple<byte, object>(5, true)],
                };
            }));
            WorldState.QueueService.Queue(player.Session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
            {
                item.DisableCollision = true;
                item.EntityID = entity;
            }));
        }
    }

    /// <summary>Passage through the residential laser grids and the reactor security door.</summary>
    internal bool TryPuzzleAccess(Actor player, TesObject grid, out bool allowed)
    {
        allowed = false;
        // Gates outside the player's silo return false, and GatePassage then answers null.
        if (SiteForPlayer(player) is not { } site || grid == null || ResolveSiloLctn(WorldState, grid.LocationId) != site.Data.Interior)
            return false;
        var reference = grid.originalFormID != 0 ? grid.originalFormID : grid.EntityId;
        // Residential grids pass only holders of the authorised card, decided per player.
        if (WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ResidentialLaserGridRefType]).Contains(reference))
        {
            allowed = Has(player, AuthorizedCard);
            return true;
        }
        // The reactor security door passes everyone once the reactor is complete or overridden.
        if (WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ReactorSecurityDoorRefType]).Contains(reference))
        {
            allowed = site.Reactor.Complete || site.Reactor.Override;
            return true;
        }
        return false;
    }

    internal void OnTerminalOpened(Actor player, TesObject terminal)
    {
        // Nothing happens for a player outside a silo or without a mission.
        if (SiteForPlayer(player) is not { } site || terminal == null || MSiloPersonal.For(WorldState, player) is not { } personal)
            return;
        // Opening a terminal that belongs to an area counts as entering it.
        if (AreaForTerminal(terminal.ReferenceFormID) is { } area)
            MarkAreaEntered(site, player, area);
        switch (terminal.ReferenceFormID)
        {
            case RegistrationTerminalBase:
                personal.Advance(110);
                // Opening the registration terminal without the card starts the residential
                // security waves, unless the residential event is already done.
                if (!site.ResidentialSecurityDone && !Has(player, AuthorizedCard))
                    site.ResidentialSecurityActive = true;
                break;
            case FabricationTerminalBase:
                personal.Advance(120);
                break;
            // Reading the storage mainframe loads the panels, records the read and advances the
            // mission to stage 419.
            case StorageMainframeTerminalBase:
                EnsureStorage(site);
                site.StorageReadMainframe = true;
                personal.Advance(419);
                break;
        }
        personal.Refresh();
    }

    /// <summary>Menu choices of the silo terminals.</summary>
    internal void UsePuzzleTerminal(Actor player, TesObject terminal, uint menu, uint baseForm)
    {
        if (SiteForPlayer(player) is not { } site)
            return;
        // The storage door control skips the 300-unit check; every other terminal must be in the
        // player's silo and within range.
        if (baseForm != StorageDoorControlBase && !CanUse(player, terminal))
            return;
        if (AreaForTerminal(baseForm) is { } area)
            MarkAreaEntered(site, player, area);
        switch (baseForm)
        {
            case FabricationTerminalBase when menu == 1:
                // Fabrication needs both the blank card and the bio data; both are taken and the
                // player card given.
                if (!Has(player, BlankCard) || !Has(player, BioData))
                    return;
                TakeAll(player, BlankCard);
                TakeAll(player, BioData);
                GiveOnce(player, PlayerCard);
                Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: player {player.EntityId:X8} fabricated a biometric ID (blank card {(Has(player, BlankCard) ? "STILL HELD" : "taken")}, data {(Has(player, BioData) ? "STILL HELD" : "taken")})");
                break;
            case ReactorControlTerminalBase:
                if (menu == 1)
                {
                    // Menu 1 shuts the reactor down; Start refuses when already complete, already
                    // counting or without parts, and then nothing is announced.
                    if (Reactor(site).Start(ReactorRepairSeconds))
                    {
                        Announce(site, 5400549);
                        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: reactor shut down for repairs by {player.EntityId:X8}");
                    }
                }
                else if (menu == 2 && site.Reactor.Remaining > 0)
                {
                    // Menu 2 restarts early while the countdown runs: complete only if every part
                    // was repaired, otherwise the progress is lost.
                    Announce(site, 5400552);
                    FinishReactorRepair(site);
                }
                break;
            case ReactorOverrideConfirmBase when menu == 1:
                // The override opens the security door and silences the reactor klaxons without
                // completing the repair; it is refused once either state holds.
                if (!site.Reactor.Override && !site.Reactor.Complete)
                {
                    site.Reactor.Override = true;
                    OnReactorLockdownEnded(site);
                    Announce(site, 5400556);
                }
                break;
            // The boot succeeds for this player only once every core is replaced.
            case StorageMainframeTerminalBase when menu == 2:
                if (site.StorageAllReplaced)
                    player.SetActorValue(StorageSuccessfulBootValue, 1f);
                break;
            // The door control opens the storage door once every core is replaced and the door is
            // still shut.
            case StorageDoorControlBase when menu == 1 && site.StorageAllReplaced && !site.StorageDoorOpen:
                OpenStorageDoor(site);
                break;
            case LaunchControlTerminalBase when menu == 1:
                StartLaunchPrep(site, player);
                break;
            // The fabricator nearest this terminal picks the slot, and the menu must map to it.
            // MenuToChief maps menu 2 to slot 0, 1 to slot 1 and 3–5 to slots 2–4, so the terminal
            // for slot 0 accepts menu 2 only.
            case RobotFabricatorTerminalBase
                when RobotSlotForTerminal(site, terminal.Position) is { } slot && MenuToChief(menu) == slot:
                RespawnChief(site, slot);
                break;
        }
        // Reactor terminals always push the reactor state, even when the menu changed nothing.
        if (baseForm is ReactorControlTerminalBase or ReactorOverrideConfirmBase)
            SyncReactor(site);
        // Every menu choice refreshes the site's missions and terminal tokens.
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
    }

    /// <summary>
    /// Terminal base form to area; several bases appear only as numbers.
    /// </summary>
    private static MSiloPersonal.Area? AreaForTerminal(uint terminalBase) => terminalBase switch
    {
        FabricationTerminalBase or RegistrationTerminalBase => MSiloPersonal.Area.Residential,
        ReactorControlTerminalBase or 4057044 or ReactorOverrideConfirmBase => MSiloPersonal.Area.Reactor,
        5353346 or 5442545 => MSiloPersonal.Area.Operations,
        StorageMainframeTerminalBase or StorageDoorControlBase => MSiloPersonal.Area.Storage,
        RobotFabricatorTerminalBase or LaunchControlTerminalBase or 5442512 => MSiloPersonal.Area.Control,
        _ => null,
    };

    /// <summary>Robot fabricator menu entry to crew slot.</summary>
    private static int MenuToChief(uint menu) => menu switch
    {
        2 => 0,
        1 => 1,
        3 => 2,
        4 => 3,
        5 => 4,
        _ => -1,
    };

    // ================================================================= reactor

    private ReactorRepair Reactor(SiloSite site)
    {
        // Parts load lazily from the interior's reactor part markers on first use; with none
        // there, Start always refuses.
        if (site.Reactor.Parts.Count == 0)
            foreach (var part in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ReactorPartRefType]))
                site.Reactor.Parts.Add(part);
        return site.Reactor;
    }

    private void TickReactor(SiloSite site, float seconds)
    {
        var repair = site.Reactor;
        // Only a running countdown is ticked.
        if (repair.Remaining <= 0)
            return;
        // Tick calls Restart itself when time runs out, so the reactor is already complete or
        // reset by the code that follows.
        var expired = repair.Tick(seconds);
        // The one-minute warning plays once, on the first pass with 60 seconds or less left; with
        // 183 seconds it comes about 123 seconds in.
        if (!expired && !repair.WarnedOneMinute && repair.Remaining <= 60)
        {
            repair.WarnedOneMinute = true;
            Announce(site, 5400550);
        }
        // On expiry the timeout scene plays, then the success or failure outcome.
        if (expired)
        {
            Announce(site, 5400551);
            ReactorRestarted(site);
            SyncReactor(site);
        }
        // Missions refresh every pass while the countdown runs.
        RefreshMissions(site);
    }

    private void FinishReactorRepair(SiloSite site)
    {
        // Restart zeroes Remaining and decides Complete from the repaired set before the outcome
        // is announced.
        site.Reactor.Restart();
        ReactorRestarted(site);
    }

    private void ReactorRestarted(SiloSite site)
    {
        // Success stops the reactor klaxons, shows the repaired world and plays both success
        // scenes.
        if (site.Reactor.Complete)
        {
            OnReactorLockdownEnded(site);
            Announce(site, 5400554);
            Announce(site, 5400555);
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: reactor repaired");
            return;
        }
        // Failure: the repaired set has been cleared and another shutdown is needed.
        Announce(site, 5400553);
    }

    /// <summary>A press on a reactor pipe; returns true when the object is a reactor pipe.</summary>
    internal bool TryRepairReactor(Actor player, TesObject part)
    {
        // These four base forms identify reactor pipes; anything else returns false.
        if (part is not { ReferenceFormID: 5231011 or 5231029 or 5231033 or 5231041 })
            return false;
        // Pipes of another silo, or presses by a player outside a silo, are consumed without
        // effect.
        if (SiteForPlayer(player) is not { } site || !ReferenceEquals(SiteForObject(part), site))
            return true;
        MarkAreaEntered(site, player, MSiloPersonal.Area.Reactor);
        var repair = Reactor(site);
        var reference = part.originalFormID != 0 ? part.originalFormID : part.EntityId;
        // Objects with a pipe base but no part marker are ignored.
        if (!repair.Parts.Contains(reference))
            return true;
        // Repair fails when no countdown runs, the reactor is complete or the pipe is already
        // fixed; the part's visual is still reapplied.
        if (!repair.Repair(reference))
        {
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: reactor pipe {reference.ToHex()} press by {player.EntityId:X8} ignored ({(repair.Complete ? "reactor already repaired" : repair.Remaining <= 0 ? "reactors not shut down" : "pipe already fixed")})");
            ApplyReactorPartState(site, part, reference, true);
            return true;
        }
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: reactor pipe {reference.ToHex()} repaired by {player.EntityId:X8} ({repair.Repaired.Count}/{repair.Parts.Count})");
        ApplyReactorPartState(site, part, reference, true);
        SyncReactor(site);
        RefreshMissions(site);
        return true;
    }

    /// <summary>Synced state of a reactor part: 1 intact, 4 broken; optionally animated on the clients.</summary>
    private void ApplyReactorPartState(SiloSite site, TesObject part, uint reference, bool animate = false)
    {
        var repair = site.Reactor;
        // Intact when this part was repaired or the whole reactor is complete.
        var intact = repair.Repaired.Contains(reference) || repair.Complete;
        const uint destroyedState = 4, intactState = 1;
        var visual = intact ? intactState : destroyedState;
        var states = part.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
        // Compared before the state is overwritten; it decides whether clients are told to
        // animate.
        var changed = states is not { Count: 1 } || states[0] != visual;
        if (!part.HasComponent<ScriptObjectSnapshotComponent>())
            part.EnableComponent<ScriptObjectSnapshotComponent>();
        part.UpdateComponent<ScriptObjectSnapshotComponent>(c =>
            {
                c.CurrentSyncedStates = [visual];
                c.CurrentSyncedStatesCount = 1;
            },
            false, false);
        // Only broken parts during a running countdown can be pressed.
        part.CanActivate = !intact && repair.Remaining > 0;
        // No client message without animate or when the state was already right.
        if (!animate || !changed)
            return;
        var entity = part.EntityId;
        // Sent to every client: the closed animation for an intact part, the open one for a broken
        // part.
        WorldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = entity,
                m_functionName = "OnSyncVariableNetworkChanged",
                m_scriptName = "Default2StateActivator",
                paramValues = [new Tuple<byte, object>(2, intact ? "SetClosedAnim" : "SetOpenAnim")],
            };
        }));
    }

    /// <summary>Brings every spawned reactor part and security door of a site, and the players' reactor values, up to date.</summary>
    private void SyncReactor(SiloSite site)
    {
        var repair = Reactor(site);
        var securityMarkers = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ReactorSecurityDoorRefType]);
        // Only spawned objects in the silo cell are touched; parts animate on change, and security
        // doors open once the reactor is complete or overridden.
        foreach (var obj in WorldState.ObjectManager.SpawnedObjects.Values.Where(obj => obj.LocationId == site.Data.Cell))
        {
            var reference = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
            if (repair.Parts.Contains(reference))
                ApplyReactorPartState(site, obj, reference, true);
            if (securityMarkers.Contains(reference))
                ApplyTwoState(obj, repair.Complete || repair.Override, true);
        }
        // Reactor actor values are written on every player in the site.
        foreach (var player in PlayersIn(site))
        {
            player.SetActorValue(ReactorStatusAv, repair.Status);
            player.SetActorValue(ReactorSecurityStatusAv, repair.Override ? 1f : 0f);
            player.SetActorValue(ReactorRepairPercentAv, repair.Percent);
        }
        WorldState.TerminalNetManager.RefreshTokenData();
    }

    internal void RestoreReactorPart(TesObject part)
    {
        if (SiteForObject(part) is not { } site)
            return;
        var reference = part.originalFormID != 0 ? part.originalFormID : part.EntityId;
        // Objects that aren't reactor parts are ignored; the state is applied without animation.
        if (!Reactor(site).Parts.Contains(reference))
            return;
        ApplyReactorPartState(site, part, reference, false);
    }

    // ================================================================= operations mainframe

    /// <summary>
    /// Linear ramp from full security at level 1000 to none at 400: after n of total panels are
    /// destroyed, (1000·(total − n) / total − 400) / 600, clamped to 0..1.
    /// </summary>
    internal static float SecurityFraction(int destroyed, int total)
    {
        // No panels known means full security.
        if (total <= 0)
            return 1f;
        // destroyed is capped at total. Example with 10 panels: 2 destroyed give (800 − 400) / 600
        // ≈ 0.67, 4 give ≈ 0.33, 6 or more give 0.
        return Math.Clamp((SecurityLevelMax * (total - Math.Min(destroyed, total)) / total - SecurityLevelMin) / (SecurityLevelMax - SecurityLevelMin), 0f, 1f);
    }

    private void OnDestructibleDestroyed(TesObject obj, uint destroyer)
    {
        // Only operations panels matter here.
        if (obj is not { ReferenceFormID: OperationsPanelBase })
            return;
        var site = SiteForObject(obj);
        // Only a non-AI destroyer counts as entering operations; the site may be null, which both
        // calls accept.
        if (WorldState.ActorManager.GetActor(destroyer) is { IsAI: false } destroyerPlayer)
            MarkAreaEntered(site, destroyerPlayer, MSiloPersonal.Area.Operations);
        RecordOperationsPanel(site, obj);
    }

    public bool TryDestroyOperationsPanel(Actor actor, TesObject panel)
    {
        // False for anything that isn't an operations panel in a silo.
        if (panel is not { ReferenceFormID: OperationsPanelBase } || SiteForObject(panel) is not { } site)
            return false;
        if (actor != null)
            MarkAreaEntered(site, actor, MSiloPersonal.Area.Operations);
        // Damage of float.MaxValue destroys the panel in one hit; the destroyer id is 0 when no
        // actor is given.
        WorldState.ObjectManager.DamageDestructible(actor?.EntityId ?? 0, panel, float.MaxValue, true);
        // RecordOperationsPanel counts each panel once through OperationsDestroyed, so reaching it
        // again for this panel changes nothing.
        RecordOperationsPanel(site, panel);
        panel.CanActivate = false;
        return true;
    }

    private void RecordOperationsPanel(SiloSite site, TesObject panel)
    {
        // Nothing is counted outside a silo or once operations is complete.
        if (site == null || site.OperationsComplete)
            return;
        // The panel total is read lazily from the markers on the first destroyed panel.
        if (site.OperationsPanelCount == 0)
            site.OperationsPanelCount = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [OperationsPanelRefType]).Count;
        var reference = panel.originalFormID != 0 ? panel.originalFormID : panel.EntityId;
        if (!site.OperationsDestroyed.Add(reference))
            return; // already counted
        // Any destroyed panel starts the operations event, which also lets WaveActive spawn its
        // waves.
        site.OperationsStarted = true;
        var security = site.OperationsSecurityFraction;
        // Announcement step by remaining security: none above 0.75, then 1, 2 and 3 at or below
        // 0.75, 0.5 and 0.25. With 10 panels: 2 destroyed ≈ 0.67 → step 1, 3 destroyed = 0.5 →
        // step 2, 5 destroyed ≈ 0.17 → step 3.
        var step = security <= 0.25f ? 3 : security <= 0.5f ? 2 : security <= 0.75f ? 1 : 0;
        // Skipped steps are all announced in order, so no scene is missed when several panels fall
        // between calls.
        while (site.OperationsAnnouncedStep < step)
        {
            site.OperationsAnnouncedStep++;
            Announce(site, site.OperationsAnnouncedStep switch
            {
                1 => 5400561,
                2 => 5400562,
                _ => 5400563,
            });
        }
        // Every grid whose security level is reached opens.
        foreach (var grid in WorldState.ObjectManager.ObjectsOfBaseTypeInLocation(site.Data.Cell, OperationsLaserGridBase))
            if (security <= GridMinSecurityLevel(grid.Value))
                UpdateOperationsGrid(site, grid.Value, true);
        // Zero security completes operations; grids without the property (read as 0) have just
        // opened.
        if (security <= 0)
        {
            site.OperationsComplete = true;
            Announce(site, 5400564);
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: operations mainframe destroyed ({site.OperationsDestroyed.Count}/{site.OperationsPanelCount} panels)");
        }
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
    }

    /// <summary>The grid's MSilo_Operations_MinSecurityLevel script property (0 if absent).</summary>
    private float GridMinSecurityLevel(TesObject grid)
    {
        // The property is read from the placed reference's script data.
        var reference = grid.originalFormID != 0 ? grid.originalFormID : grid.EntityId;
        var placed = WorldState.DataService.Get<REFR>(reference);
        var script = placed?.Virtualmachineadapter?.Scripts?.FirstOrDefault(s => s.Scriptname == "MSiloLaserGridScript");
        // A missing script, property or float gives 0, so such a grid opens only at zero security.
        return script?.Properties?.FirstOrDefault(p => p.Propertyname == "MSilo_Operations_MinSecurityLevel")?.Data?.FloatData ?? 0f;
    }

    private void UpdateOperationsGrid(SiloSite site, TesObject grid, bool open)
    {
        // Unchanged grids send nothing.
        if (!SetOperationsGridOpen(grid, open))
            return;
        // Each player in the site gets the collision change for this grid.
        foreach (var player in PlayersIn(site))
            SendOperationsGridCollision(player.Session, grid.EntityId, open);
    }

    /// <summary>Opens (disables) or closes a laser grid; false when it already was in that state.</summary>
    private static bool SetOperationsGridOpen(TesObject grid, bool open)
    {
        // Open means disabled: an open grid is hidden and can't be activated.
        if (grid.Disabled == open)
            return false;
        grid.Disabled = open;
        grid.CanActivate = !open;
        grid.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = open;
            item.DisableFade = false;
        }, false, false);
        return true;
    }

    private void SendOperationsGridCollision(AccountSession session, uint entity, bool open)
    {
        // Queued for the given session only.
        WorldState.QueueService.Queue(session, MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
        {
            item.DisableCollision = open;
            item.EntityID = entity;
        }));
    }

    /// <summary>Answers a client's RequestCollisionUpdate for an operations laser grid.</summary>
    internal void AnswerOperationsGridCollision(AccountSession session, uint gridEntityId)
    {
        var obj = WorldState.ObjectManager.TryGet(gridEntityId);
        // Requests without a session, outside a silo or for another object are ignored.
        if (session == null || SiteForObject(obj) is not { } site || obj.ReferenceFormID != OperationsLaserGridBase)
            return;
        // Open when operations is complete or security is at or below the grid's level; the object
        // is set to match before the answer goes out.
        var open = site.OperationsComplete || site.OperationsSecurityFraction <= GridMinSecurityLevel(obj);
        SetOperationsGridOpen(obj, open);
        SendOperationsGridCollision(session, gridEntityId, open);
    }

    /// <summary>An object of a silo that appears takes the site's current state.</summary>
    public void RestoreOperationsObjectState(TesObject obj)
    {
        // Objects outside silo cells keep their spawned state.
        var site = SiteForObject(obj);
        if (site == null)
            return;
        var reference = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        // Checked in order, only the first match applied: site-controlled doors (posed without
        // animation), reactor parts, destroyed operations panels, operations grids, storage
        // panels, then ID card spots.
        if (ControlledDoorOpen(site, reference) is { } doorOpen)
            ApplyTwoState(obj, doorOpen, false);
        else if (Reactor(site).Parts.Contains(reference))
            ApplyReactorPartState(site, obj, reference);
        else if (obj.ReferenceFormID == OperationsPanelBase && site.OperationsDestroyed.Contains(reference))
        {
            WorldState.ObjectManager.DamageDestructible(0, obj, float.MaxValue, true);
            obj.CanActivate = false;
        }
        else if (obj.ReferenceFormID == OperationsLaserGridBase)
            SetOperationsGridOpen(obj, site.OperationsComplete || site.OperationsSecurityFraction <= GridMinSecurityLevel(obj));
        else if (obj.ReferenceFormID is StorageConsolePanelBase or StorageReplacementPanelBase)
        {
            LoadStorage(site);
            RestoreStorageObject(site, obj);
        }
        else if (obj.ReferenceFormID == IDCardActivatorBase)
        {
            LoadIDCards(site);
            ApplyIDCardSpot(site, obj);
        }
    }

    public float GetOperationsSecurityPercent(uint siloInteriorLctn)
    {
        // SiteState creates the site if needed; an interior unknown to MSiloPersonal reads 100.
        var site = SiteState(siloInteriorLctn);
        return MathF.Round((site?.OperationsSecurityFraction ?? 1f) * 100);
    }

    // ================================================================= storage mainframe

    private void EnsureStorage(SiloSite site)
    {
        // Sync only when this call did the loading, so later calls do nothing.
        if (LoadStorage(site))
            SyncStorage(site);
    }

    /// <summary>All console panels start damaged; a random set of replacement panels is stocked.</summary>
    private bool LoadStorage(SiloSite site)
    {
        // Loaded once per site; a site whose interior has no console panel markers returns false
        // and tries again on the next call.
        if (site.StoragePanels.Count > 0)
            return false;
        foreach (var panel in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [StorageMainframePanelRefType]))
            site.StoragePanels[panel] = PanelDamaged;
        // A random 35 of the spare panel markers start stocked; the list is materialised before
        // the random ordering.
        foreach (var spare in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [StorageReplacementPanelRefType]).ToList().OrderBy(_ => Random.Shared.Next()).Take(ReplacementPanelsToEnable))
            site.StorageSparesEnabled.Add(spare);
        return site.StoragePanels.Count > 0;
    }

    /// <summary>
    /// Damaged console panel → damaged core; replacement panel → intact core; empty panel takes
    /// an intact core. Returns true for the storage panels themselves.
    /// </summary>
    internal bool UseStoragePanel(Actor player, TesObject panel)
    {
        // False for anything but the two storage panel bases.
        if (panel is not { ReferenceFormID: StorageConsolePanelBase or StorageReplacementPanelBase })
            return false;
        // As with residential devices, out-of-silo or out-of-range presses are swallowed.
        if (SiteForPlayer(player) is not { } site || !CanUse(player, panel))
            return true;
        MarkAreaEntered(site, player, MSiloPersonal.Area.Storage);
        EnsureStorage(site);
        var reference = panel.originalFormID != 0 ? panel.originalFormID : panel.EntityId;
        if (panel.ReferenceFormID == StorageReplacementPanelBase)
        {
            // Each stocked spare gives one intact core: Remove succeeds only on its first press,
            // and SyncStorage then hides it.
            if (site.StorageSparesEnabled.Remove(reference))
                WorldState.Inventories.AddItem(player.EntityId, StorageCoreIntact, 1);
        }
        else if (site.StoragePanels.TryGetValue(reference, out var state))
        {
            // Pulling a damaged core leaves the console empty and hands out a damaged core.
            if (state == PanelDamaged)
            {
                site.StoragePanels[reference] = PanelEmpty;
                WorldState.Inventories.AddItem(player.EntityId, StorageCoreDamaged, 1);
            }
            else if (state == PanelEmpty && Has(player, StorageCoreIntact))
            {
                // An empty console takes one intact core; pressing a replaced console does
                // nothing.
                Take(player, StorageCoreIntact);
                site.StoragePanels[reference] = PanelReplaced;
                // The all-replaced scene plays on the press that makes StorageAllReplaced true.
                if (site.StorageAllReplaced)
                {
                    Announce(site, 5400568);
                    Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: all {site.StorageCoresMax} mainframe cores replaced");
                }
            }
        }
        // Every handled press re-syncs the storage objects and terminals, even when nothing
        // changed.
        SyncStorage(site);
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
        return true;
    }

    /// <summary>Once all cores are replaced, a storage door a client reports open opens the door for everyone.</summary>
    private void TickStorageDoor(SiloSite site)
    {
        // Checked only while the door is shut and every core is replaced.
        if (site.StorageDoorOpen || !site.StorageAllReplaced)
            return;
        // A loaded door whose synced state is exactly 4, the open value ApplyTwoState writes,
        // opens the door for the whole site.
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [StorageDoorRefType]))
            if (WorldState.ObjectManager.TryGet(marker)?.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates is { Count: 1 } states && states[0] == 4)
            {
                OpenStorageDoor(site);
                return;
            }
    }

    private void OpenStorageDoor(SiloSite site)
    {
        // The flag is set before the doors are posed so ControlledDoorOpen agrees when a door
        // loads later.
        site.StorageDoorOpen = true;
        var doors = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [StorageDoorRefType]);
        // Door objects are matched by reference among the spawned objects in the silo cell and
        // animate open on every client.
        foreach (var obj in WorldState.ObjectManager.SpawnedObjects.Values.Where(obj => obj.LocationId == site.Data.Cell).ToList())
            if (doors.Contains(obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId))
                ApplyTwoState(obj, true, true);
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: storage security door opened");
        RefreshMissions(site);
    }

    /// <summary>Brings every spawned storage panel and storage door of a site up to date.</summary>
    private void SyncStorage(SiloSite site)
    {
        // LoadStorage makes sure panel states exist before they are applied.
        LoadStorage(site);
        var doors = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [StorageDoorRefType]);
        // Console and spare panels take their stored state; storage doors are posed open or
        // closed, animating on change.
        foreach (var obj in WorldState.ObjectManager.SpawnedObjects.Values.Where(obj => obj.LocationId == site.Data.Cell).ToList())
            if (obj.ReferenceFormID is StorageConsolePanelBase or StorageReplacementPanelBase)
                RestoreStorageObject(site, obj);
            else if (doors.Contains(obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId))
                ApplyTwoState(obj, site.StorageDoorOpen, true);
    }

    private static void RestoreStorageObject(SiloSite site, TesObject obj)
    {
        var reference = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        if (obj.ReferenceFormID == StorageConsolePanelBase)
        {
            // Consoles missing from the dictionary read as damaged.
            var state = site.StoragePanels.TryGetValue(reference, out var stored) ? stored : PanelDamaged;
            if (!obj.HasComponent<ScriptObjectSnapshotComponent>())
                obj.EnableComponent<ScriptObjectSnapshotComponent>();
            obj.UpdateComponent<ScriptObjectSnapshotComponent>(value =>
            {
                value.CurrentSyncedStates = [(uint)state];
                value.CurrentSyncedStatesCount = 1;
            }, false, false);
            // Replaced consoles can no longer be activated.
            obj.CanActivate = state != PanelReplaced;
            return;
        }
        // Spares are touched only once the storage panels are loaded; before that they keep their
        // spawned state.
        if (site.StoragePanels.Count > 0)
        {
            var stocked = site.StorageSparesEnabled.Contains(reference);
            obj.CanActivate = stocked;
            // Same rule as ID card spots: the core is rewritten only when just created or when
            // visibility is wrong.
            if (EnsureRefCore(obj) || obj.Disabled == stocked)
            {
                obj.Disabled = !stocked;
                obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(value =>
                {
                    value.Disabled = !stocked;
                    value.DisableFade = false;
                }, false, false);
            }
        }
    }

    // ================================================================= launch prep (robot crew)

    private void StartLaunchPrep(SiloSite site, Actor player)
    {
        var crew = site.Control;
        // Launch prep starts once: refused while running, when complete, during lockdown or while
        // launching.
        if (crew.Active || crew.Complete || site.LockdownStart != null || site.Launching)
            return;
        crew.Active = true;
        crew.StartedAt = DateTime.UtcNow;
        // The starting player counts as entering the control area.
        MarkAreaEntered(site, player, MSiloPersonal.Area.Control);
        SetLighting(site, Lighting.Normal);
        SetKlaxons(site, ControlKlaxonsRefType, true);
        foreach (var other in PlayersIn(site))
            SyncSiloMusic(site, other, true);
        // Phase 0 comes online at once, so slot 0 spawns a moment later.
        UnlockNextPhase(site, player.LocationId);
        Announce(site, 5400571);
        Announce(site, 3694223);
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: launch prep initiated by {player.EntityId:X8}");
    }

    /// <summary>Unlocks the next phase's chiefs and spawns them, staggered.</summary>
    private void UnlockNextPhase(SiloSite site, uint locationId)
    {
        var crew = site.Control;
        // Nothing after the last of the three phases.
        if (crew.PhasesUnlocked >= PhaseChiefs.Length)
            return;
        // The phase counter moves before any timer fires, so TickControl's threshold loop doesn't
        // unlock the same phase twice.
        var phase = crew.PhasesUnlocked++;
        var chiefs = PhaseChiefs[phase];
        for (var i = 0; i < chiefs.Length; i++)
        {
            var slot = chiefs[i];
            crew.Unlocked[slot] = true;
            // Chiefs of a phase are staggered: the first after 0.1 seconds, the second after 2.
            WorldState.TimerService.CreateTimer(Math.Max(0.1, i * ChiefStaggerSeconds), _ =>
            {
                // A timer that fires after launch prep stopped, or for a slot that already has a
                // living robot, does nothing.
                if (!crew.Active || crew.Robots[slot] is { IsDead: false })
                    return;
                SpawnChief(site, slot, locationId);
                Announce(site, ChiefActivatedScenes[slot]);
                RefreshMissions(site);
                WorldState.TerminalNetManager.RefreshTokenData();
            }, false, true);
        }
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: launch prep phase {phase + 1} — chief(s) {string.Join(",", chiefs)} coming online");
    }

    private void SpawnChief(SiloSite site, int slot, uint locationId)
    {
        var crew = site.Control;
        // Spawn point from the slot's spawn marker, else the first player's position; with
        // neither, nothing spawns and the slot stays empty.
        var position = MarkerPosition(site, ControlRobots[slot].Spawn) ?? PlayersIn(site).FirstOrDefault()?.Position;
        if (position is not { } spawnAt)
            return;
        // Spawn time, arrival and death announcement are reset for the new robot.
        crew.Robots[slot] = SpawnRobot(ControlRobots[slot].Npc, spawnAt, locationId);
        crew.SpawnedAt[slot] = DateTime.UtcNow;
        crew.Arrived[slot] = false;
        crew.DeathAnnounced[slot] = false;
        // SpawnRobot returns null on failure; only a built robot is sent to its station.
        if (crew.Robots[slot] is { } robot)
            SendChiefToStation(site, slot, robot);
    }

    /// <summary>Links the chief to its station, gives it the patrol package and walks it there if the package doesn't resolve.</summary>
    private void SendChiefToStation(SiloSite site, int slot, Actor robot)
    {
        // Robots without AI stay where they spawned.
        if (robot.AI is not { } ai)
            return;
        // The station marker becomes linked reference 0 when one exists.
        var station = WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [ControlRobots[slot].Station]).FirstOrDefault();
        if (station != 0)
            robot.RuntimeLinkedRefs[0] = station;
        // The patrol package is set as both the alias and the spawn package.
        robot.QuestAliasPackages = [ChiefPatrolPackage];
        robot.SpawnPackages = [ChiefPatrolPackage];
        // Chiefs are set not to roam, flee or fight.
        ai.SetCanRoam(false);
        ai.SetAggression(false);
        ai.SetAggressionLevel(AIDT_Aggression.Unaggressive);
        ai.SetCanFlee(false);
        // If the packages don't resolve, the chief is walked straight to the station marker.
        if (!ai.ReevaluatePackages(robot.SpawnPackages) && MarkerPosition(site, ControlRobots[slot].Station) is { } target)
        {
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: chief {slot} patrol package didn't resolve — walking to the station");
            ai.WalkTo(target);
        }
    }

    private bool ChiefAtStation(SiloSite site, int slot, Actor robot, Vector3 station) =>
        InsideAnyTrigger(site, robot, ControlRobots[slot].StationTrigger) || Vector3.Distance(robot.Position, station) <= ArrivalRadius;

    private void RespawnChief(SiloSite site, int slot)
    {
        var crew = site.Control;
        // Slot -1, or any status other than 1 (robot missing or dead while prep runs), is refused.
        if (slot < 0 || crew.FabricatorStatus(slot) != 1)
            return; // only a destroyed robot can be rebuilt
        // The fabricator reads busy for 3 seconds.
        crew.BusyUntil[slot] = DateTime.UtcNow.AddSeconds(FabricatorBusySeconds);
        // Location captured now: the first player's location, else the silo cell.
        var location = PlayersIn(site).FirstOrDefault()?.LocationId ?? site.Data.Cell;
        WorldState.TimerService.CreateTimer(FabricatorBusySeconds, _ =>
        {
            if (!crew.Active)
                return; // the silo restarted while this one was building
            SpawnChief(site, slot, location);
            Announce(site, ChiefActivatedScenes[slot]);
            RefreshMissions(site);
            WorldState.TerminalNetManager.RefreshTokenData();
        }, false, true);
    }

    /// <summary>
    /// Once a second: tracks the crew, accrues launch prep points while the first chief is on
    /// station, unlocks further phases, announces progress and completes the prep.
    /// </summary>
    private void TickControl(SiloSite site, float seconds)
    {
        var crew = site.Control;
        if (!crew.Active)
            return;

        // Per-pass counts: alive counts only arrived chiefs, leadArrived tracks slot 0.
        var alive = 0;
        var oneDied = false;
        var leadArrived = false;
        for (var i = 0; i < ControlRobots.Length; i++)
        {
            var robot = crew.Robots[i];
            // A null slot is empty rather than dead: only a robot that exists and is dead gets its
            // destroyed scene, once.
            if (robot == null || robot.IsDead)
            {
                if (!crew.DeathAnnounced[i] && robot != null)
                {
                    crew.DeathAnnounced[i] = true;
                    oneDied = true;
                    Announce(site, ChiefDestroyedScenes[i]);
                }
                continue;
            }
            // Without a station marker the chief adds nothing to the points.
            if (MarkerPosition(site, ControlRobots[i].Station) is not { } station)
                continue;
            var onStation = ChiefAtStation(site, i, robot, station);
            if (onStation)
            {
                // Chiefs hold their station once they arrive.
                if (robot.AI is { FixedPosition: false } npcAi)
                {
                    npcAi.Walker?.StopWalking();
                    npcAi.SetFixedPosition(true);
                }
            }
            // Arrival is sticky: once on station, or 45 seconds after spawning, the chief keeps
            // counting while alive until SpawnChief replaces it.
            crew.Arrived[i] = crew.Arrived[i] || onStation || (DateTime.UtcNow - crew.SpawnedAt[i]).TotalSeconds >= ChiefArrivalTimeoutSeconds;
            // Arrived chiefs add to alive, and slot 0 arriving enables points; chiefs still
            // travelling without the patrol package and not in combat are sent to their station
            // again.
            if (crew.Arrived[i])
            {
                alive++;
                if (i == 0)
                    leadArrived = true;
            }
            else if (robot.AI is { } walkingAi
                     && walkingAi.ActivePackageId != ChiefPatrolPackage
                     && walkingAi.Combat?.HasTarget != true)
                SendChiefToStation(site, i, robot);
        }
        // If after 10 seconds no robot exists and no death was announced, the crew is treated as
        // five arrived chiefs, so prep still finishes at 3 points a second.
        if (crew.Robots.All(robot => robot == null) && !crew.DeathAnnounced.Any(d => d)
            && (DateTime.UtcNow - crew.StartedAt).TotalSeconds >= 10)
        {
            if (!crew.SpawnFailureLogged)
            {
                crew.SpawnFailureLogged = true;
                Logging.Write(LogLevel.Warning, $"MSilo site {site.Data.Index}: no launch crew chief could be spawned — launch prep runs without them");
            }
            alive = ControlRobots.Length;
            leadArrived = true;
        }
        // One death scene per pass with any deaths: one when no robot is alive, another otherwise.
        if (oneDied)
            Announce(site, crew.RobotsAlive == 0 ? 5400586u : 3694207u);
        // 1 point per second, plus 0.5 per further chief on station.
        if (leadArrived)
            crew.Points = Math.Min(LaunchPrepPointsMax, crew.Points + (FirstRobotPointsPerSecond + ExtraRobotPointsPerSecond * (alive - 1)) * seconds);
        // Example: slot 0 alone earns 1 point a second, so 45 points come after 45 seconds and
        // unlock slots 1 and 2; with three arrived the rate is 1 + 0.5 × 2 = 2, and 135 comes 45
        // seconds later. Without slot 0 on station no points accrue.
        while (crew.PhasesUnlocked < PhaseChiefs.Length && crew.Points >= PhasePointThresholds[crew.PhasesUnlocked])
            UnlockNextPhase(site, PlayersIn(site).FirstOrDefault()?.LocationId ?? site.Data.Cell);

        // Percent to quarters, 52 percent giving quarter 2; only quarters 1 to 3 are announced
        // here, and 100 percent has its own scene.
        var quarter = (int)(crew.Percent / 25);
        // Missed quarters are all announced in order.
        while (crew.AnnouncedQuarter < Math.Min(quarter, 3))
        {
            crew.AnnouncedQuarter++;
            Announce(site, crew.AnnouncedQuarter switch
            {
                1 => 5400572,
                2 => 5400573,
                _ => 5400574,
            });
        }

        // Completion stops prep, kills all wave robots and every other AI in the cell, then arms
        // the silo: global set, launch lighting, klaxons off, signs armed and music updated.
        if (crew.Points >= LaunchPrepPointsMax)
        {
            crew.Active = false;
            crew.Complete = true;
            Announce(site, 5400575);
            for (var i = 0; i < site.Waves.Length; i++)
                ClearWave(site, (MSiloPersonal.Area)i, true);
            KillSiloRobots(site);
            SetLaunchPrepGlobal(site, true);
            SetLighting(site, Lighting.LaunchReady);
            SetKlaxons(site, ControlKlaxonsRefType, false);
            SetSigns(site, SignArmed);
            foreach (var player in PlayersIn(site))
                SyncSiloMusic(site, player, true);
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: launch prep complete");
        }
        // Every pass writes the progress on each player and refreshes missions and terminals.
        foreach (var player in PlayersIn(site))
            player.SetActorValue(LaunchPrepPercentAv, crew.Percent);
        RefreshMissions(site);
        WorldState.TerminalNetManager.RefreshTokenData();
    }

    /// <summary>Every other living AI actor in the silo cell dies when launch prep completes.</summary>
    private void KillSiloRobots(SiloSite site)
    {
        // Crew entity ids, dead ones included, are spared.
        var crew = site.Control.Robots
            .Where(robot => robot != null)
            .Select(robot => robot.EntityId)
            .ToHashSet();
        var bots = WorldState.ActorManager.GetActors(actor =>
            actor.IsAI && !actor.IsDead && !actor.Deleted && actor.LocationId == site.Data.Cell && !crew.Contains(actor.EntityId));
        foreach (var bot in bots)
            bot.SetDead("MSilo launch prep complete", false, false, true, false);
        Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: launch prep complete — {bots.Count} robot(s) in the silo shut down");
    }

    /// <summary>The per-silo launch prep global: 1 when complete, 0 otherwise.</summary>
    private void SetLaunchPrepGlobal(SiloSite site, bool complete)
    {
        // Site indexes 0 and 1 have their own globals; every other index uses the third.
        var formId = site.Data.Index switch
        {
            0 => 5224272u,
            1 => 5224273u,
            _ => 5224274u,
        };
        // The form id is turned into a globals index before the value is set.
        WorldState.GlobalValues.SetValue((FormIndexLists.Globals)WorldState.DataService.GetGLOBIndex(formId), complete ? 1f : 0f);
    }

    internal static bool IsLaunchPrepComplete(WorldStateService world, Actor player) =>
        For(world)?.SiteForPlayer(player)?.Control.Complete ?? false;

    /// <summary>Crew slot of the fabricator terminal nearest to the position (within 600 units).</summary>
    private int? RobotSlotForTerminal(SiloSite site, Vector3 terminalPosition)
    {
        // Nearest fabricator marker within 600 units; on a tie the later slot wins because of the
        // <= comparison.
        int? best = null;
        var bestDistance = 600f;
        for (var i = 0; i < ControlRobots.Length; i++)
            if (MarkerPosition(site, ControlRobots[i].Fabricator) is { } marker)
            {
                var distance = Vector3.Distance(marker, terminalPosition);
                if (distance <= bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
        return best;
    }

    public float GetLaunchPrepPercent(uint siloInteriorLctn) => SiteState(siloInteriorLctn)?.Control.Percent ?? 0f;

    public bool TryGetRobotSlotStatus(uint siloInteriorLctn, Vector3 terminalPosition, out int slot, out bool spawned, out bool dead, out bool arrived)
    {
        slot = -1;
        spawned = dead = arrived = false;
        // False when the site or a nearby fabricator is missing; the out values keep -1 and false.
        if (SiteState(siloInteriorLctn) is not { } site || RobotSlotForTerminal(site, terminalPosition) is not { } found)
            return false;
        slot = found;
        var robot = site.Control.Robots[slot];
        spawned = robot != null;
        dead = robot?.IsDead == true;
        // arrived is reported only for a living robot.
        arrived = site.Control.Arrived[slot] && robot is { IsDead: false };
        return true;
    }

    /// <summary>Builds an NPC from its base data with race, template and name.</summary>
    private Actor SpawnRobot(uint npcBaseForm, Vector3 position, uint locationId)
    {
        try
        {
            // Unknown NPC base forms give null.
            if (WorldState.DataService.GetNPCBaseData(npcBaseForm) is not { } data)
                return null;
            // Race and NPC enums are parsed from names built with ToHex; a failed parse leaves the
            // enum's default value.
            Enum.TryParse<FormIndexLists.RaceList>($"RACE_{data.RaceID.ToHex()}", out var race);
            Enum.TryParse<FormIndexLists.NPCs>($"NPC_{npcBaseForm.ToHex()}", out var npc);
            // The template falls back to the NPC itself, and the name to the short name when the
            // full name is empty.
            var def = new NPCDefinition
            {
                achrID = 0,
                npcID = npcBaseForm,
                npc = npc,
                templateNPC = Enum.TryParse<FormIndexLists.NPCs>($"NPC_{data.DefaultTemplateID.ToHex()}", out var template) ? template : npc,
                race = race,
                Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
                position = position,
                spawnlocationCell = locationId,
            };
            return WorldState.NPCDataHelper.BuildNPC(def, false, false);
        }
        catch (Exception exception)
        {
            // Any exception while building is logged and reported as a failed spawn, null.
            Logging.Write(LogLevel.Warning, $"MSiloStartup: failed to spawn control-room robot {npcBaseForm.ToHex()}: {exception.Message}");
            return null;
        }
    }

    // ================================================================= world state (lights, klaxons, signs, doors)

    /// <summary>The state of a fresh site: lights off, reactor broken, klaxons muted, launch effects off, doors open.</summary>
    private void ApplyInitialWorldState(SiloSite site)
    {
        // Marked initialised first; TickSigns and RestoreWorldObject act only on initialised
        // sites.
        site.WorldInitialized = true;
        SetLighting(site, Lighting.Off);
        SetReactorRepairedWorld(site, false);
        // All three klaxon groups are recorded as muted and sent to everyone inside.
        foreach (var group in new[] { ReactorKlaxonsRefType, ControlKlaxonsRefType, SiloKlaxonsRefType })
            site.Klaxons[group] = KlaxonClosedNoAlarm;
        BroadcastKlaxons(site);
        SetEnabled(site, CountdownMarkerRefType, false);
        foreach (var sound in LaunchSoundRefTypes)
            SetEnabled(site, sound, false);
        SetEnabled(site, KillTriggerRefType, false);
        // Blast doors and windows start open; the launch sequence closes them.
        SetTwoState(site, DoorsToSealRefType, true);
        SetTwoState(site, WindowsToSealRefType, true);
        // Signs start off when the silo is available, reloading otherwise; TickSigns later turns
        // reloading back.
        SetSigns(site, EN07_MQ_Nuke_Master.GetSiloStatus(WorldState, site.Data.Index) == EN07_MQ_Nuke_Master.SiloStatus.Available ? SignOff : SignReloading);
        // Suits already in the list are removed and the list cleared.
        foreach (var suit in site.HazmatSuits)
            if (!suit.Deleted)
                WorldState.ObjectManager.RemoveObject(suit.EntityId, suit.ResourceId, suit.ReferenceFormID);
        site.HazmatSuits.Clear();
        // Every spawned reactor, storage and card object and the control room exit door are
        // synced, then music is set.
        SyncReactor(site);
        SyncStorage(site);
        SyncIDCards(site);
        SyncControlledDoors(site, ControlRoomExitDoorRefType);
        foreach (var player in PlayersIn(site))
            SyncSiloMusic(site, player, true);
    }

    /// <summary>Plays a sound descriptor at each player in the site.</summary>
    private void PlaySoundToSite(SiloSite site, uint soundDescriptor)
    {
        // The descriptor must exist as an SNDR_ enum name built from its hex form id; otherwise
        // nothing plays.
        if (!Enum.TryParse<FormIndexLists.SoundDescriptors>($"SNDR_{soundDescriptor:X8}", out var sound))
            return;
        // The sound plays at each player with a session, sourced from that player.
        foreach (var player in PlayersIn(site))
            if (player.Session != null)
            {
                var source = player.EntityId;
                WorldState.QueueService.Queue(player.Session, MessageTransformer.New<PlaySoundMsg>(item =>
                {
                    item.FormID = sound;
                    item.SourceEntityID = source;
                }));
            }
    }

    private void EnsureWorldState(SiloSite site)
    {
        if (!site.WorldInitialized)
            ApplyInitialWorldState(site);
    }

    /// <summary>Brings an arriving player's client up to the site's klaxon states.</summary>
    private void SyncWorldStateTo(SiloSite site, Actor player)
    {
        // The first visitor to a site triggers the initial world state.
        EnsureWorldState(site);
        // Every recorded klaxon group goes to this player only.
        foreach (var (groupRefType, state) in site.Klaxons)
            SendKlaxonState(site, groupRefType, state, player);
    }

    private void SetLighting(SiloSite site, Lighting lighting)
    {
        // The lights-on sound plays only when switching to a different lit state.
        if (lighting != Lighting.Off && site.Lighting != lighting)
            PlaySoundToSite(site, LightsOnSound);
        site.Lighting = lighting;
        // Exactly one of the three lighting groups is enabled at a time.
        SetEnabled(site, LightsOffRefType, lighting == Lighting.Off);
        SetEnabled(site, LightsOnRefType, lighting == Lighting.Normal);
        SetEnabled(site, LightsLaunchRefType, lighting == Lighting.LaunchReady);
    }

    private void SetReactorRepairedWorld(SiloSite site, bool repaired)
    {
        // Broken and repaired sounds are opposites; radiation goes with the broken state.
        SetEnabled(site, ReactorSoundsBrokenRefType, !repaired);
        SetEnabled(site, ReactorSoundsRepairedRefType, repaired);
        SetEnabled(site, ReactorRadiationRefType, !repaired);
    }

    /// <summary>
    /// First time the reactor area is seen: its klaxons sound unless the reactor is already fixed,
    /// and hazmat suits (some damaged) spawn at random markers.
    /// </summary>
    private void OnReactorEventStarted(SiloSite site)
    {
        // Runs once per site.
        if (site.ReactorEventStarted)
            return;
        site.ReactorEventStarted = true;
        // Klaxons sound only when the reactor is neither complete nor overridden.
        SetKlaxons(site, ReactorKlaxonsRefType, !site.Reactor.Complete && !site.Reactor.Override);
        var hazmatCell = site.Data.Cell;
        // Three random hazmat markers, each suit placed at the marker's position.
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [HazmatSpawnMarkerRefType]).OrderBy(_ => Random.Shared.Next()).Take(HazmatSuitsToSpawn))
        {
            var placed = WorldState.DataService.Get<REFR>(marker);
            if (placed?.Position is not { } pos)
                continue;
            var refBase = Random.Shared.Next(100) < HazmatSuitDamagedChance ? HazmatSuitDamaged : HazmatSuit;
            // Each suit gets a free entity id from the pool, spawns in the silo cell and is
            // tracked so resets can remove it.
            if (WorldState.ObjectManager.CreateAndSpawnObject(
                    WorldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                    0, refBase, 1, Vector3.Zero, pos.ToVector3(), hazmatCell) is { } suit)
                site.HazmatSuits.Add(suit);
        }
    }

    private void OnReactorLockdownEnded(SiloSite site)
    {
        SetKlaxons(site, ReactorKlaxonsRefType, false);
        // The override alone stops the klaxons; the repaired world needs the real repair.
        if (site.Reactor.Complete)
            SetReactorRepairedWorld(site, true);
    }

    /// <summary>1 = open &amp; alarming, 2 = closed &amp; muted, per klaxon group.</summary>
    private void SetKlaxons(SiloSite site, uint groupRefType, bool alarm)
    {
        var state = alarm ? KlaxonOpenAndAlarm : KlaxonClosedNoAlarm;
        // Unchanged states send nothing.
        if (site.Klaxons.TryGetValue(groupRefType, out var current) && current == state)
            return;
        site.Klaxons[groupRefType] = state;
        foreach (var player in PlayersIn(site).ToList())
            SendKlaxonState(site, groupRefType, state, player);
    }

    private void BroadcastKlaxons(SiloSite site)
    {
        foreach (var player in PlayersIn(site).ToList())
            foreach (var (groupRefType, state) in site.Klaxons)
                SendKlaxonState(site, groupRefType, state, player);
    }

    /// <summary>Sends ManagedKlaxonScript.UpdateKlaxonState for the group's klaxons to one player.</summary>
    private void SendKlaxonState(SiloSite site, uint groupRefType, int state, Actor player)
    {
        if (player?.Session == null)
            return;
        // Only markers whose REFR Reference field equals 4778758 receive the state, one message
        // each.
        foreach (var klaxon in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [groupRefType]))
            if (WorldState.DataService.Get<REFR>(klaxon)?.Reference == 4778758u)
                WorldState.QueueService.Queue(player.Session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                {
                    item.ScriptRMIMsg = new ScriptRMIMsg
                    {
                        m_scriptName = "ManagedKlaxonScript",
                        m_functionName = "UpdateKlaxonState",
                        m_entityId = klaxon,
                        paramValues = [new Tuple<byte, object>(3, state)],
                    };
                }));
    }

    /// <summary>Sets the synced state of every sign of the site.</summary>
    private void SetSigns(SiloSite site, int state)
    {
        // The state is stored even for signs not loaded, which pick it up later through
        // RestoreWorldObject or TickSigns.
        site.SignState = state;
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [SignsRefType]))
            if (WorldState.ObjectManager.TryGet(marker) is { } sign)
            {
                // Loaded signs get the component if missing, then the single synced state, then a
                // kick.
                if (!sign.HasComponent<ScriptObjectSnapshotComponent>())
                    sign.EnableComponent<ScriptObjectSnapshotComponent>();
                sign.UpdateComponent<ScriptObjectSnapshotComponent>(c =>
                    {
                        c.CurrentSyncedStates = [(uint)state];
                        c.CurrentSyncedStatesCount = 1;
                    },
                    false, false);
                KickSign(sign.EntityId);
            }
    }

    /// <summary>
    /// One second later, tells the clients (or only the given session) to apply the sign's
    /// synced state via DefaultMultiStateActivator.OnSimpleNetworkStateSet.
    /// </summary>
    private void KickSign(uint entity, AccountSession only = null)
    {
        // The client is told to apply the synced state one second after this call.
        WorldState.TimerService.CreateTimer(1, _ =>
        {
            var message = MessageTransformer.New<ScriptRMIMsgToClient>(item =>
            {
                item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_entityId = entity,
                    m_functionName = "OnSimpleNetworkStateSet",
                    m_scriptName = "DefaultMultiStateActivator",
                    paramValues = new List<Tuple<byte, object>>(),
                };
            });
            // A given session gets the only message; otherwise every client does.
            if (only != null)
                WorldState.QueueService.Queue(only, message);
            else
                WorldState.QueueAll(message);
        }, false, true);
    }

    /// <summary>Re-sends the state of every sign of the site to an arriving player.</summary>
    private void KickSignsFor(SiloSite site, Actor player)
    {
        // Players without a session are skipped.
        if (player?.Session is not { } session)
            return;
        foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [SignsRefType]))
            if (WorldState.ObjectManager.TryGet(marker) is { } sign)
                KickSign(sign.EntityId, session);
    }

    /// <summary>A sign that appears is brought up to the site's sign state.</summary>
    internal void RestoreWorldObject(TesObject obj)
    {
        // Only initialised sites, whose sign state has been decided.
        if (SiteForObject(obj) is not { WorldInitialized: true } site)
            return;
        var reference = obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId;
        // Objects that aren't signs of this silo are ignored.
        if (!WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [SignsRefType]).Contains(reference))
            return;
        obj.UpdateComponent<ScriptObjectSnapshotComponent>(c =>
            {
                c.CurrentSyncedStates = [(uint)site.SignState];
                c.CurrentSyncedStatesCount = 1;
            },
            false, false);
        KickSign(obj.EntityId);
    }

    /// <summary>Ends the mission of every player whose mission belongs to this site.</summary>
    private void EndMissions(SiloSite site)
    {
        // Goes by the mission's site interior, not by presence, so players who left the silo still
        // lose a mission tied to this site.
        foreach (var peer in WorldState.ActorManager.GetPeers())
        {
            if (peer?.ActiveActor is not { } player)
                continue;
            if (MSiloPersonal.For(WorldState, player) is { } mission && mission.SiteInterior == site.Data.Interior)
                mission.EndMission();
        }
    }

    private void SetEnabled(SiloSite site, uint refType, bool enabled)
    {
        // Works on every marker reference of the type, loaded or not, through the cell manager.
        foreach (var reference in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [refType]))
        {
            if (!enabled && WorldState.ObjectManager[reference] == null)
                WorldState.CellManager.SetWorldReferenceEnabled(reference, true); // materialise before disabling
            WorldState.CellManager.SetWorldReferenceEnabled(reference, enabled);
        }
    }

    private void SyncControlledDoors(SiloSite site, uint refType)
    {
        // Only loaded doors the site controls are posed, animating on change.
        foreach (var reference in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [refType]))
            if (WorldState.ObjectManager.TryGet(reference) is { } door && ControlledDoorOpen(site, reference) is { } open)
                ApplyTwoState(door, open, true);
    }

    /// <summary>Combat music while launch prep runs in the player's silo.</summary>
    private void SyncSiloMusic(SiloSite site, Actor player, bool inside)
    {
        // The silo dungeon music is always removed.
        WorldState.MusicManager.RemoveMusicFromPlayer(player, MusicTypes.DungeonASilo);
        // Combat music only while launch prep runs and the player is inside.
        if (inside && site?.Control.Active == true)
            WorldState.MusicManager.ApplyMusicOnPlayer(player, MusicTypes.CombatMissileSilo);
        else
            WorldState.MusicManager.RemoveMusicFromPlayer(player, MusicTypes.CombatMissileSilo);
    }

    private void SetTwoState(SiloSite site, uint refType, bool open)
    {
        // The state is remembered so doors or windows that load later take it through
        // ControlledDoorOpen.
        site.TwoStateOpen[refType] = open;
        foreach (var reference in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [refType]))
            if (WorldState.ObjectManager.TryGet(reference) is { } obj)
                ApplyTwoState(obj, open, true);
    }

    /// <summary>Whether a door driven by the site should be open; null for any other reference.</summary>
    private bool? ControlledDoorOpen(SiloSite site, uint reference)
    {
        // Marker lists are fetched for each check; the first matching group decides.
        IReadOnlyList<uint> Markers(uint type) => WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [type]);
        if (Markers(ReactorSecurityDoorRefType).Contains(reference))
            return site.Reactor.Complete || site.Reactor.Override;
        if (Markers(StorageDoorRefType).Contains(reference))
            return site.StorageDoorOpen;
        if (Markers(ControlRoomExitDoorRefType).Contains(reference))
            return site.Launching || site.LockdownStart != null;
        // Blast doors and windows count as open unless the site recorded them closed.
        foreach (var refType in new[] { DoorsToSealRefType, WindowsToSealRefType })
            if (Markers(refType).Contains(reference))
                return !site.TwoStateOpen.TryGetValue(refType, out var open) || open;
        return null;
    }

    /// <summary>
    /// Poses a two-state object (4 open, 1 closed) through its synced state and reference core;
    /// with animate, clients also play the open/close animation when the state changed.
    /// </summary>
    private void ApplyTwoState(TesObject obj, bool open, bool animate)
    {
        // Site-driven doors can't be toggled by players.
        obj.CanActivate = false;
        const uint openState = 4, closedState = 1;
        var state = open ? openState : closedState;
        var current = obj.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates;
        // Compared before the new state is written.
        var changed = current is not { Count: 1 } || current[0] != state;
        if (!obj.HasComponent<ScriptObjectSnapshotComponent>())
            obj.EnableComponent<ScriptObjectSnapshotComponent>();
        obj.UpdateComponent<ScriptObjectSnapshotComponent>(c =>
            {
                c.CurrentSyncedStates = [state];
                c.CurrentSyncedStatesCount = 1;
            },
            false, false);
        // The reference core's Open flag follows the state.
        obj.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(c => c.Open = open, false, false);
        // Spawn-time restores pass animate false; live changes animate only when the state moved.
        if (!animate || !changed)
            return;
        var entity = obj.EntityId;
        WorldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = entity,
                m_functionName = "OnSyncVariableNetworkChanged",
                m_scriptName = "Default2StateActivator",
                paramValues = [new Tuple<byte, object>(2, open ? "SetOpenAnim" : "SetClosedAnim")],
            };
        }));
    }

    internal bool BlockControlledDoorPress(TesObject obj)
    {
        // Objects outside silos, or not driven by the site, return false.
        if (SiteForObject(obj) is not { } site ||
            ControlledDoorOpen(site, obj == null ? 0 : obj.originalFormID != 0 ? obj.originalFormID : obj.EntityId) is not { } open)
            return false;
        // The press is answered by re-posing the door in the site's state without animation.
        ApplyTwoState(obj, open, false);
        return true;
    }

    // ================================================================= launch sequence

    private void StartLaunchSequence(SiloSite site)
    {
        // LaunchGeneration is incremented and captured; any later reset or EndLaunchSequence bumps
        // it, so this launch's queued steps then do nothing.
        var start = new { site, generation = site.LaunchGeneration += 1 };
        // Only players with a session join: each starts the finale quest at stage 10 and is
        // remembered as a participant for the stages that follow.
        foreach (var player in PlayersIn(site).ToList())
            if (player.Session != null)
            {
                WorldState.StoryTellers?.StartQuest(player.Session, FormIndexLists.Quests.MQ06_FinaleScene, 10);
                site.LaunchParticipants.Add(player.EntityId);
            }
        // Launch start: silo klaxons, launching signs, the countdown marker and the first launch
        // sound.
        SetKlaxons(site, SiloKlaxonsRefType, true);
        SetSigns(site, SignLaunching);
        SetEnabled(site, CountdownMarkerRefType, true);
        SetEnabled(site, LaunchSoundRefTypes[0], true);

        // Each step is a timer of at least 0.1 seconds that runs only if the generation matches
        // and SiteState still returns this site.
        void Step(double seconds, Action action) => WorldState.TimerService.CreateTimer(Math.Max(0.1, seconds), _ =>
        {
            if (site.LaunchGeneration != start.generation || SiteState(site.Data.Interior) != site)
                return; // the site was reset while this step was waiting
            action();
        }, false, true);

        // Countdown lines at 0, 10, 20, 25 and 27 seconds.
        foreach (var (time, topic) in LaunchCountdownLines)
            Step(time, () => SayToSite(site, topic));
        Step(10, () => SetEnabled(site, LaunchSoundRefTypes[1], true));
        Step(25, () => SetEnabled(site, LaunchSoundRefTypes[2], true));
        // Ignition at 30 seconds: flee stages 20 and 30, blast doors close, the last launch sound
        // starts and each loaded interior missile plays Play01 over 31 seconds.
        Step(IgnitionSeconds, () =>
        {
            SetFleeStage(site, 20);
            SetTwoState(site, DoorsToSealRefType, false);
            SetFleeStage(site, 30);
            SetEnabled(site, LaunchSoundRefTypes[3], true);
            foreach (var marker in WorldState.DataService.GetLocationRefTypeMarkers(site.Data.Interior, [InteriorMissileRefType]))
                if (WorldState.ObjectManager.TryGet(marker) is { } missile)
                    WorldState.QuestManager.AnimateObject(missile, "Play01", "SyncedAnimProgress", 0f, (float)MissileFlightSeconds);
        });
        // 32.976 seconds is ignition plus 0.096 of the flight, 30 + 0.096 × 31: flee stage 35 and
        // the kill trigger come on.
        Step(32.976, () =>
        {
            SetFleeStage(site, 35);
            SetEnabled(site, KillTriggerRefType, true);
        });
        // 43.485 = 30 + 0.435 × 31: flee stage 40 and the windows close.
        Step(43.485, () =>
        {
            SetFleeStage(site, 40);
            SetTwoState(site, WindowsToSealRefType, false);
        });
        // At 61 seconds the kill trigger goes off, signs show reloading, flee stages 50 and 200
        // are set, the launch complete line plays and the lockdown clock starts.
        Step(61, () =>
        {
            SetEnabled(site, KillTriggerRefType, false);
            SetSigns(site, SignReloading);
            SetFleeStage(site, 50);
            SetFleeStage(site, 200);
            SayToSite(site, LaunchCompleteTopic);
            site.LockdownStart = DateTime.UtcNow;
            site.LockdownIndex = 0;
            Logging.Write(LogLevel.Quest, $"MSilo site {site.Data.Index}: missile away — lockdown started");
            // Missions tied to the site end here; the players are moved out only when TickLockdown
            // reaches its last entry, 608 seconds later.
            EndMissions(site);
        });
        // At 69 seconds, flee stage 45 and the reopening countdown line.
        Step(69, () =>
        {
            SetFleeStage(site, 45);
            SayToSite(site, CountdownToReopeningTopic);
        });
    }

    /// <summary>Sets a stage of the launch quest for every participant that doesn't have it yet.</summary>
    private void SetFleeStage(SiloSite site, ushort stage)
    {
        // Participants whose finale quest isn't active, or that already have the stage, are
        // skipped, so each stage is set once.
        foreach (var participant in site.LaunchParticipants.ToList())
            if (WorldState.StoryTellers?.Get(participant, FormIndexLists.Quests.MQ06_FinaleScene) is { Active: true } teller &&
                !teller.StageHistory.Contains(stage))
                teller.SetStage(stage, true);
    }

    /// <summary>Cancels any pending launch step, stops the participants' launch quest and says the reset line to the given players.</summary>
    private void EndLaunchSequence(SiloSite site, IEnumerable<Actor> players)
    {
        site.LaunchGeneration++; // pending steps are discarded when they fire
        // Every participant's finale quest stops, whether or not the player is still inside.
        foreach (var participant in site.LaunchParticipants.ToList())
            WorldState.StoryTellers?.Get(participant, FormIndexLists.Quests.MQ06_FinaleScene)?.StopQuest();
        site.LaunchParticipants.Clear();
        // The reset line goes only to the given players; ResetSite passes none.
        foreach (var player in players)
            Say(player, SiloResetTopic);
    }

    /// <summary>A dialogue topic for every player in the site.</summary>
    private void SayToSite(SiloSite site, uint topic)
    {
        foreach (var player in PlayersIn(site).ToList())
            Say(player, topic);
    }

    /// <summary>Plays the first line of a dialogue topic for one player.</summary>
    private void Say(Actor player, uint topic)
    {
        // Topics without info lines, and players without a session, are skipped.
        var lines = WorldState.DataService.GetDialogueData(topic)?.InfoId;
        if (player?.Session == null || lines == null || lines.Count == 0)
            return;
        // Only the first info of the topic plays.
        WorldState.DialogueManager.PlayDialog(lines[0], player.EntityId, player);
    }

    // ================================================================= nested types

    internal sealed class ReactorRepair
    {
        /// <summary>
        /// Parts holds the site's reactor part marker ids; Repaired holds those fixed during the
        /// current countdown.
        /// </summary>
        internal readonly HashSet<uint> Parts = [];
        internal readonly HashSet<uint> Repaired = [];
        /// <summary>
        /// Seconds left on the repair countdown; above 0 means the reactor is shut down for
        /// repairs.
        /// </summary>
        internal float Remaining;
        /// <summary>
        /// Complete means repaired for good; Override means the door was opened without repairing.
        /// </summary>
        internal bool Complete;
        internal bool Override;
        internal bool WarnedOneMinute;

        /// <summary>Shuts the reactor down for repairs: progress clears and the clock starts.</summary>
        internal bool Start(float seconds)
        {
            // Refused when already complete, already counting or without parts.
            if (Complete || Remaining > 0 || Parts.Count == 0)
                return false;
            // Each shutdown starts from zero repaired parts.
            Repaired.Clear();
            Remaining = seconds;
            WarnedOneMinute = false;
            return true;
        }

        internal bool Repair(uint part)
        {
            // Counts only during the countdown, only known parts, and only the first time for
            // each.
            return Remaining > 0 && Parts.Contains(part) && Repaired.Add(part);
        }

        /// <summary>Completes if every part is repaired, otherwise clears progress.</summary>
        internal bool Restart()
        {
            Remaining = 0;
            // Complete needs a non-empty part set equal to the repaired set; otherwise every
            // repair is lost.
            Complete = Parts.Count > 0 && Parts.SetEquals(Repaired);
            if (!Complete)
                Repaired.Clear();
            return Complete;
        }

        /// <summary>True on the tick where the countdown ran out.</summary>
        internal bool Tick(float seconds)
        {
            // A stopped countdown doesn't expire again.
            if (Remaining <= 0)
                return false;
            Remaining -= seconds;
            if (Remaining <= 0)
            {
                // Expiry runs Restart, so the outcome is decided before returning true.
                Restart();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: 3 of 4 parts give 75.
        /// </summary>
        internal float Percent => Parts.Count == 0 ? 0 : 100f * Repaired.Count / Parts.Count;

        /// <summary>0 idle, 2 repairing, 3 all parts repaired, 4 complete.</summary>
        internal int Status => !Complete ? Remaining <= 0 ? 0 : Percent < 100 ? 2 : 3 : 4;
    }

    internal sealed class LaunchCrew
    {
        /// <summary>
        /// PhasesUnlocked runs from 0 to 3 and Points from 0 to 495.
        /// </summary>
        internal int PhasesUnlocked;
        internal DateTime StartedAt;
        internal bool Active;
        internal bool Complete;
        internal bool LaunchInProgress;
        internal float Points;
        internal int AnnouncedQuarter;
        internal bool SpawnFailureLogged;
        /// <summary>
        /// Per-slot arrays, five long to match ControlRobots.
        /// </summary>
        internal readonly Actor[] Robots = new Actor[5];
        internal readonly bool[] Arrived = new bool[5];
        internal readonly bool[] DeathAnnounced = new bool[5];
        internal readonly DateTime[] BusyUntil = new DateTime[5];
        internal readonly DateTime[] SpawnedAt = new DateTime[5];
        internal readonly bool[] Unlocked = new bool[5];

        /// <summary>
        /// Example: 247.5 points read 50.
        /// </summary>
        internal float Percent => Math.Clamp(Points / LaunchPrepPointsMax * 100f, 0f, 100f);

        internal int RobotsMax => Robots.Length;

        /// <summary>
        /// Living robots, whether arrived or not.
        /// </summary>
        internal int RobotsAlive => Robots.Count(r => r != null && !r.IsDead);

        /// <summary>
        /// Unlocked slots with no living robot; 0 when prep isn't running.
        /// </summary>
        internal int RobotsNeedingRestart =>
            !Active ? 0 : Enumerable.Range(0, Robots.Length).Count(i => Unlocked[i] && (Robots[i] == null || Robots[i].IsDead));

        /// <summary>0 available, 1 robot destroyed (can be rebuilt), 2 busy or locked.</summary>
        internal int FabricatorStatus(int slot)
        {
            // Checked in order: a locked slot during prep and the 3-second busy window both read
            // 2, a missing or dead robot during prep reads 1, anything else 0.
            if (Active && !Unlocked[slot])
                return 2;
            if (DateTime.UtcNow < BusyUntil[slot])
                return 2;
            if (Active && (Robots[slot] == null || Robots[slot].IsDead))
                return 1;
            return 0;
        }
    }

    /// <summary>
    /// Lighting states chosen by SetLighting, each enabling exactly one of the three light groups.
    /// </summary>
    internal enum Lighting
    {
        Off = 0,
        Normal = 1,
        LaunchReady = 2,
    }
}
