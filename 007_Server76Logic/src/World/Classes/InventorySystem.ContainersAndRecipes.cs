using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes;

public partial class InventorySystem
{
    /// <summary>Return the tracked container state for <paramref name="entityId"/>, lazily creating it (owned by the actor with that id, if any) if it does not exist yet.</summary>
    public ContainerInventoryState GetInventory(uint entityId, bool isPlayerStash = false)
    {
        // A container that is already tracked is returned as is, and its attached actor is left
        // unchanged even when it is 0.
        if (_activeContainers.TryGetValue(entityId, out var existing))
            return existing;
        
        var actor = _worldState.ActorManager.GetActor(entityId);
        // This point is reached only when the id is not tracked, so CreateContainer registers it
        // under entityId and returns that same id.
        var createdId = CreateContainer(entityId, isPlayerStash, actor);
        return _activeContainers[createdId];
    }
    
    /// <summary>
    /// Returns the inventory for <paramref name="entityId"/>, associating it with <paramref name="owner"/> on demand:
    /// if the container exists without an attached actor, the owner is attached in place, and if it does not exist yet
    /// it is created with <paramref name="owner"/> recorded as its attached actor. Keeps owner-scoped lookups uniform
    /// even when an inventory was first registered while its actor was still being wired up.
    /// </summary>
    public ContainerInventoryState GetInventory(uint entityId, Actor? owner, bool isPlayerStash = false)
    {
        if (_activeContainers.TryGetValue(entityId, out var existing))
        {
            // An owner is filled in only when none is attached, so an existing owner is never
            // replaced here. CreateContainer with an actor does replace one.
            if (existing.AttachedActorId == 0 && owner != null)
                existing.SetAttachedActor(owner.EntityId);
            return existing;
        }

        // The result is looked up by entityId rather than by the return value, because
        // CreateContainer returns 0 whenever the entry already exists.
        CreateContainer(entityId, isPlayerStash, owner);
        return _activeContainers[entityId];
    }

    /// <summary>
    /// Adds an item of <paramref name="formId"/> to the owner-scoped private overlay for
    /// (<paramref name="containerEntityId"/>, <paramref name="owner"/>), leaving the shared container untouched.
    /// Returns <c>false</c> when an item with that form id already exists in the overlay.
    /// </summary>
    public bool AddOwnerScopedContainerItem(uint containerEntityId, Actor owner, uint formId, int count = 1)
    {
        // Zero ids, a null owner and non-positive counts are rejected with the same false as a
        // duplicate form id.
        if (containerEntityId == 0 || owner == null || formId == 0 || count <= 0) return false;

        // Overlays are keyed by the (container, owner) pair, so every player gets a separate
        // private layer on the same container. The layer is built lazily with isStash false and
        // the owner attached.
        var overlay = privateContainerOverlays.GetOrAdd(
            (containerEntityId, owner.EntityId),
            _ => new ContainerInventoryState(_worldState, containerEntityId, false, owner.EntityId));

        // Only one row per form id is kept. A second add with the same form is refused, and its
        // count is not merged into the row.
        if (overlay.GetItem(formId) != null) return false;

        // The row is added unequipped and instanced, with fanfare suppressed, no HUD damage, no
        // sound and a quick-key index of -2.
        overlay.AddItem(formId, false, -2, true, false, default, null, count, false, false, false, 0, false, true, false);
        // The change records queued by AddItem are dropped. Overlay contents reach the client only
        // when GetItemsFor merges them into the listing.
        overlay.ClearPendingUpdates();
        return true;
    }

    /// <summary>How many of <paramref name="formId"/> the owner's private overlay on <paramref name="containerEntityId"/> holds (0 when none).</summary>
    public uint OwnerScopedContainerItemCount(uint containerEntityId, Actor owner, uint formId)
    {
        // A null owner or a missing overlay counts as 0, the same as a form that is absent.
        if (owner == null ||
            !privateContainerOverlays.TryGetValue((containerEntityId, owner.EntityId), out var overlay)) return 0;
        return overlay.GetItemCount(formId);
    }

