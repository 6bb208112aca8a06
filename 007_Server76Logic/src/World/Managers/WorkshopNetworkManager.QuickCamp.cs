/*
 * Keeps a player's display cases and vending listings in step with their stash, moves and stores
 * CAMP pieces, spawns the quick camp, and registers public and CAMP workshops at startup. Display
 * items are matched to the player's vendors by machine ID. Vending listings are keyed by stash
 * item handle, so a stash withdrawal trims or drops the matching listing, refreshes the vendor
 * marker and requests a save. Quick camp placement reads and writes the actor's quick camp
 * position, rotation, placed flag and object ID list. Workshop setup hooks claim rules, creates
 * public hubs from ESM references, loads persistent workshops, then adds a fixed list of CAMP
 * workshops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        private void ReconcileDisplayedItem(
            Actor actor,
            ContainerInventoryState stash,
            InventoryItemNetworkData item,
            ExtraDataPlayerVendingPrice tag,
            UInt32 machineId)
        {
            // A stash item whose price tag points at one of the actor's non-vending vendors is
            // relisted there if it is not already listed. A tag that points at a vending machine
            // or at an unknown machine ID is stripped instead.
            Vendor? v;
            if (actor.vendors.TryGetValue(machineId, out v) && !IsVendingMachine(v.baseType)) {
                // Listings are keyed by the item's serialize ID, so an item already shown returns
                // without touching the slot map or the item.
                if (v.vendorItems.ContainsKey(item.SerializeID))
                    return;
                // Picks the lowest slot number not in use. For example, used slots {0, 1, 3} give
                // free = 2, and an empty vendor gives slot 0.
                var usedSlots = v.vendorItems.Values.Select(e => e.Slot).ToHashSet();
                UInt32 free = 0;
                while (usedSlots.Contains(free))
                    free++;
                // Writes the machine ID back into the tag so it matches the vendor the item now
                // sits on.
                tag.MachineID = machineId;
                v.vendorItems[item.SerializeID] = new VendingItems {
                    baseType = item.ItemFormID, ServerHandle = item.SerializeID, Quantity = 1,
                    Value = tag.Price, Slot = free
                };
                // The item flag and the inventory update keep the client's stash view in line with
                // the new listing.
                item.IsInDisplayCase = true;
                stash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);
                Logging.Write(LogLevel.Info, "Display: {0} relisted tagged stash item {1} ({2}) on {3} slot {4}",
                    actor.EntityId.ToHex(), item.SerializeID.ToString("X"), item.ItemFormID.ToHex(),
                    machineId.ToHex(), free);
            } else {
                // The tag is removed and the change is pushed, so the item no longer claims a
                // display it cannot appear on.
                ClearVendingPrice(item);
                stash.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Change);
                Logging.Write(LogLevel.Info, "Display: {0} stash item {1} ({2}) was tagged for missing display {3}, tag removed",
                    actor.EntityId.ToHex(), item.SerializeID.ToString("X"), item.ItemFormID.ToHex(), machineId.ToHex());
            }
        }

        public void StashItemWithdrawn(Actor owner, UInt32 stashHandle, UInt32 destId, UInt32 destHandle)
        {
            if (owner == null)
                return;
            // Handle 0 means there is no destination item to inspect, so only the vending listings
            // below are adjusted.
            var moved = destHandle == 0 ? null : world.Inventories.GetItemInfo(destId, destHandle);
            // A withdrawn item that still carries a display-case price tag has the tag cleared,
            // and the change is sent for the destination inventory, not the stash.
            if (moved?.ExtraDataList?.OfType<ExtraDataPlayerVendingPrice>()
                    .Any(t => t.MachineType == Server76.Common.Common.MachineType.DisplayCase) == true) {
                ClearVendingPrice(moved);
                world.Inventories.GetInventory(destId).ItemUpdate(moved, LargeDataInventoryUpdate.OperationTypes.Change);
            }
            // Only vending machines are checked here. Display-case listings are matched through
            // the price tag above.
            foreach (var (machineId, v) in owner.vendors) {
                if (!IsVendingMachine(v.baseType))
                    continue;
                if (!v.vendorItems.TryGetValue(stashHandle, out var slot))
                    continue;
                // If the handle now resolves to a different serialize ID, or to nothing, the count
                // is treated as 0.
                var remaining = world.Inventories.GetInventory(owner.StashID).GetItem(stashHandle);
                var newCount = remaining != null && remaining.SerializeID == stashHandle ? remaining.Count : 0;
                // A count of 0 removes the listing. A smaller count lowers the listed quantity,
                // e.g. 5 listed with 3 left becomes 3. If the listed quantity is already no more
                // than what remains, the loop skips logging, the marker update and the save.
                if (newCount == 0) {
                    v.vendorItems.TryRemove(stashHandle, out _);
                } else if (slot.Quantity > newCount) {
                    slot.Quantity = newCount;
                } else {
                    continue;
                }
                Logging.Write(LogLevel.Info, "Vending: {0} took listed item {1} out of the stash, {2} left on sale on {3}",
                    owner.EntityId.ToHex(), stashHandle.ToString("X"), newCount, machineId.ToHex());
                UpdateVendorMarker(owner);
                world.RequestPlayerSave(owner, "vending item withdrawn");
            }
        }

        private void MoveCampMarker(UInt32 markerId, Vector3 position, Vector3 rotation)
        {
            // ID 0 and IDs not held by the object manager are ignored, so callers can pass a
            // marker that was never spawned.
            if (markerId == 0 || !world.ObjectManager.Contains(markerId))
                return;
            world.ObjectManager[markerId].SetPosition(position, rotation, WorldStateService.Appalachia, false);
        }

        private void MoveCampObjectsToStored(AccountSession session)
        {
            var actor = session.ActiveActor;
            // Only runs when the actor's camp ID maps to a known workshop. The actor's CAMP object
            // and wire lists are reset either way.
            if (Workshops.TryGetValue(actor.CampId, out var old)) {
                // Iterates a copy because entries are removed from old.objects inside the loop.
                foreach (var piece in old.objects.ToList()) {
                    // Pieces with no object data, the camp workbench, and pieces with no live
                    // counterpart are dropped without being stored.
                    if (piece.objectData == null || piece.objectData.ReferenceFormID == CampWorkbenchFormId || GetPiece(piece.objectID) == null) { old.objects.Remove(piece); continue; }
                    WorkshopNetworkStoreItem(session, new WorkshopNetworkStoreItemMessage { ItemID = piece.objectID, WorkshopID = actor.CampId }, true);
                }
                // Clears anything left after storing, so the workshop keeps no pieces.
                old.objects.Clear();
            }
            actor.CAMPObjects = new();
            actor.CAMPWires = new();
        }

        /// <summary>
        /// msg may be null. Then the distance and the rotation offset stay 0, and a fresh placement
        /// lands at the actor's own position. atomicshoptriggered keeps the placed flag, so a camp
        /// that is already placed is rebuilt at its stored spot.
        /// </summary>
        public void RequestPlaceQuickCamp(AccountSession session, RequestPlaceQuickCampMsg msg, bool atomicshoptriggered = false)
        {
            var actor = session.ActiveActor;
            float maxDist = 0;
            var refposz = 0.0f;
            var refrotz = 0.0f;
            float rotation = 0.0f;

            if (msg != null) {
                // A non-finite distance falls back to 0, so NaN or infinity cannot reach the
                // position maths.
                maxDist = float.IsFinite(msg.Distance) ? msg.Distance : 0f;
                rotation = msg.Rotation;
                // Broadcasts removal of the previous location while QuickCampPosition still holds
                // it. Later steps overwrite that field.
                if (actor.QuickCampPosition != Vector3.Zero) {
                        world.QueueAll(MessageTransformer.New<UpdateQuickCampLocationMsg>((item) => { 
                                    item.QuickCampOwnerRefID = actor.EntityId;
                                    item.QuickCampPosition = actor.QuickCampPosition;
                                    item.bRemoveQuickCamp = true;
                                }));    
                }
            }
            if (!atomicshoptriggered)
                actor.QuickCampPlaced = false;

            // Earlier quick camp objects that still exist are disabled, with fade disabled as
            // well. Their IDs stay in the list and the new IDs are appended after them.
            if (actor.QuickCampObjects.Count > 0) {
                foreach (var refid in actor.QuickCampObjects) {
                    if (world.ObjectManager.Contains(refid))
                        world.ObjectManager[refid].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => {
                            item.Disabled = true; item.DisableFade = true;
                        });
                }
            }

            var posx = 0.0f;
            var posy = 0.0f;
            var posz = 0.0f;
            // Only true here when atomicshoptriggered kept the earlier flag. In that case the
            // stored position and rotation are reused unchanged.
            if (actor.QuickCampPlaced) {
                posx = actor.QuickCampPosition.X;
                posy = actor.QuickCampPosition.Y;
                posz = actor.QuickCampPosition.Z;
                refrotz = actor.QuickCampRotation.Z;
            } else {
                // Despite its name, refposz holds the actor's heading. The tent rotation is that
                // heading plus the requested offset, wrapped, with a non-finite offset treated as
                // 0.
                refposz = session.ActiveActor.Rotation.Z;
                refrotz = PowerArmorManager.WrapAngle(refposz + (float.IsFinite(rotation) ? rotation : 0f));
                // Moves maxDist along the heading, sin for X and cos for Y. For example, heading 0
                // and distance 300 leave X unchanged and add 300 to Y. The height comes from the
                // terrain at the new X and Y.
                posx = actor.Position.X + maxDist * MathF.Sin(refposz);
                posy = actor.Position.Y + maxDist * MathF.Cos(refposz);
                posz = world.WorldSim.FindHeight(new Vector3(posx, posy, 0), WorldStateService.Appalachia);
                actor.QuickCampPosition = new(posx, posy, posz);
                actor.QuickCampRotation = new(0,0,refrotz);
            }
                
            Logging.Write(LogLevel.Info, "Player {0} requests quick camp spawn. Player position {1},{2},{3}, Player rotation {4}. Spawning at {5},{6},{7}, calculated rotation {8}, tent rotation {9}", actor.EntityId.ToHex(), actor.Position.X, actor.Position.Y, actor.Position.Z, actor.Rotation.Z, posx, posy, posz, refrotz, rotation);

            var position = new Vector3(posx, posy , posz);
            var spawnAt = new Vector3(posx, posy, posz);
            // Four entity IDs are taken from the pool and all are recorded in QuickCampObjects, so
            // the next placement can disable them.
            var tentid = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            actor.QuickCampObjects.Add(tentid);
            var decalid = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            actor.QuickCampObjects.Add(decalid);
            var mapmarkerid = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            actor.QuickCampObjects.Add(mapmarkerid);
            var markerid = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            actor.QuickCampObjects.Add(markerid);

            // Each spawn below passes decalid in the same argument position. The map marker and
            // the marker both also pass markerid, linking the group.
            world.ObjectManager.CreateAndSpawnObject(decalid, 2678416, 2678416, 1.0f, new Vector3(0, 0, refrotz), spawnAt, WorldStateService.Appalachia, 1, 5613246, 5613244, true, false, 0, true, 0, 0, false, 0, 0, false, false, 500, false, false, Server76.Common.Common.LockLevel.None, false, false, false, default, Server76.Common.Common.WorldSpaceSignature.REFR, null, null, 0x00000000, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1f, false, 0, false, null, decalid, null, true, 0u, uint.MaxValue);
            world.ObjectManager.CreateAndSpawnObject(mapmarkerid, 16, 16, 1.0f, new Vector3(0,0,-1.890419f), new Vector3(posx, posy, posz), WorldStateService.Appalachia, 1, 0, 0, false, false, 0, true, 0, markerid, false, 0, 0, false, false, 500, false, false, Server76.Common.Common.LockLevel.None, false, true, false, default, Server76.Common.Common.WorldSpaceSignature.REFR, null, null, 0x00000000, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1f, false, 0, false, null, decalid, null, false, 0u, uint.MaxValue);
            world.ObjectManager.CreateAndSpawnObject(markerid, 52, 52, 1.0f, new Vector3(0,0,-2.561224f), new Vector3(position.X, position.Y, position.Z), WorldStateService.Appalachia, 1, 0, 0, false, false, 0, true, 0, markerid, false, 0, 0, false, false, 500, false, false, Server76.Common.Common.LockLevel.None, false, true, false, default, Server76.Common.Common.WorldSpaceSignature.REFR, null, null, 0x00000000, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1f, false, 0, false, null, decalid, null, false, 0u, uint.MaxValue);

            // The default pack-in is replaced by the actor's loadout choice only if that choice
            // resolves to a PKIN record.
            var tentBase = 0x55A6BEu;
            var tentModel = actor.GetLoadoutReference(0x5A0631);
            if (tentModel != 0 && world.DataService.Get<PKIN>(tentModel) != null)
                tentBase = tentModel;
            Logging.Write(LogLevel.Info, "Player {0} survival tent pack-in {1}{2}", actor.EntityId.ToHex(), tentBase.ToHex(), tentModel != 0 ? " (atom shop choice)" : "");
            var tk = world.DataService.Get<PKIN>(tentBase);
            // The kit is spawned only when the pack-in and its cell both exist. Otherwise the camp
            // has just the decal and markers.
            if (tk != null && world.DataService.Get<CELL>(tk.Cell) != null) {
                var kit = world.DataService.QueryObjectsByCell(tk.Cell);
                // Every kit piece is placed relative to one anchor built from the spawn point and
                // the tent rotation, so the layout turns with the tent.
                var anchor = PackInPlacement.AnchorMatrix(spawnAt, refrotz);
                for (var ki0 = 0; ki0 < kit.Count; ki0++) {
                    var kitem = kit[ki0];
                    // Scaffolding references in the pack-in cell are skipped and never spawned.
                    if (PackInPlacement.IsScaffolding(kitem.referenceFormID)) continue;
                    var pl = PackInPlacement.For(kitem, anchor, refrotz);
                    // Falls back to REFR when no signature is found for the reference.
                    var sig = world.DataService.GetSignatureByFormID(kitem.referenceFormID)?.Signature ?? Server76.Common.Common.WorldSpaceSignature.REFR;
                    var piece = world.ObjectManager.CreateAndSpawnObject(world.PoolService.GetFreeID(PoolTypes.ENTITY), kitem.referenceFormID, kitem.referenceFormID, pl.Scale, pl.RotationRad, pl.Position, WorldStateService.Appalachia, 1, tentBase, kitem.FormID,
                        true, false, 0, true, 0, markerid, false, 0, 0, false, false, 500, false, false, Server76.Common.Common.LockLevel.None, false, false, false, default, sig, null, null, 0x00000000, true, false, 0, false, 0, false, 0, false, false, false, false, false, 1f, false, 0, false, null, decalid, null, true, 0u, uint.MaxValue);
                    piece.IsQuestItem = true;
                    // Kit pieces get new pool IDs and are tracked with the other quick camp
                    // objects for later disabling.
                    actor.QuickCampObjects.Add(piece.EntityId);
                }
            }

            // The camp marker change goes to everyone and points at the map marker ID, at the
            // position stored on the actor.
            CampMarkerChangeMsg msg2 = MessageTransformer.New<CampMarkerChangeMsg>((item) => { 
                                        item.MarkerRefID = mapmarkerid;
                                        item.MarkerOwnerRefID = actor.EntityId;
                                        item.MarkerPosition = actor.QuickCampPosition;
                                        item.IsTeammateCamp = false;
                                        item.IsVending = false;
                                        item.MarkerType = Server76.Common.Common.MapMarkerTypes.CampMarkerQuickCamp;
                                        item.ShouldRemoveMarker = false;
                                        item.ItemCategoryCounts = new();
                                    }); 
            world.QueueAll(msg2);

            // The creation result goes only to the requesting session.
            world.QueueService.Queue(session, MessageTransformer.New<CampCreationResultMsg>((item) => {
                    item.IsQuickCamp = true;
                    item.WorkshopCode = Server76.Common.Common.WorkshopPlacementErrors.WORKSHOP_SETTLEMENT_IS_TOO_CLOSE;
                }));
                
            // Set before the location broadcast, so a later atomic shop call reuses this position.
            actor.QuickCampPlaced = true;

            world.QueueAll(MessageTransformer.New<UpdateQuickCampLocationMsg>((item) => { 
                                    item.QuickCampOwnerRefID = actor.EntityId;
                                    item.QuickCampPosition = actor.QuickCampPosition;
                                    item.bRemoveQuickCamp = false;
                                }));
        }

        public void SetupPublicWorkshops()
        {
            // Claim rules are hooked before any workshop is created.
            HookClaimRules();

            // Public workshops are the placed references of base object 3921140
            var workshops = world.ESM.GetRawReferenceIdsByBaseObject(3921140)
                .Select(id => world.ESM.GetRawTyped<REFR>(id, "REFR"))
                .Where(r => r != null);

            if (workshops != null)
            {
                foreach (var workshop in workshops)
                {
                    var pos = workshop.Position.ToVector3();

                    // References at the origin are skipped.
                    if(pos.Length() == 0)
                        continue;

                    float level = 0f;
                    // If several property entries use actor value 909, the last one's value wins.
                    // With none, the level stays 0.
                    if(workshop.Propertysheet != null) 
                        foreach (var property in workshop.Propertysheet)
                        {
                            if (property.Actorvalue == 909)
                            {
                                level = property.Value;
                            }
                        }

                    // Uses the reference's own cell only when its grid is -1, -1. Otherwise
                    // Appalachia is used.
                    UInt32 cell = WorldStateService.Appalachia;
                    var inf = world.DataService.QueryByFormID(workshop.FormID);
                    if (inf != null && inf.cellGridX == -1 && inf.cellGridY == -1)
                        cell = inf.CellId;
                    Logging.Write(LogLevel.Info,  "Creating public workshop {0} - {1}", workshop.FormID.ToString("X"), workshop.EditorId);
                    // The float level is passed as its raw bit pattern, not as a rounded integer.
                    if (workshop.FormID != 0)
                        SetupWorkshop(workshop.FormID, 0, 1, BitConverter.SingleToUInt32Bits(level), 100, workshop.Position.ToVector3(), workshop.Rotation.ToVector3(), Server76.Common.Common.WorkshopState.PUBLIC_HUB, cell, 3921140);
                }
            }

            // Persistent workshops load after the public hubs and before the fixed CAMP workshops.
            LoadPersistentWorkshops();

            var campWorkshops = new List<uint> {
                2833398,
                2833406,
                2833530,
                2833791,
                3761730,
                3761740,
                3761747,
                3761752,
                3761758,
                3761763,
                3761771,
                3761776
            };
            // Each listed form ID is looked up and set up as a CAMP workshop, with the same fixed
            // values and the record's own position, rotation and base reference.
            foreach (var w in campWorkshops)
            {
                var winfo = world.DataService.QueryByFormID(w);
                SetupWorkshop(winfo.FormID, 0, 1, 455, 10, winfo.GetPosition(), winfo.GetRotation(), Server76.Common.Common.WorkshopState.CAMP, 625009, winfo.referenceFormID);
            }
        }
    }
}
