/*
 * Runs a timed public event in a single interior cell. Init turns on the radiation zone, spawns
 * the anchor object and publishes the event. Tick then enrolls players standing in that cell and
 * drops those who stay outside for ten seconds. Once anyone is present, Arm opens a 180-second
 * window in which activating Marion calls BeginEvent, which spawns the crews, seeds ore, and
 * starts the repeating ore and ghoul-wave timers plus a result timer. Ore handed in at the ore box
 * raises a percentage that fires goal stages, the floater wave and success. Every ending goes
 * through EndEvent, whose ended flag makes later timers, handlers and repeat calls do nothing.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using B = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;
using RemovedTarget = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.RemovedTarget;
using Target = Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.Target;
using Widget = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Radiation Rumble (event 05, Emmett Mountain Disposal Site).
    ///
    /// Players talk to Marion to begin, then protect four scavenger crews from ghoul waves
    /// (and a floater wave at half the quota) while delivering ore to the ore box. Meeting
    /// the quota succeeds; losing every crew or running out of time fails.
    /// </summary>
    public class E05_Radiation : EventQuestBase
    {
        // ── reward / spawn chain refs (FormID + object-reference side) ────────────────────
        private const uint SpawnCenterRef = 5646647u; // event spawn center
        private const uint RadZoneEnableRef = 5822712u; // ACTI that turns the radiation zone on

        /// <summary>
        /// Base form used when Init spawns the radiation zone enable object at RadZoneEnableRef.
        /// </summary>
        private const uint EnableMarkerBase = 935440u;
        private const uint InteriorCell = 189702u; // 189702 INT - Emmett Mountain Disposal Site

        // scavenger crew base and the ghoul base for the waves
        private const uint ScavengerBase = 5646662u;
        /// <summary>
        /// Spawned GhoulsPerWave times per wave by SpawnGhoulWave, with the non-boss, hostile
        /// health fallback.
        /// </summary>
        private const uint RadGhoulBase = 5646638u;
        /// <summary>
        /// SpawnFloaterWave spawns one boss per entry, so three floaters when every base resolves.
        /// </summary>
        private static readonly uint[] FloaterBases =
        {
            5711186u,
            5710681u,
            5710675u,
        };

        // ── objectives ─────────────────────────────────────────────────────────────────────
        private const short ReachObjective = 10;   // "Survive the site"
        /// <summary>
        /// Created on demand by ShowOreProgress, which sends the ore percentage as this objective's
        /// progress value.
        /// </summary>
        private const short OreObjective = 16;     // ore-quota progress line (live)
        private const short TalkObjective = 20;    // the start prompt - retired once you talk
        private const short DeliverObjective = 17; // shared ore-delivery prompt (live)

        /// <summary>
        /// Indexed in step with ScavengerSpawns: the crew spawned at ScavengerSpawns[i] owns
        /// ScavengerObjectives[i], so both arrays must keep the same length.
        /// </summary>
        private static readonly short[] ScavengerObjectives = { 12, 13, 14, 15 }; // per-crew protect prompts

        // ── quest stages ───────────────────────────────────────────────────────────────────
        private const ushort BeginStage = 300;       // begin dialogue
        /// <summary>
        /// ApplyGoalStages fires stages 400 to 700 in ascending order, each at most once, as ore
        /// crosses the matching threshold.
        /// </summary>
        private const ushort GoalStage1 = 400;       // 25% of ore
        private const ushort GoalStage2 = 500;       // 50% - boss-wave line
        private const ushort GoalStage3 = 600;       // 75%
        private const ushort GoalStage4 = 700;       // 100% - complete
        private const ushort TimerExpiredStage = 750;
        private const ushort AllScavengersDeadStage = 800;
        private const ushort SuccessDialogueStage = 900;
        private const ushort SuccessStage = 9000;
        private const ushort StartTimerExpiredStage = 9991; // prep ran out untalked - silent fail
        private const ushort ScavengersDiedStage = 9992;    // all four crews killed
        private const ushort NotEnoughOreStage = 9993;      // timer ran out mid-event

        // ── scene refs ─────────────────────────────────────────────────────────────────────
        private const uint MarionRef = 5718626u;
        private const uint MarionBase = 5646654u;

        private const uint OreItem = 5679826u;
        private const uint OreBoxRef = 5679834u;

        private const uint InfoScene = 5698911u;          // the begin line
        private const uint SuccessScene = 5700453u;
        private const uint FailureScene = 5700454u;       // scavengers died / ran out
        private const uint BossWaveScene = 5718628u;      // floaters line at 50%
        private const uint ScavengerDeadScene = 5733938u; // a crew was killed
        /// <summary>
        /// Passed to DialogueManager.QueueQuestScene as the quest form for every scene Marion
        /// plays.
        /// </summary>
        private const uint EventQuestFormId = 5646455u;

        // ── ore thresholds ─────────────────────────────────────────────────────────────────
        private const int OreGoal1 = 25;  // → 400
        private const int OreGoal2 = 50;  // → 500 + the floater wave
        private const int OreGoal3 = 75;  // → 600
        private const int OreGoal = 100;  // → 700 and complete

        /// <summary>
        /// Interval for ScheduleOreTick, which reschedules itself after each tick until the event
        /// ends.
        /// </summary>
        private const int OreTickSeconds = 20;   // every 20s ore respawns
        private const int OresToRespawn = 1;     // respawn count per tick
        private const int PercentPerOre = 1;      // each ore → +1% toward 100%
        private const int SeedOres = 8;          // ore placed when the event begins
        /// <summary>
        /// SpawnOre refuses to place ore once this many spawned pieces are still lying unpicked.
        /// </summary>
        private const int MaxLooseOres = 14;     // cap on freshly respawned, uncollected ore

        /// <summary>
        /// Length of the prep timer started by Arm; if nobody activates Marion in that time, the
        /// event ends silently.
        /// </summary>
        private const int StartWaitSeconds = 180; // talk to Marion or fail
        /// <summary>
        /// Passed through AuthoredQuestTimerSeconds before the result timer is created in
        /// BeginEvent.
        /// </summary>
        private const int EventDurationSeconds = 1200; // 20 min, then result
        private const int WaveIntervalSeconds = 45;    // ghoul wave cadence
        private const int GhoulsPerWave = 5;

        // Default scavenger crew spawns.
        private static readonly Vector3[] ScavengerSpawns =
        {
            new(1790.29f, 3685.39f, -487.24f),
            new(1702.86f, 4149.62f, -487.24f),
            new(1041.40f, 4141.33f, -487.24f),
            new(937.39f, 3667.05f, -487.24f),
        };

        /// <summary>
        /// Used only when Marion is not already present and HookEventObjects has to spawn her.
        /// </summary>
        private static readonly Vector3 MarionPosition = new(1295f, 3963f, -399f);

        // Fallback position when the radiation zone enable ref has no ESM data.
        private static readonly Vector3 RadZoneEnablePosition = new(1093f, -85f, 213f);

        // Fallback position when the spawn center ref has no position.
        private static readonly Vector3 SpawnCenterPosition = new(1360f, 3858f, -399f);

        // ── runtime state ──────────────────────────────────────────────────────────────────
        private readonly List<RemovedTarget> removedTargets = new();
        /// <summary>
        /// Both target lists are handed to JoinAsHudQuest for every player who joins.
        /// </summary>
        private readonly List<Target> addedTargets = new();

        /// <summary>
        /// Entries are removed in OnScavengerDown, so Count is the number of crews still alive;
        /// reaching zero ends the event.
        /// </summary>
        private readonly Dictionary<uint, short> scavengers = new(); // live crew actors → their objective
        /// <summary>
        /// Holds ghouls and floaters until they die; EndEvent kills whatever is left.
        /// </summary>
        private readonly HashSet<uint> enemies = new();              // everyone we spawned, for cleanup
        /// <summary>
        /// Ore entity IDs placed but not yet picked up; bounds SpawnOre and lists the ore that
        /// EndEvent deletes.
        /// </summary>
        private readonly HashSet<uint> looseOre = new();

        private Vector3 center;

        /// <summary>Radiation percentage ore so far.</summary>
        private int ore;
        /// <summary>
        /// Highest goal stage already sent, so that each stage fires once even when one delivery
        /// crosses several thresholds.
        /// </summary>
        private ushort goalStageReached;   // last goal stage already fired
        private bool armed;                // prep phase has started
        private bool begun;                // a player triggered Marion - the event is live
        private bool floaterWaveSent;
        private bool ended;
        private bool marionHooked;
        private bool oreBoxHooked;

        /// <summary>
        /// Set by HookEventObjects; PlayScene does nothing while this is null, because Marion is
        /// the speaker of every scene.
        /// </summary>
        private Actor? marion;
        // ── lifecycle ──────────────────────────────────────────────────────────────────────

        public override void Init()
        {
            // The quest index has to be set before base.Init, which runs on the base class with
            // this value in place.
            questIndex = (B)1170;
            base.Init();

            qpRoot = SpawnCenterRef;
            // Entry radius of 1000 around the anchor; a negative exit radius is passed as is, and
            // enrolment and removal are handled by the cell checks in Tick.
            EntryRadius = 1000f;
            ExitRadius = -1f;

            // Turn the radioactive zone on.
            worldState.ObjectManager.CreateAndSpawnObject(
                RadZoneEnableRef, resourceId: 0u, EnableMarkerBase,
                scale: 1f, default,
                worldState.DataService.Get<REFR>(RadZoneEnableRef) is { } zoneRef
                    ? zoneRef.Position.ToVector3() : RadZoneEnablePosition,
                InteriorCell, 1).IsQuestItem = true;

            // Without the anchor record, Init returns here, so the event is never published and
            // IsRunning stays unset.
            var anchor = worldState.DataService.Get<REFR>(SpawnCenterRef);
            if (anchor is null) return;

            center = anchor.Position.ToVector3();
            if (center == Vector3.Zero)
                center = SpawnCenterPosition; // ESM data absent: anchor to the authored spawn

            // The anchor is spawned again as a quest item so the public event has an entity to
            // attach to.
            var spawnCenter = worldState.ObjectManager.CreateAndSpawnObject(
                anchor.FormID, resourceId: 0u, anchor.Reference,
                scale: 1f, default,
                center, InteriorCell, 1);
            spawnCenter.IsQuestItem = true;

            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, spawnCenter.EntityId,
                true, startStage,
                new List<ushort> { startStage },
                false, false,
                new List<Widget>(),
                18000, true);
            // instanceid can only be read after PublicEvent has created the event, and every later
            // objective and stage message carries it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            // TryAdd leaves an existing entry for the same index in place.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // "Survive the site" (10)
            currentObjective.Add(ReachObjective);
            currentStage.Add(startStage);

            IsRunning = true;
            Logging.Write(LogLevel.PACKET,
                $"E05_Radiation: Radiation Rumble started (instance 0x{instanceid:X8}) at Emmett Mountain Disposal Site.");
        }
        // ── tick ───────────────────────────────────────────────────────────────────────────

        public override void Tick(float deltaTime)
        {
            // Runs every frame; each step below is idempotent, so repeated ticks only act on
            // changes.
            base.Tick(deltaTime);

            // Everyone inside the site's cell joins the event.
            foreach (var session in worldState.ActorManager.GetPeers())
            {
                var player = session?.ActiveActor;
                // Membership is decided only by the player's cell, not by distance to the anchor.
                if (player == null || player.LocationId != InteriorCell || players.Contains(player.EntityId))
                    continue;
                ActorJoinQuest(session);
            }

            // Hooking is retried every tick until Marion and the ore box are both found, because
            // either may appear after Init.
            if (!ended)
                HookEventObjects();

            // Players who leave the site drop out of the event.
            ExitPlayersOutsideTheSite();

            // The prep phase only runs while someone is at the site - no one, no clock.
            if (!armed && !ended && players.Count > 0)
                Arm();
        }

        /// <summary>
        /// Gives a player who leaves the cell 10 seconds to come back before removing them from the
        /// event.
        /// </summary>
        private void ExitPlayersOutsideTheSite()
        {
            foreach (var entity in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeerActor(entity, out var player)) continue;

                if (player.LocationId == InteriorCell)
                {
                    // Removing the entry cancels a pending exit: the timer callback's Remove then
                    // returns false, and the player stays.
                    playersExitingEvent.Remove(entity);
                }
                else if (!playersExitingEvent.Contains(entity))
                {
                    playersExitingEvent.Add(entity);
                    worldState.TimerService.CreateTimer(10, _ =>
                    {
                        // All three checks are repeated after the delay, so a player who came
                        // back, or whose session is gone, is not exited.
                        if (playersExitingEvent.Remove(entity) && player.LocationId != InteriorCell && player.Session != null)
                            ActorExitQuest(player.Session);
                    });
                }
            }
        }

        /// <summary>
        /// Each object is hooked at most once, tracked by its flag, so activation handlers are
        /// never attached twice.
        /// </summary>
        private void HookEventObjects()
        {
            // Marion - the event starter; spawn her if she isn't there.
            if (!marionHooked)
            {
                // Marion is spawned only while players are present; with nobody at the site the
                // lookup is simply retried on a later tick.
                marion = worldState.ActorManager.GetActor(MarionRef)
                ?? (players.Count > 0 ? SpawnCreature(MarionBase, MarionPosition, boss: false, friendly: true) : null);

                if (marion != null)
                {
                    // Marking her essential keeps the event starter and scene speaker from being
                    // killed.
                    marion.Essential = true;
                    marion.OnActivated += (_, who) => OnMarionActivated(who);
                    marionHooked = true;
                }
            }

            // Ore can box
            if (!oreBoxHooked && worldState.ObjectManager.Contains(OreBoxRef))
            {
                // The ore box may not be loaded at Init, so its handler is attached on the first
                // tick on which ObjectManager contains it.
                worldState.ObjectManager[OreBoxRef].OnActivated += (_, who) => OnOreBoxActivated(who);
                oreBoxHooked = true;
            }
        }
        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            // Adds the event to the joining player's HUD using the shared target lists.
            JoinAsHudQuest(session, addedTargets, removedTargets);
        }

        public override void ActorExitQuest(AccountSession session)
            => base.ActorExitQuest(session);

        // ── the two timers ─────────────────────────────────────────────────────────────────

        // 180s to reach Marion; objectives show "Survive the site" (10) and the talk prompt (20).
        private void Arm()
        {
            armed = true;
            // Shows objective 10; the next call passes OreTickSeconds, whose value 20 equals
            // TalkObjective, so it displays the talk prompt.
            ShowObjective(ReachObjective);
            ShowObjective(OreTickSeconds);
            Logging.Write(LogLevel.PACKET,
                "E05_Radiation: prep stage - waiting for a player to talk to Marion Copeland.");

            // Only Arm's flag stops this timer from being created twice; the callback does nothing
            // if the event has begun or already ended.
            worldState.TimerService.CreateTimer(StartWaitSeconds, self =>
            {
                if (begun || ended) return;
                Logging.Write(LogLevel.PACKET, "E05_Radiation: start timer expired - shutting the event down.");
                // Passes the same stage for dialogue and final and no scene, so EndEvent plays
                // nothing and finishes after a 1-second delay.
                EndEvent(StartTimerExpiredStage, StartTimerExpiredStage, 0u);
            });
        }

        // ── Marion ─────────────────────────────────────────────────────────────────────────

        private void OnMarionActivated(Actor who)
        {
            // Only a participant can begin the event, and only during the prep phase.
            if (who == null || begun || ended || !armed || !players.Contains(who.EntityId))
                return;
            // The guards above mean a second activation, or one from a non-participant, leaves the
            // event unchanged.
            BeginEvent();
        }

        // All four crews spawn at once, each with its own objective.
        private void BeginEvent()
        {
            // Set first, so that activating Marion again during this call or after it cannot start
            // the event a second time.
            begun = true;

            CompleteObjective(TalkObjective);
            CompleteObjective(ReachObjective);
            PlayScene(InfoScene);

            // A crew that fails to spawn is skipped, and its objective is then never shown.
            for (var sp = 0; sp < ScavengerSpawns.Length; sp++)
            {
                var crew = SpawnCreature(ScavengerBase, ScavengerSpawns[sp], boss: false, friendly: true);
                if (crew is null) continue;

                var objective = ScavengerObjectives[sp];
                scavengers[crew.EntityId] = objective;
                ShowObjective(objective);

                // The ID is copied into a local so the death handler removes that specific crew.
                var crewId = crew.EntityId;
                crew.OnDeath += _ => OnScavengerDown(crewId);
            }

            // If not a single crew spawned, the event fails at once with the all-scavengers-dead
            // stages and the failure scene.
            if (scavengers.Count == 0)
            {
                Logging.Write(LogLevel.ERROR, "E05_Radiation: no scavengers spawned; ending the event.");
                EndEvent(AllScavengersDeadStage, ScavengersDiedStage, FailureScene);
                return;
            }

            SetEventStage(BeginStage);
            ShowObjective(DeliverObjective);
            ShowOreProgress();

            // Seed the tunnels, keep them respawning, and start the ghoul waves.
            for (var i = 0; i < SeedOres; i++) SpawnOre();
            // The first wave is spawned now, and SpawnGhoulWave schedules each next wave itself.
            SpawnGhoulWave();
            ScheduleOreTick();

            // 20 minutes, then the result.
            worldState.TimerService.CreateTimer(AuthoredQuestTimerSeconds(EventDurationSeconds), _ =>
            {
                if (ended) return;
                SetEventStage(TimerExpiredStage);
                // At expiry, reaching at least the first threshold counts as success: ore 30
                // succeeds, while ore 20 fails with NotEnoughOreStage.
                if (ore >= OreGoal1) Succeed();
                else EndEvent(TimerExpiredStage, NotEnoughOreStage, FailureScene);
            });

            Logging.Write(LogLevel.PACKET,
                $"E05_Radiation: event begun - {scavengers.Count} scavengers mining, waves incoming.");
        }

        // ── ore tick (every 20s, at least one ore per player) ──────────────────────────────

        private void ScheduleOreTick()
        {
            worldState.TimerService.CreateTimer(OreTickSeconds, _ =>
            {
                if (ended) return;
                // Spawns at least one ore per player on each tick, for example three for three
                // players, and SpawnOre stops once 14 loose pieces are out.
                for (var i = 0; i < Math.Max(OresToRespawn, players.Count); i++) SpawnOre();
                ScheduleOreTick();
            });
        }

        private void SpawnOre()
        {
            if (ended || looseOre.Count >= MaxLooseOres) return;
            // Picks one of the authored ore spots at random; a spot can be reused while earlier
            // ore still lies there.
            var spot = OreSpawnLocs[MersenneRandom.Random(0, OreSpawnLocs.Length)];

            var oreId = worldState.PoolService.GetFreeID(PoolTypes.ITEM);
            var ore = worldState.ObjectManager.CreateAndSpawnObject(
                entityId: oreId, resourceId: worldState.DataService.GetResourceIDByFormID(OreItem),
                referenceFormID: OreItem, scale: 1f, angle: default, transform: spot, locationId: InteriorCell,
                formType: Server76.Common.Common.WorldSpaceSignature.MISC);
            // If spawning fails, the pooled ID is not tracked, so it does not count toward the
            // loose-ore cap.
            if (ore is null) return;

            ore.IsQuestItem = true;
            looseOre.Add(oreId);
            // Ore that has been picked up leaves the loose set, so carried ore no longer counts
            // toward the cap and is not deleted by EndEvent.
            ore.OnPickedUp += (_, _) => looseOre.Remove(oreId);
        }

        // ── ore collection + goals ─────────────────────────────────────────────────────────

        private void OnOreBoxActivated(Actor who)
        {
            if (who == null || ended || !begun || !players.Contains(who.EntityId)) return;

            // Everything the player carries is handed in at once; a player with no ore, or no
            // inventory, changes nothing.
            var delivered = who.Inventory?.GetItem(OreItem)?.Count ?? 0;
            if (delivered == 0) return;

            worldState.Inventories.RemoveSome(who.EntityId, OreItem, delivered, true);
            // Example: at ore 95, delivering 8 gives min(100, 95 + 8) = 100, which triggers
            // success in ApplyGoalStages.
            ore = Math.Min(OreGoal, ore + (int)(delivered * PercentPerOre));

            Logging.Write(LogLevel.PACKET,
                $"E05_Radiation: {who.EntityId.ToHex()} delivered {delivered} ore - {ore}/{OreGoal}.");

            ShowOreProgress();
            // The progress bar is refreshed before the stages are applied, so players see the new
            // percentage even if this delivery ends the event.
            ApplyGoalStages();
        }

        // 25/50/75/100 - stages 400/500/600/700 - then the floater wave at 50 and completion
        // at 100; 750 on timer expiry and 800 on scavenger wipe are set elsewhere.
        private void ApplyGoalStages()
        {
            // Pairs are checked in ascending order; a jump from 20 to 60 sends stage 400 and then
            // 500 in the same call.
            foreach (var (needed, stage) in new[] { (OreGoal1, GoalStage1), (OreGoal2, GoalStage2), (OreGoal3, GoalStage3), (OreGoal, GoalStage4) })
            {
                if (ore < needed || goalStageReached >= stage) continue;
                goalStageReached = stage;
                SetEventStage(stage);
            }

            // The floater wave depends only on reaching 50, so it comes once, even if a single
            // delivery goes straight past 75.
            if (!floaterWaveSent && ore >= OreGoal2)
            {
                floaterWaveSent = true;
                PlayScene(BossWaveScene);
                SpawnFloaterWave();
            }

            // Succeed is reached only at exactly 100, because ore is capped there.
            if (ore >= OreGoal) Succeed();
        }

        // The quest-objective bar tracks delivered ore percent.
        private void ShowOreProgress()
        {
            if (!currentObjective.Contains(OreObjective)) currentObjective.Add(OreObjective);

            // Multiplying and dividing by the goal returns ore unchanged, so ore 37 is sent as
            // progress 37, clamped to 0 to 100.
            var progress = (byte)Math.Clamp(ore * OreGoal / OreGoal, 0, OreGoal);

            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                    new List<short> { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added, (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                    new List<short> { OreObjective, OreObjective },
                    new List<short> { (short)QuestObjectiveState.Displayed, (short)QuestObjectiveState.Displayed },
                    0, false, 0, null, progress, false, true);
            }
        }
        // ── the ghoul wave ─────────────────────────────────────────────────────────────────

        // Five ghouls swarm the scavengers every 45s until the event ends.
        private void SpawnGhoulWave()
        {
            // This check ends the chain of wave timers; the timer still fires once after the event
            // ends but spawns nothing.
            if (ended) return;

            for (var i = 0; i < GhoulsPerWave; i++)
            {
                var ghoul = SpawnCreature(RadGhoulBase, TunnelPosition(), boss: false, friendly: false);
                if (ghoul is null) continue;
                var id = ghoul.EntityId;
                enemies.Add(id);
                ghoul.OnDeath += _ => enemies.Remove(id);
                // Each new enemy is pointed at the nearest living crew at spawn time only.
                TargetScavenger(ghoul);
            }

            // The next wave is scheduled whether or not any ghoul spawned.
            worldState.TimerService.CreateTimer(WaveIntervalSeconds, _ => SpawnGhoulWave());
        }

        // At 50% ore three floater bosses join the fight.
        private void SpawnFloaterWave()
        {
            foreach (var floaterBase in FloaterBases)
            {
                // Floaters are spawned as bosses, so the health fallback in SpawnCreature gives
                // them 4000.
                var floater = SpawnCreature(floaterBase, TunnelPosition(), boss: true, friendly: false);
                if (floater is null) continue;
                var id = floater.EntityId;
                enemies.Add(id);
                floater.OnDeath += _ => enemies.Remove(id);
                TargetScavenger(floater);
            }
            Logging.Write(LogLevel.PACKET, "E05_Radiation: floaters join the fray.");
        }

        // A dead crew fails its objective; once every crew is dead the event fails.
        private void OnScavengerDown(uint id)
        {
            // A death for an unknown ID, or a second death event for the same crew, is ignored.
            if (!scavengers.TryGetValue(id, out var objective)) return;

            scavengers.Remove(id);
            FailObjective(objective);
            // Losing the last crew ends the event; any earlier loss only plays Marion's line about
            // a dead crew.
            if (scavengers.Count == 0 && !ended)
            {
                Logging.Write(LogLevel.PACKET, "E05_Radiation: all scavengers dead - event failed.");
                EndEvent(AllScavengersDeadStage, ScavengersDiedStage, FailureScene);
            }
            else if (!ended)
            {
                PlayScene(ScavengerDeadScene);
            }
        }

        // ── endings ────────────────────────────────────────────────────────────────────────

        private void Succeed()
        {
            if (ended) return;
            CompleteObjective(OreObjective);
            CompleteObjective(DeliverObjective);
            // Only crews still alive are completed; crews that died were already failed and
            // removed from the map.
            foreach (var objective in scavengers.Values.ToArray()) CompleteObjective(objective);

            Logging.Write(LogLevel.PACKET,
                $"E05_Radiation: ore quota met ({ore}%) - Radiation Rumble complete.");
            // Both endings and the scene depend on EndEvent, whose ended flag also makes this
            // method a no-op on a second call.
            EndEvent(SuccessDialogueStage, SuccessStage, SuccessScene);
        }

        // ── shared helpers ─────────────────────────────────────────────────────────────────

        private void PlayScene(uint sceneId)
        {
            if (sceneId == 0 || marion is null) return;
            // A scene ID with no SCEN record is skipped without error.
            if (worldState.DataService.Get<SCEN>(sceneId) is not { } scene) return;

            // Marion speaks the event's scenes to every participant: a scene actor with no alias
            // entry falls back to the speaker.
            var self = new Dictionary<int, uint>();
            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.DialogueManager.QueueQuestScene(session, marion.EntityId, EventQuestFormId, instanceid, scene, self);
            }
        }

        // Stage updates go to every participant.
        private void SetEventStage(ushort stage)
        {
            // The stage is recorded once in currentStage but resent to every participant on each
            // call.
            if (!currentStage.Contains(stage)) currentStage.Add(stage);
            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags | QuestFlags.EDITOR | QuestFlags.TEMP);
            }
        }

        // The closing dialogue stage first, then the ending stage once the scene has played,
        // then FinishEvent.
        private void EndEvent(ushort dialogueStage, ushort finalStage, uint scene)
        {
            if (ended) return;
            ended = true;
            // The guard and flags are set before any cleanup, so timers and handlers that fire
            // during the teardown see the event as ended.
            IsRunning = false;
            foreach (var id in enemies.ToArray())
                (worldState.ObjectManager[id] as Actor)?.SetDead("Radiation Rumble ended", false, false);

            enemies.Clear();

            // Only loose ore is deleted; ore already in player inventories stays there.
            foreach (var id in looseOre.ToArray())
                worldState.ObjectManager[id]?.Delete(null, true);
            looseOre.Clear();

            SetEventStage(dialogueStage);
            PlayScene(scene);
            // With a scene, the final stage waits 25 seconds so the closing dialogue can play;
            // without one, it follows after 1 second.
            worldState.TimerService.CreateTimer(scene != 0 ? 25 : 1, _ =>
            {
                // The flags are set on the shared field, so SetEventStage calls made after this
                // also carry them.
                getFlags |= QuestFlags.EDITOR
                         | QuestFlags.TEMP;

                var succeeded = finalStage == SuccessStage;
                foreach (var memberId in players.ToArray())
                {
                    if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null)
                        continue;
                    // The last argument is 7 on success and 6 otherwise, keyed only on whether
                    // finalStage is SuccessStage.
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, finalStage, getFlags, 0, succeeded ? 7u : 6u);
                }
                // Recorded before FinishEvent is called with the outcome.
                if (!completedStage.Contains(finalStage)) completedStage.Add(finalStage);

                FinishEvent(succeeded);
            });
        }

        private void ShowObjective(short objective)
        {
            // Progress 255 is sent here, unlike ShowOreProgress, which sends the actual
            // percentage.
            if (!currentObjective.Contains(objective)) currentObjective.Add(objective);

            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                    new List<short> { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added, (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                    new List<short> { objective, objective },
                    new List<short> { (short)QuestObjectiveState.Displayed, (short)QuestObjectiveState.Displayed },
                    0, false, 0, null, 255, false, true);
            }
        }

        private void CompleteObjective(short objective)
        {
            // A completed objective leaves the live list and is recorded once in
            // completedObjective.
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective)) completedObjective.Add(objective);

            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                    new List<short> { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Completed },
                    new List<short> { objective },
                    new List<short> { (short)QuestObjectiveState.Completed },
                    0, false, 0, null, 255, false, true);
            }
        }

        private void FailObjective(short objective)
        {
            // A failed objective leaves the live list but is not added to completedObjective.
            currentObjective.Remove(objective);
            foreach (var memberId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(memberId, out var session) || session.ActiveActor == null) continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                    new List<short> { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                    new List<short> { objective },
                    new List<short> { (short)QuestObjectiveState.Failed },
                    0, false, 0, null, 255, false, true);
            }
        }

        private static Vector3 TunnelPosition()
        {
            // A random tunnel entrance is chosen, then X and Y are offset randomly within ±150
            // while Z is kept, so enemies appear on the tunnel floor.
            var spawn = TunnelSpawns[MersenneRandom.Random(0, TunnelSpawns.Length)];
            return new Vector3(spawn.X + MersenneRandom.Random(-150, 150),
                               spawn.Y + MersenneRandom.Random(-150, 150),
                               spawn.Z);
        }

        private static readonly Vector3[] OreSpawnLocs =
        {
            new(-1031f, 4680f, -822f), new(3556f, 6098f, -846f), new(-2855f, 5808f, -799f),
            new(-1226f, 1148f, -792f), new(3784f, 6568f, -817f), new(3587f, 5292f, -734f),
            new(-1433f, 2821f, -810f), new(5504f, 5126f, -765f), new(-2789f, 2594f, -774f),
            new(4213f, 5058f, -795f), new(5377f, 1742f, -683f), new(4005f, 570f, -670f),
            new(4832f, 2640f, -688f), new(-850f, 6257f, -829f),
        };

        /// <summary>Emmett Mountain Disposal Site tunnel spawns for the waves.</summary>
        private static readonly Vector3[] TunnelSpawns =
        {
            new(-1792, 2240, -896), new(-1856, 5632, -896),
            new(4352, 2112, -896), new(4544, 5696, -903),
        };

        private void TargetScavenger(Actor enemy)
        {
            // Enemies with no AI, or spawned when no crew is alive, are left without a target.
            if (enemy?.AI is null || scavengers.Count == 0) return;

            Actor? nearest = null;
            var best = float.MaxValue;
            foreach (var (scavId, _) in scavengers)
            {
                if (worldState.ObjectManager[scavId] is not Actor scav || scav.IsDead) continue;
                // Squared distance is enough to find the nearest crew and avoids a square root.
                var d = Vector3.DistanceSquared(enemy.Position, scav.Position);
                if (d < best) { best = d; nearest = scav; }
            }

            if (nearest == null) return;
            enemy.AI.SetAggression(true);
            // A threat of 500 is registered against the chosen crew before it becomes the combat
            // target.
            enemy.AI.Combat?.RegisterThreat(nearest, 500f);
            enemy.AI.SetCombatTarget(nearest);
        }

        private Actor? SpawnCreature(uint baseFormId, Vector3 pos, bool boss, bool friendly)
        {
            // A plain NPC base is tried first, and otherwise the form is resolved as a levelled
            // list for the interior cell.
            var npcBase = worldState.DataService.GetNPCBaseData(baseFormId)
                 ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), InteriorCell);
            if (npcBase == null) return null;

            // If a parse fails, the enum keeps its default value; the template falls back to the
            // NPC's own enum.
            Enum.TryParse<FormIndexLists.RaceList>("RACE_" + npcBase.RaceID.ToHex(), out var raceEnum);
            Enum.TryParse<FormIndexLists.NPCs>("NPC_" + npcBase.FormID.ToHex(), out var npcEnum);
            if (!Enum.TryParse<FormIndexLists.NPCs>("NPC_" + npcBase.DefaultTemplateID.ToHex(), out var tplEnum)) tplEnum = npcEnum;

            var npcDef = new NPCDefinition
            {
                achrID = 0u, npcID = npcBase.FormID, npc = npcEnum, templateNPC = tplEnum, race = raceEnum,
                Name = string.IsNullOrEmpty(npcBase.FullName) ? npcBase.ShortName : npcBase.FullName,
                position = pos, rotation = Vector3.Zero, spawnlocationCell = InteriorCell, realCellID = InteriorCell,
                dialog = new List<ActorDialog>(),
                health = npcBase.BaseHealth > 0f ? npcBase.BaseHealth
                         : boss ? 4000 : friendly ? 500 : 400,
                resourceId = npcBase.FormID
            };

            var actor = worldState.NPCDataHelper.BuildNPC(npcDef, false);
            // Keeps the AI running even when no player is near.
            actor?.AI?.SetAlwaysActive(true);
            return actor;
        }
    }
}
