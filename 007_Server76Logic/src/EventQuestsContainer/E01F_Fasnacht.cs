/*
 * Runs a server-side public event. Init enables world markers and reads its timers from globals.
 * It spawns the ceremony robot, rolls which robots appear, registers the public event and starts a
 * StoryTeller event to go with it. Each Tick tries to adopt the placed Master of Ceremonies, runs
 * the marcher monitors, and counts three timers down by one per call, ending the event in failure
 * when one reaches zero. All objective and HUD traffic goes through FasnachtStory, which finds or
 * starts the StoryTeller event and syncs participants first. Forms, positions, names and alias ids
 * come from lazily loaded ESM data, with hard-coded fallbacks.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.AI;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.NetworkHandling;
using SixLabors.ImageSharp.Processing.Processors.Transforms;
using SixLabors.ImageSharp.Formats.Tga;
using System.Diagnostics.CodeAnalysis;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using System.Linq;
using Server76.Logic.Services;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.StoryTeller;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using System.Runtime.ConstrainedExecution;
using System.Linq.Expressions;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
    {
        /// <summary>
        /// Compared against selectedProtectrons.Count in Tick; while it is below that count after
        /// the Master of Ceremonies talk, the find-protectrons timer keeps running.
        /// </summary>
        private float protectronsFound;
        /// <summary>
        /// Either this or eventComplete stops Tick's timers, and stops new joiners from getting
        /// story objectives.
        /// </summary>
        private bool eventEnded;
        private float eggs;
        private float meat;
        private float beeswax;
        private float wood;
        private float decorations;
        private float steins;
        /// <summary>
        /// Shown as text variable 8 on objective 160; when it reaches exactly 5,
        /// UpdateDestroyedMarchers fails the event.
        /// </summary>
        private float marchersKilled;
        /// <summary>
        /// One-shot flag that UpdateDestroyedMarchers reads and then clears, so the HUD is pushed
        /// once per change rather than every tick.
        /// </summary>
        private bool updatePlayers;
        /// <summary>
        /// Incremented when a marcher puts on its parade mask, for example the beekeeper's step in
        /// BeekeeperObjectiveMonitor.
        /// </summary>
        private float marchers;
        private bool allMarchersFound;
        /// <summary>
        /// Decides which Tick timer runs: before the talk it is the talk timer, after it the
        /// protectron timer. It also lets late joiners copy an existing participant's objectives.
        /// </summary>
        private bool talkedToMoC;
        private bool eventComplete;

        /// <summary>
        /// Alias 30 is resolved through IFasnachtHost.AliasReference to a reference whose position
        /// is the honeybeast spawn point. Alias 32 is filled with the first spawned beast.
        /// </summary>
        private const int HoneybeastSpawnAreaAlias = 30;
        private const uint HoneybeastCollectionAlias = 32;
        private const uint MCTravelToParadeStartPackage = 4700102;
        private const uint MCTravelToBonfirePackage = 4137839;
        private const uint BonfireRef = 4700120;
        private const uint OldManWinterEffigy = 4156349;
        private const uint MasterEnableMarker = 4650255;
        private const uint UpdateFasnachtSeasonGlobal = 4121501;
        /// <summary>
        /// Set only by TryAdoptMasterOfCeremonies; once it is non-null, later adoption calls return
        /// true at once.
        /// </summary>
        private Actor MasterOfCeremonies;
        /// <summary>
        /// World-unit radius around the robot's ESM home position; a robot found farther away is
        /// released instead of adopted.
        /// </summary>
        private const float MasterCeremoniesHomeRadius = 200f;
        private E01F_FasnachtQuest questScript;
        private E01F_Fasnacht_SteinAnalysis steinAnalysis;
        private bool waveActive = false;
        private const float AttackTriggerDistance = 250f;
        private uint paradeMusic;
        private bool retireScheduled;
        private List<uint> hitLines;
        private List<uint> deathLines;
        /// <summary>
        /// Cached story event, set in Init and also created lazily by FasnachtStory and
        /// ActorJoinQuest if it is still null.
        /// </summary>
        private StoryTellerPublicEvent fasnachtStory;
        private FasnachtEsmData fasnachtEsm;

        /// <summary>This script's quest marcher for base form <paramref name="baseForm"/>.</summary>
        private Marcher M(uint baseForm) => roster[baseForm];

        // the marchers — named fields for readable cross-references; roster[] holds canonical state
        private Actor baker => roster[4819080].Actor;
        /// <summary>
        /// Each property reads the roster on every access, so it reflects whatever Actor
        /// BuildFasnachtMarcher last stored for that base form.
        /// </summary>
        private Actor beekeeper => roster[4819089].Actor;
        private Actor butcher => roster[4819092].Actor;
        private Actor candlemaker => roster[4819090].Actor;
        private Actor decorator => roster[4819094].Actor;
        private Actor librarian => roster[4819091].Actor;
        private Actor musician => roster[4819093].Actor;
        private Actor woodsman => roster[4819095].Actor;

        /// <summary>The party's StoryTeller-backed event — the common script path.</summary>
        private StoryTellerPublicEvent FasnachtStory(IEnumerable<Actor> actors = null)
        {
            // Resolution order: the cached field, then an existing event for the quest index, then
            // a new one. A new event uses the manager's instance id (or instanceid), stage 100
            // when startStage is 0, and the timer in milliseconds; eventTimer 600 becomes 600000.
            fasnachtStory ??= worldState.StoryTellers.GetPublicEvent(FasnachtQuestIndex)
                              ?? worldState.StoryTellers.StartPublicEvent(
                                  FasnachtQuestIndex, questFormID,
                                  worldState.EventQuestManager[FasnachtQuestIndex]?.QuestInstanceId ?? instanceid,
                                  startStage == 0 ? (ushort)100 : startStage, eventTimer * 1000u, false);
            // Syncing before each call makes the batch or HUD refresh reach the current player
            // list, not the one from when the story started.
            if (actors != null) fasnachtStory.SyncParticipants(actors);
            return fasnachtStory;
        }

        /// <summary>
        /// Forwards to ObjectiveBatch with 0 in the fourth slot; the three lists are parallel, one
        /// entry per objective event.
        /// </summary>
        private void StoryObjective(IEnumerable<Actor> actors, List<short> eventTypes, List<short> objectives,
            List<short> states, bool timer = false, uint time = 0, byte progressMeter = 255)
            => FasnachtStory(actors)?.ObjectiveBatch(eventTypes, objectives, states, 0, timer, time, progressMeter);

        /// <summary>
        /// The HUD timer is the remaining eventTimer ticks times 1000, so it follows the countdown
        /// in Tick.
        /// </summary>
        private void StoryHud(IEnumerable<Actor> actors, ushort stage, IEnumerable<TextVarVal> textvals = null)
            => FasnachtStory(actors)?.RefreshHud(stage, eventTimer * 1000, textvals);

        private void StoryObjectiveHud(IEnumerable<Actor> actors, ushort stage, List<short> eventTypes,
            List<short> objectives, List<short> states, IEnumerable<TextVarVal> textvals = null,
            bool timer = false, uint time = 0, byte progressMeter = 255)
        {
            // The objective batch goes out before the HUD refresh, so the HUD redraws with the
            // updated objectives.
            StoryObjective(actors, eventTypes, objectives, states, timer, time, progressMeter);
            StoryHud(actors, stage, textvals);
        }

        /// <summary>
        /// Sets text variable textId to value and sends event types 4 and 1 in state 1 for the
        /// objective. When complete is true, a second message one second later sends event type 3
        /// in state 3 for that objective.
        /// </summary>
        private void StoryProgress(IEnumerable<Actor> actors, short objective, ushort stage,
            uint textId, float value, bool complete, byte progressMeter = 255)
        {
            var values = new List<TextVarVal> { new() { Id = textId, Value = value } };
            if (!complete)
            {
                StoryObjectiveHud(actors, stage, new List<short> { 4, 1 },
                                  new List<short> { objective, objective }, new List<short> { 1, 1 },
                                  values, progressMeter: progressMeter);
                return;
            }

            StoryObjectiveHud(actors, stage, new List<short> { 4, 1 },
                              new List<short> { objective, objective }, new List<short> { 1, 1 },
                              values, progressMeter: progressMeter);
            // The one-second timer captures actors, so the completion goes to the players passed
            // in, even if the list changes by then.
            worldState.TimerService.CreateTimer(1d, _ => StoryObjective(actors, new List<short> { 3 },
                              new List<short> { objective }, new List<short> { 3 }, progressMeter: progressMeter));
        }

        /// <summary>
        /// Sends event type 4 alone first, then 4 and 1 together with the HUD refresh, so the
        /// objective is activated before it is displayed.
        /// </summary>
        private void StoryStartTask(IEnumerable<Actor> actors, short objective, ushort stage,
            IEnumerable<TextVarVal> textvals = null, byte progressMeter = 255)
        {
            StoryObjective(actors, new List<short> { 4 }, new List<short> { objective }, new List<short> { 1 }, progressMeter: progressMeter);
            StoryObjectiveHud(actors, stage, new List<short> { 4, 1 },
                              new List<short> { objective, objective }, new List<short> { 1, 1 },
                              textvals, progressMeter: progressMeter);
        }

        /// <summary>
        /// Loaded on first use unless Init has already filled the field.
        /// </summary>
        private FasnachtEsmData Esm() => fasnachtEsm ??= FasnachtEsmData.Load(worldState);

        private uint FasnachtForm(string key, uint fallback) => Esm().Form(key, fallback);
        private Vector3 FasnachtPosition(string key, Vector3 fallback) => Esm().Position(key, fallback);

        /// <summary>
        /// Gathers the alias's dialogue lines for that base form from the quests Esm lists as
        /// dialogue sources; BuildFasnachtMarcher gives them to the NPC.
        /// </summary>
        private List<ActorDialog> FasnachtBarks(int aliasId, uint baseForm)
            => worldState.StoryTellers.CollectAliasBarks(questFormID, aliasId, baseForm, Esm().DialogueQuests);
        private string FasnachtName(uint baseForm) => Esm().Name(baseForm);
        private FormIndexLists.RaceList FasnachtRace(uint baseForm) => Esm().Race(baseForm);

        /// <summary>
        /// Fills the roster entry for baseForm with a freshly built NPC, records its alias fill,
        /// applies parade settings and pins it in place until a later step moves it.
        /// </summary>
        Actor BuildFasnachtMarcher(uint achrId, uint baseForm, uint startMarker)
        {
            var entry = M(baseForm);
            var aliasId = Esm().AliasId(entry.Alias);
            // The enum member name is built from "NPC_" and the hex form id; Enum.Parse throws
            // ArgumentException if no member has that name.
            var raceList = System.Enum.Parse<FormIndexLists.NPCs>("NPC_" + TypeHelpers.ToHex(baseForm));

            entry.Actor = worldState.NPCDataHelper.BuildNPC(achrId, baseForm, startMarker,
                FasnachtName(baseForm), raceList, FasnachtRace(baseForm), raceList,
                WorldStateService.Appalachia, null, default, default, FasnachtBarks(aliasId, baseForm));
            // Recording the fill before configuring means it is replayed by FillMarcherAliases
            // even if the story starts later.
            RegisterAliasFill(aliasId, entry.Actor);
            ConfigureParadeRobot(entry.Actor);
            entry.Actor?.AI?.SetFixedPosition(true);
            return entry.Actor;
        }

        /// <summary>
        /// A negative alias id (not found in the ESM data) or a null actor is ignored. Otherwise
        /// the fill is stored for replay and sent to the story at once if it exists.
        /// </summary>
        private void RegisterAliasFill(int aliasId, Actor actor)
        {
            if (aliasId < 0 || actor is null) return;
            marcherAliasFills[(uint)aliasId] = actor.EntityId;
            fasnachtStory?.FillAlias((uint)aliasId, actor.EntityId);
        }

        /// <summary>
        /// Replays every stored alias fill; Init calls it right after the story is started.
        /// </summary>
        private void FillMarcherAliases()
        {
            foreach (var fill in marcherAliasFills)
                fasnachtStory?.FillAlias(fill.Key, fill.Value);
        }

        /// <summary>
        /// Created on first use; a missing QUST record gives the script a null adapter.
        /// </summary>
        private E01F_FasnachtQuest QuestScript =>
            questScript ??= new E01F_FasnachtQuest(worldState.DataService.Get<QUST>(questFormID)?.Virtualmachineadapter, worldState);

        private void DonParadeMask(Actor marcher, uint baseForm)
            => QuestScript.DonParadeMask(marcher, baseForm);

        private E01F_Fasnacht_SteinAnalysis SteinAnalysis =>
            steinAnalysis ??= new E01F_Fasnacht_SteinAnalysis(
                worldState.DataService.Get<QUST>(questFormID)?.Virtualmachineadapter, worldState);

        private uint MasterCeremoniesReference() => FasnachtForm("MasterCeremoniesReference", 4819078);

        /// <summary>
        /// Releases a robot from the quest: removes the quest alias packages from its spawn
        /// packages, clears ownership, stops following, unpins it and reevaluates its remaining
        /// packages. Dead robots or robots without AI are skipped.
        /// </summary>
        private void ReturnMasterOfCeremonies(Actor moc)
        {
            if (moc?.AI == null || moc.IsDead) return;

            var questPackages = moc.QuestAliasPackages ?? new List<uint>();
            // LINQ Except also removes duplicates, so the remaining spawn package list holds each
            // package once.
            moc.SpawnPackages = (moc.SpawnPackages ?? new List<uint>()).Except(questPackages).ToList();
            moc.QuestAliasPackages = null;
            moc.OwningQuestFormId = 0;
            moc.AI.UnFollow();
            moc.AI.SetFixedPosition(false);
            moc.AI.ReevaluatePackages(moc.SpawnPackages);
        }

        /// <summary>
        /// Returns true once the robot is held. Otherwise it looks up the placed reference, which
        /// must be alive and within MasterCeremoniesHomeRadius of its home. Because Tick calls this
        /// every tick, a robot that is away is released and checked again later.
        /// </summary>
        private bool TryAdoptMasterOfCeremonies()
        {
            if (MasterOfCeremonies != null) return true;

            var refr = MasterCeremoniesReference();
            var actor = worldState.ActorManager.GetActor(refr);
            if (actor is not { IsDead: false }) return false;

            var home = FasnachtPosition("MasterCeremoniesReference", new Vector3(-36041.727f, 32742.246f, 9508.706f));
            // Example: a robot 250 units from home exceeds 200, so it is handed back to its own
            // packages and adoption waits.
            if (Vector3.Distance(actor.Position, home) > MasterCeremoniesHomeRadius)
            {
                ReturnMasterOfCeremonies(actor);
                return false;
            }

            MasterOfCeremonies = actor;
            ConfigureParadeRobot(actor);
            // The ESM alias for the ceremony robot gets this actor; a missing alias id is ignored
            // by RegisterAliasFill.
            RegisterAliasFill(Esm().AliasId("MasterCeremoniesRobot"), actor);
            actor.AI?.SetCanRoam(false);
            actor.AI?.SetFixedPosition(true);
            actor.QuestIndex = FasnachtQuestIndex;
            actor.CanActivate = true;
            actor.Weight = 150;
            var baseForm = FasnachtForm("MasterCeremoniesRobotBase", 4819075);
            // The quest object is linked to objective 10, the same objective that ActorJoinQuest
            // gives new players with the talk timer.
            worldState.QuestManager.eventQuestObjects.Add(new QuestObjects
            {
                questObject = refr,
                objectBase = baseForm,
                objectFormType = "NPC_",
                LinkedObjective = 10,
                IsAlive = true,
                QuestIndex = FasnachtQuestIndex
            });
            // Made invulnerable so it stays available during the event.
            actor.UpdateComponent<ActorCoreSnapshotComponent>(item => item.Invulnerable = true);
            Logging.Write(LogLevel.Production,
                $"E01F_Fasnacht: adopted placed Master of Ceremonies {TypeHelpers.ToHex(refr)}.");
            return true;
        }

        /// <summary>
        /// Player-safe marcher behavior.
        /// </summary>
        private static void ConfigureParadeRobot(Actor actor)
        {
            // Robots without AI are left alone. The rest become friendly to players and
            // aggressive, lose any current combat target, and cannot roam.
            if (actor?.AI == null) return;
            actor.AI.FriendlyToPlayers = true;
            actor.AI.PrioritizeDestination = true;
            actor.AI.SetAggressionLevel(AIDT_Aggression.Aggressive);
            actor.AI.SetCanRoam(false);
            actor.AI.Combat.RemoveTarget();
        }

        public override void Init()
        {
            // The quest index and form id are set before base.Init, which runs with these values
            // already in place.
            questIndex = FormIndexLists.Quests.E01F_Fasnacht_FORM001_END;
            questFormID = 4819054;
            base.Init();
            TrackActorList(honeyBeasts, selectedProtectrons);

            // worldState is fetched before the ESM load and every world call below, since all of
            // them depend on it.
            worldState = ServiceHost.GetService<WorldStateService>();
            fasnachtEsm = FasnachtEsmData.Load(worldState);
            LoadAliasScripts();

            worldState.CellManager.SetWorldReferenceEnabled(MasterEnableMarker, true);
            worldState.CellManager.SetWorldReferenceEnabled(OldManWinterEffigy, true);

            // Each timer reads a global in seconds, keeping the field's current value as the
            // fallback.
            findProtectronsTimer = GlobalSeconds(4700113, findProtectronsTimer);
            talkToMoCTimer = GlobalSeconds(4819073, talkToMoCTimer);
            eventTimer = GlobalSeconds(4177754, eventTimer);

            MoveQuestObjects();

            NPCSpawner(FormIndexLists.NPCs.FasnachtMasterofCeremoniesRobot);

            RollForProtectrons();

            DisableUnrolledRobotProps();

            // The root marker anchors the event. Players join within 10000 units and leave beyond
            // 12000, so a 2000-unit band stops rapid join/leave at the edge.
            var rootMarker = FasnachtForm("EventRootMarker", 4819074);
            qpRoot = rootMarker;
            EntryRadius = 10000f;
            ExitRadius = 12000f;

            worldState.EventQuestManager.PublicEvent(questFormID, FormIndexLists.Quests.E01F_Fasnacht_FORM001_END,
                rootMarker, true, 100, new List<ushort> { 100 }, false, false,
                new List<NetworkQuestComponent.Widget>(), (uint)EntryRadius, true);

            var eventQuest = worldState.EventQuestManager[FasnachtQuestIndex];
            // Started after the public event is registered, because it needs that event's
            // QuestInstanceId; alias fills recorded before this point are then replayed.
            fasnachtStory = worldState.StoryTellers.StartPublicEvent(
                FasnachtQuestIndex, questFormID, eventQuest.QuestInstanceId, 100, eventTimer * 1000);
            FillMarcherAliases();

            Logging.Write(LogLevel.Production, "EventQuest E01F_Fasnacht started..");
            // Marked running only after all setup has finished.
            IsRunning = true;
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            if (session?.ActiveActor == null) return;

            // Checked before base.ActorJoinQuest, so a repeated join still runs the base logic but
            // skips the story setup below.
            var alreadyJoined = joinedPlayers.Contains(session.ActiveActor.EntityId);
            base.ActorJoinQuest(session);
            if (alreadyJoined) return;

            Logging.Write(LogLevel.Production, "Actor {0} has joined quest {1}",
                TypeHelpers.ToHex(session.ActiveActor.EntityId), FasnachtQuestIndex);

            fasnachtStory ??= worldState.StoryTellers.GetPublicEvent(FasnachtQuestIndex)
                                   ?? worldState.StoryTellers.StartPublicEvent(
                                       FasnachtQuestIndex, questFormID,
                                       worldState.EventQuestManager[FasnachtQuestIndex].QuestInstanceId,
                                       100, eventTimer * 1000);

            if (eventEnded || eventComplete) return;

            // Any participant owned by a different player serves as the template for this joiner's
            // objectives.
            var existing = fasnachtStory.ActiveParticipants.FirstOrDefault(t =>
                t.OwningPlayer != session.ActiveActor.EntityId);
            var story = fasnachtStory.Join(session);
            if (story == null) return;

            // A late joiner after the talk copies each objective whose state is not None.
            // Displayed states are sent as Completed events and the others as Activated, then the
            // HUD is shown at the current stage.
            if (existing != null && talkedToMoC)
            {
                var objectives = new List<(short objective, QuestObjectiveState state, QuestObjectiveInstanceEvent eventType)>();
                foreach (var obj in worldState.DataService.Get<QUST>(questFormID)?.Objectives ?? new List<QuestObjective>())
                {
                    var idx = (short)obj.Index;
                    var state = existing.ObjectiveState(idx);
                    if (state != QuestObjectiveState.None)
                        objectives.Add((idx, state, state.HasFlag(QuestObjectiveState.Displayed)
                            ? QuestObjectiveInstanceEvent.Completed : QuestObjectiveInstanceEvent.Activated));
                }
                if (objectives.Count > 0) story.SetObjectives(objectives);
                story.RefreshHud(fasnachtStory.CurrentStage, eventTimer * 1000);
                return;
            }

            // A fresh joiner gets objective 10 with the talk timer in milliseconds, the stage-100
            // HUD, and then types 4 and 1 for the same objective.
            story.SetObjectiveBatch(new List<short> { 1 }, new List<short> { 10 }, new List<short> { 1 }, 0,
                true, talkToMoCTimer * 1000);
            story.RefreshHud(100, eventTimer * 1000);
            story.SetObjectiveBatch(new List<short> { 4, 1 }, new List<short> { 10, 10 }, new List<short> { 1, 1 },
                0, true, talkToMoCTimer * 1000);
        }

        public override void ActorExitQuest(AccountSession session)
        {
            // The story is left before the base removal, while the session's actor is still known
            // to it.
            fasnachtStory?.Leave(session?.ActiveActor);
            base.ActorExitQuest(session);
        }

        public override void Tick(float deltaTime)
        {
            var getPlayers = worldState.EventQuestManager[FasnachtQuestIndex].ActivePlayers();
            TryAdoptMasterOfCeremonies();
            // The monitors run before the ended check, so they keep working after the event has
            // finished.
            BeekeeperObjectiveMonitor(getPlayers);
            MusicianObjectiveMonitor(getPlayers);
            ParadePathAndTriggers(getPlayers);
            UpdateDestroyedMarchers(getPlayers);

            if (eventEnded || eventComplete) return;

            if (talkedToMoC)
            {
                // Example: with findProtectronsTimer at 2 and protectrons still missing, the next
                // tick makes it 1 and the one after that makes it 0, which fails the event.
                if (protectronsFound < selectedProtectrons.Count && findProtectronsTimer > 0)
                    if (--findProtectronsTimer == 0) EndEventFailProtectronTimer(getPlayers);
            }
            else if (getPlayers.Count > 0 && talkToMoCTimer > 0)
            {
                // The talk timer counts down only while at least one player is active.
                if (--talkToMoCTimer == 0) EndEventFailMoCTimer(getPlayers);
            }

            // The overall event timer counts down every tick until the event ends.
            if (eventTimer > 0 && --eventTimer == 0) EndEventFailQuestTimer(getPlayers);
        }

        void UpdateDestroyedMarchers(List<Actor> getPlayers)
        {
            if (updatePlayers)
            {
                // Pushes stage 4100 with objective 160 showing the destroyed count as text
                // variable 8.
                StoryObjectiveHud(getPlayers, 4100, new List<short> {4, 1}, new List<short> {160, 160},new List<short> {1, 1},new List<TextVarVal> { new TextVarVal { Id = 8, Value = marchersKilled } } );
                if (marchersKilled == 5f)
                {
                    EndEventFail(getPlayers);
                }
                updatePlayers = false;
            }
        }

        void SpawnHoneybeastWave(List<Actor> getPlayers)
        {
            // Uses the first participant whose plan defines a wave with id "Honeybeasts"; the
            // result is null when there is none.
            var encounter = fasnachtStory
                ?.ActiveParticipants
                .Select(participant => participant.Plan?.WaveById("Honeybeasts"))
                .FirstOrDefault(found => found != null);
            var areaRef = ((IFasnachtHost)this).AliasReference(HoneybeastSpawnAreaAlias);
            var areaRefr = worldState.DataService.Get<REFR>(areaRef);
            // Falls back to fixed coordinates when the alias reference has no REFR record.
            var spawnAt = areaRefr == null
                ? new Vector3(-34664.69f, 35736.39f, 9592)
                : TypeHelpers.ToVector3(areaRefr.Position);
            var spawned = encounter != null
                ? StoryTeller.EncounterWaveSpawner.Spawn(worldState, encounter, spawnAt, WorldStateService.Appalachia)
                : new List<Actor>();
            // If the wave yields nothing, three base honeybeasts are spawned and the whole
            // honeyBeasts list is used as the spawned set.
            if (spawned.Count == 0)
            {
                Logging.Write(LogLevel.Important,
                    $"E01F_Fasnacht: {encounter?.ToString() ?? "wave 'Honeybeasts' unresolved"} — spawning the Honeybeast base");
                for (int i = 0; i < 3; i++) NPCSpawner(FormIndexLists.NPCs.FasnachtHoneybeast);
                spawned = honeyBeasts.ToList();
            }

            foreach (var beast in spawned)
            {
                // A beast is added only once, and its Died trigger removes it. The list empties as
                // beasts die, which is the condition BeekeeperObjectiveMonitor waits for.
                if (!honeyBeasts.Contains(beast))
                {
                    honeyBeasts.Add(beast);
                    beast.AI.AddTrigger(AINodeActions.Died, (_, _, _) => honeyBeasts.Remove(beast));
                }
                beast.Weight = 225;

                // Each beast targets the nearest living player, ranked by squared distance to
                // avoid square roots.
                if (getPlayers != null && getPlayers.Where(player => player != null && !player.IsDead)
                    .OrderBy(player => Vector3.DistanceSquared(player.Position, beast.Position))
                    .FirstOrDefault() is { } target)
                    beast.AI.SetCombatTarget(target);
            }

            if (spawned.Count > 0)
                fasnachtStory?.FillAlias(HoneybeastCollectionAlias, spawned[0].EntityId);

            // Marking the beekeeper discovered arms BeekeeperObjectiveMonitor.
            M(4819089).Discovered = true;
            Logging.Write(LogLevel.Important, $"E01F_Fasnacht: honeybeast wave — {spawned.Count} at {spawnAt}");
        }

        void BeekeeperObjectiveMonitor(List<Actor> getPlayers)
        {
            var entry = M(4819089); // beekeeper
            // Fires once: after the wave, when the beekeeper exists and no tracked honeybeasts are
            // left. Complete is set first so the next tick does not run it again.
            if (!entry.Complete && entry.Discovered && beekeeper != null && honeyBeasts.Count == 0)
            {
                entry.Complete = true;
                var eventQuest = worldState.EventQuestManager[FasnachtQuestIndex];

                // Stage 2200 is entered, and objective 40 is then closed for current players with
                // event 3 in state 3.
                EnterStage(2200);
                StoryObjective(getPlayers, new List<short> { 3 }, new List<short> { 40 }, new List<short> { 3 });
                worldState.DialogueManager.PlayDialogAll(4651921, beekeeper);

                // On arrival at the parade start the beekeeper speaks. Ten seconds later it puts
                // on its mask, adds to the marcher count and turns to face the Master of
                // Ceremonies if that actor is found.
                SendMarcherToParadeStart(beekeeper, 4819089, () =>
                {
                    worldState.DialogueManager.PlayDialogAll(4651929, beekeeper);
                    worldState.TimerService.CreateTimer(10d, objectId =>
                    {
                        DonParadeMask(beekeeper, 4819089);
                        marchers++;
                        if (worldState.ActorManager.GetActor(MasterCeremoniesReference()) is { } moc)
                            beekeeper.SetRotation(Extensions.LookAt(beekeeper.Position, moc.Position), false);
                    });
                });
            }
        }
    }
}
