/*
 * Keeps the inventories of active containers and turns their changes into network messages for
 * each peer. Each Tick locks the container map and collects each container's pending deltas.
 * Containers whose holder is not an NPC send their deltas to every peer once their full sync has
 * gone out. NPC stashes go only to peers in range: a peer gets a full sync when the stash enters
 * range, and the stash is dropped after a grace period out of range. Deltas collect in per-peer
 * queues and full syncs in per-peer lists, and GetInventorySnapshot drains both, merging deltas
 * per entity and splitting them into messages of maxPerPacket entities. Items sent to clients are
 * cloned and silenced first, and a full sync of an NPC in power armor also schedules timed
 * re-sends of its worn-suit items.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace Server76.Logic.World.Classes;

public partial class InventorySystem
{
    // Out-of-range grace before an NPC stash is dropped from _relevantNpcs.
    private const ulong RelevanceGraceMs = 3000;

    private readonly WorldStateService _worldState;
    private readonly NetworkQueueManager _queueService;

    // How many inventory-update entities one StartLargeDataTransferMsg carries.
    private const int maxPerPacket = 5;

    // Why an item's recipes were taught — keys InventorySystem.recipesTaughtByItem.
    public const byte LearnMethodPickedUp = 0;
    public const byte LearnMethodIngested = 2;

    // Recipes taught per item, keyed by (learnMethod, itemFormId) -> entity-ids.
    private Dictionary<(byte learnMethod, uint itemFormId), List<uint>> recipesTaughtByItem;

    private const uint PowerArmorChassisItem = 0x001410CB;
    private const uint PowerArmorFrameItem = 0x0003E577;
    private const float PowerArmorDeployDistance = 150f;

    private const uint CapsCurrency = 0x0000000F;
    private const uint LegendaryTokens = 0x003F7410;

    private const uint ArmorTypePowerKeyword = 0x0004D8A1;

    // Vendor roll bookkeeping: a ServerID that no loaded item record carries, the transient
    // roll container's id, and the attempt cap for re-rolling duplicate legendaries.
    private const uint InvalidEntity = 0xFFFFFFFF;
    private const uint VendorRollContainer = 0xFFFFFF00;
    private const int LegendaryRollAttempts = 8;

    private const double VendorOpenFallbackSeconds = 2.0;

    /// <summary>
    /// Keyed by holder entity id. The map also serves as the lock object that guards the plain
    /// per-peer dictionaries below, which are not thread-safe on their own.
    /// </summary>
    private ConcurrentDictionary<uint, ContainerInventoryState> _activeContainers { get; set; }

    // Containers whose default inventory has already been seeded.
    private readonly ConcurrentDictionary<uint, byte> _populatedContainers = new();

    // Keyed by (holderFormId, templateFormId).
    private readonly ConcurrentDictionary<(uint ContainerId, uint ObserverId), ContainerInventoryState> privateContainerOverlays = new();

    /// <summary>
    /// Pending inventory deltas per peer, keyed by the peer's active actor entity id. QueueUpdates
    /// appends to them and GetInventorySnapshot removes and drains them.
    /// </summary>
    private Dictionary<uint, List<LargeDataInventoryUpdate.InventoryUpdateEntity>> _peerQueues = new();

    // Per-peer full-sync payloads, captured at the relevance tick and drained by GetInventorySnapshot.
    private Dictionary<uint, List<StartLargeDataTransferMsg>> _peerFullSyncs = new();

    // Per-peer set of NPC entity-IDs whose stash is currently delivered to that peer.
    private Dictionary<uint, HashSet<uint>> _relevantNpcs = new();

    // Per-peer, per-NPC timestamp of the first tick past the relevance distance. A drop waits
    // RelevanceGraceMs; coming back in range before that cancels it.
    private readonly Dictionary<uint, Dictionary<uint, ulong>> _npcOutOfRangeSince = new();

    private readonly ConcurrentDictionary<uint, CurveTable> _lootCurves = new();

    private readonly ConcurrentDictionary<uint, Actor> pendingInventorySaves = new();

    private readonly ConcurrentDictionary<uint, VendorMenu> vendorMenus = new();

    public InventorySystem(WorldStateService worldState, NetworkQueueManager queueService)
    {
        _worldState = worldState;
        _queueService = queueService;
        _activeContainers = new ConcurrentDictionary<uint, ContainerInventoryState>();
    }

    // ------------------------------------------------------------------
    // Ticks, Queues and Sending Data
    //

    public void Tick()
    {

        // Taking this lock serializes Tick with FlushTo, GetInventorySnapshot and
        // ReassertWornSuit, which read and write the same per-peer dictionaries.
        lock (_activeContainers)
        {
            // With no peers, nothing is routed and no container's GetInventorySync is called this
            // tick.
            if (_worldState.ActorManager.PeerCount == 0) { return; }

            IReadOnlyList<AccountSession> peers = _worldState.ActorManager.GetPeers();
            // Pruning first clears relevance and full-sync state left behind by peers that have
            // gone, before any new state is added.
            PruneDisconnectedPeers(peers);

            // The timestamp is read once, so every grace-period comparison in this pass uses the
            // same clock value.
            ulong Timestamp = _worldState.Timestamp;

            // Snapshot each peer's scoped observer once, so every distance check this tick
            // reads the same positions.
            Dictionary<uint, Actor> scoped = new Dictionary<uint, Actor>(peers.Count);
            foreach (AccountSession session in peers)
            {
                if (session.ActiveActor != null)
                    scoped[session.ActiveActor.EntityId] =
                        _worldState.SenderService?.ScopeObserver(session) ?? session.ActiveActor;
            }

            foreach (KeyValuePair<uint, ContainerInventoryState> kvp in _activeContainers)
            {
                ContainerInventoryState containerReference = kvp.Value;
                // A single updates list is fetched per container and handed to every peer.
                // QueueUpdates therefore copies it instead of storing it directly.
                List<LargeDataInventoryUpdate.InventoryUpdateEntity> updates = containerReference.GetInventorySync();

                // If the holder is not found, holder stays null, holderIsNpc is false, and the
                // container takes the broadcast path.
                _worldState.ActorManager.TryGetActor(containerReference.EntityId, out Actor holder);
                // Distance fan-out only applies to NPC stashes; any other holder broadcasts its
                // deltas to every peer once its full sync has gone out.
                bool holderIsNpc = holder != null && holder.IsAI && !holder.IsQuestItem;

                if (!holderIsNpc)
                {
                    // Deltas produced before the holder's first full sync are not forwarded.
                    if (containerReference.HasSentFullSync && updates.Count > 0)
                    {
                        foreach (AccountSession peer in peers)
                        {
                            if (peer.ActiveActor != null)
                                QueueUpdates(peer.ActiveActor.EntityId, updates);
                        }
                    }
                    continue;
                }

                // Route stash deltas only to peers that already have this NPC's full sync delivered.
                foreach (AccountSession peer in peers)
                {
                    Actor viewAnchor = peer.ActiveActor;
                    if (viewAnchor != null)
                    {
                        // If the peer had no entry in the scoped snapshot, its active actor is
                        // used as the viewer.
                        scoped.TryGetValue(viewAnchor.EntityId, out Actor viewer);
                        viewer ??= viewAnchor;

                        uint peerId = viewAnchor.EntityId;
                        // The relevance set is created on first use, so a new peer starts with no
                        // stashes delivered.
                        HashSet<uint> relevant = RelevantSetFor(peerId);
                        // Once relevant, a stash keeps a wider out radius so it isn't dropped and
                        // re-added at the edge of the relevance distance.
                        float vendorDistance = relevant.Contains(containerReference.EntityId)
                            ? _worldState.SenderService.MAX_DISTANCE * 1.5f
                            : _worldState.SenderService.MAX_DISTANCE;
                        // A stash is only in range when the viewer and holder share a LocationId.
                        // Example: if MAX_DISTANCE were 100, an already-relevant stash is tested
                        // against 150 and a new one against 100.
                        bool inRange = viewer.LocationId == holder.LocationId &&
                                       Vector3.DistanceSquared(viewer.Position, holder.Position) < vendorDistance;
                        Dictionary<uint, ulong> outOfRangeSince = OutOfRangeSinceFor(peerId);

                        if (!inRange)
                        {
                            // The first tick past the distance records the timestamp. Later ticks
                            // keep that original value, so the grace is measured from the first
                            // miss.
                            if (!outOfRangeSince.TryGetValue(containerReference.EntityId, out ulong since))
                            {
                                outOfRangeSince[containerReference.EntityId] = since = Timestamp;
                            }
                            // With RelevanceGraceMs at 3000: if since is 10000, then at 12999 the
                            // difference is 2999 and deltas still flow, and at 13000 the stash is
                            // dropped.
                            if (Timestamp - since < RelevanceGraceMs)
                            {
                                // Within the out-of-range grace the client copy stays delivered,
                                // so keep forwarding deltas.
                                if (relevant.Contains(containerReference.EntityId) && updates.Count > 0)
                                {
                                    QueueUpdates(peerId, updates);
                                }
                                continue;
                            }
                            // Past the grace: drop from relevant. The next transition into range
                            // queues a fresh full sync.
                            relevant.Remove(containerReference.EntityId);
                            outOfRangeSince.Remove(containerReference.EntityId);
                            continue;
                        }

                        // Coming back into range clears any pending drop, so a later miss starts a
                        // fresh grace period.
                        outOfRangeSince.Remove(containerReference.EntityId);

                        // HashSet.Add returns true only when the stash was not already relevant.
                        // That transition is the only case that queues a full sync instead of
                        // deltas.
                        bool isRelevant = relevant.Add(containerReference.EntityId);
                        if (isRelevant)
                        {
                            QueueFullSync(peerId, holder);
                        }
                        else if (updates.Count > 0)
                        {
                            QueueUpdates(peerId, updates);
                        }

                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends deltas to the peer's pending list. On the first call it stores a copy of the list,
    /// because in Tick the same list object is passed for every peer, and later appends would
    /// otherwise leak into other peers' queues.
    /// </summary>
    private void QueueUpdates(uint peerId, List<LargeDataInventoryUpdate.InventoryUpdateEntity> updates)
    {
        if (_peerQueues.TryGetValue(peerId, out List<LargeDataInventoryUpdate.InventoryUpdateEntity> pending))
            pending.AddRange(updates);
        else
            _peerQueues[peerId] = updates.ToList();
    }

    // Set when the relevance tick decides that (peerId, actor) crossed from out-of-range to
    // in-range. Drained by GetInventorySnapshot.
    private void QueueFullSync(uint peerId, Actor actor)
    {
        Logging.Write(LogLevel.Trace, "[InvDiag] FullSync npc {0} to peer {1}", Server76.Common.TypeHelpers.ToHex(actor.EntityId), peerId);
        // When GetSync does not produce a StartLargeDataTransferMsg, nothing is queued for this
        // peer and no worn-suit re-send is scheduled.
        if (GetSync(actor, false, false) is not StartLargeDataTransferMsg fullSync)
        {
            return;
        }

        // Several full syncs can build up for one peer between drains. They are returned in the
        // order they were queued.
        if (_peerFullSyncs.TryGetValue(peerId, out List<StartLargeDataTransferMsg> existing))
            existing.Add(fullSync);
        else
            _peerFullSyncs[peerId] = [fullSync];

        // Re-assert the worn-suit silence for this peer at the WornSuitReassertSeconds delays.
        if (actor.IsInPowerArmor())
        {
            ScheduleWornSuitReassert(actor.EntityId, peerId);
        }
    }

    // Re-sends the silenced worn-suit items at each WornSuitReassertSeconds delay.
    public void ScheduleWornSuitReassert(uint actorId, uint? peerId = null)
    {
        // Creates one timer per configured delay. Each timer calls ReassertWornSuit independently,
        // so every delay produces its own re-send.
        foreach (double delay in WornSuitReassertSeconds)
        {
            _worldState.TimerService.CreateTimer(delay, _ => ReassertWornSuit(actorId, peerId), false, true, false, 0);
        }
    }

    private void ReassertWornSuit(uint actorId, uint? peerId)
    {
        // All conditions are checked again when the timer fires. If the actor is gone, no longer
        // AI, out of power armor, or has no active container, the re-send is skipped.
        if (!_worldState.ActorManager.TryGetActor(actorId, out Actor actor) || !actor.IsAI ||
            !actor.IsInPowerArmor() ||
            !_activeContainers.TryGetValue(actorId, out ContainerInventoryState container))
        {
            return;
        }

        PowerArmorManager powerArmor = _worldState.PowerArmor;
        // Only worn-suit items are kept. Each is cloned before silencing, so the stored item is
        // not changed, and is wrapped as a Change operation.
        List<LargeDataInventoryUpdate.Operations> silenced = container.GetAllItems()
            .Where(item => powerArmor?.IsWornSuitItem(item) == true)
            .Select(item =>
            {
                InventoryItemNetworkData clone = item.Clone();
                SilenceSnapshotItem(clone);
                return new LargeDataInventoryUpdate.Operations
                {
                    OperationType = LargeDataInventoryUpdate.OperationTypes.Change,
                    OperationData = new LargeDataInventoryUpdate.OpTypeItemData
                    {
                        inventoryItem = clone
                    }
                };
            })
            .ToList();
        if (silenced.Count == 0) { return; }

        List<LargeDataInventoryUpdate.InventoryUpdateEntity> updates =
        [
            new()
            {
                entityID = actorId,
                operations = silenced
            }
        ];

        // The lock is taken here because the timer runs outside Tick, while QueueUpdates and
        // _relevantNpcs share state with it.
        lock (_activeContainers)
        {
            foreach (AccountSession peer in _worldState.ActorManager.GetPeers())
            {
                uint? id = peer.ActiveActor?.EntityId;
                if (id == null) { continue; }
                // A null peerId sends to every peer. A given peerId limits the re-send to that
                // single peer.
                if (peerId != null && id != peerId) { continue; }
                // Only peers that currently have this NPC's stash delivered receive the re-send,
                // which matches how Tick routes deltas.
                if (_relevantNpcs.TryGetValue(id.Value, out HashSet<uint> relevant) &&
                    relevant.Contains(actorId))
                {
                    QueueUpdates(id.Value, updates);
                }
            }
        }
    }

    /// <summary>
    /// True only if the container is active and its full sync has been sent. An unknown id gives
    /// false.
    /// </summary>
    public bool HasSentFullSyncFor(uint entityId)
    {
        return _activeContainers.TryGetValue(entityId, out ContainerInventoryState state) && state.HasSentFullSync;
    }

    // Sends the given vendor items of a stash to a visitor, once per item handle.
    public void SyncVendorItemsTo(AccountSession viewer, uint stashId, IEnumerable<uint> handles)
    {
        // The seen set lives on the viewer's active actor, so a handle sent once is not sent again
        // to that actor.
        HashSet<uint> seen = viewer?.ActiveActor?.VendorItemsSeen;
        if (seen == null || !_activeContainers.TryGetValue(stashId, out ContainerInventoryState container))
        {
            return;
        }

        List<InventoryItemNetworkData> fresh = new List<InventoryItemNetworkData>();
        foreach (uint handle in handles)
        {
            InventoryItemNetworkData item = container.GetItem(handle);
            // The handle must resolve to an item whose SerializeID equals it. Handles that do not
            // match are not added to seen, and a handle repeated in the input is sent only once.
            if (item is not null && item.SerializeID == handle && seen.Add(handle))
            {
                InventoryItemNetworkData clone = item.Clone();
                SilenceSnapshotItem(clone);
                fresh.Add(clone);
            }
        }
        // If every handle was already seen or not found, no message is queued.
        if (fresh.Count == 0) { return; }

        // The message goes straight to the viewer's session instead of through the per-peer
        // queues.
        _queueService.Queue(viewer, MessageTransformer.New<StartLargeDataTransferMsg>(message =>
        {
            message.TransferType = LargeDataTransferTypes.InventorySync;
            message.DataStream = new LargeDataInventorySync
            {
                entityId = stashId,
                hasBeenSearched = false,
                ItemList = fresh
            };
        }), null);
        Logging.Write(LogLevel.Trace, "[Container] Sent {0} vendor items of stash {1} to visitor {2}",
            fresh.Count, Server76.Common.TypeHelpers.ToHex(stashId), Server76.Common.TypeHelpers.ToHex(viewer.ActiveActor.EntityId));
    }

    public BaseGameNetworkMessage GetContainerSync(uint containerId)
    {
        if (!_activeContainers.TryGetValue(containerId, out ContainerInventoryState container))
        {
            return null;
        }

        // Items are cloned before silencing, so the container's stored items stay unchanged.
        List<InventoryItemNetworkData> items = container.GetAllItems().Select(item => item.Clone()).ToList();
        // An unknown container and an empty one both return null.
        if (items.Count == 0) { return null; }

        foreach (InventoryItemNetworkData item in items)
        {
            SilenceSnapshotItem(item);
        }

        return MessageTransformer.New<StartLargeDataTransferMsg>(message =>
        {
            message.TransferType = LargeDataTransferTypes.InventorySync;
            message.DataStream = new LargeDataInventorySync
            {
                entityId = containerId,
                hasBeenSearched = false,
                ItemList = items
            };
        });
    }

    public bool ContainerHasItem(uint containerEntityId, uint itemFormId)
    {
        return _activeContainers.TryGetValue(containerEntityId, out ContainerInventoryState state) && state.HasItem(itemFormId);
    }

    public bool ContainerExists(uint containerId)
    {
        return _activeContainers.ContainsKey(containerId);
    }

    private HashSet<uint> RelevantSetFor(uint peerId)
    {
        if (!_relevantNpcs.TryGetValue(peerId, out HashSet<uint> relevant))
        {
            _relevantNpcs[peerId] = relevant = new HashSet<uint>();
        }
        return relevant;
    }

    private Dictionary<uint, ulong> OutOfRangeSinceFor(uint peerId)
    {
        if (!_npcOutOfRangeSince.TryGetValue(peerId, out Dictionary<uint, ulong> since))
        {
            _npcOutOfRangeSince[peerId] = since = new Dictionary<uint, ulong>();
        }
        return since;
    }

    /// <summary>
    /// Removes relevance, full-sync and out-of-range state for peer ids in _relevantNpcs that no
    /// longer have an active actor among the live peers.
    /// </summary>
    private void PruneDisconnectedPeers(IReadOnlyList<AccountSession> peers)
    {
        if (_relevantNpcs.Count == 0) { return; }

        HashSet<uint> live = peers
            .Where(p => p.ActiveActor != null)
            .Select(p => p.ActiveActor.EntityId)
            .ToHashSet();
        // The keys are copied with ToList before the loop, because removing entries while
        // enumerating a Dictionary throws.
        foreach (uint peerId in _relevantNpcs.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _relevantNpcs.Remove(peerId);
            _peerFullSyncs.Remove(peerId);
            _npcOutOfRangeSince.Remove(peerId);
        }
    }

    /// <summary>
    /// Sends the player's own pending deltas to every peer, then drains this player's queued
    /// messages to their session. The deltas are queued first so they are included in the snapshot
    /// drained just after.
    /// </summary>
    public void FlushTo(Actor player)
    {
        if (player?.Session == null) { return; }

        lock (_activeContainers)
        {
            if (_activeContainers.TryGetValue(player.EntityId, out ContainerInventoryState state) && state.HasSentFullSync)
            {
                List<LargeDataInventoryUpdate.InventoryUpdateEntity> updates = state.GetInventorySync();
                if (updates.Count > 0)
                {
                    foreach (AccountSession peer in _worldState.ActorManager.GetPeers())
                    {
                        if (peer.ActiveActor != null)
                            QueueUpdates(peer.ActiveActor.EntityId, updates);
                    }
                }
            }

            // GetInventorySnapshot takes the same lock again. C# lock is re-entrant on the same
            // thread, so this does not deadlock.
            foreach (StartLargeDataTransferMsg message in GetInventorySnapshot(player.EntityId))
            {
                _queueService.Queue(player.Session, message, null);
            }
        }
    }

    /// <summary>
    /// Removes and returns everything queued for the peer, so a second call with nothing new
    /// returns an empty list. Full syncs come first, followed by the update messages.
    /// </summary>
    public List<StartLargeDataTransferMsg> GetInventorySnapshot(uint entityId)
    {
        List<StartLargeDataTransferMsg> fullSyncs;
        List<LargeDataInventoryUpdate.InventoryUpdateEntity> queued;
        lock (_activeContainers)
        {
            // Only the removal happens under the lock. Consolidation and chunking work on lists no
            // other caller can reach anymore.
            _peerFullSyncs.Remove(entityId, out fullSyncs);
            _peerQueues.Remove(entityId, out queued);
        }

        List<StartLargeDataTransferMsg> messages = fullSyncs ?? new List<StartLargeDataTransferMsg>();
        if (queued != null)
        {
            List<LargeDataInventoryUpdate.InventoryUpdateEntity> consolidated = ConsolidateUpdates(queued);
            // Entities are split into groups of maxPerPacket. Example: 12 consolidated entities
            // give chunks at i = 0, 5 and 10 of sizes 5, 5 and 2, so three messages.
            for (int i = 0; i < consolidated.Count; i += maxPerPacket)
            {
                List<LargeDataInventoryUpdate.InventoryUpdateEntity> chunk = consolidated.Skip(i).Take(maxPerPacket).ToList();
                messages.Add(new StartLargeDataTransferMsg
                {
                    BatchCount = 1,
                    TransferType = LargeDataTransferTypes.InventoryUpdate,
                    DataStream = new LargeDataInventoryUpdate
                    {
                        InventoryUpdateEntities = chunk
                    }
                });
            }
        }
        return messages;
    }

    // Merges queued updates per entity, dropping an operation that repeats the one before it.
    internal static List<LargeDataInventoryUpdate.InventoryUpdateEntity> ConsolidateUpdates(List<LargeDataInventoryUpdate.InventoryUpdateEntity> queued)
    {
        // Entities keep the order in which each entity first appeared in the queue. All later
        // operations for that entity are appended to its single entry.
        List<LargeDataInventoryUpdate.InventoryUpdateEntity> merged = new List<LargeDataInventoryUpdate.InventoryUpdateEntity>();
        Dictionary<uint, LargeDataInventoryUpdate.InventoryUpdateEntity> byEntity = new Dictionary<uint, LargeDataInventoryUpdate.InventoryUpdateEntity>();
        foreach (LargeDataInventoryUpdate.InventoryUpdateEntity update in queued)
        {
            // Null entries and entries without operations are skipped, so they never create an
            // empty entity.
            if (update is null || update.operations == null || update.operations.Count == 0) { continue; }

            if (!byEntity.TryGetValue(update.entityID, out LargeDataInventoryUpdate.InventoryUpdateEntity entity))
            {
                entity = new LargeDataInventoryUpdate.InventoryUpdateEntity { entityID = update.entityID };
                byEntity[update.entityID] = entity;
                merged.Add(entity);
            }

            foreach (LargeDataInventoryUpdate.Operations operation in update.operations)
            {
                if (operation is null) { continue; }

                // Each operation is compared only with the last one kept for its entity. Example:
                // Change A, Change A, Change B, Change A becomes Change A, Change B, Change A.
                LargeDataInventoryUpdate.Operations last = entity.operations.Count > 0
                    ? entity.operations[entity.operations.Count - 1]
                    : null;
                if (last is null || !IsDuplicateOperation(last, operation))
                {
                    entity.operations.Add(operation);
                }
            }
        }

        // Only logs: every reused handle found is written as an error, and merged is returned
        // unchanged.
        foreach ((uint handle, uint firstContainer, uint secondContainer) in FindCrossContainerHandleReuse(merged))
        {
            Logging.Write(LogLevel.Error, "[Container] Item handle {0} appears under BOTH container {1} and {2} in one inventory snapshot - the client keys Pip-Boy item nodes by handle globally and WILL crash. A transfer path is not re-keying the moved item (see InventorySystem.TransferItem).",
                handle.ToString("X"), Server76.Common.TypeHelpers.ToHex(firstContainer), Server76.Common.TypeHelpers.ToHex(secondContainer));
        }
        return merged;
    }

    /// <summary>
    /// The first entity that mentions a handle is recorded as its owner. Any later, different
    /// entity carrying the same handle is reported, at most once per handle, as the pair of the
    /// first owner and that entity.
    /// </summary>
    internal static List<(uint handle, uint firstContainer, uint secondContainer)> FindCrossContainerHandleReuse(List<LargeDataInventoryUpdate.InventoryUpdateEntity> merged)
    {
        List<(uint handle, uint firstContainer, uint secondContainer)> reused = new List<(uint handle, uint firstContainer, uint secondContainer)>();
        // A single entity cannot collide with itself, so with fewer than two entities the result
        // is empty.
        if (merged.Count < 2) { return reused; }

        Dictionary<uint, uint> ownerByHandle = new Dictionary<uint, uint>();
        HashSet<uint> reported = new HashSet<uint>();
        foreach (LargeDataInventoryUpdate.InventoryUpdateEntity entity in merged)
        {
            foreach (LargeDataInventoryUpdate.Operations operation in entity.operations)
            {
                InventoryItemNetworkData item = (operation?.OperationData as LargeDataInventoryUpdate.OpTypeItemData)?.inventoryItem;
                if (item is null) { continue; }

                if (ownerByHandle.TryGetValue(item.SerializeID, out uint firstContainer))
                {
                    // A handle repeated within one entity does not count, and the reported set
                    // stops a third container from adding a second entry.
                    if (firstContainer != entity.entityID && reported.Add(item.SerializeID))
                    {
                        reused.Add((item.SerializeID, firstContainer, entity.entityID));
                    }
                }
                else
                {
                    ownerByHandle[item.SerializeID] = entity.entityID;
                }
            }
        }
        return reused;
    }

    /// <summary>
    /// Two operations count as duplicates only if they have the same type, both carry item data,
    /// the item handles match, and the serialized item bytes are identical.
    /// </summary>
    internal static bool IsDuplicateOperation(LargeDataInventoryUpdate.Operations previous, LargeDataInventoryUpdate.Operations next)
    {
        if (previous.OperationType != next.OperationType) { return false; }

        InventoryItemNetworkData previousItem = (previous.OperationData as LargeDataInventoryUpdate.OpTypeItemData)?.inventoryItem;
        InventoryItemNetworkData nextItem = (next.OperationData as LargeDataInventoryUpdate.OpTypeItemData)?.inventoryItem;
        // Operations whose data is not item data are never treated as duplicates, so consolidation
        // always keeps them.
        if (previousItem is null || nextItem is null || previousItem.SerializeID != nextItem.SerializeID)
        {
            return false;
        }

        // Each item is serialized into its own fresh stream, so the comparison covers every field
        // WriteBytes writes, not only the handle.
        BitStream previousBytes = new BitStream(false);
        previousItem.WriteBytes(previousBytes);
        BitStream nextBytes = new BitStream(false);
        nextItem.WriteBytes(nextBytes);
        // The byte arrays are compared with a span SequenceEqual, which checks length first and
        // then each byte in order.
        return previousBytes.GetBytes().AsSpan().SequenceEqual(nextBytes.GetBytes().AsSpan());
    }
}
