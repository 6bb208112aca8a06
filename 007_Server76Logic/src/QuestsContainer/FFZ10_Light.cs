/*
 * Runs a timed public event in which players kill fireflies for a fluid item and pour it into a
 * lamp container while toad waves spawn nearby; once the lamp is full, a mothman is summoned and
 * communing with it ends the event. Init spawns the root marker, the lamp, and a pool of
 * fireflies, registers the public event, and starts a self-rescheduling toad-wave timer. Firefly
 * death handlers, container activations and player proximity in Tick all feed the shared state
 * fluidDeposited, fluidComplete and ended. Every per-player update goes through helpers that loop
 * over a snapshot of players and skip anyone without a session or active actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using static Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Interaction: Path to Enlightenment (FFZ10)
    /// Location: Landview Lighthouse
    ///
    /// Flow: fill the lamp with an oily, glowing fluid gathered from fireflies
    /// while toads keep arriving in waves. When the lamp blazes the
    /// Wise Mothman descends — commune with it to complete the ritual.
    /// </summary>
    public class FFZ10_Light : EventQuestBase
    {
        // ===== Event data =====
        const uint EventRootRef = 0x1D3A28;   // dynamic marker near the lighthouse
        const uint ContainerRef = 0x1891D7;   // lamp container
        const uint ContainerBase = 0x58FDF9;  // lamp container base
        const uint MothmanBase = 0x38799E;    // Wise Mothman
        const uint MothmanStayPackage = 0x1879EC;
        const uint CommuneActivatorRef = 0x01564B; // marker near the mothman
        const uint CommuneActivatorBase = 0x528CEB;
        const uint FireflyBase = 0x4F60E8;    // fireflies
        const uint FireflySandboxPackage = 0x3A8057;
        const uint ToadKeyword = 0x3AC4F0;    // toad encounter type
        const uint FluidItem = 0x52863D;      // glowing fluid
        const uint EbsCompleteInfo = 0x52863B;
        const uint EbsJingleStart = 0x3C337A;
        const uint EbsJingleEnd = 0x3C337B;

        /// <summary>
        /// Fixed world positions: communion distance in Tick is measured from MothmanPos, fireflies
        /// spawn on a ring around FireflyPos, and toad waves spawn at ToadPos with the height
        /// adjusted.
        /// </summary>
        static readonly Vector3 MothmanPos = new(-76118.65f, 73049.19f, 10819.31f);
        static readonly Vector3 FireflyPos = new(-75957.54f, 74314.22f, 10757.38f);
        static readonly Vector3 ToadPos = new(-76237.84f, 75254.96f, 10776.00f);

        // Objectives
        const short ReachObjective = 1;
        /// <summary>
        /// FillObjective is shown alongside ReachObjective from the start; CommuneObjective is only
        /// added once the lamp is full.
        /// </summary>
        const short FillObjective = 10;
        const short CommuneObjective = 20;

        /// <summary>
        /// With FluidPerFirefly at 3, filling the lamp to 50 needs 17 firefly kills: 16 kills give
        /// 48 and 17 give 51, and the surplus stays with the player.
        /// </summary>
        const int FluidGoal = 50;
        const int FluidPerFirefly = 3;
        /// <summary>
        /// Size of the live firefly pool; it is filled at Init and topped up after each death until
        /// the lamp is full.
        /// </summary>
        const int FireflyPoolSize = 8;
        const float CommuneRadius = 500f;
        const int ToadWaveIntervalSeconds = 45;

        // State
        readonly List<Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        /// <summary>
        /// addedTargets and removedTargets are handed to JoinAsHudQuest on every join; nothing in
        /// this class adds to either list.
        /// </summary>
        readonly List<Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate.Target> addedTargets = new();
        /// <summary>
        /// Entity ids of living fireflies; the count decides whether a death schedules a
        /// replacement.
        /// </summary>
        readonly HashSet<uint> fireflies = new();
        /// <summary>
        /// Entity ids of living toads, kept so EndEvent can kill any that remain.
        /// </summary>
        readonly HashSet<uint> toads = new();
        /// <summary>
        /// Entity ids of actors that have already communed; Commune uses HashSet.Add as its
        /// duplicate guard.
        /// </summary>
        readonly HashSet<uint> communed = new();
        Actor mothman;
        TesObject communeActivator;
        /// <summary>
        /// Total fluid poured in, kept between 0 and FluidGoal because DepositFluid pours at most
        /// the remaining room.
        /// </summary>
        int fluidDeposited;
        /// <summary>
        /// Turns true once, when the lamp reaches FluidGoal; it changes activation from depositing
        /// to communing and stops firefly respawns.
        /// </summary>
        bool fluidComplete;
        /// <summary>
        /// Set only by EndEvent; every entry point checks it so no work runs after the event
        /// finishes.
        /// </summary>
        bool ended;

        public override void Init()
        {
            // questIndex is assigned before base.Init and before anything else reads it.
            questIndex = FormIndexLists.Quests.FFZ10_Light;

            base.Init();

            qpRoot = EventRootRef;

            EntryRadius = 5000.0f;
            ExitRadius = 5000.0f;

            dialogToPlay.Add(0x52863C);

            // If the root marker cannot be spawned, Init returns before any fireflies,
            // registration or timers exist, so IsRunning stays false and no toad wave is ever
            // scheduled.
            TesObject eventRoot = SpawnQuestRootMarker();
            if (eventRoot == null)
            {
                Logging.Write(LogLevel.Warn, "FFZ10_Light: event root 0x{0:X8} missing; not started.", EventRootRef);
                return;
            }

            TrackRef(ContainerRef);

            for (int i = 0; i < FireflyPoolSize; i++)
                SpawnFirefly();

            // The public event is registered before instanceid is read from the manager's entry
            // for the same questIndex.
            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, eventRoot.EntityId, true, startStage,
                new List<ushort> { startStage }, false, false,
                new List<Widget>(), 18000, true);

            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // Two simultaneous objectives.
            currentObjective.Add(ReachObjective);
            currentObjective.Add(FillObjective);
            currentStage.Add(startStage);
            IsRunning = true;

            // Started last, so the first wave fires ToadWaveIntervalSeconds after setup completes.
            ScheduleToadWave();

            Logging.Write(LogLevel.Verbose, "FFZ10_Light: Path to Enlightenment started (instance 0x{0:X8}) at Landview Lighthouse.", instanceid);
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);

            // Joining is treated as reaching the lighthouse, so the first player to join completes
            // ReachObjective for everyone; later joins find it already gone from currentObjective
            // and skip this step.
            JoinAsHudQuest(session, addedTargets, removedTargets);

            // Reaching the lighthouse completes objective 1.
            if (currentObjective.Contains(ReachObjective))
                CompleteObjective(ReachObjective);

            // Late joiners are shown the lamp's current fill only while it is still filling; after
            // completion the full state was already broadcast.
            if (!fluidComplete && session.ActiveActor != null)
                PushFluidProgress(session.ActiveActor);
        }

        /// <summary>
        /// Sends the lamp's fill state to one player: the fill objective's
        /// progress and the quest-text HUD entry with the current fluid values.
        /// </summary>
        void PushFluidProgress(Actor actor)
        {
            // 0..255 maps to 0..FluidGoal fluid.
            byte rate = (byte)Math.Clamp(fluidDeposited * 255 / FluidGoal, 0, 255);

            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                actor, instanceid, questIndex,
                new List<short> { 4, 1 },                // PROGRESS + ACTIVATE together
                new List<short> { FillObjective, FillObjective },
                new List<short> { 1, 1 },
                0, false, 0, null,
                rate, false,
                true);

            // Uses the most recently added stage, falling back to startStage while currentStage is
            // empty.
            ushort stage = currentStage.Count > 0 ? currentStage[^1] : startStage;

            worldState.QuestManager.SetHUDQuestText(
                instanceid, questIndex, actor.Session,
                65535, 32626, 0u, 0u, null, FluidTextVars(), null, stage);
        }

        // ===== Quest Text Data Variables (QTVR) =====

        /// <summary>
        /// Values for the string objective's text variables. Ids are LIST
        /// positions in the QTVR record, so resolve them by name.
        /// </summary>
        List<TextVarVal> FluidTextVars()
        {
            // The returned list holds only the variables found in the quest's QTVR list, so it may
            // be shorter than two entries.
            var values = new List<TextVarVal>();

            AddTextValue(values, "CurrentFluid", fluidDeposited);
            AddTextValue(values, "MaxFluid", FluidGoal);

            return values;
        }

        void AddTextValue(List<TextVarVal> values, string name, float value)
        {
            // Matching is case-insensitive; if getQuest or its variable list is null, the index
            // becomes -1 and only a warning is logged.
            int index = getQuest?.QTVR_Variables?.FindIndex(
                variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (index >= 0)
                values.Add(new TextVarVal { Id = (uint)index, Value = value });
            else
                Logging.Write(LogLevel.Warn, "FFZ10_Light: text variable '{0}' not found in QTVR list.", name);
        }

        /// <summary>Pushes the current fluid clock to every player.</summary>
        void BroadcastFluidProgress()
        {
            // Iterating over an array copy means the players collection can change during the
            // sends without breaking the loop.
            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                    PushFluidProgress(peerSession.ActiveActor);
            }
        }

        public override void ActorExitQuest(AccountSession session)
        {
            base.ActorExitQuest(session);
        }

        /// <summary>
        /// Communion is checked every tick so players can complete it by walking in range as well
        /// as by activating something.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            if (ended)
                return;

            // Proximity communion with the awakened Mothman.
            if (fluidComplete && mothman != null && worldState.ObjectManager[mothman.EntityId] != null)
            {
                foreach (uint peer in players.ToArray())
                {
                    if (communed.Contains(peer))
                        continue;
                    if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                        peerSession.ActiveActor != null &&
                        Vector3.Distance(peerSession.ActiveActor.Position, MothmanPos) <= CommuneRadius)
                        Commune(peerSession.ActiveActor);
                }
            }
        }

        // ===== Activation =====

        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            // The base handler always runs first, even for activations this event ignores.
            base.HandleActivation(tesObject, interactingActor);

            if (ended || interactingActor == null || tesObject == null)
                return;

            // Once the lamp blazes, activating the mothman or its marker communes.
            if (fluidComplete)
            {
                // Matches the summoned mothman itself, the commune marker by reference id, or any
                // reference whose base is the commune activator.
                if ((mothman != null && tesObject.EntityId == mothman.EntityId) ||
                    tesObject.EntityId == CommuneActivatorRef || tesObject.ReferenceFormID == CommuneActivatorBase)
                {
                    Commune(interactingActor);
                    return;
                }
            }

            // Container activations after the lamp is full fall through here and do nothing.
            if (!fluidComplete)
            {
                // Pouring collected fluid into the lamp container.
                if (tesObject.EntityId == ContainerRef || tesObject.ReferenceFormID == ContainerBase)
                    DepositFluid(interactingActor);
            }
        }

        void DepositFluid(Actor actor)
        {
            // A null inventory counts as carrying nothing, so the method returns early.
            int carried = (int)(actor.Inventory?.GetItemCount(FluidItem) ?? 0u);
            if (carried <= 0)
                return;

            // Example: carrying 12 with 45 already poured gives poured = min(12, 5) = 5 and
            // leftover 7.
            int poured = Math.Min(carried, FluidGoal - fluidDeposited);

            // All of the fluid is removed and the leftover is added back, so the player keeps only
            // what did not fit in the lamp.
            worldState.Inventories.Remove(actor.EntityId, FluidItem, false);
            int leftover = carried - poured;
            if (leftover > 0)
                worldState.Inventories.AddItem(actor.EntityId, FluidItem, leftover, -2, true, ItemTransferReason.Trade);

            // The acting player gets an inventory sync so their client shows the new fluid count.
            worldState.QueueService.Queue(actor.Session, worldState.Inventories.GetSync(actor));

            fluidDeposited += poured;
            Logging.Write(LogLevel.Verbose, "FFZ10_Light: lamp fluid {0}/{1}.", fluidDeposited, FluidGoal);

            // Below the goal, progress is broadcast here; the completing deposit instead
            // broadcasts after the stage change, so each deposit sends exactly one progress
            // update.
            if (fluidDeposited < FluidGoal)
                BroadcastFluidProgress();

            // The fluidComplete check makes this completion block run once, even if deposits keep
            // arriving.
            if (fluidDeposited >= FluidGoal && !fluidComplete)
            {
                fluidComplete = true;

                BroadcastStage(200);
                BroadcastFluidProgress();

                CompleteObjective(FillObjective);
                SummonMothman();
                // ShowObjective adds CommuneObjective to currentObjective and sends it to every
                // player present.
                ShowObjective(20);

                Logging.Write(LogLevel.Verbose, "FFZ10_Light: the lamp blazes — the Wise Mothman descends.");
            }
        }

        void SummonMothman()
        {
            // May return null if no NPC data resolves, in which case Tick skips proximity
            // communion and only the marker can be activated.
            mothman = SpawnActor(MothmanBase, MothmanPos, MothmanStayPackage);

            // The commune marker.
            if (worldState.DataService.Get<REFR>(CommuneActivatorRef) is { } actRef)
            {
                // The marker is spawned only if its placed reference exists in the data service;
                // it is flagged as a quest item.
                communeActivator = worldState.ObjectManager.SpawnPlacedRef(actRef, WorldStateService.Appalachia);
                if (communeActivator != null)
                    communeActivator.IsQuestItem = true;
            }
        }

        /// <summary>Per-player commune.</summary>
        void Commune(Actor actor)
        {
            // The first communion calls Succeed, which sets ended, so later players return here
            // and no further communions occur.
            if (ended || !communed.Add(actor.EntityId))
                return;

            Logging.Write(LogLevel.Verbose, "FFZ10_Light: {0} communed with the Wise Mothman.",
                TypeHelpers.ToHex(actor.EntityId));

            // The commune objective and event success are shared, so one player's communion
            // completes them for everyone.
            CompleteObjective(CommuneObjective);
            Succeed();
        }

        // ===== Fireflies / toad waves =====

        void SpawnFirefly()
        {
            // Also checked when a respawn timer fires, so a respawn queued just before the lamp
            // filled spawns nothing.
            if (ended || fluidComplete)
                return;

            // Spawns at a random point 280 to about 700 units from FireflyPos.
            Actor firefly = SpawnActor(FireflyBase, RingPosition(FireflyPos, 700f), FireflySandboxPackage);
            if (firefly == null)
                return;

            uint fireflyId = firefly.EntityId;
            fireflies.Add(fireflyId);

            // The entity id is captured in a local so the handler removes the right entry no
            // matter what happens to the firefly object later.
            firefly.OnDeath += killer =>
            {
                fireflies.Remove(fireflyId);

                // Only killers that are player sessions get fluid; deaths caused by NPCs or with
                // no killer still free a pool slot.
                if (killer != null && worldState.ActorManager.HasPeer(killer.EntityId))
                    worldState.Inventories.AddItem(killer.EntityId, FluidItem, FluidPerFirefly,
                        -2, true, ItemTransferReason.Trade);

                // The replacement arrives after 5 seconds and is guarded again by SpawnFirefly's
                // own checks.
                if (!ended && !fluidComplete && fireflies.Count < FireflyPoolSize)
                    worldState.TimerService.CreateTimer(5, _ => SpawnFirefly(), false, false, false);
            };
        }

        void ScheduleToadWave()
        {
            // Each wave schedules the next, so waves repeat every 45 seconds. The first wave comes
            // 45 seconds after Init. The chain stops when a timer fires after the event has ended
            // or is no longer running. With no players present, the wave is skipped.
            worldState.TimerService.CreateTimer(ToadWaveIntervalSeconds, _ =>
            {
                // ReadyForCleanUp is checked as well, so the chain stops once the event is marked
                // for cleanup.
                if (ended || !IsRunning || ReadyForCleanUp)
                    return;

                if (!players.Any())
                {
                    ScheduleToadWave();
                    return;
                }

                // Falls back to the raw ToadPos when no world simulation is available.
                Vector3 toadSpot = worldState.WorldSim?.SetHeight(ToadPos, WorldStateService.Appalachia) ?? ToadPos;

                QuestWave toadWave = new()
                {
                    Id = "FFZ10 Toads",
                    EncounterTypeKeyword = ToadKeyword,
                    BossWave = false,
                    Difficulty = 1
                };

                List<Actor> spawned = Server76.Logic.StoryTeller.EncounterWaveSpawner.Spawn(
                    worldState, toadWave, toadSpot, WorldStateService.Appalachia, null, true);

                foreach (Actor toad in spawned)
                {
                    toad.AI?.SetAlwaysActive(true);
                    // Toads are given the same sandbox package as the fireflies, which keeps them
                    // around the toad spawn area.
                    toad.AI?.PackageHandler(toad, FireflySandboxPackage);

                    uint toadId = toad.EntityId;
                    toads.Add(toadId);
                    // Only the id is captured, so a toad that dies is dropped from the set before
                    // EndEvent iterates over it.
                    toad.OnDeath += _ => toads.Remove(toadId);
                }

                // The next wave is scheduled only after this one has spawned; it is skipped if any
                // of the early-exit checks return first.
                ScheduleToadWave();
            }, false, false, false);
        }

        // ===== Completion =====

        void Succeed()
        {
            if (ended)
                return;

            // Each player present hears the start jingle, the completion line and the end jingle,
            // queued in that order.
            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                {
                    Actor peerActor = peerSession.ActiveActor;

                    worldState.DialogueManager.PlayDialog(EbsJingleStart, peerActor.EntityId, peerActor, uint.MaxValue);
                    worldState.DialogueManager.PlayDialog(EbsCompleteInfo, peerActor.EntityId, peerActor, uint.MaxValue);
                    worldState.DialogueManager.PlayDialog(EbsJingleEnd, peerActor.EntityId, peerActor, uint.MaxValue);
                }
            }

            // The stage update is broadcast before EndEvent sends the final stage.
            BroadcastStage(300);
            Logging.Write(LogLevel.Verbose, "FFZ10_Light: the ritual is complete — the Wise Mothman is appeased.");

            EndEvent(1500);
        }

        /// <summary>
        /// Idempotent: the ended guard means only the first call kills toads, sends the final stage
        /// and flags cleanup.
        /// </summary>
        void EndEvent(ushort finalStage)
        {
            if (ended)
                return;

            ended = true;
            IsRunning = false;

            // Only ids that still resolve to an Actor are killed; the set is then cleared, so late
            // death handlers find nothing to remove.
            foreach (uint toadId in toads.ToArray())
            {
                if (worldState.ObjectManager[toadId] is Actor toad)
                    toad.SetDead("Path to Enlightenment ended", false, false);
            }

            toads.Clear();

            getFlags |= QuestFlags.QuestRunning;
            getFlags |= QuestFlags.QuestAlwaysRan;

            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                {
                    // Uses the same call as BroadcastStage but passes 7 instead of 6 in that
                    // argument position, with finalStage.
                    worldState.QuestManager.InvokeQuest(peerSession.ActiveActor,
                        instanceid, questIndex, finalStage, getFlags, 0, 7, 1, 0, false);
                }
            }

            if (!completedStage.Contains(finalStage))
                completedStage.Add(finalStage);

            // Set last, after all messages are sent, so cleanup never runs on a half-finished end.
            ReadyForCleanUp = true;
        }

        // ===== Helpers =====

        void TrackRef(uint refFormId)
        {
            // Does nothing if the placed reference is not in the data service.
            if (worldState.DataService.Get<REFR>(refFormId) is not { } placement)
                return;

            TesObject spawned = worldState.ObjectManager.SpawnPlacedRef(placement, WorldStateService.Appalachia);
            if (spawned != null)
                spawned.IsQuestItem = true;
        }

        /// <summary>
        /// Picks a point in a flat ring around center; Z is kept from center and SpawnActor adjusts
        /// the height afterwards.
        /// </summary>
        Vector3 RingPosition(Vector3 center, float radius)
        {
            // A random integer from 0 to 628 scaled by 0.01 gives an angle of about 0 to 6.28
            // radians, so roughly a full circle.
            double angle = MersenneRandom.Random(0, 628) * 0.01;
            // The distance starts at 40 percent of radius and adds up to 60 percent more; with
            // radius 700 that is 280 plus a random value from 0 to about 420.
            float distance = radius * 0.4f + MersenneRandom.Random(0, (int)(radius * 0.6f));
            return new Vector3(
                center.X + (float)(Math.Cos(angle) * distance),
                center.Y + (float)(Math.Sin(angle) * distance),
                center.Z);
        }

        Actor SpawnActor(uint baseFormId, Vector3 pos, uint packageForm)
        {
            uint cell = WorldStateService.Appalachia;
            // The ground height is applied first, so every actor spawned through this helper
            // stands on the terrain when a world sim exists.
            pos = worldState.WorldSim?.SetHeight(pos, cell) ?? pos;

            NPCBaseDataModel baseData = worldState.DataService.GetNPCBaseData(baseFormId);

            if (baseData == null)
            {
                // If there is no direct NPC base record, the form is resolved as a levelled list
                // for the same cell; failure returns null.
                baseData = worldState.NPCDataHelper.ProcessLevelledNPC(
                    worldState.ESM?.GetRawLvln(baseFormId), cell);
            }

            if (baseData == null)
                return null;

            // If a name built from a hex id fails to parse, the enum keeps its default value; only
            // the template enum falls back, to npc.
            Enum.TryParse($"RACE_{TypeHelpers.ToHex(baseData.RaceID)}", out FormIndexLists.RaceList race);
            Enum.TryParse($"NPC_{TypeHelpers.ToHex(baseData.FormID)}", out FormIndexLists.NPCs npc);

            if (!Enum.TryParse($"NPC_{TypeHelpers.ToHex(baseData.DefaultTemplateID)}", out FormIndexLists.NPCs templateNPC))
                templateNPC = npc;

            // Name falls back to ShortName when FullName is empty, and health falls back to 200
            // when the base health is not positive.
            NPCDefinition data = new()
            {
                achrID = 0,
                npcID = baseData.FormID,
                npc = npc,
                templateNPC = templateNPC,
                race = race,
                Name = string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                health = baseData.BaseHealth > 0 ? baseData.BaseHealth : 200f,
                resourceId = baseData.FormID
            };

            Actor actor = worldState.NPCDataHelper.BuildNPC(data, false, false);

            if (actor != null)
            {
                actor.AI?.SetAlwaysActive(true);
                // A package form of 0 means no package is assigned.
                if (packageForm != 0)
                    actor.AI?.PackageHandler(actor, packageForm);
            }

            return actor;
        }

        void ShowObjective(short objective)
        {
            // Adding is guarded so repeated calls do not duplicate the objective.
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);

            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        peerSession.ActiveActor, instanceid, questIndex,
                        new List<short> { 4, 1 },
                        new List<short> { objective, objective },
                        new List<short> { 1, 1 },
                        0, false, 0, null);
                }
            }
        }

        void CompleteObjective(short objective)
        {
            // Removing it first means ActorJoinQuest and ShowObjective checks treat the objective
            // as finished from this point.
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);

            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                {
                    // Sends a single entry, event 3 with value 3, instead of the two-entry pair
                    // that ShowObjective sends.
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        peerSession.ActiveActor, instanceid, questIndex,
                        new List<short> { 3 },
                        new List<short> { objective },
                        new List<short> { 3 },
                        0, false, 0, null);
                }
            }
        }

        void BroadcastStage(ushort stage)
        {
            // The running and always-ran flags are added to getFlags before each stage send; they
            // are never cleared here.
            getFlags |= QuestFlags.QuestRunning;
            getFlags |= QuestFlags.QuestAlwaysRan;

            foreach (uint peer in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peer, out AccountSession peerSession) &&
                    peerSession.ActiveActor != null)
                {
                    worldState.QuestManager.InvokeQuest(peerSession.ActiveActor,
                        instanceid, questIndex, stage, getFlags, 0, 6, 1, 0, false);
                }
            }
        }
    }
}
