/*
 * Answers a client's workshop requests by switching on an operation code and queuing a
 * WorkshopNetworkReceiptMessage back to the same session through world.QueueService. Some branches
 * also change world state first. They can mark a piece as reserved for editing, restore health on
 * a destructible object, or spawn a new wire object linked to the piece. Data moves from the
 * incoming message, through lookups in world.ObjectManager, world.DataService and the Workshops
 * collection, into that reply. The other handlers always reply with rename success, toggle a
 * search tag on the session's active actor and sync the full tag list, or build a single-batch
 * blueprint transfer message for the caller to send.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Looks up the piece once, then lets msg.Operation pick the branch. Every reply built here
        /// sets Status true and RequestType 101, except the case 130 reply. Operation codes without
        /// a case, including those in the final empty group, get no reply at all.
        /// </summary>
        public void WorkshopNetworkReserveItem(Logic.NetworkHandling.AccountSession session, WorkshopNetworkReserveItemMessage msg)
        {
            // Logs the raw operation number before the switch, so even codes with no case leave a
            // trace; most branches then log their own label.
            Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), msg.Operation);
            // The result can be null, and later uses guard for it with null checks or ?.; an `is
            // Actor` test on null is false, so a missing piece is treated as a non-actor.
            var editItem = GetPiece(msg.ItemID);
            switch (msg.Operation)
            {
                // Edit replies first, then reserves the piece; the reply lambda captures editItem,
                // so it reads the same lookup result used for the reservation.
                case 104: //Edit Item
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Edit Item");
                    var data = editItem?.GetComponent<TESObjectREFRTransformSnapshotComponent>();
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                // Actor pieces are reported with form ID 0 and every other piece,
                                // including a null lookup, echoes msg.ItemID; only this case and
                                // case 106 make that distinction.
                                item.ItemFormID = editItem is Actor ? 0 : msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 104;
                                item.ErrorCode = 40;
                                item.ComponentCount = 0;
                                // The only reply in this method with a non-empty list but
                                // ComponentCount 0: one component for the item itself, with
                                // required, available and workshop counts all 1.
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                    new WorkshopNetworkReceiptMessage.WorkshopComponent
                                    {
                                        AvailableCount = 1,
                                        RequiredCount = 1,
                                        ComponentID = msg.ItemID,
                                        
                                        AvailableCountAtWorkshop = 1,
                                    },
                                };
                            }));
                    // Actors are never flagged as reserved; the same guard and flag update are
                    // repeated in the 113 else branch and in case 114.
                    if (editItem != null && editItem is not Actor)
                    {
                        editItem.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(
                                item =>
                                {
                                    item.ReservedForEdit = true;
                                }, false, false);
                    }
                    break;

                // Removal only acknowledges the request, with BuildCount 1 and an empty component
                // list; this branch does not change or despawn the piece.
                case 106: //Remove Item
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Remove Item");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 1;
                                // Same actor rule as case 104, so an actor removal is acknowledged
                                // with form ID 0.
                                item.ItemFormID = editItem is Actor ? 0 : msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 106;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;
                
                // Repair tries two paths in order. First it uses the separate destructible-info
                // lookup; if that does not succeed, it falls back to reading health from the ESM
                // record of the object's base form.
                case 110: //Repair Item
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Repair Item");

                    // Stays false whenever the object is missing, has no destructible info, or has
                    // info with Health of 0 or less, and that false state is what selects the
                    // fallback below.
                    bool repaired = false;
                    if (world.ObjectManager.Contains(msg.ItemID))
                    {
                        var obj = world.ObjectManager[msg.ItemID];
                        if (obj != null)
                        {
                            // Keyed by the object's ReferenceFormID, not by msg.ItemID, so every
                            // reference of the same base form shares one destructible entry.
                            DestructibleModel destruct = world.DataService.GetDestructibleInfo(obj.ReferenceFormID); //This is for TCL doors ect. ESM based
                            if (destruct != null)
                            {
                                if (destruct.Health > 0)
                                {
                                    // Read before RepairDestructible runs, so the RefrDestroyed
                                    // test below sees the state from before the repair.
                                    var destroyed = obj.GetComponent<DestructibleObjectSnapshotComponent>();
                                    world.ObjectManager.RepairDestructible(obj);
                                    // Only objects that were flagged as destroyed are handed to
                                    // WorldSim again. WorldSim may be null, and then the ?. call
                                    // skips the registration while the repair itself still counts.
                                    if (destroyed?.RefrDestroyed == true)
                                    {
                                        world.WorldSim?.AddBuiltObject(obj.EntityId, obj.ReferenceFormID, obj.Position, obj.Rotation, obj.Scale, obj.LocationId);
                                    }
                                    repaired = true;
                                }
                            } 
                        }
                    }
                    // Also runs when the first path found destructible info with Health 0 or
                    // below, because repaired only becomes true inside the Health > 0 branch.
                    if (!repaired && world.ObjectManager.Contains(msg.ItemID))
                    {
                        var destol = world.DataService.GetSignatureByFormID(world.ObjectManager[msg.ItemID].ReferenceFormID);
                        // Default for objects with no signature record or with a signature outside
                        // the three cases below. Example: a STAT whose destructible header holds
                        // 250 ends at Health 250, while any other signature ends at 100.
                        int health = 100;
                        if (destol != null)
                        {
                            // Each case fetches the typed ESM record for the same base form and
                            // copies its destructible header health. No null check is made on the
                            // fetched record.
                            switch (destol.Signature)
                            {
                                case Server76.Common.Common.WorldSpaceSignature.STAT:
                                    Server76.Logic.ESM.Signatures.STAT ocp = world.DataService.Get<Server76.Logic.ESM.Signatures.STAT>(world.ObjectManager[msg.ItemID].ReferenceFormID); //This is for deployables and junk ect. ESM based
                                    health = ocp.Destructible.Header.Health;
                                    break;
                                case Server76.Common.Common.WorldSpaceSignature.ACTI:
                                    Server76.Logic.ESM.Signatures.ACTI acti = world.DataService.Get<Server76.Logic.ESM.Signatures.ACTI>(world.ObjectManager[msg.ItemID].ReferenceFormID); //This is for deployables and junk ect. ESM based
                                    health = acti.Destructible.Header.Health;
                                    break;
                                case Server76.Common.Common.WorldSpaceSignature.MSTT:
                                    Server76.Logic.ESM.Signatures.MSTT mstt = world.DataService.Get<Server76.Logic.ESM.Signatures.MSTT>(world.ObjectManager[msg.ItemID].ReferenceFormID); //This is for deployables and junk ect. ESM based
                                    health = mstt.Destructible.Header.Health;
                                    break;
                            }
                        }
                        // Clears the destroyed flag and writes the chosen health directly, without
                        // calling RepairDestructible and without the WorldSim registration the
                        // first path does.
                        world.ObjectManager[msg.ItemID].UpdateComponent<DestructibleObjectSnapshotComponent>(
                                item =>
                                {
                                    item.RefrDestroyed = false;
                                    item.Health = health;
                                });
                    }
                    
                    // A repair receipt is queued only while the actor is inside a workshop,
                    // meaning inWorkShopID is nonzero; outside one, the repair still happens but
                    // the client gets no reply.
                    if (session.ActiveActor.inWorkShopID != 0)
                    {
                        world.QueueService.Queue(session,
                                MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                                {
                                    item.BuildCount = 0;
                                    item.ItemFormID = msg.ItemID;
                                    item.RequestType = 101;
                                    item.Status = true;
                                    item.Operation = 110;
                                    item.ErrorCode = 0;
                                    // Unlike the other receipts, this one sends a count of 1
                                    // together with one listed component carrying fixed required
                                    // and available counts.
                                    item.ComponentCount = 1;
                                    item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                    {
                                        new WorkshopNetworkReceiptMessage.WorkshopComponent
                                        {
                                            ComponentID = 5563642,
                                            RequiredCount = 99,
                                            AvailableCount = 0,
                                            AvailableCountAtWorkshop = 0,
                                        }
                                    };
                                }));
                    }
                    break;

                // Acknowledges with BuildCount 1 and does not create anything; wire objects are
                // spawned in case 113.
                case 112: //new wire
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "new wire");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 1;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 112;
                                item.ErrorCode = 40;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                // A new wire is spawned only when the piece exists and its ID is not the
                // WireEntityId of any wire in any workshop. An ID that already names a wire, or a
                // piece that is missing, falls through to the reserve-and-acknowledge branch.
                case 113: //Connect Wire
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Reconnect Wire");
                    if (editItem != null && Workshops.Values.Any(w => w.wires.Any(c => c.WireEntityId == msg.ItemID)) == false)
                    {
                        // Takes a fresh entity ID from the ENTITY pool, so each connect request
                        // that passes the check above creates a distinct object.
                        uint freeId = world.PoolService.GetFreeID(PoolTypes.ENTITY);
                        // A piece with LocationId 0 borrows the requesting actor's location, so
                        // the wire is always placed in a nonzero location when the actor has one.
                        uint loc = editItem.LocationId != 0 ? editItem.LocationId : session.ActiveActor.LocationId;
                        // Passes WireBaseForm for both form arguments. The wire is spawned at the
                        // piece's position with zero rotation and scale 1, and the session is
                        // passed to the spawn call.
                        TesObject wire = world.ObjectManager.CreateAndSpawnObject(freeId, WireBaseForm, WireBaseForm, 1f, Vector3.Zero, editItem.Position, loc,
                            formType: Server76.Common.Common.WorldSpaceSignature.ACTI, session: session);

                        wire.IsQuestItem = true;
                        // Each component is enabled before it is updated. The power link points
                        // back at the piece, msg.ItemID, with LinkType 1.
                        wire.EnableComponent<ExtraPowerLinksSnapshotComponent>();
                        wire.UpdateComponent<ExtraPowerLinksSnapshotComponent>(
                                item =>
                                {
                                    item.ExtraExists = true;
                                    item.WiredLinks = new List<ExtraDataPowerLinks>{
                                        new  ExtraDataPowerLinks
                                        {
                                            FormID = msg.ItemID,
                                            ExtraDataType = ExtraData.kExtraData_PowerLinks,
                                            LinkType = 1
                                        }
                                    };
                                });

                        // The spline starts at the piece's position with zero extents, and
                        // EndDetached leaves its far end unattached. Slack and thickness come from
                        // the WireSlack and WireThickness members.
                        wire.EnableComponent<BGSBendableSpline_SnapshotComponent>();
                        wire.UpdateComponent<BGSBendableSpline_SnapshotComponent>(
                                item =>
                                {
                                    item.X = 0;
                                    item.Y = 0;
                                    item.Z = 0;
                                    item.SplineRotation = Vector3.Zero;
                                    item.SplinePosition = editItem.Position;
                                    item.HalfExtents = Vector3.Zero;
                                    item.Slack = WireSlack;
                                    item.Thickness = WireThickness;
                                    item.EndDetached = true;
                                    // Copied from the spawned wire rather than from loc, so it
                                    // matches whatever location CreateAndSpawnObject gave the
                                    // object.
                                    item.LocationId = wire.LocationId;
                                });

                        world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                // The spawn reply uses BuildCount 1 and ErrorCode 40. The else
                                // branch below answers with BuildCount 0 and ErrorCode 0 instead.
                                item.BuildCount = 1;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 113;
                                item.ErrorCode = 40;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    }
                    else
                    {
                        if (editItem != null && editItem is not Actor)
                        {
                            editItem.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(
                                item =>
                                {
                                    item.ReservedForEdit = true;
                                }, false, false);
                        }
                        world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 113;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    }
                    break;

                // Replace only reserves a non-actor piece and acknowledges; the actual swap is not
                // handled in this method.
                case 114: // Replace Item
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Replace Item");
                    if (editItem != null && editItem is not Actor)
                    {
                        editItem.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(
                            item =>
                            {
                                item.ReservedForEdit = true;
                            }, false, false);
                    }
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 114;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                // Lock sends its acknowledgement before logging, the reverse of the other cases;
                // the order has no effect because nothing between the two calls depends on it.
                case 115: //Lock Item
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 115;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Lock Item");
                    break;

                // Cases 125 to 129 share one shape: no state change, and a receipt that echoes the
                // operation number with BuildCount 0, ErrorCode 0 and an empty component list.
                case 125: //Select Item
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Select Item");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 125;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                case 126: //Create Blueprint
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Create Blueprint");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 126;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                case 127: //Place Blueprint
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Place Blueprint");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 127;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                case 128: //Delete Blueprint
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Delete Blueprint");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 128;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                case 129: //Export Blueprint
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Export Blueprint");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 0;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 101;
                                item.Status = true;
                                item.Operation = 129;
                                item.ErrorCode = 0;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                // Echoes the code in RequestType rather than Operation, which is set to 0; this is
                // the only reply in the method with a RequestType other than 101.
                case 130:
                    Logging.Write(LogLevel.Technical, "WorkshopNetworkReserveItem {0}, {1}", msg.ItemID.ToString(), "Blueprint Receipt");
                    world.QueueService.Queue(session,
                            MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                            {
                                item.BuildCount = 1;
                                item.ItemFormID = msg.ItemID;
                                item.RequestType = 130;
                                item.Status = true;
                                item.Operation = 0;
                                item.ErrorCode = 40;
                                item.ComponentCount = 0;
                                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>
                                {
                                };
                            }));
                    break;

                // These codes are accepted but ignored: no state change, no reply and no log
                // beyond the generic line at the top.
                case 105: //Cancel Placement (Replaced wth 106)
                case 108: //Place From Blueprint
                case 109: //test cell
                case 107: //unknown20
                case 111: //unknown22 (was tag for Search)
                    break;
            }
        }
        /// <summary>
        /// Replies e_Success to every rename request. The request's fields are not read here, and
        /// no object is renamed in this method.
        /// </summary>
        public void RenameItem(Logic.NetworkHandling.AccountSession session, WorkbenchNetRequestRenameItemMsg msg)
        {
            world.QueueService.Queue(session,
                MessageTransformer.New<WorkbenchNetCreateRenameResponseMsg>(item =>
                {
                    item.ResultType = Server76.Common.Common.WorkbenchRenameItemResponse.e_Success;
                }));
        }
        /// <summary>
        /// Toggles one component form ID in the active actor's search set, then sends the whole
        /// resulting set back rather than just the change.
        /// </summary>
        public void SearchFor(Logic.NetworkHandling.AccountSession session, RequestToggleTagForSearchMsg msg)
        {
            Logging.Write(LogLevel.Technical, $"Actor {session.ActiveActor.EntityId.ToHex()} requests search toggle for {msg.TaggedComponentFormID}");
            // Contains decides the direction, so two requests for the same ID add and then remove
            // it. Example: starting from an empty set, ID X is added, and a second request for X
            // empties the set again.
            if (session.ActiveActor.SearchComponents.Contains(msg.TaggedComponentFormID))
            {
                session.ActiveActor.SearchComponents.Remove(msg.TaggedComponentFormID);
            }
            else
            {
                session.ActiveActor.SearchComponents.Add(msg.TaggedComponentFormID);
            }
            world.QueueService.Queue(session,
                MessageTransformer.New<SyncTaggedForSearchComponentsMsg>(item =>
                {
                    item.SyncedComponents = session.ActiveActor.SearchComponents;
                    // Count() is converted to ushort, so the count sent with the set wraps if the
                    // set ever grows past 65535 entries.
                    item.SyncedComponentCount = (ushort)session.ActiveActor.SearchComponents.Count();
                }));
        }
        /// <summary>
        /// Builds and returns the transfer message without queuing it, leaving the caller to send
        /// it. Only the actor's CampId varies between calls.
        /// </summary>
        public BaseGameNetworkMessage GetBlueprints(Actor activeActor)
        {
            // Every field except the ID is a fixed literal: decorate budget 10000, the same name
            // on every call, and isCamp always true.
            var blueprint = new LargeDataSendBlueprint() 
            { 
                decorateBudgetCost = 10000,
                name = "testy",
                id = activeActor.CampId,
                isCamp = true
            };
            // Carries the whole blueprint as one batch; BatchCount 1 tells the receiver to expect
            // no further parts.
            var item = new StartLargeDataTransferMsg()
            {
                DataStream = blueprint,
                TransferType = LargeDataTransferTypes.Blueprint,
                BatchCount = 1
            };
            return item;
        }
    }
}