    /// <summary>
    /// Server HandleId of the item row in the owner's private overlay on <paramref name="containerEntityId"/> for
    /// <paramref name="formId"/> (0 when the overlay or stack does not exist).
    /// </summary>
    public uint OwnerScopedContainerItemHandle(uint containerEntityId, Actor owner, uint formId)
    {
        if (owner == null ||
            !privateContainerOverlays.TryGetValue((containerEntityId, owner.EntityId), out var overlay)) return 0;
        // The row's SerializeID serves as the handle. A missing row gives 0.
        return overlay.GetItem(formId)?.SerializeID ?? 0;
    }

    /// <summary>True when the owner's private overlay on <paramref name="containerEntityId"/> holds an item with
    /// server HandleId <paramref name="itemHandleId"/>.</summary>
    public bool HasOwnerScopedContainerItem(uint containerEntityId, Actor owner, uint itemHandleId)
    {
        return owner != null &&
               privateContainerOverlays.TryGetValue((containerEntityId, owner.EntityId), out var overlay) &&
               overlay.GetItem(itemHandleId) != null;
    }

    /// <summary>
    /// Moves <paramref name="count"/> of the owner's private-overlay stack <paramref name="itemHandleId"/> on
    /// <paramref name="sourceEntityId"/> into the (shared) target container <paramref name="destinationEntityId"/>,
    /// returning the new destination item's HandleId. A partial count splits the overlay row; taking the whole count
    /// removes it. Returns false when the overlay row is missing or the count exceeds the stack.
    /// </summary>
    public bool TryTransferOwnerScopedContainerItem(Actor owner, uint sourceEntityId, uint destinationEntityId,
        uint itemHandleId, uint count, out uint destinationItemHandleId)
    {
        // The out handle stays 0 on every early failure path.
        destinationItemHandleId = 0;
        if (owner == null) return false;
        if (!privateContainerOverlays.TryGetValue((sourceEntityId, owner.EntityId), out var overlay)) return false;
        // The destination must already be tracked, because this method never creates it.
        if (!_activeContainers.TryGetValue(destinationEntityId, out var destination)) return false;

        var row = overlay.GetItem(itemHandleId);
        // Count must be in 1..row.Count. For example, from a stack of 5, moving 5 removes the row,
        // and moving 3 leaves 2 in the overlay.
        if (row == null || count == 0 || count > row.Count) return false;

        // Re-host a copy of the overlay stack into the shared container, preserving its definition and instance data.
        destinationItemHandleId = destination.AddItem(
            row.ItemFormID, row.IsDefaultItem, row.QuickKeyIndex, row.SupressFanfare, row.SkipExtraDisplayCustomNameSync,
            row.ITEM_TRANSFER_REASON, row.ExtraDataList, (int)count, row.IsEquipped, row.ShowHUDDamage, row.PlaySound,
            row.PredictiveSpendResolveCount, row.IsEquipStateLocked, true, row.IsInDisplayCase);

        // Taking the whole stack deletes the overlay row instead of leaving a zero-count row
        // behind.
        if (count == row.Count)
            overlay.DeleteItem(itemHandleId, true);
        else
        {
            row.Count -= count;
            // A partial move shrinks the overlay row in place, and the row keeps its handle.
            overlay.ItemUpdate(row, LargeDataInventoryUpdate.OperationTypes.Update);
        }

        // As in AddOwnerScopedContainerItem, overlay change records are discarded rather than
        // sent.
        overlay.ClearPendingUpdates();
        // The overlay has already been changed by this point, so the result depends only on the
        // destination handle being non-zero.
        return destinationItemHandleId != 0;
    }

