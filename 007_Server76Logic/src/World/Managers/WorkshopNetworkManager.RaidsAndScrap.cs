/*
 * Runs workshop events, raid targeting and scrapping for the workshop network manager. A periodic
 * pass over public workshops starts a clear event at an unclaimed workshop with players inside.
 * For a claimed, peaceful workshop whose claimant is online, it counts down a per-workshop delay
 * in `defenseDelays`, then launches an attack event and resets the delay to the repeat value. Raid
 * helpers scan each owned workshop's object list for the nearest damageable defense whose owner
 * the attacker is aggressive to, and can map an object back to its owner. Scrap helpers total
 * component yields from stored scrap data or from recipes, then move items out of one inventory
 * and add scrap items to another, including rewriting a junk box in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using MathF = System.MathF;
using TypeHelpers = Server76.Common.TypeHelpers;

namespace Server76.Logic.World.Managers;
public partial class WorkshopNetworkManager
{
    private static readonly object repairKitLock = new();

    /// <summary>
    /// Each call lowers a claimed workshop's countdown by 2 before testing it. With a first delay
    /// of 10, the values run 8, 6, 4, 2, 0, so the attack starts on the fifth call.
    /// </summary>
    private void UpdateWorkshopQuests()
    {
        foreach (var (workshopId, workshop) in Workshops)
        {
            if (!workshop.PublicWorkShop)
                continue;
            var snap = world.ObjectManager[workshopId]?.GetComponent<WorkshopNetworkSnapshotComponent>();
            if (snap == null)
                continue;

            var hasActiveQuest = world.QuestManager.ActiveEventQuests.Values.OfType<WorkshopWaveEventBase>()
                .Any(quest => quest.WorkshopId == workshopId);

            // An unclaimed workshop drops its countdown, so a later claim starts again from the
            // first delay rather than a leftover value.
            if (snap.WorkshopState is Server76.Common.Common.WorkshopState.No_BlueprintSelected or Server76.Common.Common.WorkshopState.Neutral)
            {
                defenseDelays.TryRemove(workshopId, out _);

                var peersHere = world.ActorManager.GetPeers()
                    .Where(peer => IsInsideWorkshop(workshopId, peer.ActiveActor)).ToList();
                // With no player inside, the claim state is not refreshed and no clear event is
                // started.
                if (peersHere.Count == 0)
                    continue;
                var hostilesNearby = peersHere.Any(peer => HostilesNearWorkshop(workshopId, peer.ActiveActor));

                RefreshClaimAvailability(workshopId, hostilesNearby);

                if (!hasActiveQuest)
                {
                    var wave = new GQ_WorkshopClear(
                    )
                    {
                        worldState = world,
                        WorkshopId = workshopId
                    };
                    // The event's index is checked against the active events so an event already
                    // running under that index is not triggered twice.
                    if (!world.QuestManager.ActiveEventQuests.ContainsKey(wave.EventQuestIndex))
                        wave.TriggerAtWorkshop(workshopId);
                }
                continue;
            }

            // Only a claimed, peaceful workshop whose claimant resolves to an actor with a session
            // goes on to the attack countdown.
            if (snap.WorkshopState != Server76.Common.Common.WorkshopState.ClaimedPeaceful || snap.Claimant == 0 ||
                !world.ActorManager.TryGetActor(snap.Claimant, out var claimantActor) ||
                claimantActor.Session == null)
                continue;

            // GetOrAdd seeds the first delay even while an event runs, but the countdown only
            // moves while no event is active.
            var remaining = defenseDelays.GetOrAdd(workshopId, FirstDefenseDelaySeconds);
            if (hasActiveQuest)
                continue;

            remaining -= 2f;
            defenseDelays[workshopId] = remaining;
            if (remaining > 0)
                continue;

            var wavestart = new GQ_WorkshopAttack(
             )
            {
                worldState = world,
                WorkshopId = workshopId
            };
            if (!world.QuestManager.ActiveEventQuests.ContainsKey(wavestart.EventQuestIndex))
            {
                wavestart.TriggerAtWorkshop(workshopId);
                // The delay is reset only when the event really started; otherwise it stays at or
                // below zero and the next call tries again.
                if (wavestart.IsRunning)
                    defenseDelays[workshopId] = RepeatDefenseDelaySeconds;
            }
        }
    }
    /// <summary>The nearest active workshop defense object the attacker can stress. A defense is raidable only when the attacker is aggressive to its OWNER per <see cref="Actor.IsAggressiveTo"/>. <paramref name="towards"/> restricts to structures ahead of `towards`.</summary>
    public TesObject? FindRaidableStructure(Actor attacker, Vector3 around, float radius, Vector3? towards = null)
    {
        if (attacker == null)
            return null;

        // The heading is flattened to the horizontal plane. A target within 1 unit of the attacker
        // gives a zero heading, which turns off the direction filter.
        var heading = Vector3.Zero;
        if (towards is Vector3 ahead)
        {
            heading = ahead - attacker.Position;
            heading.Z = 0;
            heading = heading.LengthSquared() > 1f ? Vector3.Normalize(heading) : Vector3.Zero;
        }

        TesObject? best = null;
        // Starting from radius squared means only structures strictly inside the radius can win,
        // and each closer one narrows the bound.
        var bestDistSq = radius * radius;
        foreach (var workshop in Workshops.Values)
        {
            if (workshop?.objects == null || workshop.ownerEntityID == 0)
                continue;
            // A zero center is treated as unknown and skips this coarse cull. Otherwise the reach
            // is the search radius plus the workshop radius (or the default) plus slack.
            if (workshop.workshopObjectCenter != Vector3.Zero)
            {
                var reach = radius + (workshop.workshopRadius > 0 ? workshop.workshopRadius : RaidDefaultWorkshopRadius) + RaidWorkshopSlack;
                if (Vector3.DistanceSquared(workshop.workshopObjectCenter, around) > reach * reach)
                    continue;
            }
            if (!IsRaidableOwner(attacker, workshop.ownerEntityID))
                continue;

            var objects = workshop.objects;
            for (var i = 0; i < objects.Count; i++)
            {
                TesObject? tesobj;
                // If the list shrinks between the Count check and the index read, the scan of this
                // workshop stops instead of throwing.
                try { tesobj = objects[i]?.objectData; }
                catch (ArgumentOutOfRangeException) { break; }
                if (!IsRaidableStructure(tesobj, attacker.LocationId))
                    continue;

                var distSq = Vector3.DistanceSquared(tesobj.Position, around);
                if (distSq >= bestDistSq)
                    continue;
                if (heading != Vector3.Zero)
                {
                    var toStruct = tesobj.Position - attacker.Position;
                    toStruct.Z = 0;
                    // A dot product below 0.4 means the structure lies more than about 66 degrees
                    // off the heading. Structures within 1 unit horizontally are never filtered.
                    if (toStruct.LengthSquared() > 1f && Vector3.Dot(Vector3.Normalize(toStruct), heading) < 0.4f)
                        continue;
                }
                best = tesobj;
                bestDistSq = distSq;
            }
        }
        return best;
    }

    /// <summary>The owner of the workshop containing this defense object, or null.</summary>
    public Actor? GetStructureOwner(TesObject obj)
    {
        if (obj == null)
            return null;
        foreach (var workshop in Workshops.Values)
        {
            if (workshop?.objects == null || workshop.ownerEntityID == 0)
                continue;
            var objects = workshop.objects;
            for (var i = 0; i < objects.Count; i++)
            {
                uint objectId;
                try { objectId = objects[i]?.objectID ?? 0; }
                catch (ArgumentOutOfRangeException) { break; }
                // The first workshop whose list holds the object's id decides the owner.
                if (objectId == obj.EntityId)
                    return ResolveOwner(workshop.ownerEntityID);
            }
        }
        return null;
    }

    public bool IsRaidableStructure(TesObject? obj, uint locationId)
    {
        if (obj == null || obj.Deleted || !obj.IsDestructible)
            return false;
        // A location id of 0 turns off the location check.
        if (locationId != 0 && obj.LocationId != locationId)
            return false;
        var dmg = obj.GetComponent<DestructibleObjectSnapshotComponent>();
        if (dmg == null || dmg.RefrDestroyed || dmg.IgnoreDamage || dmg.Health <= 0)
            return false;
        // Besides live health on the snapshot, the object's data entry must also give a positive
        // base health.
        return (world.DataService.GetDestructibleInfo(obj.ReferenceFormID)?.Health ?? 0) > 0;
    }

    /// <summary>Whether the attacker is aggressive to the workshop's owner, read through <see cref="Actor.IsAggressiveTo"/>; the attacker itself never counts.</summary>
    private bool IsRaidableOwner(Actor attacker, uint ownerEntityId)
    {
        var owner = ResolveOwner(ownerEntityId);
        return owner != null && !ReferenceEquals(owner, attacker) && attacker.IsAggressiveTo(owner);
    }

    private Actor? ResolveOwner(uint ownerEntityId)
    {
        // A peer actor takes precedence over the general actor lookup for the same id.
        if (world.ActorManager.TryGetPeerActor(ownerEntityId, out var playerOwner) && playerOwner != null)
            return playerOwner;
        return world.ActorManager.TryGetActor(ownerEntityId, out var owner) ? owner : null;
    }

    /// <summary>
    /// The index from created object to recipe is built once, on first use, under a lock, and `??=`
    /// stops a second thread from rebuilding it. For each created object it keeps the recipe with
    /// the lowest FormID among those that have components.
    /// </summary>
    private COBJ? RecipeCreating(uint formId)
    {
        if (formId == 0)
            return null;

        if (recipeByCreatedObject == null)
        {
            lock (recipeIndexLock)
            {
                recipeByCreatedObject ??= world.DataService.Query<COBJ>(c => c.Createdobject != 0 && c.Components != null && c.Components.Count > 0)
                    .GroupBy(c => c.Createdobject)
                    .ToDictionary(g => g.Key, g => g.OrderBy(c => c.FormID).First());
            }
        }
        return recipeByCreatedObject.TryGetValue(formId, out var recipe) ? recipe : null;
    }

    /// <summary>
    /// A missing global falls back to a multiplier of 1, and a negative value is clamped to 0.
    /// </summary>
    private float ScrapScalar(CMPO? component)
    {
        if (component == null || component.Gnam == 0)
            return 1f;
        var scrap = world.DataService.Get<GLOB>(component.Gnam);
        if (scrap == null)
            return 1f;
        return MathF.Max(0f, scrap.Fltv);
    }

    /// <summary>What breaking an item down returns, keyed by component: the record's stored SCRAP (<see cref="DataService.GetScrapComponents"/>), else derived from the recipe -- base recipe plus each mod-recipe of the item's enabled mods. In the recipe branch each component's count is scaled by the component's scrap scalar, and totals are summed over all recipes; counts that are 0 drop out.</summary>
    public List<ScrapYield> GetScrapYield(InventoryItemNetworkData? item, uint quantity)
    {
        var yield = new List<ScrapYield>();
        if (item == null || quantity == 0)
            return yield;

        var totals = new Dictionary<uint, double>();

        // Stored scrap wins outright; recipes are consulted only when the record has none.
        var stored = world.DataService.GetScrapComponents(item.ItemFormID);
        if (stored.Count > 0)
        {
            // One pile of base scrap per item.
            foreach (var (component, count) in stored)
                Add(component, (double)count * quantity);
        }
        else
        {
            // The item's own form is the base recipe. Each enabled mod adds the recipe that
            // creates that mod's form.
            var recipes = new List<uint> { item.ItemFormID };
            var installed = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
            if (installed?.ModList != null)
            {
                foreach (var mod in installed.ModList)
                {
                    if (!mod.ModData_Disabled)
                        recipes.Add(world.DataService.GetOModFormByWireIndex(mod.index));
                }
            }
            foreach (var recipe in recipes)
            {
                var cobj = RecipeCreating(recipe);
                if (cobj?.Components == null)
                    continue;
                foreach (var component in cobj.Components)
                    Add(component.Component, (double)component.Count * ScrapScalar(world.DataService.Get<CMPO>(component.Component)) * quantity);
            }
        }

        // Round the total down; a component that works out to zero produces nothing.
        foreach (var (component, amount) in totals)
        {
            // The small epsilon lets a total that floating-point arithmetic leaves just under a
            // whole number round to that number. A total of 0.5 floors to 0 and is skipped.
            var whole = (uint)Math.Floor(amount + 1e-6);
            if (whole == 0)
                continue;
            // A component's scrap item comes from its MNAM. Components without one are logged and
            // produce nothing.
            var scrapItem = world.DataService.Get<CMPO>(component)?.Mnam ?? 0;
            if (scrapItem == 0)
            {
                Logging.Write(LogLevel.Verbose, "Scrap: component 0x{0:X8} has no scrap item (MNAM); {1} dropped", component, whole);
                continue;
            }
            yield.Add(new ScrapYield(component, scrapItem, whole));
        }
        return yield;

        void Add(uint component, double count)
        {
            if (component == 0 || count <= 0)
                return;
            // Totals add up across the base recipe and every mod recipe, so shared components
            // combine into one entry.
            totals[component] = totals.GetValueOrDefault(component) + count;
        }
    }

    /// <summary>True when the item is exactly its own scrap, not an item with components worth reclaiming. A loose scrap item is left as it is in a junk box.</summary>
    public bool IsLooseScrap(InventoryItemNetworkData? item)
    {
        if (item == null)
            return false;
        var yield = GetScrapYield(item, 1);
        // The item is loose scrap only when one unit yields exactly one unit of itself, for
        // instance a component item whose stored scrap is a single copy of its own form.
        return yield.Count == 1 && yield[0].ScrapItemForm == item.ItemFormID && yield[0].Count == 1;
    }

    /// <summary>Put every item in a junk box that is not loose scrap and yields something away as scrap, into the same box.</summary>
    public void NormalizeScrapBox(uint scrapBoxId)
    {
        var scrapBox = world.Inventories.GetInventory(scrapBoxId, false);
        if (scrapBox == null)
            return;
        // The item list is copied first because ScrapInto deletes or changes items in this same
        // box during the loop.
        foreach (var item in scrapBox.GetAllItems().ToList())
        {
            // Empty stacks, loose scrap and items that yield nothing stay as they are.
            if (item.Count == 0 || IsLooseScrap(item) || GetScrapYield(item, 1).Count == 0)
                continue;
            // Source and destination are the same box, so each item is replaced by its scrap
            // inside the box.
            ScrapInto(scrapBoxId, scrapBoxId, item.SerializeID, item.Count);
        }
    }

    /// <summary>Break `quantity` of a workbench item into components and deliver their scrap to `destinationId`, removing the source item. Returns the yield applied, or null when the transfer is not valid.</summary>
    public List<ScrapYield>? ScrapInto(uint sourceId, uint destinationId, uint handle, uint quantity)
    {
        var source = world.Inventories.GetInventory(sourceId, false);
        var item = source?.GetItem(handle);
        if (item == null || item.IsEquipStateLocked || item.Count == 0)
            return null;

        // The quantity is clamped to at least 1 and at most the stack size. A request for 10 from
        // a stack of 4 scraps 4 and deletes the item.
        var count = Math.Min(Math.Max(1, quantity), item.Count);
        var yield = GetScrapYield(item, count);
        // When nothing would be produced, the source is left untouched.
        if (yield.Count == 0)
            return null;

        if (count >= item.Count)
            source!.DeleteItem(handle, true);
        else
        {
            item.Count -= count;
            source!.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);
        }
        foreach (var s in yield)
            world.Inventories.AddItem(destinationId, s.ScrapItemForm, checked((int)s.Count));
        Logging.Write(LogLevel.Debug, "Scrapped {0} x{1} (form {2}) from {3} into {4}: {5}", handle, count, TypeHelpers.ToHex(item.ItemFormID), TypeHelpers.ToHex(sourceId), TypeHelpers.ToHex(destinationId), string.Join(", ", yield.Select(y => $"{TypeHelpers.ToHex(y.ScrapItemForm)} x{y.Count}")));
        return yield;
    }

    private sealed class DisplayNode
    {
        public uint Slot;
        public uint[]? Keywords;
        public Vector3 Offset;
        public Vector3 RotationDeg;
    }

    /// <summary>
    /// Saved form of a workshop: its id, the owner's account and character ids, and the object and
    /// wire lists, which default to empty.
    /// </summary>
    public class PersistedWorkshop
    {
        public uint WorkshopId { get; set; }
        public uint OwnerAccountId { get; set; }
        public uint OwnerCharacterId { get; set; }
        public List<CAMPObjectData> Objects { get; set; } = new();
        public List<CAMPWireData> Wires { get; set; } = new();
    }

    /// <summary>
    /// Component is the component record, ScrapItemForm the item form added to inventories, and
    /// Count the whole number produced after flooring.
    /// </summary>
    public readonly record struct ScrapYield(uint Component, uint ScrapItemForm, uint Count);

    private static readonly float WireSlack, WireThickness;
}
