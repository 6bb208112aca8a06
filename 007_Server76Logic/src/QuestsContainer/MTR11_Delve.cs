/*
 * Runs a timed public event inside one interior cell as a once-a-second state machine. Players are
 * enrolled as they enter the cell, an escort NPC is spawned, and activating her moves the run from
 * Talk through three Segments, a Boss and an Escape phase. Progress is measured by how far the
 * lead player has travelled horizontally from a moving anchor point, which triggers enemy waves,
 * checkpoints and a repair counter that grows only while someone stays near the panel. Stage,
 * objective and scene changes are pushed to each enrolled player's session by small helpers near
 * the end. Every end of the event goes through EndEvent, which runs once, clears spawned enemies,
 * sends the final stage and calls FinishEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// State moves forward from Tick, from timers started in Arm and OnBossDead, and from death and
    /// activation handlers attached to spawned actors.
    /// </summary>
    public class MTR11_Delve : EventQuestBase
    {
        /// <summary>
        /// A Mine of Her Own - EVENT quest <c>MTR11_Delve</c>.
        ///
        /// Talk: once players are in the mine Libby O'Brien waits to be
        /// spoken to; nobody speaking within StartWaitSeconds fails the event.
        /// Segment: three checkpoint waves and control panels; Libby repairs
        /// each panel while a player stays near it, with waves coming in.
        /// Boss: the boss spawns further on; its death starts the escape.
        /// Escape: get out of the mine before the timer runs out.
        ///
        /// Libby dying before the escape fails the event.
        /// </summary>
        const uint Cell = 0x00004018;
        /// <summary>
        /// Placed reference that Init spawns into Cell as the event marker; it is also assigned to
        /// qpRoot.
        /// </summary>
        const uint EntranceMarkerRef = 6177758;
        const uint OBrienBase = 0x003CAC80;
        const uint BossBase = 0x00075338;
        const uint EventQuestFormId = 0x002B7C4D;

        /// <summary>
        /// Objectives are shown in the order Talk, Protect, the repair objective of each Segment
        /// row, Boss, then Escape.
        /// </summary>
        const short TalkObjective = 10;
        const short ProtectObjective = 20;
        const short BossObjective = 60;
        const short EscapeObjective = 1003;

        /// <summary>
        /// Stages are added to currentStage as they are reached; the 9xxx values are passed only to
        /// EndEvent, and 9999 is the only success stage.
        /// </summary>
        const ushort StartStage = 10;
        const ushort TalkedStage = 100;
        const ushort BossAreaStage = 800;
        const ushort BossDeadStage = 900;
        const ushort SpeechDoneStage = 950;
        const ushort TimerEndStage = 1000;
        const ushort StartFailStage = 9000;
        const ushort BossTimerFailStage = 9400;
        const ushort FailCleanupStage = 9998;
        const ushort SuccessStage = 9999;

        const uint BossScene = 0x003CAD02;
        const uint KillEveryoneScene = 0x003D1254;

        /// <summary>
        /// Scene alias slot that PlayScene binds to the escort's entity id.
        /// </summary>
        const int OBrienAlias = 29;

        /// <summary>
        /// Ten points per successful five-second tick means a panel needs ten successful ticks, at
        /// least 50 seconds, to go from 0 to 100.
        /// </summary>
        const int RepairPercent = 10;                 // repair gained per tick
        const int RepairSeconds = 5;                  // one repair tick

        // Timers.
        const int StartWaitSeconds = 240;             // kicked back out if nobody speaks
        /// <summary>
        /// The overall limit is passed through AuthoredQuestTimerSeconds in Arm; EscapeSeconds is
        /// instead counted down by one on each once-a-second Tick.
        /// </summary>
        const int EventSeconds = 2400;
        const int EscapeSeconds = 150;

        /// <summary>
        /// Horizontal distances from anchor, measured by Flat, that the lead player must cover to
        /// trigger the next checkpoint, panel or boss; RepairRadius uses full 3D distance instead.
        /// </summary>
        const float TravelToCheckpoint = 1500f;
        const float TravelToPanel = 1200f;
        const float TravelToBoss = 1500f;
        const float RepairRadius = 1500f;             // a player near the panel

        /// <summary>
        /// Phase is the coarse state Tick dispatches on; Ended is set only by EndEvent.
        /// </summary>
        enum Phase { Prep, Talk, Segment, Boss, Escape, Ended }

        /// <summary>
        /// The Second* steps are reached only when the row's SecondCheckpointStage is non-zero, and
        /// Repair also stops KeepObrienWithGroup from moving the escort.
        /// </summary>
        enum Sub { Travel, Checkpoint, SecondTravel, SecondCheckpoint, TravelToPanel, Repair }

        /// <summary>
        /// One row per control panel; a zero stage or keyword means that step is absent, which
        /// SegmentTick and SpawnWave check for.
        /// </summary>
        sealed class Segment
        {
            public ushort CheckpointStage;            // 150/350/550
            public ushort SecondCheckpointStage;      // 360, 0 = none
            public ushort CheckpointDoneStage;        // 170/370/575
            public ushort PanelStage;                 // 200/400/600
            public ushort FixedStage;                 // 300/500/700: panel repaired
            public ushort FailStage;                  // spot failed
            public uint CheckpointKeyword;
            public uint SecondCheckpointKeyword;
            public uint PanelKeyword;
            public uint SecondPanelKeyword;           // 50% wave
            public int CheckpointActors;
            public int PanelActors;
            public uint Scene;
            public short RepairObjective;             // the counting objective
        }

        static readonly Vector3 EntrancePosition = new Vector3(-3280f, 1176f, 343f);

        static readonly short[] RepairObjectives = { 35, 45, 55 };

        /// <summary>
        /// Only the second row sets SecondCheckpointStage and SecondPanelKeyword, so only that
        /// segment has a second checkpoint wave and a wave at 50 percent repair.
        /// </summary>
        static readonly Segment[] Segments =
        {
            new Segment
            {
                CheckpointStage = 150, CheckpointDoneStage = 170,
                PanelStage = 200, FixedStage = 300, FailStage = 9100,
                CheckpointKeyword = 0x003CAC7E,
                PanelKeyword = 0x003CAC7E,
                CheckpointActors = 3, PanelActors = 4,
                Scene = 0x003CACFD,
                RepairObjective = 35
            },
            new Segment
            {
                CheckpointStage = 350, SecondCheckpointStage = 360, CheckpointDoneStage = 370,
                PanelStage = 400, FixedStage = 500, FailStage = 9200,
                CheckpointKeyword = 0x003CAC7D,
                SecondCheckpointKeyword = 0x003CAC7D,
                PanelKeyword = 0x003CAC7C,
                SecondPanelKeyword = 0x003CAC7D,
                CheckpointActors = 2, PanelActors = 4,
                Scene = 0x003CACFE,
                RepairObjective = 45
            },
            new Segment
            {
                CheckpointStage = 550, CheckpointDoneStage = 575,
                PanelStage = 600, FixedStage = 700, FailStage = 9300,
                CheckpointKeyword = 0x0017B4B8,
                PanelKeyword = 0x005119D9,
                CheckpointActors = 5, PanelActors = 5,
                Scene = 0x003CACFF,
                RepairObjective = 55
            }
        };

        Phase phase;
        Sub sub;
        int segmentIndex;
        /// <summary>
        /// Point that travel is measured from; it moves to the lead position after each checkpoint
        /// and to the panel after each repair.
        /// </summary>
        Vector3 anchor;
        /// <summary>
        /// Lead player's position when the panel was reached; repair needs a player within
        /// RepairRadius of this point.
        /// </summary>
        Vector3 panelPosition;
        int repair;
        bool secondPanelWaveSent;
        /// <summary>
        /// Accumulates deltaTime so the phase logic runs about once a second; any remainder is
        /// dropped on reset.
        /// </summary>
        float second;
        int secondsSinceRepair;
        Actor obrien;
        Actor boss;
        /// <summary>
        /// Set by Arm on the first second with an enrolled player; before that only enrolment and
        /// exit handling run.
        /// </summary>
        bool armed;
        /// <summary>
        /// Guard that makes EndEvent run once and stops Tick, the timers and the boss handler from
        /// acting after the end.
        /// </summary>
        bool ended;
        /// <summary>
        /// Keeps the activation handler from being attached to the escort more than once.
        /// </summary>
        bool obrienHooked;
        float escapeLeft;

        /// <summary>
        /// Entity ids of spawned hostiles still thought alive; death handlers and LiveEnemies prune
        /// it, and EndEvent kills whatever remains.
        /// </summary>
        readonly HashSet<uint> enemies = new HashSet<uint>();
        /// <summary>
        /// Players seen outside the cell during Escape; a non-empty set is what makes the escape
        /// count as a success.
        /// </summary>
        readonly HashSet<uint> escaped = new HashSet<uint>();

        public override void Init()
        {
            questIndex = FormIndexLists.Quests.MTR11_Delve;
            questFormID = EventQuestFormId;
            base.Init();
            qpRoot = EntranceMarkerRef;
            EntryRadius = 3000f;
            ExitRadius = -1f;

            // The marker must resolve and spawn into Cell; otherwise Init logs and returns before
            // registering the event, so IsRunning is not set here.
            REFR markerRef = worldState.DataService.Get<REFR>(EntranceMarkerRef);
            TesObject marker = markerRef != null ? worldState.ObjectManager.SpawnPlacedRef(markerRef, Cell) : null;
            if (marker == null)
            {
                Logging.Write(LogLevel.Quest, "MTR11_Delve: unable to start; the entrance marker did not resolve.");
                return;
            }
            marker.IsQuestItem = true;

            // Registers the public event on the marker entity, then reads back the instance id
            // that every later stage and objective message carries.
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, marker.EntityId, true, startStage,
                new List<ushort> { startStage }, false, false, new List<NetworkQuestComponent.Widget>(), 18000u, true);
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            // TryAdd leaves any existing entry for this quest index in place.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            currentObjective.Add(TalkObjective);
            currentStage.Add(StartStage);
            IsRunning = true;
            Logging.Write(LogLevel.Quest, "MTR11_Delve: A Mine of Her Own started (instance 0x{0:X8}).", instanceid);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            if (ended)
                return;

            // A peer whose active actor stands in Cell is enrolled on the frame it is seen, before
            // the once-a-second gate.
            foreach (AccountSession session in worldState.ActorManager.GetPeers())
            {
                Actor actor = session?.ActiveActor;
                if (actor != null && actor.LocationId == Cell && !players.Contains(actor.EntityId))
                    ActorJoinQuest(session);
            }

            // Example: with 0.4 s frames the gate passes on the third frame at 1.2 s and the extra
            // 0.2 s is discarded, so the per-second counters run slightly slower than wall time.
            second += deltaTime;
            if (second < 1f)
                return;
            second = 0f;

            // Exit handling runs before the phase step, so a player who left during Escape is
            // already in escaped when EscapeTick checks.
            ExitPlayersOutsideTheMine();

            // Arming waits for the first enrolled player; until then the escort is not spawned and
            // no timers run.
            if (!armed && players.Count > 0)
                Arm();
            if (!armed)
                return;

            // Attaches the activation handler once the escort exists.
            HookObrien();

            switch (phase)
            {
                case Phase.Talk:
                    PreparedTick();
                    break;
                case Phase.Segment:
                    SegmentTick();
                    break;
                case Phase.Boss:
                    BossTick();
                    break;
                case Phase.Escape:
                    EscapeTick();
                    break;
            }

            // The escort's death is polled here rather than subscribed to, and is ignored once the
            // escape has begun.
            if (phase == Phase.Talk || phase == Phase.Segment || phase == Phase.Boss)
            {
                if (obrien != null && obrien.IsDead)
                    OnObrienDown();
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            // Enrolment also registers the quest on the player's HUD with empty target lists.
            JoinAsHudQuest(session, new List<LargeDataQuestTargetUpdate.Target>(), new List<LargeDataQuestTargetUpdate.RemovedTarget>());
        }

        void ExitPlayersOutsideTheMine()
        {
            foreach (uint entity in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeerActor(entity, out Actor player))
                    continue;

                // Being back in the cell cancels any pending exit, so a running grace timer finds
                // no entry and does nothing.
                if (player.LocationId == Cell)
                {
                    playersExitingEvent.Remove(entity);
                    continue;
                }

                // During Escape any listed player found outside the cell counts as escaped,
                // including one who left shortly before the phase began and is still within the
                // grace period.
                if (phase == Phase.Escape)
                    escaped.Add(entity);

                // One grace timer per absence: the player leaves the quest only if, ten seconds
                // later, the entry is still present and they are still outside the cell.
                if (!playersExitingEvent.Contains(entity))
                {
                    playersExitingEvent.Add(entity);
                    worldState.TimerService.CreateTimer(10d, _ =>
                    {
                        if (playersExitingEvent.Remove(entity) && player.LocationId != Cell && player.Session != null)
                            ActorExitQuest(player.Session);
                    }, false, false, false, 0);
                }
            }
        }

        void Arm()
        {
            armed = true;
            phase = Phase.Talk;
            SpawnObrien();
            ShowObjective(TalkObjective);
            Logging.Write(LogLevel.Quest, "MTR11_Delve: players are in - waiting for someone to speak to Libby O'Brien.");

            // Fails with StartFailStage if the phase is still Talk when StartWaitSeconds have
            // passed.
            worldState.TimerService.CreateTimer(StartWaitSeconds, _ =>
            {
                if (phase == Phase.Talk && !ended)
                    EndEvent(false, StartFailStage);
            }, false, false, false, 0);

            // Does nothing once the escape has started; otherwise fails with BossTimerFailStage in
            // Boss, or with the current row's FailStage, the index clamped to the last row.
            worldState.TimerService.CreateTimer((float)AuthoredQuestTimerSeconds(EventSeconds), _ =>
            {
                if (ended || phase == Phase.Escape)
                    return;
                SetEventStage(TimerEndStage);
                EndEvent(false, phase == Phase.Boss
                    ? BossTimerFailStage
                    : Segments[Math.Min(segmentIndex, Segments.Length - 1)].FailStage);
            }, false, false, false, 0);
        }

        void SpawnObrien()
        {
            // Reuses a living actor of the escort's base form if one exists, otherwise spawns one
            // 120 units along X from the entrance.
            Actor existing = worldState.ActorManager.GetActor(OBrienBase);
            obrien = existing != null && !existing.IsDead
                ? existing
                : SpawnCreature(OBrienBase, EntrancePosition + new Vector3(120f, 0f, 0f), false, true);
            if (obrien == null)
            {
                Logging.Write(LogLevel.Warning, "MTR11_Delve: Libby O'Brien (0x{0:X8}) did not spawn.", OBrienBase);
                return;
            }
            // Essential is cleared on the escort; her death is what OnObrienDown turns into a
            // failure.
            obrien.Essential = false;
            anchor = EntrancePosition;
        }

        void HookObrien()
        {
            if (obrienHooked || obrien == null)
                return;
            obrienHooked = true;
            // Only an enrolled player's activation during Talk starts the run; other activations
            // are ignored.
            obrien.OnActivated += (_, who) =>
            {
                if (phase == Phase.Talk && who != null && players.Contains(who.EntityId))
                    BeginRun(who);
            };
        }

        void BeginRun(Actor speaker)
        {
            if (phase != Phase.Talk || ended)
                return;
            phase = Phase.Segment;
            CompleteObjective(TalkObjective);
            SetEventStage(TalkedStage);
            ShowObjective(ProtectObjective);
            segmentIndex = 0;
            sub = Sub.Travel;
            // Travel to the first checkpoint is measured from the lead player's position at the
            // moment of speaking, or from the entrance if nobody qualifies.
            anchor = LeadPosition() ?? EntrancePosition;
            // The speaker is the follow target until KeepObrienWithGroup switches her to the
            // player nearest the lead.
            obrien?.AI?.SetFollowTarget(speaker.EntityId);
            Logging.Write(LogLevel.Quest, "MTR11_Delve: Libby is on board - the run begins.");
        }

        /// <summary>
        /// Talk has no per-second work; it ends through the activation handler, the start timer or
        /// the escort's death.
        /// </summary>
        void PreparedTick()
        {
        }

        void SegmentTick()
        {
            // The health bar is refreshed every second of this phase, before the lead check.
            UpdateProtectBar();
            Segment seg = Segments[segmentIndex];
            Vector3? lead = LeadPosition();
            // With no living player in the cell the whole step is skipped, so travel and repair
            // both pause.
            if (!lead.HasValue)
                return;
            KeepObrienWithGroup(lead.Value);

            switch (sub)
            {
                case Sub.Travel:
                    // Example: anchor at the entrance (-3280, 1176) and lead at (-3280, 2700) give
                    // a flat distance of 1524, which reaches 1500 and spawns the checkpoint wave
                    // at the lead.
                    if (Flat(lead.Value, anchor) >= TravelToCheckpoint)
                    {
                        SetEventStage(seg.CheckpointStage);
                        SpawnWave(seg.CheckpointKeyword, seg.CheckpointActors, lead.Value);
                        anchor = lead.Value;
                        sub = Sub.Checkpoint;
                    }
                    break;
                case Sub.Checkpoint:
                    // A checkpoint clears when at most one tracked hostile is alive; leftovers
                    // from earlier waves count toward that total.
                    if (LiveEnemies() <= 1)
                    {
                        anchor = lead.Value;
                        // Only the second row takes this branch and travels again before its
                        // second wave.
                        if (seg.SecondCheckpointStage != 0)
                        {
                            sub = Sub.SecondTravel;
                            break;
                        }
                        SetEventStage(seg.CheckpointDoneStage);
                        sub = Sub.TravelToPanel;
                    }
                    break;
                case Sub.SecondTravel:
                    if (Flat(lead.Value, anchor) >= TravelToCheckpoint)
                    {
                        SetEventStage(seg.SecondCheckpointStage);
                        SpawnWave(seg.SecondCheckpointKeyword, seg.CheckpointActors, lead.Value);
                        anchor = lead.Value;
                        sub = Sub.SecondCheckpoint;
                    }
                    break;
                case Sub.SecondCheckpoint:
                    if (LiveEnemies() <= 1)
                    {
                        SetEventStage(seg.CheckpointDoneStage);
                        anchor = lead.Value;
                        sub = Sub.TravelToPanel;
                    }
                    break;
                case Sub.TravelToPanel:
                    // Covering TravelToPanel from the last anchor puts the panel at the lead's
                    // current position.
                    if (Flat(lead.Value, anchor) >= TravelToPanel)
                        ArriveAtPanel(seg, lead.Value);
                    break;
                case Sub.Repair:
                    RepairTick(seg);
                    break;
            }
        }

        void ArriveAtPanel(Segment seg, Vector3 at)
        {
            SetEventStage(seg.PanelStage);
            panelPosition = at;
            // Repair progress, its tick counter and the mid-repair wave flag are reset for this
            // panel.
            repair = 0;
            secondsSinceRepair = 0;
            secondPanelWaveSent = false;
            sub = Sub.Repair;
            PlayScene(seg.Scene);
            ShowRepair(seg.RepairObjective);
            // The follow target is dropped and the escort is walked to the panel point; sub Repair
            // keeps KeepObrienWithGroup from pulling her away.
            obrien?.AI?.SetFollowTarget(0u);
            obrien?.AI?.Walker?.SetGoalPosition(at, true, false, null, false, true);
            SpawnWave(seg.PanelKeyword, seg.PanelActors, at);
            Logging.Write(LogLevel.Quest, "MTR11_Delve: panel {0} - Libby starts the repair.", segmentIndex + 1);
        }

        void RepairTick(Segment seg)
        {
            // Counts Tick seconds; every fifth one is a repair attempt whether or not it succeeds.
            secondsSinceRepair++;
            if (secondsSinceRepair < RepairSeconds)
                return;
            secondsSinceRepair = 0;

            // An attempt adds nothing if the escort is missing or dead or no living player is
            // within RepairRadius of the panel; the counter is already reset, so the next attempt
            // is five seconds away.
            if (obrien == null || obrien.IsDead || !AnyPlayerWithin(panelPosition, RepairRadius))
                return;

            repair = Math.Min(100, repair + RepairPercent);
            ShowRepair(seg.RepairObjective);

            // Trace for the second row: at 30 two extra PanelKeyword actors come, at 50 the
            // four-actor second wave is sent once, at 70 two more come, and 100 fixes the panel.
            // Rows without a second keyword get only the 30 and 70 waves.
            if (!secondPanelWaveSent && repair >= 50 && seg.SecondPanelKeyword != 0u)
            {
                secondPanelWaveSent = true;
                SpawnWave(seg.SecondPanelKeyword, seg.PanelActors, panelPosition);
            }
            else if (repair == 30 || repair == 70)
            {
                SpawnWave(seg.PanelKeyword, 2, panelPosition);
            }

            if (repair >= 100)
                PanelFixed(seg);
        }

        void PanelFixed(Segment seg)
        {
            CompleteObjective(seg.RepairObjective);
            SetEventStage(seg.FixedStage);
            Logging.Write(LogLevel.Quest, "MTR11_Delve: control panel {0} fixed.", segmentIndex + 1);
            // After the third panel segmentIndex equals Segments.Length, which is why the fail
            // paths clamp it.
            segmentIndex++;
            // The next travel distance is measured from the panel.
            anchor = panelPosition;
            if (segmentIndex >= Segments.Length)
            {
                phase = Phase.Boss;
                // sub leaves Repair so KeepObrienWithGroup resumes during the boss approach.
                sub = Sub.Travel;
                return;
            }
            sub = Sub.Travel;
            // Follows the player nearest the panel, or 0u when none is alive in the cell.
            obrien?.AI?.SetFollowTarget(NearestPlayerId(panelPosition));
        }

        void BossTick()
        {
            UpdateProtectBar();
            Vector3? lead = LeadPosition();
            if (!lead.HasValue)
                return;
            // Once the boss exists this phase only refreshes the health bar; the boss's death
            // handler moves things on.
            if (boss != null)
                return;

            KeepObrienWithGroup(lead.Value);
            // The boss waits until the lead is TravelToBoss horizontally from the last panel.
            if (Flat(lead.Value, anchor) < TravelToBoss)
                return;

            SetEventStage(BossAreaStage);
            ShowObjective(BossObjective);
            PlayScene(BossScene);
            // Spawned 600 units along X from the lead, flagged as a boss for the health fallback
            // in SpawnCreature.
            boss = SpawnCreature(BossBase, lead.Value + new Vector3(600f, 0f, 0f), true, false);
            if (boss == null)
            {
                Logging.Write(LogLevel.Warning, "MTR11_Delve: the boss (0x{0:X8}) did not spawn - skipping to the escape.", BossBase);
                BeginEscape();
                return;
            }
            // Tracking the boss in enemies lets EndEvent kill it if the event ends first.
            enemies.Add(boss.EntityId);
            Hunt(boss);
            boss.OnDeath += _ => OnBossDead();
        }

        void OnBossDead()
        {
            if (ended || phase != Phase.Boss)
                return;
            CompleteObjective(BossObjective);
            SetEventStage(BossDeadStage);
            // A six-second delay separates BossDeadStage from SpeechDoneStage and the escape; an
            // end in between cancels both.
            worldState.TimerService.CreateTimer(6d, _ =>
            {
                if (ended)
                    return;
                SetEventStage(SpeechDoneStage);
                BeginEscape();
            }, false, false, false, 0);
        }

        void BeginEscape()
        {
            // Guarded because both the boss-spawn failure path and the boss-death timer call it.
            if (phase == Phase.Escape || ended)
                return;
            phase = Phase.Escape;
            // EscapeTick subtracts one per Tick second, so the escape lasts about 150 of those
            // seconds.
            escapeLeft = EscapeSeconds;
            PlayScene(KillEveryoneScene);
            ShowObjective(EscapeObjective);
            obrien?.AI?.SetFollowTarget(NearestPlayerId(LeadPosition() ?? EntrancePosition));
            Logging.Write(LogLevel.Quest, "MTR11_Delve: the mine is burning - {0}s to get out.", EscapeSeconds);
        }

        void EscapeTick()
        {
            // Success comes as soon as at least one player has been seen outside during the escape
            // and no enrolled player remains in the cell.
            bool anyInside = players.ToArray().Any(id =>
                worldState.ActorManager.TryGetPeerActor(id, out Actor actor) && actor.LocationId == Cell);
            if (escaped.Count > 0 && !anyInside)
            {
                CompleteObjective(EscapeObjective);
                EndEvent(true, SuccessStage);
                return;
            }

            // Example: escapeLeft starts at 150 and reaches 0 on the 150th escape tick that did
            // not already end the event.
            escapeLeft--;
            if (escapeLeft > 0f)
                return;

            // At zero anyone still inside and alive takes 99999 damage; one escapee is then still
            // enough for success, and with none the event fails with FailCleanupStage.
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeerActor(id, out Actor actor) && actor.LocationId == Cell && !actor.IsDead)
                    actor.ApplyDamage(99999f, null, 0f, 1, false, null, 0u, null, false, false);
            }

            if (escaped.Count > 0)
            {
                CompleteObjective(EscapeObjective);
                EndEvent(true, SuccessStage);
                return;
            }
            EndEvent(false, FailCleanupStage);
        }

        void OnObrienDown()
        {
            if (ended || phase == Phase.Escape)
                return;
            FailObjective(ProtectObjective);
            ushort failStage;
            // Fail stage by phase: StartFailStage in Talk, BossTimerFailStage in Boss, otherwise
            // the current row's FailStage with the index clamped.
            if (phase == Phase.Talk)
                failStage = StartFailStage;
            else
                failStage = phase == Phase.Boss
                    ? BossTimerFailStage
                    : Segments[Math.Min(segmentIndex, Segments.Length - 1)].FailStage;
            Logging.Write(LogLevel.Quest, "MTR11_Delve: Libby O'Brien was killed - event failed (stage {0}).", failStage);
            EndEvent(false, failStage);
        }

        void EndEvent(bool success, ushort finalStage)
        {
            if (ended)
                return;
            ended = true;
            phase = Phase.Ended;
            IsRunning = false;

            // Hostiles still alive are removed through SetDead so none outlive the event.
            foreach (uint id in enemies.ToArray())
            {
                if (worldState.ObjectManager[id] is Actor enemy && !enemy.IsDead)
                    enemy.SetDead("A Mine of Her Own ended", false, false, false, false);
            }
            enemies.Clear();

            // On failure a living escort's follow target is cleared.
            if (!success && obrien != null && !obrien.IsDead)
                obrien.AI?.SetFollowTarget(0u);

            // The final stage is sent twice: through SetEventStage, then below with the flags
            // merged into getFlags and 7u on success or 6u on failure.
            SetEventStage(finalStage);
            getFlags |= QuestFlags.Running | QuestFlags.PublicEvent;

            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, finalStage, getFlags, 0,
                        success ? 7u : 6u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false,
                        new List<TextVarVal>(), null, null, null, null, 0u);
                }
            }

            // completedStage keeps each final stage once.
            if (!completedStage.Contains(finalStage))
                completedStage.Add(finalStage);

            Logging.Write(LogLevel.Quest, "MTR11_Delve: A Mine of Her Own {0} (stage {1}).", success ? "complete" : "failed", finalStage);
            FinishEvent(success);
        }

        void SpawnWave(uint keyword, int actors, Vector3 around)
        {
            // Zero keywords stand for absent waves, and nothing spawns after the end.
            if (keyword == 0u || ended)
                return;

            // The row's actor count is passed as MaxWaveActorsOverride for a wave placed around
            // the given point in Cell.
            List<Actor> spawned = EncounterWaveSpawner.Spawn(worldState, new QuestWave
            {
                Id = $"MTR11 wave {keyword:X8}",
                EncounterTypeKeyword = keyword,
                Difficulty = 1,
                MaxWaveActorsOverride = actors
            }, around, Cell, null, true, 0);

            // Each spawned actor is kept always active, tracked in enemies until its death handler
            // removes it, and set on the escort.
            foreach (Actor enemy in spawned)
            {
                enemy.AI?.SetAlwaysActive(true);
                uint id = enemy.EntityId;
                enemies.Add(id);
                enemy.OnDeath += _ => enemies.Remove(id);
                Hunt(enemy);
            }

            if (spawned.Count == 0)
                Logging.Write(LogLevel.Warning, "MTR11_Delve: wave keyword 0x{0:X8} spawned nothing.", keyword);
        }

        void Hunt(Actor enemy)
        {
            // Hostiles spawned while the escort is missing or dead get no target.
            if (enemy?.AI == null || obrien == null || obrien.IsDead)
                return;
            enemy.AI.SetAggression(true);
            // Registers a threat of 500 against the escort and sets her as the explicit combat
            // target.
            enemy.AI.Combat?.RegisterThreat(obrien, 500f);
            enemy.AI.SetCombatTarget(obrien);
        }

        int LiveEnemies()
        {
            // Iterates a copy so dead, deleted or unresolved ids can be removed while counting.
            foreach (uint id in enemies.ToArray())
            {
                Actor enemy = worldState.ObjectManager[id] as Actor;
                if (enemy == null || enemy.IsDead || enemy.Deleted)
                    enemies.Remove(id);
            }
            return enemies.Count;
        }

        /// <summary>
        /// The living player in the mine farthest from the entrance.
        /// </summary>
        Vector3? LeadPosition()
        {
            // best holds the negated distance, so a smaller value means farther away. Example:
            // players at 800 and 2000 units set best to -800, then -2000, and the second becomes
            // the lead. Null when no living player is in the cell.
            Vector3? lead = null;
            float best = float.MaxValue;
            foreach (uint id in players)
            {
                if (worldState.ActorManager.TryGetPeerActor(id, out Actor actor) && !actor.IsDead && actor.LocationId == Cell)
                {
                    float distance = Flat(actor.Position, EntrancePosition);
                    if (!lead.HasValue || -distance < best)
                    {
                        lead = actor.Position;
                        best = -distance;
                    }
                }
            }
            return lead;
        }

        bool AnyPlayerWithin(Vector3 at, float radius)
        {
            foreach (uint id in players)
            {
                // Uses 3D distance, unlike the Flat travel checks; dead players and those outside
                // Cell do not count.
                if (worldState.ActorManager.TryGetPeerActor(id, out Actor actor) && !actor.IsDead && actor.LocationId == Cell
                    && Vector3.Distance(actor.Position, at) <= radius)
                    return true;
            }
            return false;
        }

        uint NearestPlayerId(Vector3 at)
        {
            // Returns 0u when no living player is in the cell.
            uint nearest = 0u;
            float best = float.MaxValue;
            foreach (uint id in players)
            {
                if (worldState.ActorManager.TryGetPeerActor(id, out Actor actor) && !actor.IsDead && actor.LocationId == Cell)
                {
                    float distance = Vector3.Distance(actor.Position, at);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = id;
                    }
                }
            }
            return nearest;
        }

        void KeepObrienWithGroup(Vector3 lead)
        {
            // No effect during Repair, so the escort stays at the panel.
            if (obrien == null || obrien.IsDead || sub == Sub.Repair)
                return;
            // Beyond 2500 units she is walked straight to the lead; otherwise she follows the
            // player nearest the lead.
            if (Vector3.Distance(obrien.Position, lead) > 2500f)
            {
                obrien.AI?.Walker?.SetGoalPosition(lead, true, false, null, false, true);
                return;
            }
            obrien.AI?.SetFollowTarget(NearestPlayerId(lead));
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            // Horizontal distance only, with Z ignored. Example: (0, 0, 0) to (300, 400, 900)
            // gives 500.
            return MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// "protect O'Brien" shows Libby's health.
        /// </summary>
        void UpdateProtectBar()
        {
            if (obrien == null)
                return;
            // The escort's health percentage is sent as the value of ProtectObjective to every
            // enrolled player each Tick second of Segment and Boss.
            byte health = obrien.GetHealthPercentage();
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                        new List<short> { 4, 1 }, new List<short> { ProtectObjective, ProtectObjective }, new List<short> { 1, 1 },
                        0, false, 0u, null, health, false, true);
                }
            }
        }

        void ShowRepair(short objective)
        {
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    // The repair percentage, clamped to 0-100, is sent as the objective's value.
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                        new List<short> { 4, 1 }, new List<short> { objective, objective }, new List<short> { 1, 1 },
                        0, false, 0u, null, (byte)Math.Clamp(repair, 0, 100), false, true);
                }
            }
        }

        void PlayScene(uint sceneId)
        {
            // Needs the escort as the scene's speaker and a scene record; otherwise nothing is
            // queued.
            if (sceneId == 0u || obrien == null)
                return;
            SCEN scene = worldState.DataService.Get<SCEN>(sceneId);
            if (scene == null)
                return;
            // OBrienAlias binds the escort into the scene queued for each player.
            var aliases = new Dictionary<int, uint> { [OBrienAlias] = obrien.EntityId };
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                    worldState.DialogueManager.QueueQuestScene(session, obrien.EntityId, EventQuestFormId, instanceid, scene, aliases, null, 0u, uint.MaxValue);
            }
        }

        void SetEventStage(ushort stage)
        {
            // currentStage keeps each stage once, but the stage is sent to every player on each
            // call.
            if (!currentStage.Contains(stage))
                currentStage.Add(stage);
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage,
                        getFlags | QuestFlags.Running | QuestFlags.PublicEvent, 0, 6u, 1u, 0u, false, true, 0, 0, 65535,
                        new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
                }
            }
        }

        void ShowObjective(short objective)
        {
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    // Sends 255 as the value, where ShowRepair and UpdateProtectBar send a
                    // percentage.
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                        new List<short> { 4, 1 }, new List<short> { objective, objective }, new List<short> { 1, 1 },
                        0, false, 0u, null, 255, false, true);
                }
            }
        }

        void CompleteObjective(short objective)
        {
            // Moves the objective from current to completed, recording it once.
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                        new List<short> { 3 }, new List<short> { objective }, new List<short> { 3 },
                        0, false, 0u, null, 255, false, true);
                }
            }
        }

        void FailObjective(short objective)
        {
            // Removes the objective from current without recording it as completed.
            currentObjective.Remove(objective);
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor, instanceid, questIndex,
                        new List<short> { 2 }, new List<short> { objective }, new List<short> { 2 },
                        0, false, 0u, null, 255, false, true);
                }
            }
        }

        Actor SpawnCreature(uint baseFormId, Vector3 pos, bool boss, bool friendly)
        {
            // Falls back to resolving the id as a levelled list for Cell when no base NPC data
            // exists; returns null if neither works.
            NPCBaseDataModel data = worldState.DataService.GetNPCBaseData(baseFormId);
            if (data == null)
                data = worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), Cell);
            if (data == null)
                return null;

            // A failed parse leaves race or npc at the enum default; only the template has an
            // explicit fallback, to npc.
            Enum.TryParse("RACE_" + TypeHelpers.ToHex(data.RaceID), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + TypeHelpers.ToHex(data.FormID), out FormIndexLists.NPCs npc);
            if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(data.DefaultTemplateID), out FormIndexLists.NPCs template))
                template = npc;

            // Health prefers the record's BaseHealth; otherwise 4000 for a boss, 500 for a
            // friendly spawn and 400 for anything else, so the escort gets 500 when her record has
            // none.
            var definition = new NPCDefinition
            {
                achrID = 0u,
                npcID = data.FormID,
                npc = npc,
                templateNPC = template,
                race = race,
                Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = Cell,
                realCellID = Cell,
                dialog = new List<ActorDialog>(),
                health = data.BaseHealth > 0f ? data.BaseHealth : boss ? 4000 : friendly ? 500 : 400,
                resourceId = data.FormID
            };

            Actor actor = worldState.NPCDataHelper.BuildNPC(definition, false, false);
            // The built actor is kept always active, as the wave hostiles are.
            actor?.AI?.SetAlwaysActive(true);
            return actor;
        }
    }
}
