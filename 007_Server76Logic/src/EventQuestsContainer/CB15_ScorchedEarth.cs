/*
 * Runs a timed world event around a single boss actor. Launch places the orbit and spawn markers,
 * spawns the Queen and seals her asleep in fissure furniture, registers the public event and
 * starts a story teller; then Tick moves a Waiting, Fight, Done phase machine forward. Every stage
 * goes through Enter, which records it once in history, forwards unsent stages to the story teller
 * in order, pays rewards on 999 and finishes on 900 or 999. Late joiners are brought up to date
 * from history or from another participant's objectives, and Dispose deletes what the event
 * spawned. ColossusRubbleCountdown is a separate one-shot countdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>CB15 Scorched Earth: world-event boss.</summary>
    public class CB15_ScorchedEarth : EventQuestBase
    {
        private const uint ScorchedEarthFormId = 4073245u; // CB15
        private const uint QueenOrbitMarker = 4534097u;
        private const uint AlphaDeathMessage = 4432457u; // MESG
        private const uint DurationTimerGlobal = 3185099u;
        private const uint XMarkerHeading = 52; // X-marker
        private const uint EventRadio = 1153372;
        private const uint EmergeFurnitureBase = 4000844;
        private const uint AuthoredQueen = 4073248u;
        /// <summary>
        /// Used twice: as the Queen's roam range and as the distance from QueenSpawn at which a
        /// participant wakes her.
        /// </summary>
        private const float WakeRadius = 4096f;
        /// <summary>
        /// Seconds between add waves once the fight starts; a wave spawns only if the previous one
        /// is gone.
        /// </summary>
        private const float AddsInterval = 45f;
        private const uint QueenSpawnFurniture = 4001404;
        /// <summary>
        /// True only when LieInFissure spawned its own cover, so Dispose deletes only that
        /// furniture.
        /// </summary>
        private bool ownsEmergeFurniture;

        private static readonly Vector3 QueenSpawn = new(197262.94f, -165903.34f, 6847.45f);

        private StoryTellerPublicEvent? story;
        private QuestPlan? plan;
        private Actor? queen;
        private TesObject? spawnMarker, orbitMarker, emergeFurniture;
        private Phase phase;
        /// <summary>
        /// All in seconds of event time, summed from Tick deltas; endsAt is the duration, because
        /// runtime starts at zero.
        /// </summary>
        private float runtime, endsAt, nextAdds;
        private const float OrbitRadius = 3000f, OrbitDegreesPerSecond = 6f;
        /// <summary>
        /// nextLandAt of -1 means no dive is scheduled yet; landedUntil of 0 means the Queen is not
        /// resting.
        /// </summary>
        private float orbitAngle, nextOrbitGoal, nextLandAt = -1f, landedUntil;
        private bool landing;
        /// <summary>
        /// Stages in the order they were entered; synchronizedHistory counts how many of them the
        /// story teller has received.
        /// </summary>
        private readonly List<ushort> history = new();
        /// <summary>
        /// Entity ids of attackers that had a session; only participants in this set are paid in
        /// PayRewards.
        /// </summary>
        private readonly HashSet<uint> damagedQueen = new();
        private readonly List<Actor> adds = new();
        private int synchronizedHistory;
        private bool finishing, rewardsPaid;

        public override bool AvailableForPublicEvent { get; set; } = true;

        public CB15_ScorchedEarth() { }
        public CB15_ScorchedEarth(WorldStateService service) : base(service) { }

        /// <summary>
        /// The session is only used by the fallback Queen spawn in Launch.
        /// </summary>
        public void RunQuest(AccountSession session)
        {
            worldState ??= ServiceHost.GetService<WorldStateService>();
            Launch(session);
        }

        public override void Init()
        {
            worldState ??= ServiceHost.GetService<WorldStateService>();
            Launch(null);
        }

        private void Launch(AccountSession? session)
        {
            // A second launch while running is ignored, so markers and the Queen are never spawned
            // twice.
            if (IsRunning)
                return;
            questIndex = FormIndexLists.Quests.CB15_ScorchedEarth;
            questFormID = ScorchedEarthFormId;
            if (getQuest is null)
                base.Init();
            // The QUST found in the ESM replaces the one set by base.Init; if the lookup returns
            // null, the earlier value stays.
            getQuest = worldState.ESM.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;
            plan = StoryTellerManager.PlanFor(questIndex, getQuest, worldState.DataService);
            startStage = 10;
            ApplyDefaultEventQuestRadii();
            // Re-enable the authored orbit marker (or spawn a stand-in at its
            // position) and spawn a marker at the Queen's fissure.
            worldState.CellManager.SetWorldReferenceEnabled(QueenOrbitMarker, true);
            orbitMarker = worldState.ObjectManager[QueenOrbitMarker];
            Vector3 orbitCenter = worldState.DataService.Get<REFR>(QueenOrbitMarker)?.Position.ToVector3() ?? QueenSpawn;
            orbitMarker ??= worldState.ObjectManager.CreateAndSpawnObject(QueenOrbitMarker,
                worldState.DataService.GetResourceIDByFormID(XMarkerHeading), XMarkerHeading, 1f, Vector3.Zero,
                orbitCenter, WorldStateService.Appalachia);
            if (orbitMarker is not null) orbitMarker.IsQuestItem = true;
            spawnMarker = worldState.ObjectManager.CreateAndSpawnObject(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                worldState.DataService.GetResourceIDByFormID(XMarkerHeading), XMarkerHeading, 1f,
                Vector3.Zero, QueenSpawn, WorldStateService.Appalachia);
            if (spawnMarker is not null) spawnMarker.IsQuestItem = true;
            // The authored Queen is tried first; the generic spawner is the fallback, and the
            // launch throws if both give null.
            queen = EncounterWaveSpawner.SpawnExplicit(worldState, new[] { AuthoredQueen },
                    QueenSpawn, WorldStateService.Appalachia).FirstOrDefault();
            if (queen is not null)
                worldState.Spawners.PrepareScorchbeastQueen(queen);
            queen ??= worldState.Spawners.SpawnAScorchbeastQueen(session, QueenSpawn)
                ?? throw new InvalidOperationException("Scorched Earth: the Scorchbeast Queen failed to spawn.");
            queen.QuestIndex = questIndex;
            // Keep the Queen within reach of the crevasse.
            queen.AI?.SetRoamRange(WakeRadius);
            LieInFissure();
            queen.OnDeath += _ => OnQueenDied();
            // Damage from actors without a session is not recorded, so it never makes anyone
            // eligible for rewards.
            queen.OnDamaged += attacker =>
            {
                if (attacker?.Session is not null)
                    damagedQueen.Add(attacker.EntityId);
            };
            // The orbit marker anchors the event when present; otherwise the Queen herself does.
            qpRoot = orbitMarker?.EntityId ?? queen.EntityId;
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true, startStage, new List<ushort> { startStage }, false, false, new List<NetworkQuestComponent.Widget>(), (uint)EntryRadius, true);
            if (worldState.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(questIndex, out var rootMarker))
                rootMarker.rootMarkerExitRadius = (uint)ExitRadius;
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            // The REAL timer is the GLOB the authored QUST watches to end in failure.
            float duration = worldState.DataService.Get<GLOB>(DurationTimerGlobal)?.Fltv is float g and > 0f ? g : 1800f;
            endsAt = duration;
            // The story must exist before the FillAlias calls below, which dereference it.
            story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, startStage, RemainingMs());
            FillAlias("AlphaRef", queen.EntityId);
            FillAlias("Alpha", queen.EntityId);
            if (spawnMarker is not null) FillAlias("AlphaSpawnMarker", spawnMarker.EntityId);
            if (orbitMarker is not null) FillAlias("QueenOrbitMarker", orbitMarker.EntityId);
            IsRunning = true;
            foreach (var peer in worldState.ActorManager.GetPeers())
                PlayEventRadio(peer);
            // Stage 10 is the first entry in history; Enter forwards it to the story teller at
            // once.
            Enter(10);
            base.Tick(0);
            Logging.Write(LogLevel.INFO, "CB15_ScorchedEarth: started (queen 0x{0:X8}, instance 0x{1:X8}, {2}s).", queen.EntityId, instanceid, duration);
        }

        private void FillAlias(string name, uint entity)
        {
            // Aliases are matched by name; a name the QUST lacks is skipped without error.
            var alias = getQuest!.RefAliases.FirstOrDefault(a => a.Name == name);
            if (alias is not null)
                story!.FillAlias(alias.Id, entity);
        }

        /// <summary>
        /// True for any stage already entered while not finishing, and for 1000 in every state;
        /// e.g. 20 before the eruption gives false.
        /// </summary>
        internal bool Authorizes(ushort stage) =>
            (!finishing && history.Contains(stage)) || stage == 1000;

        /// <summary>Seal the Queen in her spawn crevasse: the authored
        /// fissure reference if present, otherwise a spawned cover
        /// furniture.</summary>
        private void LieInFissure()
        {
            // Enabled first so that the ObjectManager lookup below can find the authored
            // reference.
            worldState.CellManager.SetWorldReferenceEnabled(QueenSpawnFurniture, true);
            // An authored world reference is reused and never deleted by this event.
            if (worldState.ObjectManager[QueenSpawnFurniture] is TesObject authored)
            {
                emergeFurniture = authored;
                queen!.EnterFurniture(emergeFurniture.EntityId);
            }
            else
            {
                ownsEmergeFurniture = true;
                var cover = worldState.DataService.GetResourceIDByFormID(EmergeFurnitureBase);
                if (cover == 0)
                    throw new InvalidOperationException("Scorched Earth: fissure furniture resource could not be resolved.");
                emergeFurniture = worldState.ObjectManager.CreateAndSpawnObject(
                    worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                    cover, EmergeFurnitureBase, 1f, Vector3.Zero, QueenSpawn, WorldStateService.Appalachia);
                // If no cover spawns, the method returns before the sleep flags below are set.
                if (emergeFurniture is null)
                    return;
                emergeFurniture.IsQuestItem = true;
                queen!.EnterFurniture(emergeFurniture.EntityId);
            }
            // These flags hold the Queen asleep and in place until Erupt releases her.
            queen!.AI?.SetInFurniture(true);
            queen.AI?.SetSleeping(true);
            queen.AI?.SetCanRoam(false);
        }

        private void Erupt()
        {
            // Setting the phase first stops Tick from testing the wake distance again.
            phase = Phase.Fight;
            if (!queen!.IsDead)
            {
                worldState.Spawners.ReleaseQueenFromFurniture(queen);
                queen.AI?.SetCanRoam(false);
                // Engage the nearest living participant right away.
                var threat = story!.ActiveParticipants.Select(t => t.OwnerActor)
                    .Where(a => a is not null && !a.IsDead)
                    .OrderBy(a => Vector3.DistanceSquared(a!.Position, queen.Position))
                    .FirstOrDefault();
                if (threat is not null)
                {
                    queen.AI?.Combat?.RegisterThreat(threat, 500f);
                    queen.AI?.SetCombatTarget(threat);
                }
            }
            // First wave comes 10 s after the eruption, then every AddsInterval.
            nextAdds = runtime + 10f;
            // Order matters: history keeps 20 before 100, and Enter forwards stages in that order.
            Enter(20);
            Enter(100);
            Logging.Write(LogLevel.INFO, "CB15_ScorchedEarth: the Scorchbeast Queen erupts from the fissure.");
        }

        private void OnQueenDied()
        {
            // Ignored once the event is finishing or stage 950 has already been entered.
            if (finishing || history.Contains(950))
                return;
            // A Queen killed before she erupts still gets stage 100 ahead of 950; stage 20 is
            // skipped in that case.
            if (phase == Phase.Waiting)
                Enter(100);
            foreach (var actor in story!.ActiveParticipants.Select(t => t.OwnerActor).Where(a => a?.Session is not null))
                worldState.ShowHUDMessage(actor.Session!, worldState.DataService.GetMESGIndex(AlphaDeathMessage));
            Enter(950);
            // Entering 999 pays rewards during the sync and then finishes the event as a success.
            Enter(999);
        }

        /// <summary>Out of combat the Queen circles the orbit marker, and
        /// every so often dives down near the fissure, rests a while and
        /// then resumes circling.</summary>
        private void TickOrbit(float deltaTime)
        {
            if (queen is null || queen.IsDead || queen.AI is null || orbitMarker is null)
                return;
            var ai = queen.AI;
            if (ai.Combat.HasTarget)
            {
                // A fight overrides the orbit.
                landing = false;
                landedUntil = 0f;
                return;
            }
            // The first call schedules a dive between 60 and 120 s ahead.
            if (nextLandAt < 0f)
                nextLandAt = runtime + MersenneRandom.Random(60, 120);
            // At 6 degrees per second one lap takes 60 s; e.g. a delta of 0.5 s adds 3 degrees,
            // and the modulo keeps the angle below 360.
            orbitAngle = (orbitAngle + OrbitDegreesPerSecond * deltaTime) % 360f;
            if (landedUntil > 0f)
            {
                if (runtime < landedUntil)
                    return; // resting on the ground between sweeps
                landedUntil = 0f;
                nextLandAt = runtime + MersenneRandom.Random(60, 120);
                // Setting it to 0 makes the next non-diving tick issue an orbit goal at once.
                nextOrbitGoal = 0f;
            }
            if (!landing && runtime >= nextLandAt)
            {
                landing = true;
                // Dive on a ground waypoint near the fissure.
                var ground = worldState.WorldSim?.SetHeight(QueenSpawn + new Vector3(600f, 0f, 0f), WorldStateService.Appalachia) ?? QueenSpawn;
                ai.Walker.SetGoalPosition(ground with { Z = ground.Z + 400f }, true);
            }
            else if (landing)
            {
                var ground = worldState.WorldSim?.SetHeight(QueenSpawn + new Vector3(600f, 0f, 0f), WorldStateService.Appalachia) ?? QueenSpawn;
                // Landing ends when she is within 600 units horizontally of the ground point, or
                // when the walker stops travelling; she then rests 12 to 25 s.
                if (Vector2.Distance(new Vector2(queen.Position.X, queen.Position.Y), new Vector2(ground.X, ground.Y)) <= 600f
                    || !ai.Walker.IsTravelling)
                {
                    landing = false;
                    ai.Walker.Land();
                    landedUntil = runtime + MersenneRandom.Random(12, 25);
                }
            }
            else if (runtime >= nextOrbitGoal)
            {
                // The orbit goal is refreshed every 2 s; e.g. at angle 90 it is the marker
                // position plus (0, 3000) at the marker's height.
                nextOrbitGoal = runtime + 2f;
                var center = orbitMarker.Position;
                float rad = orbitAngle * (MathF.PI / 180f);
                ai.Walker.SetGoalPosition(new Vector3(
                    center.X + MathF.Cos(rad) * OrbitRadius,
                    center.Y + MathF.Sin(rad) * OrbitRadius,
                    center.Z), true);
            }
        }

        private void SpawnAdds()
        {
            // Dead, deleted and null adds are pruned, so a new wave spawns only after every add of
            // the previous wave is gone.
            adds.RemoveAll(a => a is null || a.IsDead || a.Deleted);
            if (adds.Count > 0 || queen!.IsDead)
                return;
            var wave = plan!.WaveById("Adds");
            if (wave is null)
                return;
            var center = queen.Position;
            // Adds spawn at ground height under the Queen's current X and Y.
            var ground = worldState.WorldSim?.SetHeight(new Vector3(center.X, center.Y, center.Z), WorldStateService.Appalachia) ?? center;
            foreach (var add in EncounterWaveSpawner.Spawn(worldState, wave, ground, WorldStateService.Appalachia, stageRobotsInPods: true))
            {
                adds.Add(add);
                add.AI?.SetAggression(true);
                var threat = story!.ActiveParticipants.Select(t => t.OwnerActor)
                    .Where(a => a is not null && !a.IsDead)
                    .OrderBy(a => Vector3.DistanceSquared(a!.Position, add.Position))
                    .FirstOrDefault();
                if (threat is not null)
                    add.AI?.SetCombatTarget(threat);
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            var actor = session?.ActiveActor;
            // Players already joined, and joins after the event begins finishing, are ignored.
            if (!IsRunning || finishing || actor is null || joinedPlayers.Contains(actor.EntityId))
                return;
            base.ActorJoinQuest(session!);
            // The seed is any participant owned by another player; its objective states are copied
            // to the newcomer.
            var seed = story!.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer != actor.EntityId);
            var teller = story.Join(session!);
            if (teller is null)
                return;
            // Every stage entered so far is marked on the new teller so that its stage state
            // matches history.
            foreach (var stage in history)
                teller.MarkVirtualStage(stage);
            if (seed is not null)
            {
                // A Completed flag maps to the Completed event; every other non-None state maps to
                // Displayed.
                var inherited = new List<(short, QuestObjectiveState, Server76.Common.Common.QuestObjectiveInstanceEvent)>();
                foreach (var objective in getQuest!.Objectives)
                {
                    var state = seed.ObjectiveState((short)objective.Index);
                    if (state != QuestObjectiveState.None)
                        inherited.Add(((short)objective.Index, state,
                            state.HasFlag(QuestObjectiveState.Completed) ? Server76.Common.Common.QuestObjectiveInstanceEvent.Completed : Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed));
                }
                if (inherited.Count > 0)
                    teller.SetObjectives(inherited);
            }
            else if (!getQuest!.Objectives.Any(o => teller.ObjectiveState((short)o.Index) != QuestObjectiveState.None))
                foreach (var stage in history.ToList())
                    teller.ReplayStageFragment(stage);
            Refresh(teller);
        }

        public override void ActorExitQuest(AccountSession session
)
        {
            story?.Leave(session?.ActiveActor);
            base.ActorExitQuest(session);
        }

        public override void PurgePlayer(uint entityId)
        {
            // The teller is looked up by owning player id, because only the entity id is known
            // here.
            var teller = story?.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer == entityId);
            story?.Leave(teller?.OwnerActor);
            base.PurgePlayer(entityId);
        }

        private void PlayEventRadio(AccountSession session) =>
            worldState.QueueService.Queue(session, MessageTransformer.New<PlayQuestRadioSound>(item =>
            {
                item.SoundID = EventRadio;
                item.ElapsedTime = 0;
            }));

        /// <summary>
        /// Ticks are ignored before launch and after the event starts finishing.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            if (!IsRunning || finishing)
                return;
            base.Tick(deltaTime);
            runtime += deltaTime;
            // A timer the Queen hears out to zero means she wins.
            if (runtime >= endsAt && phase != Phase.Done)
            {
                if (!queen!.IsDead)
                {
                    // Drop combat and remove the Queen shortly after.
                    queen.AI?.SetCombatTarget(null);
                    // Checked again when the timer fires because the Queen may die or be deleted
                    // within those 10 s.
                    worldState.TimerService.CreateTimer(10.0d, _ =>
                    {
                        if (!queen.IsDead && !queen.Deleted)
                            queen.Delete();
                    });
                }
                Enter(900);
                return;
            }
            // Any participant within WakeRadius of QueenSpawn triggers the eruption.
            if (phase == Phase.Waiting && story!.ActiveParticipants.Select(t => t.OwnerActor)
                    .Any(a => a is not null && Vector3.Distance(a.Position, QueenSpawn) <= WakeRadius))
                Erupt();
            if (phase == Phase.Fight && runtime >= nextAdds)
            {
                nextAdds = runtime + AddsInterval;
                SpawnAdds();
            }
            if (phase == Phase.Fight)
                TickOrbit(deltaTime);
            // Tellers refresh once per whole second; e.g. runtime 4.9 to 5.1 gives (int)5.1 = 5
            // and (int)4.9 = 4, so a refresh runs.
            if ((int)runtime != (int)(runtime - deltaTime))
                foreach (var teller in story!.ActiveParticipants)
                    Refresh(teller);
        }

        /// <summary>
        /// Clamped at 0; e.g. endsAt 1800 and runtime 1799.5 give 500 ms.
        /// </summary>
        private uint RemainingMs() => (uint)Math.Max(0, (endsAt - runtime) * 1000f);

        private void Refresh(StoryTeller.StoryTeller teller)
        {
            // Objective 10 points at the spawn marker only while waiting; objective 100 points at
            // the Queen while she lives.
            if (phase == Phase.Waiting && spawnMarker is not null)
                teller.SetObjectiveTargetReferences(10, [spawnMarker.EntityId]);
            if (!queen!.IsDead)
                teller.SetObjectiveTargetReferences(100, [queen.EntityId]);
            teller.RefreshHud(story!.CurrentStage, RemainingMs());
        }

        private void Enter(ushort stage)
        {
            // Duplicate stages and any stage after finishing starts are dropped.
            if (history.Contains(stage) || finishing)
                return;
            history.Add(stage);
            if (stage is 900 or 999)
                phase = Phase.Done;
            // Forwards every unsent stage in order; for 999, rewards are paid before the story
            // teller receives the stage.
            while (synchronizedHistory < history.Count)
            {
                var replay=history[synchronizedHistory++]; if(replay==999)PayRewards(); story!.SetStage(replay,RemainingMs(),true);
            }
            // Finish runs only after every stage in history has been forwarded.
            if (phase == Phase.Done)
                Finish();
        }

        private void PayRewards()
        {
            // The flag makes payment happen once, even if 999 were forwarded again.
            if (rewardsPaid)
                return;
            rewardsPaid = true;
            foreach (var teller in story!.ActiveParticipants.Where(t => t.OwnerActor is not null && damagedQueen.Contains(t.OwnerActor.EntityId)))
            {
                var (items, currency, experience) = GrantAuthoredReward(teller.OwnerActor!, 999);
                story.SendRewards(teller.OwnerActor!, items, currency, experience);
            }
        }

        private void Finish()
        {
            if (finishing)
                return;
            finishing = true;
            // One Queen, one story: every participant closes together.
            if (story!.ActiveParticipants.Any())
                if (history.Contains(999)) story.CompleteQuest(); else story.FailQuest();
            RetireEvent();
        }

        public override void Dispose()
        {
            // Both flags turn Tick and Enter into no-ops while and after cleanup runs.
            IsRunning = false;
            finishing = true;
            foreach (var add in adds.Where(a => !a.IsDead && !a.Deleted))
                add.Delete();
            adds.Clear();
            if (queen is not null && !queen.IsDead && !queen.Deleted)
                queen.Delete();
            // Authored furniture stays in the world; only furniture this event spawned is deleted.
            if (ownsEmergeFurniture)
                emergeFurniture?.Delete();
            spawnMarker?.Delete();
            playersExitingEvent.Clear();
            players.Clear();
            joinedPlayers.Clear();
            worldState.StoryTellers.RemovePublicEvent(questIndex);
            base.Dispose();
        }

        private enum Phase { Waiting, Fight, Done }
    }

    /// <summary>
    /// One-shot countdown: starts on the first Tick that has players while the mine is ready, and
    /// returns true exactly once, when the deadline has passed and clearRubble succeeds.
    /// </summary>
    internal sealed class ColossusRubbleCountdown
    {
        /// <summary>
        /// A value of -1 means the countdown has not started.
        /// </summary>
        private float deadline = -1;
        private bool cleared;

        internal bool Started => deadline >= 0;

        /// <summary>
        /// Returns 0 before the start; afterwards the milliseconds left, clamped at 0.
        /// </summary>
        internal uint RemainingMs(float now)=>Started?(uint)Math.Max(0,(deadline-now)*1000):0;

        /// <summary>
        /// Duration is read only when the countdown starts, and hasPlayers only matters before
        /// then. Example: now 10, duration 30 gives deadline 40; clearRubble is not called before
        /// 40, and a false result is retried on later ticks.
        /// </summary>
        internal bool Tick(float now, float duration, bool hasPlayers, bool mineReady, Func<bool> clearRubble)
        {
            if (cleared || !mineReady)
                return false;
            if (!Started)
            {
                if (!hasPlayers)
                    return false;
                deadline = now + duration;
            }
            if (now < deadline || !clearRubble())
                return false;
            cleared = true;
            return true;
        }
    }
}
