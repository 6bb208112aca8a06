/*
 * Tracks harvestable flora and scrap or plant dispensers: harvesting depletes an object, grants
 * items and starts a regrow timer, and clients are told to hide or restore it through
 * UpdateDispenserRefMsg. Items come either straight from the flora's ingredient or from a leveled
 * list, where the granted forms are found by comparing inventory quantities before and after the
 * roll. Three shared maps hold the state: depleted objects with their timers, registered
 * server-driven dispensers, and a per-player inbox of pending restore deliveries. PushFloraStateTo
 * and QueueDeliveryForPeersNear fill the inboxes, FlushDispenserDeliveries drains them on a retry
 * schedule, and Deplete clears a form from every inbox.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.Common.ActivationResult;
using static Server76.Common.Common.WorldSpaceSignature;
using static Server76.Common.TypeHelpers;
using static Server76.Logic.Data.Snapshots.MessageTransformer;
using Server76.Logic.ESM.ESMProcessor;
using static Server76.Logic.World.Classes.InventorySystem;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

public class FloraManager
{
    private readonly WorldStateService world;

    /// <summary>
    /// Location snapshot used for the range checks; RegrowTimerId is only set on entries in the
    /// depleted map.
    /// </summary>
    private sealed class FloraState
    {
        public uint FormId;
        public Vector3 Position;
        public uint LocationId;
        public uint RegrowTimerId;
    }

    /// <summary>
    /// Keyed by object id; being present means depleted. Regrow removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<uint, FloraState> depleted = new();

    /// <summary>
    /// Dispensers announced by RegisterServerDrivenFlora; entries are only added or replaced here,
    /// which keeps each dispenser known to later PushFloraStateTo calls.
    /// </summary>
    private readonly ConcurrentDictionary<uint, FloraState> serverDriven = new();

    private const float BroadcastRadius = 4096f;

    /// <summary>
    /// Squared so it can be compared with Vector3.DistanceSquared directly; 8192 units, twice the
    /// broadcast radius.
    /// </summary>
    private const float ScopeRadiusSq = 8192f * 8192f;

    /// <summary>
    /// Passed to the timer service as the regrow delay, matching the "regrows in {3}s" log.
    /// </summary>
    private const float RegrowSeconds = 1200f;

    // first attempt immediate, then retry at +3s and +8s
    private static readonly double[] DeliveryOffsetsSeconds = [0.0, 3.0, 8.0];

    /// <summary>
    /// FirstSeenUtc at default means the schedule has not started; Sent counts attempts and indexes
    /// DeliveryOffsetsSeconds.
    /// </summary>
    private sealed class Delivery
    {
        public DateTime FirstSeenUtc;
        public int Sent;
    }

    /// <summary>
    /// Outer key is the player entity id, inner key the form id; the inner Dictionary is not
    /// thread-safe, so every access locks it.
    /// </summary>
    private readonly ConcurrentDictionary<uint, Dictionary<uint, Delivery>> deliveriesByPlayer = new();

    public FloraManager(WorldStateService world)
    {
        this.world = world;
    }

    public bool IsDepleted(uint formId) => depleted.ContainsKey(formId);
    /// <summary>
    /// A second harvest of a depleted object only acknowledges the activation; objects whose base
    /// is not FLOR are acknowledged but neither depleted nor rewarded.
    /// </summary>
    public void Harvest(AccountSession session, Actor actor, uint targetObjectEID, uint referenceObject,
        bool acknowledgeActivation = true)
    {
        if (depleted.ContainsKey(targetObjectEID))
        {
            if (acknowledgeActivation) AckActivation(actor, targetObjectEID);
            return;
        }

        // Registers the target with the object manager so the indexer on the next line can read
        // its reference form back.
        world.ObjectManager.TrackObject(
            targetObjectEID, 0, referenceObject, false, default, default, 0, WorldSpaceSignature.FLOR, 1f,
            false, false, 0, true);
        var target = world.ObjectManager[targetObjectEID];
        var flora = world.DataService.Get<FLOR>(target.ReferenceFormID);
        if (flora is not null)
        {
            // Depletes before granting, so another harvest of the same object returns early at the
            // top.
            Deplete(targetObjectEID, actor);
            var lvli = world.DataService.Get<LVLI>(flora.Ingredient);
            if (lvli is null)
            {
                // A plain ingredient grants one unit; an ingredient of 0 grants nothing.
                if (flora.Ingredient != 0) Grant(session, actor, targetObjectEID, flora.Ingredient);
            }
            else
            {
                // Snapshots the quantity of every possible leaf, rolls the list, then treats any
                // leaf whose count rose as granted, e.g. a leaf going from 2 to 3 gets recipe
                // learning and a pickup notification.
                var leaves = LeafForms(lvli, []);
                var before = leaves.ToDictionary(form => form, form => Quantity(actor, form));
                // Player level falls back to 1 when there is no session or player session.
                world.Inventories.ProcessLeveledItemList(lvli, actor.EntityId, Actor.NormalizePlayerLevel(session?.PlayerSession?.Level ?? 1), false, 1f, actor,
                    true, 0);
                foreach (var form in leaves.Where(form => Quantity(actor, form) > before[form]))
                {
                    LearnRecipeFrom(session, form);
                    world.StoryTellers?.NotifyItemPickedUp(actor, targetObjectEID, form);
                    world.Inventories.LearnRecipesTaughtByItem(actor, form, true);
                }
            }
        }
        if (acknowledgeActivation) AckActivation(actor, targetObjectEID);
    }

    private void Grant(AccountSession session, Actor actor, uint sourceRef, uint form)
    {
        LearnRecipeFrom(session, form);
        world.Inventories.AddItem(actor.EntityId, form, 1, -2, true, ItemTransferReason.FindingObject, false, false);
        world.StoryTellers?.NotifyItemPickedUp(actor, sourceRef, form);
        world.ChallengeManager?.RecordStat(actor, "Plants Harvested", 1, ChallengeTarget.Form(form));
    }

    /// <summary>
    /// Teaches the recipe whose learn-from form is the harvested form.
    /// </summary>
    private void LearnRecipeFrom(AccountSession session, uint form)
    {
        // Only the first recipe whose learn-from form matches is taught.
        var coBj = world.DataService.Query<COBJ>(item => item.Learnrecipefrom == form).FirstOrDefault();
        if (coBj is null || session?.ActiveActor is null) return;

        // The sync message is queued every time; the known-recipe list and the "Recipes Learned"
        // stat change only when the index is new.
        world.QueueService.Queue(session,
            New<SyncLearnedRecipesMsg>(item =>
            {
                item.LearnedRecipeID = coBj.FormID;
                item.ShowNotification = true;
            }));

        var coBjIndex = world.DataService.GetCOBJIndex(coBj.FormID);
        // An index of 0 is treated as having no index and is never stored.
        if (coBjIndex != 0 && !session.ActiveActor.known_COBJ_Recipes.Contains(coBjIndex))
        {
            session.ActiveActor.known_COBJ_Recipes.Add(coBjIndex);
            world.ChallengeManager?.RecordStat(session.ActiveActor, "Recipes Learned", 1, ChallengeTarget.Form(coBj.FormID));
        }
    }

    /// <summary>
    /// Collects the leaf forms of a leveled list, following nested lists, so the grant is the union either way.
    /// </summary>
    private HashSet<uint> LeafForms(LVLI lvli, HashSet<uint> visited)
    {
        var forms = new HashSet<uint>();
        // visited is shared across the recursion, so a list reached twice, or a cycle, contributes
        // nothing the second time.
        if (lvli is null || !visited.Add(lvli.FormID)) return forms;
        foreach (var entry in lvli.Leveleditemlistentries ?? [])
        {
            // Uses the entry's own reference, falling back to the base data reference; entries
            // resolving to 0 are skipped.
            var entryRef = entry.Reference != 0 ? entry.Reference : entry.Basedata?.Reference ?? 0;
            if (entryRef == 0) continue;
            // Anything that does not resolve to a leveled list is treated as a leaf item.
            var nested = world.DataService.Get<LVLI>(entryRef);
            if (nested is not null)
                forms.UnionWith(LeafForms(nested, visited));
            else
                forms.Add(entryRef);
        }
        return forms;
    }

    private uint Quantity(Actor actor, uint form)
    {
        // Any lookup failure counts as zero, which can make an item look gained if the later
        // lookup succeeds.
        try { return world.Inventories.GetQuantity(actor.EntityId, form); }
        catch { return 0; }
    }

    /// <summary>
    /// Harvests the first candidate that resolves to flora; otherwise the first that resolves to a
    /// MISC dispenser with a ScrapType* or PlantType* keyword.
    /// </summary>
    public bool TryHarvestDispenserPickup(AccountSession session, Actor actor, params uint[] candidateRefIds)
    {
        // Every candidate is tried as flora before any is tried as a MISC dispenser.
        if (session?.ActiveActor is null || actor is null) return false;
        foreach (var refId in candidateRefIds)
            if (TryResolveFloraBase(refId, out var floraBase))
            {
                // No activation result is sent for this path.
                Harvest(session, actor, refId, floraBase, false);
                return true;
            }
        foreach (var refId in candidateRefIds)
            if (TryResolveDispenserMisc(refId, out var miscBase))
            {
                // An already depleted dispenser still returns true but grants nothing.
                if (!depleted.ContainsKey(refId))
                {
                    Deplete(refId, actor);
                    world.Inventories.AddItem(actor.EntityId, miscBase, 1, -2, true, ItemTransferReason.FindingObject, false, false);
                    world.StoryTellers?.NotifyItemPickedUp(actor, refId, miscBase);
                }
                return true;
            }
        return false;
    }

    public bool IsHarvestableDispenserMisc(uint baseFormId)
    {
        if (baseFormId == 0 || world.DataService.Get<MISC>(baseFormId) is null) return false;
        // True when any keyword's editor id starts with ScrapType or PlantType, ignoring case.
        return world.DataService.GetRawKeywords(baseFormId).Any(keywordId =>
        {
            var editorId = world.ESM?.GetRawNode(keywordId)?.EditorId;
            return editorId?.StartsWith("ScrapType", StringComparison.OrdinalIgnoreCase) == true ||
                   editorId?.StartsWith("PlantType", StringComparison.OrdinalIgnoreCase) == true;
        });
    }

    /// <summary>
    /// Checks the live tracked object first, then the static REFR record's base.
    /// </summary>
    private bool TryResolveFloraBase(uint refId, out uint floraBase)
    {
        floraBase = 0;
        if (refId == 0) return false;
        var tracked = world.ObjectManager.TryGet(refId);
        if (tracked is not null && tracked.ReferenceFormID != 0 && world.DataService.Get<FLOR>(tracked.ReferenceFormID) is not null)
        {
            floraBase = tracked.ReferenceFormID;
            return true;
        }
        var refr = world.DataService.Get<REFR>(refId);
        if (refr is not null && refr.Reference != 0 && world.DataService.Get<FLOR>(refr.Reference) is not null)
        {
            floraBase = refr.Reference;
            return true;
        }
        return false;
    }

    private bool TryResolveDispenserMisc(uint refId, out uint miscBase)
    {
        miscBase = 0;
        if (refId == 0) return false;
        // Same lookup order as TryResolveFloraBase: tracked object, then REFR record.
        var baseForm = world.ObjectManager.TryGet(refId)?.ReferenceFormID ?? 0;
        if (baseForm == 0) baseForm = world.DataService.Get<REFR>(refId)?.Reference ?? 0;
        if (!IsHarvestableDispenserMisc(baseForm)) return false;
        miscBase = baseForm;
        return true;
    }

    public void Deplete(uint formId, Actor harvester)
    {
        var tracked = world.ObjectManager.TryGet(formId);
        // Untracked objects take the harvester's position and location.
        var position = tracked?.Position ?? harvester.Position;
        var worldLocation = tracked?.LocationId ?? harvester.LocationId;
        Broadcast(position, formId, false);

        // Cancels an existing timer so depleting again restarts the countdown instead of running
        // two regrows.
        if (depleted.TryGetValue(formId, out var prev) && prev.RegrowTimerId != 0)
            world.TimerService.Delete(prev.RegrowTimerId);

        // Drops pending restore deliveries so no peer is told the object is harvestable after it
        // was taken.
        foreach (var inbox in deliveriesByPlayer.Values)
            lock (inbox) inbox.Remove(formId);

        var state = new FloraState { FormId = formId, Position = position, LocationId = worldLocation };
        state.RegrowTimerId = world.TimerService.CreateTimer(RegrowSeconds, _ => Regrow(formId));
        depleted[formId] = state;
        Logging.Write(LogLevel.Debug, "Flora {0} depleted at {1} (loc {2}); regrows in {3}s", formId.ToHex(), position,
            worldLocation.ToHex(), RegrowSeconds);
    }

    /// <summary>
    /// Sends hide messages for depleted objects in scope, then reconciles the player's inbox with
    /// the registered dispensers.
    /// </summary>
    public void PushFloraStateTo(Actor player)
    {
        if (player?.Session is null) return;
        uint loc = player.LocationId;
        var pos = player.Position;

        foreach (var state in depleted.Values)
        {
            if (state.LocationId != loc) continue;
            if (Vector3.DistanceSquared(state.Position, pos) > ScopeRadiusSq) continue;
            world.QueueService.Queue(player.Session, New<UpdateDispenserRefMsg>(item =>
            {
                item.AffectedItemID = state.FormId;
                item.RestoreRefr = false;
            }));
        }

        var inbox = deliveriesByPlayer.GetOrAdd(player.EntityId, _ => new());
        foreach (var state in serverDriven.Values)
        {
            var inScope = state.LocationId == loc &&
                Vector3.DistanceSquared(state.Position, pos) <= ScopeRadiusSq;
            lock (inbox)
            {
                // Leaving scope drops the pending delivery, so returning later starts a fresh
                // schedule.
                if (!inScope)
                {
                    inbox.Remove(state.FormId);
                    continue;
                }
                // Existing deliveries are kept, preserving their schedule progress.
                if (!depleted.ContainsKey(state.FormId) && !inbox.ContainsKey(state.FormId))
                    inbox[state.FormId] = new Delivery();
            }
        }
    }

    /// <summary>
    /// Per active session; drains this peer's time-synced inbox by stage offset.
    /// </summary>
    public void FlushDispenserDeliveries(AccountSession peer)
    {
        // Players without an active actor or an inbox are skipped.
        var self = peer?.ActiveActor;
        if (self is null || !deliveriesByPlayer.TryGetValue(self.EntityId, out var mine)) return;

        List<uint> ready = null;
        var now = DateTime.UtcNow;
        lock (mine)
        {
            foreach (var (formId, delivery) in mine)
            {
                // While the peer lacks the object's base, the schedule resets and restarts once
                // the peer has it.
                if (!peer.HasBaseOf(formId))
                {
                    delivery.FirstSeenUtc = default;
                    delivery.Sent = 0;
                    continue;
                }
                if (delivery.FirstSeenUtc == default)
                    delivery.FirstSeenUtc = now;
                if (delivery.Sent >= DeliveryOffsetsSeconds.Length)
                    continue;
                // Offsets are measured from FirstSeenUtc: with Sent at 1 the next send waits until
                // 3s have passed, with Sent at 2 until 8s; after three sends the entry is skipped
                // but stays in the inbox.
                if ((now - delivery.FirstSeenUtc).TotalSeconds < DeliveryOffsetsSeconds[delivery.Sent])
                    continue;
                delivery.Sent++;
                (ready ??= []).Add(formId);
            }
        }
        // Messages are queued outside the lock, and depleted is checked again since it may have
        // changed since scheduling.
        foreach (var formId in ready ?? Enumerable.Empty<uint>())
        {
            if (depleted.ContainsKey(formId)) continue;
            Logging.Write(LogLevel.Debug, "Dispenser {0} harvestable -> peer {1}", formId.ToHex(), self.EntityId.ToHex());
            world.QueueService.Queue(peer, New<UpdateDispenserRefMsg>(item =>
            {
                item.AffectedItemID = formId;
                item.RestoreRefr = true;
            }));
        }
    }

    /// <summary>
    /// Queues a delivery for every peer near the dispenser; the inboxes are drained by
    /// <see cref="FlushDispenserDeliveries"/>.
    /// </summary>
    private void QueueDeliveryForPeersNear(uint formId, Vector3 position, uint locationId)
    {
        foreach (var session in world.ActorManager.GetPeers())
        {
            var actor = session?.ActiveActor;
            if (actor is null) continue;
            if (actor.LocationId != locationId) continue;
            if (Vector3.DistanceSquared(actor.Position, position) > ScopeRadiusSq) continue;
            var inbox = deliveriesByPlayer.GetOrAdd(actor.EntityId, _ => new());
            // Replacing the entry restarts the schedule for a peer that already had one pending.
            lock (inbox) inbox[formId] = new Delivery();
        }
    }

    public void OnDispenserLoaded(uint formId, Vector3 position, uint locationId)
    {
        if (formId == 0) return;
        RegisterServerDrivenFlora(formId, position, locationId);
        // A dispenser loaded while depleted gets the hide message re-broadcast instead of a
        // restore delivery.
        if (depleted.ContainsKey(formId))
        {
            Broadcast(position, formId, false);
            return;
        }
        QueueDeliveryForPeersNear(formId, position, locationId);
    }

    public void RegisterServerDrivenFlora(uint formId, Vector3 position, uint locationId)
    {
        if (formId == 0) return;
        serverDriven[formId] = new FloraState { FormId = formId, Position = position, LocationId = locationId };
    }

    private void Regrow(uint formId)
    {
        // TryRemove makes a late or repeated timer callback do nothing once the entry is gone.
        if (!depleted.TryRemove(formId, out var state)) return;
        Broadcast(state.Position, formId, true);
        // Besides the one-off broadcast, peers in scope get the retried restore schedule.
        QueueDeliveryForPeersNear(formId, state.Position, state.LocationId);
        Logging.Write(LogLevel.Debug, "Flora {0} regrew at {1}", formId.ToHex(), state.Position);
    }

    /// <summary>
    /// Reaches everyone within BroadcastRadius, which is smaller than the scope radius used for
    /// inboxes.
    /// </summary>
    private void Broadcast(Vector3 position, uint formId, bool restore) =>
        world.QueueAllInRange(position, BroadcastRadius, New<UpdateDispenserRefMsg>(item =>
        {
            item.AffectedItemID = formId;
            item.RestoreRefr = restore;
        }));

    private void AckActivation(Actor actor, uint targetObjectEID)
    {
        // The result is always reported as Success.
        world.QueueService.Queue(actor.Session, New<RequestActivateRefResultMsg>(item =>
        {
            item.TargetObjectEID = targetObjectEID;
            item.ActivationResult = Success;
        }));
    }
}
