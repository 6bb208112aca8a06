/*
 * Runs one team's raid inside an instanced vault cell as a public event quest. A subclass fills
 * PendingContext and then calls BeginRaid from its Start override. BeginRaid takes the context,
 * resolves or spawns the root marker, registers the event with the event quest manager and story
 * tellers, fills aliases, sets the instance's marker groups, enrolls the team and sets the
 * difficulty stage. RunBriefing pauses the clock until a scene callback or its fallback calls
 * EndBriefing, which opens the gear room bulkheads and resumes the clock. Tick counts down and
 * fails the raid on expiry or a team wipe; CompleteMission and FailMission end it once and report
 * to the controller. Shown objectives and text variables are kept here so late joiners get them
 * replayed.
 */
namespace Server76.Logic.QuestsContainer;

using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.Quest.Base;

/// <summary>
/// Common shell for the vault raid quests. A subclass describes one raid:
/// its time limit per difficulty and how it ends. The shell owns the life of
/// the raid: the per team quest instance, the difficulty stage, the briefing,
/// the objectives and the wall clock.
/// </summary>
public abstract class VaultMissionBase : EventQuestBase
{
    /// <summary>
    /// Hands a freshly created raid its instance, difficulty and team. It is
    /// consumed (and cleared) by <see cref="BeginRaid"/>.
    /// </summary>
    internal static VaultRaidContext PendingContext;

    /// <summary>
    /// Indexed by Difficulty, which BeginRaid clamps to 0..2, so the lookup stays inside these
    /// three entries.
    /// </summary>
    public static readonly String[] DifficultyNames = { "Novice", "Standard", "Expert" };

    /// <summary>
    /// Base of the three completion reward stages: PayDifficultyReward adds Difficulty, giving
    /// 1011, 1012 or 1013, exactly the range CompletionRewardGate limits.
    /// </summary>
    const UInt16 CompletionRewardNovice = 1011;

    /// <summary>
    /// Created in BeginRaid; ActorJoinQuest fetches it by quest index if it is still null. Most
    /// calls go through ?. so they do nothing while it is unset.
    /// </summary>
    protected StoryTellerPublicEvent story;

    /// <summary>
    /// BeginRaid calls this only when Difficulty is above 0, so difficulty 0 never gets a clock. A
    /// result of 0 or less also never counts down, because Tick and RemainingMs act only on a
    /// positive value.
    /// </summary>
    protected abstract float InitialSeconds(int difficulty);

    /// <summary>The briefing scene played for every team member.</summary>
    protected virtual uint BriefingSceneId => questFormID == 0x0005A240u
        ? 0x00455950u
        : 0x003F5E40u;

    /// <summary>
    /// Ended is set by CompleteMission, FailMission and Shutdown; Succeeded is set only by
    /// CompleteMission.
    /// </summary>
    public Boolean Ended => ended;
    public Boolean Succeeded { get; private set; }

    /// <summary>The world instance (cell) this raid lives in; 0 ==> not yet started.</summary>
    public UInt32 Instance => RaidInstance;

    /// <summary>
    /// Compared against ids masked with 0xFFFFC000 in Normalize and ButtonAllowed, so those checks
    /// treat ids sharing its upper bits as belonging to this raid.
    /// </summary>
    protected UInt32 RaidInstance;
    /// <summary>
    /// Also used as a stage number in BeginRaid and as the reward stage offset.
    /// </summary>
    protected Int32 Difficulty;

    /// <summary>
    /// The team, captured when the raid is armed. When empty, every player
    /// is treated as the team.
    /// </summary>
    protected readonly HashSet<UInt32> Team = new();

