/*
 * Runs one shared, timed event for every participating player. Init registers the public event and
 * its story teller, enters stage 50 and starts a keycard deadline. A recall selection on the
 * terminal enters stage 100, starts the quest deadline and schedules the Assaultron spawn, which
 * enters 200 and starts the first wave. Tick then moves the event on by time (9991, 1000 or 250),
 * and the Assaultron's death enters 9000. Every stage change goes through Enter, which records it
 * in history and forwards it to the story teller, while the IEncryptidHost members let the quest
 * script read stages and drive objectives, aliases and waves.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// E01B_Encryptid public event, run through a story teller public event
    /// shared by every participating player.
    /// </summary>
    public class E01B_Encryptid : EventQuestBase, IEncryptidHost
    {
        private const uint QuestForm = 0x00454CB6;
        private const uint MasterQuestForm = 0x00416654;
        private const uint RecallTerminal = 0x00454CBC;
        private const ushort InitiateRecallItem = 0x0002;
        private const uint RecallKey = 0x003FBF36;
        private const uint CenterAlias = 82;
        private const uint SpawnerAlias = 93;
        private const uint AssaultronAlias = 83;
        private const uint TerminalMarker = 0x00402FD9;
        private const uint ContentGlobal = 0x003F5C1E;
        private const string FirstWave = "Mixed Robots";
        private const uint KeycardTimerGlobal = 0x005652F6;

        /// <summary>
        /// Stages entered, in order and without duplicates, since Enter returns on a repeat;
        /// Authorizes, CatchUp, Tick and Finish all read progress from here.
        /// </summary>
        private readonly List<ushort> history = new();
        private QUST quest;
        private StoryTellerPublicEvent story;
        private QuestsE01B_EncryptidQuestScript questScript;
        private QuestsE01B_EncryptidTimerScript timerScript;
        /// <summary>
        /// Count of history entries already forwarded to the story teller; Enter advances it until
        /// it equals history.Count.
        /// </summary>
        private int synchronized;
        private Actor assaultron;
        /// <summary>
        /// MaxValue means no quest timer is running: RemainingMs reports 0 and the deadline branch
        /// in Tick cannot fire until a terminal selection sets it.
        /// </summary>
        private DateTime questDeadline = DateTime.MaxValue;
        private DateTime keycardDeadline;
        /// <summary>
        /// finishing is set by Finish and Dispose and stops further stages, selections, spawns,
        /// joins and activations; subscribed lets Dispose unsubscribe only once; keySpent limits
        /// the key removal to the first join.
        /// </summary>
        private bool finishing, subscribed, keySpent;

        private const uint SpawnTimerGlobal = 0x00454CB9;
        private const uint LockOnTimerGlobal = 0x00454CD6;
        /// <summary>
        /// Stays MaxValue until the Assaultron spawns; Tick enters stage 250 once the current time
        /// reaches it.
        /// </summary>
        private DateTime pylonsAt = DateTime.MaxValue;

        /// <summary>
        /// Reads a GLOB's float value and uses the fallback when the global is missing or not
        /// positive, e.g. a value of 0 with fallback 30 gives 30, while 45 gives 45.
        /// </summary>
        private double Seconds(uint global, double fallback) =>
            (double?)worldState.DataService.Get<GLOB>(global)?.Fltv is { } seconds && seconds > 0
                ? seconds : fallback;

        /// <summary>
        /// Order matters here: questIndex and questFormID are set before base.Init, PublicEvent
        /// registers the event before its QuestInstanceId is read, and the story teller is started
        /// with that id.
        /// </summary>
        public override void Init()
        {
            questIndex = FormIndexLists.Quests.NukaWarPowDlc04;
            questFormID = QuestForm;
            base.Init();
            // The quest is looked up in the ESM first and then in the data service, and may still
            // be null, which is why later uses go through null-conditional access.
            quest = worldState.ESM?.GetRawTyped<QUST>(QuestForm, "QUST")
                ?? worldState.DataService.Get<QUST>(QuestForm);
            questScript = new QuestsE01B_EncryptidQuestScript(quest?.Virtualmachineadapter, worldState);
            var master = worldState.ESM?.GetRawTyped<QUST>(MasterQuestForm, "QUST")
                ?? worldState.DataService.Get<QUST>(MasterQuestForm);
            timerScript = new QuestsE01B_EncryptidTimerScript(master?.Virtualmachineadapter, worldState);

            ApplyDefaultEventQuestRadii();
            qpRoot = ForcedRef(CenterAlias);
            worldState.CellManager.SetWorldReferenceEnabled(TerminalMarker, true);
            worldState.CellManager.SetWorldReferenceEnabled(qpRoot, true);
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex,
                qpRoot, true, 50, [50], false, false, [], (uint)EntryRadius, true);
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            story = worldState.StoryTellers.StartPublicEvent(questIndex,
                questFormID, instanceid, 50);
            // Only aliases with a non-zero forced reference are filled at start; the Assaultron
            // alias is filled later, when it spawns.
            foreach (var alias in quest?.RefAliases?.Where(
                a => a.ForcedReference is { } forced && forced != 0) ?? [])
            {
                story.FillAlias(alias.Id, alias.ForcedReference!.Value);
            }
            worldState.EventService.SubscribeActorDeath(OnActorDeath);
            subscribed = true;

            IsRunning = true;
            // With the global missing or not positive this is 600 seconds; if it passes before
            // stage 100, Tick enters 9991.
            keycardDeadline =
                DateTime.UtcNow.AddSeconds(Seconds(KeycardTimerGlobal, 600));
            Enter(50);
            base.Tick(0);
        }

        /// <summary>Only stages already reached, or stage 10000, are accepted.</summary>
        internal bool Authorizes(ushort stage) =>
            history.Contains(stage) || stage == 10000;

        private void Enter(ushort stage)
        {
            // Repeated stages and any stage after finishing are dropped, so each stage reaches the
            // story teller at most once.
            if (finishing || history.Contains(stage)) return;
            history.Add(stage);
            // Forwards every recorded stage not yet sent, in order, and pays rewards just before
            // 9000 is sent. Example: history [50, 100] with synchronized 1 sends 100 and leaves
            // synchronized at 2.
            while (synchronized < history.Count)
            {
                var hasFilled = history[synchronized++];
                if (hasFilled == 9000) PayRewards();
                story.SetStage(hasFilled, RemainingMs());
            }
            // Finish runs after forwarding, so the story teller already has the ending stage when
            // it completes or fails the quest.
            if (stage is 1000 or 9000 or 9991) Finish();
        }

        /// <summary>
        /// Milliseconds left until questDeadline, clamped at zero, e.g. a deadline 90.5 s away
        /// gives 90500.
        /// </summary>
        private uint RemainingMs() => questDeadline == DateTime.MaxValue
            ? 0 : (uint)Math.Max(0,
                (questDeadline - DateTime.UtcNow).TotalMilliseconds);

        public override void HandleTerminalSelection(
            StoryTellerTerminalSelection selection)
        {
            // Only the recall item on the recall terminal counts, and only once: after stage 100
            // is in history, further selections are ignored.
            if (selection == null || selection.TerminalBaseId != RecallTerminal ||
                selection.MenuItemId != InitiateRecallItem ||
                history.Contains(100) || finishing) return;
            // Length comes from the GLOB referenced by the quest's QTLM field, or 600 seconds when
            // the quest or that global is missing.
            questDeadline = DateTime.UtcNow.AddSeconds((float)
                (worldState.DataService.Get<GLOB>(quest?.QTLM_TimerLengthMax_GLOB ?? 0)
                        ?.Fltv ?? 600));
            Enter(100);
            // Spawn delay defaults to 30 seconds; the callback rechecks finishing, so an event
            // that ended in the meantime spawns nothing.
            worldState.TimerService.CreateTimer(Seconds(SpawnTimerGlobal, 30), _ => SpawnAssaultron());
        }

        private void SpawnAssaultron()
        {
            // Prevents a second spawn and any spawn after the event has ended.
            if (finishing || assaultron != null) return;
            // Spawn point is the spawner alias reference's position, else the center reference's
            // position, else the origin.
            var marker = worldState.DataService
                .Get<REFR>(ForcedRef(SpawnerAlias))?.Position is { } p
                ? p.ToVector3() : (System.Numerics.Vector3?)null;
            var actorRef = worldState.DataService.Get<REFR>(qpRoot)?.Position is { } qp
                ? qp.ToVector3() : (System.Numerics.Vector3?)null;
            // Base form comes from the Assaultron alias's CreateObject, with a fixed form id used
            // when the alias is absent.
            var claimBase = quest?.RefAliases?.FirstOrDefault(
                a => a.Id == AssaultronAlias)?.CreateObject ?? 0x0047A6AEu;
            assaultron = EncounterWaveSpawner.SpawnExplicit(worldState,
                new List<uint> { claimBase },
                marker ?? actorRef ?? System.Numerics.Vector3.Zero,
                WorldStateService.Appalachia, 1).FirstOrDefault();
            // On failure neither stage 200 nor pylonsAt is set, so the event can only end through
            // the quest deadline in Tick.
            if (assaultron == null)
            {
                Common.Logging.Write(Common.LogLevel.Error, "E01B_Encryptid: could not create the Assaultron ({0:X8})", claimBase);
                return;
            }
            // Alias, script notification and stage 200 come before the wave starts; the pylon time
            // is set last and defaults to 25 seconds.
            story.FillAlias(AssaultronAlias, assaultron.EntityId);
            questScript.OnAssaultronSpawned(this);
            Enter(200);
            StartWave(FirstWave);
            pylonsAt = DateTime.UtcNow.AddSeconds(Seconds(LockOnTimerGlobal, 25));
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            if (!IsRunning || finishing || session?.ActiveActor == null ||
                joinedPlayers.Contains(session.ActiveActor.EntityId)) return;
            base.ActorJoinQuest(session);
            // Only the first joining player loses a recall key, and only if one is held; later
            // joiners keep theirs even when the first had none.
            if (!keySpent)
            {
                keySpent = true;
                if (worldState.Inventories.ContainerHasItem(session.ActiveActor.EntityId, RecallKey))
                    worldState.Inventories.RemoveSome(session.ActiveActor.EntityId, RecallKey, 1);
            }
            // Chosen before Join, so it is an existing participant other than the joiner, or null
            // if there is none yet.
            var source = story.ActiveParticipants
                .FirstOrDefault(t => t.OwningPlayer != session.ActiveActor.EntityId);
            var teller = story.Join(session);
            if (teller != null) CatchUp(teller, source);
        }

        /// <summary>
        /// Brings a late joiner up to every stage and objective reached so far.
        /// </summary>
        private void CatchUp(StoryTeller.StoryTeller teller, StoryTeller.StoryTeller source)
        {
            // With no other participant to copy from, stage fragments are replayed only when every
            // objective on this teller is still eConditionUnknown.
            foreach (var stage in history) teller.MarkVirtualStage(stage);
            if (source == null)
            {
                if (quest.Objectives.All(o => teller.ObjectiveState((short)o.Index)
                    == QuestObjectiveState.eConditionUnknown))
                    foreach (var stage in history.ToList())
                        teller.ReplayStageFragment(stage);
            }
            else
            {
                // Copies each objective the source has a state for; a state with ShowHintText is
                // sent as AdvanceObjective, otherwise as BeginObjective.
                var objectives = new List<(short ObjectiveId, QuestObjectiveState State,
                    QuestObjectiveInstanceEvent Event)>();
                foreach (var objective in quest.Objectives)
                {
                    var id = (short)objective.Index;
                    var state = source.ObjectiveState(id);
                    if (state == QuestObjectiveState.eConditionUnknown) continue;
                    objectives.Add((id, state, state.HasFlag(
                        QuestObjectiveState.ShowHintText)
                        ? QuestObjectiveInstanceEvent.AdvanceObjective
                        : QuestObjectiveInstanceEvent.BeginObjective));
                }
                if (objectives.Count > 0) teller.SetObjectives(objectives);
            }
            // The HUD gets the current stage and the time left, or 0 when no quest timer runs.
            teller.RefreshHud(story.CurrentStage, RemainingMs(), null);
        }

        public override void ActorExitQuest(AccountSession session)
        {
            // The player leaves the story teller before the base class removes them.
            story?.Leave(session?.ActiveActor);
            base.ActorExitQuest(session);
        }
        public override void PurgePlayer(uint entityId)
        {
            // Finds the participant by entity id; when none matches, Leave is called with null.
            var participant = story?.ActiveParticipants.FirstOrDefault(
                t => t.OwningPlayer == entityId);
            story?.Leave(participant?.OwnerActor);
            base.PurgePlayer(entityId);
        }

        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            // Activations from non-participants, or after the event has ended, never reach the
            // quest script.
            if (!finishing && Participant(interactingActor))
                questScript.TryActivatePylon(this, interactingActor, tesObject);
        }

        /// <summary>
        /// Matches on the exact actor instance owned by a participant.
        /// </summary>
        private bool Participant(Actor actor) => actor != null &&
            story.ActiveParticipants.Any(p => ReferenceEquals(p.OwnerActor, actor));

        /// <summary>The Assaultron's death advances the event to stage 9000.</summary>
        private void OnActorDeath(Actor victim, Actor killer)
        {
            // Only the spawned Assaultron instance counts, and only while the event is still
            // running.
            if (victim != null && ReferenceEquals(victim, assaultron) && !finishing)
                Enter(9000);
        }

        public override void Tick(float deltaTime)
        {
            // The base tick runs even after the event has ended; only the event logic below stops.
            base.Tick(deltaTime);
            if (finishing || !IsRunning) return;
            var now = DateTime.UtcNow;
            // Branches are exclusive and checked in this order. Example: recall at T with a 600 s
            // timer enters 1000 at T+600 even if stage 250 was still pending.
            if (!history.Contains(100) && now >= keycardDeadline) Enter(9991);
            else if (now >= questDeadline) Enter(1000);
            else if (history.Contains(200) && !history.Contains(250) && now >= pylonsAt)
            {
                // Stage 250 is recorded before the script is told, so its IsStageDone(250) already
                // returns true.
                Enter(250);
                questScript.OnPylonsAvailable(this);
            }
            // The quest script is ticked on every pass until the event ends.
            questScript.Tick(this);
        }

        /// <summary>
        /// Grants the authored stage 9000 reward to every participant.
        /// </summary>
        private void PayRewards()
        {
            // Only players taking part at the moment stage 9000 is forwarded receive the reward.
            foreach (var teller in story.ActiveParticipants)
            {
                var reward = GrantAuthoredReward(teller.OwnerActor, 9000);
                story.SendRewards(teller.OwnerActor, reward.Item1, reward.Item2, reward.Item3);
            }
        }

        private void Finish()
        {
            // Set first so any Enter triggered during completion is ignored.
            finishing = true;
            // Completes only when stage 9000 was reached, otherwise fails; with no participants
            // neither call is made.
            if (story.ActiveParticipants.Any())
            {
                if (history.Contains(9000)) story.CompleteQuest();
                else story.FailQuest();
            }
            // The cooldown starts only if the recall was started.
            if (history.Contains(100)) timerScript.StartCooldown();
            // The event is retired 10 seconds after it ends.
            worldState.TimerService.CreateTimer(10.0f, _ => RetireEvent());
        }

        public override void Dispose()
        {
            // Marks the event ended before teardown so late timers and callbacks do nothing.
            IsRunning = false;
            finishing = true;
            if (subscribed)
            {
                worldState.EventService.UnsubscribeActorDeath(OnActorDeath);
                subscribed = false;
            }
            questScript?.Reset(this);
            worldState.CellManager.SetWorldReferenceEnabled(TerminalMarker, false);
            worldState.StoryTellers.ApplyGlobalEnableLinks(ContentGlobal);
            // Deletes the Assaultron only if it is still alive and not already deleted.
            if (assaultron is { Deleted: false, IsDead: false }) assaultron.Delete();
            playersExitingEvent.Clear();
            players.Clear();
            joinedPlayers.Clear();
            worldState.StoryTellers.RemovePublicEvent(questIndex);
            base.Dispose();
        }

        // IEncryptidHost
        bool IEncryptidHost.IsStageDone(ushort stage) => history.Contains(stage);
        /// <summary>
        /// Stages set by the quest script go through the same Enter path, including rewards and
        /// finishing.
        /// </summary>
        void IEncryptidHost.SetStage(ushort stage) => Enter(stage);
        /// <summary>
        /// Sends a two-entry batch for the same objective, with codes 4 and 1.
        /// </summary>
        void IEncryptidHost.DisplayObjective(short objective) =>
            story.ObjectiveBatch([4, 1],
            [objective, objective], [1, 1]);
        void IEncryptidHost.CompleteObjective(short objective) =>
            story.CompleteObjective(objective, 0);
        void IEncryptidHost.HideObjective(short objective) =>
            story.ObjectiveBatch([2],
                [objective], [1]);
        void IEncryptidHost.FillAlias(uint aliasId, uint entityId) =>
            story.FillAlias(aliasId, entityId);
        /// <summary>
        /// Returns 0 when the quest, the alias or its forced reference is missing.
        /// </summary>
        public uint ForcedRef(uint aliasId) => quest?.RefAliases
            ?.FirstOrDefault(a => a.Id == aliasId)?.ForcedReference ?? 0;
        Actor IEncryptidHost.Assaultron => assaultron;
        /// <summary>
        /// Builds a new list on each call and skips participants with no actor.
        /// </summary>
        IReadOnlyList<Actor> IEncryptidHost.Players =>
            story.ActiveParticipants.Select(p => p.OwnerActor).Where(a => a != null).ToList();

        /// <summary>
        /// Starts a named authored wave through the first participant.
        /// </summary>
        public void StartWave(string waveId) =>
            story.ActiveParticipants.FirstOrDefault()?.StartEncounterWave(waveId);
    }
}
