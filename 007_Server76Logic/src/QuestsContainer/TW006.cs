/*
 * Runs a timed public event: Init spawns a marker object, builds a circular protest area around
 * it, publishes the event and arms a 900-second timer that deletes any protestors. Tick moves the
 * event through objectives 100 and 200 using the updatePlayers flag, which is acted on in the same
 * tick when a player enters the circle and in the next tick once the protestors are gone. The
 * first entry spawns ten armed protestors, and each one leaves the tracked list when it dies. An
 * empty list then triggers completion messages and a successful finish, while ActorJoinQuest
 * registers joiners and replays the current objectives and stages to them.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class TW006 : EventQuestBase
{
    /// <summary>
    /// Filled by Tick and emptied either by Died triggers or by DeleteAll; an empty list while
    /// objective 200 is current is what ends the event.
    /// </summary>
    private readonly List<Actor> protestors = new List<Actor>();
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();
    /// <summary>
    /// Centred on the spawned object with radius 3328; players are tested against it and protestors
    /// are spawned inside it.
    /// </summary>
    private Circle protestLocation;
    /// <summary>
    /// Raised when an objective transition is due; Tick handles the transition and then resets the
    /// flag to false.
    /// </summary>
    private bool updatePlayers;
    public override void Init()
    {
        questIndex = FormIndexLists.Quests.TW006;
        base.Init();
        // Registers the protestor list with the base class's actor tracking.
        TrackActorList(new List<Actor>[1] { protestors });
        qpRoot = 3950540u;
        EntryRadius = 5000f;
        ExitRadius = 5000f;
        infogroup = 1319435u;
        TesObject tesObject = worldState.ObjectManager.CreateAndSpawnObject(3950540u, 0u, 1757286u, 1f, Vector3.Zero, new Vector3(-52882.3f, 148009.2f, 12967.619f), 2480661u, 1);
        // The area follows wherever the object was placed; only its X/Y position is used, so
        // height plays no part in the inside-the-circle test.
        protestLocation = new Circle(tesObject.Position.ToVector2(), 3328f);
        worldState.EventQuestManager.PublicEvent(questFormID, questIndex, tesObject.EntityId, true, 100, new List<ushort> { 100 }, false, false, new List<NetworkQuestComponent.Widget>(), (uint)EntryRadius);
        // Read back after PublicEvent, because the indexer lookup by questIndex depends on the
        // event that PublicEvent has just set up.
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        // When the timer fires, DeleteAll also clears the list, so if objective 200 is current,
        // the next Tick finishes the event as if every protestor had died.
        ArmQuestTimer(900.0, delegate
        {
            DeleteAll(protestors);
        });
        // The event starts with stage 100 and objective 100; Tick waits for that objective.
        currentObjective.Add(100);
        currentStage.Add(100);
    }

    /// <summary>
    /// Deletes every live actor in the list and then empties it. Dispose and the quest timer both
    /// use this.
    /// </summary>
    private static void DeleteAll(List<Actor> actors)
    {
        // Iterating from the end keeps the lower indices valid if the list shrinks while the loop
        // runs.
        for (int i = actors.Count - 1; i >= 0; i--)
        {
            Actor actor = actors[i];
            // Null entries and actors that are already deleted are skipped, so Delete is never
            // called twice on the same actor.
            if (actor != null && !actor.Deleted)
            {
                actor.Delete();
            }
        }
        actors.Clear();
    }

    public override void Dispose()
    {
        DeleteAll(protestors);
        base.Dispose();
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (ReadyForCleanUp)
        {
            return;
        }
        // A single player standing inside the circle is enough to start the protest, and only
        // while objective 100 is current.
        foreach (uint player in players)
        {
            if (worldState.ActorManager.TryGetPeerActor(player, out var actor) && currentObjective.Contains(100) && protestLocation.PointWithinCircle(actor.Position.ToVector2()))
            {
                updatePlayers = true;
            }
        }
        // The objective state decides the meaning of the flag: with 100 current it means a player
        // arrived, and with 200 current it means the protestors are gone.
        if (updatePlayers)
        {
            if (currentObjective.Contains(100))
            {
                // Objective 200 becomes current before the spawn loop runs, so the empty-list
                // check at the end of this tick does not fire yet, because the list is already
                // full.
                currentObjective.Remove(100);
                completedObjective.Add(100);
                currentObjective.Add(200);
                foreach (uint player in players)
                {
                    if (worldState.ActorManager.GetPeerActor(player) is Actor actor)
                    {
                        QuestInstance questInstance = actor.GetQuestInstance(questIndex);
                        uint questSequence = 0u;
                        // A player without an instance for this quest gets no messages.
                        if (questInstance != null)
                        {
                            questSequence = questInstance.QuestSequence;
                            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequence, questIndex, new List<short> { 3 }, new List<short> { 100 }, new List<short> { 3 }, 0, false, 0u, null);
                            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequence, questIndex, new List<short> { 4, 1 }, new List<short> { 200, 200 }, new List<short> { 1, 1 }, 0, false, 0u, null);
                            worldState.QuestManager.SetHUDQuestText(questSequence, questIndex, actor.Session, 65535, 32626);
                        }
                    }
                }
                // Spawns exactly ten protestors, once per event, because objective 100 is removed
                // above.
                for (int i = 0; i < 10; i++)
                {
                    // Picks a random point in the protest circle, passing 512 as the third
                    // argument.
                    Vector2 position = protestLocation.GetRandomCenterPointInCircle(protestLocation.Radius, protestLocation.Center, 512f);
                    // Snaps the 2D point to the ground height of the world cell.
                    Vector3 pos = worldState.WorldSim.SetHeight(position.ToVector3(), WorldStateService.Appalachia);
                    NPCDefinition npcData = new NPCDefinition
                    {
                        achrID = 0u,
                        position = pos,
                        Name = "Scorched Protestor",
                        npc = FormIndexLists.NPCs.ProNuclearScorchedProtestor,
                        templateNPC = FormIndexLists.NPCs.NONE,
                        spawnlocationCell = WorldStateService.Appalachia,
                        realCellID = WorldStateService.Appalachia,
                        race = FormIndexLists.RaceList.Human1st,
                        npcID = 2969001u,
                        oMods = null,
                        rotation = Vector3.Zero,
                        dialog = new List<ActorDialog>(),
                        health = 500f,
                        resourceId = 2969001u
                    };
                    Actor scorched = worldState.NPCDataHelper.BuildNPC(npcData);
                    // The item is added, then WeaponDrawn is set so the protestor starts out armed.
                    worldState.Inventories.AddItem(count: 1, containerId: scorched.EntityId, formId: 2967582u, quickIndex: -2, transferReason: ItemTransferReason.ItemSpawned, playSound: false, extraData: worldState.Inventories.BuildDefaultItemInstance(2967582u));
                    // The item is added first and WeaponDrawn is set afterwards, so each protestor
                    // spawns armed.
                    scorched.UpdateComponent<RemoteServerActorBehaviorComponent>(delegate (RemoteServerActorBehaviorComponent item)
                    {
                        item.BehaviorComponent.WeaponDrawn = true;
                    });
                    protestors.Add(scorched);
                    // The Died trigger captures this loop's scorched variable, so each trigger
                    // removes its own actor from the list.
                    scorched.AI.AddTrigger(AINodeActions.Died, delegate
                    {
                        protestors.Remove(scorched);
                    });
                }
            }
            else if (currentObjective.Contains(200))
            {
                foreach (uint player in players)
                {
                    if (worldState.ActorManager.GetPeerActor(player) is Actor actor)
                    {
                        uint questSequence = 0u;
                        // Without the quest record, no messages are sent and FinishEvent is not
                        // called, so the flag is raised again on the next tick.
                        if (getQuest != null)
                        {
                            questSequence = actor.GetQuestInstance(questIndex).QuestSequence;
                            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequence, questIndex, new List<short> { 3 }, new List<short> { 200 }, new List<short> { 3 }, 0, false, 0u, null);
                            worldState.QuestManager.SetHUDQuestText(questSequence, questIndex, actor.Session, 65535, 32626);
                            QuestFlags questFlags = (QuestFlags)getQuest.General.Flags64;
                            questFlags |= QuestFlags.Run;
                            // Sends stage 1000 three times with the Run flag added, using the
                            // values 2, 3 and 7 in the same argument position.
                            worldState.QuestManager.InvokeQuest(actor, questSequence, questIndex, 1000, questFlags, 0, 2u, 0u, 0u);
                            worldState.QuestManager.InvokeQuest(actor, questSequence, questIndex, 1000, questFlags, 0, 3u, 0u, 0u);
                            worldState.QuestManager.InvokeQuest(actor, questSequence, questIndex, 1000, questFlags, 0, 7u, 0u, 0u);
                            // Objective 200 is removed here, so the empty-list check below no
                            // longer raises the flag after the event has finished.
                            currentObjective.Remove(200);
                            FinishEvent(success: true);
                        }
                    }
                }
            }
            // Reset after either branch, so a transition is handled once per raise.
            updatePlayers = false;
        }
        // Raised here, but acted on by the next Tick.
        if (protestors.Count == 0 && currentObjective.Contains(200))
        {
            updatePlayers = true;
        }
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        base.ActorJoinQuest(session);
        Actor activeActor = session.ActiveActor;
        // TryAdd leaves an existing instance in place for a player who rejoins. A new one takes
        // the next private index, so an actor with two instances gets 3, and it shares the event's
        // instance id as its sequence.
        session.ActiveActor.QuestInstances.TryAdd(questIndex, new QuestInstance
        {
            PrivateQuestIndex = (uint)(session.ActiveActor.QuestInstances.Count + 1),
            QuestFormID = questFormID,
            Player = session.ActiveActor.EntityId,
            QuestIndex = questIndex,
            CurrentStage = 0u,
            Objectives = new List<short>(),
            QuestSequence = instanceid
        });
        // Prevents duplicate entries, so a player is not messaged twice per tick.
        if (!players.Contains(activeActor.EntityId))
        {
            players.Add(activeActor.EntityId);
        }
        // Replays each current objective and each current stage to the joiner, so a late joiner
        // sees the same progress as everyone else.
        if (getQuest != null)
        {
            // ORing the flags is idempotent, so repeated joins leave getFlags unchanged after the
            // first.
            getFlags |= QuestFlags.StartAllowedInFadeOut;
            getFlags |= QuestFlags.StopStart;
            foreach (short item in currentObjective)
            {
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(activeActor, instanceid, questIndex, new List<short> { 4, 1 }, new List<short> { item, item }, new List<short> { 1, 1 }, 0, false, 0u, null);
            }
            foreach (ushort stage in currentStage)
            {
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 8u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>());
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 6u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>());
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 4u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false, new List<TextVarVal>());
            }
        }
        // Marks the joiner as inside this event's bounds, with an activity radius of 3000 and the
        // current server timestamp.
        activeActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(delegate (PlayerPrivateCoreSnapshotComponent item)
        {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            item.ClosestQPRootActivityRadius = 3000u;
            item.IsInClosestQPBounds = true;
        });
        if (currentObjective.Contains(300))
        {
            UpdateQuestTargetList(addedTargets, removedTargets, session);
        }
    }

    /// <summary>
    /// Adds no behaviour beyond the base class.
    /// </summary>
    public override void ActorExitQuest(AccountSession session)
    {
        base.ActorExitQuest(session);
    }
}