    /// <summary>
    /// Taken from the context and told about the outcome through MissionEnded; stays null when no
    /// context was pending.
    /// </summary>
    VaultRaidController controller;
    /// <summary>
    /// -1 means untimed: Tick skips the countdown and ExtendTimer refuses to add time.
    /// </summary>
    Double timeLeftSeconds = -1;
    /// <summary>
    /// Set for the briefing; while true, Tick neither counts down nor advances the HUD refresh
    /// accumulator.
    /// </summary>
    Boolean timerPaused;
    /// <summary>
    /// Seconds since the last periodic HUD refresh; Tick resets it to 0 once it reaches 30.
    /// </summary>
    Double hudRefreshAccumulator;
    /// <summary>Authored RefAlias targets in the running instance.</summary>
    readonly Dictionary<UInt32, UInt32> authoredAliasRefs = new();
    /// <summary>
    /// A list keeps display order for replay to late joiners. Completed objectives stay in it, and
    /// doneObjectives marks which ones are done.
    /// </summary>
    readonly List<Int16> shownObjectives = new();
    readonly HashSet<Int16> doneObjectives = new();
    /// <summary>
    /// Keyed by the variable's index in the quest's QTVR_Variables; replayed in full to late
    /// joiners.
    /// </summary>
    readonly Dictionary<UInt32, Single> questVariables = new();
    /// <summary>
    /// One animation per door entity id, so reopening a door reuses the same animation object and
    /// its revision counter.
    /// </summary>
    readonly Dictionary<UInt32, VaultGearDoorAnimation> bulkheadAnimations = new();

    /// <summary>
    /// The remaining time in milliseconds, or 0 when no time limit applies.
    /// </summary>
    protected UInt32 RemainingMs()
        => timeLeftSeconds > 0 ? (UInt32)(timeLeftSeconds * 1000) : 0;

    /// <summary>
    /// Latches true and blocks any second CompleteMission or FailMission as well as further Tick
    /// work.
    /// </summary>
    Boolean ended;
    Boolean briefingOver;

    /// <summary>
    /// Starts the raid session. Call from the subclass Start() override after
    /// arming the instance; returns false if the quest root marker could not
    /// be resolved (message already logged).
    /// </summary>
    protected Boolean BeginRaid() {
        // The static slot is cleared as it is read, so a later raid cannot pick up this context.
        // Without a context the raid keeps instance 0, difficulty 0 and an empty team, which means
        // every player counts as the team.
        var context = PendingContext;
        PendingContext = null;
        if (context != null) {
            RaidInstance = context.Instance;
            // For example, a context difficulty of 5 becomes 2 and -1 becomes 0, which keeps the
            // DifficultyNames lookup valid.
            Difficulty = Math.Clamp(context.Difficulty, 0, 2);
            controller = context.Controller;
            foreach (var id in context.Team) Team.Add(id);
        }

        // EntryRadius is also sent to each joiner as ClosestQPRootActivityRadius in
        // ActorJoinQuest.
        EntryRadius = 5000;
        ExitRadius = -1;

        currentStage.Add(startStage);

        // The authored root is mapped to its live instanced copy and looked up only when an
        // instance exists. If that fails, a marker is spawned; if both fail, the method returns
        // before any event is registered.
        var value = Live(this.qpRoot);
        var marker = RaidInstance != 0 ? worldState.ObjectManager[value]
            : null;
        marker ??= SpawnQuestRootMarker();
        if (marker is null) {
            Logging.Write(LogLevel.Information,
                "{0}: unable to start; instance-enable marker 0x{1:X8} did not resolve.",
                GetType().Name, this.qpRoot);
            return false;
        }
        // qpRoot now holds the live entity id, which ActorJoinQuest later writes into each
        // joiner's snapshot.
        this.qpRoot = marker.EntityId;

        // The event must be registered first, because instanceid is read back from the manager and
        // then passed to StartPublicEvent.
        worldState.EventQuestManager.PublicEvent(
            this.questFormID, this.questIndex, marker.EntityId, true,
            this.startStage, new List<UInt16> { this.startStage },
            false, false,
            new List<Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget>(),
            18000u, true);
        this.instanceid = worldState.EventQuestManager[this.questIndex].QuestInstanceId;
        // TryAdd leaves an existing entry for this index in place. ButtonAllowed finds running
        // raids through this dictionary.
        worldState.QuestManager.ActiveEventQuests.TryAdd(this.questIndex, this);
        story = worldState.StoryTellers.StartPublicEvent(
            this.questIndex, this.questFormID, instanceid, startStage, 0u, true);
        // Runs after StartPublicEvent because it fills aliases on story.
        FillRaidAliases();

        // Enable the instance's marker groups; this raid's own marker is
        // handled last and is the only one switched on.
        if (RaidInstance != 0) {
            // Falls back to getQuest when the ESM is absent or returns no record.
            var quest = worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST")
                        ?? getQuest;
            var ownMarker = GetType().Name + "_InstanceEnableMarker";
            // Ordering by a bool key puts false before true, which is how the own marker ends up
            // last. Markers whose location alias lacks a specific location or ref type are
            // skipped, and unresolved references (0) are skipped too.
            foreach (var enableMarker in quest.RefAliases
                         .Where(a => a.Name?.EndsWith("_InstanceEnableMarker", StringComparison.Ordinal) == true)
                         .OrderBy(a => a.Name == ownMarker)) {
                var location = quest.LocAliases.FirstOrDefault(l =>
                    l.Id == enableMarker.AliasReference);
                if (location?.SpecificLocation > 0 && enableMarker.AliasLocationRefType > 0) {
                    var reference = PowerPlantMaster.ResolveLocationMarker(
                        worldState, location.SpecificLocation.Value,
                        enableMarker.AliasLocationRefType.Value);
                    if (reference != 0)
                        worldState.CellManager.TrySetInstancedEnableGroup(
                            RaidInstance, reference, enableMarker.Name == ownMarker);
                }
            }
        }

        // Stage rewards are paid, but each one passes through CompletionRewardGate per actor.
        story.PaysStageRewards = true;
        story.RewardGate = CompletionRewardGate;

        // Team ids with no peer actor or no session are dropped; ActorJoinQuest applies the team
        // filter again.
        foreach (var session in Team.Count > 0
                     ? Team.Select(id => worldState.ActorManager.GetPeerActor(id)?.Session)
                           .Where(s => s is not null).ToList()
                     : worldState.ActorManager.GetPeers().ToList())
            ActorJoinQuest(session);
        // Set only after everyone is enrolled; Tick does nothing until it is true.
        IsRunning = true;

        // The difficulty itself is set as a stage. For example, Difficulty 1 sets stage 1 and
        // starts the clock at InitialSeconds(1), while Difficulty 0 sets stage 0 and leaves the
        // clock at -1.
        story.SetStage((UInt16)Difficulty, 0);
        if (Difficulty > 0)
            timeLeftSeconds = InitialSeconds(Difficulty);

        Logging.Write(LogLevel.Information, "{0}: raid started in instance 0x{1:X8} on {2} for {3} player(s){4}.",
            GetType().Name, RaidInstance,
            DifficultyNames[Difficulty], Team.Count,
            timeLeftSeconds > 0 ? $", {timeLeftSeconds:0}s on the clock" : ", untimed");
        return true;
    }

