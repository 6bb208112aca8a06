/*
 * Runs a timed public event: a monster spawns at one of ten possible placements for players to
 * fight, and a stationary mayor NPC placed at the average of those placements speaks at three
 * moments. Init builds the monster, registers the event, queues its tracking target and hooks its
 * hurt and death triggers. Those triggers mostly raise flags, and Tick acts on the flags on a
 * later update to play mayor lines and push objective changes to every present player. Objective
 * 100 turns into 200 on the first hit, and clearing 200 completes the event. ActorJoinQuest
 * replays the current state to late joiners, and Dispose removes both spawned actors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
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

namespace Server76.Logic.QuestsContainer
{
    public class TWZ07 : EventQuestBase
    {
        /// <summary>
        /// Registered with TrackActorList in Init; its count feeds the text variable sent as 3
        /// minus the count in HUD and stage messages.
        /// </summary>
        private readonly List<Actor> supervisors = new List<Actor>();
        /// <summary>
        /// Sent with addedTargets in every target-list update; nothing in this class adds to it.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
        /// <summary>
        /// Holds the single tracking target for objective 100. The death trigger strips the
        /// monster's ref from it so later updates stop pointing players at it.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();

        /// <summary>
        /// Raised by the monster's triggers and cleared by Tick after it pushes objective messages.
        /// Tick raises it again while the monster is dead so the completion branch gets its own
        /// pass.
        /// </summary>
        private bool updatePlayers;
        private Actor monster;

        // Grafton mayor NPC and her three scene topics.
        private const uint MayorNpc = 0x0004DB33;       // 318259 NPC_
        private const uint SceneWarn = 0x0022DB49;      // 2284361 DIALOGVIEW
        private const uint SceneWorried = 0x0022DB00;   // 2284288 DIALOGVIEW
        private const uint SceneDead = 0x0022DAFA;      // 2284282 DIALOGVIEW
        private Actor mayor;
        /// <summary>
        /// Each scene pairs a pending flag, raised from an AI trigger, with a played flag, so each
        /// line plays at most once even if its trigger fires again.
        /// </summary>
        private bool warnPlayed;
        private bool worriedPending;
        private bool worriedPlayed;
        private bool deadPending;
        private bool deadHandled;

        /* Quest 329
         * A monster has shown up in the settlement, and the mayor needs it dealt with.
         */
        public override void Init()
        {
            questIndex = FormIndexLists.Quests._0329;
            base.Init();
            base.TrackActorList([supervisors]);
            // Provisional root; it is replaced by the chosen placement's FormID once that
            // placement loads.
            qpRoot = 0x00013D00;
            EntryRadius = 8000.0f;
            ExitRadius = 10000.0f;
            startStage = 1;
            infogroup = 0x003EB31C;

            List<uint> EventMonsterRefs = new() { 0x002ECCB0, 0x002ECCB2, 0x002ECCB3, 0x002ECCB4, 0x002ECCB5, 0x002ECCB6, 0x002ECCB7, 0x002ECCB8, 0x002ECCB9, 0x002ECCBA };

            // Used directly as a list index, so the value must lie in 0..Count-1. For example, 3
            // selects 0x002ECCB4.
            int chance = MersenneRandom.Random(0, EventMonsterRefs.Count);
            NPC_ monsterTemplate = worldState.DataService.Get<NPC_>(0x0026BD8D);
            REFR refr = worldState.DataService.Get<REFR>(EventMonsterRefs[chance]);
            // If the chosen placement can't be loaded, nothing is spawned, the event is not
            // registered and no mayor appears.
            if (refr != null)
            {
                worldState.ObjectManager.CreateAndSpawnObject(refr.FormID, 0, refr.Reference, 1, refr.Rotation.ToVector3(), refr.Position.ToVector3(), WorldStateService.Appalachia, 1, 0, 0, false, false, 0u, false);
                qpRoot = refr.FormID;
                NPCDefinition npc = new()
                {
                    achrID = 0,
                    position = refr.Position.ToVector3(),
                    Name = "Grafton Monster",
                    npc = FormIndexLists.NPCs._0000035B,
                    templateNPC = FormIndexLists.NPCs._00000000,
                    spawnlocationCell = WorldStateService.Appalachia,
                    realCellID = WorldStateService.Appalachia,
                    race = FormIndexLists.RaceList._00000006,
                    npcID = monsterTemplate.FormID,
                    oMods = null,
                    rotation = Vector3.Zero,
                    dialog = new(),
                    health = 500,
                    resourceId = monsterTemplate.FormID,
                };
                monster = worldState.NPCDataHelper.BuildNPC(npc, true);
                worldState.EventQuestManager.PublicEvent(questFormID, questIndex, monster.EntityId, true, 100, new() { 100 }, false, false, [], 18000);
                // Read back from the manager entry that PublicEvent just created, so the two calls
                // must stay in this order. Every target, message and join record below uses this
                // id.
                instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
                worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

                // When this timer fires, the monster is deleted if it still exists, so the fight
                // ends even if nobody kills it.
                ArmQuestTimer(900, () =>
                {
                    if (monster != null && !monster.Deleted)
                        monster.Delete();
                });

                // One target keyed to objective 100 that tracks the monster's entity, with its X/Y
                // position as fallback coordinates.
                addedTargets.Add(new()
                {
                    TargetInstanceID = (ushort)instanceid,
                    cFlags = 128,
                    _Radius = 0,
                    TargetRefsSize = 1,
                    TargetRefs = new()
                                {
                                        new()
                                        {
                                            Target = monster.EntityId,
                                            LocalTrackingTarget = monster.EntityId,
                                            WorldTrackingTarget = monster.EntityId,
                                            FallbackCoords = new(monster.Position.X, monster.Position.Y),
                                            QuestItem = false,
                                            Flags = 16,
                                        }
                                },
                    _QuestKey = new()
                    {
                        QuestIndex = questIndex,
                        QuestInstanceID = instanceid,
                        ObjectiveIndex = 100,
                    },
                });

                monster.AI.SetAggression(true);
                // Objective and stage 100 form the opening state that ActorJoinQuest replays and
                // that Tick's first-hit branch tests.
                currentObjective.Add(100);
                currentStage.Add(100);
                // The trigger removes itself, so only the first hit raises the flags and the
                // worried line cannot be queued twice.
                monster.AI.AddTrigger(AINodeActions.GotHurt, (id, node, attacker) =>
                {
                    updatePlayers = true;
                    worriedPending = true;
                    monster.AI.RemoveTrigger(AINodeActions.GotHurt);
                });

                // On death, the monster's ref is detached from the target list and the trimmed
                // list goes to each present player right away. The objective change itself waits
                // for Tick.
                monster.AI.AddTrigger(AINodeActions.Died, (id, node, attacker) =>
                {
                    //remove the target ref for the monster
                    var target = addedTargets.Where(item => item.TargetRefs.Any(a => a.LocalTrackingTarget == monster.EntityId)).FirstOrDefault();
                    if (target != null)
                    {
                        var index = addedTargets.IndexOf(target);
                        LargeDataQuestTargetUpdate.TargetRef targetRef = addedTargets[index].TargetRefs.Where(item => item.LocalTrackingTarget == monster.EntityId).FirstOrDefault();
                        if (targetRef != null)
                            addedTargets[index].TargetRefs.Remove(targetRef);
                    }

                    foreach (uint playert in players)
                    {
                        var peer = worldState.ActorManager.GetPeerActor(playert);
                        // Players listed but no longer resolvable as peers are skipped.
                        if (peer != null)
                        {
                            UpdateQuestTargetList(addedTargets, removedTargets, peer.Session);
                        }
                    }
                    updatePlayers = true;
                    deadPending = true;
                });

                // Place the mayor at the centre of the monster's possible spawn points.
                Vector3 centre = Vector3.Zero;
                // Counts only the placements that actually load, so the average ignores missing
                // ones.
                int spawned = 0;
                foreach (uint refId in EventMonsterRefs)
                {
                    REFR placed = worldState.DataService.Get<REFR>(refId);
                    if (placed != null)
                    {
                        centre += placed.Position.ToVector3();
                        spawned++;
                    }
                }
                // With placements at (0,0,0) and (100,0,0), spawned is 2 and the mayor stands at
                // (50,0,0). If none load, the mayor uses the chosen monster placement.
                Vector3 spot = spawned > 0 ? centre / spawned : refr.Position.ToVector3();
                mayor = SpawnMayor(spot);
            }
        }

        /// <summary>
        /// Deletes the monster only if it is still live, despawns the mayor if it is still present,
        /// then lets the base class finish its cleanup.
        /// </summary>
        public override void Dispose()
        {
            if (monster != null && !monster.Deleted)
                monster.Delete();
            if (mayor != null)
            {
                // Both this and the Tick timer null the field after despawning, so whichever runs
                // second skips the mayor.
                worldState.DespawnActor(mayor);
                mayor = null;
            }
            base.Dispose();
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // base.Tick runs first and can flag the quest for cleanup; after that no scenes or
            // objective messages are sent.
            if (ReadyForCleanUp)
                return;

            if (mayor != null)
            {
                // Warn once players are present, Worried once the monster is hurt,
                // then the death line.
                if (!warnPlayed && players.Count > 0)
                {
                    // Plays on the first tick with at least one player, whether or not the monster
                    // has been touched.
                    PlayMayorScene(SceneWarn);
                    warnPlayed = true;
                }
                if (worriedPending && !worriedPlayed)
                {
                    PlayMayorScene(SceneWorried);
                    worriedPlayed = true;
                    worriedPending = false;
                }
                if (deadPending && !deadHandled)
                {
                    PlayMayorScene(SceneDead);
                    deadHandled = true;
                    deadPending = false;
                    // Let the line play, then move on.
                    worldState.TimerService.CreateTimer(20, _ =>
                    {
                        if (mayor != null)
                        {
                            worldState.DespawnActor(mayor);
                            mayor = null;
                        }
                    });
                }
            }

            if (updatePlayers)
            {
                // Trace: the first hit leaves 100 in the set, so firstHit is true and 100 moves to
                // 200. A later death finds only 200, so monsterDead is true. Neither holds if both
                // are already gone.
                bool firstHit = currentObjective.Contains(100);
                bool monsterDead = !firstHit && currentObjective.Contains(200);
                foreach (uint player in players)
                {
                    Actor character = worldState.ActorManager.GetPeerActor(player);
                    if (character != null)
                    {
                        List<TextVarVal> textVarVals = new()
                    {
                        new()
                        {
                            Id = 0,
                            Value = 3 - supervisors.Count,
                        }
                    };
                        if (getQuest != null)
                        {

                            // The objective sets are shared by all players, not kept per player.
                            // The branch is chosen from the state before this loop began, so every
                            // player in one tick takes the same branch.
                            if (firstHit)
                            {
                                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(character, instanceid, questIndex, [3], [100], [3]);
                                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(character, instanceid, questIndex, [4, 1], [200, 200], [1, 1]);
                                worldState.QuestManager.SetHUDQuestText(instanceid, questIndex, character.Session, lvlogstage: 32626, stage: 1000, textvals: textVarVals);
                                // Remove succeeds only on the first player's pass, so 100 moves to
                                // completed and 200 becomes current once per tick, however many
                                // players there are.
                                if (currentObjective.Remove(100))
                                {
                                    completedObjective.Add(100);
                                    currentObjective.Add(200);
                                }
                                updatePlayers = false;
                            }
                            else if (monsterDead)
                            {
                                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(character, instanceid, questIndex, [3], [200], [3]);
                                worldState.QuestManager.SetHUDQuestText(instanceid, questIndex, character.Session, lvlogstage: 32626, stage: 1000, textvals: textVarVals);
                                getFlags |= QuestFlags.RecordStageCompletion;
                                // The two calls differ only in their final argument. Both carry
                                // the RecordStageCompletion flag added just above.
                                worldState.QuestManager.InvokeQuest(character, instanceid, questIndex, 1000, getFlags, 3);
                                worldState.QuestManager.InvokeQuest(character, instanceid, questIndex, 1000, getFlags, 7);
                                currentObjective.Remove(200);
                                updatePlayers = false;
                                FinishEvent(true);
                            }
                        }
                    }
                }
                // Cleared even when no player was present. The dead check then raises it again, so
                // completion waits for a tick with players, or a death that happened before the
                // first-hit transition is handled on the next tick.
                updatePlayers = false;
                if (monster.IsDead)
                    updatePlayers = true;
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            Actor actorValue = session.ActiveActor;
            // TryAdd leaves an existing entry for this quest untouched. For a new entry, an actor
            // already holding two instances receives PrivateQuestIndex 3.
            session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance()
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

            // Keeps the shared player list free of duplicates when the same actor joins again.
            if (!players.Contains(actorValue.EntityId))
                players.Add(actorValue.EntityId);

            if (getQuest != null)
            {

                // getFlags is a shared field, so these bits accumulate across joins and are also
                // carried by Tick's completion calls.
                getFlags |= QuestFlags.SuppressSetAliasesMsg;
                getFlags |= (QuestFlags)0b100000000000;

                // Replays every current objective to the joiner so a late arrival sees the same
                // state as everyone else.
                foreach (short objective in currentObjective)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actorValue, instanceid, questIndex, [4, 1], [objective, objective], [1, 1]);
                }

                foreach (ushort stage in currentStage)
                {
                    // Three calls per current stage that differ only in one argument (8, 6, 4).
                    // Each carries the same text variable as Tick's HUD text.
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal>() { new() { Id = 0, Value = 3 - supervisors.Count } });
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 6, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal>() { new() { Id = 0, Value = 3 - supervisors.Count } });
                    worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal>() { new() { Id = 0, Value = 3 - supervisors.Count } });
                }
            }

            // Points the joiner's private snapshot at this event's root, instance and timestamp,
            // and marks the player as inside its bounds.
            actorValue.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = 3000;
                item.IsInClosestQPBounds = true;
            });

            // The monster's target is sent only while objective 100 is current, so players who
            // join after the first hit don't receive it here.
            if (currentObjective.Contains(100))
            {
                UpdateQuestTargetList(addedTargets, removedTargets, session);
            }
        }
        public override void ActorExitQuest(AccountSession session)
        {
            // Leaving is handled entirely by the base class.
            base.ActorExitQuest(session);
        }

        // ------------------------------------------------------------------
        // Mayor scene plumbing.
        // ------------------------------------------------------------------
        private Actor SpawnMayor(Vector3 position)
        {
            // If the template is missing, the method logs and returns null. The mayor field then
            // stays null and PlayMayorScene skips every line.
            NPC_ mayorTemplate = worldState.DataService.Get<NPC_>(MayorNpc);
            if (mayorTemplate == null)
            {
                Logging.Write(LogLevel.Error, "TWZ07: could not resolve Grafton Mayor NPC {0}.", MayorNpc.ToHex());
                return null;
            }

            NPCDefinition definition = new()
            {
                achrID = 0,
                position = position,
                Name = "Mayor",
                npc = FormIndexLists.NPCs._0000006F,
                templateNPC = FormIndexLists.NPCs._00000000,
                spawnlocationCell = WorldStateService.Appalachia,
                realCellID = WorldStateService.Appalachia,
                race = FormIndexLists.RaceList._00000018,
                npcID = mayorTemplate.FormID,
                oMods = null,
                rotation = Vector3.Zero,
                dialog = new(),
                health = 500,
                resourceId = mayorTemplate.FormID
            };

            Actor spawned = worldState.NPCDataHelper.BuildNPC(definition, true);
            if (spawned != null)
            {
                // Non-aggressive and not roaming, so the mayor holds the averaged spot. It is also
                // kept always active.
                spawned.AI.SetAggression(false);
                spawned.AI.SetCanRoam(false);
                spawned.AI.SetAlwaysActive(true);
            }
            return spawned;
        }

        private void PlayMayorScene(uint sceneTopic)
        {
            // Silently skips a line when the mayor is gone or dead.
            if (mayor == null || mayor.IsDead)
                return;
            var entry = worldState.DataService.GetDialogueData(sceneTopic);
            if (entry?.InfoId == null || entry.InfoId.Count == 0)
            {
                Logging.Write(LogLevel.Warning, "TWZ07: Mayor scene topic {0} has no INFO lines.", sceneTopic.ToHex());
                return;
            }
            // Picks one of the topic's INFO lines at random; the index must fall within
            // 0..Count-1.
            uint infoId = entry.InfoId[MersenneRandom.Random(0, entry.InfoId.Count)];
            // Played to the whole instance; the mayor is a shared NPC.
            worldState.DialogueManager.PlayDialogAll(infoId, mayor, uint.MaxValue);
        }
    }
}
