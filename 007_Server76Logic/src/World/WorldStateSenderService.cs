using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Cells;
using Server76.Logic.World.Structs;
using System.Diagnostics;
using System.Numerics;

namespace Server76.Logic.World
{
    /// <summary>
    /// This service class isn't injected as it acts as more of a utility class.<br/> 
    /// As we unlock our logic thread to construct a basic object, we can't make use of the normal injection mechanic
    /// </summary>
    public class WorldStateSenderService
    {
        /// <summary>
        /// This is compared against a squared distance, so the radius is 8192 units (8192² =
        /// 67108864).
        /// </summary>
        public float MAX_DISTANCE { get; private set; } = 67108864f;

        private const double WaterAfterLoadGraceSeconds = 3d;
        private const double WaterCellSettleSeconds = 3d;

        private readonly WorldStateService world;

        // The actor whose view scopes this peer's snapshot: a dead Babylon player's spectated target,
        // otherwise the peer's own actor.
        internal Actor ScopeObserver(AccountSession peer)
        {
            Actor actor = peer?.ActiveActor;
            if (actor != null && actor.IsInBabylon && actor.IsInBabylonDead)
            {
                QuickPlaySpectatorComponent spec = actor.GetComponent<QuickPlaySpectatorComponent>();
                if (spec != null && world.ActorManager.TryGetActor(spec.SpectatorData_Target, out Actor target))
                    return target;
            }
            return actor;
        }

        public WorldStateSenderService(WorldStateService world)
        {
            this.world = world;
        }

