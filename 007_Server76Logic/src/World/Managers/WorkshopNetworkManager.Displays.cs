/*
 * Lets an owner put stash items on their own display cases and machines, and list stash items for
 * sale on registered vending machines. A display request is checked against the machine's owner
 * and the stash. It then gets or creates a per-machine Vendor record in owner.vendors and picks a
 * slot. For a case whose model has display nodes, the item is spawned as a separate object at a
 * node that matches its keywords; for any other machine, a copy goes into the machine's own
 * container. Display nodes are read from ESM snap templates and memoized in displayNodesByBase.
 * RestoreDisplays rebuilds displayed listings, ReleaseMachine undoes them and clears stash prices,
 * and vending offers rewrite a listing's quantity and price before queuing a confirmation.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
    /// <summary>
    /// An owner puts an item from their stash on one of their own display cases or vending machines.
    /// Cases with display nodes get the item placed on a free matching node as its own object; other
    /// machines keep the item in their own container.
    /// </summary>
    public void PlayerDecoratingRequestDisplayDecorateItem(AccountSession session, PlayerDecoratingRequestDisplayDecorateItemInSlot msg)
    {
        Logging.Write(LogLevel.DEBUG, "Player {0} requests to assign display or vending item on {1}. Message {2}",
            TypeHelpers.ToHex(session.ActiveActor.EntityId), msg.VendingMachineID.ToString(), msg.ToString());
        var machine = world.ObjectManager[msg.VendingMachineID];
        var owner = VendingOwner(msg.VendingMachineID);
        // The comparison is by reference, so only the session's own active actor passes.
        if (machine == null || owner == null || owner != session.ActiveActor)
        {
            Logging.Write(LogLevel.DEBUG, "Display: {0} cannot use machine {1}",
                TypeHelpers.ToHex(session.ActiveActor.EntityId), TypeHelpers.ToHex(msg.VendingMachineID));
            return;
        }
        var stash = world.Inventories.GetInventory(owner.StashID, isPlayerStash: true);
        var item = stash.GetItem(msg.ItemServerId);
        // The extra SerializeID comparison means an item returned under a different ID is treated
        // as missing, and the request is dropped.
        if (item == null || item.SerializeID != msg.ItemServerId)
        {
            Logging.Write(LogLevel.DEBUG, "Display: item {0} is not in {1}'s stash", msg.ItemServerId.ToString("X"), TypeHelpers.ToHex(owner.EntityId));
            return;
        }
        var vendor = VendorFor(owner, msg.VendingMachineID, machine.ReferenceFormID);
        // An item already listed on this machine is ignored, so a repeated request neither adds a
        // second listing nor spawns a second object.
        if (vendor.vendorItems.ContainsKey(msg.ItemServerId)) return;
        var taken = vendor.vendorItems.Values.Select(static entry => entry.Slot).ToHashSet();
        // An actor machine never uses nodes, and a case uses them only when its model yields at
        // least one display node.
        var usesNodes = !machine.IsActor && DisplayNodesFor(machine.ReferenceFormID).Count > 0;
        uint slot = 0;
        if (usesNodes)
        {
            var chosen = ChooseDisplaySlot(machine.ReferenceFormID, item.ItemFormID, taken);
            // No free slot fits the item's keywords, so the request ends here, before the stash
            // price is set or anything is spawned.
            if (chosen is not uint free)
            {
                Logging.Write(LogLevel.DEBUG, "Display: {0} has no free slot on {1} for item {2} ({3})",
                    TypeHelpers.ToHex(owner.EntityId), TypeHelpers.ToHex(msg.VendingMachineID), msg.ItemServerId.ToString("X"),
                    TypeHelpers.ToHex(item.ItemFormID));
                return;
            }
            slot = free;
        }
        else
        {
            while (taken.Contains(slot)) slot++;
        }
        // The price is stamped on the stash item itself, and the machine type is chosen by whether
        // the machine is an actor; the stash update that follows sends the changed item.
        SetVendingPrice(item, msg.VendingMachineID,
            machine.IsActor ? MachineType.PersonalVendingMachine : MachineType.ShowcaseCase, msg.ItemPrice);
        stash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Update);
        // A display listing always holds a quantity of one, whatever the stack size in the stash.
        var listing = new VendingItems
        {
            baseType = item.ItemFormID,
            ServerHandle = msg.ItemServerId,
            Quantity = 1,
            Value = msg.ItemPrice,
            Slot = slot
        };
        if (usesNodes)
        {
            // This is 0 when no node matches or the spawn fails; the listing is still stored, and
            // RemoveDisplayedItem treats 0 as nothing to remove.
            listing.DisplayRefId = SpawnDisplayedItem(owner, machine, item, slot);
        }
        else
        {
            listing.DisplayHandle = ShowOnMachine(msg.VendingMachineID, item);
        }
        // Keyed by the stash item's server ID, which is what the duplicate check above looks up.
        vendor.vendorItems[msg.ItemServerId] = listing;
        world.RequestPlayerSave(owner, "display item added", 2d);
        Logging.Write(LogLevel.DEBUG, "Display: {0} shows item {1} on {2} in slot {3} (ref {4})",
            TypeHelpers.ToHex(owner.EntityId), msg.ItemServerId.ToString("X"), TypeHelpers.ToHex(msg.VendingMachineID), slot,
            TypeHelpers.ToHex(listing.DisplayRefId));
    }

    private Vendor VendorFor(Actor owner, uint machineId, uint baseFormId)
    {
        // The index is the count before the new record is added, so an owner's first machine gets
        // 0 and the second gets 1.
        if (!owner.vendors.TryGetValue(machineId, out var vendor))
        {
            owner.vendors[machineId] = vendor = new Vendor
            {
                baseType = baseFormId,
                index = (uint)owner.vendors.Count,
                vendorItems = new ConcurrentDictionary<uint, VendingItems>()
            };
        }
        return vendor;
    }

    // Puts a copy of the item into the machine's own container, creating that container if needed.
    private uint ShowOnMachine(uint machineId, InventoryItemNetworkData item)
    {
        // The container is keyed by the machine's own ID and is created on first use.
        if (!world.Inventories.Exists(machineId))
        {
            world.Inventories.CreateContainer(containerId: machineId);
        }
        world.Inventories.GetInventory(machineId, isPlayerStash: false).MarkFullSyncSent();
        // Adds one copy that carries the stash item's extra data; the stash item stays where it
        // is, and the returned handle becomes the listing's DisplayHandle for HideFromMachine.
        return world.Inventories.AddItem(machineId, item.ItemFormID, 1, -2, true, ItemTransferReason.DecorateModDisplayItem,
            false, false, item.ExtraDataList?.ToList(), true, false, false, false, false, true);
    }

    // Takes the displayed copy back out of the machine's container.
    private void HideFromMachine(uint machineId, uint displayHandle)
    {
        // A handle of 0 means nothing was shown in a container, so there is nothing to take out.
        if (displayHandle == 0 || !world.Inventories.Exists(machineId)) return;
        var state = world.Inventories.GetInventory(machineId, isPlayerStash: false);
        var item = state.GetItem(displayHandle);
        if (item == null || item.SerializeID != displayHandle) return;
        // The item is removed from the container state first, and then a remove update is sent for
        // it.
        state.Remove(displayHandle);
        state.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Remove);
    }

    /// <summary>
    /// Rebuilds every displayed listing of the owner's display machines: node-based cases get their
    /// displayed objects spawned anew, other machines get the item back into their container.
    /// </summary>
    private void RestoreDisplays(Actor owner)
    {
        var stash = world.Inventories.GetInventory(owner.StashID, isPlayerStash: true);
        foreach (var (machineId, vendor) in owner.vendors)
        {
            // Vending machines are skipped, because their listings are only prices on stash items
            // and have nothing displayed.
            if (IsVendingMachine(vendor.baseType)) continue;
            var machine = world.ObjectManager[machineId];
            // A machine missing from the object manager is handled like a non-node machine, so its
            // items go back into its container.
            var usesNodes = machine != null && !machine.IsActor && DisplayNodesFor(vendor.baseType).Count > 0;
            foreach (var listing in vendor.vendorItems.Values)
            {
                var item = stash.GetItem(listing.ServerHandle);
                // A listing whose stash item is gone is skipped but stays in vendorItems.
                if (item == null || item.SerializeID != listing.ServerHandle) continue;
                if (usesNodes)
                {
                    // The old object is removed before a new one is spawned, so repeated restores
                    // do not stack duplicates; the new reference replaces the old one.
                    RemoveDisplayedItem(listing);
                    listing.DisplayRefId = SpawnDisplayedItem(owner, machine, item, listing.Slot);
                }
                else
                {
                    // The old container copy is taken out before a new one is added, for the same
                    // reason.
                    HideFromMachine(machineId, listing.DisplayHandle);
                    listing.DisplayHandle = ShowOnMachine(machineId, item);
                }
            }
        }
    }

    /// <summary>
    /// Gathers the container syncs of the owner's non-vending machines; a machine with no container
    /// sync adds nothing to the list.
    /// </summary>
    public List<BaseGameNetworkMessage> DisplaySyncsFor(Actor owner)
    {
        var syncs = new List<BaseGameNetworkMessage>();
        foreach (var (machineId, vendor) in owner.vendors)
        {
            if (IsVendingMachine(vendor.baseType)) continue;
            var sync = world.Inventories.GetContainerSync(machineId);
            if (sync != null) syncs.Add(sync);
        }
        return syncs;
    }

    private void ReleaseMachine(Actor owner, uint machineId)
    {
        // A machine that was never registered is left alone; otherwise its record is taken out of
        // owner.vendors before cleanup.
        if (!owner.vendors.Remove(machineId, out var vendor)) return;
        var stash = world.Inventories.GetInventory(owner.StashID, isPlayerStash: true);
        foreach (var listing in vendor.vendorItems.Values)
        {
            // Both cleanups do nothing when their ID is 0, so they can both run whatever kind of
            // machine this was.
            HideFromMachine(machineId, listing.DisplayHandle);
            RemoveDisplayedItem(listing);
            var item = stash.GetItem(listing.ServerHandle);
            if (item == null || item.SerializeID != listing.ServerHandle) continue;
            // Clears the price on stash items that still exist, so they are no longer marked as
            // listed.
            ClearVendingPrice(item);
            stash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Update);
        }
        UpdateVendorMarker(owner);
        world.RequestPlayerSave(owner, "vendor machine removed", 2d);
    }

    private bool IsVendingMachine(uint baseFormId)
    {
        var acti = world.DataService.Get<ACTI>(baseFormId);
        // A missing form, keyword list or keyword gives false, so such a machine is treated as a
        // display machine.
        return acti?.Keywordslist?.Keywords?.Contains(PlayerVendingMachineKeyword) ?? false;
    }

    // Display nodes of a case model, read from its snap template chain and memoized per case model.
    private List<DisplayNode> DisplayNodesFor(uint caseBaseForm)
    {
        // Empty results are cached too, so a case model without SNTP is looked up only once.
        return displayNodesByBase.GetOrAdd(caseBaseForm, baseId =>
        {
            var nodes = new List<DisplayNode>();
            var template = world.ESM?.GetRawForm(baseId)?.Field("SNTP");
            // The first four bytes of SNTP are read as the form ID of the snap template where the
            // search starts.
            if (template is { Length: >= 4 }) CollectDisplayNodes(BitConverter.ToUInt32(template, 0), nodes, depth: 0);
            return nodes;
        });
    }

    private void CollectDisplayNodes(uint snapTemplateId, List<DisplayNode> into, int depth)
    {
        var sntp = world.ESM?.GetRawForm(snapTemplateId);
        // Depth starts at 0 and reading stops past 4, so at most five templates in a PNAM chain
        // are read, even if the chain loops.
        if (sntp == null || depth > 4) return;
        foreach (var entry in sntp.AllFields("ENAM"))
        {
            // Layout read below: node form ID at byte 4, offset floats at 8 to 16, rotation in
            // degrees at 20 to 28 and slot at 32; shorter entries are skipped.
            if (entry.Length < 36) continue;
            var nodeId = BitConverter.ToUInt32(entry, 4);
            var node = world.ESM.GetRawForm(nodeId);
            var flags = node?.Field("FNAM") is { Length: >= 4 } fnam ? BitConverter.ToUInt32(fnam, 0) : 0u;
            // Only nodes with DisplayNodeFlag set in FNAM are kept; a node without FNAM counts as
            // flags 0.
            if ((flags & DisplayNodeFlag) == 0) continue;
            into.Add(new DisplayNode
            {
                Keywords = world.DataService.GetRawKeywords(nodeId).ToArray(),
                Offset = new Vector3(BitConverter.ToSingle(entry, 8), BitConverter.ToSingle(entry, 12), BitConverter.ToSingle(entry, 16)),
                RotationDeg = new Vector3(BitConverter.ToSingle(entry, 20), BitConverter.ToSingle(entry, 24), BitConverter.ToSingle(entry, 28)),
                Slot = BitConverter.ToUInt32(entry, 32)
            });
        }
        var next = sntp.Field("PNAM");
        // Nodes of the parent template named by PNAM are appended after this template's own nodes.
        if (next is { Length: >= 4 }) CollectDisplayNodes(BitConverter.ToUInt32(next, 0), into, depth + 1);
    }

    private DisplayNode? DisplayNodeFor(uint caseBaseForm, uint slot, uint itemFormId)
    {
        // A node with no keywords matches any item. Because ties use >=, a later node with the
        // same keyword count replaces an earlier one. For example, if slot 2 has nodes with
        // keywords {} and {A}, an item that carries A takes the {A} node, and any other item takes
        // the {} node.
        var itemKeywords = world.DataService.GetRawKeywords(itemFormId).ToHashSet();
        DisplayNode? best = null;
        // Nodes on one slot are alternatives: the item takes the one whose keywords it all carries, most specific first.
        foreach (var node in DisplayNodesFor(caseBaseForm))
        {
            if (node.Slot == slot && node.Keywords.All(itemKeywords.Contains) &&
                (best == null || node.Keywords.Length >= best.Keywords.Length))
                best = node;
        }
        return best;
    }

    private uint? ChooseDisplaySlot(uint caseBaseForm, uint itemFormId, ICollection<uint> taken)
    {
        // Slots are tried once each, in ascending order, and the first free slot the item fits is
        // returned. For example, with slots {0, 1, 2}, slot 0 taken and the item fitting only slot
        // 2, the result is 2.
        foreach (var slot in DisplayNodesFor(caseBaseForm).Select(static node => node.Slot).Distinct().OrderBy(static s => s))
        {
            if (taken.Contains(slot)) continue;
            if (DisplayNodeFor(caseBaseForm, slot, itemFormId) != null) return slot;
        }
        return null;
    }

    // Spawns the displayed item as its own object at the machine's display node, linked to the camp and
    // to the machine, and carrying the item's own instance data.
    private uint SpawnDisplayedItem(Actor owner, TesObject machine, InventoryItemNetworkData item, uint slot)
    {
        // The node is found again with the same keyword match used to choose the slot; if nothing
        // matches now, nothing is spawned.
        var node = DisplayNodeFor(machine.ReferenceFormID, slot, item.ItemFormID);
        if (node == null) return 0;
        var (position, rotation) = DisplayPlacement(machine, node);
        // The camp is the workshop whose object list holds the machine; when none does, the key
        // defaults to 0 and the owner's CampId is used.
        var campId = Workshops.FirstOrDefault(entry => entry.Value.objects.Any(o => o.objectID == machine.EntityId)).Key;
        if (campId == 0) campId = owner.CampId;
        // If the item's form has no known signature, SCOL is used for the spawned object.
        var itemSig = world.DataService.GetSignatureByFormID(item.ItemFormID)?.Signature ?? WorldSpaceSignature.SCOL;
        var displayed = world.ObjectManager.CreateAndSpawnObject(world.PoolService.GetFreeID(PoolTypes.ENTITY),
            item.ItemFormID, item.ItemFormID, 1f, rotation, position, machine.LocationId, 1,
            0, 0, false, false, owner.EntityId, false, 0, 0, false, 0, 0, false, false,
            500f, false, false, LockLevel.Unlocked, false, false, false, default(UInt128), itemSig, null, null,
            default(FormIndexLists.Quests), false, false, 0f, true, 0f, false, 0, false, false, false, false, false,
            1f, false, 0, false, null, uint.MaxValue, owner.Session, true, 0, uint.MaxValue);
        if (displayed == null) return 0;
        var extras = new List<ExtraDataBase>
        {
            new ExtraDataLinkedRef
            {
                // Links the displayed object to the camp and to the machine it stands on, so both
                // can be found from it.
                ExtraDataType = ExtraData.LinkedRef,
                linkCount = 2,
                bTransientRef = true,
                refDatas =
                [
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList { KeywordIndex = WorkshopItemKeywordIndex, RefID = campId },
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList { KeywordIndex = WorkshopStackedItemParentKeywordIndex, RefID = machine.EntityId }
                ]
            },
            new ExtraDataFactionChanges
            {
                ExtraDataType = ExtraData.FactionChanges,
                FactionChangeList =
                [
                    new ExtraDataFactionChanges.FactionChangesData { FactionIndex = 0, Rank = -1 }
                ]
            }
        };
        // Only the first object-instance extra data of the stash item is carried over.
        var instance = item.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault();
        if (instance != null) extras.Add(instance);
        // The component is enabled before it is updated, so the extra data has a component to go
        // into.
        displayed.EnableComponent<ExtraDataCoreSnapshotComponent>();
        displayed.UpdateComponent<ExtraDataCoreSnapshotComponent>(component => component.AddExtraDatas(extras));
        return displayed.EntityId;
    }

    private void RemoveDisplayedItem(VendingItems listing)
    {
        if (listing.DisplayRefId == 0) return;
        world.ObjectManager.RemoveObject(listing.DisplayRefId, 0, listing.baseType, true);
        // The reference is reset to 0, so a second call on the same listing does nothing.
        listing.DisplayRefId = 0;
    }

    // The node's position and rotation are local to the case; compose them with the case's own transform.
    private static (Vector3 Position, Vector3 Rotation) DisplayPlacement(TesObject machine, DisplayNode node)
    {
        var shell = NifGeometryExtractor.ReferenceMatrix(machine.Position, machine.Rotation, 1f);
        // Node rotation is stored in degrees and converted to radians here.
        var local = NifGeometryExtractor.ReferenceMatrix(node.Offset,
            new Vector3(node.RotationDeg.X, node.RotationDeg.Y, node.RotationDeg.Z) * (MathF.PI / 180f), 1f);
        // With System.Numerics row-vector order, the node's local transform is applied first and
        // the case's transform second.
        var world = local * shell;
        return (world.Translation, ReferenceRotation(world));
    }

    /// <summary>
    /// Takes Euler angles from a rotation matrix and returns them negated. For the identity matrix,
    /// M31 is 0 and both Atan2 calls give 0, so the result is (0, 0, 0).
    /// </summary>
    internal static Vector3 ReferenceRotation(Matrix4x4 m)
    {
        // Clamping keeps rounding error from pushing M31 past ±1, where Asin would return NaN.
        var sy = MathF.Asin(Math.Clamp(m.M31, -1f, 1f));
        float z, x;
        // When the cosine is near zero, X and Z cannot be told apart, so X is set to 0 and all of
        // that turn goes into Z.
        if (MathF.Abs(MathF.Cos(sy)) > 1e-5f)
        {
            x = MathF.Atan2(-m.M32, m.M33);
            z = MathF.Atan2(-m.M21, m.M11);
        }
        else
        {
            x = 0;
            z = MathF.Atan2(m.M12, m.M22);
        }
        return new Vector3(-x, -sy, -z);
    }

    /// <summary>
    /// An owner lists an item from their stash for sale on one of their registered vending machines.
    /// </summary>
    public void CampVendingRequestPlayerVendingCreateOffer(AccountSession session, SecureTradingCampVendingRequestPlayerVendingCreateOffer msg)
    {
        Logging.Write(LogLevel.DEBUG, "Player {0} requests to create an offer on vending item on {1}. Message {2}",
             TypeHelpers.ToHex(session.ActiveActor.EntityId), msg.VendingMachineID.ToString(), msg.ToString());
        var owner = VendingOwner(msg.VendingMachineID);
        // Unlike the display path, a vending offer needs the machine to be registered already; no
        // Vendor record is created here.
        if (owner == null || owner != session.ActiveActor
            || !owner.vendors.TryGetValue(msg.VendingMachineID, out var vendor))
        {
            Logging.Write(LogLevel.DEBUG, "Vending: {0} cannot list on machine {1}: not its owner's registered machine",
                TypeHelpers.ToHex(session.ActiveActor.EntityId), TypeHelpers.ToHex(msg.VendingMachineID));
            return;
        }
        var stash = world.Inventories.GetInventory(owner.StashID, isPlayerStash: true);
        var item = stash.GetItem(msg.ItemServerId);
        // A request for zero items is rejected along with items that are not in the stash.
        if (item == null || item.SerializeID != msg.ItemServerId || msg.ItemQuantity == 0)
        {
            Logging.Write(LogLevel.DEBUG, "Vending: item {0} is not in {1}'s stash", msg.ItemServerId.ToString("X"),
                TypeHelpers.ToHex(owner.EntityId));
            return;
        }
        // The quantity is capped at the stack size; asking for 10 with 4 in the stash lists 4.
        var quantity = Math.Min(msg.ItemQuantity, item.Count);
        // An existing listing is reused, so offering the same item again overwrites its quantity
        // and price instead of adding a listing.
        var listing = vendor.vendorItems.GetOrAdd(msg.ItemServerId, _ => new VendingItems
        {
            baseType = item.ItemFormID,
            ServerHandle = msg.ItemServerId,
            Slot = 0
        });
        listing.Quantity = quantity;
        listing.Value = msg.ItemPrice;
        SetVendingPrice(item, msg.VendingMachineID, MachineType.VendingMachine, msg.ItemPrice);
        stash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Update);
        world.QueueService.Queue(session, MessageTransformer.New<SecureTradingCampVendingPlayerVendingCreateOffer>(offer =>
        {
            offer.VendorId = msg.VendingMachineID;
            offer.ItemServerId = msg.ItemServerId;
            offer.ItemPrice = msg.ItemPrice;
            // The confirmation carries the capped quantity, not the quantity that was requested.
            offer.ItemQuantity = quantity;
            offer.PartialOffer = msg.PartialOffer;
        }));
        UpdateVendorMarker(owner);
        world.RequestPlayerSave(owner, "vending offer created", 2d);
        Logging.Write(LogLevel.DEBUG, "Vending: {0} listed item {1} x{2} at {3} caps each on {4}",
            TypeHelpers.ToHex(owner.EntityId), msg.ItemServerId.ToString("X"), quantity, msg.ItemPrice,
            TypeHelpers.ToHex(msg.VendingMachineID));
    }
}
