/*
 * Tracks one running public event quest: its quest identity, current and completed stages,
 * per-objective timers, and the players taking part. The constructor builds a quest-pool TesObject
 * with uint.MaxValue as its second identifier, flags it as a quest item and starts its virtual
 * machine. Players sit in a concurrent dictionary keyed by entity ID, which Join and Leave update
 * and ActivePlayers reads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers.PublicEvents;

public class EventQuest
{
    public uint EntityID { get; private set; }
    public FormIndexLists.Quests Quest { get; set; }
    public uint QuestFormID { get; private set; }
    public uint QuestInstanceId { get; private set; }
    public ushort CurrentStage { get; set; }

    public TesObject EventQuestObject { get; private set; }
    public List<ushort> StagesCompleted { get; set; } = [];

    public List<EventTimer> ObjectiveTimers { get; set; } = [];

    public class EventTimer
    {
        public ushort Objective { get; set; }
        public uint TimePermitted { get; set; }
    }
    
    private readonly ConcurrentDictionary<uint, Actor> playersInEvent = [];
    public EventQuest(uint entityId, uint instanceID, FormIndexLists.Quests quest, uint questFormID)
    {
        EntityID = entityId;
        Quest = quest;
        QuestFormID = questFormID;
        QuestInstanceId = instanceID;
        // A new event starts at stage 0 with no completed stages and no objective timers.
        CurrentStage = 0;
        EventQuestObject = new TesObject(entityId, uint.MaxValue, PoolTypes.QUEST, [ComponentType.EventQuestSnapshotComponent, ComponentType.NetworkQuestSnapshotComponent]);
        EventQuestObject.IsQuestItem = true;
        EventQuestObject.InitVirtualMachine();
    }

    public void Join(Actor actor)
    {
        // A second Join for an entity ID already present keeps the original Actor rather than
        // replacing it.
        if (!playersInEvent.ContainsKey(actor.EntityId)) playersInEvent.TryAdd(actor.EntityId, actor);
    }

    public void Leave(Actor actor) { Leave(actor.EntityId); }

    public void Leave(uint entityId) { playersInEvent.TryRemove(entityId, out _); }

    /// <summary>
    /// Returns a filtered copy that skips null actors, actors with no session, disconnected
    /// sessions and deleted actors. Skipped entries stay in the dictionary until Leave removes
    /// them.
    /// </summary>
    public List<Actor> ActivePlayers() => playersInEvent.Values.Where(item => item?.Session != null && !item.Session.IsDisconnected && !item.Deleted).ToList();
}