    public void TakeItem(uint containerId, uint itemHandleId, uint count)
    {
        Logging.Write(LogLevel.Debug, "[Container] Taking item - Container {0}, handle {1}, count {2}",
            containerId.ToString(), itemHandleId.ToString(), count);
        // The indexer throws KeyNotFoundException when the container is not tracked.
        var container = _activeContainers[containerId];
        var item = container.GetItem(itemHandleId);

        // A count of 0, or an unknown handle, changes nothing and sends no notification.
        if (item != null && count != 0)
        {
            // The count is clamped at zero rather than wrapping, and the row is kept. For example,
            // taking 7 from 5 leaves 0, and taking 3 from 5 leaves 2.
            item.Count = count >= item.Count ? 0 : item.Count - count;
            NotifyInventoryChanged(container);
        }
    }
    public uint AddItem(uint containerId, uint formId, int count = 1,
        sbyte quickIndex = -2, bool supressFanfare = true,
        ItemTransferReason transferReason = ItemTransferReason.ReasonPickup, bool defaultItem = false, bool skipCustomName = false,
        List<ExtraDataBase>? extraData = null, bool isEquipped = false, bool showHudDamage = true, bool playSound = false,
        bool isEquipStateLocked = false, bool isInstancedItem = false, bool isDisplayItem = false)
    {
        // An untracked container is logged and returns handle 0, with no challenge, recipe or ammo
        // side effects.
        if (!_activeContainers.ContainsKey(containerId))
        {
            Logging.Write(LogLevel.Error, "AddItem called for an non existing item container - container Id {0}, item {1}", containerId.ToString(), formId.ToString());
            return 0;
        }
        
        var handleId = _activeContainers[containerId].AddItem(formId, defaultItem,
            quickIndex, supressFanfare, skipCustomName,
            transferReason, extraData, count, isEquipped, showHudDamage, playSound, 0,
            isEquipStateLocked, isInstancedItem, isDisplayItem);

        // Only peer containers with a positive count reach challenges, story tellers and
        // taught-recipe learning.
        NotifyChallengeItemAdded(containerId, formId, count);

        // Recipes with a learn chance are rolled only for a peer actor. Recipes that are already
        // known are skipped, so this path and the taught-recipe path never add the same recipe
        // twice.
        var peerActor = _worldState.ActorManager.GetPeerActor(containerId);
        if (peerActor != null)
            LearnRecipesFromItem(peerActor, formId);

        // The weapon ammo reference is refreshed only when the item arrives already equipped.
        if (isEquipped)
            UpdateWeaponAmmoRef(containerId);
        return handleId;
    }

    public uint AddItem(Actor actor, uint formId, int count = 1,
        sbyte quickIndex = -2, bool supressFanfare = true,
        ItemTransferReason transferReason = ItemTransferReason.ReasonPickup, bool defaultItem = false, bool skipCustomName = false,
        List<ExtraDataBase>? extraData = null, bool isEquipped = false, bool showHudDamage = true, bool playSound = false,
        bool isEquipStateLocked = false, bool isInstancedItem = false, bool isDisplayItem = false)
    {
        // This overload writes straight to actor.Inventory and does not check whether the
        // container is tracked.
        var handleId = actor.Inventory.AddItem(formId, defaultItem,
            quickIndex, supressFanfare, skipCustomName,
            transferReason, extraData, count, isEquipped, showHudDamage, playSound, 0,
            isEquipStateLocked, isInstancedItem, isDisplayItem);

        NotifyChallengeItemAdded(actor.EntityId, formId, count);
        
        // This runs for any actor, but LearnRecipesFromItem returns early when there is no
        // session.
        LearnRecipesFromItem(actor, formId);

        if (isEquipped)
            UpdateWeaponAmmoRef(actor.EntityId);
        return handleId;
    }

    private bool PassesRecipeLearnChance(COBJ cobj, bool guaranteedOnly)
    {
        // Chance is a percentage. It defaults to 100 (always learned) when no GLOB is set or the
        // GLOB is missing.
        float chance = 100f;
        if (cobj.Learnchance != 0)
            chance = _worldState.DataService.Get<GLOB>(cobj.Learnchance)?.Fltv ?? 100f;

        // A chance of 0 or less is never learned, and 100 or more is always learned. Between
        // those, a roll from 0 to 100 must fall below the chance, so 25 succeeds about one time in
        // four. With guaranteedOnly, the in-between chances always fail.
        if (chance <= 0) return false;
        if (chance >= 100) return true;
        return guaranteedOnly ? false : MersenneRandom.Random(0f, 100f) < chance;
    }