    /// <summary>
    /// Location aliases are filled with their cell, and DifficultyModeLoc gets the difficulty's
    /// location instead. Ref aliases take their forced reference or a marker resolved through their
    /// location alias. Each filled ref alias is stored as an authored id but given to the story as
    /// its live id.
    /// </summary>
    void FillRaidAliases() {
        var quest = worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST")
                    ?? getQuest;
        foreach (var authored in quest.LocAliases ?? new List<LocationAlias>()) {
            var cell = authored.Name == "DifficultyModeLoc"
                ? DifficultyLocation(Difficulty)
                : authored.SpecificLocation.GetValueOrDefault();
            if (cell != 0) story.FillAlias(authored.Id, cell, cell);
        }
        foreach (var alias in quest.RefAliases ?? new List<RefAlias>()) {
            uint reference = alias.ForcedReference.GetValueOrDefault();
            // Picks whichever team id the HashSet yields first. With an empty team this is 0, so
            // resolution falls through to the location lookup.
            if (alias.Name == "StartingPlayer")
                reference = Team.FirstOrDefault();
            if (reference == 0 && alias.AliasReference is >= 0
                && alias.AliasLocationRefType > 0) {
                var target = quest.LocAliases?.FirstOrDefault(l =>
                    (Int32)l.Id == alias.AliasReference);
                if (target?.SpecificLocation > 0)
                    reference = PowerPlantMaster.ResolveLocationMarker(
                        worldState, target.SpecificLocation.Value,
                        alias.AliasLocationRefType.Value);
            }
            if (reference != 0) {
                // Keeps the authored id so AuthoredAliasRef can map an alias back, while the story
                // gets the live copy from Live.
                authoredAliasRefs[alias.Id] = reference;
                story.FillAlias(alias.Id, Live(reference), 0,
                    alias.DisplayName.GetValueOrDefault());
            }
        }
    }

