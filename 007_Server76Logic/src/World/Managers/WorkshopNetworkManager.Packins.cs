/*
 * Handles workshop requests from a player session: placing a pack-in, entering or leaving workshop
 * mode, clearing edit reservations, storing a built piece, and sending blueprints and blueprint
 * receipts. PlacePackin and WorkshopNetworkWorkshopMode rely on session.ActiveActor.inWorkShopID,
 * which workshop mode sets and which decides where placed objects are linked and which workshop
 * ReserveItemMessageCancel clears. Stored pieces are counted in StoredCampObjects, and those
 * counts come back to the client as the item list when it enters workshop mode at its own camp.
 * Each handler ends by queueing receipt messages through world.QueueService, but some early-return
 * paths queue none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Spawns one object for each object bound to the pack-in's cell, placed relative to the
        /// requested position and Z rotation, and ends with one receipt whose BuildCount is 1
        /// however many objects were spawned.
        /// </summary>
        public void PlacePackin(AccountSession session, WorkshopNetworkPlacePackinMessage msg)
        {
            Logging.Write(LogLevel.DEBUG, "Placing PackIn item {0}", msg.ToString());

            // In a Babylon workshop the kit must be spent first, and if TrySpendBabylonKit returns
            // false nothing is spawned and no receipt is queued.
            if (IsBabylonWorkshop(session.ActiveActor.inWorkShopID))
            {
                EnsureBabylonWorkshop(session.ActiveActor.inWorkShopID);
                if (!TrySpendBabylonKit(session, msg.PlacedPackinFormID))
                    return;
            }

            // A missing PKIN record, or a missing CELL record for it, ends the call with nothing
            // spawned and no receipt.
            var pkin = world.DataService.Get<PKIN>(msg.PlacedPackinFormID);
            if (pkin == null)
                return;

            // The cell record is only checked for existence here; the objects to spawn come from
            // QueryObjectsByCell.
            var sPkin = world.DataService.Get<CELL>(pkin.Cell);
            if (sPkin == null)
                return;

            // If the cell has no bound objects the loop is skipped, yet the success receipt is
            // still queued.
            var boundObjs = world.DataService.QueryObjectsByCell(pkin.Cell);
            // campRef is the group value passed as workshoppackingroup, and it stays uint.MaxValue
            // until an object whose reference form ID is 0x28DE90 has been spawned.
            uint campRef = uint.MaxValue;

            // The anchor matrix is built once and shared, so every bound object gets its position,
            // rotation and scale from the same placement through PackInPlacement.For.
            var anchor = PackInPlacement.AnchorMatrix(msg.LocationData.Position, msg.LocationData.ZRotation);
            foreach(var o in boundObjs)
            {
                var placement = PackInPlacement.For(o, anchor, msg.LocationData.ZRotation);
                var sig = world.DataService.GetSignatureByFormID(o.referenceFormID);
                var newObjData = world.ObjectManager.CreateAndSpawnObject(
                    world.PoolService.GetFreeID(PoolTypes.ENTITY),
                    o.referenceFormID,
                    o.referenceFormID,
                    placement.Scale,
                    placement.RotationRad,
                    placement.Position,
                    WorldStateService.Appalachia,
                    1,
                    msg.PlacedPackinFormID,
                    o.FormID,
                    true,
                    false,
                    session.ActiveActor.EntityId,
                    true,
                    0,
                    0,
                    false,
                    0,
                    0,
                    false,
                    false,
                    500.0f,
                    false,
                    false,
                    Server76.Common.Common.LockLevel.NONE,
                    false,
                    false,
                    false,
                    new(),
                    sig.Signature,
                    workshoppackingroup: campRef);

                // Only objects spawned after this match get the new group value; for example, if
                // the matching object is third in boundObjs, the first three are spawned with
                // uint.MaxValue and the rest with its entity ID.
                if (newObjData.ReferenceFormID == 0x28DE90)
                    campRef = newObjData.EntityId;

                newObjData.IsQuestItem = true;
                // With no parent reference, each object gets one linked ref, to the workshop the
                // player is in; with a parent, linkCount is 2 and a second ref points to that
                // parent under the stacked-item keyword.
                if (msg.ParentReferenceFormID == 0)
                {
                    newObjData.UpdateComponent<ExtraDataCoreSnapshotComponent>((item) =>
                    {
                        item.AddExtraDatas([
                            new ExtraDataLinkedRef() { ExtraDataType = ExtraData.LinkedRef, linkCount = 1, bTransientRef = true, refDatas = [
                                new ExtraDataLinkedRef.ExtraLinkedRefKeywordList()
                                {
                                    KeywordIndex = WorkshopItemKeywordIndex,
                                    RefID = session.ActiveActor.inWorkShopID
                            }]},
                            new ExtraDataFactionChanges()
                            {
                                ExtraDataType = ExtraData.FactionChanges, FactionChangeList = [new()
                                {
                                    FactionIndex = 0,
                                    Rank = -1
                                }]
                            }
                        ]);
                    });
                }
                else 
                {
                    newObjData.UpdateComponent<ExtraDataCoreSnapshotComponent>((item) =>
                    {
                        item.AddExtraDatas([
                            new ExtraDataLinkedRef() { ExtraDataType = ExtraData.LinkedRef, linkCount = 2, bTransientRef = true, refDatas = [
                                new ExtraDataLinkedRef.ExtraLinkedRefKeywordList()
                                {
                                    KeywordIndex = WorkshopItemKeywordIndex,
                                    RefID = session.ActiveActor.inWorkShopID
                                },
                                new ExtraDataLinkedRef.ExtraLinkedRefKeywordList()
                                {
                                    KeywordIndex = WorkshopStackedItemParentKeywordIndex,
                                    RefID = msg.ParentReferenceFormID
                                },
                            ]},
                            new ExtraDataFactionChanges()
                            {
                                ExtraDataType = ExtraData.FactionChanges, FactionChangeList =
                                [new()
                                {
                                    FactionIndex = 0,
                                    Rank = -1
                                }]
                            }
                        ]);
                    });
                }

                // The object is listed under msg.WorkshopID, while its linked ref uses
                // session.ActiveActor.inWorkShopID. The indexer expects msg.WorkshopID to be a key
                // in Workshops already.
                var ws = Workshops[msg.WorkshopID];
                ws.objects.Add(new WorkshopObject()
                {
                    objectID = newObjData.EntityId,
                    objectData = newObjData
                });
            }
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>((item) =>
            {
                item.BuildCount = 1;
                item.ItemFormID = msg.PlacedPackinFormID;
                item.RequestType = WorkshopClientOpBatchWrapper.SEND_PLACE_PACKIN_REQUEST;
                item.Status = true;
                item.Operation = 0;
                item.ErrorCode = 0;
                item.ComponentCount = 0;
                item.Components = new();
            }));
        }

        /// <summary>
        /// Answers a request to enter or leave workshop mode in one of three ways: a Babylon
        /// workshop, a workshop that is not the player's camp, or the player's own camp.
        /// </summary>
        public void WorkshopNetworkWorkshopMode(AccountSession session, WorkshopNetworkWorkshopModeMessage msg)
        {
            Logging.Write(LogLevel.DEBUG, "WorkshopNetworkWorkshopModeMessage: RequestStart {0}, Workshop id {1}", msg.RequestStart.ToString(), msg.WorkshopID.ToString());
            var storedItems = new List<WorkshopNetworkWorkshopModeReceiptMessage.WorkshopItem>();

            // The Babylon path always reports state 1 and an empty item list, and sets
            // inWorkShopID to the workshop ID when entering or to 0 when leaving, then returns.
            if (IsBabylonWorkshop(msg.WorkshopID))
            {
                EnsureBabylonWorkshop(msg.WorkshopID);
                world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>((item) =>
                {
                    item.Budget = 10000u;
                    item.WorkshopID = msg.WorkshopID;
                    item.WorkshopItemCount = 0;
                    item.Status = msg.RequestStart;
                    item.WorkshopState = 1u;
                    item.WorkshopItems = storedItems;
                    item.Permissions = WorkshopPermissions.All_PERMISSIONS;
                }));
                session.ActiveActor.inWorkShopID = msg.RequestStart ? msg.WorkshopID : 0;
                return;
            }

            if (msg.WorkshopID != session.ActiveActor.CampId)
            {
                // Leaving someone else's workshop sends a claim refusal with the workshop's
                // current state, or the default state if the object or its component is absent,
                // and returns before inWorkShopID changes.
                if (!msg.RequestStart)
                {
                    SendClaimRefusal(session, msg.WorkshopID, world.ObjectManager[msg.WorkshopID]?.GetComponent<WorkshopNetworkSnapshotComponent>()?.WorkshopState ?? default);
                    return;
                }
                else {
                    // SetupWorkshop runs only when TryRefuseWorkshopClaim returns false; either
                    // way the method then goes on to set inWorkShopID.
                    if (!TryRefuseWorkshopClaim(session, msg.WorkshopID))
                    {
                        world.WorkshopNetManager.SetupWorkshop(msg.WorkshopID, 0, 1, 65, 1, new(0, 0, 0), new(0, 0, 0), (WorkshopState)5, WorldStateService.Appalachia, 0x3BD4F4, session, msg.RequestStart);
                    }
                }
            }
            else
            {

                // Blueprints and stored items are sent only when entering the player's own camp,
                // so a leave request gets a receipt with a count of 0.
                if (msg.RequestStart)
                {
                    SendBlueprints(session);
                    // Each StoredCampObjects entry becomes one item of FormID and count; for
                    // example, two stored pieces of the same form arrive as one item with
                    // FormCount 2.
                    if (session.ActiveActor.StoredCampObjects != null)
                        foreach (var item in session.ActiveActor.StoredCampObjects)
                        {
                            storedItems.Add(new()
                            {
                                FormID = item.Key,
                                FormCount = item.Value
                            });
                        }
                }

                world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>((item) =>
                {
                    item.Budget = 10000u;
                    item.WorkshopID = msg.WorkshopID;
                    item.WorkshopItemCount = (uint)storedItems.Count();
                    item.Status = msg.RequestStart;
                    item.WorkshopState = 2u;
                    item.WorkshopItems = storedItems;
                    item.Permissions = WorkshopPermissions.All_PERMISSIONS;
                }));

            }

            // Unlike the Babylon path, this sets the workshop ID whether the request starts or
            // ends workshop mode.
            session.ActiveActor.inWorkShopID = msg.WorkshopID;
        }

        /// <summary>
        /// Clears ReservedForEdit on every wire and non-actor object of the workshop the player is
        /// currently in, then sends a clear-reserved receipt.
        /// </summary>
        public void ReserveItemMessageCancel(AccountSession session, WorkshopNetworkReserveItemMessageCancel msg)
        {
            Logging.Write(LogLevel.DEBUG, "ReserveItemMessageCancel - clearing reserved items", session.ActiveActor.EntityId.ToHex());

            foreach (var item in Workshops[session.ActiveActor.inWorkShopID].wires)
            {
                // Wires whose entity is no longer in ObjectManager are skipped, since the indexer
                // is used only after Contains succeeds.
                if (world.ObjectManager.Contains(item.WireEntityId))
                {
                    world.ObjectManager[item.WireEntityId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) =>
                    {
                        item.ReservedForEdit = false;
                    });
                }
            }

            foreach (var item in Workshops[session.ActiveActor.inWorkShopID].objects)
            {
                if (item.objectData is not Actor) // actors will not be reservable in this way.
                    item.objectData.UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) =>
                    {
                        item.ReservedForEdit = false;
                    });
            }
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>((item) =>
            {
                item.BuildCount = 0;
                item.ItemFormID = 0;
                item.RequestType = WorkshopClientOpBatchWrapper.SEND_CLEAR_RESERVED_ITEMS;
                item.Status = true;
                item.Operation = 0;
                item.ErrorCode = 0;
                item.ComponentCount = 0;
                item.Components = new();
            }));
        }

        /// <summary>
        /// Removes a built piece from the world and from the workshop's lists, and counts it among
        /// the player's stored camp objects.
        /// </summary>
        public void WorkshopNetworkStoreItem(AccountSession session, WorkshopNetworkStoreItemMessage msg, bool removeAll = false)
        {
            Logging.Write(LogLevel.DEBUG, "WorkshopNetworkStoreItemMessage {0}", msg.ToString());
            var getItem = GetPiece(msg.ItemID);
            // An unknown piece ID ends the call after logging, with no stored-item message and no
            // receipt.
            if (getItem == null)
            {
                Logging.Write(LogLevel.ERROR, "WorkshopNetworkStoreItem: piece {0} does not exist", msg.ItemID.ToHex());
                return;
            }
            // The stored-item message is queued before any removal work, so the client gets it
            // first, ahead of the final receipt.
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkStoredItemTransactionMessage>((item) =>
            {
                item.StoredItemID = getItem.ReferenceFormID;
                item.WorkshopID = msg.WorkshopID;
                item.Stored = true;
            }));
            // The dictionary is created on first use; the count is keyed by the piece's reference
            // form ID, not its entity ID, so a count of 1 becomes 2 when a second piece of the
            // same form is stored.
            if (session.ActiveActor.StoredCampObjects == null)
            {
                session.ActiveActor.StoredCampObjects = new Dictionary<uint, uint>();
            }
            if (session.ActiveActor.StoredCampObjects.ContainsKey(getItem.ReferenceFormID))
            {
                session.ActiveActor.StoredCampObjects[getItem.ReferenceFormID]++;
            }
            else
            {
                session.ActiveActor.StoredCampObjects.TryAdd(getItem.ReferenceFormID, 1);
            }

            // Actors go through RemoveActorPiece, while other pieces stay in place but are
            // disabled with a fade.
            if (getItem is Actor actor)
            {
                RemoveActorPiece(actor);
            }
            else
            {
                getItem.UpdateComponent<TESObjectREFRCoreSnapshotComponent>((item) =>
                {
                    item.Disabled = true;
                    item.DisableFade = true;
                });
            }

            world.WorldSim?.RemoveBuiltObject(getItem.EntityId, getItem.Position, getItem.LocationId);

            // The structure lookup uses TryGetValue, so an unknown workshop ID skips removing the
            // object entry and its wires instead of throwing.
            if (Workshops.TryGetValue(msg.WorkshopID, out var structure))
            {
                structure.objects.RemoveAll(entry => entry.objectID == msg.ItemID);
                RemoveWiresAttachedTo(structure, msg.ItemID);
            }

            ReleaseMachine(session.ActiveActor, msg.ItemID);
            var dbObject = session.ActiveActor.CAMPObjects.Where((item) => item.Id == msg.ItemID).FirstOrDefault();
            // With removeAll true the entry stays in CAMPObjects, so the saved list is unchanged
            // even though the piece was stored.
            if (dbObject != null && !removeAll)
            {
                session.ActiveActor.CAMPObjects.Remove(dbObject);
            }

            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>((item) =>
            {
                item.BuildCount = 0;
                item.ItemFormID = 0;
                item.RequestType = WorkshopClientOpBatchWrapper.SEND_STORE_ITEM;
                item.Status = true;
                item.Operation = 0;
                item.ErrorCode = 0;
                item.ComponentCount = 0;
                item.Components = new();
            }));
        }

        /// <summary>
        /// Queues one blueprint as a single-batch large data transfer.
        /// </summary>
        private void SendBlueprint(AccountSession session, LargeDataSendBlueprint blueprint)
        {
            world.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>((item) =>
            {
                item.DataStream = blueprint;
                item.TransferType = LargeDataTransferTypes.Blueprint;
                item.BatchCount = 1;
            }));
        }

        /// <summary>
        /// A null Blueprints list sends nothing; otherwise each blueprint is queued as its own
        /// transfer, in list order.
        /// </summary>
        private void SendBlueprints(AccountSession session)
        {
            foreach (var item in session.ActiveActor.Blueprints ?? [])
            {
                SendBlueprint(session, item);
            }
        }

        /// <summary>
        /// Queues a blueprint receipt followed by a workshop receipt, both carrying the same
        /// success flag and error.
        /// </summary>
        private void BlueprintReceipts(AccountSession session, ulong blueprintId, BlueprintRecieptRequestType type, ushort workshopRequestType, WorkshopPlacementErrors error)
        {
            // NotEnoughRank still counts as success, so a NotEnoughRank result gives Success and
            // Status true while the error code still reports NotEnoughRank.
            var ok = error == WorkshopPlacementErrors.NoError || error == WorkshopPlacementErrors.NotEnoughRank;
            world.QueueService.Queue(session, MessageTransformer.New<BlueprintsBlueprintReceiptMessage>((item) =>
            {
                item.BlueprintID = blueprintId;
                item.RequestType = type;
                item.Success = ok;
                item.ErrorCode = error;
            }));
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>((item) =>
            {
                item.BuildCount = 0;
                item.ItemFormID = 0;
                item.RequestType = workshopRequestType;
                item.Status = ok;
                item.Operation = 0;
                // The workshop receipt carries the error as an sbyte, while the blueprint receipt
                // keeps the enum value.
                item.ErrorCode = (sbyte)error;
                item.ComponentCount = 0;
                item.Components = new();
            }));
        }
    }
}
