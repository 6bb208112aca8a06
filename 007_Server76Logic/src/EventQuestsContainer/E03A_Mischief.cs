/*
 * Runs the Mischief Night public event. Init resolves the quest record, spawns the center marker,
 * the four pyres, the activity markers and the JES-2R eyebot, registers the event and a
 * StoryTeller, then subscribes to death and destruction events. Player input arrives through
 * HandleActivation, OnActorDeath, OnDestructibleDestroyed and the IProgressBarHost callbacks, all
 * of which feed the shared MischiefNightState. Tick checks JES-2R's arrival at each pyre, nudges
 * him when he stalls, and tops up patrols. State changes funnel into Synchronize, which sends new
 * history stages to the StoryTeller once each, refreshes each participant's HUD and activation
 * flags, and ends the event once the state is finished; Dispose reverts the world changes and
 * removes spawned actors.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.AI;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using WorldState = Server76.Logic.Services.ServiceClasses.WorldStateService;
using LogLevel = Server76.Logic.Common.LogLevel;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// <para>Public event quest data for <see cref="E03A_Mischief"/>.</para>
/// </summary>
public sealed class E03A_Mischief : EventQuestBase, IProgressBarHost
{
    /// <summary>
    /// Maps each activity marker form ID to the objective it counts toward: 70 for bonfires, 80 for
    /// treat bowls, 90 for graffiti and 100 for fork boxes, as set by the LoadActivities calls.
    /// </summary>
    private readonly Dictionary<uint, int> activities = new();
    /// <summary>
    /// Maps each activity marker to the ID of the quest alias it was loaded from, which is the key
    /// into aliasScripts.
    /// </summary>
    private readonly Dictionary<uint, int> activityAlias = new();
    /// <summary>
    /// Scripts built from the quest's alias-attached VMAD entries, grouped by alias ID; one alias
    /// may carry several scripts.
    /// </summary>
    private readonly Dictionary<int, List<ScriptBase>> aliasScripts = new();
    /// <summary>
    /// Cache of every reference SpawnReference has enabled, keyed by form ID; Dispose walks it to
    /// undo them.
    /// </summary>
    private readonly Dictionary<uint, TesObject> eventObjects = new();
    private readonly HashSet<uint> enabledVisuals = new();
    /// <summary>
    /// Entity IDs of fires lit for everyone, which ActorJoinQuest replays to each joining session.
    /// </summary>
    private readonly HashSet<uint> litFires = new();
    /// <summary>
    /// Every actor this event spawned, JES-2R included; both the patrol top-up in Tick and Dispose
    /// scan it.
    /// </summary>
    private readonly List<Actor> spawnedActors = new();
    /// <summary>
    /// Entity IDs of the boss wave still alive; once kills empty it, the event completes.
    /// </summary>
    private readonly HashSet<uint> bosses = new();
    /// <summary>
    /// Pyre form IDs in lighting order: start, park, rooms, courtyard.
    /// </summary>
    private readonly uint[] pyres = new uint[4];
    private const uint DressingMarker = 5636270;

    // Mischief Night's global season switch.
    private const uint MischiefSeasonGlobal = 5636266;
    /// <summary>
    /// Holds the event's progress; each handler changes it and then calls Synchronize.
    /// </summary>
    private MischiefNightState state;
    private StoryTellerPublicEvent story;
    private QuestPlan plan;
    /// <summary>
    /// The escort eyebot, set once in InitializeEvent and used without null checks after that.
    /// </summary>
    private Actor jes2r;
    /// <summary>
    /// Set by FinishEvent and Dispose; it stops Synchronize, Tick and the input handlers from
    /// acting on a retired event.
    /// </summary>
    private bool finishing;
    /// <summary>
    /// Records that the death and destruction handlers were attached, so Dispose detaches them only
    /// when InitializeEvent got that far.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Seconds since the patrol top-up last fired; see the end of Tick.
    /// </summary>
    private float patrolDelay;
    /// <summary>
    /// Seconds of Tick time accumulated since start; travelStartedAt is measured on this clock.
    /// </summary>
    private float runtime;
    /// <summary>
    /// Cursor into state.History: entries before it have already been sent to the StoryTeller.
    /// </summary>
    private int synchronizedHistory;

    // The native perk fanfare addresses perks by index rather than form ID.
    private const uint MischiefFanfarePerkIndex = 1310;
    /// <summary>
    /// Guards PayRewards so the stage 9000 rewards go out at most once per event.
    /// </summary>
    private bool rewardsPaid;

    /// <summary>
    /// Indexed by pyre number, while the three arrays below are indexed by Phase 0 to 2 and pair
    /// with pyre Phase+1, so phase 0 uses the park markers and the park pyre.
    /// </summary>
    private static readonly string[] PyreAliases =
        { "Activator_PyreStart", "Activator_PyrePark", "Activator_PyreRooms", "Activator_PyreCourtyard" };
    private static readonly string[] TravelMarkers =
        { "Marker_PyreParkOffset", "Marker_PyreRoomsOffset", "Marker_PyreCourtyardOffset" };
    private static readonly string[] PackageMarkers =
        { "Marker_PyrePark", "Marker_PyreRooms", "Marker_PyreCourtyard" };
    private static readonly string[] Patrols =
        { "Park Patrollers", "Room Patrollers", "Courtyard Patrollers" };

    public override bool AvailableForPublicEvent { get; set; } = true;

    /// <summary>
    /// <para>Start Mischief Night and put its objective bars on the live HUD for
    /// everyone already present.</para>
    /// </summary>
    /// <inheritdoc/>
    public override void Init()
    {
        // On any failure, fail the StoryTeller if one was started, retire the event only if base
        // setup produced a world state, then rethrow so the caller still sees the error.
        try
        {
            this.InitializeEvent();
        }
        catch
        {
            // An authoring or spawn error should never leave a private version
            // of the event behind to poison the next scheduled occurrence.
            this.story?.FailQuest();
            if (this.worldState is not null)
                this.RetireEvent();
            throw;
        }
    }

    private void InitializeEvent()
    {
        this.questIndex = FormIndexLists.Quests.E03A_Mischief;
        this.questFormID = 0x0056_00A9;
        base.Init();
        // Prefer the typed QUST record from the ESM, and keep whatever base.Init loaded if that
        // lookup returns null.
        this.getQuest = this.worldState.ESM.GetRawTyped<QUST>(this.questFormID, "QUST") ?? this.getQuest;
        this.plan = StoryTellerManager.PlanFor(this.questIndex, this.getQuest!, this.worldState.DataService);
        // The timers fall back to 900 s for the event, 120 s per pyre and 60 s for the eyebot
        // pathing failsafe when their globals or plan binding are missing.
        this.state = new()
        {
            QuestSeconds = this.worldState.DataService.Get<GLOB>(this.getQuest!.QTLM_TimerLengthMax_GLOB.GetValueOrDefault())?.Fltv ?? 900f,
            PyreSeconds = this.worldState.DataService.Get<GLOB>(0x0056_00AC)?.Fltv ?? 120f,
            PathingSeconds = this.plan.Bindings.FirstOrDefault(
                b => b.Name == "EyebotPathingFailsafeTimer")?.FloatValue ?? 60f
        };
        this.startStage = 100;
        this.ApplyDefaultEventQuestRadii();
        // Dispose disables this marker again.
        this.worldState.CellManager.SetWorldReferenceEnabled(DressingMarker, true);

        this.qpRoot = this.Reference("CenterMarker");
        // The center marker is required because OnActorDeath and OnDestructibleDestroyed index
        // eventObjects by qpRoot.
        TesObject? root = this.SpawnReference(this.qpRoot);
        if (root is null)
        {
            throw new InvalidOperationException("Mischief Night has no event root.");
        }
        // Every pyre must resolve, since Synchronize and Dispose index eventObjects by each entry
        // of pyres.
        for (int i = 0; i < this.pyres.Length; i++)
        {
            this.pyres[i] = this.Reference(PyreAliases[i]);
            if (this.SpawnReference(this.pyres[i]) is null)
            {
                throw new InvalidOperationException($"Mischief Night cannot resolve {PyreAliases[i]}.");
            }
        }

        // Widen the entry radius to reach 1500 units past the farthest pyre. For example, a
        // farthest pyre 4000 units from the root gives at least 5500, and the exit radius then at
        // least 6524.
        this.EntryRadius = Math.Max(this.EntryRadius, this.pyres.Max(id =>
            Vector3.Distance(root.Position, this.eventObjects[id].Position)) + 1500f);
        this.ExitRadius = Math.Max(this.ExitRadius, this.EntryRadius + 1024f);
        // Scripts load before activities; activation handling later finds scripts through the
        // alias IDs that LoadActivities records.
        this.LoadAliasScripts();
        this.LoadActivities("Activators_Bonfires", 70);
        this.LoadActivities("Activators_TreatBowls", 80);
        this.LoadActivities("Activators_Graffiti", 90);
        this.LoadActivities("Activators_ForkBoxes", 100);
        // Enable the offset markers JES-2R travels to; a marker that does not resolve is skipped.
        foreach (var marker in TravelMarkers)
            this.SpawnReference(this.Reference(marker));

        REFR? eyebot = this.worldState.DataService.Get<REFR>(0x0057_7E47);
        var jesAlias = this.getQuest.RefAliases.FirstOrDefault(a => a.Name == "Actor_Eyebot");
        // Spawn JES-2R from the alias's unique actor, or a fixed actor form when the alias lacks
        // one, at the placed eyebot reference or else at the root; if no actor spawns, Init
        // aborts.
        this.jes2r = EncounterWaveSpawner.SpawnExplicit(this.worldState,
            [jesAlias?.UniqueActor ?? 0x0056_00A7], eyebot is null ? root.Position : eyebot.Position.ToVector3(),
            WorldState.Appalachia, 1).FirstOrDefault()
            ?? throw new InvalidOperationException("Mischief Night could not spawn JES-2R.");
        this.spawnedActors.Add(this.jes2r);
        // The escort cannot be killed, does not roam, and gets fixed movement speed and
        // float-units values.
        this.jes2r.SetInvunerable();
        this.jes2r.AI.SetCanRoam(false);
        this.jes2r.AI.SetMovementSpeed(150);
        this.jes2r.AI.SetFloatUnits(128);
        // Register the public event at stage 100 with the widened entry radius, then overwrite the
        // root marker's exit radius to match.
        this.worldState.EventQuestManager.PublicEvent(this.questFormID, this.questIndex, this.qpRoot,
            true, 100, new() { 100 }, false, false, new(), (uint)this.EntryRadius);
        if (this.worldState.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(this.questIndex, out var rootMarker))
            rootMarker.rootMarkerExitRadius = (uint)this.ExitRadius;
        // The instance ID only exists after registration, so the StoryTeller is started after this
        // point.
        this.instanceid = this.worldState.EventQuestManager[this.questIndex].QuestInstanceId;
        this.worldState.QuestManager.ActiveEventQuests.TryAdd(this.questIndex, this);
        this.story = this.worldState.StoryTellers.StartPublicEvent(this.questIndex, this.questFormID,
            this.instanceid, 100, this.state.RemainingMs);
        // Fill every forced-reference alias, then point the eyebot alias at the spawned actor's
        // entity ID rather than a placed form.
        foreach (var alias in this.getQuest.RefAliases.Where(a => a.ForcedReference is > 0))
            this.story.FillAlias(alias.Id, alias.ForcedReference!.Value);
        if (jesAlias is not null)
            this.story!.FillAlias(jesAlias.Id, this.jes2r.EntityId);

        // The handlers are attached last, once all the state they touch exists.
        this.worldState.EventService.SubscribeActorDeath(this.OnActorDeath);
        this.worldState.ObjectManager.DestructibleDestroyed += this.OnDestructibleDestroyed;
        this.subscribed = true;
        this.IsRunning = true;
        // Push the initial stages and activation flags, then run one zero-length base tick.
        this.Synchronize();
        base.Tick(0);
    }

    /// <summary>
    /// Stage 10000 is always authorized, even while finishing, because &amp;&amp; binds tighter
    /// than ||. Any other stage must already be in history, and the event must not be finishing.
    /// </summary>
    internal bool Authorizes(ushort stage) =>
        !this.finishing && (this.state?.History.Contains(stage) ?? false) || stage == 10000;

    /// <summary>
    /// Returns 0 when the alias is missing or has no forced reference; SpawnReference treats 0 as
    /// absent.
    /// </summary>
    private uint Reference(string alias) =>
        this.getQuest.RefAliases.FirstOrDefault(a => a.Name == alias)?.ForcedReference ?? 0;

    /// <summary>
    /// Resolves a form to its live world object, enabling it and tagging it with this quest on
    /// first use. Repeat calls return the cached object; a form with no REFR record, or one that is
    /// not a TesObject, returns null.
    /// </summary>
    private TesObject? SpawnReference(uint form)
    {
        if (form == 0)
            return null;
        if (this.eventObjects.TryGetValue(form, out var existing))
            return existing;
        if (this.worldState.DataService.Get<REFR>(form) is null)
            return null;
        this.worldState.CellManager.SetWorldReferenceEnabled(form, true);
        if (this.worldState.ObjectManager[form] is not TesObject obj)
            return null;
        obj.QuestIndex = this.questIndex;
        obj.ActionStrings = new();
        obj.ActionParameters = new();
        this.eventObjects[form] = obj;
        return obj;
    }

    /// <summary>
    /// Creates one script per alias-attached instance-quest VMAD entry, finding its type by the
    /// script name with colons removed and lowercased; names with no ScriptBase type are skipped.
    /// Each instance gets a VMAD holding only its own entry.
    /// </summary>
    private void LoadAliasScripts()
    {
        foreach (var data in this.getQuest.Virtualmachineadapter?.Scripts
            ?.Where(s => s.Source == VMAD.ScriptSource.InstanceQuest && s.AttachedAliasId >= 0) ?? Array.Empty<VMAD.ScriptStruct>())
        {
            if (ScriptCache.Find(data.Scriptname.Replace(":", "").ToLowerInvariant()) is not Type type
                    || !typeof(ScriptBase).IsAssignableFrom(type))
                continue;
            VMAD one = new() { Scripts = new() { data } };
            if (Activator.CreateInstance(type, one, this.worldState) is not ScriptBase script)
                continue;
            // instanceid is not assigned until later in InitializeEvent, so HandleActivation sets
            // QuestInstanceId again before each use.
            if (script is QuestsE03A_MischiefGraffitiScript graffiti)
            {
                graffiti.QuestFormId = this.questFormID;
                graffiti.QuestInstanceId = this.instanceid;
            }
            if (!this.aliasScripts.TryGetValue(data.AttachedAliasId, out var list))
                this.aliasScripts[data.AttachedAliasId] = list = new();
            list.Add(script);
        }
    }

    private IEnumerable<T> ScriptsOf<T>() where T : class =>
        this.aliasScripts.Values.SelectMany(list => list).OfType<T>();

    /// <summary>
    /// Collects every marker of the alias's location ref type inside any specific location bound by
    /// the quest's location aliases, and maps each marker that spawns to the objective and alias. A
    /// missing alias or ref type aborts Init; markers that fail to spawn are dropped.
    /// </summary>
    private void LoadActivities(string aliasName, int objective)
    {
        var alias = this.getQuest.RefAliases.FirstOrDefault(a => a.Name == aliasName);
        uint refType = alias?.AliasLocationRefType ?? 0;
        if (refType == 0)
            throw new InvalidOperationException($"Mischief Night has no ref type for {aliasName}.");
        var bound = this.getQuest.LocAliases.Select(a => a.SpecificLocation ?? 0)
            .Where(id => id != 0).Distinct();

        var locations = bound.SelectMany(location => this.worldState.DataService
            .GetLocationRefTypeMarkers(location, new[] { refType }));
        foreach (uint form in locations.Distinct())
        {
            if (this.SpawnReference(form) is null)
                continue;
            this.activities[form] = objective;
            // alias is non-null here, because a zero ref type has already thrown.
            this.activityAlias[form] = (int)alias!.Id;
        }
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        // Joins are ignored while not running, while finishing, with no active actor, or for an
        // actor who has already joined.
        if (!this.IsRunning || this.finishing || session?.ActiveActor is null
            || this.joinedPlayers.Contains(session.ActiveActor.EntityId))
            return;
        base.ActorJoinQuest(session);

        // Pick a teller owned by someone else to copy objective states from; this is null when the
        // joiner is alone.
        var source = this.story!.ActiveParticipants
            .FirstOrDefault(t => t.OwningPlayer != session.ActiveActor.EntityId);
        var teller = this.story.Join(session);
        if (teller is null)
            return;
        this.CatchUp(teller, source);
        this.RefreshPresentation(teller);
        // Relight already-lit fires for this session only; passing the session leaves litFires
        // unchanged.
        foreach (uint form in this.litFires)
            ToggleFire(this.worldState.ObjectManager[form], true, session);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        this.story?.Leave(session?.ActiveActor);
        if (session?.ActiveActor is not null)
            this.ClearPlayerState(session.ActiveActor.EntityId);
        base.ActorExitQuest(session);
    }

    public override void PurgePlayer(uint entityId)
    {
        // Only the entity ID is known here, so the teller is found by its owner to get the actor
        // that Leave needs.
        var teller = this.story?.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer == entityId);
        this.story?.Leave(teller?.OwnerActor);
        this.ClearPlayerState(entityId);
        base.PurgePlayer(entityId);
    }

    private void ClearPlayerState(uint player)
    {
        // Drops per-player graffiti script state when a player leaves or is purged.
        foreach (var script in this.ScriptsOf<QuestsE03A_MischiefGraffitiScript>())
            script.Forget(player);
    }

    /// <summary>
    /// A participant has a session, is in this event's player set and stands in Appalachia; the
    /// check fails whenever the event is not running or is finishing.
    /// </summary>
    private bool Participant(Actor? actor) => this.IsRunning && !this.finishing
        && actor?.Session is not null && this.players.Contains(actor.EntityId)
        && actor.LocationId == WorldState.Appalachia;

    public override void HandleActivation(TesObject? obj, Actor? actor = null)
    {
        // Activations by non-participants, or from more than 1024 units away, are ignored. Pyres
        // are checked before activities.
        if (obj is null || !this.Participant(actor) || Vector3.DistanceSquared(
            actor!.Position, obj.Position) > 1024f * 1024f)
            return;
        // Use the entity ID when it is a cached form, otherwise the object's original form ID, so
        // either key resolves to the same pyre or activity.
        uint form = this.eventObjects.ContainsKey(obj.EntityId) ? obj.EntityId : obj.originalFormID;
        int pyre = Array.IndexOf(this.pyres, form);
        if (pyre >= 0)
        {
            // LightPyre decides whether this pyre may be lit now; if it refuses, nothing changes.
            if (!this.state.LightPyre(pyre))
                return;
            ToggleFire(obj, true);
            // While Phase is below 3, restart JES-2R's stuck timer and spawn that phase's patrol;
            // otherwise spawn the Elite wave and the boss wave.
            if (this.state.Phase < 3)
            {
                this.travelStartedAt = this.runtime;
                this.SpawnWave(Patrols[this.state.Phase]);
            }
            else
            {
                this.SpawnWave("Elite");
                // Without a boss the event could never complete through kills, so the state is
                // failed.
                if (!this.SpawnWave("Elite Boss", true))
                    this.state.Fail(9991);
                // The nuke zone test uses only the pyre's X and Y.
                if (this.worldState.NukeZones.IsPointInAnyNukeZone(
                    new System.Numerics.Vector2(obj.Position.X, obj.Position.Y)))
                    this.SpawnWave("Glowing Ones");
            }
            this.Synchronize();
            return;
        }
        // An activity needs a known marker, an objective open in the current phase, and scripts on
        // its alias.
        if (!this.activities.TryGetValue(form, out var objective) || !this.ActivityAllowed(objective)
            || !this.aliasScripts.TryGetValue(this.activityAlias[form], out var scripts))
            return;
        foreach (var script in scripts.OfType<QuestsE03A_MischiefGraffitiScript>())
            script.QuestInstanceId = this.instanceid;
        // The first on-activate script that accepts the activation wins. A used bonfire is
        // recorded as lit, and the player gets the perk fanfare.
        foreach (var script in scripts.OfType<Quests_DefaultProgressBarCollAliasOnActivate>())
        {
            if (script.OnMemberActivated(this, actor!, this.eventObjects[form], form))
            {
                if (objective == 70 && script.WasUsed(form))
                    this.litFires.Add(this.eventObjects[form].EntityId);
                this.Fanfare(actor);
                break;
            }
        }
        this.Synchronize();
    }

    bool IProgressBarHost.IsStageDone(ushort stage) => this.state.History.Contains(stage);

    bool IProgressBarHost.AddProgress(uint source, float percent, bool repeatable)
    {
        // Synchronizes only when the state accepts the credit.
        if (!this.state.Credit(source, percent, repeatable))
            return false;
        this.Synchronize();
        return true;
    }

    void IProgressBarHost.CompleteObjective(short objective) =>
        this.story?.CompleteObjective(objective);

    /// <summary>
    /// Returns a snapshot list of every activity marker loaded from the given alias.
    /// </summary>
    IReadOnlyCollection<uint> IProgressBarHost.CollectionMembers(int aliasId) =>
        this.activityAlias.Where(pair => pair.Value == aliasId).Select(pair => pair.Key).ToList();

    /// <summary>
    /// A marker counts as used when any collection script on its alias reports it; markers outside
    /// activities are never used.
    /// </summary>
    private bool WasUsed(uint reference) => this.activityAlias.TryGetValue(reference, out var id)
        && this.aliasScripts.TryGetValue(id, out var scripts)
        && scripts.OfType<Quests_DefaultProgressBarCollAlias>().Any(s => s.WasUsed(reference));

    /// <summary>
    /// Bonfires (70) open only in phase 0, graffiti (90) only in phase 1, treat bowls (80) in
    /// phases 1 and 2, and fork boxes (100) only in phase 2. Any other objective, a finished state,
    /// or progress at 100 closes everything.
    /// </summary>
    private bool ActivityAllowed(int objective) =>
        !this.state.Finished && this.state.Progress < 100f
            && objective switch
            {
                90 => this.state.Phase == 1,
                80 => this.state.Phase is 1 or 2,
                70 => this.state.Phase == 0,
                _ => objective == 100 && this.state.Phase == 2,
            };

    private void OnActorDeath(Actor victim, Actor killer)
    {
        if (!this.IsRunning || this.finishing || victim is null)
            return;
        // A boss death is handled first, whoever the killer was, and the last tracked boss
        // completes the state. A boss that is not the last falls through to kill scoring.
        if (this.bosses.Remove(victim.EntityId) && this.bosses.Count == 0)
        {
            this.state.Complete();
            this.Synchronize();
            return;
        }
        // Other kills score only for a participant killer, with the victim in Appalachia within
        // the exit radius of the root.
        if (!this.Participant(killer) || victim.LocationId != WorldState.Appalachia
            || Vector3.DistanceSquared(victim.Position, this.eventObjects[this.qpRoot].Position)
                > this.ExitRadius * this.ExitRadius)
            return;
        foreach (var script in this.ScriptsOf<Quests_DefaultProgressBarCollAliasOnKill>())
            script.OnKill(this, killer, victim);
    }

    private void OnDestructibleDestroyed(TesObject obj, uint attacker)
    {
        var killer = this.worldState.ActorManager.GetActor(attacker);
        // Uses the same participant and area checks as kills; Participant also rejects calls while
        // the event is not running or is finishing.
        if (!this.Participant(killer) || obj.LocationId != WorldState.Appalachia
            || Vector3.DistanceSquared(obj.Position, this.eventObjects[this.qpRoot].Position)
                > this.ExitRadius * this.ExitRadius)
            return;
        foreach (var script in this.ScriptsOf<Quests_DefaultProgressBarCollAliasOnDestructibleDestroyed>())
            script.OnDestroyed(this, killer, obj);
    }

    /// <summary>
    /// Spawns a plan wave at the REFR behind its spawn-area alias. It returns false when the wave,
    /// alias or marker is missing, or when nothing spawned. Spawned actors are tracked for cleanup,
    /// and boss waves also fill bosses.
    /// </summary>
    private bool SpawnWave(string id, bool boss = false)
    {
        var wave = this.plan.WaveById(id);
        if (wave is null)
            return false;
        uint marker = this.getQuest.RefAliases.FirstOrDefault(a => a.Id == wave.SpawnAreaAlias)?.ForcedReference ?? 0;
        if (this.worldState.DataService.Get<REFR>(marker) is null)
            return false;
        var actors = EncounterWaveSpawner.Spawn(this.worldState, wave, this.worldState.DataService.Get<REFR>(marker)!.Position.ToVector3(),
            WorldState.Appalachia, null, true);
        this.spawnedActors.AddRange(actors);
        if (boss)
        {
            foreach (var actor in actors)
                this.bosses.Add(actor.EntityId);
        }
        return actors.Count > 0;
    }

    private float travelStartedAt;
    private const float SceneTakeoverSeconds = 3f;
    private const float StuckSeconds = 10;

    public override void Tick(float deltaTime)
    {
        if (!this.IsRunning || this.finishing)
            return;
        base.Tick(deltaTime);
        this.runtime += deltaTime;
        // Snapshot the stage and arrival flag so that changes made during this tick can be
        // detected below.
        ushort stage = this.state.Stage;
        bool arrived = this.state.Arrived;
        // JES-2R counts as arrived within 256 units of either the phase's offset marker or its
        // package marker.
        if (this.state.Phase is >= 0 and < 3 && !arrived)
        {
            foreach (string alias in new[] { TravelMarkers[this.state.Phase], PackageMarkers[this.state.Phase] })
            {
                if (this.worldState.DataService.Get<REFR>(this.Reference(alias)) is REFR reference
                    && Vector3.DistanceSquared(this.jes2r.Position, reference.Position.ToVector3()) <= 256f * 256f)
                {
                    this.state.ReachPyre(this.state.Phase);
                    break;
                }
            }
        }

        // Only an idle JES-2R whose travel has stalled gets corrective steering.
        if (this.state.Phase is >= 0 and < 3 && !this.state.Arrived
            && this.runtime - this.travelStartedAt >= StuckSeconds)
        {
            var jesAi = this.jes2r!.AI;
            if (jesAi is not null && !jesAi.SceneOwnsMovement && !jesAi.Walker.IsTravelling
                && !jesAi.Combat.HasTarget)
            {
                // The stuck timer resets on each nudge, so a JES-2R who stays idle is sent on
                // again every 10 seconds.
                this.travelStartedAt = this.runtime;
                Logging.Write(LogLevel.Always, "Mischief: JES-2R stopped short of pyre {0} at {1} — sending him on",
                    this.state.Phase, this.jes2r.Position);
                jesAi.SetMoveToTarget(this.Reference(PackageMarkers[this.state.Phase]));
            }
        }
        this.state.Tick(deltaTime);
        // On the tick that arrival flips, whether by marker distance or inside state.Tick, JES-2R
        // is placed exactly on the phase's offset marker.
        if (!arrived && this.state.Arrived)
        {
            REFR? target = this.worldState.DataService.Get<REFR>(
                this.Reference(TravelMarkers[this.state.Phase]));
            if (target is not null)
                this.jes2r.SetPosition(target.Position.ToVector3(), this.jes2r.Rotation, this.jes2r.LocationId);
        }
        // Synchronize runs only on a change; a finished state always syncs, which ends the event.
        if (stage != this.state.Stage || arrived != this.state.Arrived || this.state.Finished)
            this.Synchronize();

        // Keep the arena populated without ever trampling a live patrol squad.
        if (this.state.Phase is >= 0 and < 3 && this.state.Progress < 100f && !this.state.Finished)
        {
            // patrolDelay keeps growing while a squad lives. For example, after a 30-second fight
            // the next wave spawns on the first tick after the last spawned actor dies or is
            // deleted.
            this.patrolDelay += deltaTime;
            if (this.patrolDelay >= 5f && !this.spawnedActors.Any(a => !ReferenceEquals(a, this.jes2r)
                && !a.IsDead && !a.Deleted))
            {
                this.patrolDelay = 0f;
                this.SpawnWave(Patrols[this.state.Phase]);
            }
        }
    }

    private void Synchronize()
    {
        if (this.finishing)
            return;
        // Each history entry is sent to the StoryTeller exactly once, in order, however often
        // Synchronize runs.
        while (this.synchronizedHistory < this.state!.History.Count)
        {
            // A terminal StoryTeller stage halts the script; its quest reward
            // cannot be allowed to depend on that remote's continued execution.
            ushort history = this.state.History[this.synchronizedHistory++];
            if (history == 9000)
                this.PayRewards();
            this.story!.SetStage(history, this.state.RemainingMs);
        }
        foreach (var teller in this.story!.ActiveParticipants)
            this.RefreshPresentation(teller);
        // Only the next pyre can be lit: pyre 0 while Phase is negative, otherwise pyre Phase+1
        // once ReadyForPyre. For example, Phase 1 with ReadyForPyre opens only pyre 2. Nothing
        // opens once the state is finished.
        for (int i = 0; i < this.pyres.Length; i++)
            this.eventObjects[this.pyres[i]].CanActivate = !this.state.Finished
                && i == this.state.Phase + 1 && (this.state.Phase < 0 || this.state.ReadyForPyre);
        // Activity markers are usable only while their objective is open and they have not been
        // used.
        foreach (var activity in this.activities)
            this.eventObjects[activity.Key].CanActivate = this.ActivityAllowed(activity.Value)
                && !this.WasUsed(activity.Key);
        // FinishEvent sets finishing, so any later Synchronize returns at once.
        if (this.state.Finished)
            this.FinishEvent();
    }

    /// <summary>
    /// Brings a new teller up to date: every history stage is marked, then objective states are
    /// copied from another participant. When the joiner is alone and has touched no objective, the
    /// stage fragments are replayed instead.
    /// </summary>
    private void CatchUp(StoryTeller.StoryTeller teller, StoryTeller.StoryTeller? source)
    {
        foreach (var history in this.state!.History)
            teller.MarkVirtualStage(history);
        if (source is null)
        {
            // With no other participant to copy from, replay the stage fragments
            // for a teller that has not touched any objective yet.
            if (!this.getQuest.Objectives.Any(
                    o => teller.ObjectiveState((short)o.Index) != QuestObjectiveState.None))
            {
                // Iterates a copy of the history so the replay cannot disturb the enumeration.
                foreach (var history in this.state.History.ToList())
                    teller.ReplayStageFragment(history);
            }
            return;
        }
        // Completed objectives are sent as their last display and the others as first display, so
        // the joiner sees the same states.
        var transitions = new List<ValueTuple<short, QuestObjectiveState, QuestObjectiveInstanceEvent>>();
        foreach (var objective in this.getQuest!.Objectives)
        {
            short id = (short)objective.Index;
            var state = source.ObjectiveState(id);
            if (state != QuestObjectiveState.None)
                transitions.Add((id, state, state.HasFlag(QuestObjectiveState.Completed)
                    ? QuestObjectiveInstanceEvent.LastDisplay
                    : QuestObjectiveInstanceEvent.FirstDisplay));
        }
        if (transitions.Count > 0)
            teller.SetObjectives(transitions, 0, false);
    }

    private void RefreshPresentation(StoryTeller.StoryTeller teller)
    {
        // The phase objectives are 30, 32 and 34, and the bar byte is Progress times 2.55 rounded,
        // so 40 gives 102 and 100 gives 255.
        if (this.state.Phase is >= 0 and < 3
            && teller.ObjectiveState((short)(30 + this.state.Phase * 2)) == QuestObjectiveState.Displayed)
            teller.SetObjectiveBatch(new() { (short)QuestObjectiveState.Displayed },
                new() { (short)(30 + this.state.Phase * 2) },
                new() { (short)QuestObjectiveInstanceEvent.FirstDisplay }, 0, false,
                0, (byte)Math.Clamp(MathF.Round(this.state.Progress * 2.55f), 0, 255));
        // Objective 5 points at the start pyre before phase 0 and objective 10 at the next pyre
        // once ready; 20 always follows JES-2R, and 40 lists the live bosses.
        if (this.state.Phase < 0)
            teller.SetObjectiveTargetReferences(5, [this.pyres[0]]);
        if (this.state.ReadyForPyre)
            teller.SetObjectiveTargetReferences(10, [this.pyres[this.state.Phase + 1]]);
        teller.SetObjectiveTargetReferences(20, [this.jes2r!.EntityId]);
        this.RefreshActivityBars(teller);
        if (this.bosses.Count > 0)
            teller.SetObjectiveTargetReferences(40, this.bosses);
        // The HUD timer shows the pyre countdown while a pyre is waiting to be lit, and the
        // event's remaining time otherwise.
        teller.RefreshHud(this.story!.CurrentStage,
            this.state.ReadyForPyre ? this.state.PyreRemainingMs : this.state.RemainingMs);
    }

    bool IProgressBarHost.CanUse(Actor actor, int objective) =>
        this.Participant(actor) && this.ActivityAllowed(objective == 0 ? 90 : objective);

    void IProgressBarHost.Changed() => this.Synchronize();

    /// <summary>
    /// The native engine credit for a local Mischief Night member contribution.
    /// </summary>
    private void Fanfare(Actor? actor)
    {
        // Only players with an account session get the fanfare, and it is queued to that session
        // alone.
        if (actor?.Session is AccountSession session)
            this.worldState.QueueService.Queue(session,
                MessageTransformer.New<DoPerkFanFareMessage>(message =>
                {
                    message.PerkId = MischiefFanfarePerkIndex;
                    message.IsRicochet = false;
                }));
    }

    /// <summary>
    /// Each displayed activity objective gets a bar of used markers over total, scaled to 255; for
    /// example, 3 of 8 gives round(95.625) = 96. Objectives with no markers are skipped.
    /// </summary>
    private void RefreshActivityBars(StoryTeller.StoryTeller teller)
    {
        foreach (int objective in new[] { 70, 80, 90, 100 })
        {
            if (teller.ObjectiveState((short)objective) != QuestObjectiveState.Displayed)
                continue;
            var refs = this.activities.Where(pair => pair.Value == objective).Select(pair => pair.Key).ToList();
            if (refs.Count == 0)
                continue;
            int done = refs.Count(this.WasUsed);
            teller.SetObjectiveBatch(new() { (short)QuestObjectiveState.Displayed }, new() { (short)objective },
                new() { (short)QuestObjectiveInstanceEvent.FirstDisplay }, 0, false, 0,
                (byte)Math.Clamp(MathF.Round(done * 255f / refs.Count), 0, 255));
        }
    }

    private void ToggleFire(TesObject? obj, bool lit, AccountSession? session = null)
    {
        // litFires tracks only broadcast changes; a call scoped to one session just replays a fire
        // to that player.
        if (session is null)
        {
            if (lit)
                this.litFires.Add(obj!.EntityId);
            else
                this.litFires.Remove(obj!.EntityId);
        }
        QuestsE03A_MischiefBonfireScript.Toggle(this.worldState, obj, lit, session);
    }

    /// <summary>
    /// Grants the stage 9000 authored reward to each current participant, once per event.
    /// </summary>
    private void PayRewards()
    {
        if (this.rewardsPaid)
            return;
        this.rewardsPaid = true;
        foreach (var teller in this.story!.ActiveParticipants)
        {
            var reward = this.GrantAuthoredReward(teller.OwnerActor, 9000);
            this.story.SendRewards(teller.OwnerActor, reward.Item1,
                reward.Item2, reward.Item3);
        }
    }

    private void FinishEvent()
    {
        this.finishing = true;
        // The quest completes when the final stage is 9000 and fails otherwise; with no
        // participants left, neither is sent before the event is retired.
        if (this.story!.ActiveParticipants.Any())
        {
            if (this.state.Stage == 9000)
                this.story.CompleteQuest();
            else
                this.story.FailQuest();
        }
        this.RetireEvent();
    }

    public override void Dispose()
    {
        // Stop the event first, then revert the world in order: handlers, fires and activation,
        // enabled references, season links, spawned actors, player sets and script-toggled
        // references.
        this.IsRunning = false;
        this.finishing = true;
        // Handlers are detached only if InitializeEvent attached them.
        if (this.subscribed)
        {
            this.worldState.EventService.UnsubscribeActorDeath(this.OnActorDeath);
            this.worldState.ObjectManager.DestructibleDestroyed -= this.OnDestructibleDestroyed;
            this.subscribed = false;
        }
        foreach (var entry in this.eventObjects)
        {
            // Pyres and bonfire markers are put out, and pyre and activity markers are disabled
            // again; other cached references, such as the root, keep their enabled state.
            if ((this.pyres.Contains(entry.Key) || this.activities.GetValueOrDefault(entry.Key) == 70))
                ToggleFire(entry.Value, false);
            entry.Value.CanActivate = false;
            if (this.pyres.Contains(entry.Key) || this.activities.ContainsKey(entry.Key))
                this.worldState.CellManager.SetWorldReferenceEnabled(entry.Key, false);
        }
        foreach (uint form in this.enabledVisuals)
            this.worldState.CellManager.SetWorldReferenceEnabled(form, false);
        this.worldState.CellManager.SetWorldReferenceEnabled(DressingMarker, false);
        this.worldState.StoryTellers.ApplyGlobalEnableLinks(MischiefSeasonGlobal);
        foreach (var actor in this.spawnedActors)
        {
            // Only live, undeleted spawned actors are deleted, and JES-2R is among them.
            if (!actor.Deleted && !actor.IsDead)
                actor.Delete();
        }
        this.playersExitingEvent.Clear();
        this.players.Clear();
        this.joinedPlayers.Clear();
        // Reverse each on-activate script's reference toggles; activity markers the script
        // disabled stay disabled, since they were just turned off above.
        foreach (var script in this.ScriptsOf<Quests_DefaultProgressBarCollAliasOnActivate>())
        {
            foreach (uint form in script.EnabledRefs)
                this.worldState.CellManager.SetWorldReferenceEnabled(form, false);
            foreach (uint form in script.DisabledRefs.Where(form => !this.activities.ContainsKey(form)))
                this.worldState.CellManager.SetWorldReferenceEnabled(form, true);
        }
        this.aliasScripts.Clear();
        this.spawnedActors.Clear();
        this.worldState.StoryTellers.RemovePublicEvent(this.questIndex);
        base.Dispose();
    }
}
