/*
 * Runs one player's personal silo mission as a story-teller quest script. StartFor starts or
 * restarts a run, and OnStoryStarted binds it to the silo site the player is resolved into. Area
 * entry and completion calls push stages forward through Advance, which never repeats a stage, and
 * Refresh rebuilds objectives, text variables, progress and targets from the site state kept by
 * MSiloStartup and from the player's inventory. Scenes pass through a short priority-sorted queue
 * guarded by a lock, so only one plays at a time. Each area's reward-check stage stamps a per-site
 * actor value with today's day number, so the reward stage after it fires at most once a day.
 */
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
namespace Server76.Logic.QuestsContainer;

using Common;
using ESM.Signatures;
using ESM.SubSignatures;
using NetworkHandling;
using Quest.Base;
using Services.ServiceClasses;
using StoryTeller;
using World.Classes;
using World.Managers;
using QuestObjectiveInstanceEvent = global::Server76.Common.Common.QuestObjectiveInstanceEvent;

/// <summary>
/// MSiloPersonal (Quest 0662) — the personal silo mission.
///
/// The mission is bound to the silo site the player entered. It climbs the
/// story stages as the player enters and finishes each area, keeps the
/// area objectives in line with the silo's live state, plays the quest's
/// mission scenes from a small priority queue, and grants each area's
/// reward stage once per day.
/// </summary>
public sealed class MSiloPersonal : StoryTellerQuestBase
{
    // Beat stages.
    internal const ushort ShowControlRoom = 10;
    internal const ushort HideControlRoom = 11;
    internal const ushort ReachedControlRoom = 19;
    internal const ushort ResidentialEntered = 100;
    internal const ushort ResidentialReadRegistration = 110;
    internal const ushort ResidentialReadFabrication = 120;
    internal const ushort ResidentialGotPrewarCard = 130;
    internal const ushort ResidentialWipedCard = 140;
    internal const ushort ResidentialGotBiometrics = 150;
    internal const ushort ResidentialCreateCard = 160;
    internal const ushort ResidentialFabricated = 170;
    internal const ushort ResidentialRegistered = 180;
    internal const ushort ReactorEntered = 200;
    internal const ushort ReactorEndLockdown = 210;
    internal const ushort ReactorShutDown = 220;
    internal const ushort ReactorRepair = 230;
    internal const ushort ReactorRestart = 240;
    internal const ushort ReactorRepaired = 250;
    internal const ushort OperationsEntered = 300;
    internal const ushort OperationsDestroy = 310;
    internal const ushort OperationsDestroyed = 320;
    internal const ushort StorageEntered = 400;
    internal const ushort StorageFindWay = 410;
    /// <summary>
    /// Once this stage is in the history, RefreshOnce advances straight on to StorageReplaceCores.
    /// </summary>
    internal const ushort StorageReadMainframe = 419;
    internal const ushort StorageReplaceCores = 420;
    internal const ushort StorageOpenDoor = 430;
    internal const ushort StorageDoorOpened = 440;
    internal const ushort ControlEntered = 500;
    internal const ushort ControlInitiate = 510;
    internal const ushort ControlComplete = 520;
    internal const ushort ControlCompleted = 530;
    /// <summary>
    /// ApplyStoryStageObjectives skips the objective rebuild for this stage.
    /// </summary>
    private const ushort StopStage = 1000;

    // Objective text variables.
    private const uint TextRobotsAlive = 0u;
    /// <summary>
    /// Indices passed to Story.SetTextVariable in RefreshOnce, which fills them with the live robot
    /// and core counts.
    /// </summary>
    private const uint TextRobotsMax = 1u;
    private const uint TextRobotsNeedingRestart = 2u;
    private const uint TextCoresCurrent = 3u;
    private const uint TextCoresMax = 4u;

    /// <summary>
    /// Global read by TodayStamp; when its value is zero or less, a day number is computed locally
    /// instead.
    /// </summary>
    private const uint SqTimestampToday = 1145666u;
    /// <summary>
    /// Time outside the silo, counted from the first outside Tick, before Tick stops the quest.
    /// </summary>
    private const float ExitTimerMinutes = 20f;
    /// <summary>
    /// Gap since the last dispatched scene after which an in-silo Tick queues the idle scene.
    /// </summary>
    private const float IdleSceneSeconds = 240f;
    /// <summary>
    /// PlayScene trims the queue to this many entries, dropping the lowest priorities.
    /// </summary>
    private const int SceneQueueMaxLength = 3;

    // Quest aliases.
    private const uint AliasControlRoomQT = 2u;
    /// <summary>
    /// Aliases 1 and 9 are filled from the site's Interior and ShortName in OnStoryStarted. Alias 2
    /// is retargeted by SetBreadcrumb and is the alias mapped to objective 10.
    /// </summary>
    private const uint AliasLocation = 1u;
    private const uint AliasShortName = 9u;
    private const uint AliasReactorDestructiblesRemaining = 12u;
    private const uint AliasLaunchPrepQuestTargets = 13u;

    /// <summary>Which center wing of the silo an area lives in.</summary>
    internal enum Area
    {
        /// <summary>
        /// The numeric order 0 to 4 indexes AreaEntryStage, AreaRewardCheckStage and
        /// Site.RewardTimestampAvs, so reordering these members shifts all three lookups.
        /// </summary>
        Residential,
        Reactor,
        Operations,
        Storage,
        Control,
    }