        /// <summary>
        /// Sweeps world state and builds the snapshot for this client.
        /// </summary>
        public void Process(AccountSession peer)
        {
            if (peer.ActiveActor == null || world.ActorManager == null) return;

            try
            {
                // Observer state for the per-peer window filter, snapshotted once per peer per tick.
                peer.SnapshotOccupiedFurnitureId = peer.ActiveActor.GetFurnitureFormID();

                Actor spectatorTarget = ScopeObserver(peer);
                // This is null when the peer observes its own actor, so InScope falls back to
                // ActiveActor.
                peer.SnapshotSpectatorTarget = ReferenceEquals(spectatorTarget, peer.ActiveActor) ? null : spectatorTarget;

                IEnumerable<SnapshotEntry>? quickPlay = null;
                if (world.WorldType == WorldTypes.BabylonClassic)
                {
                    quickPlay = this.world.BabylonManager.GetComponents(peer);
                }

                // SelectMany is deferred, so this set is only built when SendComponents enumerates
                // it, after the water and social reconcile have run.
                IEnumerable<SnapshotEntry> actorsSpawnComponents = world.ActorManager
                    .GetActors(actor => InScope(peer, actor))
                    .SelectMany(actor => actor.GetComponents(peer, false));
                IEnumerable<SnapshotEntry> qpSpawnComponents = world.QuickPlayManager.GetQPComponents(peer);
                IEnumerable<SnapshotEntry> weatherComponents = world.WeatherManager.GetComponents(peer);
                IEnumerable<SnapshotEntry> effectComponents = world.EffectsManager.GetEffectComponents(peer);
                IEnumerable<SnapshotEntry> eventStateComponents = world.EventQuestManager.GetQuestComponents(peer);
                IEnumerable<SnapshotEntry> questStateComponents = world.QuestManager.GetQuestComponents(peer);
                IEnumerable<SnapshotEntry> objectComponents = world.ObjectManager.GetEntityObjectsList(peer, obj => InScope(peer, obj));
                IEnumerable<SnapshotEntry> teamComponents = world.TeamManager.GetTeamSnapshotData(peer);
                IEnumerable<SnapshotEntry> cellComponents = world.CellManager.GetComponents(peer);

                List<Data.Snapshots.Messages.StartLargeDataTransferMsg> inventoryMsgs =
                    world.Inventories.GetInventorySnapshot(peer.ActiveActor.EntityId);

                // The session can disconnect while the sets are gathered, so it is checked again
                // before anything is queued.
                if (!peer.IsDisconnected && peer.ActiveActor != null)
                {
                    // Per-phase spans for the overrun log.
                    Stopwatch timing = Stopwatch.StartNew();
                SendComponents(weatherComponents, peer);
                SendComponents(effectComponents, peer);
                TimeSpan phaseWeather = timing.Elapsed;

                // Water deletions are queued before this tick's object components, and the
                // baselines are cleared, so a water reference that comes back into scope is sent
                // again in full.
                ReconcileWaterScope(peer);
                SendComponents(objectComponents, peer);
                world.FloraManager?.FlushDispenserDeliveries(peer);
                world.PowerArmor?.FlushWorldFrameRefresh(peer);

                TimeSpan phaseObjects = timing.Elapsed;
                SendComponents(eventStateComponents, peer);
                SendComponents(questStateComponents, peer);
                SendComponents(cellComponents, peer);

                TimeSpan phaseEventsCells = timing.Elapsed;
                // Snapshot the pending queue before ReconcileSocialData prunes it.
                List<uint> pendingSocialSnapshot = peer.PendingSocialEntries.ToList();
                ReconcileSocialData(peer);
                TimeSpan phaseSocial = timing.Elapsed;

                SendComponents(actorsSpawnComponents, peer);

                TimeSpan phaseActors = timing.Elapsed;
                // The social sync is flushed after the actor components, so in one tick it is
                // queued behind them.
                FlushPendingSocialData(peer, pendingSocialSnapshot);

                // quickPlay is null unless the world is BabylonClassic, and SendComponents returns
                // on a null set.
                if (Settings.Instance.ServerMode == WorldTypes.BabylonClassic)
                {
                    SendComponents(quickPlay, peer);
                }
                SendComponents(qpSpawnComponents, peer);

                ReconcileTeamEntity(peer);

                // Team ids 0 and uint.MaxValue mean no team, so team data is sent only for a real
                // team unless the debug flag is set.
                if (Settings.Instance.DebugEnableTeams || (peer.ActiveActor.TeamId != 0 && peer.ActiveActor.TeamId != uint.MaxValue))
                    SendComponents(teamComponents, peer);


                // Null inventory messages are skipped.
                foreach (var msg in inventoryMsgs) if (msg != null) world.QueueService.Queue(peer, msg);

                double totalMs = timing.Elapsed.TotalMilliseconds;
                // Budget is one snapshot interval. At a rate of 20 it is 1000/20 = 50 ms, and a
                // rate of 0 or below gives 1000 ms.
                double budgetMs = 1000.0 / Math.Max(1, Settings.Instance.SnapshotRate);
                if (totalMs > budgetMs)
                {
                    Logging.Write(LogLevel.Verbose,
                        "World tick overrun for peer {0}: total={1:F1}ms (budget {2:F0}ms) weather={3:F1} " +
                        "objects={4:F1} cells={5:F1} social={6:F1} actors={7:F1} other={8:F1}",
                        peer.ClientId, totalMs, budgetMs,
                        phaseWeather.TotalMilliseconds, (phaseObjects - phaseWeather).TotalMilliseconds,
                        (phaseEventsCells - phaseObjects).TotalMilliseconds,
                        (phaseSocial - phaseEventsCells).TotalMilliseconds,
                        (phaseActors - phaseSocial).TotalMilliseconds,
                        (timing.Elapsed - phaseActors).TotalMilliseconds);
                }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this peer's work for the tick. Whatever was queued before the
                // throw stays queued.
                Logging.Write(LogLevel.Error, "Error during sender prep for peer {0} ({1}) - {2}",
                    peer.ClientId, peer.AccountInfo.Id, ex);
            }
        }

        /// <summary>
        /// Drives the client's sent and pending social sets from the lobby's social entities that are in scope.
        /// Entities that dropped out are removed on the client and from both sets.
        /// </summary>
        private void ReconcileSocialData(AccountSession peer)
        {
            LobbyService? lobby = world.LobbyService;
            if (lobby == null) return;

            var sent = peer.SentSocialEntries;
            var pending = peer.PendingSocialEntries;
            uint localPlayer = peer.ActiveActor.EntityId;

            var stillSocial = new HashSet<uint>();

            foreach (uint aId in lobby.SocialEntityIds)
            {
                if (aId == localPlayer) continue;
                Actor? a = world.ActorManager.GetActor(aId);
                if (a != null && !a.Disabled && InScope(peer, a))
                {
                    stillSocial.Add(aId);
                    if (!sent.Contains(aId))
                    {
                        // The client has no social record for this actor yet, so the baselines are
                        // cleared and the reassertion below forces a full resend of core and
                        // appearance.
                        peer.ClearBaseOf(aId, ComponentType.ACTOR_CORE);
                        peer.ClearBaseOf(aId, ComponentType.PlayerCoreSnapshotComponent);
                    }
                    ReassertComponentBase(peer, a, ComponentType.ACTOR_CORE);
                    ReassertComponentBase(peer, a, ComponentType.PlayerCoreSnapshotComponent);
                }

            }

            // Announce any social actors that aren't already in sent/pending
            foreach (uint aId in stillSocial)
            {
                // This keeps sent and pending disjoint, so an id is announced at most once until
                // it drops out.
                if (!sent.Contains(aId) && !pending.Contains(aId))
                    pending.Add(aId);
            }

            if (sent.Count > 0)
            {
                List<uint>? toRemove = null;
                foreach (uint s in sent)
                {
                    // Removals are collected first, because removing from the set while
                    // enumerating it would throw.
                    if (!stillSocial.Contains(s)) (toRemove ??= new()).Add(s);
                }
                if (toRemove != null)
                {
                    foreach (uint entry in toRemove)
                    {
                        world.QueueService.Queue(peer, lobby.GetSocialRemoval(entry));
                        sent.Remove(entry);
                    }
                }
            }

            // Drop any that are no longer social
            if (pending.Count > 0)
            {
                List<uint>? toRemove = null;
                foreach (uint p in pending)
                    if (!stillSocial.Contains(p)) (toRemove ??= new()).Add(p);

                if (toRemove != null)
                    foreach (uint e in toRemove) pending.Remove(e);
            }
        }

        /// <summary>
        /// Tracks which water references the client has; a reference that leaves scope is deleted on the client
        /// and its baselines are cleared.
        /// </summary>
        private void ReconcileWaterScope(AccountSession peer)
        {
            foreach (uint waterId in world.CellManager.WaterObjectIds)
            {
                TesObject? w = world.ObjectManager.TryGet(waterId);
                if (w != null && !w.Disabled && InScope(peer, w))
                {
                    // The value is unused, so the dictionary works as a set of ids.
                    peer.SentWaterRefs.TryAdd(waterId, 0);
                    continue;
                }
                // Only references the client was actually sent are deleted. Ids never sent fall
                // through here.
                if (!peer.SentWaterRefs.TryRemove(waterId, out _)) continue;

                world.QueueService.Queue(peer, new DeleteEntityComponent(waterId), null, false);

                peer.ClearBaseOf(waterId);

                Logging.Write(Common.LogLevel.Verbose,
                    "Water ref {0} left the window of peer {1}; deleted on the client.",
                    Server76.Common.TypeHelpers.ToHex(waterId),
                    Server76.Common.TypeHelpers.ToHex(peer.ActiveActor.EntityId));
            }
        }

        /// <summary>
        /// Whether the client is supposed to have this team record: the peer's own team, or any valid team.
        /// </summary>
        private bool TeamVisibleTo(AccountSession peer, uint teamEntity)
        {
            // The peer's own team is always visible, whatever its type.
            if (teamEntity == peer.ActiveActor.TeamId) return true;
            TeamEntry? entry = world.TeamManager?[teamEntity];
            return entry != null && entry.GetTeamType() != TeamType.Invalid;
        }

        /// <summary>
        /// Tracks the team record last sent to this client and deletes it on the client when it changes
        /// to one that is no longer visible.
        /// </summary>
        private void ReconcileTeamEntity(AccountSession peer)
        {
            // 0 and uint.MaxValue both collapse to 0, meaning no team record is expected.
            uint desired = peer.ActiveActor.TeamId is not (0 or uint.MaxValue) ? peer.ActiveActor.TeamId : 0u;
            if (peer.SentTeamEntity == desired) return;

            // The old record is deleted only when it is no longer visible. Because any valid team
            // counts as visible, that happens only when its entry is gone or invalid.
            if (peer.SentTeamEntity != 0u && !TeamVisibleTo(peer, peer.SentTeamEntity))
            {
                world.QueueService.Queue(peer, new DeleteEntityComponent(peer.SentTeamEntity), null, false);
                peer.ClearBaseOf(peer.SentTeamEntity);
            }

            peer.SentTeamEntity = desired;
        }

        /// <summary>
        /// Reasserts a component baseline that the peer does not have by flagging the actor's watched
        /// component as updated for this peer.
        /// </summary>
        private void ReassertComponentBase(AccountSession peer, Actor actor, ComponentType componentType)
        {
            uint id = (uint)componentType;
            // Nothing happens if the peer already holds the baseline or the actor has no such
            // watched component.
            if (peer.HasBaseOf(actor.EntityId, id)) return;
            if (actor.TesObjectComponents == null || !actor.TesObjectComponents.TryGetValue(id, out WatchedComponent? wc)) return;

            wc.SetUpdated(world, true, peer, false);
            Logging.Write(Common.LogLevel.Debug, "Reasserting {0} for remote player 0x{1:X8} -> peer 0x{2:X8}",
                componentType, actor.EntityId, peer.ActiveActor.EntityId);
        }

        /// <summary>
        /// Sends the social sync for entries that were already pending before this snapshot's reconcile;
        /// entries that are gone, disabled, out of scope or have no sync are dropped from the pending set.
        /// </summary>
        private void FlushPendingSocialData(AccountSession peer, List<uint>? readySnapshot)
        {
            LobbyService? lobby = world.LobbyService;
            if (lobby == null || readySnapshot == null || readySnapshot.Count == 0) return;
            foreach (uint id in readySnapshot)
            {
                // Entries pruned since the snapshot was taken are skipped.
                if (!peer.PendingSocialEntries.Contains(id)) continue;

                Actor? a = world.ActorManager.GetActor(id);
                if (a == null || a.Disabled || !InScope(peer, a))
                {
                    peer.PendingSocialEntries.Remove(id);
                    continue;
                }

                Data.Snapshots.BaseGameNetworkMessage? msg = lobby.GetSingleSocialSync(id);
                if (msg == null)
                {
                    peer.PendingSocialEntries.Remove(id);
                    continue;
                }

                world.QueueService.Queue(peer, msg);
                peer.PendingSocialEntries.Remove(id);
                peer.SentSocialEntries.Add(id);
            }
        }

        /// <summary>Whether the object belongs in this peer's snapshot.</summary>
        private bool InScope(AccountSession peer, TesObject obj)
        {
            Actor observer = peer.SnapshotSpectatorTarget ?? peer.ActiveActor;
            // The peer's own actor is checked before the instance rule, so it is never filtered
            // out.
            if (ReferenceEquals(obj, peer.ActiveActor)) return true;

            // The location with its low 14 bits cleared is the instanced-cell key. This is 0 if
            // there is no match or CellManager is null.
            uint observerParentWorld =
                world.CellManager?.instancedCells.TryGetValue(observer.LocationId & 0xFFFFC000u, out Managers.Cells.InstancedCell inst) == true
                    ? inst.ParentCell : 0;
            if (!AllowsInstanceReference(observer.LocationId, obj.LocationId, obj.EntityId, observerParentWorld)) return false;

            // Location-scoped persistent objects need an exact location match, and they skip the
            // distance and water rules.
            if (obj.IsLocationScopedPersistent) return observer.LocationId == obj.LocationId;
            if (obj.IsQuestItem || obj.isWeather || obj.IsNuclearWinter || obj.IsActivated) return true;
            if (peer.SnapshotOccupiedFurnitureId != 0 && obj.EntityId == peer.SnapshotOccupiedFurnitureId) return true;

            // Team records have their own rule, not the world-object window.
            if (obj.PoolType == PoolTypes.TEAM) return TeamVisibleTo(peer, obj.EntityId);

            // The peer's own stash and scrap box are always in scope, whatever their location.
            if (obj.EntityId == peer.ActiveActor.StashID) return true;
            if (obj.EntityId == peer.ActiveActor.ScrapBoxID) return true;

            // Spells are only in scope for their owning actor.
            if (obj.PoolType == PoolTypes.SPELL) return obj.OwnedBy == peer.ActiveActor.EntityId;

            if (obj.HasTransform || obj.IsActor || obj.IsWater)
            {
                if (observer.LocationId != obj.LocationId)
                {
                    // Leaving the location also resets the water settle clock.
                    if (obj.IsWater) peer.WaterInRangeSince.TryRemove(obj.EntityId, out _);
                    return false;
                }

                if (obj.IsWater)
                {
                    // Water is only sent after the loading grace and within two cells of the observer,
                    // and then only once it has stayed in range for the settle time.
                    bool terrainAuthoritative =
                        peer.ActiveActor.LoadingScreenWaitState == LoadingScreenWaitStates.Through &&
                        (DateTime.UtcNow - peer.ActiveActor.LoadingCompleteSince).TotalSeconds >= WaterAfterLoadGraceSeconds;
                    if (terrainAuthoritative)
                    {
                        CellGrid waterCell = CellSpaceHelper.ToCell(obj.Position);
                        CellGrid observerCell = observer.CurrentCell;
                        terrainAuthoritative = Math.Abs(waterCell.X - observerCell.X) <= 2 &&
                            Math.Abs(waterCell.Y - observerCell.Y) <= 2;
                    }
                    if (!terrainAuthoritative)
                    {
                        peer.WaterInRangeSince.TryRemove(obj.EntityId, out _);
                        return false;
                    }

                    DateTime now = DateTime.UtcNow;
                    // The first in-range check stamps the time, and any failed check removes the
                    // stamp. So water that enters range at t=0 is first in scope at t>=3s, and
                    // leaving range restarts the clock.
                    DateTime inRangeSince = peer.WaterInRangeSince.GetOrAdd(obj.EntityId, now);
                    return (now - inRangeSince).TotalSeconds >= WaterCellSettleSeconds;
                }

                // Outside Appalachia, and when the world is not BabylonClassic, matching the
                // location alone is enough and no distance limit applies.
                if (obj.LocationId != WorldStateService.Appalachia && world.WorldType != WorldTypes.BabylonClassic)
                    return true;

                return Vector3.DistanceSquared(observer.Position, obj.Position) < MAX_DISTANCE;
            }

            return false;
        }

        /// <summary>Exact location, the alternate event-instance range, or safe nested-interior transition.</summary>
        internal static bool AllowsInstanceReference(uint observerLocation, uint objectLocation,
            uint entityId, uint observerParent)
        {
            // Both bounds are inclusive. If the object's location or its id falls in this range,
            // the observer's location must also be in it and must match once the low 14 bits are
            // masked off. For example, 0xFC012345 and 0xFC010000 match.
            bool objectAlternate = objectLocation >= 0xFC000000u && objectLocation <= 0xFC7FFFFFu;
            bool entityAlternate = entityId >= 0xFC000000u && entityId <= 0xFC7FFFFFu;
            if (objectAlternate || entityAlternate)
            {
                uint localId = objectAlternate ? objectLocation : entityId;
                return observerLocation >= 0xFC000000u && observerLocation <= 0xFC7FFFFFu &&
                    (observerLocation & 0xFFFFC000u) == (localId & 0xFFFFC000u);
            }

            // When the observer is inside an instanced cell, objects located in that cell's parent
            // are excluded. Zero means the observer is not in one.
            return observerParent == 0 || objectLocation != observerParent;
        }

        /// <summary>
        /// Appends the supplied SnapshotEntry data to the outbound snapshot
        /// </summary>
        private void SendComponents(IEnumerable<SnapshotEntry> componentSet, AccountSession peer)
        {
            if (componentSet == null || peer == null) return;
            // Only sized collections are rejected up front when empty. Lazy sequences are simply
            // enumerated.
            if (componentSet is ICollection<SnapshotEntry> sizedSet && sizedSet.Count == 0) return;

            foreach (SnapshotEntry snapshot in componentSet)
            {
                // Check if peer became invalid mid-loop (e.g. async disconnect)
                if (peer == null || peer.ActiveActor == null || peer.IsDisconnected) return;
                if (snapshot.ComponentReference == null) continue;

                bool serverModeFilter = Settings.Instance.ServerMode != WorldTypes.BabylonClassic &&
                    snapshot.TesObjectReference.IsNuclearWinter;
                if (serverModeFilter) continue;

                if (!InScope(peer, snapshot.TesObjectReference)) continue;

                // Disabled objects are skipped, except for an actor core that carries the disabled flag.
                if (snapshot.TesObjectReference.Disabled
                    && !(snapshot.ComponentReference is ActorCoreSnapshotComponent ovl && ovl.Disabled == 1))
                    continue;

                // Hold a session-bound player's component back until the client's motion has been received.
                if (snapshot.ComponentReference.Header.ComponentId == 28u && snapshot.TesObjectReference is Actor heldActor &&
                    heldActor.IsSessionBound && !heldActor.IsAI &&
                    heldActor.Session?.HasReceivedClientMotion != true)
                {
                    continue;
                }

                if (snapshot.NeverSendSelf && peer.ActiveActor.EntityId == snapshot.TesObjectReference.EntityId) continue;
                if (snapshot.IsPrivate && peer.ActiveActor.EntityId != snapshot.TesObjectReference.EntityId) continue;

                // Skip components already baselined on this peer (or already queued).
                bool updated = snapshot.IsUpdated;
                if (!updated && peer.HasBaseOrPendingBaseOf(
                        snapshot.ComponentReference.Header.EntityId, snapshot.ComponentReference.Header.ComponentId))
                    continue;
                if (peer.QueuedComponents.Exists(snapshot.ComponentReference.Header.EntityId, snapshot.ComponentReference.Header.ComponentId))
                    continue;

                EncapsulatedComponent encapsulated = new EncapsulatedComponent(snapshot.ComponentReference,
                    snapshot.WatchedComponentReference.GetSerializedBytes());
                // The updated flag is cleared for this peer only after the bytes are serialized,
                // so the next tick does not resend unchanged data.
                if (updated) snapshot.WatchedComponentReference.SetUpdated(world, false, peer, false);
                world.QueueService.Queue(peer, encapsulated);
            }
        }
    }
}
