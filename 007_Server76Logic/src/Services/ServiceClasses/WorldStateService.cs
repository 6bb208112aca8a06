using System.Collections.Concurrent;
using System.Diagnostics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ModSupport;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using static Server76.Logic.Common.Settings;
using Server76.Logic.WorldSpaceSim;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>
    /// Main service class for the world managment
    /// </summary>
    public partial class WorldStateService : ServiceBase
    {
        /// <summary>
        /// Volatile so that a write on one thread is seen by readers on other threads without
        /// taking a lock.
        /// </summary>
        public volatile bool AcceptingMatches = false;

        // A stable boot-time origin so network timestamps start near 0 when the server starts
        // (net code treats 0 as "never set", so clamped to a minimum of 1).
        private readonly long networkClockOrigin = Stopwatch.GetTimestamp();

        /// <summary>
        /// The ID that represents this world
        /// </summary>
        public int WorldID { get; private set; }

        private Server76.Logic.World.Helpers.TestWorldItems testworldItems;
        List<uint> insults;
        List<uint> followup;

        /// <summary>
        /// This is the period of the repeating save timer that LoadWorld creates. Every 600 s (10
        /// minutes) it calls SaveAllPlayers, but it skips the save while ActorManager.PeerCount is
        /// 0. The timer is created with startTimer: false.
        /// </summary>
        private const double SafetyNetSaveSeconds = 600d;
        private const double MinSecondsBetweenEventSaves = 5d;
        private const int MaxDeferredSaveRetries = 30;

        private readonly ConcurrentDictionary<uint, string> pendingPlayerSaves = new();
        private readonly ConcurrentDictionary<uint, DateTime> lastPlayerSave = new();

        private HolidayDecorations holidays;

        private const float ActorDespawnGraceSeconds = 30f;

        /// <summary>
        /// Convenient (or inconvenient?) access to the Actormanager
        /// </summary>
        public ActorManager ActorManager { get; private set; }

        /// <summary>
        /// Network time stamp for the motor to read to apply to ticks and sent out in packets... Stopwatch is much more valid timer. 
        /// </summary>
        public uint Timestamp { get { return (uint)(Stopwatch.GetElapsedTime(networkClockOrigin).TotalMilliseconds + 1); } }

        /// <summary>
        /// Handles and distributes game-time to the entire server based on game-time multiplier
        /// # https://fallout.fandom.com/wiki/Time
        /// </summary>
        public float GameHour { get; set; }
        /// <summary>
        /// This is the divisor in GameHourOfDay. At a scale of 0, 3,600,000 / 0 becomes +Infinity
        /// in double math, so the hour of day stays at 0 instead of throwing.
        /// </summary>
        public float GameTimeScale { get; set; } // if you change this - you need to make the client recalibrate. issue a SyncGameTime


        /// <summary>
        /// Function to broadcast synchronized GameTime to all players that are ingame
        /// Important to call on world-state launch and after a SyncGameTime change.
        /// </summary>
        public void BroadcastGameTime()
        {
            // Two snapshots are sent to every recipient, in this order: hour of day first, then
            // seconds played. Call this again whenever GameTimeScale changes, or clients keep the
            // old rate.
            QueueAll(MessageTransformer.New((SyncGameTime item) =>
            {
                item.Hour = GameHourOfDay; // some messages act as full snapshots, this attribute isn't used to set time.
            }));

            QueueAll(MessageTransformer.New((SyncGameSecondsPlayed item) =>
            {
                item.Seconds = (Timestamp / 1000f); // some messages act as full snapshots, this attribute isn't used to set time.
            }));
        }

        /// <summary>
        /// For backwards compatibility - "0000" and "2400" should both be supported, however - 0000 is default, so 2400 has no use.
        /// </summary>
        public float GameHourOfDay
        {
            get
            {
                // One game hour lasts 3,600,000 / GameTimeScale real milliseconds. At scale 20
                // that is 180,000 ms, so a Timestamp of 540,000 gives 3.0, and the day wraps every
                // 72 real minutes. The result is always in [0, 24), so 24.0 ("2400") is never
                // produced.
                return ((float)(Timestamp / (60 * 60 * 1000d / GameTimeScale) % 24));
            }
        }

        /// <summary>
        /// Godrays, etc
        /// </summary>
        public float Hour { get; set; }

        /// <summary>
        /// Godrays, etc
        /// </summary>
        public float HourTimeScale { get; set; }

        /// <summary>
        /// Used to keep track of the current game's running state
        /// </summary>
        public PipBoy PipBoyController { get; private set; }

        public QuestRadioManager QuestRadio { get; private set; }

        /// <summary>
        /// Radio receivers (Military Tab on the Pip-Boy): the stationary broadcast towers —
        /// settlement receivers plus the special Advanced-Mission high-power towers — whose
        /// frequencies are tunable inside their earshot.
        /// </summary>
        public RadioReceiverManager RadioReceivers { get; private set; }

        /// <summary>
        /// Manages player inventories
        /// </summary>
        public InventorySystem Inventories { get; private set; }

        /// <summary>
        /// What world type this instance of the world is playing in and how normal people (attention span-less gamers) talk about it
        /// </summary>
        public WorldTypes WorldType { get; private set; }

        /// <summary>
        /// World stated ESM data agnostic hub
        /// </summary>
        public ESMDataService DataService { get; private set; }

        /// <summary>
        /// Global variables
        /// </summary>
        public GlobalSettings GlobalValues { get; private set; }

        /// <summary>
        /// Manages things like Timer and Condition among other things
        /// </summary>
        public TimerManager TimerService { get; private set; }


        /// <summary>
        /// Manages things like pooling higher level objects
        /// </summary>
        public PoolManager PoolService { get; private set; }

        /// <summary>
        /// Spawns pets
        /// </summary>
        public Pets PetSpawner { get; private set; }

        public ESMService ESM { get; private set; }

        public BabylonManager BabylonManager { get; private set; }

        /// <summary>
        /// Manages things like classic actor effects
        /// </summary>
        public EffectsManager EffectsManager { get; private set; }

        /// <summary>
        /// Manages things like teams, yeah
        /// </summary>
        public TeamManager TeamManager { get; private set; }

        /// <summary>
        /// Manages things like weather and local conditions
        /// </summary>
        public WeatherManager WeatherManager { get; private set; }

        /// <summary>
        /// Manages things like conditional activation of object references
        /// </summary>
        public ActivateManager ActivateManager { get; private set; }

        public EventQuestManager EventQuestManager { get; private set; }

        public QuickPlayManager QuickPlayManager { get; private set; }

        /// <summary>
        /// Manages the objects and their generic? work
        /// </summary>
        public ObjectManager ObjectManager { get; private set; }

        /// <summary>
        /// Important as hell, this keeps track of scripts running sometimes
        /// </summary>
        public NetworkQueueManager QueueService { get; private set; }

        /// <summary>
        /// Send network data to clients
        /// </summary>
        public WorldStateSenderService SenderService { get; private set; }

        /// <summary>
        /// Free (foot) movement geometry: walk surfaces, obstruction, wall-running
        /// and look-pitch climbing, loaded from the game's walkable mesh.
        /// </summary>
        public Server76.Logic.WorldSpaceSim.WorldSim WorldSim { get; private set; }

        /// <summary>
        /// Spatial index over settled player positions. Seeded from actor arrivals
        /// and fed ONLY from the GameSim-thread setter (<see cref="ActorManager.GetPlayerCallback"/>);
        /// readable by any thread. EMPTY until that callback is installed.
        /// Read under an already-held <see cref="ActorManager.ActorIndex"/> lock.
        /// </summary>
        public ActorSpatialIndex ActorIndex { get; } = new ActorSpatialIndex();

        /// <summary>
        /// Queue a GameSim <-> UdpLoop handoff from the UdpLoop thread. Since
        /// every GameSim system now runs INLINE on UdpLoop, the work is already
        /// on its home thread — run it directly instead of hopping through the
        /// retired main-loop queue. Callers still hold their locks throughout,
        /// so same-thread sequencing is equally safe. All UdpLoop-sourced
        /// GameSim mutations route here.
        /// </summary>
        public void DeferCrossActor(Action action)
        {
            // Runs synchronously on the caller's thread and returns only when the action finishes.
            // Nothing is queued, and an exception thrown by the action propagates to the caller.
            action();
        }

        /// <summary>
        /// Manages things like projectiles and other deployables, remotes?
        /// </summary>
        public ProjectileManager Projectiles { get; private set; }

        public QuestManager QuestManager { get; private set; }

        /// <summary>
        /// Core gameplay only: quest/challenge triggers and savedatas, Main Quests
        /// and their dialogue, Daily + Weekly challenges, the random/location
        /// encounters they and a Daily pool, and the end-game bounties. The
        /// corp / faction story-quest batteries are deliberately not ported —
        /// see <see cref="QuestManager.SetupMissions"/> for the full account.
        /// </summary>
        public ChallengeManager ChallengeManager { get; private set; }

        public BountyManager BountyManager { get; private set; }

        /// <summary>
        /// Survival-mode leaderboard (Survival Counters page): pure scoreboard state — score, level,
        /// kills, business and a cross-player leaderboard that is pushed to each player's PipBoy, with
        /// the server broadcasting a "contender passed you" ticker on every leaderboard event.
        /// </summary>
        public SurvivalLeaderboardManager SurvivalLeaderboard { get; private set; }

        public StoryTellerManager StoryTellers { get; private set; }

        /// <summary>
        /// Directed re-instancing of public locations (see "InstanceSwapManager"):
        /// PublicEventScheduler's party-destination path, extended with crowd pressure,
        /// a <see cref="Server76.Logic.Data.Snapshots.Events.InstanceSwapEvent"/>, stakeholder feedback and an
        /// operator verb. The destination instance is a normal spontaneous world
        /// instance — dissolving after a failed evacuation needs no servicing of its own.
        /// </summary>
        public InstanceSwapManager InstanceSwaps { get; private set; }

        /// <summary>
        /// Worker thread that drains PublicEventScheduler.Relay and PublicEventScheduler.ChatPublish to
        /// TeamSpeak and REST, off the main loop. Started at boot; see AudioRelayManager.
        /// </summary>
        public AudioRelayManager AudioRelayManager { get; set; }

        public StoryManager StoryManager { get; private set; }

        public PublicEventScheduler PublicEvents { get; private set; }

        /// <summary>
        /// Papyrus core: maps hand-ported classes onto pseudo object scripts —
        /// console bindings, fragment events, edid dispatch and SendPapyrusEvent —
        /// with no interpretation (see PapyrusObjectRegistry).
        /// </summary>
        public PapyrusObjectRegistry PapyrusObjects { get; private set; }

        /// <summary>
        /// Dedicated terminals: stateless forwarder for TerminalModeRequests from a
        /// terminal-operated session (see TerminalNetManager).
        /// </summary>
        public TerminalNetManager TerminalNetManager { get; private set; }

        /// <summary>
        /// The Vadim Home defense scenario (see DangerRoomManager): a player-triggered
        /// survival encounter with an in-home holotape objective + time window, aggressive
        /// EM-clone raiders, a relief team that storms the home, and stat rewards.
        /// </summary>
        public DangerRoomManager DangerRoom { get; private set; }

        public WorkshopNetworkManager WorkshopNetManager { get; private set; }
        public CollectronManager Collectrons { get; private set; }
        public WorkshopResourceProducerManager ResourceProducers { get; private set; }

        public LobbyService LobbyService { get; private set; }

        public EventManager EventService { get; private set; }

        /// <summary>
        /// Dynamic (JIT) weapon item assembly: the stock plan plus level-gated form / framebuff /
        /// damage mods, no mod discount, cached per (weapon, level, mod-set).
        /// </summary>
        public WeaponInfoManager WeaponInfo { get; private set; }

        /// <summary>
        /// Random level-tiered NPC weapon-attack pick: the level-banded WAAP table shared by every race.
        /// </summary>
        public RaceAttackManager RaceAttacks { get; private set; }

        /// <summary>
        /// JIT armor-mod module/item ensure: on-demand assembly of the armor moddable modules a
        /// modded armor references but stock never supplies, registered at the armor's own form ID.
        /// </summary>
        public ArmorInfoManager ArmorInfo { get; private set; }

        public MusicManager MusicManager { get; private set; }

        /// <summary>
        /// LOOT III named NPCs: resolves a character's full identity story-manager-first
        /// (settler faction/special, named families, CaptiveStuff, gossip-class targets)
        /// and anchors each named character once, persisted in NamedNpcStore.
        /// </summary>
        public DialogueManager DialogueManager { get; private set; }

        public Server76.Logic.World.UDPNode UDP { get; private set; }

        public ModManager Mods { get; private set; }

        /// <summary>
        /// World-space cell/grid system: the foundation for visibility, streaming,
        /// navigation, persistence and AI. Built once per process and shared by all
        /// world instances (the world is a single instance even though WorldID
        /// currently mints one per connecting player, so per-instance cell
        /// runtimes would hold duplicate actor lists).
        /// </summary>
        public CellManager CellManager { get; private set; }

        /// <summary>
        /// Power amor management
        /// </summary>
        public PowerArmorManager PowerArmor { get; private set; }
        public PlayerSessionManager PlayerSession { get; private set; }
        public PvpManager Pvp { get; private set; }
        public TradeManager Trade { get; private set; }
        public ProgressionManager Progression { get; private set; }
        public DifficultyManager Difficulty { get; private set; }
        public FastTravelManager FastTravelManager { get; private set; }
        public RaceAnimationManager RaceAnimations { get; private set; }
        public CombatManager Combat { get; private set; }
        public ItemConditionManager ItemCondition { get; private set; }
        public AmbushManager AmbushManager { get; private set; }

        public Server76.Logic.World.Managers.WaterManager WaterManager { get; private set; }
        public Server76.Logic.World.Managers.FloraManager FloraManager { get; private set; }

        /// <summary>
        /// Helper to handle which cells players are in
        /// </summary>
        public PlayerCellManager PlayerCellManager { get; private set; }
        public Server76.Logic.World.Helpers.Spawners Spawners { get; private set; }
        public Server76.Logic.World.Helpers.NPC_DataHelper NPCDataHelper { get; private set; }

        /// <summary>
        /// DEC2 nuclear fallout effects
        /// </summary>
        public NukeZoneManager NukeZones { get; private set; }

        /// <summary>
        /// Helper service for constucting the objects
        /// </summary>
        public OMODConstructor OMODConstructor { get; private set; }
        public Server76.Logic.World.Helpers.ItemWeightCalculator ItemWeights { get; private set; }
        public Server76.Logic.World.Helpers.LevelledItemDecider LVLIDecider { get; private set; }

        /// <summary>
        /// DataService for everything persistant, fuck actual databases, too complicated
        /// </summary>
        public PlayerDataService PlayerData { get; private set; }

        /// <summary>
        /// Determines how and if the ticker should continue executing
        /// Stops executing if stopped, of course
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Per-phase millisecond breakdown of the most-recent tick whose total exceeded the
        /// budget (empty if no slow tick since the last query). Diagnostics only.
        /// </summary>
        public string LastTickPhases { get; private set; }

        public Server76.Logic.World.Classes.Ally allySpawner { get; private set; }

        public SaveStateService SaveService { get; private set; }

        public PerkCardHandler perkCardHandler { get; private set; }


        public PerkHandler PerkHandler { get; private set; }

        /// <summary>
        /// The new activators
        /// </summary>
        public WorldStateActivators StateActivators { get; private set; }

        /// <summary>
        /// Sim/net decoupling: is the SERVER currently running GameSim systems on the
        /// UdpLoop thread? Set true by UdpNode at the top of GameSimInline and false at
        /// each return; untouched when running on the separable GameSim thread or the
        /// RaceLoop.
        ///
        /// Why it exists: most systems route work through DeferedQueue[Range|Take]
        /// (WorldTypeValues, LookAlive, ExtendBusyTime, ...) onto the GameSim thread,
        /// because off-thread callers can't safely run them inline. When the server runs
        /// the whole tick on UdpLoop, that deferral is unnecessary — but breaking it
        /// everywhere is high-risk. So the deferral hooks check this flag: if true they
        /// execute the action INLINE (we're already on the GameSim thread); if false
        /// (physics mode, or SMGameSim) they defer exactly as before. Result: identical
        /// behaviour in the modes we don't touch, zero-delay inline execution in
        /// SeparateUdpLoop.
        /// </summary>
        public bool ServerInTick { get; private set; }

        /// <summary>
        /// Construction order matters here. Several constructors are handed services that must
        /// already exist: PoolService, DataService, QueueService, QuestManager and TimerService.
        /// Move a line only after checking what it receives and who receives it.
        /// </summary>
        public override void Init()
        {
            // Mods instantiate SERVICES (e.g. WorkshopResourceService) in Init. Those registrations
            // must land back in THIS container, so the mod manager is created first and bound to it
            // explicitly — otherwise the scope stack is unbalanced and this service ends up in a
            // temporary sub-container (the cause of the CollectronService / Workshop ISSUE loop).
            WorldType = Settings.Instance.ServerMode;
            Mods = new ModManager();
            // Runs before any other service is resolved, so registrations made by mods land in
            // this container.
            Mods.Init(Path.Combine(Settings.Instance.ServerDataPath, "Mods"), this);

            // The seed is the milliseconds elapsed since this instance was constructed, plus one,
            // so it is at least 1.
            MersenneRandom.Seed((int)Timestamp);

            // The node is given this service, and it is bound before any game data or manager
            // exists.
            this.UDP = new UDPNode(Settings.Instance.UdpPort, this);

            Server76.Logic.Common.Logging.Write(LogLevel.Info, "Starting UDP on port {0}", Settings.Instance.UdpPort);
            this.UDP.Bind();

            // Must exist before EffectsManager, EventQuestManager and DialogueManager, which take
            // it as a constructor argument.
            PoolService = new PoolManager();
            ActorManager = new ActorManager();
            TimerService = ServiceHost.GetService<TimerManager>(true, false);

            EventService = new EventManager();

            Server76.Logic.Common.Logging.Write(LogLevel.Debug, "Initializing services...");
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - ESM Data Services");
            // ObjectManager and TestWorldItems receive this instance directly, so it must be
            // resolved before they are constructed.
            DataService = ServiceHost.GetService<ESMDataService>(true, false); // High -- we like this one
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - SaveStates");
            SaveService = ServiceHost.GetService<SaveStateService>(true, false);
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - ESM Handler Service");
            ServiceHost.GetService<ESMPreparationService>(true, false); 
            this.ESM = ServiceHost.GetService<ESMService>(true, false);
            // Raw ESM data is warmed before the indices load, and the indices load before the
            // weapon, race-attack and armor managers below are built.
            this.ESM.WarmRawEsm();
            DataService.LoadIndices();
            // Built early (after indices load) so per-session JIT weapon assembly has what it touches.
            WeaponInfo = new WeaponInfoManager(this);
            RaceAttacks = new RaceAttackManager(this);
            ArmorInfo = new ArmorInfoManager(this);
            StateActivators = new WorldStateActivators(this);
            GlobalValues = new GlobalSettings();
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Lobby Service");
            this.LobbyService = ServiceHost.GetService<LobbyService>(true, false);
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Player Data Service");
            PlayerData = ServiceHost.GetService<PlayerDataService>(true, false);
            // ActivateManager and InventorySystem take this queue in their constructors, so it has
            // to be created before either of them.
            QueueService = new NetworkQueueManager();
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - World-space sim (geometry + navigation)");
            WorldSim = new Server76.Logic.WorldSpaceSim.WorldSim(this);
            Projectiles = new ProjectileManager(this);
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Network data preperation Service");
            SenderService = new WorldStateSenderService(this);
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Managers");
            // Start services here

            Difficulty = new DifficultyManager(this);
            AudioRelayManager = new AudioRelayManager();
            WeatherManager = new WeatherManager(this);
            // Takes DataService by reference, so it relies on the resolve above having already
            // run.
            ObjectManager = new ObjectManager(this, DataService);
            EffectsManager = new EffectsManager(PoolService, this);
            TeamManager = new TeamManager(this);

            testworldItems = new TestWorldItems(this, DataService);

            NPCDataHelper = new NPC_DataHelper(this);
            NukeZones = new NukeZoneManager(this);
            OMODConstructor = new OMODConstructor(this);
            ItemWeights = new ItemWeightCalculator(this);
            PetSpawner = new Pets(this);
            allySpawner = new Ally(this);
            // ActivateManager and EventQuestManager receive this instance, so it is built ahead of
            // both.
            QuestManager = new QuestManager(this);
            ChallengeManager = new ChallengeManager(this);
            BountyManager = new BountyManager(this);
            SurvivalLeaderboard = new SurvivalLeaderboardManager(this);
            StoryTellers = new StoryTellerManager(this);
            StoryManager = new StoryManager(this);
            PublicEvents = new PublicEventScheduler(this);
            InstanceSwaps = new InstanceSwapManager(this);
            // Empty now: the NPC/HB450 dispatch leaves have moved to the NpcModule/Hb450Module
            // mods, which register their own RegisteredPapyrusObject(s) on module init (below).
            PapyrusObjects = new PapyrusObjectRegistry(this, null);
            ActivateManager = new ActivateManager(this, QuestManager, QueueService);
            EventQuestManager = new EventQuestManager(PoolService, this, QuestManager);
            QuickPlayManager = new QuickPlayManager();
            CellManager = new CellManager(this);
            PowerArmor = new PowerArmorManager(this);
            PlayerSession = new PlayerSessionManager(this);
            Pvp = new PvpManager(this);
            Trade = new TradeManager(this);
            Progression = new ProgressionManager(this);
            FastTravelManager = new FastTravelManager(this);
            RaceAnimations = new RaceAnimationManager(this);
            Combat = new CombatManager(this);
            ItemCondition = new ItemConditionManager(this);
            AmbushManager = new AmbushManager(this);
            WaterManager = new WaterManager(this);
            FloraManager = new FloraManager(this);
            // Load the engine's wind-on-deep-water region simulation. Runs every process start.
            this.WaterManager.Prep();
            PlayerCellManager = new PlayerCellManager(this);
            MusicManager = new MusicManager(this);
            DialogueManager = new DialogueManager(PoolService, this);
            TerminalNetManager = new TerminalNetManager(this);
            DangerRoom = new DangerRoomManager(this);
            WorkshopNetManager = new WorkshopNetworkManager(this);
            Collectrons = new CollectronManager(this);
            ResourceProducers = new WorkshopResourceProducerManager(this);
            // Uses the TimerManager resolved at the top of Init.
            Spawners = new Spawners(this, TimerService);
            LVLIDecider = new LevelledItemDecider(this);
            perkCardHandler = new PerkCardHandler(this);
            PerkHandler = new PerkHandler(this);



            // Only enabled for the nuclear winter style server modes
            WorldTypes serverMode = Settings.Instance.ServerMode;
            // BabylonManager is only created in these two modes and stays null everywhere else.
            // That is why LoadWorld reaches it through a null-conditional call.
            if (serverMode == WorldTypes.Nukaworld || serverMode == WorldTypes.Missions)
            {
                Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Nuclear Winter Manager");
                // The instance is created first and Init runs separately, because Init needs this
                // service passed in.
                BabylonManager = new(); //Needs to be instantiated before Babylon can be started.
                BabylonManager.Init(this);
            }

            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Event listeners");
            SetupEventListeners();
            // The radio receivers, Pip-Boy, quest radio and inventories are built after the event
            // listeners are set up.
            RadioReceivers = new RadioReceiverManager(this);
            PipBoyController = new PipBoy(this);
            QuestRadio = new QuestRadioManager(this);
            this.Inventories = new InventorySystem(this, this.QueueService); // Handles inventory related stuff
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, " - Mods");
            Mods.CallInit(); //Now we want to call this before the initial load from snapshot, that way mods can pass HeldItems
            Progression.CalculateCumulativeExperience();

            Server76.Logic.Common.Logging.Write(LogLevel.Debug, "Done!");
        }

        public override void Dispose()
        {
            // Only the running flag and the cell grid are torn down here; the other managers are
            // left as they are. CellManager is reached null-conditionally, so Dispose still works
            // if Init failed before the grid was built.
            this.IsRunning = false;

            // Stop the spatial cell-grid tick timer (no-op if it never started);
            // the world itself lives as long as the process.
            CellManager?.Stop();
        }

        public void LoadWorld()
        {
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, "World State Service loading world... ");
            // Turns on this service's update tick before world items, workshops and quests are
            // loaded.
            ServiceHost.ToggleUpdateTick<WorldStateService>(this, true);
            IsRunning = true;

            // Hour drives lighting (godrays) only. It is independent of GameHourOfDay, which is
            // always derived from Timestamp and GameTimeScale.
            this.Hour = 5;
            Server76.Logic.Common.Logging.Write(LogLevel.Debug, "World State Service ready... ");

            // Stay off this for missions - it kills NVs for some reason
            if (this.WorldType != WorldTypes.Missions)
            {
                Server76.Logic.Common.Logging.Write(LogLevel.Debug, "Loading world items, dev doors and special actors..");
                // The order is items first, then dev doors, then special actors. None of them are
                // loaded when WorldType is Missions.
                testworldItems.LoadWorldItems();
                testworldItems.SpawnDevDoors();
                testworldItems.SpawnSpecialActors();
            }

            // Only does anything when BabylonManager was created in Init. In other modes the lobby
            // is not enabled.
            BabylonManager?.Match.EnableBabylonLobby();
            //Setup persist loop
            TimerService.CreateTimer(SafetyNetSaveSeconds, (id) => { if (this.ActorManager.PeerCount != 0) this.SaveAllPlayers(); }, repeat: true, dontLog: false);

            Server76.Logic.Common.Logging.Write(LogLevel.Info, "Creating workshops");
            // Public workshops are created whatever the world type, before quests are set up.
            WorkshopNetManager.SetupPublicWorkshops();

            if (WorldType != WorldTypes.Missions)
            {
                // In Missions no quests are set up here, so the radio check below sees only quests
                // that already exist.
                SetupQuests();
            }

            // Pip-Boy radio state.
            // Radio stations aren't populated until the radio-station quests (above) are set up,
            // so this must run afterwards. A station that's already on air takes precedence
            // over picking a song.
            if (!this.QuestManager.ActivePrivateQuests.Values.OfType<RadioStationQuestBase>().Any(q => q.OwnsTransmitter(0x8CC9Du) && q.OnAir))
            {
                // This call is reached when no active private radio-station quest both owns this
                // transmitter and is on air. That includes the case where there are no such quests
                // at all, because Any returns false on an empty sequence.
                PipBoyController.PickSong();
            }
        }
    }
}