    /// <summary>One personal-mission site and the actor values that stamp
    /// the day each area's reward was last collected.</summary>
    internal sealed record Site(int Index, uint Interior, uint ShortName,
        uint Exterior, uint Cell, uint ExitDoor, uint[] RewardTimestampAvs);

    /// <summary>A mission scene as configured on the quest script.</summary>
    private sealed record MissionScene(uint Scene, int Priority, bool PlayOnce,
        float TimeLimitSeconds);

    /// <summary>
    /// SiteFor matches entries by Interior. Each RewardTimestampAvs array needs one entry per Area,
    /// in Area order, because CheckDailyReward indexes it by area.
    /// </summary>
    internal static readonly Site[] Sites =
    [
        new(0, 598446u, 4064178u, 5307892u, 17140u, 4050597u,
            [5353541u, 5353542u, 5353543u, 5353544u, 5353545u]),
        new(1, 598547u, 5353538u, 5353561u, 4467145u, 4483925u,
            [5353553u, 5353551u, 5353549u, 5353554u, 5353547u]),
        new(2, 598548u, 5353539u, 5353562u, 4467146u, 4467908u,
            [5353556u, 5353552u, 5353550u, 5353555u, 5353548u]),
    ];

    /// <summary>Stage each area reaches on entry (area order = [0] residential,
    /// [1] reactor, [2] operations, [3] storage, [4] control).</summary>
    private static readonly ushort[] AreaEntryStage =
        [ResidentialEntered, ReactorEntered, OperationsEntered, StorageEntered, ControlEntered];

    /// <summary>Stage that marks start of this area's daily-collection check.</summary>
    private static readonly ushort[] AreaRewardCheckStage =
        [198, 298, 398, 498, 598];

    /// <summary>Breadcrumb target ref types, one per breadcrumb step.</summary>
    private static readonly uint[] BreadcrumbRefTypes =
    [
        5439340, 5439339, 5439338, 5439337, 5439336, 5439335, 5439334, 5439333, 5439331,
    ];

    /// <summary>Alias index -> location ref type whose markers fill it.</summary>
    private static readonly Dictionary<uint, uint> PersonalAliasRefType = new()
    {
        [4] = 4056997, [5] = 4057005, [6] = 4056993, [7] = 4056998,
        [8] = 4057046, [15] = 4081720, [17] = 5353406, [18] = 5353464,
        [19] = 5353487, [20] = 5353485, [26] = 5439324, [28] = 4462583,
    };

    /// <summary>Objective -> alias whose markers list its extra targets.</summary>
    private static readonly Dictionary<short, uint> ObjectiveAlias = new()
    {
        [10] = 2, [100] = 4, [110] = 5, [120] = 28, [121] = 6, [122] = 7,
        [160] = 5, [170] = 26, [210] = 8, [211] = 8, [220] = 8, [221] = 8,
        [240] = 8, [310] = 17, [410] = 18, [420] = 19, [430] = 18, [510] = 15,
    };

    /// <summary>
    /// Null until OnStoryStarted finds a matching site; most methods return early while it is null.
    /// </summary>
    private Site? site;
    /// <summary>
    /// Index into BreadcrumbRefTypes last applied by SetBreadcrumb.
    /// </summary>
    private int breadcrumb;
    /// <summary>
    /// Read and written only under the sceneQueue lock. Set when PumpScenes dequeues a scene;
    /// cleared by the completion callback, a failed dispatch, or the 60-second fallback timer.
    /// </summary>
    private bool scenePlaying;
    /// <summary>
    /// Loaded lazily on the first PlayScene, then kept for the rest of the run.
    /// </summary>
    private Dictionary<uint, MissionScene>? missionScenes;
    /// <summary>
    /// Set by the first Tick made outside the silo; cleared by any in-silo Tick or by a re-entry
    /// from StartFor.
    /// </summary>
    private DateTime? leftSiloAt;
    /// <summary>
    /// Once set, it is never cleared; Advance, Refresh, PlayScene, Tick and EndMission then do
    /// nothing.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Reentrancy guard: Refresh can reach Advance, SetStage and ApplyStoryStageObjectives, which
    /// calls Refresh again while the first pass is still running.
    /// </summary>
    private bool refreshing;
    private bool refreshAgain;

    /// <summary>
    /// Every dispatched scene is recorded, but the set is only consulted for scenes marked
    /// PlayOnce.
    /// </summary>
    private readonly HashSet<uint> playedScenes = [];
    private readonly List<(MissionScene Scene, DateTime QueuedAt)> sceneQueue = [];
    /// <summary>
    /// Starts at construction, so the idle scene waits IdleSceneSeconds after the script is
    /// created.
    /// </summary>
    private DateTime lastSceneAt = DateTime.UtcNow;
    /// <summary>
    /// These start at -1, or a tuple of -1 values, so the first Refresh always sends progress,
    /// target and HUD updates. Later updates are sent only when a value changes.
    /// </summary>
    private int lastRepairedCount = -1;
    private int lastAliveRobots = -1;
    private int lastProgress310 = -1;
    private int lastProgress520 = -1;
    private (int, int, int, int, int) lastHudValues = (-1, -1, -1, -1, -1);

    // ===================================================================
    // Lifecycle
    // ===================================================================

    internal static Site? SiteFor(uint interiorLctn)
        => Sites.FirstOrDefault(s => s.Interior == interiorLctn);

    /// <summary>The site this mission run is based at.</summary>
    internal Site? CurrentSite => site;

    private Actor Player => Story.OwnerActor;