    /// <summary>The authored form an alias is bound to in this instance.</summary>
    protected UInt32 AuthoredAliasRef(Int32 aliasId)
        => aliasId >= 0 && authoredAliasRefs.TryGetValue((UInt32)aliasId, out var r) ? r : 0;

    /// <summary>
    /// Whether a vault button may be used while this raid runs.
    /// </summary>
    protected virtual Boolean AllowsVaultButton(UInt32 authoredButton) => true;

    /// <summary>
    /// Vault interaction gate: a running raid in the button's vault may
    /// declare the button inert.
    /// </summary>
    internal static Boolean ButtonAllowed(WorldStateService world, TesObject button) {
        // Null inputs and locations below 0xFC000000 are always allowed. Masking with 0xFFFFC000
        // clears the low 14 bits, so location 0xFC004123 is compared as 0xFC004000 with each
        // raid's masked instance.
        if (world?.QuestManager is not { } quests || button == null
            || button.LocationId < 0xFC000000u) return true;
        var vault = button.LocationId & 0xFFFFC000u;
        // The button's original form is preferred over its reference form when asking the raid.
        var model = button.originalFormID != 0 ? button.originalFormID
            : button.ReferenceFormID;
        // Any single running, unended raid in the same masked vault that rejects the model is
        // enough to block the button.
        foreach (var raid in quests.ActiveEventQuests.Values.OfType<VaultMissionBase>()) {
            if (raid.IsRunning && !raid.Ended && raid.RaidInstance != 0
                && (raid.RaidInstance & 0xFFFFC000u) == vault
                && !raid.AllowsVaultButton(model))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Removes a fixed gate in this raid's own instance, enabling its
    /// instanced copy first when it is not loaded yet.
    /// </summary>
    protected Boolean RemoveInstancedGate(UInt32 authoredGate, String why) {
        // Returns false for a zero gate, no instance, or a gate that cannot be loaded. It returns
        // true when the gate was already deleted or is deleted now.
        if (authoredGate == 0 || RaidInstance == 0)
            return false;
        var gate = worldState.ObjectManager.GetByOriginalFormId(authoredGate, RaidInstance);
        // When not found by original form id, the instanced reference is enabled first so the
        // object exists, and then it is fetched by its instanced id.
        if (gate is null && worldState.CellManager.TryGetInstancedId(RaidInstance, authoredGate, out var id)) {
            worldState.CellManager.TrySetInstancedReferenceEnabled(RaidInstance, authoredGate, true);
            gate = worldState.ObjectManager[id];
        }
        if (gate is null) {
            Logging.Write(LogLevel.Information,
                "{0}: gate 0x{1:X8} ({2}) is not loaded in 0x{3:X8}.",
                GetType().Name, authoredGate, why, RaidInstance);
            return false;
        }
        // An already deleted gate counts as success, so repeat calls neither delete again nor log.
        if (gate.Deleted) return true;
        gate.Delete(null, true);
        gate.IsActivated = true;
        Logging.Write(LogLevel.Information, "{0}: opened gate 0x{1:X8} -> 0x{2:X8} ({3}).",
            GetType().Name, authoredGate, gate.EntityId, why);
        return true;
    }

    /// <summary>The location filled into the DifficultyModeLoc alias.</summary>
    internal static UInt32 DifficultyLocation(Int32 difficulty) => difficulty switch {
        1 => 0x004177A0u,
        2 => 0x004177A1u,
        _ => 0x0041779Fu,
    };

    public override void ActorJoinQuest(NetworkHandling.AccountSession session) {
        var actor = session?.ActiveActor;
        // A raid instance is only ever joined by its own team.
        if (actor == null || (Team.Count > 0 && !Team.Contains(actor.EntityId)))
            return;
        // Computed before the base call, so a repeat join runs only the base logic and skips the
        // story join, HUD and replay.
        var newcomer = !joinedPlayers.Contains(actor.EntityId);
        base.ActorJoinQuest(session);
        if (!newcomer) return;
        // Fetches the story when this join happens before BeginRaid has stored it.
        story ??= worldState.StoryTellers.GetPublicEvent(questIndex);
        var teller = story?.Join(session);
        teller?.RefreshHud(story.CurrentStage, RemainingMs());
        ReplayObjectives(teller);
        // Points the joiner's private snapshot at this raid's live root marker and marks them
        // inside its bounds.
        actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            item.ClosestQPRootActivityRadius = (UInt32)EntryRadius;
            item.IsInClosestQPBounds = true;
            item.IsQPOutOfBounds = false;
        });
    }

