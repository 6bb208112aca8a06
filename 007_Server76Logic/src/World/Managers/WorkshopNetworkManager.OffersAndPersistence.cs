/*
 * Lets a camp vending machine's owner take offers off sale and lets another player buy them, and
 * saves public workshops held by a character to a JSON file and rebuilds them on load. A purchase
 * checks the listing against the owner's stash and the buyer's caps, moves the item, then moves
 * the caps less a fee, shrinks the listing, notifies both sides, flushes both inventories and asks
 * for both players to be saved. Saving snapshots every held public workshop from the shared
 * Workshops table and writes only when the JSON differs from lastPersistedJson, under persistLock.
 * Loading restores ownership, respawns pieces under new entity ids, remaps cables onto them and
 * recalculates power.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Only the machine's owner, acting through this session, may unlist. A requested quantity
        /// of 0 means the whole listing; any other request is capped at what is listed.
        /// </summary>
        public void CampVendingRequestPlayerVendingRemoveOffer(AccountSession session, SecureTradingCampVendingRequestPlayerVendingRemoveOffer msg)
        {
            Actor machineOwner = VendingOwner(msg.VendingMachineID);
            // Fails when the owner is unknown, the caller is not the owner, the machine is not
            // among the owner's vendors, or the item is not listed on it.
            if (machineOwner == null || machineOwner != session.ActiveActor ||
                !machineOwner.vendors.TryGetValue(msg.VendingMachineID, out Vendor machine) || !machine.vendorItems.TryGetValue(msg.ItemServerId, out VendingItems listing))
            {
                Logging.Write(LogLevel.Warning, "Vending: {0} cannot remove item {1} from {2}",
                    session.ActiveActor.EntityId.ToHex(), msg.ItemServerId.ToString("X"), msg.VendingMachineID.ToHex());
                return;
            }

            // Example: with 5 listed, a request of 0 removes 5, a request of 8 removes 5, and a
            // request of 2 removes 2 and leaves 3.
            uint removed = msg.ItemQuantity == 0 ? listing.Quantity : Math.Min(msg.ItemQuantity, listing.Quantity);

            listing.Quantity -= removed;
            if (listing.Quantity == 0)
            {
                // A listing is dropped only when its quantity reaches zero; a partial removal
                // keeps the entry with the smaller count.
                machine.vendorItems.TryRemove(msg.ItemServerId, out _);
                // The item stops being listable. The stack itself stays in the owner's stash - unlisting is
                // not selling.
                ContainerInventoryState ownerStash = world.Inventories.GetInventory(machineOwner.StashID, true);
                InventoryItemNetworkData item = ownerStash.GetItem(msg.ItemServerId);
                // The handle check confirms the stash returned the very stack named in the request
                // before its price is cleared.
                if (item != null && item.SerializeID == msg.ItemServerId)
                {
                    ClearVendingPrice(item);
                    // The changed item is pushed with the Add operation so the owner's stash entry
                    // carries the cleared price.
                    ownerStash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Add);
                }
            }

            // The confirmation carries the amount actually removed, so a request of 0 still tells
            // the client the real count.
            world.QueueService.Queue(session, MessageTransformer.New<SecureTradingCampVendingPlayerVendingRemoveOffer>(offer =>
            {
                offer.VendorId = msg.VendingMachineID;
                offer.ItemServerId = msg.ItemServerId;
                offer.ItemQuantity = removed;
            }));
            // The machine inventory is resent to the owner, the map marker refreshed and a save
            // requested, so the unlisting is persisted.
            QueueVendingInventory(session, msg.VendingMachineID, machineOwner);
            UpdateVendorMarker(machineOwner);
            world.RequestPlayerSave(machineOwner, "vending offer removed");
            Logging.Write(LogLevel.Warning, "Vending: {0} took item {1} x{2} off sale", machineOwner.EntityId.ToHex(), msg.ItemServerId.ToString("X"), removed);
        }

        /// <summary>
        /// Sells count units of one listing to the session's actor. Every rejection sends
        /// VendingAcceptFail with a reason; nothing is changed on a rejection before the item
        /// transfer.
        /// </summary>
        public void CampVendingRequestPlayerVendingAcceptOffer(AccountSession session, SecureTradingCampVendingRequestPlayerVendingAcceptOffer msg)
        {
            Actor buyer = session.ActiveActor;
            if (buyer == null)
            {
                return;
            }

            uint machineId = msg.VendingMachineID;
            uint handle = msg.ItemServerId;
            uint count = msg.ItemCount;

            Actor machineOwner = VendingOwner(machineId);
            VendingItems listing = null;
            // The owner must be online (has a Session), must not be the buyer, and count must lie
            // between 1 and the listed quantity. listing starts null so the log can report it as
            // missing.
            if (machineOwner?.Session == null || machineOwner == buyer || !machineOwner.vendors.TryGetValue(machineId, out Vendor machine) ||
                !machine.vendorItems.TryGetValue(handle, out listing) || count == 0 || count > listing.Quantity)
            {
                Logging.Write(LogLevel.Warning, "Vending: {0} cannot buy {1} x{2} from machine {3} (listing {4})",
                    buyer.EntityId.ToHex(), handle.ToString("X"), count, machineId.ToHex(), listing == null ? "missing" : $"x{listing.Quantity}");
                VendingAcceptFail(session, TradeFailReason.TRADED_ITEM_NO_LONGER_EXISTS);
                return;
            }

            ContainerInventoryState ownerStash = world.Inventories.GetInventory(machineOwner.StashID, true);
            InventoryItemNetworkData stackInStash = ownerStash.GetItem(handle);
            // The stash must still hold the exact stack with at least count units; otherwise the
            // listing is stale.
            if (stackInStash == null || stackInStash.SerializeID != handle || stackInStash.Count < count)
            {
                // The client only ever acts on the listing it was shown (which carries the count),
                // so a missing stack or a count above it can only mean the server's copy is stale.
                Logging.Write(LogLevel.Warning, "Vending: listed item {0} is no longer in {1}'s stash", handle.ToString("X"), machineOwner.EntityId.ToHex());
                // The stale listing is dropped outright and the buyer is sent the machine's
                // current inventory, so they see what is really on offer.
                machine.vendorItems.TryRemove(handle, out _);
                VendingAcceptFail(session, TradeFailReason.TRADED_ITEM_NO_LONGER_EXISTS);
                QueueVendingInventory(session, machineId, machineOwner);
                return;
            }

            // The product is taken in 64 bits so price times count cannot wrap; e.g. 300 caps each
            // times 4 is 1200. A buyer with no caps entry counts as having 0.
            ulong totalCaps = (ulong)listing.Value * count;
            uint ownerCaps = world.Inventories.GetCurrencies(buyer.EntityId, true).TryGetValue(VendingCapsCurrencyId, out uint balance) ? balance : 0;
            // Totals above int.MaxValue are refused because the caps are later applied as an int;
            // a total the buyer cannot cover fails with INSUFFICIENT_RESOURCES.
            if (totalCaps > int.MaxValue || ownerCaps < totalCaps)
            {
                VendingAcceptFail(session, TradeFailReason.INSUFFICIENT_RESOURCES);
                return;
            }

            // Integer division rounds down, so with a fee of 10 percent a 1200 cap sale yields 120
            // and a 15 cap sale yields 1.
            ulong fee = (totalCaps * VendingFeePercent) / 100u;
            // The form id for the sale HUD message; read now, before the stack leaves the owner's stash.
            uint formId = stackInStash.ItemFormID;

            // The item moves first: nothing has paid yet, so a failed move has nothing to refund.
            if (!world.Inventories.TransferItem(machineOwner.StashID, buyer.EntityId, handle, count, out uint newHandle))
            {
                // A failed transfer returns before any caps move or the listing changes, so the
                // sale simply does not happen.
                Logging.Write(LogLevel.Error, "Vending: moving item {0} x{1} from {2}'s stash to {3} failed",
                    handle.ToString("X"), count, machineOwner.EntityId.ToHex(), buyer.EntityId.ToHex());
                VendingAcceptFail(session, TradeFailReason.TRADED_ITEM_NO_LONGER_EXISTS);
                return;
            }

            // Freshly acquired - nobody has set it for sale yet.
            ContainerInventoryState buyerInventory = world.Inventories.GetInventory(buyer.EntityId);
            // The bought stack is looked up by newHandle, the handle the transfer gave it in the
            // buyer's inventory, which can differ from the stash handle.
            InventoryItemNetworkData bought = buyerInventory.GetItem(newHandle);
            if (bought != null && bought.SerializeID == newHandle)
            {
                ClearVendingPrice(bought);
                buyerInventory.ItemUpdate(bought, LargeDataInventoryUpdate.OperationTypes.Add);
            }

            // A free listing skips the caps step entirely.
            if (totalCaps > 0)
            {
                world.Inventories.AddCurrency(machineOwner.EntityId, VendingCapsCurrencyId, 0);
                // The buyer pays the full total and the owner receives the total less the fee, so
                // the fee is kept back from the owner rather than charged on top; e.g. 1200 paid,
                // 1080 credited.
                buyerInventory.ModifyCaps(session, -(int)totalCaps);
                world.Inventories.GetInventory(machineOwner.EntityId).ModifyCaps(machineOwner.Session, (int)(totalCaps - fee));
            }

            // The listing shrinks only after item and caps have moved; e.g. 5 listed, 2 bought, 3
            // remain.
            listing.Quantity -= count;
            if (listing.Quantity == 0)
            {
                machine.vendorItems.TryRemove(handle, out _);
            }

            // Buyer and owner both get the accept message. CapsValue echoes the client's figure;
            // the server charged totalCaps.
            foreach (AccountSession seller in new[] { session, machineOwner.Session })
            {
                world.QueueService.Queue(seller, MessageTransformer.New<SecureTradingCampVendingPlayerVendingAcceptOffer>(offer =>
                {
                    offer.VendingMachineID = machineId;
                    offer.ItemServerId = handle;
                    offer.ItemCount = count;
                    offer.CapsValue = msg.CapsValue;
                }));
            }
            // The owner's sale HUD uses the form id read before the transfer, since the stack has
            // left the stash by now.
            world.QueueService.Queue(machineOwner.Session, MessageTransformer.New<SecureTradingCampVendingShowItemSoldHudMessage>(sold =>
            {
                sold._BuyerID = buyer.EntityId;
                sold._ItemBaseObjID = formId;
                sold._ItemSoldCount = count;
            }));
            // Both inventories are flushed before the buyer is resent the machine inventory, and
            // both players are queued for saving.
            world.Inventories.FlushTo(machineOwner);
            world.Inventories.FlushTo(buyer);
            QueueVendingInventory(session, machineId, machineOwner);
            UpdateVendorMarker(machineOwner);
            world.RequestPlayerSave(machineOwner, "vending sale");
            world.RequestPlayerSave(buyer, "vending purchase");
            Logging.Write(LogLevel.Information, "Vending: {0} bought item {1} x{2} from {3} for {4} caps, {5} fee (client said {6})",
                buyer.EntityId.ToHex(), handle.ToString("X"), count, machineOwner.EntityId.ToHex(), totalCaps, fee, msg.CapsValue);
        }

        /// <summary>
        /// Queues an accept-failure message with the given reason to the buyer's session, stamped
        /// with its active actor's id.
        /// </summary>
        private void VendingAcceptFail(AccountSession buyer, TradeFailReason reason)
        {
            world.QueueService.Queue(buyer, MessageTransformer.New<SecureTradingCampVendingPlayerVendingAcceptFail>(item =>
            {
                item.BuyerId = buyer.ActiveActor.EntityId;
                item.FAIL_TYPE = reason;
            }));
        }

        /// <summary>
        /// Persistence is on only when the settings instance exists and its flag is true; a missing
        /// instance counts as off.
        /// </summary>
        private static bool PersistentWorkshopsEnabled
        {
            get { return Settings.Instance?.PersistentWorkshops == true; }
        }

        /// <summary>
        /// The save file lives under the server data directory; the temporary file used when saving
        /// sits beside it.
        /// </summary>
        private string PersistentWorkshopsPath
        {
            get { return System.IO.Path.Combine(Settings.Instance.ServerDataPath, PersistentWorkshopsFile); }
        }

        /// <summary>
        /// True only when persistence is on, the workshop is public and a character id is still
        /// recorded as its owner.
        /// </summary>
        private bool HeldByOfflineOwner(uint workshopId)
        {
            return PersistentWorkshopsEnabled &&
                Workshops.TryGetValue(workshopId, out Workshop claim) && claim.PublicWorkShop && claim.ownerCharacterId != 0;
        }

        /// <summary>
        /// Records the session's actor, account and character as owner and saves at once. Does
        /// nothing for an unknown workshop or a session with no active actor.
        /// </summary>
        private void SetWorkshopOwner(uint workshopId, AccountSession session)
        {
            if (!Workshops.TryGetValue(workshopId, out Workshop claim) || session?.ActiveActor == null)
            {
                return;
            }

            claim.ownerEntityID = session.ActiveActor.EntityId;
            claim.ownerAccountId = session.AccountInfo.Id;
            claim.ownerCharacterId = session.PlayerSession.Id;
            // A fresh owner gets the whole first-defense window again (the same delay the first claim gets),
            // so taking a workshop over buys a defender as much time as capturing a new one would.
            defenseDelays[workshopId] = FirstDefenseDelaySeconds;
            // Saving here means a change of owner does not wait for the periodic timer; the save
            // itself is skipped when nothing changed.
            SavePersistentWorkshops();
        }

        /// <summary>
        /// Tears the build out of the world and forgets the owner, so the workshop drops out of the
        /// next snapshot. Unknown ids are ignored.
        /// </summary>
        private void ClearWorkshopBuild(uint workshopId)
        {
            if (!Workshops.TryGetValue(workshopId, out Workshop claim))
            {
                return;
            }

            // The loop walks a copy, so it stays valid if the collection changes while pieces are
            // removed.
            foreach (WorkshopObject piece in claim.objects.ToList())
            {
                TesObject obj = piece.objectData;
                if (obj == null)
                {
                    continue;
                }

                if (obj is Actor actor)
                {
                    // A built character is an actor, not a plain world object, so it is removed as one.
                    RemoveActorPiece(actor);
                    continue;
                }
                // A generic piece leaving the build has to leave the world sim too - otherwise it stays a
                // solid obstacle until another placement in the same spot happens to displace it.
                world.WorldSim?.RemoveBuiltObject(obj.EntityId, obj.Position, obj.LocationId);
                world.ObjectManager.RemoveObject(obj.EntityId, 0, obj.ReferenceFormID);
            }

            foreach (WorkshopWire wire in claim.wires.ToList())
            {
                // Cables are removed by their own entity id with the shared wire base form.
                world.ObjectManager.RemoveObject(wire.WireEntityId, 0, WireBaseForm);
            }

            // With all three owner ids zeroed, CapturePersistentWorkshops skips this workshop and
            // HeldByOfflineOwner returns false for it.
            claim.objects.Clear();
            claim.wires.Clear();
            claim.ownerEntityID = 0;
            claim.ownerAccountId = 0;
            claim.ownerCharacterId = 0;
            SavePersistentWorkshops();
        }

        /// <summary>
        /// Builds the save data: one entry per public workshop with an owning character, holding
        /// its live pieces and the cables between kept pieces.
        /// </summary>
        private List<PersistedWorkshop> CapturePersistentWorkshops()
        {
            List<PersistedWorkshop> snapshot = new List<PersistedWorkshop>();
            foreach (KeyValuePair<uint, Workshop> entry in Workshops)
            {
                Workshop claim = entry.Value;
                if (!claim.PublicWorkShop || claim.ownerCharacterId == 0)
                {
                    continue;
                }

                PersistedWorkshop persisted = new PersistedWorkshop
                {
                    WorkshopId = entry.Key,
                    OwnerAccountId = claim.ownerAccountId,
                    OwnerCharacterId = claim.ownerCharacterId
                };
                foreach (WorkshopObject build in claim.objects.ToList())
                {
                    TesObject obj = build.objectData;
                    TESObjectREFRCoreSnapshotComponent piece = obj?.GetComponent<TESObjectREFRCoreSnapshotComponent>();
                    // Actors (built characters) have no core snapshot component but are kept all the same.
                    if (obj == null || (piece == null && obj is not Actor) || obj.Deleted)
                    {
                        continue;
                    }
                    persisted.Objects.Add(new CAMPObjectData
                    {
                        Id = obj.EntityId,
                        BaseObjectID = obj.ReferenceFormID,
                        positionX = obj.Position.X,
                        positionY = obj.Position.Y,
                        positionZ = obj.Position.Z,
                        rotationX = obj.Rotation.X,
                        rotationY = obj.Rotation.Y,
                        rotationZ = obj.Rotation.Z,
                        LocationID = obj.LocationId,
                        Scale = obj.Scale,
                        isPowered = piece?.Powered ?? false,
                        LockLevel = piece?.LockLevel ?? LockLevel.NONE
                    });
                }

                // Cable endpoints are checked against this set of saved piece ids.
                HashSet<uint> keptObjects = persisted.Objects.Select(o => o.Id).ToHashSet();
                foreach (WorkshopWire wire in claim.wires.ToList())
                {
                    // A cable is only reproducible if both of its pieces were kept too - one that dangles
                    // on a dropped piece is better off gone than rebuilt half-attached in mid-air.
                    if (!keptObjects.Contains(wire.Endpoint0) || !keptObjects.Contains(wire.Endpoint1))
                    {
                        continue;
                    }
                    persisted.Wires.Add(new CAMPWireData
                    {
                        Endpoint0 = wire.Endpoint0,
                        Endpoint1 = wire.Endpoint1,
                        ConnectType0 = wire.ConnectType0,
                        ConnectType1 = wire.ConnectType1,
                        positionX = wire.Position.X,
                        positionY = wire.Position.Y,
                        positionZ = wire.Position.Z,
                        rotationZ = wire.ZRotation
                    });
                }

                snapshot.Add(persisted);
            }

            // Sorting by workshop id makes the JSON independent of dictionary order, so the
            // equality test in SavePersistentWorkshops only sees real changes.
            return snapshot.OrderBy(w => w.WorkshopId).ToList();
        }

        /// <summary>
        /// Does nothing when persistence is off or the snapshot serializes to the last written
        /// text. Errors are logged, not thrown.
        /// </summary>
        public void SavePersistentWorkshops()
        {
            if (!PersistentWorkshopsEnabled)
            {
                return;
            }

            try
            {
                // The lock keeps the timer save and direct saves from overlapping on the same
                // files and on lastPersistedJson.
                lock (persistLock)
                {
                    string json = Json.Serialize(CapturePersistentWorkshops());
                    if (json == lastPersistedJson)
                    {
                        return;
                    }

                    string file = PersistentWorkshopsPath;
                    string temporaryFile = file + ".tmp";
                    // Writing a side file and then moving it over the target with overwrite means
                    // the save file is replaced whole, not left half-written.
                    System.IO.File.WriteAllText(temporaryFile, json);
                    System.IO.File.Move(temporaryFile, file, true);
                    // Set only after the move succeeds, so a failed write is retried in full on
                    // the next save.
                    lastPersistedJson = json;
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Persistent workshops: save failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Registers a timer that calls SavePersistentWorkshops every
        /// PersistentWorkshopsSaveSeconds; nothing is scheduled when persistence is off.
        /// </summary>
        private void StartPersistentWorkshopSaves()
        {
            if (!PersistentWorkshopsEnabled)
            {
                return;
            }

            world.TimerService.CreateTimer(PersistentWorkshopsSaveSeconds,
                _ => SavePersistentWorkshops(), true);
        }

        /// <summary>
        /// Restores saved workshops when persistence is on and the file exists. A read or parse
        /// error logs and restores nothing; a null result becomes an empty list.
        /// </summary>
        private void LoadPersistentWorkshops()
        {
            if (!PersistentWorkshopsEnabled)
            {
                return;
            }

            string file = PersistentWorkshopsPath;
            if (!System.IO.File.Exists(file))
            {
                return;
            }

            List<PersistedWorkshop> persisted;
            try
            {
                // Seeding lastPersistedJson with the file text lets a first save that produces
                // identical text be skipped.
                lastPersistedJson = System.IO.File.ReadAllText(file);
                persisted = Json.Deserialize<List<PersistedWorkshop>>(lastPersistedJson) ?? new List<PersistedWorkshop>();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Persistent workshops: could not read {0}: {1}", file, ex.Message);
                return;
            }

            foreach (PersistedWorkshop entry in persisted)
            {
                TesObject workshop = world.ObjectManager[entry.WorkshopId];
                // Entries for workshops that no longer exist or are no longer public are dropped
                // with a log line.
                if (workshop == null || !Workshops.TryGetValue(entry.WorkshopId, out Workshop claim) || !claim.PublicWorkShop)
                {
                    Logging.Write(LogLevel.Error, "Persistent workshops: workshop {0} no longer exists; its save was dropped", entry.WorkshopId.ToHex());
                    continue;
                }

                // Only the account and character ids come back; ownerEntityID is left as it was.
                claim.ownerAccountId = entry.OwnerAccountId;
                claim.ownerCharacterId = entry.OwnerCharacterId;

                // Put the workshop straight into the controlled state, with no claim or contest running.
                workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                {
                    item.WorkshopState = WorkshopState.CONTROLLED;
                    item.WorkshopFlagStatus = WorkshopState.NEUTRAL;
                    item.StateTransition = 200;
                    item.Claimant = 0;
                    item.Contestant = 0;
                    item.WallActive = false;
                });

                // Maps each saved piece id to the new entity id it respawned with, because pieces
                // are spawned under fresh ids and cables must be pointed at those.
                Dictionary<uint, uint> rebuilt = new Dictionary<uint, uint>();
                foreach (CAMPObjectData data in entry.Objects)
                {
                    // A form id with no known signature is spawned as STAT; NPC_ pieces go through
                    // the actor path instead.
                    WorldSpaceSignature kind = world.DataService.GetSignatureByFormID(data.BaseObjectID)?.Signature ?? WorldSpaceSignature.STAT;
                    if (kind == WorldSpaceSignature.NPC_)
                    {
                        Actor piece = SpawnActorPiece(data.BaseObjectID, new Vector3(data.positionX, data.positionY, data.positionZ),
                            new Vector3(data.rotationX, data.rotationY, data.rotationZ), data.LocationID, null, entry.WorkshopId);
                        // An actor that fails to spawn is left out of the map, so cables attached
                        // to it are dropped below.
                        if (piece != null)
                        {
                            rebuilt[data.Id] = piece.EntityId;
                            claim.objects.Add(new WorkshopObject { objectID = piece.EntityId, objectData = piece });
                        }
                        continue;
                    }

                    // Each plain piece takes a fresh id from the entity pool, with its saved
                    // scale, transform, location, lock level and power flag.
                    TesObject piece2 = world.ObjectManager.CreateAndSpawnObject(
                        world.PoolService.GetFreeID(PoolTypes.ENTITY), data.BaseObjectID, data.BaseObjectID, data.Scale,
                        new Vector3(data.rotationX, data.rotationY, data.rotationZ), new Vector3(data.positionX, data.positionY, data.positionZ),
                        data.LocationID, 1, 0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500.0f, false, false,
                        data.LockLevel, false, true, false, default, kind, null, null, default, true, data.isPowered);
                    piece2.CanActivate = true;
                    piece2.EnableComponent<ExtraDataCoreSnapshotComponent>();
                    piece2.EnableComponent<ScriptObjectSnapshotComponent>();
                    // Each restored piece gets a linked reference to this workshop under the
                    // workshop item keyword, plus a faction change entry.
                    piece2.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
                    {
                        item.AddExtraDatas(
                        [
                            new ExtraDataLinkedRef
                            {
                                ExtraDataType = Data.Snapshots.Structs.ExtraData.LINKED_REF,
                                linkCount = 1,
                                bTransientRef = true,
                                refDatas = [new ExtraDataLinkedRef.ExtraLinkedRefKeywordList { KeywordIndex = WorkshopItemKeywordIndex, RefID = entry.WorkshopId }]
                            },
                            new ExtraDataFactionChanges
                            {
                                ExtraDataType = Data.Snapshots.Structs.ExtraData.FACTION_CHANGES,
                                FactionChangeList = [new ExtraDataFactionChanges.FactionChangesData { FactionIndex = 0, Rank = -1 }]
                            }
                        ]);
                    });
                    rebuilt[data.Id] = piece2.EntityId;
                    claim.objects.Add(new WorkshopObject { objectID = piece2.EntityId, objectData = piece2 });
                }

                foreach (CAMPWireData wire in entry.Wires)
                {
                    // A cable whose pieces did not both make it back is dropped - a dangling cable has
                    // nothing to hang off in the world.
                    if (!rebuilt.TryGetValue(wire.Endpoint0, out uint endpoint0) ||
                        !rebuilt.TryGetValue(wire.Endpoint1, out uint endpoint1))
                    {
                        continue;
                    }
                    // The cable is recreated with no session, between the remapped endpoint ids.
                    CreateWire(null, endpoint0, endpoint1, wire.ConnectType0, wire.ConnectType1,
                        new Vector3(wire.positionX, wire.positionY, wire.positionZ), wire.rotationZ, entry.WorkshopId);
                }

                // Power is recalculated only once every piece and cable of this workshop exists.
                RecalculatePower(entry.WorkshopId);
                // The counts logged are those in the save, not those actually rebuilt.
                Logging.Write(LogLevel.Warning, "Persistent workshops: restored {0} ({1} pieces, {2} cables)", entry.WorkshopId.ToHex(), entry.Objects.Count, entry.Wires.Count);
            }
        }

        /// <summary>
        /// True for a living actor in the workshop's location whose X and Y lie within the claim
        /// radius of the claim center; height is ignored. Example: center (0,0) and actor at (3,4)
        /// gives distance 5, inside when the radius is at least 5.
        /// </summary>
        public bool IsInsideWorkshop(uint workshopId, Actor actor)
        {
            TesObject workshop = world.ObjectManager[workshopId];
            return actor != null && !actor.IsDead && workshop != null && actor.LocationId == workshop.LocationId &&
                Vector2.Distance(ClaimCenter(workshopId), new Vector2(actor.Position.X, actor.Position.Y)) <= ClaimRadius(workshopId);
        }
    }
}
