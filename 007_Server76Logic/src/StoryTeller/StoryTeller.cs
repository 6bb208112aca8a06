/*
 * Drives one quest instance for one player session, from its QUST definition through stage
 * fragments, aliases, objectives and armed rules. The constructor resolves the definition, builds
 * the plan, collects the valid stage, objective and alias ids, and works out whether the fragment
 * script only holds variables. Start and Resume share one sequence: set the owner and stage, fill
 * aliases, create the instance through the QuestManager, push HUD text, invoke the quest, then run
 * the stage's setup. Quests without stages take the stageless controller path instead and get no
 * QuestManager instance. CaptureState produces the save model that Resume reads back.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.StoryTeller
{
    /// <summary>
    /// Runs one server scripted quest off whitelisted ESM data and transient server state.
    /// </summary>
    public sealed partial class StoryTeller
    {
        /// <summary>
        /// Passed as the objective index argument of CreateQuestInstance and InvokeQuest in both
        /// Start and Resume. Its value equals ushort.MaxValue.
        /// </summary>
        private const ushort NoObjectiveIndex = 65535;
        /// <summary>
        /// Passed as the log stage argument of InvokeQuest in both Start and Resume.
        /// </summary>
        private const ushort NoLogStage = 32766;

        /// <summary>
        /// Shared service used for ESM and data lookups, QuestManager calls, the quest radio and
        /// player saves.
        /// </summary>
        private readonly WorldStateService world;
        private readonly PapyrusQuestRuntime papyrus;
        /// <summary>
        /// Stays null when neither the ESM nor the DataService has the form. The code here reads it
        /// only through null-conditional checks.
        /// </summary>
        private readonly QUST def;
        private readonly QuestPlan plan;
        private bool sharedWorldOwner;
        /// <summary>
        /// Optional. It is attached in the constructor, and its hooks are skipped with ?. when
        /// absent.
        /// </summary>
        private readonly StoryTellerQuestBase questScript;
        /// <summary>
        /// Fixed once in the constructor from IsContainerFragmentScript. It is true also when no
        /// fragment script is named.
        /// </summary>
        private readonly bool containerScript;

        /// <summary>
        /// Set while the quest's aliases and variables were restored from a save. A restored quest has
        /// already run its placement scripts and won its alias fights, so it must not re-run either.
        /// </summary>
        private bool externallyDriven;

        private int setStageDepth;
        private const int MaxSetStageDepth = 16;

        private const uint MapMarkerRefType = 141087u;

        private bool completionRewarded;
        private bool rewardPopupPending;

        // CompleteQuest while stages remain enabled parks for this long, then finishes if the QF_ script
        // never advanced.
        private bool finishDeferred;

        // Two residents within this range between them read as one shared session: one leader walks the
        // quest, the other joins it.
        private const float SharedSceneJoinRange = 6000f;
        private bool pendingInstanceAliasPollArmed;
        private bool instanceRebindPollArmed;

        /// <summary>
        /// Exposes the plan that StoryTellerManager.PlanFor built once in the constructor, even
        /// when def is null.
        /// </summary>
        public QuestPlan Plan { get { return plan; } }

        public Common.FormIDRemapper.FormIndexLists.Quests QuestIndex { get; }
        /// <summary>
        /// Derived once from QuestIndex.GetFormID().
        /// </summary>
        public uint QuestFormID { get; }
        /// <summary>
        /// For staged quests this is the QuestManager's QuestSequence. For a stageless controller
        /// it is the quest form ID itself.
        /// </summary>
        public uint InstanceID { get; private set; }
        public AccountSession Owner { get; private set; }
        /// <summary>
        /// A copy of the owner's actor entity id, taken when the quest starts or resumes. It does
        /// not follow later changes to the session's active actor.
        /// </summary>
        public uint OwningPlayer { get; private set; }

        /// <summary>
        /// The story-manager event that fired this quest (encounter zone, …), when one did. Its node
        /// address lets the manager fire the event's other start branches — a group-member branch —
        /// for the same quest, since the game starts a single quest at most once per node.
        /// </summary>
        public StoryManagerEventData StartEvent { get; set; }

        /// <summary>
        /// Holds the snapped stage. The stage fragments run by Start can move it.
        /// </summary>
        public ushort CurrentStage { get; private set; }
        public QuestFlags Flags { get; private set; }
        public bool Active { get; private set; }
        public bool Complete { get; private set; }
        public bool Failed { get; private set; }
        /// <summary>
        /// Set only by StartAsStagelessController in this code. That makes Persistent false and
        /// turns RequestOwnerSave into a no-op.
        /// </summary>
        public bool ServerOwned { get; private set; }
        public bool SharedInstance { get; private set; }
        internal bool PaysSharedStageRewards { get; set; }
        internal Func<Actor, ushort, bool> RewardGate { get; set; }
        internal StoryTellerQuestBase Script { get { return questScript; } }

        /// <summary>
        /// Stage history. Start adds the start stage, and Resume adds the saved stages that appear
        /// in validStages plus the current stage. MarkVirtualStage adds a stage without any check.
        /// CaptureState saves this set in ascending order.
        /// </summary>
        private readonly HashSet<ushort> stagesDone = new HashSet<ushort>();
        /// <summary>
        /// Round-tripped unfiltered through CaptureState and Resume.
        /// </summary>
        private readonly HashSet<uint> playedScenes = new HashSet<uint>();
        /// <summary>
        /// Keyed by objective index. CaptureState narrows each state to ushort, and Resume rebuilds
        /// the states through a byte cast.
        /// </summary>
        private readonly Dictionary<short, QuestObjectiveState> objectiveStates = new Dictionary<short, QuestObjectiveState>();
        private readonly Dictionary<uint, Alias> aliases = new Dictionary<uint, Alias>();
        private readonly HashSet<string> populatedContainerItems = new HashSet<string>();
        private readonly Dictionary<uint, Vector3> resolvedPositions = new Dictionary<uint, Vector3>();
        private readonly HashSet<uint> retiredTargetAliases = new HashSet<uint>();
        private readonly Dictionary<QuestKillManagerRule, int> killManagerCounts = new Dictionary<QuestKillManagerRule, int>();
        private readonly HashSet<QuestKillManagerRule> completedKillManagerRules = new HashSet<QuestKillManagerRule>();
        private readonly HashSet<QuestStageTimerRule> armedStageTimerRules = new HashSet<QuestStageTimerRule>();
        private readonly HashSet<(uint PlayerEntityId, uint WorldSpaceId)> playerInstanceRecipients = new HashSet<(uint, uint)>();
        private readonly List<TextVarVal> textVars = new List<TextVarVal>();
        private readonly List<GlobalValue> globals = new List<GlobalValue>();
        /// <summary>
        /// Filled once in the constructor and never cleared here. DefinesStage answers from it, and
        /// Resume uses it to drop saved stages the definition no longer has.
        /// </summary>
        private readonly HashSet<ushort> validStages = new HashSet<ushort>();
        private readonly HashSet<ushort> validObjectives = new HashSet<ushort>();
        /// <summary>
        /// Reference, location and collection alias ids share this one set. An id that appears
        /// under two kinds is therefore stored once.
        /// </summary>
        private readonly HashSet<uint> validAliases = new HashSet<uint>();
        private readonly Dictionary<short, string> emittedTargetAliasKeys = new Dictionary<short, string>();
        private readonly HashSet<uint> aliasFillInProgress = new HashSet<uint>();
        private readonly HashSet<uint> usedNearFillRefs = new HashSet<uint>();
        private readonly HashSet<uint> createInAliasesDone = new HashSet<uint>();
        private readonly Dictionary<uint, uint> createdAliasActors = new Dictionary<uint, uint>();
        private readonly HashSet<uint> privatePlacedAliasObjects = new HashSet<uint>();
        private readonly HashSet<short> armedTimedObjectives = new HashSet<short>();
        private readonly Dictionary<uint, List<uint>> collectionExtraActors = new Dictionary<uint, List<uint>>();
        private readonly HashSet<uint> explicitCollectionFills = new HashSet<uint>();
        private readonly HashSet<uint> aliasItemsPopulated = new HashSet<uint>();
        private readonly HashSet<QuestAliasScript> armedDistanceWatches = new HashSet<QuestAliasScript>();
        private readonly HashSet<QuestAliasScript> armedCombatWatches = new HashSet<QuestAliasScript>();
        private readonly HashSet<QuestAliasScript> armedLocationWatches = new HashSet<QuestAliasScript>();
        private readonly HashSet<QuestAliasScript> armedInventoryWatches = new HashSet<QuestAliasScript>();
        private readonly HashSet<StoryTellerLink> armedLocationLinks = new HashSet<StoryTellerLink>();
        private uint lastLoggedLinkLocation = uint.MaxValue;
        /// <summary>
        /// Keys compare without regard to case, so wave names differing only in case share one
        /// actor list.
        /// </summary>
        private readonly Dictionary<string, List<uint>> activeWaveActors = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<QuestRespawnRule> startedRespawnRules = new HashSet<QuestRespawnRule>();
        private readonly HashSet<ushort> rewardedStages = new HashSet<ushort>();

        private readonly HashSet<uint> monitored = new HashSet<uint>();
        private readonly Dictionary<uint, StoryTellerAliasEvent> lastAliasEvents = new Dictionary<uint, StoryTellerAliasEvent>();
        private readonly HashSet<uint> pendingInstanceAliases = new HashSet<uint>();

        /// <summary>
        /// Instance aliases this quest bound from another quest's published alias. The manager re-binds one
        /// when the publisher's alias actor is cleared by hardcore death and another member is set in its place.
        /// </summary>
        private readonly Dictionary<uint, (uint PublisherQuestSequence, uint PublisherAliasId)> instanceBoundAliases =
            new Dictionary<uint, (uint PublisherQuestSequence, uint PublisherAliasId)>();

        private readonly List<LargeDataQuestTargetUpdate.Target> questTargets = new List<LargeDataQuestTargetUpdate.Target>();
        private readonly Dictionary<short, LargeDataQuestTargetUpdate.Target> objectiveTargets = new Dictionary<short, LargeDataQuestTargetUpdate.Target>();
        private readonly Dictionary<short, IReadOnlyCollection<uint>> runtimeObjectiveTargetReferences =
            new Dictionary<short, IReadOnlyCollection<uint>>();
        /// <summary>
        /// Order matters here. The script is attached before the flags and the valid-id sets are
        /// built, so Attach sees them still empty. The text variables and the container check run
        /// last.
        /// </summary>
        public StoryTeller(WorldStateService world, Common.FormIDRemapper.FormIndexLists.Quests questIndex,
            StoryTellerQuestBase questScript = null)
        {
            this.world = world;
            QuestIndex = questIndex;
            QuestFormID = questIndex.GetFormID();
            papyrus = new PapyrusQuestRuntime(world);
            // The ESM's raw QUST record is preferred. The DataService copy is used only when
            // world.ESM is null or returns null.
            def = world.ESM?.GetRawTyped<QUST>(QuestFormID, "QUST") ?? world.DataService?.Get<QUST>(QuestFormID);
            plan = StoryTellerManager.PlanFor(questIndex, def, world.DataService);
            this.questScript = questScript;
            questScript?.Attach(this);
            Flags = ComputeFlags();
            // These three blocks feed DefinesStage and DefinesObjective, and the filtering of
            // saved stages and objectives in Resume.
            if (def?.Stages != null)
                foreach (QuestStage s in def.Stages)
                    validStages.Add(s.StageIndex);

            if (def?.Objectives != null)
                foreach (QuestObjective o in def.Objectives)
                    validObjectives.Add(o.Index);

            if (def?.RefAliases != null)
                foreach (RefAlias a in def.RefAliases)
                    validAliases.Add(a.Id);

            if (def?.LocAliases != null)
                foreach (LocationAlias la in def.LocAliases)
                    validAliases.Add(la.Id);

            if (def?.RefCollectionAliases != null)
                foreach (RefCollectionAlias c in def.RefCollectionAliases)
                    validAliases.Add(c.Id);

            InitializeTextVariables();
            // When this is true, only a log line marks the quest as driven by the decision engine.
            // The other code here does not branch on it.
            containerScript = IsContainerFragmentScript();
            if (containerScript)
                Logging.Write(LogLevel.StoryTeller, "StoryTeller: {0} QF_ script is a variable container (no stage fragments) — driving via the decision engine",
                    questIndex);
        }

        /// <summary>
        /// Builds one TextVarVal per QTVR entry, with sequential ids and value 0. For example,
        /// three entries give ids 0, 1 and 2. The list is cleared first, so a second call does not
        /// duplicate entries. With no entries the method returns before clearing.
        /// </summary>
        private void InitializeTextVariables()
        {
            if (def?.QTVR_Variables == null || def.QTVR_Variables.Count == 0) return;
            textVars.Clear();
            for (uint i = 0; i < def.QTVR_Variables.Count; i++)
                textVars.Add(new TextVarVal { Id = i, Value = 0 });
            Logging.Write(LogLevel.StoryTeller, "StoryTeller: {0} initialized {1} QTVR text variable(s) [{2}]",
                QuestIndex, textVars.Count, string.Join(",", textVars.Select(t => t.Id)));
        }

        /// <summary>
        /// Primary and ErrorOnUnknownType are always set. DisplayedInHud is added when any
        /// objective exists, and UpdateShields when the general flags ask for it.
        /// </summary>
        private QuestFlags ComputeFlags()
        {
            QuestFlags f = QuestFlags.Primary;
            if (def?.Objectives != null && def.Objectives.Count > 0) f |= QuestFlags.DisplayedInHud;
            // The ?. chain yields a nullable bool, and comparing it to true turns a missing def or
            // General record into "no flag".
            if (def?.General?.Flags64.HasFlag(QuestFlags64.UpdateShields) == true) f |= QuestFlags.UpdateShields;
            f |= QuestFlags.ErrorOnUnknownType;
            return f;
        }

        /// <summary>True when the quest has displayable objectives, so the HUD quest list knows it.</summary>
        private bool IsHudQuest => def?.Objectives != null && def.Objectives.Count > 0;

        /// <summary>
        /// True for a quest the player still has running to do — a displayed quest the player owns, not an
        /// encounter quest, not a distinct startup or short-lived task.
        /// </summary>
        internal bool Persistent =>
            !ServerOwned
            && IsHudQuest
            && Owner != null
            && !Transient
            && plan?.IsRandomEncounterQuest != true
            && !SessionOnlyActivities.Is(def);

        /// <summary>True to suppress the save Transient flag for an encounter that respawns on a random timer.</summary>
        internal bool Transient { get; set; }

        /// <summary>
        /// Set while a save is re-running a startup quest so events the original run left in the past are
        /// not played again.
        /// </summary>
        public bool Resuming { get; private set; }

        /// <summary>
        /// A QF_ script whose fragment functions are empty bodies (calls to fragment functions defined on
        /// other scripts). These are variable containers, not stage-driven quests.
        /// </summary>
        private bool IsContainerFragmentScript()
        {
            string fragScript = QuestFragmentScript();
            if (fragScript == null) return true;
            if (!PapyrusSourceRepository.Shared.TryGet(fragScript, out PapyrusSourceScript src)) return false;
            if (src.Functions == null) return true;
            return !src.Functions.Keys.Any(k => k.StartsWith("Fragment_Stage", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The world state service, for resolving device forms while seeding a terminal.</summary>
        internal WorldStateService World => world;

        /// <summary>The quest's authored form, for evaluating its expression conditions while seeding.</summary>
        internal QUST Definition => def;

        /// <summary>The player this quest runs for, for expression-condition evaluation.</summary>
        internal Actor OwnerActor => Owner?.ActiveActor;

        /// <summary>
        /// Queues a debounced save of the owning character after a per-quest change lands, so an ungraceful
        /// client exit still keeps the quest changes made since the last save. A no-op for server-owned
        /// shared instances, which have no single owning character.
        /// </summary>
        private void RequestOwnerSave(string reason)
        {
            // Also skipped when the owning session has no active actor.
            if (!ServerOwned && OwnerActor != null)
                world.RequestPlayerSave(OwnerActor, reason, 2d);
        }

        internal IReadOnlyCollection<ushort> StageHistory => stagesDone;
        internal bool HasStage(ushort stage) => stagesDone.Contains(stage);
        internal IReadOnlyList<Alias> AliasSnapshot() => aliases.Values.ToList();
        internal bool DefinesStage(ushort stage) => validStages.Contains(stage);
        /// <summary>
        /// Negative indices are rejected before the cast. Without that, -1 would become 65535 as a
        /// ushort and could match a defined objective.
        /// </summary>
        internal bool DefinesObjective(short objective) => objective >= 0 && validObjectives.Contains((ushort)objective);

        /// <summary>
        /// Returns None for any objective that has no recorded state.
        /// </summary>
        internal QuestObjectiveState ObjectiveState(short objective)
            => objectiveStates.TryGetValue(objective, out QuestObjectiveState value) ? value : QuestObjectiveState.None;

        /// <summary>
        /// Records the stage without checking validStages, without running its fragment and without
        /// changing CurrentStage. HasStage and CaptureState will report it. If it is not a defined
        /// stage, Resume drops it on reload.
        /// </summary>
        internal void MarkVirtualStage(ushort stage)
        {
            stagesDone.Add(stage);
        }

        /// <summary>
        /// Runs the fragment of a stage that is already recorded in the stage history, while the quest is active.
        /// </summary>
        internal void ReplayStageFragment(ushort stage)
        {
            // A no-op while the quest is inactive or when the stage has never been reached.
            if (Active && stagesDone.Contains(stage)) RunStageFragment(stage);
        }

        /// <summary>
        /// A no-op when no quest script is attached.
        /// </summary>
        internal void NotifyRelatedQuestCompleted(StoryTeller completedQuest) => questScript?.OnRelatedStoryQuestCompleted(completedQuest);

        /// <summary>
        /// Returns false only when there is no active actor, or when the stage fragment or later
        /// setup ended the quest. The default start stage of 10 is first passed through SnapStage
        /// and ApplyCheckpointResume, and either can replace it.
        /// </summary>
        public bool Start(AccountSession owner, ushort stage = 10, IEnumerable<(uint AliasId, uint RefFormId)> aliasFills = null)
        {
            if (owner?.ActiveActor == null) return false;
            // A null def also takes this path, because def?.Stages is then null.
            if (def?.Stages == null || def.Stages.Count == 0) return StartAsStagelessController(owner);
            stage = SnapStage(stage);
            stage = ApplyCheckpointResume(owner, stage);
            // Owner is assigned only after snapping and checkpoint resume, so neither can read it
            // from this instance.
            Owner = owner;
            OwningPlayer = owner.ActiveActor.EntityId;
            CurrentStage = stage;
            // Caller-supplied fills go in first, before the dynamic fills. Each fill passes the
            // ref form id as both reference arguments.
            if (aliasFills != null)
            {
                foreach ((uint aliasId, uint refFormId) in aliasFills)
                    SetAliasInternal(aliasId, refFormId, refFormId, 0);
            }
            // All alias filling and placement happens before CreateQuestInstance, so the
            // AliasList() sent with the new instance already includes these fills.
            FillDynamicAliases();
            ApplyQuestInitialPlacementScripts();
            FillAuthoredMapMarkerAliases();
            ApplyQuestOnAddPlayerAliasRules();
            if (IsHudQuest) Flags |= QuestFlags.DisplayedInHud;
            Flags |= QuestFlags.Primary;

            // Only Start passes the owner's restoring flag through. Resume always passes true in
            // this position.
            bool restoring = owner.IsRestoringQuests;
            QuestInstance instance = world.QuestManager.CreateQuestInstance(owner, QuestIndex, stage,
                (uint)Flags, new List<short>(), new List<short>(), new List<short>(), AliasList(),
                textVars, 0, 0, 0, 0, 0, false, false, 0, 0, NoObjectiveIndex, false, 0,
                false, false, 0u, true, restoring);
            // InstanceID must be set before anything below that addresses the instance, such as
            // the HUD text and InvokeQuest.
            InstanceID = instance.QuestSequence;
            Active = true;
            stagesDone.Add(stage);
            SyncAllAliasActorDialogue();
            TagAliasQuestItems();
            // HUD text is pushed only for quests that define objectives.
            if (IsHudQuest)
                world.QuestManager.SetHUDQuestText(InstanceID, QuestIndex, owner, ushort.MaxValue,
                    32626, 0, 0,
                    AliasList(), textVars, null, stage);
            world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, stage, Flags,
                0, 3, 0, 0, false, false, NoLogStage, 0, NoObjectiveIndex, AliasList(), false, 0, false,
                textVars, null, null, null, null, 0);
            Logging.Write(LogLevel.StoryTeller, "StoryTeller: started {0} instance 0x{1:X8} for 0x{2:X8} at stage {3}",
                QuestIndex, InstanceID, OwningPlayer, stage);
            // The script's start hook runs before radio registration and before the start stage's
            // fragment.
            questScript?.OnStoryStarted();
            world.QuestRadio?.Register(this);
            ApplyQuestOnAddPlayerActorValueRules();
            ApplyPlayerInstanceContainerRule(uint.MaxValue);
            // The fragment runs before the random-stage rules, and either one can move or end the
            // quest.
            RunStageFragment(stage);
            ApplyRandomStageRules(stage);
            // QF_SetStage to a different stage always ends this call.
            if (!Active || CurrentStage != stage) return Active;
            ApplyInstanceLoadLocationRules();
            // The load-location rules can also move or end the quest, so the same check repeats.
            if (!Active || CurrentStage != stage) return Active;
            questScript?.OnStoryStage(stage);
            ApplyQuestMapMarkerRules(stage);
            // Start passes true here and to QueueScenesForStage. Resume passes false to both.
            ArmQuestStageTimerRules(stage, true);
            ApplyStageFlags(stage);
            ApplyAliasScriptObjectiveWindows();
            ArmDistanceWatches();
            ArmLocationWatches();
            ArmCombatWatches();
            QueueScenesForStage(true);
            StartUnscriptedRandomEncounterRuntime();
            WarnIfParkedWithoutObjective("started");
            return Active;
        }

        /// <summary>
        /// A quest can be active with none of its objectives on screen, and nothing else reports that: the
        /// save validator reads it as healthy, since stage progress checks out.
        /// </summary>
        private void WarnIfParkedWithoutObjective(string phase)
        {
            // Logs only when the quest is active, defines objectives, and has no objective state
            // recorded. It changes nothing.
            if (!Active || validObjectives.Count == 0 || objectiveStates.Count != 0) return;
            Logging.Write(LogLevel.StoryTeller,
                "StoryTeller: PARKED {0} (0x{1:X8}) {2} at stage {3} with none of its {4} objective(s) displayed",
                QuestIndex, QuestFormID, phase, CurrentStage, validObjectives.Count);
        }

        /// <summary>
        /// Stages are written sorted and objective states narrowed to ushort. Aliases and text
        /// variables are not saved, and Resume rebuilds them from the definition.
        /// </summary>
        internal SaveStateQuestModel CaptureState()
        {
            return new SaveStateQuestModel
            {
                QuestFormId = QuestFormID,
                CurrentStage = CurrentStage,
                StagesDone = stagesDone.OrderBy(stage => stage).ToList(),
                Objectives = objectiveStates.ToDictionary(kv => kv.Key, kv => (ushort)kv.Value),
                PlayedScenes = playedScenes.ToList()
            };
        }

        public bool Resume(AccountSession owner, SaveStateQuestModel saved)
        {
            // Stageless quests cannot be resumed. Starting them again goes through Start instead.
            if (owner?.ActiveActor == null || saved == null || def?.Stages == null || def.Stages.Count == 0) return false;
            ushort stage = SnapStage(saved.CurrentStage);
            Owner = owner;
            OwningPlayer = owner.ActiveActor.EntityId;
            CurrentStage = stage;
            // Saved stages the definition no longer has are dropped. The snapped current stage is
            // added on the next line without that check.
            foreach (ushort done in saved.StagesDone ?? new List<ushort>())
                if (validStages.Contains(done)) stagesDone.Add(done);
            stagesDone.Add(stage);
            foreach (uint scene in saved.PlayedScenes ?? new List<uint>()) playedScenes.Add(scene);
            FillDynamicAliases();
            ApplyQuestInitialPlacementScripts();
            FillAuthoredMapMarkerAliases();
            ApplyQuestOnAddPlayerAliasRules();
            if (IsHudQuest) Flags |= QuestFlags.DisplayedInHud;
            Flags |= QuestFlags.Primary;

            // Unlike Start, this passes true as the restoring argument and does not run the
            // current stage's fragment right away.
            QuestInstance instance = world.QuestManager.CreateQuestInstance(owner, QuestIndex, stage,
                (uint)Flags, new List<short>(), new List<short>(), new List<short>(), AliasList(),
                textVars, 0, 0, 0, 0, 0, false, false, 0, 0, NoObjectiveIndex, false, 0,
                false, false, 0u, true, true);
            InstanceID = instance.QuestSequence;
            Active = true;
            SyncAllAliasActorDialogue();
            TagAliasQuestItems();
            if (IsHudQuest)
                world.QuestManager.SetHUDQuestText(InstanceID, QuestIndex, owner, ushort.MaxValue,
                    32626, 0, 0,
                    AliasList(), textVars, null, stage);
            world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, stage, Flags,
                0, 3, 0, 0, false, false, NoLogStage, 0, NoObjectiveIndex, AliasList(), false, 0, false,
                textVars, null, null, null, null, 0);
            Logging.Write(LogLevel.StoryTeller, "StoryTeller: resumed {0} instance 0x{1:X8} for 0x{2:X8} at stage {3} ({4} stages done, {5} objectives)",
                QuestIndex, InstanceID, OwningPlayer, stage, stagesDone.Count, saved.Objectives?.Count ?? 0);
            // Resuming is true only while OnStoryStarted runs. The finally block clears it even
            // when the hook throws.
            Resuming = true;
            try { questScript?.OnStoryStarted(); }
            finally { Resuming = false; }
            // The script's start hook may have ended the quest. In that case nothing is registered
            // or armed.
            if (!Active) return false;
            world.QuestRadio?.Register(this);
            ApplyQuestOnAddPlayerActorValueRules();
            ApplyPlayerInstanceContainerRule(uint.MaxValue);
            // Saved objectives are kept when they are defined, or all of them when the quest
            // defines none. Each value is cast through byte, so only the low 8 bits survive: a
            // saved 0x0103 becomes state 0x03. Completed or failed states get the Display event,
            // and all others get Displayed.
            List<(short ObjectiveId, QuestObjectiveState State, QuestObjectiveInstanceEvent Event)> saveObjectives = (saved.Objectives ?? new Dictionary<short, ushort>())
                .Where(kv => validObjectives.Count == 0 || validObjectives.Contains((ushort)kv.Key))
                .Select(kv => {
                    QuestObjectiveState objectiveState = (QuestObjectiveState)(byte)kv.Value;
                    QuestObjectiveInstanceEvent objectiveEvent = objectiveState.HasFlag(QuestObjectiveState.Completed) || objectiveState.HasFlag(QuestObjectiveState.Failed)
                        ? QuestObjectiveInstanceEvent.Display
                        : QuestObjectiveInstanceEvent.Displayed;
                    return (kv.Key, objectiveState, objectiveEvent);
                })
                .ToList();
            // SetObjectives is called only when at least one saved objective survives the filter.
            if (saveObjectives.Count > 0)
                SetObjectives(saveObjectives, 0, false, 0, 255, false);

            // The resumed hook runs after objectives are restored, so the script sees the saved
            // objective states.
            questScript?.OnStoryResumed();
            WarnIfParkedWithoutObjective("resumed");
            ApplyQuestMapMarkerRules(CurrentStage);
            ArmQuestStageTimerRules(CurrentStage, false);
            ApplyAliasScriptObjectiveWindows();
            ArmDistanceWatches();
            ArmLocationWatches();
            ArmCombatWatches();
            QueueScenesForStage(false);
            StartUnscriptedRandomEncounterRuntime();
            // The current stage's fragment is re-run only when it is the highest stage reached and
            // StageFragmentSetsStage reports true for it. For example, with history {10, 20} and
            // current stage 20 it may run. With current stage 10 and 20 already done it does not.
            if (stagesDone.Count > 0 && stagesDone.Max() == CurrentStage
                && StoryTellerManager.StageFragmentSetsStage(def, CurrentStage))
                RunStageFragment(CurrentStage);
            return Active;
        }

        /// <summary>
        /// Starts a quest with no authored stages. The player alias is filled when the quest defines one,
        /// the dynamic aliases and placement scripts are applied, and the quest's script is started once.
        /// </summary>
        private bool StartAsStagelessController(AccountSession owner)
        {
            if (owner?.ActiveActor == null) return false;
            Owner = owner;
            OwningPlayer = owner.ActiveActor.EntityId;
            ServerOwned = true;
            InstanceID = QuestFormID;
            Active = true;
            // Takes the first reference alias named Player, PlayerRef or currentPlayer, compared
            // without case. It is filled with the player's entity id for both reference arguments.
            RefAlias playerAlias = def?.RefAliases?.FirstOrDefault(a =>
                string.Equals(a.Name, "Player", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Name, "PlayerRef", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Name, "currentPlayer", StringComparison.OrdinalIgnoreCase));
            if (playerAlias != null) SetAliasInternal(playerAlias.Id, OwningPlayer, OwningPlayer, 0);
            FillDynamicAliases();
            ApplyQuestInitialPlacementScripts();
            Logging.Write(LogLevel.StoryTeller,
                "StoryTeller: started stageless controller {0} for player 0x{1:X8}{2}",
                QuestIndex, OwningPlayer, playerAlias != null ? $" (alias {playerAlias.Id} '{playerAlias.Name}' filled)" : "");
            questScript?.OnStoryStarted();
            // Runs after the script's start hook, once per call. Nothing here guards against
            // repeated calls.
            RunQuestlineRestartScript();
            return Active;
        }
    }
}
