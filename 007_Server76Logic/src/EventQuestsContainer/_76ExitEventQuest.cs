/*
 * Runs a small fence-defense public event in which ghoul encounter waves spawn one at a time at
 * points on a ring around a central reference. Init finds the ring centre and spawns the first
 * wave. Tick starts the next wave whenever every tracked enemy is gone. Each death handler removes
 * its actor's id from the live set and counts a kill; the tenth kill runs CompleteEvent, which
 * sets the final stage, completes the quest, kills any leftovers and flags the quest for cleanup.
 * Separately, RunQuest builds the quest instance for one session, places an object, starts a
 * repeating ambient-dialogue timer and sends objective updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// 76ExitEvent — a small public defense quest at the fence.
    ///
    /// Objective 1 is "Hold the Line!": ghoul waves spawn on a ring around the
    /// fence, and the next wave comes once the previous one is gone. The event
    /// completes once ten of the creatures are down.
    /// </summary>
    public class _76ExitEventQuest : GenericPublicEventQuest
    {
        /// <summary>EventFenceRef — the fence assault; waves spawn around it.</summary>
        private const uint CenterRef = 0x004F6DBA;

        /// <summary>Encounter-type keyword of the ghoul wave family.</summary>
        private const uint GhoulWaveKeyword = 0x003ADDF7;

        /// <summary>Objective "Hold the Line!" kill target.</summary>
        private const int KillsRequired = 10;

        /// <summary>At most five fence pushes.</summary>
        private const int MaxWaves = 5;

        private const int WaveDifficulty = 1;

        /// <summary>Stage 10 "Hold the Line!".</summary>
        private const ushort FirstWaveStage = 10;

        /// <summary>Final complete stage.</summary>
        private const ushort CompleteStage = 1000;

        // Spawn ring around the fence so waves fall in like a breach, not a camp spawn.
        private const float WaveRingRadius = 1000f;

        /// <summary>
        /// Resolved from ServiceHost in Init, separately from the injected worldState; wave
        /// spawning, stage changes and completion all go through it, and StartNextWave does nothing
        /// while it is null.
        /// </summary>
        private WorldStateService world;
        /// <summary>
        /// Entity ids of spawned actors not yet counted as kills. An empty set is what lets Tick
        /// start the next wave, and removing an id is what makes each death count once.
        /// </summary>
        private readonly HashSet<uint> liveEnemies = new();

        /// <summary>
        /// Position of the centre reference, or the world origin if the reference could not be
        /// loaded.
        /// </summary>
        private Vector3 center;
        private int killCount;
        private int wavesSpawned;
        /// <summary>
        /// Set only by Init, so Tick does not spawn waves for an instance whose base Init left it
        /// not running.
        /// </summary>
        private bool eventStarted;
        /// <summary>
        /// Latches true in CompleteEvent; after that, waves, death counting and the dialogue timer
        /// all stop.
        /// </summary>
        private bool eventEnded;
        private bool dialogTimerStarted;

        /// <summary>
        /// Injected services; they stay null when the parameterless constructor is used, and
        /// RunQuest, MoveQuestItems and EventDialog depend on them.
        /// </summary>
        private readonly WorldStateService worldState;
        private readonly TimerManager timerService;
        private readonly QuestManager questService;
        private readonly PoolManager poolService;
        private readonly NetworkQueueManager queueService;

        protected override FormIndexLists.Quests GenericQuestIndex => FormIndexLists.Quests._76reclamationday;

        protected override uint GenericQuestFormId => 0x003ADDF9;

        private readonly FormIndexLists.Quests ExitEventQuest = FormIndexLists.Quests._76reclamationday;

        #region Constructors
        public _76ExitEventQuest()
        {
        }

        public _76ExitEventQuest(WorldStateService service, TimerManager timerservice,
                                QuestManager questservice, PoolManager poolservice,
                                NetworkQueueManager queueService) : base()
        {
            worldState = service;
            timerService = timerservice;
            questService = questservice;
            poolService = poolservice;
            this.queueService = queueService;
        }
        #endregion

        public override void Init()
        {
            base.Init();

            // base.Init decides whether the event runs; if it does not, no centre is resolved and
            // no wave starts.
            if (!IsRunning)
                return;

            world = ServiceHost.GetService<WorldStateService>();
            REFR center = world?.DataService.Get<REFR>(CenterRef);
            this.center = center != null ? center.Position.ToVector3() : Vector3.Zero;
            eventStarted = true;
            // Only the first wave starts here; every later wave is started by Tick.
            StartNextWave();
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            if (!eventStarted || eventEnded)
                return;

            // The next wave comes once the current one is gone.
            if (liveEnemies.Count == 0 && killCount < KillsRequired && wavesSpawned < MaxWaves)
                StartNextWave();
        }

        /// <summary>
        /// The next fence push — one ghoul encounter wave on a ring around the fence.
        /// </summary>
        private void StartNextWave()
        {
            // With MaxWaves at 5, at most five waves ever spawn, whatever the kill count is.
            if (eventEnded || wavesSpawned >= MaxWaves || world == null)
                return;

            // Incremented before spawning, so a wave that spawns nothing still uses up one of the
            // five, and its number picks the ring position.
            wavesSpawned++;

            QuestWave wave = new()
            {
                Id = $"Fence Wave 0{wavesSpawned}",
                EncounterTypeKeyword = GhoulWaveKeyword,
                Difficulty = WaveDifficulty
            };

            List<Actor> spawned = EncounterWaveSpawner.Spawn(
                world,
                wave,
                WaveOrigin(wavesSpawned),
                WorldStateService.Appalachia,
                null,
                true);

            foreach (Actor actor in spawned)
            {
                // Actors already dead on arrival are never tracked, so they cannot block the next
                // wave or add to the kill count.
                if (actor.IsDead)
                    continue;

                // keep waves ticking even if the group drifts out of player range
                actor.AI?.SetAlwaysActive(true);

                // Copied into a local so that the death handler reports this actor's id.
                uint id = actor.EntityId;
                liveEnemies.Add(id);
                actor.OnDeath += _ => OnEnemyDeath(id);
            }

            // After an empty spawn, liveEnemies stays empty, so the next Tick tries the following
            // wave until MaxWaves is reached.
            if (spawned.Count == 0)
            {
                Logging.Write(LogLevel.Warning,
                    "76ExitEventQuest: fence wave {0} (keyword 0x{1:X8}) spawned nothing.",
                    wavesSpawned, GhoulWaveKeyword);
                return;
            }

            // Runs only when wave 1 actually spawned actors; if wave 1 is empty, this stage call
            // is never made.
            if (wavesSpawned == 1)
                SetEventStage(KillsRequired); // "Hold the Line!"

            Logging.Write(LogLevel.Info,
                "76ExitEventQuest: fence wave {0} incoming — {1} ghoul(s) at the fence.",
                wavesSpawned, spawned.Count);
        }

        private void OnEnemyDeath(uint id)
        {
            // Ids that are unknown or were already removed return false here, so repeated death
            // events and kills made after the end are ignored.
            if (eventEnded || !liveEnemies.Remove(id))
                return;

            killCount++;
            Logging.Write(LogLevel.Info, "76ExitEventQuest: creature down ({0}/{1}).",
                killCount, KillsRequired);

            if (killCount >= KillsRequired)
                CompleteEvent();
        }

        private void CompleteEvent()
        {
            // Makes completion idempotent; a second call after the tenth kill does nothing.
            if (eventEnded)
                return;

            eventEnded = true;
            SetEventStage(CompleteStage); // authored final complete

            StoryTellerPublicEvent service = world?.StoryTellers.GetPublicEvent(questIndex);
            service?.CompleteObjective(100);
            service?.CompleteQuest();

            // Iterates over a copy of the set. Any death handler that SetDead triggers returns
            // early in OnEnemyDeath because eventEnded is already true, so these forced deaths are
            // not counted as kills.
            foreach (uint id in new List<uint>(liveEnemies))
            {
                if (world?.ObjectManager[id] is Actor actor && !actor.IsDead)
                    actor.SetDead("76ExitEventQuest ended");
            }

            liveEnemies.Clear();

            // Stops further base processing and marks the instance for removal by its owner.
            IsRunning = false;
            ReadyForCleanUp = true;

            Logging.Write(LogLevel.Info, "76ExitEventQuest: Reclamation Day defense complete.");
        }

        private void SetEventStage(ushort stage)
        {
            StoryTellerPublicEvent service = world?.StoryTellers.GetPublicEvent(questIndex);
            service?.SetStage(stage);
        }

        private Vector3 WaveOrigin(int waveNumber)
        {
            // Spaces the five waves evenly around the ring, 72 degrees apart. For example, wave 1
            // sits at angle 0, which is centre plus 1000 on X; wave 2 sits at about centre plus
            // 309 on X and plus 951 on Y.
            double angle = (waveNumber - 1) * (Math.PI * 2.0 / MaxWaves);
            Vector3 origin = new(
                center.X + (float)(Math.Cos(angle) * WaveRingRadius),
                center.Y + (float)(Math.Sin(angle) * WaveRingRadius),
                center.Z);

            // Snaps the point to the terrain height; if no world simulation is available, it keeps
            // the centre's Z.
            return world?.WorldSim?.SetHeight(origin, WorldStateService.Appalachia) ?? origin;
        }

        /// <summary>
        /// Starts the exit event instance for the session's actor, places the
        /// quest object, starts the ambient dialogue and shows the objectives.
        /// </summary>
        public void RunQuest(AccountSession session)
        {
            Actor host = session.ActiveActor;

            List<Alias> aliasList = new();
            List<TextVarVal> textvarvalsVal = new();

            // Creates the event instance for this session with the quest's form id and the centre
            // reference; the instance must exist before the quest-instance lookup that follows.
            questService.CreateEventInstance(
                session,
                ExitEventQuest,
                0x003ADDF9,
                CenterRef,
                0,
                (uint)(QuestFlags.StartInstanceOnPlayerLoad |
                       QuestFlags.StartedBy_Master |
                       QuestFlags.AddWhenStarted |
                       QuestFlags.StageWaiting |
                       QuestFlags.LogEntries |
                       QuestFlags.StartedByConsole),
                new List<short>() { 1 },
                new List<short>() { 100 },
                new List<short>() { 1 },
                aliasList,
                textvarvalsVal,
                0, 0, 0, 0,
                0,
                false,
                false,
                0,
                0,
                65535,
                false,
                0,
                false,
                false,
                0, new System.Numerics.Vector3(), null);

            MoveQuestItems(session);
            EventDialog(session);

            // Reads the sequence number of the instance just created; the invoke call and the
            // objective messages below address the quest by this number.
            uint instanceid = host.GetQuestInstance(ExitEventQuest).QuestSequence;

            questService.InvokeQuest(host, instanceid, ExitEventQuest, 0,
                (QuestFlags.StartInstanceOnPlayerLoad |
                 QuestFlags.StartedBy_Master |
                 QuestFlags.AddWhenStarted |
                 QuestFlags.StageWaiting |
                 QuestFlags.LogEntries |
                 QuestFlags.StartedByConsole),
                0, 4, 1, 0,
                false, true, 0, 0,
                65535,
                aliasList, true, 640000);

            // Sends objective 4 first; its completion callback then sends objectives 4 and 1
            // together.
            questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                host, instanceid, ExitEventQuest,
                new List<short>() { 4 },
                new List<short>() { 100 },
                new List<short>() { 1 }, 0, false, 640000, () =>
                {
                    questService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                         host, instanceid, ExitEventQuest,
                         new List<short>() { 4, 1 },
                         new List<short>() { 100, 100 },
                         new List<short>() { 1, 1 }, 0, false, 640000,
                         null,
                         0xff, false, true);

                }, 0xff, false, true);
        }

        private void MoveQuestItems(AccountSession session)
        {
            // Places a single object beside the centre reference at fixed Appalachia coordinates
            // with no rotation.
            questService.CreateSimpleObject(CenterRef, 0x0BD276BA, 52, 1.0f,
                 new System.Numerics.Vector3(0, 0, 0),
                 new System.Numerics.Vector3(-109358.83f, 93670.234f, 13104.000f), WorldStateService.Appalachia, 1, 0, 0, false);

        }

        public void EventDialog(AccountSession session)
        {
            List<uint> dialogids = new()
            {
                0x004E2159,
                0x004E215B,
                0x004E215C,
                0x004E215A,
                0x004E2158,
            };

            // Only one dialogue timer is ever started per quest object, however many sessions call
            // RunQuest.
            if (dialogTimerStarted)
                return;
            dialogTimerStarted = true;

            // Repeats every 15 seconds, each time playing one randomly chosen line from the list
            // to every peer's active actor.
            timerService.CreateTimer(15, (id) =>
            {
                // Once the event has ended, the timer deletes itself on its next firing.
                if (eventEnded)
                {
                    timerService.Delete(id);
                    return;
                }

                int index = MersenneRandom.Random(0, dialogids.Count);

                foreach (AccountSession clients in worldState.ActorManager.GetPeers())
                {
                    worldState.DialogueManager.PlayDialog(dialogids[index], 0x00385398, clients.ActiveActor, 0xFFFFFFFF);
                }

            }, true);
        }
    }
}
