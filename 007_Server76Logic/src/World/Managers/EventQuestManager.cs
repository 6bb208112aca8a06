/*
 * Tracks running public event quests, each keyed by an entity id built from a pooled quest
 * instance id. PublicEvent creates an EventQuest, fills its snapshot components, registers a root
 * marker with QuestManager and adds the quest to daily content. CheckPublicEventMarkers then uses
 * those markers to enroll nearby players, who join the event after a five-second timer. Tick
 * republishes stage and player-count data once 30 seconds of delta have accumulated.
 * EndPublicEvent removes a quest's events, its quick-play copies and its root marker.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.PublicEvents;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers;

public class EventQuestManager
{
    /// <summary>
    /// Keyed by entity id, which is a fixed base plus the pooled instance id; several entries may
    /// share one quest index.
    /// </summary>
    public ConcurrentDictionary<uint, EventQuest> currentPublicEvents;

    private readonly PoolManager poolService;

    private readonly WorldStateService world;

    private readonly QuestManager questService;

    /// <summary>
    /// Seconds of Tick delta summed since the last refresh; reset to zero on each refresh.
    /// </summary>
    private double lastNotification;

    public EventQuestManager(PoolManager poolService, WorldStateService world, QuestManager questService)
    {
        this.poolService = poolService;
        this.world = world;
        this.questService = questService;
        currentPublicEvents = new ConcurrentDictionary<uint, EventQuest>();
        // Leave is called on every event with the removed entity id, not only on events that
        // entity joined.
        world.ActorManager.PeerRemoved += delegate (AccountSession session, uint entityId)
        {
            foreach (var quest in currentPublicEvents.Values) quest.Leave(entityId);
        };
    }

    /// <summary>
    /// Late join: each running event is invoked for the new actor at the event's current stage, so
    /// the player sees events already in progress; nothing happens for a null session or actor.
    /// </summary>
    public void FindActiveEventsForNewPlayer(AccountSession session)
    {
        if (session != null && session.ActiveActor != null)
            foreach (var quest in currentPublicEvents.Values)
                world.QuestManager.InvokeQuest(session.ActiveActor, quest.QuestInstanceId, quest.Quest, quest.CurrentStage, 0, 0, 6u, 0u,
                    uint.MaxValue);
    }

    /// <summary>
    /// A player is enrolled only when all of these hold: the marker's root object is loaded, the
    /// actor has no instance for the quest index, the player is within the marker's enter radius,
    /// and the event appears in ActiveEventQuests under the same quest index.
    /// </summary>
    public void CheckPublicEventMarkers(AccountSession session)
    {
        if (session?.ActiveActor == null) return;
        if (!questService.PublicEventQuestsRootMarkers.IsEmpty)
            foreach (var marker in questService.PublicEventQuestsRootMarkers)
            {
                var obj = world.ObjectManager[marker.Value.rootMarkerID];
                if (obj != null)
                    if (session.ActiveActor.GetQuestInstance(marker.Value.QuestIndex) == null)
                    {
                        var position = obj.Position;
                        // The check uses the root object's position and location together with the
                        // enter radius stored by PublicEvent.
                        if (questService.InEventRadius(session, position, obj.LocationId, marker.Value.rootMarkerEnterRadius))
                            if (questService.ActiveEventQuests.TryGetValue(marker.Key, out var getEvent))
                            {
                                session.ActiveActor.UpdateComponent<PlayerPrivateQuestComponent>(item =>
                                {
                                    item.SetQuest(QuestManager.FreeQuestSlot(session.ActiveActor, marker.Value.QuestIndex,
                                        marker.Value.QuestInstance), marker.Value.QuestIndex, marker.Value.QuestInstance, true, true);
                                });
                                session.ActiveActor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
                                {
                                    item.IsInClosestQPBounds = true;
                                    item.IsQPOutOfBounds = false;
                                    // The closest-event data expires 15000 ms after now; for
                                    // example, a timestamp of 100000 gives 115000.
                                    item.ClosestQPServerTimeMS = world.Timestamp + 15000;
                                    item.ClosestQPRootID = marker.Value.rootMarkerID;
                                    item.ClosestQPRootQuestID = marker.Value.QuestFormID;
                                    item.ClosestQPRootQuestInstanceID = marker.Value.QuestInstance;
                                    item.ClosestQPRootActivityRadius = marker.Value.rootMarkerEnterRadius;
                                    item.ServerTimeMS = world.Timestamp;
                                });
                                // TryAdd leaves any existing entry for this quest index untouched.
                                // The new entry links the player to the event object, starts at
                                // stage 0 with no objectives and has no Quest set.
                                session.ActiveActor.QuestInstances.TryAdd(marker.Value.QuestIndex,
                                    new QuestInstance
                                    {
                                        PrivateQuestIndex = (uint)QuestManager.FreeQuestSlot(session.ActiveActor, marker.Value.QuestIndex, marker.Value.QuestInstance),
                                        QuestFormID = marker.Value.QuestFormID,
                                        Player = session.ActiveActor.EntityId,
                                        QuestIndex = marker.Value.QuestIndex,
                                        CurrentStage = 0,
                                        Objectives = [],
                                        QuestSequence = marker.Value.QuestInstance,
                                        EventQuest = getEvent,
                                        Quest = null
                                    });
                                // The join is deferred by 5 seconds. When it fires, it skips if
                                // the session has lost its actor or the actor is already in the
                                // event's players. Because of that check, several timers scheduled
                                // for one player still join them only once.
                                world.TimerService.CreateTimer(5.0, delegate
                                {
                                    if (session?.ActiveActor == null || getEvent.players.Contains(session.ActiveActor.EntityId)) return;
                                    getEvent.ActorJoinQuest(session);
                                    Logging.Write(LogLevel.Verbose, "Player {0} has joined Event Quest {1}", session.ActiveActor.EntityId.ToHex(),
                                        marker.Value.QuestFormID.ToHex());
                                });
                            }
                    }
            }
    }

    /// <summary>
    /// Builds and registers one public event. The caller supplies stage state, widgets and the
    /// enter radius. The event is stored, its root marker is registered and the quest is added to
    /// daily content; a quick-play copy is also started when requested.
    /// </summary>
    public void PublicEvent(uint questID, FormIndexLists.Quests quest, uint rootObjectId, bool waitingforRootEntity, ushort currentStage,
        List<ushort> stagesDone, bool lateJoinDisabled, bool instancedCopy, List<NetworkQuestComponent.Widget> widgets, uint QPeventRadius,
        bool isQuickPlay = false)
    {
        // For example, pooled instance id 3 gives entity id 4269801475.
        const uint entityId_base = 4269801472u;
        var instanceID = poolService.GetFreeID(PoolTypes.QUEST);
        var entityId = entityId_base + instanceID;
        // The event starts at the stage and stages done it is given; Tick refreshes the component
        // from these.
        var @event = new EventQuest(entityId, instanceID, quest, questID) { CurrentStage = currentStage, StagesCompleted = [.. stagesDone] };
        var obj = world.ObjectManager[rootObjectId];
        // The root object is tagged with the quest index only when it is currently loaded.
        if (obj != null) obj.QuestIndex = quest;
        Logging.Write(LogLevel.Verbose, "Public Event - Quest {0} ({1}), Root {2}, Instance {3} ({4})", questID.ToString(), quest,
            rootObjectId.ToString(), instanceID.ToString(), entityId.ToString());
        // StagesDoneCount and WidgetCount come from the list counts at creation. NumActivePlayers
        // starts at 0 until Tick refreshes it.
        @event.EventQuestObject.UpdateComponent<EventQuestSnapshotComponent>(item =>
        {
            item.QuestComponent = new NetworkQuestComponent
            {
                RootTESObjectId = rootObjectId,
                ShouldWaitingForRootEntityOnNetwork = waitingforRootEntity,
                CurrentStage = currentStage,
                StagesDone = stagesDone,
                StagesDoneCount = (ushort)stagesDone.Count,
                LateJoinDisabled = lateJoinDisabled,
                InstancedCopy = instancedCopy,
                NumActivePlayers = 0u,
                WidgetCount = (uint)widgets.Count,
                serverTimeMS = world.Timestamp,
                Widgets = widgets
            };
        });
        @event.EventQuestObject.UpdateComponent<NetworkQuestSnapshotComponent>(item =>
        {
            item.QuestInstanceId = instanceID;
            item.QuestId = questID;
            item.NetworkQuestType = 0;
        });
        currentPublicEvents.TryAdd(entityId, @event);
        // The marker is keyed by quest index, so if a marker for this quest already exists, TryAdd
        // keeps the earlier one. The exit radius is fixed at 15000.
        questService.PublicEventQuestsRootMarkers.TryAdd(quest, new EventRootMarkerData
        {
            QuestFormID = questID,
            QuestIndex = quest,
            rootMarkerID = rootObjectId,
            rootMarkerEnterRadius = QPeventRadius,
            rootMarkerExitRadius = 15000u,
            QuestInstance = instanceID
        });
        questService.AddDailyContentQuest(quest, true);

        // A quick-play copy is created only when the caller asks for it and the world type is a
        // quick-play world.
        if (isQuickPlay && world.QuickPlayManager.IsQuickPlayWorld(world.WorldType))
            world.QuickPlayManager.QuickPlayEvent(questID, quest, rootObjectId, instanceID, QPeventRadius, false, false);
    }

    /// <summary>
    /// With 0.5-second ticks, a refresh happens every 60 calls. Only serverTimeMS, StagesDone,
    /// CurrentStage and NumActivePlayers take new values; the other assignments write existing
    /// fields back unchanged.
    /// </summary>
    public void Tick(float delta)
    {
        lastNotification += delta;
        const double timeout = 30.0;
        // Any excess over the timeout is discarded on reset: 29.9 + 0.5 = 30.4 refreshes and then
        // restarts at 0.
        if (lastNotification < timeout) return;
        lastNotification = 0;
        foreach (var publicevent in currentPublicEvents)
            publicevent.Value.EventQuestObject.UpdateComponent<EventQuestSnapshotComponent>(item =>
            {
                item.QuestComponent.RootTESObjectId = item.QuestComponent.RootTESObjectId;
                item.QuestComponent.ShouldWaitingForRootEntityOnNetwork = item.QuestComponent.ShouldWaitingForRootEntityOnNetwork;
                item.QuestComponent.serverTimeMS = world.Timestamp;
                item.QuestComponent.StagesDone = publicevent.Value.StagesCompleted;
                item.QuestComponent.LateJoinDisabled = item.QuestComponent.LateJoinDisabled;
                item.QuestComponent.CurrentStage = publicevent.Value.CurrentStage;
                item.QuestComponent.InstancedCopy = item.QuestComponent.InstancedCopy;
                item.QuestComponent.NumActivePlayers = (uint)publicevent.Value.ActivePlayers().Count;
                item.QuestComponent.Widgets = item.QuestComponent.Widgets;
            });
    }

    /// <summary>
    /// Returns the instance id of the first event for the quest index, or 0 if there is none. If
    /// several events share that index, enumeration order decides which one is returned.
    /// </summary>
    public uint GetInstanceID(FormIndexLists.Quests quest)
    {
        var publicevent = currentPublicEvents.Where(item => item.Value.Quest == quest).Select(item => item.Value).FirstOrDefault();
        if (publicevent != null) return publicevent.QuestInstanceId;
        return 0;
    }

    /// <summary>
    /// Returns the instance ids of the events actually removed here. An entry already removed by
    /// another thread fails TryRemove and is not listed.
    /// </summary>
    public List<uint> EndPublicEvent(FormIndexLists.Quests quest)
    {
        List<uint> result = new List<uint>();
        // The matches are copied with ToList before removal, so the dictionary is not changed
        // while the filter is still being enumerated.
        foreach (var @event in currentPublicEvents.Where(item => item.Value.Quest == quest).ToList())
            if (currentPublicEvents.TryRemove(@event.Key, out var publicevent))
            {
                publicevent.EventQuestObject?.Dispose();
                world.DeleteEntityFromPeerBase(publicevent.EntityID);
                result.Add(publicevent.QuestInstanceId);
            }

        // Quick-play copies of the quest are disposed and deleted as well, but their ids are not
        // added to the result.
        foreach (var @event in world.QuickPlayManager.RemoveEvents(quest))
        {
            @event.QuickPlayObject?.Dispose();
            world.DeleteEntityFromPeerBase(@event.EntityID);
        }
        // Removing the root marker stops CheckPublicEventMarkers from enrolling more players for
        // this quest.
        questService.PublicEventQuestsRootMarkers.TryRemove(quest, out _);
        return result;
    }

    /// <summary>
    /// Uses the same first-match lookup as GetInstanceID, returning the event itself or null.
    /// </summary>
    public EventQuest this[FormIndexLists.Quests quest]
    {
        get
        {
            var publicevent = currentPublicEvents.Where(item => item.Value.Quest == quest).Select(item => item.Value).FirstOrDefault();
            if (publicevent != null) return publicevent;
            return null;
        }
    }

    /// <summary>
    /// Looks up by entity id key; returns null when the key is absent.
    /// </summary>
    public EventQuest this[uint quest] => currentPublicEvents.ContainsKey(quest) ? currentPublicEvents[quest] : null;

    /// <summary>
    /// Only empties the dictionary; the event objects are not disposed and root markers stay
    /// registered.
    /// </summary>
    public void Dispose()
    {
        currentPublicEvents.Clear();
    }

    /// <summary>
    /// Lazily concatenates each event's components for the given peer; the query is evaluated when
    /// the caller enumerates it, against the dictionary's contents at that point.
    /// </summary>
    public IEnumerable<SnapshotEntry> GetQuestComponents(AccountSession peer)
    {
        return currentPublicEvents.SelectMany(item => item.Value.EventQuestObject.GetComponents(peer));
    }
}