    public void LearnRecipesFromItem(Actor actor, uint itemFormId, bool notify = true, bool guaranteedOnly = false)
    {
        if (actor?.Session == null || itemFormId == 0)
            return;

        var recipeRecords = _worldState.DataService.GetRecipesLearnedFrom(itemFormId);
        foreach (var recipeRecord in recipeRecords)
        {
            var cobj = _worldState.DataService.Get<COBJ>(recipeRecord);
            // Only learn method 0 is handled here.
            if (cobj == null || cobj.Learnmethod != LearnMethodPickedUp)
                continue;

            var recipeIndex = _worldState.DataService.GetCOBJIndex(cobj.FormID);
            // Known recipes are skipped before the roll, so they never use up a random draw. An
            // index of 0 means the recipe could not be resolved.
            if (recipeIndex == 0 || actor.known_COBJ_Recipes.Contains(recipeIndex) || !PassesRecipeLearnChance(cobj, guaranteedOnly))
                continue;

            actor.known_COBJ_Recipes.Add(recipeIndex);
            _worldState.ChallengeManager?.RecordStat(actor, "Recipes Learned", 1, ChallengeTarget.Form(cobj.FormID));
            if (notify)
                _queueService.Queue(actor.Session, MessageTransformer.New<SyncLearnedRecipesMsg>(message =>
                {
                    message.LearnedRecipeID = cobj.FormID;
                    message.ShowNotification = true;
                }));

            Logging.Write(LogLevel.Debug, "Learned recipe {0} from ingredient {1} for actor {2}",
                cobj.FormID.ToHex(), itemFormId.ToHex(), actor.EntityId.ToHex());
        }
    }

    public void LearnRecipesFromInventory(Actor actor)
    {
        // A null actor or inventory yields an empty sequence. Each form with a positive count is
        // processed once, only guaranteed recipes are granted, and no notifications are sent, so
        // repeated calls never roll chances.
        foreach (var itemFormId in actor?.Inventory?.GetAllItems()
             ?.Where(item => item.Count > 0)
             .Select(item => item.ItemFormID)
             .Distinct() ?? [])
            LearnRecipesFromItem(actor, itemFormId, notify: false, guaranteedOnly: true);
    }

    public bool FormStacks(uint formId)
    {
        // An unknown form has a null signature and falls through to stackable. A weapon with no
        // WeaponInfo entry does not stack.
        var signature = _worldState.DataService.GetSignatureByFormID(formId)?.Signature;
        // ARMO is not stackable
        if (signature == WorldSpaceSignature.ARMO)
            return false;

        // WEAP items only stack when they are thrown weapons
        if (signature == WorldSpaceSignature.WEAP)
            return _worldState.WeaponInfo?.GetWeapon(formId)?.IsThrown() ?? false;

        // everything else can stack
        return true;
    }

    public bool IsEquippableItemType(uint formId)
    {
        var signature = _worldState.DataService.GetSignatureByFormID(formId)?.Signature;
        return signature == WorldSpaceSignature.WEAP || signature == WorldSpaceSignature.ARMO;
    }

    public IReadOnlyList<uint> RecipesTaughtBy(byte method, uint itemFormId)
    {
        // The lookup is built once, on first use, and then cached. It holds only methods 0 and 2,
        // keyed by (method, source item), so any other method always yields an empty list.
        var recipesTaught = recipesTaughtByItem ??= _worldState.DataService.GetAll<COBJ>()
            .Where(cobj => cobj != null && cobj.Learnrecipefrom != 0 &&
                           (cobj.Learnmethod == LearnMethodPickedUp || cobj.Learnmethod == LearnMethodIngested))
            .GroupBy(cobj => (cobj.Learnmethod, cobj.Learnrecipefrom))
            .ToDictionary(group => group.Key, group => group.Select(cobj => cobj.FormID).ToList());
        
        return recipesTaught.TryGetValue((method, itemFormId), out var recipes) ? recipes : [];
    }

