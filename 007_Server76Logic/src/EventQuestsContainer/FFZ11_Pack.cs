/*
 * Runs a public event in which three pack leaders spawn at random markers, each tracked as a quest
 * target tied to one of objectives 10, 20 and 30. Each leader brings five more NPCs at its marker.
 * A leader's death trigger removes its target, resends the target list to every player and
 * completes its objective; that completion only sets a flag. Tick reads the flag: once all three
 * objectives are done it adds objective 200, spawns a single alpha leader and starts a GQ_Horde
 * event quest on it. When objective 200 completes too, every player gets the completion stage and
 * the event finishes.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    public class FFZ11_Pack : EventQuestBase
    {
        /// <summary>
        /// Passed alongside addedTargets on every target-list update; nothing in this class adds to
        /// it.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        /// <summary>
        /// One Target per non-alpha leader, each holding a single ref to that leader; death
        /// triggers empty the ref list but leave the Target in place.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

        /// <summary>
        /// Handed to TrackActorList in Init as the same list instance, so later adds and removes
        /// here change the tracked set.
        /// </summary>
        private readonly List<Actor> wolfPackLeaders = new();
        /// <summary>
        /// Marker form IDs that leaders are placed at; SpawnLeaders picks from them with
        /// replacement, so two leaders can share a marker.
        /// </summary>
        private readonly List<uint> spawns = new();

        private readonly List<LargeDataQuestTargetUpdate.TargetRef> targetRefs = new();

        /// <summary>
        /// Set by CompleteObjective and cleared by Tick, so phase changes happen on the next tick
        /// rather than inside a death callback.
        /// </summary>
        private bool updatePlayers = false;
        /// <summary>
        /// This flag and eventFinished make the alpha phase and the finish each run once, even if
        /// updatePlayers is set again later.
        /// </summary>
        private bool alphaPhaseStarted = false;
        private bool eventFinished = false;

        /// <summary>
        /// Filled only by the alpha spawn; Tick passes its EntityId and the marker to the GQ_Horde
        /// quest's Init.
        /// </summary>
        private Actor alphaWolf = null;
        private uint alphaMarker = 0;

        public override void Init()
        {
            // questIndex is assigned before base.Init runs.
            questIndex = Quests.FFZ11_Event;
            base.Init();

            TrackActorList(wolfPackLeaders);

            qpRoot = 0x002C6141;
            EntryRadius = 4000;
            ExitRadius = -1;
            dialogToPlay.Add(0x95363);

            // The object is spawned at the position of the record that qpRoot points to.
            REFR r32 = worldState.DataService.Get<REFR>(qpRoot);
            worldState.ObjectManager.CreateAndSpawnObject(qpRoot, 0, r32.Reference, 1, Vector3.Zero, TypeHelpers.ToVector3(r32.Position), WorldStateService.Appalachia,
                1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, global::Server76.Common.Common.LockLevel.Requires_Key, false,
                false, false, default, global::Server76.Common.Common.WorldSpaceSignature.AtomicShop, null, null, default(Quests));

            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true,
                startStage, new List<ushort> { startStage }, false, false, new(), 18000, true);

            // Read back after PublicEvent, from the entry registered under questIndex.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // These three must be in place before SpawnLeaders(3), which reads currentObjective[i]
            // for i from 0 to 2.
            currentObjective.Add(10);
            currentObjective.Add(20);
            currentObjective.Add(30);

            spawns.Add(0x0051EBB6);
            spawns.Add(0x0051EBB7);
            spawns.Add(0x0051EBB8);
            spawns.Add(0x0051EBB9);
            spawns.Add(0x0051EBBA);

            SpawnLeaders(3);
        }

        /// <summary>
        /// Builds five identical NPCs at the given marker's position. The loop counter is not used,
        /// so all five share one position. If a TryParse fails, it leaves the enum at its default
        /// value.
        /// </summary>
        private void SpawnWolves(REFR xmarker)
        {
            for (int i = 0; i < 5; i++)
            {
                uint npcId = 0x50ACFFu;
                string npcKey = "NPC_" + TypeHelpers.ToHex(npcId);
                NPC_ npcRecord = worldState.DataService.Get<NPC_>(npcId);
                RaceList race;
                Enum.TryParse<RaceList>("RACE_" + TypeHelpers.ToHex(npcRecord.Race), out race);
                NPCs npcType;
                Enum.TryParse<NPCs>(npcKey, out npcType);
                NPCDefinition definition = new NPCDefinition
                {
                    achrID = 0u,
                    position = TypeHelpers.ToVector3(xmarker.Position),
                    Name = npcRecord.Name,
                    npc = npcType,
                    templateNPC = 0,
                    spawnlocationCell = WorldStateService.Appalachia,
                    realCellID = WorldStateService.Appalachia,
                    race = race,
                    npcID = npcId,
                    oMods = null,
                    rotation = Vector3.Zero,
                    dialog = new List<ActorDialog>(),
                    health = 500f,
                    resourceId = npcId
                };
                worldState.NPCDataHelper.BuildNPC(definition);
            }
        }

        /// <summary>
        /// Each pass picks a random marker, builds a leader there and attaches a Died trigger. It
        /// then either registers a tracked target (normal leaders) or records the leader as
        /// alphaWolf, and spawns five more NPCs at the marker. After the loop, every present player
        /// is sent the target list once. With alpha set, only one leader should be asked for,
        /// because the objective index comes from currentObjective[i].
        /// </summary>
        private void SpawnLeaders(uint wolves, bool alpha = false)
        {
            for (int i = 0; i < wolves; i++)
            {
                int rn = global::Server76.Common.MersenneRandom.Random(0, spawns.Count);
                REFR xmarker = worldState.DataService.Get<REFR>(spawns[rn]);
                uint npcId = 0x50ACFFu;
                string npcKey = "NPC_" + TypeHelpers.ToHex(npcId);
                NPC_ npcRecord = worldState.DataService.Get<NPC_>(npcId);
                RaceList raceList;
                Enum.TryParse("RACE_" + TypeHelpers.ToHex(npcRecord.Race), out raceList);
                NPCs npcs;
                Enum.TryParse(npcKey, out npcs);
                NPCDefinition definition = new NPCDefinition
                {
                    achrID = 0u,
                    position = TypeHelpers.ToVector3(xmarker.Position),
                    Name = worldState.DataService.Get<MESG>(0x52DCC7).Name,
                    npc = (NPCs)0x8F8,
                    templateNPC = 0,
                    spawnlocationCell = WorldStateService.Appalachia,
                    realCellID = WorldStateService.Appalachia,
                    race = raceList,
                    npcID = npcId,
                    oMods = null,
                    rotation = Vector3.Zero,
                    dialog = new List<ActorDialog>(),
                    health = 500f,
                    resourceId = npcId
                };
                Actor wolfleader = worldState.NPCDataHelper.BuildNPC(definition);
                // Captured now because completed objectives are removed from currentObjective,
                // which shifts the indices. In the alpha call i is 0 and currentObjective holds
                // only 200, so the alpha leader completes 200.
                short objectiveToComplete = currentObjective[i];
                wolfleader.AI.AddTrigger(AINodeActions.Died, delegate (uint id, AINode node, Actor attacker)
                {
                    // For the alpha leader this removal finds nothing, because the alpha leader
                    // was never added to the list.
                    wolfPackLeaders.Remove(wolfleader);
                    // Finds the Target whose refs track this leader. For the alpha leader none
                    // exists, so target stays null and only the objective is completed.
                    LargeDataQuestTargetUpdate.Target target = addedTargets.Where(delegate (LargeDataQuestTargetUpdate.Target item)
                    {
                        return item.TargetRefs.Where((LargeDataQuestTargetUpdate.TargetRef a) => a.LocalTrackingTarget == wolfleader.EntityId).Any();
                    }).FirstOrDefault();

                    if (target is not null)
                    {
                        int targetListindex = addedTargets.IndexOf(target);
                        LargeDataQuestTargetUpdate.TargetRef targetRef = addedTargets[targetListindex].TargetRefs.Where(item => item.LocalTrackingTarget == wolfleader.EntityId).FirstOrDefault();
                        if (targetRef is not null)
                        {
                            // Only the ref is removed. The Target object stays in addedTargets
                            // with an empty ref list.
                            addedTargets[targetListindex].TargetRefs.Remove(targetRef);
                        }
                    }

                    // Players with no peer actor are skipped.
                    foreach (uint player in players)
                    {
                        Actor p = worldState.ActorManager.GetPeerActor(player);
                        if (p is not null) UpdateQuestTargetList(addedTargets, removedTargets, p.Session);
                    }

                    CompleteObjective(objectiveToComplete);
                });

                if (!alpha)
                {
                    // The ref points Target, LocalTrackingTarget and WorldTrackingTarget all at
                    // the leader. FallbackCoords take the spawn X and Y. The objective index ties
                    // the target to the same objective that the death trigger completes.
                    addedTargets.Add(new LargeDataQuestTargetUpdate.Target
                    {
                        TargetInstanceID = (ushort)instanceid,
                        cFlags = 128,
                        _Radius = 0,
                        TargetRefsSize = 1,
                        TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>()
                        {
                            new()
                            {
                                Target = wolfleader.EntityId,
                                LocalTrackingTarget = wolfleader.EntityId,
                                WorldTrackingTarget = wolfleader.EntityId,
                                FallbackCoords = new Vector2(wolfleader.Position.X, wolfleader.Position.Y),
                                QuestItem = false,
                                Flags = 16
                            }
                        },
                        _QuestKey = new() { QuestIndex = questIndex, QuestInstanceID = instanceid, ObjectiveIndex = (ushort)currentObjective[i] }
                    });

                    wolfPackLeaders.Add(wolfleader);
                }
                else
                {
                    alphaWolf = wolfleader;
                    alphaMarker = xmarker.FormID;
                }

                SpawnWolves(xmarker);
            }

            // One update per call, after all leaders are in addedTargets, rather than one per
            // spawn.
            foreach (uint player in players)
            {
                Actor p = worldState.ActorManager.GetPeerActor(player);
                if (p is not null) UpdateQuestTargetList(addedTargets, removedTargets, p.Session);
            }
        }

        /// <summary>
        /// Sends the objective message to every present player, then moves the objective from
        /// current to completed and raises updatePlayers. Completing a value not in
        /// currentObjective still adds it to completedObjective.
        /// </summary>
        private void CompleteObjective(short objective)
        {
            foreach (uint player in players)
            {
                Actor p = worldState.ActorManager.GetPeerActor(player);
                if (p is not null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(p, instanceid, questIndex,
                            [3], [objective], [3], 0, false, 0, null, 255, false, true);
                }
            }

            currentObjective.Remove(objective);
            completedObjective.Add(objective);
            updatePlayers = true;
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // Worked out before the base call so it shows membership from before this join.
            // Returning players get only the base handling.
            bool isPlayerAlreadyInQuest = session?.ActiveActor is not null && players.Contains(session.ActiveActor.EntityId);

            base.ActorJoinQuest(session);

            if (isPlayerAlreadyInQuest) return;

            Actor player = session.ActiveActor;

            // TryAdd leaves an existing instance for this questIndex untouched. PrivateQuestIndex
            // is one past the count, so an actor with two instances gets 3.
            session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance
            {
                PrivateQuestIndex = (uint)(session.ActiveActor.QuestInstances.Count + 1),
                QuestFormID = questFormID,
                Player = session.ActiveActor.EntityId,
                QuestIndex = questIndex,
                CurrentStage = 0,
                Objectives = [],
                QuestSequence = instanceid,
                EventQuest = null,
                Quest = null
            });

            QUST qust = worldState.DataService.Get<QUST>(questFormID);
            if (qust is not null)
            {
                // getFlags is a field, so these bits stay set for every later join and for the
                // finish stage.
                getFlags |= QuestFlags.StartsEnabled;
                getFlags |= QuestFlags.Unknown13;

                // Sends only the objectives still open, so a late joiner sees the current phase;
                // in the alpha phase that is 200 alone.
                foreach (short objective in currentObjective)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, instanceid, questIndex,
                        [4, 1], [objective, objective], [1, 1], 0, false, 0, null, 255, false, true);
                }

                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 8, 1,
                    0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() });
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 6, 1,
                    0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() });
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, startStage, getFlags, 0, 4, 1,
                    0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal> { new TextVarVal() });
            }

            // Points the player's private core snapshot at this event's root. The activity radius
            // here is 4500, while EntryRadius is 4000.
            player.UpdateComponent<PlayerPrivateCoreSnapshotComponent>((item) =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = 4500;
                item.IsInClosestQPBounds = true;
            });

            // Sends the current list, which may already hold Targets emptied by earlier deaths.
            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            if (updatePlayers)
            {
                // While any of the current objectives is still open, the flag is just cleared. The
                // first time the list is empty starts the alpha phase; the second time finishes
                // the event.
                if (currentObjective.Count == 0)
                {
                    if (!alphaPhaseStarted)
                    {
                        alphaPhaseStarted = true;
                        // Added before SpawnLeaders so the alpha leader reads 200 at index 0.
                        currentObjective.Add(200);
                        foreach (uint player in players)
                        {
                            Actor p = worldState.ActorManager.GetPeerActor(player);
                            if (p is not null)
                            {
                                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(p, instanceid, questIndex,
                                [4, 1], [200, 200], [1, 1], 0, false, 0, null, 255, false, true);
                            }
                        }

                        SpawnLeaders(1, true);

                        // The dialog list is replaced, and every current player is added to
                        // ebsPlayers.
                        dialogToPlay.Clear();
                        dialogToPlay.Add(0x52CA34);
                        foreach (uint item in players)
                        {
                            ebsPlayers.Add(item);
                        }

                        // Looks up the event quest class by its exact name. If none matches, the
                        // alpha leader still spawns but no second quest starts.
                        Type t = worldState.QuestManager.eventQuestClasses.Where((c) => c.Name.Equals("GQ_Horde")).FirstOrDefault();
                        if (t != null)
                        {
                            EventQuestBase eventQuestBase = TypeHelpers.GetInstance<EventQuestBase>(t);
                            eventQuestBase.Init(0x111185, 0x95004, alphaWolf.EntityId, alphaMarker);

                            // The unchecked cast gives a negative int; adding the free pool ID and
                            // casting back gives the story quest ID. For example, an offset of 5
                            // yields 0xFE800005.
                            int pIndex = unchecked((int)0xFE800000);
                            uint privateOffset = worldState.PoolService.GetFreeID(PoolTypes.QUEST);
                            var storyQuest = new TesQuest((uint)(pIndex + privateOffset), 0x123F, privateOffset);
                            worldState.StoryManager.quests.Add(storyQuest);

                            foreach (uint player in players)
                            {
                                // Only players present at this moment join the new quest.
                                eventQuestBase.ActorJoinQuest(worldState.ActorManager.GetPeer(player));
                            }
                        }
                    }
                    else if (!eventFinished)
                    {
                        eventFinished = true;
                        foreach (uint player in players)
                        {
                            Actor player_ = worldState.ActorManager.GetPeerActor(player);

                            if (player_ is not null)
                            {
                                // Added inside the loop, but the bit stays set after the first
                                // pass.
                                getFlags |= QuestFlags.StartsComplete;
                                worldState.QuestManager.InvokeQuest(player_, instanceid, questIndex, 1000, getFlags, 0, 2, 1);
                                worldState.QuestManager.InvokeQuest(player_, instanceid, questIndex, 1000, getFlags, 0, 3, 1);
                                worldState.QuestManager.InvokeQuest(player_, instanceid, questIndex, 1000, getFlags, 0, 7, 1);
                            }
                        }

                        // Runs even if no player had a peer actor.
                        FinishEvent(true);
                    }
                }
                updatePlayers = false;
            }
        }
    }
}