    private WorldStateService World => Story.World;

    /// <summary>
    /// Zero while no site is bound.
    /// </summary>
    internal uint SiteInterior => site?.Interior ?? 0u;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.MSiloPersonal;
        base.Init(eventData);
    }

    /// <summary>
    /// Yields the running script only when a story teller exists for this player and quest and is
    /// Active. A null player, world or teller map gives null.
    /// </summary>
    internal static MSiloPersonal? For(WorldStateService world, Actor player)
    {
        var teller = player == null
            ? null
            : world?.StoryTellers?.Get(player.EntityId, FormIDRemapper.FormIndexLists.Quests.MSiloPersonal);
        if (teller?.Active != true)
            return null;
        return teller.Script as MSiloPersonal;
    }

    /// <summary>
    /// Three outcomes: a run at the same silo, or one with no bound site, only clears its exit
    /// clock; a run at another silo is ended and restarted later; with no run, a new one starts at
    /// stage 10.
    /// </summary>
    internal static void StartFor(WorldStateService world, Actor player)
    {
        if (player?.Session == null || world?.StoryTellers == null)
            return;

        MSiloPersonal? existing = For(world, player);
        uint entered = MSiloStartup.ResolveSiloFor(player);
        if (existing != null && (existing.site == null || existing.site.Interior == entered))
        {
            existing.OnReenteredSilo();
            return;
        }

        if (existing != null)
        {
            Logging.Write(LogLevel.Quests,
                "MSiloPersonal: player {0:X8} entered another silo — ending the site {1} mission",
                new object[] { player.EntityId, existing.site!.Index });
            existing.EndMission();
            AccountSession session = player.Session;
            // The restart waits one second, then rechecks the conditions because the situation may
            // change in between. It starts only if the same actor object is still the session's
            // active actor, no run is active, and the player still resolves to the silo entered.
            world.TimerService.CreateTimer(1d, _ =>
            {
                if (ReferenceEquals(session.ActiveActor, player)
                    && For(world, player) == null
                    && MSiloStartup.ResolveSiloFor(player) == entered)
                {
                    world.StoryTellers.StartQuest(session, FormIDRemapper.FormIndexLists.Quests.MSiloPersonal, 10, null, null);
                }
            }, false, true, false, 0);
            return;
        }

        world.StoryTellers.StartQuest(player.Session, FormIDRemapper.FormIndexLists.Quests.MSiloPersonal, 10, null, null);
    }

    /// <summary>
    /// When the player resolves to no known site, the quest stops one second later through a timer.
    /// stopping is set at once, so other hooks do nothing in between.
    /// </summary>
    internal override void OnStoryStarted()
    {
        site = SiteFor(MSiloStartup.ResolveSiloFor(Player));
        if (site == null)
        {
            Logging.Write(LogLevel.Quests,
                "MSiloPersonal: player {0:X8} is not in a silo — stopping the mission",
                new object[] { Player?.EntityId ?? 0u });
            World.TimerService.CreateTimer(1d, _ => Story.StopQuest(), false, true, false, 0);
            stopping = true;
            return;
        }

        Story.FillAlias(AliasLocation, uint.MaxValue, site.Interior, 0u);
        Story.FillAlias(AliasShortName, uint.MaxValue, site.ShortName, 0u);
        // Each personal alias gets the first marker of its ref type inside the site interior; an
        // alias whose ref type has no marker there stays unfilled.
        foreach (var (alias, refType) in PersonalAliasRefType)
        {
            uint marker = FirstMarker(refType);
            if (marker != 0u)
                Story.FillAlias(alias, marker, 0u, 0u);
        }

        // refresh is false here because breadcrumb already equals 0, and the refresh path would
        // return early without filling alias 2.
        SetBreadcrumb(0, false);
        MSilo.EnsureMasterInstance(World, Player.Session, site);

        // The actor is captured now, so the 2-second timer reconciles the silo state with this
        // mission for the player who started it.
        Actor resumedPlayer = Player;
        World.TimerService.CreateTimer(2d, _ =>
        {
            MSiloStartup.For(World)?.ReconcileFromMission(resumedPlayer, this);
        }, false, true, false, 0);

        Logging.Write(LogLevel.Quests,
            "MSiloPersonal: player {0:X8} started the mission at site {1}",
            new object[] { Player.EntityId, site.Index });
    }

    /// <summary>
    /// Returning false for StopStage skips the rebuild; every other stage triggers a full Refresh.
    /// </summary>
    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        if (stage == StopStage)
            return false;
        Refresh();
        return true;
    }

    /// <summary>
    /// Only the five reward-check stages react here; for example, stage 398 is index 2, which is
    /// Operations, so that area's daily stamp is checked.
    /// </summary>
    internal override void OnStoryStage(ushort stage)
    {
        int area = Array.IndexOf(AreaRewardCheckStage, stage);
        if (area >= 0)
            CheckDailyReward(area);
    }

    // =================================================================
    // Stages & areas
    // =================================================================

    internal void Advance(ushort stage)
    {
        // Stages already in the history are ignored, so RefreshOnce can call Advance on every pass
        // without repeating stage work.
        if (stopping || !Story.Active || Story.StageHistory.Contains(stage))
            return;
        Story.SetStage(stage, true);
    }

    internal bool HasStage(ushort stage) => Story.StageHistory.Contains(stage);

    /// <summary>
    /// The entry-stage guard makes this run once per area per mission. eventAlreadyComplete picks
    /// the alternate scene, skips the area's work stage, and completes the area without its
    /// completion scene.
    /// </summary>
    internal void OnAreaEntered(Area area, bool eventAlreadyComplete)
    {
        if (HasStage(AreaEntryStage[(int)area]))
            return;

        Advance(AreaEntryStage[(int)area]);

        // Control maps to 0, so PlayScene ignores it. For example, entering Reactor with the event
        // still open sets stage 200, queues scene 5400547 and sets stage 210.
        uint scene = area switch
        {
            Area.Residential => eventAlreadyComplete ? 5400543u : 5400542u,
            Area.Reactor => eventAlreadyComplete ? 5400548u : 5400547u,
            Area.Operations => eventAlreadyComplete ? 5400559u : 5400558u,
            Area.Storage => eventAlreadyComplete ? 5400567u : 5400566u,
            _ => 0u,
        };
        PlayScene(scene);

        switch (area)
        {
            case Area.Reactor:
                if (!eventAlreadyComplete)
                    Advance(ReactorEndLockdown);
                break;
            case Area.Operations:
                if (!eventAlreadyComplete)
                    Advance(OperationsDestroy);
                break;
            case Area.Storage:
                if (!eventAlreadyComplete)
                    Advance(StorageFindWay);
                break;
            case Area.Control:
                Advance(ReachedControlRoom);
                break;
        }

        if (eventAlreadyComplete)
            CompleteArea(area, false);

        Refresh();
    }

    /// <summary>
    /// The reward-check stage acts as the done marker, so a second call does nothing. That stage is
    /// set last, and OnStoryStage then runs CheckDailyReward for the area.
    /// </summary>
    internal void CompleteArea(Area area, bool playScene = true)
    {
        if (HasStage(AreaRewardCheckStage[(int)area]))
            return;

        switch (area)
        {
            case Area.Residential:
                Advance(ResidentialRegistered);
                break;
            case Area.Reactor:
                Advance(ReactorRepaired);
                break;
            case Area.Operations:
                Advance(OperationsDestroyed);
                break;
            case Area.Storage:
                Advance(StorageDoorOpened);
                break;
            case Area.Control:
                Advance(ControlCompleted);
                break;
        }

        // Only the residential area has a completion scene; the other areas complete silently.
        if (playScene && area == Area.Residential)
            PlayScene(5400544u);

        Advance(AreaRewardCheckStage[(int)area]);
        Refresh();
    }

    // =================================================================
    // Objectives
    // =================================================================

    internal void Refresh()
    {
        // Nested calls set refreshAgain instead of recursing. The loop then re-runs RefreshOnce,
        // at most four passes in all: pass counts 0, 1, 2 and 3 run, and the fourth increment ends
        // the loop.
        if (stopping || site == null || !Story.Active || Player == null)
            return;

        if (refreshing)
        {
            refreshAgain = true;
            return;
        }

        refreshing = true;
        try
        {
            int pass = 0;
            do
            {
                refreshAgain = false;
                RefreshOnce();
            }
            while (refreshAgain && ++pass < 4);
        }
        finally
        {
            refreshing = false;
        }
    }

    /// <summary>
    /// Objective changes are collected in updates and timed during the pass, then sent at the end,
    /// so one pass makes one SetObjectives call plus one call per timed objective.
    /// </summary>
    private void RefreshOnce()
    {
        SiloSite? silo = MSiloStartup.For(World)?.SiteState(site!.Interior);
        if (silo == null)
            return;

        var updates = new List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)>();
        var timed = new List<(short, float)>();

        // Order of checks: done completes the objective only if it is displayed and not completed.
        // reopen hides, then shows, a completed objective whose show condition holds again. A
        // first showing with a timer goes to timed. Otherwise a first showing is a plain show.
        // Hiding touches only displayed, incomplete objectives.
        void SetObjective(short objective, bool show, bool done = false, bool reopen = false, float timedSeconds = 0f)
        {
            QuestObjectiveState state = Story.ObjectiveState(objective);
            bool displayed = state.HasFlag(QuestObjectiveState.Displayed);
            bool completed = state.HasFlag(QuestObjectiveState.Completed);

            if (done)
            {
                if (displayed && !completed)
                    updates.Add((objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed));
                return;
            }

            if (show && displayed && completed && reopen)
            {
                updates.Add((objective, QuestObjectiveState.None, QuestObjectiveInstanceEvent.Hidden));
                updates.Add((objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Shown));
                return;
            }

            if (show && !displayed && timedSeconds > 0f)
            {
                timed.Add((objective, timedSeconds));
                return;
            }

            if (show && !displayed)
            {
                updates.Add((objective, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Shown));
                return;
            }

            if (!show && displayed && !completed)
                updates.Add((objective, QuestObjectiveState.None, QuestObjectiveInstanceEvent.Hidden));
        }

        // Becomes true when any entered area is still unfinished; before the control room is
        // entered, objective 10 is shown only when nothing is pending.
        bool pending = false;

        if (HasStage(ResidentialEntered))
        {
            // Each later card item implies the earlier ones. For example, holding only item
            // 4056979 makes the fabricated, wiped and prewar flags true and also sets
            // hasBiometrics.
            bool hasRegisteredCard = Has(4057004u);
            bool hasFabricatedCard = hasRegisteredCard || Has(4056979u);
            bool hasWipedCard = hasFabricatedCard || Has(4056978u);
            bool hasPrewarCard = hasWipedCard || Has(4056977u);
            bool hasBiometrics = hasFabricatedCard || Has(4056980u);
            bool scanning = silo.IsScanning(Player.EntityId);
            bool fabricationKnown = HasStage(ResidentialReadFabrication) || hasPrewarCard || hasBiometrics;

            // The stage moves to the furthest point the inventory proves; intermediate residential
            // stages are set only while no fabricated card is held.
            if (hasRegisteredCard)
            {
                Advance(ResidentialRegistered);
            }
            else if (hasFabricatedCard)
            {
                Advance(ResidentialFabricated);
            }
            else
            {
                if (hasPrewarCard)
                    Advance(ResidentialGotPrewarCard);
                if (hasWipedCard)
                    Advance(ResidentialWipedCard);
                if (hasBiometrics)
                    Advance(ResidentialGotBiometrics);
                if (hasWipedCard && hasBiometrics)
                    Advance(ResidentialCreateCard);
            }

            SetObjective(100, !hasRegisteredCard, hasRegisteredCard);
            SetObjective(110, !hasRegisteredCard && HasStage(ResidentialReadRegistration), hasFabricatedCard);
            // Objective 120 completes only when the prewar card is held and the fabrication stage
            // was reached, not when the card is held on its own.
            SetObjective(120, !hasRegisteredCard && fabricationKnown && !hasPrewarCard,
                hasPrewarCard && HasStage(ResidentialReadFabrication));
            SetObjective(121, !hasRegisteredCard && hasPrewarCard && !hasWipedCard,
                hasWipedCard && Story.ObjectiveState(121).HasFlag(QuestObjectiveState.Displayed));
            SetObjective(122, !hasRegisteredCard && fabricationKnown && !hasBiometrics && !scanning,
                hasBiometrics && Story.ObjectiveState(122).HasFlag(QuestObjectiveState.Displayed));
            SetObjective(145, scanning);
            SetObjective(160, hasWipedCard && hasBiometrics && !hasFabricatedCard, hasFabricatedCard);
            SetObjective(170, hasFabricatedCard && !hasRegisteredCard, hasRegisteredCard);
            pending |= !hasRegisteredCard;
        }

        if (HasStage(ReactorEntered))
        {
            var reactor = silo.Reactor;
            // overridden means an override on an incomplete reactor; handled is true for either a
            // complete reactor or an override.
            bool complete = reactor.Complete;
            bool overridden = reactor.Override && !complete;
            bool handled = complete || reactor.Override;

            // A positive Remaining moves the stage to the repair step, and with Percent at 100 or
            // more also to the restart step.
            if (reactor.Remaining > 0f)
                Advance(ReactorRepair);
            if (reactor.Remaining > 0f && reactor.Percent >= 100f)
                Advance(ReactorRestart);
            if (complete)
                CompleteArea(Area.Reactor, false);

            SetObjective(210, !handled, handled);
            // Captured once per pass; it becomes the countdown length for objectives 230, 240 and
            // 231 when they are first shown.
            float remaining = reactor.Remaining;
            // Objectives 220, 230 and 240 pass reopen, so a completed one is shown again if its
            // show condition returns, for example when Remaining drops back to zero.
            SetObjective(220, !handled && reactor.Remaining <= 0f,
                complete || reactor.Remaining > 0f, true);
            SetObjective(230, !handled && reactor.Remaining > 0f && reactor.Percent < 100f,
                complete || (reactor.Remaining > 0f && reactor.Percent >= 100f && !overridden), true, remaining);
            SetObjective(240, !complete && reactor.Remaining > 0f && reactor.Percent >= 100f,
                complete, true, remaining);
            SetObjective(211, overridden);
            SetObjective(221, overridden && reactor.Remaining <= 0f,
                overridden && reactor.Remaining > 0f, true);
            SetObjective(231, overridden && reactor.Remaining > 0f && reactor.Percent < 100f,
                false, true, remaining);
            pending |= !handled;

            // Targets for 230 and 231 are rebuilt only when the repaired count changes;
            // AdditionalStoryTargetReferences lists the unrepaired parts.
            if (reactor.Repaired.Count != lastRepairedCount)
            {
                lastRepairedCount = reactor.Repaired.Count;
                Story.RefreshObjectiveTargets(230);
                Story.RefreshObjectiveTargets(231);
            }
        }

        if (HasStage(OperationsEntered))
        {
            bool operationsDone = silo.OperationsComplete;
            if (operationsDone)
                CompleteArea(Area.Operations, false);

            SetObjective(310, !operationsDone, operationsDone);

            // Progress is the share of security cleared, for example a fraction of 0.25 gives 75.
            // It is emitted only while unfinished and when the rounded value changes.
            int progress = (int)MathF.Round((1f - silo.OperationsSecurityFraction) * 100f);
            if (!operationsDone && progress != lastProgress310)
            {
                lastProgress310 = progress;
                Story.EmitObjectiveProgress(310, progress, 100);
            }
            pending |= !operationsDone;
        }

        if (HasStage(StorageEntered))
        {
            int cores = silo.StorageCoresReplaced;
            int coresMax = silo.StorageCoresMax;
            Story.SetTextVariable(TextCoresCurrent, cores);
            Story.SetTextVariable(TextCoresMax, coresMax);

            // A zero coresMax never counts as placed. The actor value 5442542 is written to 1 only
            // when its displayed value isn't already at least 1.
            bool coresPlaced = coresMax > 0 && cores >= coresMax;
            if (coresPlaced && !(Player.TryGetDisplayValue(5442542u, out float shown) && shown >= 1f))
                Player.SetActorValue(5442542u, 1f, false, 0f, 0f, 0f, 0);

            bool doorOpen = silo.StorageDoorOpen;
            if (HasStage(StorageReadMainframe))
                Advance(StorageReplaceCores);
            if (coresPlaced)
                Advance(StorageOpenDoor);
            if (doorOpen)
                CompleteArea(Area.Storage, false);

            bool replacing = HasStage(StorageReplaceCores) && !coresPlaced;
            SetObjective(410, !doorOpen && !HasStage(StorageReadMainframe),
                HasStage(StorageReadMainframe) || doorOpen);
            SetObjective(420, replacing, coresPlaced || doorOpen);
            SetObjective(421, replacing);
            SetObjective(422, replacing && Has(5353467u));
            SetObjective(430, coresPlaced && !doorOpen, doorOpen);
            pending |= !doorOpen;
        }

        if (HasStage(ControlEntered))
        {
            var crew = silo.Control;
            // Either an active or a complete crew moves the stage to ControlComplete; only a
            // complete crew completes the area.
            if (crew.Active || crew.Complete)
                Advance(ControlComplete);
            if (crew.Complete)
                CompleteArea(Area.Control, false);

            // Objective 10 completes once the control room is entered, but only if it was
            // displayed.
            SetObjective(10, false, true);
            SetObjective(510, !crew.Active && !crew.Complete, crew.Active || crew.Complete);
            SetObjective(520, crew.Active, crew.Complete);
            SetObjective(521, crew.Active && crew.RobotsAlive > 0);
            SetObjective(522, crew.Active && crew.RobotsNeedingRestart > 0);

            Story.SetTextVariable(TextRobotsAlive, crew.RobotsAlive);
            Story.SetTextVariable(TextRobotsMax, crew.RobotsMax);
            Story.SetTextVariable(TextRobotsNeedingRestart, crew.RobotsNeedingRestart);

            int progress = (int)MathF.Round(crew.Percent);
            if (crew.Active && progress != lastProgress520)
            {
                lastProgress520 = progress;
                Story.EmitObjectiveProgress(520, progress, 100);
            }

            // Targets for 521 come from the living robots, so they are refreshed whenever the
            // alive count changes.
            if (crew.RobotsAlive != lastAliveRobots)
            {
                lastAliveRobots = crew.RobotsAlive;
                Story.RefreshObjectiveTargets(521);
            }
        }
        else
        {
            // Objective 10 stays hidden while any entered area is unfinished.
            SetObjective(10, !pending);
        }

        if (updates.Count > 0)
            Story.SetObjectives(updates, 0, false, 0u, 255, false);

        foreach (var (timedObjective, seconds) in timed)
        {
            // Each timed objective is sent separately with its timer in milliseconds, rounded up
            // with a floor of 1. For example, 12.3 seconds becomes 12300.
            Story.SetObjectiveBatch([1], [timedObjective], [1], 0, true,
                (uint)Math.Max(1d, Math.Ceiling(seconds * 1000f)), 255, false);
        }

        // The tuple is compared by value. The HUD refresh and the stored snapshot happen only once
        // storage or control has been entered and a count changed.
        var hud = (silo.StorageCoresReplaced, silo.StorageCoresMax,
            silo.Control.RobotsAlive, silo.Control.RobotsMax, silo.Control.RobotsNeedingRestart);
        if ((HasStage(StorageEntered) || HasStage(ControlEntered)) && hud != lastHudValues)
        {
            lastHudValues = hud;
            Story.RefreshHud(null, 0u, null);
        }
    }

    /// <summary>
    /// Reacts only to terminals with base 5353546 and hands the choice to MSiloStartup. It returns
    /// false in every case.
    /// </summary>
    internal override bool HandleStoryTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection == null || selection.TerminalBaseId != 5353546u || Player == null)
            return false;

        TesObject terminal = World.ObjectManager.TryGet(selection.TerminalRefId);
        MSiloStartup.For(World)?.UsePuzzleTerminal(Player, terminal, selection.MenuItemId, selection.TerminalBaseId);
        return false;
    }

    /// <summary>Extra target refs for objectives whose targets change
    /// with the silo's state.</summary>
    internal override IEnumerable<uint> AdditionalStoryTargetReferences(short objective)
    {
        // Iterator body; it runs only when the caller enumerates the result, and it yields nothing
        // without a bound site or site state.
        SiloSite? silo = site == null ? null : MSiloStartup.For(World)?.SiteState(site.Interior);
        if (silo == null)
            yield break;

        if (objective == 230 || objective == 231)
        {
            foreach (uint part in silo.Reactor.Parts.Where(part => !silo.Reactor.Repaired.Contains(part)))
                yield return part;
        }
        else if (objective == 521)
        {
            foreach (Actor robot in silo.Control.Robots)
            {
                if (robot != null && !robot.IsDead)
                    yield return robot.EntityId;
            }
        }
        else if (ObjectiveAlias.TryGetValue(objective, out uint alias)
                 && PersonalAliasRefType.TryGetValue(alias, out uint refType))
        {
            // The first marker already fills the alias in OnStoryStarted, so only the rest are
            // yielded. For example, objective 110 maps to alias 5, which maps to ref type 4057005.
            // Objective 10 maps to alias 2, which has no ref type entry, so it yields nothing.
            foreach (uint marker in Markers(refType).Skip(1))
                yield return marker;
        }
    }

    /// <summary>
    /// Out-of-range indices are ignored. On the refresh path, an unchanged index returns early. If
    /// no marker exists, the index is still stored but alias 2 keeps its old target.
    /// </summary>
    internal void SetBreadcrumb(int index, bool refresh = true)
    {
        if (site == null || index < 0 || index >= BreadcrumbRefTypes.Length)
            return;
        if (refresh && index == breadcrumb)
            return;

        breadcrumb = index;
        uint marker = FirstMarker(BreadcrumbRefTypes[index]);
        if (marker != 0u)
        {
            Story.FillAlias(AliasControlRoomQT, marker, 0u, 0u);
            if (refresh)
                Story.RefreshObjectiveTargets(10);
        }
    }

    // =================================================================
    // Scenes
    // =================================================================

    internal void PlayScene(uint sceneForm)
    {
        // Scene 0 is ignored. A scene not found in the quest data gets priority 0, can repeat and
        // has no time limit.
        if (sceneForm == 0u || stopping || Player?.Session == null)
            return;

        missionScenes ??= LoadMissionScenes();

        MissionScene scene = missionScenes.TryGetValue(sceneForm, out MissionScene? known)
            ? known
            : new MissionScene(sceneForm, 0, false, 0f);
        if (scene.PlayOnce && playedScenes.Contains(sceneForm))
            return;

        // Duplicates of a queued scene are rejected. The queue is kept highest priority first and
        // trimmed from the end. For example, priorities 5, 3 and 1 plus a new 4 become 5, 4 and 3.
        lock (sceneQueue)
        {
            if (sceneQueue.Any(entry => entry.Scene.Scene == sceneForm))
                return;

            sceneQueue.Add((scene, DateTime.UtcNow));
            sceneQueue.Sort((a, b) => b.Scene.Priority.CompareTo(a.Scene.Priority));
            while (sceneQueue.Count > SceneQueueMaxLength)
                sceneQueue.RemoveAt(sceneQueue.Count - 1);
        }

        PumpScenes();
    }

    private void PumpScenes()
    {
        MissionScene? next = null;
        // scenePlaying is set before the lock is released, so a concurrent pump cannot start a
        // second scene. Entries that waited longer than their time limit are dropped while looking
        // for the next scene.
        lock (sceneQueue)
        {
            if (scenePlaying)
                return;

            while (sceneQueue.Count > 0)
            {
                var (scene, queuedAt) = sceneQueue[0];
                sceneQueue.RemoveAt(0);
                if (scene.TimeLimitSeconds > 0f
                    && (DateTime.UtcNow - queuedAt).TotalSeconds > scene.TimeLimitSeconds)
                    continue;

                next = scene;
                break;
            }

            if (next == null)
                return;
            scenePlaying = true;
        }

        // The scene record is looked up in the ESM data first, then in the data service.
        SCEN? record = World.ESM?.GetRawTyped<SCEN>(next.Scene, "SCEN") ?? World.DataService.Get<SCEN>(next.Scene);
        AccountSession? session = Player?.Session;
        if (record == null || session == null)
        {
            lock (sceneQueue)
                scenePlaying = false;
            return;
        }

        playedScenes.Add(next.Scene);
        lastSceneAt = DateTime.UtcNow;

        // Both reference slots 0 and 25 are bound to the player.
        var refs = new Dictionary<int, uint>
        {
            [0] = Player.EntityId,
            [25] = Player.EntityId,
        };

        // The completion callback clears the flag and pumps the next queued scene, which chains
        // scenes one after another.
        bool queued = World.DialogueManager.QueueQuestScene(session, Player.EntityId, 4064170u,
            Story.InstanceID, record, refs, () =>
            {
                lock (sceneQueue)
                    scenePlaying = false;
                PumpScenes();
            }, 0u, uint.MaxValue);
        if (!queued)
        {
            lock (sceneQueue)
                scenePlaying = false;
            return;
        }

        // Fallback for a scene whose callback never arrives: after 60 seconds, a still-set flag is
        // cleared and the queue is pumped.
        World.TimerService.CreateTimer(60d, _ =>
        {
            lock (sceneQueue)
            {
                if (!scenePlaying)
                    return;
                scenePlaying = false;
            }
            PumpScenes();
        }, false, true, false, 0);
    }

    /// <summary>
    /// Reads the MissionSceneData array property of the quest's MSiloPersonalQuestScript. If the
    /// script or the property is missing, the result is empty and every scene gets the defaults
    /// from PlayScene.
    /// </summary>
    private Dictionary<uint, MissionScene> LoadMissionScenes()
    {
        var scenes = new Dictionary<uint, MissionScene>();

        VMAD.VmadPropertyStruct? sceneData = Story.Definition?.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(s => string.Equals(s.Scriptname, "MSiloPersonalQuestScript", StringComparison.OrdinalIgnoreCase))?
            .Properties?
            .FirstOrDefault(p => string.Equals(p.Propertyname, "MissionSceneData", StringComparison.OrdinalIgnoreCase));

        foreach (VMAD.ScriptpropertiesStruct entry in sceneData?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>())
        {
            uint scene = 0u;
            int priority = 0;
            bool playOnce = false;
            bool useTimeLimit = false;
            float timeLimit = 0f;

            foreach (VMAD.VmadPropertyStruct property in entry.Properties ?? new List<VMAD.VmadPropertyStruct>())
            {
                switch (property.Propertyname)
                {
                    case "MissionScene":
                        scene = property.Data?.ObjectData?.FormID ?? 0u;
                        break;
                    case "MissionScenePriority":
                        priority = property.Data.Int32Data;
                        break;
                    case "ShouldPlayOnce":
                        playOnce = property.Data.BooleanData;
                        break;
                    case "ShouldUseTimeLimit":
                        useTimeLimit = property.Data.BooleanData;
                        break;
                    case "TimeLimitSeconds":
                        // The limit is read as an integer number of seconds. It takes effect only
                        // when ShouldUseTimeLimit is set.
                        timeLimit = property.Data.Int32Data;
                        break;
                }
            }

            // Entries without a scene are skipped, and a later entry for the same scene replaces
            // an earlier one.
            if (scene != 0u)
                scenes[scene] = new MissionScene(scene, priority, playOnce, useTimeLimit ? timeLimit : 0f);
        }

        return scenes;
    }

    // =================================================================
    // Rewards
    // =================================================================

    private void CheckDailyReward(int area)
    {
        // A missing stamp counts as 0. When the stamp is already at or past today, nothing
        // happens. Otherwise today is written and the stage after the check stage fires, for
        // example 298 leads to 299 for Reactor.
        if (site == null || Player == null)
            return;

        uint stampAv = site.RewardTimestampAvs[area];
        float today = TodayStamp();
        if ((Player.TryGetDisplayValue(stampAv, out float collected) ? collected : 0f) >= today)
        {
            Logging.Write(LogLevel.Quests,
                "MSiloPersonal: player {0:X8} already collected today's {1} reward at site {2}",
                new object[] { Player.EntityId, (Area)area, site.Index });
            return;
        }

        Player.SetActorValue(stampAv, today, false, 0f, 0f, 0f, 0);
        Advance((ushort)(AreaRewardCheckStage[area] + 1));
    }

    /// <summary>
    /// Uses the global when its value is positive. Otherwise it counts whole UTC days since a fixed
    /// epoch and adds one, so the epoch day itself is day 1.
    /// </summary>
    private float TodayStamp()
    {
        float today = World.GlobalValues.GetValue(
            (FormIDRemapper.FormIndexLists.Globals)World.DataService.GetGLOBIndex(SqTimestampToday));
        if (today > 0f)
            return today;

        return (float)Math.Floor((DateTime.UtcNow - new DateTime(2018, 11, 14, 0, 0, 0, DateTimeKind.Utc)).TotalDays) + 1f;
    }

    // =================================================================
    // Presence & shutdown
    // =================================================================

    internal void Tick(bool inSilo)
    {
        // Inside the silo, the exit clock resets and an idle scene is queued once no scene has
        // been dispatched for IdleSceneSeconds. Outside, the clock starts at the first such tick
        // and the quest stops after ExitTimerMinutes.
        if (stopping || !Story.Active)
            return;

        if (inSilo)
        {
            leftSiloAt = null;
            if ((DateTime.UtcNow - lastSceneAt).TotalSeconds >= IdleSceneSeconds)
                PlayScene(5400540u);
            return;
        }

        leftSiloAt ??= DateTime.UtcNow;
        if ((DateTime.UtcNow - leftSiloAt.Value).TotalMinutes >= ExitTimerMinutes)
        {
            Logging.Write(LogLevel.Quests,
                "MSiloPersonal: player {0:X8} left the silo {1} minutes ago — mission ends",
                new object[] { Player?.EntityId ?? 0u, ExitTimerMinutes });
            stopping = true;
            RemoveMissionItems();
            Story.StopQuest();
        }
    }

    /// <summary>
    /// Only clears the exit clock; the stages, the site and the scene queue are kept.
    /// </summary>
    private void OnReenteredSilo()
    {
        leftSiloAt = null;
    }

    /// <summary>
    /// The stopping guard makes repeat calls do nothing.
    /// </summary>
    internal void EndMission()
    {
        if (stopping)
            return;
        stopping = true;
        RemoveMissionItems();
        Story.StopQuest();
    }

    /// <summary>
    /// Runs on any finish, failed or not, and blocks further work on this script.
    /// </summary>
    internal override void OnStoryFinished(bool failed)
    {
        stopping = true;
        RemoveMissionItems();
    }

    /// <summary>
    /// Removes one unit per pass while the item is present, with at most 64 passes for each listed
    /// item.
    /// </summary>
    private void RemoveMissionItems()
    {
        if (Player == null)
            return;

        foreach (uint item in new uint[] { 4056977u, 4056978u, 4056979u, 4056980u, 4057004u, 5353468u, 5353467u })
        {
            for (int i = 0; i < 64 && Has(item); i++)
                World.Inventories.RemoveSome(Player.EntityId, item, 1u, false);
        }
    }

    /// <summary>
    /// False when there is no player.
    /// </summary>
    private bool Has(uint item)
        => Player != null && World.Inventories.ContainerHasItem(Player.EntityId, item);

    /// <summary>
    /// Lists the markers of one ref type inside the bound site's interior location; the list is
    /// empty without a site.
    /// </summary>
    private IReadOnlyList<uint> Markers(uint refType)
    {
        if (site == null)
            return Array.Empty<uint>();
        return World.DataService.GetLocationRefTypeMarkers(site.Interior, new uint[] { refType });
    }

    /// <summary>
    /// Returns 0 when no marker exists, and callers treat 0 as "no marker".
    /// </summary>
    private uint FirstMarker(uint refType) => Markers(refType).FirstOrDefault();
}