    public override void ActorExitQuest(NetworkHandling.AccountSession session) {
        // Leaves the story before the base exit handling runs.
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    IEnumerable<StoryTeller> Participants() => story?.ActiveParticipants ?? Enumerable.Empty<StoryTeller>();

    /// <summary>
    /// Skips ids of 0 or less, done ids and already shown ids, so each objective is pushed to
    /// current participants at most once. Later joiners get it through ReplayObjectives.
    /// </summary>
    protected void ShowObjective(params Int16[] objectives) {
        foreach (var objective in objectives) {
            if (objective <= 0 || doneObjectives.Contains(objective)
                || shownObjectives.Contains(objective)) continue;
            shownObjectives.Add(objective);
            foreach (var teller in Participants())
                teller.DisplayObjective(objective, 0);
        }
    }

    protected void CompleteObjective(params Int16[] objectives) {
        // Only shown objectives count, and HashSet.Add fails on repeats, so each completes once.
        // For example, with 10 and 20 shown and 10 done, CompleteObjective(10, 20, 30) sends only
        // [20].
        var fresh = objectives.Where(o => shownObjectives.Contains(o)
            && doneObjectives.Add(o)).ToList();
        if (fresh.Count == 0) return;
        foreach (var teller in Participants())
            teller.CompleteObjectives(fresh, 0);
    }

    /// <summary>
    /// Plays the briefing scene for everyone taking part, then ends the
    /// briefing and shows <paramref name="firstObjective"/> when the scene
    /// ends. If the scene cannot be played the briefing ends at once.
    /// </summary>
    protected void RunBriefing(Int16 firstObjective) {
        // Sets stage 20, shows objective 10 and freezes the clock until EndBriefing.
        story?.SetStage(20, 0);
        ShowObjective(10);
        PauseTimer();
        var sceneId = BriefingSceneId;
        var scene = worldState.ESM?.GetRawTyped<SCEN>(sceneId, "SCEN")
                    ?? worldState.DataService.Get<SCEN>(sceneId);
        var queued = false;
        // Each participant gets a story teller for the scene's parent quest, with alias 0 set to
        // their actor, before the scene is queued for them. A null scene breaks out at once,
        // leaving queued false.
        foreach (var teller in Participants().ToList()) {
            if (scene is null) break;
            var quest = (Quests)worldState.DataService.GetQUSTIndex(scene.Parentquest);
            var storyTeller = worldState.StoryTellers.Get(teller.OwnerActor.EntityId, quest)
                              ?? worldState.StoryTellers.StartQuest(teller.OwnerActor.Session, quest, 10, null, null);
            storyTeller?.FillAlias(0, teller.OwnerActor.EntityId, 0, 0);
            queued |= worldState.DialogueManager.QueueQuestScene(
                teller.OwnerActor.Session, teller.OwnerActor.EntityId, scene.Parentquest,
                storyTeller != null && storyTeller.InstanceID > 0 ? storyTeller.InstanceID : instanceid,
                scene,
                new Dictionary<Int32, UInt32> { [0] = teller.OwnerActor.EntityId },
                () => {
                    // Every participant's scene carries this callback; the briefingOver guard lets
                    // only the first finish end the briefing, and does nothing once the raid has
                    // stopped.
                    if (!IsRunning || Ended || briefingOver) return;
                    EndBriefing();
                    ShowObjective(firstObjective);
                },
                0, UInt32.MaxValue);
        }
        // If no scene was queued for anyone, the briefing ends right away so the raid is not left
        // paused.
        if (!queued) {
            Logging.Write(LogLevel.Warning,
                "{0}: briefing scene 0x{1:X8} could not play; releasing the gear room.",
                GetType().Name, sceneId);
            EndBriefing();
            ShowObjective(firstObjective);
        }
    }

    /// <summary>True once the team has sat through the mission briefing.</summary>
    protected Boolean BriefingOver => briefingOver;

    protected void EndBriefing() {
        // Stage order here is 21, 22, then the bulkheads, 23, the timer resumes, and 30 with a HUD
        // refresh. Objective 10 completes before the subclass hook runs.
        if (briefingOver) return;
        briefingOver = true;
        story?.SetStage(21, 0);
        story?.SetStage(22, 0);
        OpenBriefingBulkheads();
        story?.SetStage(23, 0);
        ResumeTimer();
        story?.SetStage(30, 0);
        story?.RefreshHud(30, RemainingMs());
        CompleteObjective(10);
        OnBriefingEnded();
    }

    /// <summary>
    /// Subclasses hook the end of the briefing to arm their timed requirements.
    /// </summary>
    protected virtual void OnBriefingEnded() { }

    protected virtual void OpenBriefingBulkheads() {
        // Picks ref aliases whose name contains both GearRoom and Bulkhead, ignoring case.
        foreach (var alias in (worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST")
                 ?? getQuest).RefAliases.Where(a =>
                 a.Name?.Contains("GearRoom", StringComparison.OrdinalIgnoreCase) == true
                 && a.Name.Contains("Bulkhead", StringComparison.OrdinalIgnoreCase))) {
            // The door is the entity the story currently holds for the alias; an unloaded door
            // gets its instanced reference enabled and is looked up again.
            var entity = story.AliasSnapshot().FirstOrDefault(a => a.AliasId == alias.Id)?.EntityId ?? 0;
            var door = entity == 0 ? null : worldState.ObjectManager[entity]; uint instanced;
            if (door is null && entity != 0 && RaidInstance != 0 && worldState.CellManager.TryResolveInstancedForm(entity, out instanced)) { worldState.CellManager.TrySetInstancedReferenceEnabled(RaidInstance, instanced, true); door = worldState.ObjectManager[entity]; }
            if (door is null) { Logging.Write(LogLevel.Warning, "{0}: bulkhead alias {1} ({2}) has no loaded instance object: 0x{3:X8}.", GetType().Name, alias.Id, alias.Name, entity); continue; }
            // Uses the PlayAnim01 duration when one is found and positive, otherwise 5 seconds.
            var duration = 0f; worldState.ESM?.TryGetObjectAnimationDuration(door, "PlayAnim01", out duration);
            StartBulkheadOpening(door, duration > 0f ? duration : 5f);
        }
    }

    internal void StartBulkheadOpening(TesObject door, Single duration) {
        // Creates the door's animation on first use and reuses it afterward.
        if (!bulkheadAnimations.TryGetValue(door.EntityId, out var animation)) bulkheadAnimations[door.EntityId] = animation = new VaultGearDoorAnimation();
        // SetOpen gets the duration plus half a second, a timer factory and a publish callback for
        // later changes. The state is published immediately only when SetOpen returns true.
        if (!animation.SetOpen(true, duration + .5, (seconds, callback) => worldState.TimerService.CreateTimer(seconds, _ => callback(), false, true), () => PublishBulkheadState(door, animation))) return;
        PublishBulkheadState(door, animation);
    }

    void PublishBulkheadState(TesObject door, VaultGearDoorAnimation animation) {
        // Forces the door persistent and enabled, and adds the core snapshot component if it is
        // missing.
        door.IsLocationScopedPersistent = true; door.Disabled = false;
        if (!door.HasComponent<TESObjectREFRCoreSnapshotComponent>()) door.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
        door.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(component => {
            // A scale of 0 or less is sent as 1.
            component.BaseObjectID = door.ReferenceFormID; component.Scale = door.Scale <= 0 ? 1 : door.Scale;
            component.Count = 1; component.Disabled = false; animation.ApplyTo(component);
        });
        Logging.Write(LogLevel.Information, "{0}: bulkhead 0x{1:X8} in 0x{2:X8} network state {3}.", GetType().Name, door.EntityId, door.LocationId, animation.State);
        // After half a second, the script call goes to peers in the door's location, but only if
        // no newer state has bumped the revision and the raid is still running.
        var revision = animation.Revision;
        worldState.TimerService.CreateTimer(.5, _ => {
            if (animation.Revision != revision || !IsRunning || Ended) return;
            foreach (var viewer in worldState.ActorManager.GetPeers().Where(s => s.ActiveActor?.LocationId == door.LocationId))
                worldState.QueueService.Queue(viewer, MessageTransformer.New<ScriptRMIMsgToClient>(m => m.ScriptRMIMsg = new() { m_entityId = door.EntityId, m_scriptName = "VaultDefault2StateActivator", m_functionName = "OnSimpleNetworkStateSet", paramValues = new List<Tuple<Byte, Object>>() }));
        }, false, true);
    }

    /// <summary>
    /// True only while an objective is shown and not yet completed.
    /// </summary>
    protected Boolean ObjectiveShown(Int16 objective)
        => shownObjectives.Contains(objective) && !doneObjectives.Contains(objective);

    protected void SetQuestVariable(String name, Single value) {
        // Finds the variable by case-insensitive name in QTVR_Variables. An unknown name is logged
        // and ignored, and only the changed variable is sent.
        var index = getQuest?.QTVR_Variables?.FindIndex(v =>
            String.Equals(v, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (index < 0) {
            Logging.Write(LogLevel.Information, "{0}: quest has no text variable {1}.",
                GetType().Name, name);
            return;
        }
        questVariables[(UInt32)index] = value;
        var variables = new List<TextVarVal> {
            new() { Id = (UInt32)index, Value = value },
        };
        story?.SetTextVariables(variables);
        story?.RefreshHud(story.CurrentStage, RemainingMs(), variables);
    }

    /// <summary>
    /// Replays variables first, then displays every shown objective, then completes those among
    /// them that are done, so done objectives are shown before being marked complete.
    /// </summary>
    void ReplayObjectives(StoryTeller teller) {
        if (teller is null) return;
        if (questVariables.Count > 0)
            teller.SetTextVariables(questVariables.Select(kv => new TextVarVal {
                Id = kv.Key, Value = kv.Value }).ToList());
        foreach (var objective in shownObjectives) teller.DisplayObjective(objective, 0);
        var done = shownObjectives.Where(doneObjectives.Contains).ToList();
        if (done.Count > 0) teller.CompleteObjectives(done, 0);
    }

    /// <summary>Replaces a raid form with the live id the cell manager resolves for it.</summary>
    protected UInt32 Normalize(UInt32 id) {
        UInt32 live;
        // Only ids whose masked upper bits equal RaidInstance are resolved; any other id, or an
        // unresolved one, comes back unchanged.
        return RaidInstance != 0 && (id & 0xFFFFC000u) == RaidInstance
               && worldState.CellManager.TryResolveInstancedForm(id, out live)
            ? live
            : id;
    }

    /// <summary>
    /// The raid instance's live copy of a placed object, or the authored id
    /// when the instance has none.
    /// </summary>
    protected UInt32 Live(UInt32 authored) {
        UInt32 id;
        return RaidInstance != 0 && worldState.CellManager.TryGetInstancedId(
            RaidInstance, authored, out id) ? id : authored;
    }
    /// <summary>
    /// Where a raid places its own objects: inside the instance, or the
    /// overworld before the raid has one.
    /// </summary>
    protected UInt32 SpawnLocation => RaidInstance == 0
        ? WorldStateService.Appalachia
        : RaidInstance;

    /// <summary>
    /// Without an instance, every online team member counts; with one, only those located in it.
    /// Offline members are left out.
    /// </summary>
    protected IEnumerable<Actor> TeamInVault()
        => Team.Select(id => worldState.ActorManager.GetPeerActor(id)).Where(a =>
            a != null && (RaidInstance == 0 || a.LocationId == RaidInstance));

    /// <summary>
    /// Tiered quest stages: <paramref name="noviceStage"/> is the tier-0
    /// stage; each higher difficulty adds <paramref name="stride"/>.
    /// </summary>
    protected void PayDifficultyReward(UInt16 noviceStage, Int32 stride = 1)
        => story?.SetStage((UInt16)(noviceStage + Difficulty * stride), 0);

    /// <summary>
    /// The completion reward stages pay out once per actor and reset day.
    /// </summary>
    Boolean CompletionRewardGate(Actor actor, UInt16 stage) {
        // Stages outside 1011..1013, or a null actor, always pass. Otherwise the claim for this
        // quest and stage pays only if its stored reset day is older than the current one, and
        // then it records the day.
        if (stage < CompletionRewardNovice || stage > CompletionRewardNovice + 2 || actor == null)
            return true;
        var day = DailyReputationRewards.ResetDay(DateTime.UtcNow);
        var key = DailyReputationRewards.ClaimKey(questFormID, stage);
        if (actor.DailyReputationClaims.TryGetValue(key, out var claimed) && claimed >= day)
            return false;
        actor.DailyReputationClaims[key] = day;
        return true;
    }

    /// <summary>Reads a GLOB's value, falling back when it is absent or not positive.</summary>
    protected Single Global(UInt32 form, Single fallback = 0)
        => worldState.DataService.Get<GLOB>(form)?.Fltv is { } v && v > 0 ? v : fallback;

    protected void PauseTimer() { timerPaused = true; }
    protected void ResumeTimer() { timerPaused = false; }

    /// <summary>Adds time to the raid's clock and pushes the new figure to the HUD.</summary>
    protected void ExtendTimer(Single seconds, String reason) {
        // Does nothing when the raid is untimed (-1) or the amount is not positive.
        if (timeLeftSeconds < 0 || seconds <= 0) return;
        timeLeftSeconds += seconds;
        Logging.Write(LogLevel.Information, "{0}: +{1:0}s ({2}); {3:0}s left.",
            GetType().Name, seconds, reason, timeLeftSeconds);
        story?.RefreshHud(story.CurrentStage, RemainingMs());
    }


    public override void Tick(Single deltaTime) {
        base.Tick(deltaTime);
        // The base tick runs first, even after the raid has ended.
        if (!IsRunning || ended) return;

        if (timeLeftSeconds > 0 && !timerPaused) {
            timeLeftSeconds -= deltaTime;
            hudRefreshAccumulator += deltaTime;
            // Expiry fails the raid with stage 5 and returns before the HUD refresh and wipe
            // check.
            if (timeLeftSeconds <= 0) {
                FailMission(5, "time expired");
                return;
            }
            // For example, with 0.1 second ticks the HUD is refreshed about every 300 ticks.
            if (hudRefreshAccumulator >= 30) {
                hudRefreshAccumulator = 0;
                story?.RefreshHud(story.CurrentStage, RemainingMs());
            }
        }

        // Everyone down, nobody able to revive.
        var live = TeamInVault().ToList();
        // A wipe needs an instance and at least one team member present in it, all dead.
        if (RaidInstance != 0 && live.Count > 0 && live.All(a => a.IsDead))
            FailMission(6, "all players killed");
    }

    protected void CompleteMission() {
        // The stage sequence is: all shown objectives complete, objective and stage 1000, reward
        // stage 1011 plus Difficulty, objective 1000 completes, stage 1010, then the quest
        // completes and the controller is told it succeeded.
        if (ended) return;
        Succeeded=true;
        ended = true;
        CompleteObjective(shownObjectives.ToArray());
        ShowObjective(1000); story?.SetStage(1000, 0);
        PayDifficultyReward(CompletionRewardNovice);
        CompleteObjective(1000);
        story?.SetStage(1010, 0);
        story?.CompleteQuest();
        IsRunning = false;
        Logging.Write(LogLevel.Information, "{0}: mission complete ({1}).", GetType().Name, DifficultyNames[Difficulty]);
        controller?.MissionEnded(this, true);
    }

    /// <summary>
    /// Sets the failure reason stage, then the failed stage 1100, and fails the quest.
    /// </summary>
    public void FailMission(UInt16 failureStage, String reason) {
        // Tick uses failure stage 5 for expiry and 6 for a wipe; any caller's stage is set before
        // 1100, and the controller is told it failed.
        if (ended) return;
        ended = true;
        story?.SetStage(failureStage, 0);
        story?.SetStage(1100, 0);
        story?.FailQuest();
        IsRunning = false;
        Logging.Write(LogLevel.Information, "{0}: mission failed ({1}).", GetType().Name, reason);
        controller?.MissionEnded(this, false);
    }

    internal void Shutdown() {
        // Ends the raid with no stages and no controller callback, and retires the event. Setting
        // ended makes any later CompleteMission or FailMission do nothing.
        ended = true;
        IsRunning = false;
        RetireEvent();
    }
}
