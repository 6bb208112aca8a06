/*
 * Runs a timed public event in which players reach an island point, fight three rounds of
 * mirelurks and then a queen. Init spawns the root reference, publishes the event and arms a queen
 * timer, and Tick advances the stages. Spawn helpers and AI death or arrival triggers change the
 * current objective set and raise updatePlayers. The next Tick reads that flag, spawns the next
 * round and pushes objective updates to every joined player. ActorJoinQuest brings a late joiner
 * up to the current objectives, stages and tracked leader marker.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using BaseComponentTypes = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Objective ids form the stage ladder: 100 is the island approach, 150/160 round one, 350/360
/// round two, 550/560 round three and 900 the queen, and stage 1001 closes the event.
/// </summary>
public class TWZ05 : EventQuestBase
{
    /// <summary>
    /// Always passed alongside addedTargets to UpdateQuestTargetList.
    /// </summary>
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
    /// <summary>
    /// Collects one marker per leader spawned. Entries are only ever added, so every send also
    /// carries the leaders of earlier rounds.
    /// </summary>
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();
    /// <summary>
    /// Dirty flag: triggers, ReleaseQueen and the island check set it, and the next Tick consumes
    /// it and clears it after one pass over the players.
    /// </summary>
    private bool updatePlayers;
    /// <summary>
    /// Latches once any player comes within 1000 units of the root, so the proximity check stops
    /// after that.
    /// </summary>
    private bool reachedIsland;
    /// <summary>
    /// Queen actor while tracked. Null means she has not spawned yet or was released, and the 900
    /// branch takes that as leave to finish.
    /// </summary>
    private Actor? queen;
    /// <summary>
    /// Set by the final stage. From then on each Tick calls FinishEvent(true) until ReadyForCleanUp
    /// makes Tick return before it.
    /// </summary>
    private bool finished;

    /// <summary>
    /// Reference ids of spawn markers. Each wave member and each leader picks one at random and
    /// takes its start position from it.
    /// </summary>
    private readonly List<uint> TWZ05_MirelurkStart_xmarkers = new List<uint>
    {
        6178591,
        6178598,
        6178599,
        6178600,
        6178601,
        6178603,
    };

    /// <summary>
    /// The event is only published when the root reference exists in data. Otherwise only base
    /// initialisation, radii and infogroup are set.
    /// </summary>
    public override void Init()
    {
        questIndex = FormIndexLists.Quests.TWZ05_Get_IN_THE_FLESH_328;
        base.Init();
        
        qpRoot = 2474175; //TWZ05
        EntryRadius = 10000f;
        ExitRadius = 12000f;
        infogroup = 4109071;
        
        var item = worldState.DataService.Get<REFR>(qpRoot);
        if (item != null)
        {
            // Spawns the root reference in Appalachia. Tick and the queen spawn later read its
            // position through ObjectManager[qpRoot].
            worldState.ObjectManager.CreateAndSpawnObject(item.FormID, 0, item.Reference, 1f, item.Rotation.ToVector3(), item.Position.ToVector3(), WorldStateService.Appalachia, 1, 0, 0, false, false,
                0, false, 0, 0, false, 0, 0,
                false, false, 500f,
                false, false,
                Server76.Common.Common.LockLevel.NotInitialized, false, false, false, 0, Server76.Common.Common.WorldSpaceSignature.None, null, null,
                FormIndexLists.Quests.None, true, false, 0f,
                false, 0f, false, 0, false, false, false, false, false,
                1, false, 0, false, null);

            //Spawn event quest
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true, 100,
                new List<ushort> { 100 }, false, false,
                new List<BaseComponentTypes.NetworkQuestComponent.Widget>(), 18000);
            // Read from the event manager right after publishing; this id keys every later
            // objective message, target and QuestInstance.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            
            // TryAdd leaves an existing entry for this index in place.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            // Queen timer: after 900 in the timer's units, a still-live queen is deleted and the
            // reference released. With no round objective current, this lets the 900 branch finish
            // the event.
            ArmQuestTimer(900, () =>
            {
                var delete = queen;
                if (delete is { Deleted: false })queen.Delete();
                if (delete != null) ReleaseQueen();
            });
            
            // The event starts on objective and stage 100, the reach-the-island step.
            currentObjective.Add(100);
            currentStage.Add(100);
        } 
        base.Init();
    }

    /// <summary>
    /// Removes a still-live queen before base disposal so she does not outlast the event.
    /// </summary>
    public override void Dispose()
    {
        var delete = queen;
        if (delete is { Deleted: false }) queen.Delete();
        
        base.Dispose();
    }
    
    /// <summary>
    /// Order matters: the cleanup check, then finishing, then proximity, then the pending update,
    /// so a finished event does no more round work.
    /// </summary>
    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (ReadyForCleanUp) return;
        
        if (finished)
        {
            FinishEvent(true);
            return;
        }
        
        //Do the island reach logic
        if (!reachedIsland)
        {
            // Every player is still checked in the tick the latch is set, so the objective edits
            // below can run once per nearby player.
            foreach (var player in players)
            {
                var peer = worldState.ActorManager.GetPeerActor(player);
                if (peer == null) continue;
                
                // Distance is measured to the spawned root object. For example, a player 800 units
                // away trips it and one at 1200 does not.
                var dis = Vector3.Distance(worldState.ObjectManager[qpRoot].Position, peer.Position);

                if (dis < 1000)
                {
                    reachedIsland = true;
                    updatePlayers = true;
                    
                    completedObjective.Add(100);
                    currentObjective.Add(150);
                    currentObjective.Remove(100);
                }
            }
        }
        
        // spawnedRound makes spawning and objective edits happen once per update, while messages
        // go to each player. If no player resolves to a peer or getQuest is null, nothing spawns
        // and the flag is still cleared.
        if (updatePlayers)
        {
            var spawnedRound = false;
            foreach (var player in players)
            {
                var peer = worldState.ActorManager.GetPeerActor(player);
                if (peer == null) continue;
                
                List<TextVarVal> textvar = new();
                
                if (getQuest != null)
                {
                    // Branches are tested in the order 150, 350, 550, 900. While a round objective
                    // is current, a 900 added by a leader reaching the root is not acted on.
                    if (currentObjective.Contains(150))
                    {
                        if (!spawnedRound)
                        {
                            SpawnMirelurksWaves();
                            SpawnMirelurksLeader(1);
                        }
                        
                        // The middle arrays carry objective ids: 100 goes out with code 3, and 150
                        // and 160 each with codes 4 and 1.
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [3], [100], [3]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [150, 150], [1, 1]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [160, 160], [1, 1]);
                        // 160 is added only on the spawning pass, so later players in the loop do
                        // not add it again.
                        if (!spawnedRound) currentObjective.Add(160);
                        spawnedRound = true;
                        
                    }
                    else if (currentObjective.Contains(350))
                    {
                        if (!spawnedRound)
                        {
                            SpawnMirelurksWaves();
                            SpawnMirelurksLeader(2);
                        }
                        
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [3], [150], [3]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [3], [160], [3]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [350, 350], [1, 1]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [360, 360], [1, 1]);
                        // Round two moves 160 to completed and makes 360 current. Round three
                        // shifts 360 to 560 the same way.
                        if (!spawnedRound)
                        {
                            completedObjective.Add(160);
                            currentObjective.Remove(160);
                            currentObjective.Add(360);
                        }
                        spawnedRound = true;

                    }
                    else if (currentObjective.Contains(550))
                    {
                        if (!spawnedRound)
                        {
                            SpawnMirelurksWaves();
                            SpawnMirelurksLeader(3);
                        }
                        
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [3], [350], [3]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [3], [360], [3]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [550, 550], [1, 1]);
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [560, 560], [1, 1]);
                        if (!spawnedRound)
                        {
                            completedObjective.Add(360);
                            currentObjective.Remove(360);
                            currentObjective.Add(560);
                        }
                        spawnedRound = true;
                    }
                    else if (currentObjective.Contains(900))
                    {
                        // No tracked queen, either none spawned or she is gone, so the final stage runs.
                        // With a live queen, objectives are re-sent and 900 shown, but finished
                        // stays false until she dies or the queen timer removes her.
                        if (queen == null){
                            // Flags start from the quest record's general flags, with three extra
                            // bits set for these calls.
                            var flags = (QuestFlags) getQuest.General.Flags64;
                            flags |= QuestFlags.AllowRepeatedStages;
                            flags |= QuestFlags.Unknown5;
                            flags |= QuestFlags.Unknown2;
                
                            //Invoke stage 1001 -> 1005 will happen in the script
                            worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 1001, flags,0, 2, 1);
                            worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 1001, flags,0, 3, 1);
                            worldState.QuestManager.InvokeQuest(peer, instanceid, questIndex, 1001, flags,0, 7, 1);
                            // Set inside the player loop, so every remaining player still gets the
                            // three stage 1001 calls before the next Tick finishes the event.
                            finished = true;
                        }
                        else
                        {
                            // With the queen still tracked, each current objective is re-sent with
                            // code 2 and 900 is shown, leaving finished false.
                            foreach (var objective in currentObjective)
                            {
                                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [2], [objective], [2]);
                            }
                            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer, instanceid, questIndex, [4, 1], [900, 900], [1, 1]);
                        }
                    }
                }
            }
            
            updatePlayers = false;
        }
    }

    /// <summary>
    /// Spawns one NPC for each encounter definition of the wave record, each at a random marker and
    /// sent toward the root. If the wave record is missing, nothing spawns.
    /// </summary>
    private void SpawnMirelurksWaves()
    {
        var wave = worldState.DataService.Get<WAVE>(5122543);
        if (wave != null)
        {
            foreach (var def in wave.Waveencounterdefinitions)
            {
                // The random result is used directly as an index into the marker list.
                var spawn = MersenneRandom.Random(0, TWZ05_MirelurkStart_xmarkers.Count);
                var refr = worldState.DataService.Get<REFR>(TWZ05_MirelurkStart_xmarkers[spawn]);

                // Enum names are built from the hex form of the spawn reference and of the race.
                // TryParse leaves the default enum value when no member matches.
                var npcName = "NPC_" + TypeHelpers.ToHex(def.Spawnreference);
                var npcBase = worldState.DataService.Get<NPC_>(def.Spawnreference);
                Enum.TryParse("RACE_" + TypeHelpers.ToHex(npcBase.Race), out FormIndexLists.RaceList race);
                Enum.TryParse(npcName, out FormIndexLists.NPCs npc);
                NPCDefinition Point = new NPCDefinition
                {
                    achrID = 0,
                    position = TypeHelpers.ToVector3(refr.Position),
                    Name = "",
                    npc = npc,
                    templateNPC = 0,
                    spawnlocationCell = WorldStateService.Appalachia,
                    realCellID = WorldStateService.Appalachia,
                    race = race,
                    npcID = def.Spawnreference,
                    oMods = null,
                    rotation = Vector3.Zero,
                    dialog = new List<ActorDialog>(),
                    health = 500,
                    resourceId = def.Spawnreference,
                };
                // The built actor is not kept, so the quest does not track wave members after
                // spawning.
                var actor = worldState.NPCDataHelper.BuildNPC(Point);
                actor.AI.SetMoveToTarget(qpRoot);
            }
        }
    }

    /// <summary>
    /// Spawns one round leader, publishes its marker, and wires the triggers that drive the next
    /// round or summon the queen. waveId selects the round, 1 to 3.
    /// </summary>
    private void SpawnMirelurksLeader(uint waveId)
    {
        var spawn = MersenneRandom.Random(0, TWZ05_MirelurkStart_xmarkers.Count);
        var refr = worldState.DataService.Get<REFR>(TWZ05_MirelurkStart_xmarkers[spawn]);
        
        NPCDefinition def = new NPCDefinition
        {
            achrID = 0,
            position = TypeHelpers.ToVector3(refr.Position),
            Name = "",
            npc = (FormIndexLists.NPCs)654,
            templateNPC = 0,
            spawnlocationCell = WorldStateService.Appalachia,
            realCellID = WorldStateService.Appalachia,
            race = (FormIndexLists.RaceList)20,
            npcID = 1695193,
            oMods = null,
            rotation = Vector3.Zero,
            dialog = new List<ActorDialog>(),
            health = 500,
            resourceId = 1695193
        };
        var actor = worldState.NPCDataHelper.BuildNPC(def);
        actor.AI.SetMoveToTarget(qpRoot);
        // Tracked objective is the round's leader objective (150, 350 or 550); any other waveId
        // falls back to the lowest current one, and an empty set gives 0.
        var id = waveId switch { 1 => 150, 2 => 350, 3 => 550, _ => currentObjective.Order().FirstOrDefault() };
        // Example: waveId 2 gives a target keyed to objective 350 that tracks the leader's entity
        // id, with its X and Y as fallback coordinates.
        addedTargets.Add(new LargeDataQuestTargetUpdate.Target
        {
            TargetInstanceID = (ushort)instanceid,
            cFlags = 0x80,
            _Radius = 0,
            TargetRefsSize = 1,
            TargetRefs =
            [
                new LargeDataQuestTargetUpdate.TargetRef
                {
                    Target = actor.EntityId,
                    LocalTrackingTarget = actor.EntityId,
                    WorldTrackingTarget = actor.EntityId,
                    FallbackCoords = new Vector2(actor.Position.X, actor.Position.Y),
                    QuestItem = false,
                    Flags = 16
                }
            ],
            _QuestKey = new QuestKey
            {
                QuestIndex = questIndex,
                QuestInstanceID = instanceid,
                ObjectiveIndex = (ushort)id
            }
        });
        
        // Every joined player gets the updated list at once; later joiners receive it in
        // ActorJoinQuest.
        foreach (var player in players)
        {
            var peer = worldState.ActorManager.GetPeerActor(player);
            if (peer == null) continue;
            
            UpdateQuestTargetList(addedTargets, removedTargets, peer.Session);
        }
        
        actor.AI.SetMoveToTarget(qpRoot);
        // Leader death moves the round objective forward: 150 to 350, 350 to 550, 550 to 900.
        // Setting updatePlayers makes the next Tick spawn the next round or run the final stage.
        actor.AI.AddTrigger(AINodeActions.Died, (id, node, attacker) =>
        {
            switch (waveId)
            {
                case 1:
                    currentObjective.Remove(150);
                    currentObjective.Add(350);
                    break;
                case 2:
                    currentObjective.Remove(350);
                    currentObjective.Add(550);
                    break;
                case 3:
                    currentObjective.Remove(550);
                    currentObjective.Add(900);
                    break;
            }
            updatePlayers = true;
        });
        // Reaching the root summons the queen while none is tracked and adds 900. updatePlayers is
        // not set here, so no objective update goes out until another trigger raises one.
        actor.AI.AddTrigger(AINodeActions.PositionReached, (id, node, attacker) =>
        {
            if (queen == null) SpawnMirelurkQueen();
            currentObjective.Add(900);
        });
    }

    /// <summary>
    /// Spawns the queen at the root object's position and keeps her reference; her death releases
    /// it.
    /// </summary>
    private void SpawnMirelurkQueen()
    {
        var queenloc = worldState.ObjectManager[qpRoot];
        NPCDefinition def = new NPCDefinition
        {
            achrID = 0,
            position = new Vector3(queenloc.Position.X, queenloc.Position.Y, queenloc.Position.Z),
            Name = "",
            npc = (FormIndexLists.NPCs)446,
            templateNPC = 0,
            spawnlocationCell = WorldStateService.Appalachia,
            realCellID = WorldStateService.Appalachia,
            race = (FormIndexLists.RaceList)48,
            npcID = 1148127,
            oMods = null,
            rotation = Vector3.Zero,
            dialog = new List<ActorDialog>(),
            health = 500,
            resourceId = 1148127
        };
        
        queen = worldState.NPCDataHelper.BuildNPC(def);
        queen.AI.AddTrigger(AINodeActions.Died, (id, node, attacker) => ReleaseQueen());
    }

    /// <summary>
    /// Requests an update only when no round objective is current. For example, if she dies while
    /// 350 is current, nothing is pushed then; the next leader death still raises one.
    /// </summary>
    private void ReleaseQueen()
    {
        queen = null;
        if (!currentObjective.Contains(150) && !currentObjective.Contains(350) && !currentObjective.Contains(550)) updatePlayers = true;
    }
    
    /// <summary>
    /// Brings a joining player up to date: a per-actor quest instance, membership in players,
    /// current objectives and stages, the root position data, and the leader marker if a round is
    /// running.
    /// </summary>
    public override void ActorJoinQuest(AccountSession session)
    {
        //Create Quest instance with the current objectives
        base.ActorJoinQuest(session);
        
        var actor = session.ActiveActor;
        List<Alias> aliases = new();
        List<TextVarVal> textvar = new();
        // TryAdd keeps an existing instance for this quest. A new one takes the next private
        // index, for example 3 for an actor already holding two instances.
        session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance
        {
            PrivateQuestIndex = (uint)(session.ActiveActor.QuestInstances.Count + 1),
            QuestFormID = questFormID,
            Player = session.ActiveActor.EntityId,
            QuestIndex = questIndex,
            CurrentStage = 0,
            Objectives = new List<short>(),
            QuestSequence = instanceid,
            EventQuest = null,
            Quest = null
        });
        
        // Duplicate joins do not add the entity twice.
        if (!players.Contains(actor.EntityId)) players.Add(actor.EntityId);

        if (getQuest != null)
        {
            var flags = (QuestFlags) getQuest.General.Flags64;
            flags |= QuestFlags.C87_RPT;
            flags |= QuestFlags.Unknown11;
            
            foreach (var objective in currentObjective)
            {
                // Each current objective is shown with codes 4 and 1, as Tick does for newly
                // current ones.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, instanceid, questIndex, [4, 1], [objective, objective], [1, 1]);
            }
        
            //Send VisualQuestInfo
            foreach (var stage in currentStage)
            {
                // Each current stage is invoked three times, differing only in the seventh
                // argument: 8, 6 and 4.
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, flags, 0, 8, 1, 0, false, true, 0, 0, 0xffff, [], false, 0,
                    false, [new TextVarVal()], null, null, null, null, 0);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, flags, 0, 6, 1, 0, false, true, 0, 0, 0xffff, [], false, 0,
                    false, [new TextVarVal()], null, null, null, null, 0);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, flags, 0, 4, 1, 0, false, true, 0, 0, 0xffff, [], false, 0,
                    false, [new TextVarVal()], null, null, null, null, 0);
            }
        }

        // Marks the root as the actor's closest quest point, with a 3000 activity radius and the
        // current server time.
        actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
        {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            item.ClosestQPRootActivityRadius = 3000;
            item.IsInClosestQPBounds = true;
        });

        // The target list is sent only while a leader round is current, the same condition
        // ReleaseQueen checks.
        if (currentObjective.Contains(150) || currentObjective.Contains(350) || currentObjective.Contains(550))
        {
            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }
    }

    /// <summary>
    /// Defers entirely to the base class.
    /// </summary>
    public override void ActorExitQuest(AccountSession session)
    {
        base.ActorExitQuest(session);
    }
}