    public bool LearnRecipe(Actor actor, uint recipeFormId, bool notify = true)
    {
        // This requires a session, a non-zero id and an existing COBJ record.
        if (actor?.Session == null || recipeFormId == 0 || _worldState.DataService.Get<COBJ>(recipeFormId) is not { } recipeRecord)
            return false;

        uint recipeIndex = _worldState.DataService.GetCOBJIndex(recipeFormId);
        // A true result therefore means the recipe was newly added.
        if (recipeIndex == 0 || actor.known_COBJ_Recipes.Contains(recipeIndex))
            return false;

        actor.known_COBJ_Recipes.Add(recipeIndex);
        _worldState.RequestPlayerSave(actor, "recipe learned", 5);
        _worldState.ChallengeManager?.RecordStat(actor, "Recipes Learned", 1, ChallengeTarget.Form(recipeFormId));

        if (notify)
        {
            _worldState.QueueService.Queue(actor.Session, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
            {
                item.LearnedRecipeID = recipeFormId;
                item.ShowNotification = true;
            }));
        }

        Logging.Write(LogLevel.Debug, "Actor {0} learned recipe {1}", actor.EntityId.ToHex(), recipeFormId.ToHex());
        
        return true;
    }

    public void LearnRecipesTaughtByItem(Actor actor, uint itemFormId, bool notify = true, byte method = LearnMethodPickedUp)
    {
        if (actor?.Session == null || itemFormId == 0)
            return;
        
        foreach (var recipe in RecipesTaughtBy(method, itemFormId))
        {
            // guard against duplicates
            var recipeIndex = _worldState.DataService.GetCOBJIndex(recipe);
            // An index of 0 means the recipe could not be resolved.
            if (recipeIndex == 0 || actor.known_COBJ_Recipes.Contains(recipeIndex))
                continue;

            actor.known_COBJ_Recipes.Add(recipeIndex);
            _worldState.ChallengeManager?.RecordStat(actor, "Recipes Learned", 1, ChallengeTarget.Form(recipe));
            
            if (notify)
            {
                _worldState.QueueService.Queue(actor.Session, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
                {
                    item.LearnedRecipeID = recipe;
                    item.ShowNotification = true;
                }));
            }
        }
    }

    private void NotifyChallengeItemAdded(uint containerId, uint formId, int count)
    {
        // Zero or negative counts, and non-peer containers, are ignored entirely.
        if (count <= 0) return;
        if (!_worldState.ActorManager.HasPeer(containerId)) return;

        // If the actor lookup fails, the recipe and story-teller steps are skipped, but the
        // challenge notification below still runs.
        if (_worldState.ActorManager.TryGetActor(containerId, out var actor))
        {
            LearnRecipesTaughtByItem(actor, formId);
            _worldState.StoryTellers?.NotifyInventoryItemAdded(actor, formId);
        }

        // Challenge failures are logged and swallowed so they cannot abort the item add. The
        // recipe and story-teller calls above are not guarded this way.
        try
        {
            _worldState.ChallengeManager?.OnItemAdded(containerId, formId, count);
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Challenge item pickup notification failed for {0}: {1}", formId.ToHex(), ex);
        }
    }

    
    /// <summary>
    /// The chosen faction is discarded.
    /// </summary>
    public uint CreateVendorContainer(NPC_ npcRecord) => CreateVendorContainer(npcRecord, out _);

    /// <summary>
    /// Creates the shared merchant container for an NPC's first vendor faction that has one, and reports that faction.
    /// Returns 0 when the NPC sells nothing. <paramref name="vendorFaction"/> is 0 when no merchant container was used.
    /// </summary>
    public uint CreateVendorContainer(NPC_ npcRecord, out uint vendorFaction)
    {
        uint merchantContainer = 0;
        vendorFaction = 0;

        // The first faction whose container resolves wins, and later factions are never looked up
        // because the iterator is lazy.
        foreach (var factionId in GetVendorFactions(npcRecord, id => _worldState.DataService.Get<FACT>(id)))
        {
            merchantContainer = CreateVendorContainerByFactionId(factionId);
            if (merchantContainer != 0)
            {
                vendorFaction = factionId;
                break;
            }
        }
        
        return merchantContainer;
    }

    /// <summary>
    /// Every faction of an NPC that is flagged as a vendor and carries a merchant container, in record order — an NPC
    /// may declare several, so callers take the first one that resolves rather than only the first.
    /// </summary>
    internal static IEnumerable<uint> GetVendorFactions(NPC_? npcRecord, Func<uint, FACT?> getFaction)
    {
        if (npcRecord?.Factions == null)
            yield break;

        foreach (var factionId in npcRecord.Factions.Keys)
        {
            var faction = getFaction(factionId);
            // A faction is skipped when it lacks the 0x4000 flag bit or has no merchant container.
            if (faction != null && (faction.Flags & 0x4000UL) != 0 &&
                faction.Merchentcontainer != 0)
                yield return factionId;
        }
    }

    /// <summary>
    /// Resolves a vendor faction's shared merchant container entity by its authored FACT FormId (<see cref="FACT.Merchentcontainer"/>).
    /// Returns 0 if the faction has no merchant container.
    /// </summary>
    public uint CreateVendorContainerByFactionId(uint faction)
    {
        uint merchantContainer = 0;
        var factionRecord      = _worldState.DataService.Get<FACT>(faction);
        if (factionRecord != null && factionRecord.Merchentcontainer != 0)
        {
            // If no live object holds the container's FormId, a fresh object is spawned from its
            // REFR at the default position with scale 1, and the new entity id becomes the
            // container. Otherwise the existing id is reused.
            if (!_worldState.ObjectManager.Contains(factionRecord.Merchentcontainer))
            {
                var containerRef = _worldState.DataService.Get<REFR>(factionRecord.Merchentcontainer);
                // A missing REFR leaves the result at 0.
                if (containerRef != null)
                {
                    var merchantContainerObj = _worldState.ObjectManager.CreateAndSpawnObject(
                        entityId: containerRef.FormID,
                        resourceId: 0,
                        referenceFormID: containerRef.Reference,
                        scale: 1,
                        transform: new(),
                        angle: new());
                    
                    _worldState.ObjectManager[merchantContainerObj.EntityId].IsQuestItem = true;
                    merchantContainer = CreateContainer(merchantContainerObj.EntityId);
                    // Stock is generated at level 0 as player-owned.
                    PopulateContainer(merchantContainer, 0, isVendor: true);
                    _populatedContainers[merchantContainer] = 1;
                }
            }
            else
            {
                merchantContainer = factionRecord.Merchentcontainer;
                
                if (!_activeContainers.ContainsKey(merchantContainer))
                    CreateContainer(merchantContainer);
                // Existing stock is only topped up when the container is empty, so stock that
                // remains is not regenerated.
                if (_activeContainers[merchantContainer].IsEmpty)
                    PopulateContainer(merchantContainer, 0, isVendor: true);
                // Marking the container as populated stops GetItemsFor from seeding it again.
                _populatedContainers[merchantContainer] = 1;
            }
        }
        return merchantContainer;
    }

    /// <summary>
    /// The return value is containerId only when a container is newly created. It is 0 whenever the
    /// container already existed, even when an actor was attached.
    /// </summary>
    public uint CreateContainer(uint containerId, bool isStash = false, Actor? actor = null)
    {
        if (!_activeContainers.ContainsKey(containerId))
        {
            if (actor != null)
                Logging.Write(LogLevel.Debug, "[Container] Create Container {0}, IsStash {1}, Owner {2}", containerId.ToString(), isStash.ToString(), actor.EntityId.ToHex());
            else
                Logging.Write(LogLevel.Debug, "[Container] Create Container {0}, IsStash {1}, No Owner", containerId.ToString(), isStash.ToString());
                
            // With no actor, the owner is recorded as 0, which GetInventory's owner overload later
            // fills in.
            _activeContainers.TryAdd(containerId, new ContainerInventoryState(_worldState, containerId, isStash, actor?.EntityId ?? 0));
            return containerId;
        }
        else if (actor != null && _activeContainers.ContainsKey(containerId))
        {
            // In very rare instances some player containers can get registered with no owning actor in which case we need to assign the owning actor
            Logging.Write(LogLevel.Debug, "[Container] Create Container - Container {0} already exists but actor was never assigned. Entity {1}", containerId.ToString(), actor.EntityId.ToHex());
            // This replaces any owner already attached, not only a missing one.
            _activeContainers[containerId].SetAttachedActor(actor.EntityId);
        }
        else
        {
            Logging.Write(LogLevel.Debug, "[Container] Create Container - Container {0} already exists!", containerId.ToString());
        }
        
        return 0;
    }

    /// <summary>
    /// True when the world-object behind <paramref name="containerEntityId"/> carries the CONT stash-box keyword.
    /// </summary>
    private bool IsStashKeywordRef(uint containerEntityId)
    {
        // Fall back to the authored reference's base form when no live object holds one.
        uint baseFormId = _worldState.ObjectManager[containerEntityId]?.ReferenceFormID ?? 0;
        // With no live object, the authored REFR is looked up by the entity id itself.
        if (baseFormId == 0)
            baseFormId = _worldState.DataService.Get<REFR>(containerEntityId)?.Reference ?? 0;
        if (baseFormId == 0) return false;
        // A missing CONT record or keyword list counts as not a stash box.
        return _worldState.DataService.Get<CONT>(baseFormId)?.Keywordslist?.Keywords?.Contains(0x17DBD6u) ?? false;
    }

    /// <summary>
    /// Resolves a container request for the target window. Containers carrying the stash-box keyword are redirected
    /// to the player's private stash; everything else is returned unchanged.
    /// </summary>
    internal uint ResolvePlayerContainer(uint containerEntityId, Actor? actor)
    {
        // Keep direct containers as runtime intent, but redirect the two private-overlay routing keys before anything touches them.
        if (actor == null || containerEntityId == 0 || containerEntityId == actor.EntityId
            || containerEntityId == actor.StashID || containerEntityId == actor.ScrapBoxID)
            return containerEntityId;

        // Only containers carrying the keyword are redirected. An actor's own id, stash and scrap
        // box were returned unchanged above.
        return IsStashKeywordRef(containerEntityId) ? actor.StashID : containerEntityId;
    }

    private bool IsAuthoredWorldContainer(uint containerEntityId)
    {
        var obj = _worldState.ObjectManager[containerEntityId];
        // Actors and non-REFR objects never count as authored world containers.
        if (obj == null || obj.FormType != WorldSpaceSignature.REFR || obj is Actor)
            return false;

        // An originalFormID of 0 means the object is its own authored reference.
        uint authoredFormId = obj.originalFormID != 0 ? obj.originalFormID : containerEntityId;
        return _worldState.DataService.Get<REFR>(authoredFormId) != null;
    }

    public (bool Searched, List<InventoryItemNetworkData> List) GetItemsFor(uint containerEntityId, int level = 0, Actor? actor = null)
    {
        // Because && binds tighter than ||, this branch covers redirected ids and direct requests
        // for the actor's own stash. It only reads: nothing is created or populated, and a missing
        // container yields (false, empty).
        var storageContainerId = ResolvePlayerContainer(containerEntityId, actor);
        if (storageContainerId != containerEntityId || actor != null && containerEntityId == actor.StashID)
        {
            if (storageContainerId != 0 && _activeContainers.TryGetValue(storageContainerId, out var storage))
                return (storage.Searched, storage.GetAllItems());
            return (false, new());
        }

        // A first request creates the container with the requesting actor as owner and seeds it
        // once at the given level.
        if (!_activeContainers.ContainsKey(containerEntityId))
        {
            CreateContainer(containerEntityId, actor: actor);
            PopulateContainer(containerEntityId, level, isVendor: false, actor);
            _populatedContainers[containerEntityId] = 1;
        }
        // Stateful worlds seed authored containers on demand so every player reads the same server-side contents.
        else if (!_populatedContainers.ContainsKey(containerEntityId) && IsAuthoredWorldContainer(containerEntityId))
        {
            // Containers created elsewhere without seeding get their authored contents here, once
            // only.
            PopulateContainer(containerEntityId, level, isVendor: false, actor);
            _populatedContainers[containerEntityId] = 1;
        }

        // The indexer is safe here because the container was created above if it was missing.
        var items = _activeContainers[containerEntityId].GetAllItems();

        // Layer this owner's private overlay on top so a player also sees what only they should see.
        // `Searched` still reflects the shared container.
        if (actor != null &&
            privateContainerOverlays.TryGetValue((containerEntityId, actor.EntityId), out var overlay))
            items = items.Concat(overlay.GetAllItems()).ToList();

        // Searched is read from the shared container even when overlay rows were merged in.
        return (_activeContainers[containerEntityId].Searched, items);
    }
}
