/*
 * Serves as the abstract base for quests, with many empty virtual hooks for subclasses to
 * override. Init loads the quest record and its flags from the world data service by form ID.
 * ActorJoinQuest records the quest on the acting actor and registers it among the active private
 * quests. UpdateQuestTargetList merges target changes into a list kept across calls and queues the
 * full result to the quest owner. TrackActorList subscribes one handler that prunes removed actors
 * from the registered lists, and Dispose unsubscribes it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Interface;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;
using System.Linq;

using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Quest.Base;

public abstract class QuestBase : IQuest
{
    /// <summary>
    /// Accumulates targets across calls to UpdateQuestTargetList; each call sends the whole list,
    /// not only the changes.
    /// </summary>
    private List<LargeDataQuestTargetUpdate.Target> questTargets { get; set; } = [];
    public FormIndexLists.Quests QuestIndex { get; set; }
    /// <summary>
    /// Derived from QuestIndex on every read, so it reflects whatever QuestIndex holds at that
    /// moment.
    /// </summary>
    public uint QuestFormID => QuestIndex.GetFormID();

    public uint instanceid;
    public QuestFlags getFlags { get; set; }

    public QUST getQuest;

    public ushort startStage;
    public bool usesEmergencyBroadcastSystem = false;

    public bool QuestObjectsSet = false;

    /// <summary>
    /// The world state service from the service host.
    /// </summary>
    public WorldStateService WorldState { get => ServiceHost.GetService<WorldStateService>(true, false); }

    /// <summary>
    /// One handler serves all tracked lists; null means no handler is subscribed to ActorRemoved.
    /// </summary>
    private Action<Actor> trackedActorPurge;
    private readonly List<List<Actor>> trackedActorLists = [];

    public List<short> currentObjective = [];
    public List<ushort> currentStage = [];

    public List<short> completedObjective = [];
    public List<ushort> completedStage = [];

    public uint infogroup = uint.MaxValue;
    public List<uint> dialogToPlay = [];


    protected QuestBase()
    {}

    /// <summary>
    /// Reads the quest record and keeps the instance id drawn for this start. Quests set
    /// QuestIndex before calling it.
    /// </summary>
    public virtual void Init(StoryManagerEventData eventData)
    {
        // A zero QuestInstanceId counts as absent, so instanceid keeps its current value.
        if (eventData != null && eventData.QuestInstanceId != 0)
            instanceid = eventData.QuestInstanceId;

        getQuest = WorldState.DataService.Get<QUST>(QuestFormID);
        // When no record is found, getFlags keeps its previous value.
        if (getQuest != null)
            getFlags = (QuestFlags)(int)getQuest.General.Flags64;
    }

    public TimerManager TimerService { get => WorldState.TimerService; }
    public QuestManager QuestService { get => WorldState.QuestManager; }
    public PoolManager PoolService { get => WorldState.PoolService; }
    public NetworkQueueManager QueueService { get => WorldState.QueueService; }


    public virtual void ActorJoinQuest(AccountSession session)
    {
        // The Contains check keeps each quest index at most once in the actor's list, even if the
        // actor joins repeatedly.
        if (!session.ActiveActor.inProgressQuestIndexes.Contains((uint)this.QuestIndex))
        {
            session.ActiveActor.inProgressQuestIndexes.Add((uint)this.QuestIndex);
        }

        // TryAdd is keyed by form ID, so if another quest with this form ID is already registered,
        // it stays and this one is not added.
        WorldState.QuestManager.ActivePrivateQuests.TryAdd(QuestFormID, this);
    }

    public virtual void ActorExitQuest(AccountSession session)
    {

    }

    public virtual void QuestObjectives(QuestObjects objects, Actor actor = null)
    {

    }

    public virtual void QuestStages(QuestObjects objects, Actor actor = null)
    {

    }

    public virtual void OnDialogueSetStage(Actor player, int stage) { }

    public virtual void SpawnQuestObjects()
    {

    }

    public virtual void PrepareInstancedQuest(AccountSession session)
    {

    }

    public virtual void CustomButtonPressEventHandler(ActiveUIEvents activeUIEvents, RequestButtonPressOnServer msg)
    {

    }

    public virtual FormIndexLists.Quests GetQuestIndex()
    {
        return QuestIndex;
    }

    public virtual uint GetQuestFormID()
    {
        return QuestFormID;
    }


    public virtual void UpdateItemQuantities(uint itemID, uint quantity)
    {

    }

    public void UpdateQuestTargetList(List<LargeDataQuestTargetUpdate.Target> targets, List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets, AccountSession questOwner)
    {
        List<LargeDataQuestTargetUpdate.TargetList> newQuestTargets = [];

        foreach (var remove in removedTargets)
        {
            // Matching uses both the instance ID and the quest key, so entries that share only one
            // of them survive.
            questTargets.RemoveAll(x => x.TargetInstanceID == remove.TargetInstanceID && x._QuestKey == remove._QuestKey);
        }
        foreach (var target in targets)
        {
            // Replaces any entry with the same pair before appending. Example: with A and B
            // stored, passing B' yields A then B'.
            questTargets.RemoveAll(x => x.TargetInstanceID == target.TargetInstanceID && x._QuestKey == target._QuestKey);
            questTargets.Add(target);
        }
        // The single TargetList holds the whole accumulated list. Example: with A and B stored,
        // removing A and adding B' sends B' together with the removal of A.
        newQuestTargets.Add(new LargeDataQuestTargetUpdate.TargetList()
        {
            Targets = this.questTargets
        });
        // Only questOwner's queue receives the transfer.
        WorldState.QueueService.Queue(questOwner, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
        {
            item.TransferType = LargeDataTransferTypes.QuestTargetUpdate;
            item.DataStream = new LargeDataQuestTargetUpdate
            {
                TargetLists = newQuestTargets,
                RemovedTargets = removedTargets
            };
        }), null);
    }

    /// <summary>
    /// Null lists and lists already registered are skipped, so each list is tracked once.
    /// </summary>
    protected void TrackActorList(params List<Actor>[] lists)
    {
        if (lists == null)
        {
            return;
        }

        foreach (List<Actor> list in lists)
        {
            if (list != null && !trackedActorLists.Contains(list))
            {
                trackedActorLists.Add(list);
            }
        }

        // The handler is subscribed at most once, and not at all while no list is tracked.
        if (trackedActorPurge != null || trackedActorLists.Count == 0)
        {
            return;
        }

        trackedActorPurge = (removed) =>
        {
            uint entityId = removed.EntityId;
            foreach (List<Actor> list in trackedActorLists)
            {
                // Null entries are pruned along with every actor whose entity ID matches the
                // removed one.
                list.RemoveAll(actor => actor == null || actor.EntityId == entityId);
            }
        };

        WorldState.ActorManager.ActorRemoved += trackedActorPurge;
    }

    public virtual void Dispose()
    {
        // Nothing to undo when no handler was ever subscribed.
        if (trackedActorPurge == null)
        {
            return;
        }

        WorldState.ActorManager.ActorRemoved -= trackedActorPurge;
        trackedActorPurge = null;
        // Only the registry is cleared; the lists keep their contents. A later TrackActorList call
        // subscribes a new handler.
        trackedActorLists.Clear();
    }

    public virtual void Tick(float deltaTime) { }
    public virtual void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        // A null object is ignored; otherwise the entity ID and quest form ID are logged in hex at
        // debug level.
        if (tesObject == null) return;
        Logging.Write(LogLevel.Debug, "Activated object {0} on quest {1}", new object[] { tesObject.EntityId.ToHex(), this.QuestFormID.ToHex() });
    }
}
