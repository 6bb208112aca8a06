/*
 * Keeps the live quick-play events in a thread-safe map keyed by an ID derived from the quest
 * instance. QuickPlayEvent builds each event's object and seeds its activity-space, context and
 * team components before it registers the event. The indexers, GetInstanceID and RemoveEvents find
 * events either by that key or by scanning for a Quests value. GetQPComponents flattens the
 * components of every registered event for one peer, and Dispose empties the map.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.PublicEvents;

namespace Server76.Logic.World.Managers;

public class QuickPlayManager {
    private readonly ConcurrentDictionary<uint, QuickPlayEvent> currentQPEvents;
    private double lastNotification;

    public QuickPlayManager() {
        currentQPEvents = new ConcurrentDictionary<uint, QuickPlayEvent>();
    }

    public void QuickPlayEvent(uint questID,
        Quests quest, uint rootObjectId, uint questInstance, float activityRadius, bool respawnDisabled,
        bool openTeamEvent) {
        // The key is 0xFE600000 plus the instance, so instance 5 gives 0xFE600005. The same value
        // becomes the event's base ID, and the uint indexer expects it.
        var baseID = 0xFE600000u;
        baseID += questInstance;
        var newEvent = new QuickPlayEvent(baseID, questInstance, quest, questID);

        newEvent.QuickPlayObject.UpdateComponent<QuickPlayActivitySpaceComponent>(
            x => {
                x.RootObjectId = rootObjectId;
            }, false, false);

        newEvent.QuickPlayObject.UpdateComponent<QuickPlayContext>(x => {
            x.ActivityRadius = activityRadius;
            x.BaseQuestId = questID;
            x.BoundsRootTESObjectId = uint.MaxValue;
            x.OpenTeamEvent = openTeamEvent;
            x.OwningQuestId = questInstance;
            x.playerScoreKeywords = new List<uint>();
            x.RespawnDisabled = respawnDisabled;
            x.RootTESObjectId = rootObjectId;
            x.teamScoreKeywords = new List<uint>();
            x.WaitingForMorePlayers = 0;
        }, false, false);

        newEvent.QuickPlayObject.UpdateComponent<QuickPlayTeamComponent>(
            x => {
                // Every new event starts with exactly one non-neutral team tied to the quest
                // instance, with no players and empty score lists.
                x.Teams = new List<QuickPlayTeamComponent.TeamData> {
                    new() {
                        QuestInstanceID = questInstance,
                        IsNeutralTeam = false,
                        Players = new List<uint>()
                    }
                };
                x.TeamScores = new List<uint>();
                x.PlayerScores = new List<uint>();
            }, false, false);
        // TryAdd leaves an existing event in place when the key is already taken, so a second call
        // for the same instance discards the newly built event.
        currentQPEvents.TryAdd(baseID, newEvent);
    }

    public void Tick(float delta) {
        lastNotification += delta;
    }

    public uint GetInstanceID(Quests quest) {
        // Scans every event and returns 0 when none matches. If more than one event shares the
        // quest, the one returned depends on dictionary enumeration order.
        var evt = currentQPEvents.Where(item => item.Value.Quest == quest).Select(item => item.Value)
            .FirstOrDefault();
        if (evt != null) return evt.QuestInstanceId;
        return 0;
    }

    public QuickPlayEvent this[Quests quest] {
        get {
            var evt = currentQPEvents.Where(item => item.Value.Quest == quest).Select(item => item.Value)
                .FirstOrDefault();
            if (evt != null) return evt;

            return null;
        }
    }

    /// <summary>
    /// Looks up by the stored key (the 0xFE600000-based ID), not by quest instance, and returns
    /// null when the key is absent.
    /// </summary>
    public QuickPlayEvent this[uint quest] {
        get {
            if (currentQPEvents.ContainsKey(quest)) {
                return currentQPEvents[quest];
            }

            return null;
        }
    }

    public bool IsQuickPlayWorld(WorldTypes worldType) {
        return worldType is WorldTypes.Vault or WorldTypes.QuickPlay;
    }

    public List<QuickPlayEvent> RemoveEvents(Quests quest) {
        var removedEvents = new List<QuickPlayEvent>();
        // Matches are copied to a list first. Only the events this call actually removed are
        // returned, so an entry removed elsewhere in between is left out.
        foreach (var item in currentQPEvents.Where(item => item.Value.Quest == quest).ToList()) {
            if (currentQPEvents.TryRemove(item.Key, out var removed)) {
                removedEvents.Add(removed);
            }
        }

        return removedEvents;
    }

    public void Dispose() {
        currentQPEvents.Clear();
    }

    public IEnumerable<SnapshotEntry> GetQPComponents(NetworkHandling.AccountSession peer) {
        // Lazy: the components are fetched from each event only as the caller enumerates.
        return currentQPEvents.SelectMany(item => item.Value.QuickPlayObject.GetComponents(peer));
    }
}
