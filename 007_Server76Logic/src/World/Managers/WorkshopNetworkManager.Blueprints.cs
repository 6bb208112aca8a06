/*
 * Handles client requests to save, place and delete blueprints of a workshop layout, and to
 * replace, scrap and rewire workshop pieces, each answered with a queued receipt. A blueprint is
 * captured from live world objects. Piece positions are stored relative to an origin from
 * BlueprintLayout.OriginOf, and only cables whose two endpoints are both selected are kept, with
 * their socket positions in the same relative frame. Placing runs each piece through
 * BlueprintLayout.Place and PlaceItem, then matches every stored cable end to the nearest placed
 * piece's connect point within 8 units before calling CreateWire. Saved blueprints live in the
 * active actor's Blueprints list. Workshop pieces and cables live in the shared Workshops map and
 * world.ObjectManager, which the scrap and reconnect paths keep in step with power links, the
 * world simulation and power totals.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Quests = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
    /// <summary>
    /// The client creates a snapshot of a workshop / building layout.
    /// </summary>
    /// <param name="session"></param>
    /// <param name="msg"></param>
    public void BlueprintsCreateBlueprint(AccountSession session, BlueprintsCreateBlueprintMessage msg)
    {
        Logging.Write(LogLevel.Debug, "BlueprintsCreateBlueprintMessage {0}", msg.ToString());

        Actor actor = session.ActiveActor;
        // The list is created on first use so that the Count and Max calls below never see null.
        actor.Blueprints ??= new List<LargeDataSendBlueprint>();

        // The new id is one more than the highest stored id, not the count, so removing an entry
        // in the middle does not lead to a clash. For example, with ids 1, 2 and 5 stored the new
        // id is 6. An empty list starts at 1.
        ulong blueprintID = actor.Blueprints.Count == 0
            ? 1UL
            : actor.Blueprints.Max(existing => existing.id) + 1;

        // A blank or whitespace-only name ends the request with an eAlreadyExists receipt. The id
        // computed above is only echoed back and nothing is stored.
        if (string.IsNullOrWhiteSpace(msg.Name))
        {
            BlueprintReceipts(session, blueprintID, BlueprintRecieptRequestType.Create, 126,
                WorkshopPlacementErrors.eAlreadyExists);
            return;
        }

        // When the actor's current workshop is not in the map, workshop stays null. Pieces are
        // still captured, but no cables are.
        Workshops.TryGetValue(actor.inWorkShopID, out Workshop? workshop);

        // Duplicate ids are collapsed first, then ids the object manager does not hold, null
        // entries and deleted objects are dropped. A request naming the same piece twice therefore
        // stores it once.
        List<TesObject> pieces = msg.ReferencesID.Distinct()
            .Where(world.ObjectManager.Contains)
            .Select(pieceId => world.ObjectManager[pieceId])
            .Where(piece => piece != null && !piece.Deleted)
            .ToList();

        // If no usable piece remains, an eError receipt is sent and no blueprint is added.
        if (pieces.Count == 0)
        {
            BlueprintReceipts(session, blueprintID, BlueprintRecieptRequestType.Create, 126,
                WorkshopPlacementErrors.eError);
            return;
        }

        // Every stored position is made relative to this origin so the layout can be replayed
        // anywhere. For example, with an origin of (100, 200, 0), a piece at (110, 200, 5) is
        // stored as (10, 0, 5). Only the Z rotation is kept for each piece.
        Vector3 origin = BlueprintLayout.OriginOf(pieces.Select(piece => piece.Position).ToList());
        List<LargeDataSendBlueprint.BlueprintData> blueprintData = pieces.Select(piece => new LargeDataSendBlueprint.BlueprintData()
        {
            ObjectFormID = piece.ReferenceFormID,
            pos = piece.Position - origin,
            zRot = piece.Rotation.Z,
            LOCK_LEVEL = (byte)piece.LockLevel,
        }).ToList();

        // The entity ids of the captured pieces are used as the filter that decides which cables
        // belong to the blueprint.
        HashSet<uint> selectedIds = pieces.Select(piece => piece.EntityId).ToHashSet();

        List<LargeDataSendBlueprint.LinkEndPoints> linkEndPoints = new();
        // A cable is kept only when both of its endpoints are captured pieces, so cables reaching
        // outside the selection are dropped. Each end stores its connect type and the socket's
        // world position from WireConnectPoint, shifted by the same origin so PieceAtSocket can
        // find it again after placement.
        foreach (WorkshopWire wire in workshop?.wires.Where(wire => selectedIds.Contains(wire.Endpoint0) && selectedIds.Contains(wire.Endpoint1)).ToList()
                     ?? new List<WorkshopWire>())
            linkEndPoints.Add(new LargeDataSendBlueprint.LinkEndPoints()
            {
                firstEndPoint = new LargeDataSendBlueprint.EndPoint()
                {
                    LinkType = wire.ConnectType0,
                    Position = WireConnectPoint(world.ObjectManager[wire.Endpoint0], wire.ConnectType0) - origin,
                },
                secondEndPoint = new LargeDataSendBlueprint.EndPoint()
                {
                    LinkType = wire.ConnectType1,
                    Position = WireConnectPoint(world.ObjectManager[wire.Endpoint1], wire.ConnectType1) - origin,
                },
            });

        // isCamp is true only when the workshop the actor stands in is their own camp. isHidden
        // and decorateBudgetCost are fixed, and both counts mirror their list lengths.
        LargeDataSendBlueprint blueprint = new LargeDataSendBlueprint()
        {
            id = blueprintID,
            name = msg.Name,
            isCamp = actor.inWorkShopID == actor.CampId,
            isHidden = false,
            decorateBudgetCost = 0,
            Blueprints = blueprintData,
            BlueprintCount = (uint)blueprintData.Count,
            EndPoints = linkEndPoints,
            EndPointCount = (uint)linkEndPoints.Count,
        };

        // The blueprint is stored before anything is sent, so the saved list already holds it when
        // the client hears about it.
        actor.Blueprints.Add(blueprint);

        // The client gets the full blueprint data first, then a success receipt carrying the same
        // id.
        SendBlueprint(session, blueprint);
        BlueprintReceipts(session, blueprintID, BlueprintRecieptRequestType.Create, 126,
            WorkshopPlacementErrors.eNone);
    }

    /// <summary>
    /// The client places a saved building snapshot into the workshop.
    /// </summary>
    /// <param name="session"></param>
    /// <param name="msg"></param>
    public void BlueprintsPlaceBlueprint(AccountSession session, BlueprintsPlaceBlueprintMessage msg)
    {
        Logging.Write(LogLevel.Debug, "BlueprintsPlaceBlueprintMessage {0}", msg.ToString());

        Actor actor = session.ActiveActor;
        // A null Blueprints list gives null here, just as an unknown id does.
        LargeDataSendBlueprint? blueprint = actor.Blueprints?.FirstOrDefault(existing => existing.id == msg.BlueprintID);
        // A WorkshopID of 0 falls back to the workshop the actor is currently in.
        uint workshopID = msg.WorkshopID != 0 ? msg.WorkshopID : actor.inWorkShopID;

        // Both checks run before any item is created, so a refused request leaves the world
        // unchanged. An unknown blueprint is answered with eMissingWorkshop, and a workshop not in
        // the map with eHardLock.
        if (blueprint == null)
        {
            BlueprintReceipts(session, msg.BlueprintID, BlueprintRecieptRequestType.Place, 127,
                WorkshopPlacementErrors.eMissingWorkshop);
            return;
        }

        if (!Workshops.ContainsKey(workshopID))
        {
            BlueprintReceipts(session, msg.BlueprintID, BlueprintRecieptRequestType.Place, 127,
                WorkshopPlacementErrors.eHardLock);
            return;
        }

        List<TesObject> placed = new();

        foreach (LargeDataSendBlueprint.BlueprintData piece in blueprint.Blueprints)
        {
            // Each stored relative pose is moved into the requested frame using the message's
            // position, Z rotation and scale. The item itself is still placed with Scale 1.0
            // below.
            BlueprintLayout.Piece target = BlueprintLayout.Place(new BlueprintLayout.Piece(piece.pos, piece.zRot),
                msg.Position, msg.ZRotation, msg.Scale);

            // Each piece is placed as a single item with no parent reference, in the cell and
            // world space named by the request.
            WorkshopNetworkPlaceItemMessage placeMessage = new()
            {
                WorkshopID = workshopID,
                PlacedItemFormID = piece.ObjectFormID,
                ParentReferenceFormID = 0,
                ItemCount = 1,
                Scale = 1.0f,
                LocationData = new WorkshopObjectLocationData()
                {
                    ParentCellFormID = msg.ParentCellFormID,
                    WorldSpaceFormID = msg.WorldSpaceFormID,
                    Position = target.Position,
                    ZRotation = target.ZRotation,
                },
            };

            // PlaceItem can return null. That piece is then missing from placed, and any cable end
            // that relied on it later fails its socket match.
            TesObject? placedItem = PlaceItem(session, placeMessage, false);

            if (placedItem != null)
            {
                // Only a nonzero stored lock level locks the new object. Zero leaves its lock
                // state as PlaceItem produced it.
                if (piece.LOCK_LEVEL != 0)
                    placedItem.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                    {
                        item.LockLevel = (LockLevel)piece.LOCK_LEVEL;
                        item.Locked = true;
                    });

                // Only items that were actually created join the list that cable matching
                // searches.
                placed.Add(placedItem);
            }
        }

        // For socket matching, a scale of zero or less is treated as 1.
        float blueprintScale = msg.Scale > 0 ? msg.Scale : 1;

        // Rebuild each stored cable between the placed pieces whose sockets match its two ends.
        foreach (LargeDataSendBlueprint.LinkEndPoints link in blueprint.EndPoints)
        {
            // Each end is matched on its own, using the same position, rotation and scale that
            // placed the pieces.
            TesObject? firstEnd = PieceAtSocket(placed, link.firstEndPoint, msg.Position, msg.ZRotation,
                blueprintScale);
            TesObject? secondEnd = PieceAtSocket(placed, link.secondEndPoint, msg.Position, msg.ZRotation,
                blueprintScale);

            // A cable is skipped when either end found no piece, or when both ends landed on the
            // same piece. Skipping one cable does not affect the others.
            if (firstEnd == null || secondEnd == null || firstEnd == secondEnd)
            {
                Logging.Write(LogLevel.Warning,
                    "Blueprint {0}: a cable end found no piece at its socket; cable skipped.", msg.BlueprintID);
                continue;
            }

            // The new cable gets a zero position and rotation here. Its endpoints and connect
            // types come from the matched pieces and the stored link types.
            CreateWire(session, firstEnd.EntityId, secondEnd.EntityId, link.firstEndPoint.LinkType,
                link.secondEndPoint.LinkType, Vector3.Zero, 0, workshopID);
        }

        // The failure code is sent only when the blueprint had pieces and none were placed. A
        // partly placed blueprint, or one with no pieces, reports eNone.
        BlueprintReceipts(session, msg.BlueprintID, BlueprintRecieptRequestType.Place, 127,
            (placed.Count == 0 && blueprint.Blueprints.Count > 0)
                ? WorkshopPlacementErrors.eCantPlaceObject
                : WorkshopPlacementErrors.eNone);
    }

    /// <summary>
    /// The placed piece whose connect point lies nearest to <paramref name="end"/>'s stored position, moved
    /// into the placement frame; null when no piece lies closer than 8 units.
    /// </summary>
    TesObject? PieceAtSocket(List<TesObject> placed, LargeDataSendBlueprint.EndPoint end, Vector3 at,
        float zRotation, float scale)
    {
        // The socket position goes through the same transform as a piece whose own rotation is 0,
        // and only the resulting position is used.
        Vector3 point = BlueprintLayout.Place(new BlueprintLayout.Piece(end.Position, 0), at, zRotation, scale).Position;

        TesObject? nearest = null;
        // Eight units is the starting search radius. Because the test below is strict, a socket
        // exactly 8 units away is not accepted.
        float bestDistance = 8;

        foreach (TesObject piece in placed)
        {
            // The connect point is taken for this end's link type, so one piece can offer
            // different socket positions for different types.
            float distance = Vector3.Distance(WireConnectPoint(piece, end.LinkType), point);

            // Each closer hit shrinks the radius, so the nearest piece wins. On a tie, the piece
            // found first in placed order is kept.
            if (distance < bestDistance)
            {
                nearest = piece;
                bestDistance = distance;
            }
        }

        return nearest;
    }

    /// <summary>
    /// The client deletes a saved building snapshot.
    /// </summary>
    /// <param name="session"></param>
    /// <param name="msg"></param>
    public void BlueprintsDeleteBlueprint(AccountSession session, BlueprintsDeleteBlueprintMessage msg)
    {
        Logging.Write(LogLevel.Debug, "BlueprintsDeleteBlueprintMessage {0}", msg.ToString());

        // Every blueprint with this id is removed. A null list counts as nothing removed.
        int removed = session.ActiveActor.Blueprints?.RemoveAll(existing => existing.id == msg.BlueprintID) ?? 0;

        // An id that matched nothing is answered with eMissingWorkshop. Otherwise the receipt
        // reports eNone.
        BlueprintReceipts(session, msg.BlueprintID, BlueprintRecieptRequestType.Delete, 128,
            removed > 0 ? WorkshopPlacementErrors.eNone : WorkshopPlacementErrors.eMissingWorkshop);
    }

    /// <summary>
    /// Swaps a placed object's base form without creating a new object. The core component gets the
    /// new base id, the world simulation entry is removed and re-added under the new form at the
    /// same pose, and the workshop's entry is rebuilt around the current object. The item and
    /// workshop are read through their indexers directly, without existence checks.
    /// </summary>
    public void WorkshopNetworkReplaceItem(AccountSession session, WorkshopNetworkReplaceItemMessage msg)
    {
        Logging.Write(LogLevel.Debug, "WorkshopNetworkReplaceItemMessage {0}", msg.ToString());

        //Get the object
        world.ObjectManager[msg.ItemID].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.BaseObjectID = msg.NewBaseObjectID;
        });

        // It's been replaced, so update its sim presence to the new base form.
        TesObject replaced = world.ObjectManager[msg.ItemID];
        // The old simulation entry is removed before the new one is added, so the object is never
        // registered twice. The re-add uses the new base id with the object's existing position,
        // rotation, scale and location.
        world.WorldSim?.RemoveBuiltObject(replaced.EntityId, replaced.Position, replaced.LocationId);
        world.WorldSim?.AddBuiltObject(replaced.EntityId, msg.NewBaseObjectID, replaced.Position, replaced.Rotation, replaced.Scale, replaced.LocationId);

        // remove the old obect
        WorkshopObject? item = Workshops[msg.WorkshopID].objects.Where(item => item.objectID == msg.ItemID)
            .FirstOrDefault();
        // Only the first matching entry is removed. A fresh entry is then added whether or not one
        // was found.
        Workshops[msg.WorkshopID].objects.Remove(item);

        // now add it again
        Workshops[msg.WorkshopID].objects.Add(new WorkshopObject
        {
            objectID = msg.ItemID,
            objectData = world.ObjectManager[msg.ItemID]
        });

        //send a receipt
        world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
        {
            // Both RequestType and Operation are 114 in this receipt, with a success status and no
            // components.
            item.BuildCount = 1;
            item.ItemFormID = msg.ItemID;
            item.RequestType = 114;
            item.Status = true;
            item.Operation = 114;
            item.ErrorCode = 0;
            item.ComponentCount = 0;
            item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
        }));
    }

    /// <summary>
    /// Scrapping a piece retires it from every structure that tracks it: challenges, machine
    /// reservations, camp quests, the world simulation, the workshop's object list, attached wires
    /// and power cables. A receipt is then queued.
    /// </summary>
    public void WorkshopNetworkScrapItem(AccountSession session, WorkshopNetworkScrapItemMessage msg)
    {
        Logging.Write(LogLevel.Debug, "WorkshopNetworkScrapItemMessage {0}", msg.ToString());

        TesObject? scrapped = GetPiece(msg.ItemID);

        // A missing piece only logs a warning, and no receipt is sent. An Actor piece goes through
        // RemoveActorPiece. Any other piece stays in the object manager but is disabled with a
        // fade, released from edit reservation and given a count of 0.
        if (scrapped == null)
        {
            Logging.Write(LogLevel.Warning, "WorkshopNetworkScrapItem: piece {0} does not exist",
                TypeHelpers.ToHex(msg.ItemID));
            return;
        }
        else if (scrapped is Actor npc)
            RemoveActorPiece(npc);
        else
            scrapped.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Disabled = true;
                item.DisableFade = true;
                item.ReservedForEdit = false;
                item.Count = 0;
            });
        world.ChallengeManager?.OnItemScrapped(session.ActiveActor, scrapped!.ReferenceFormID);

        // Decommission it - a machine has to come off the workshop's count before anything else can reserve it.
        ReleaseMachine(session.ActiveActor, msg.ItemID);

        // Scrapping a camp object tied to a camp quest completes that quest.
        if (Ally.CampObjectToCampQuest.TryGetValue(scrapped!.ReferenceFormID, out uint campQuestID))
        {
            // The quest's companion is a separate actor: disable it if it is still around, then empty the alias.
            StoryTeller.StoryTeller? campStoryTeller = world.StoryTellers?.Get(session.ActiveActor.EntityId, Quests.FWCampGenericQuest);
            // Alias 1 of the generic camp quest holds the companion's entity id, and 0 means none
            // is set.
            uint companionId = campStoryTeller?.GetAliasEntityId(1) ?? 0;
            // Only a companion the actor manager still knows is disabled. The alias is emptied
            // either way.
            if (companionId != 0 && world.ActorManager.TryGetActor(companionId, out Actor? companion))
            {
                companion.Disabled = true;
                Logging.Write(LogLevel.Debug,
                    "Despawned companion 0x{0:X8} for {1} (camp object 0x{2:X8} scrapped)",
                    companion.ReferenceFormID, TypeHelpers.ToHex(session.ActiveActor.EntityId),
                    scrapped.ReferenceFormID);
            }
            campStoryTeller?.FillAlias(1, 0, 0); // 0/0 empties the alias, the quest stays

            // The camp quest's form id is mapped through the data service to its Quests index.
            // That quest is then completed on this actor's story teller, and nothing happens if
            // there is none.
            Quests campQuest = (Quests)world.DataService.GetQUSTIndex(campQuestID);
            world.StoryTellers?.Get(session.ActiveActor.EntityId, campQuest)?.CompleteQuest();
        }

        //update the world simulation presence
        world.WorldSim?.RemoveBuiltObject(scrapped.EntityId, scrapped.Position, scrapped.LocationId);

        // remove from the workshop
        WorkshopObject? item = Workshops[msg.WorkshopID].objects.Where(item => item.objectID == msg.ItemID)
            .FirstOrDefault();
        // The piece is dropped from the workshop's list only if it was tracked there. Untracked
        // pieces still go through the wire and cable cleanup below.
        if (item != null)
        {
            Workshops[msg.WorkshopID].objects.Remove(item);
        }

        // This indexer throws if msg.WorkshopID is not in the map, so that id must be present.
        RemoveWiresAttachedTo(Workshops[msg.WorkshopID], msg.ItemID);
        // and if it was the plug of a power cable, the cable goes too.
        RemoveCable(Workshops[msg.WorkshopID], msg.ItemID);

        //send a receipt
        world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
        {
            item.BuildCount = 1;
            // Actor pieces are acknowledged with an ItemFormID of 0. Other pieces echo their own
            // id.
            item.ItemFormID = scrapped is Actor ? 0 : msg.ItemID;
            item.RequestType = 112;
            item.Status = true;
            item.Operation = 112;
            item.ErrorCode = 0;
            item.ComponentCount = 0;
            item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
        }));
    }

    /// <summary>
    /// Creates a cable through CreateWire from the client's endpoint and connect data, then
    /// acknowledges it.
    /// </summary>
    public void WorkshopNetworkNewWire(AccountSession session, WorkshopNetworkNewWireMessage msg)
    {
        Logging.Write(LogLevel.Debug, "WorkshopNetworkNewWireMessage {0}", msg.ToString());

        WireData data = msg.WireConnectionData;
        TesObject? wire = CreateWire(session, data.Endpoint0, data.Endpoint1, data.ConnectType0,
            data.ConnectType1, msg.LocationData.Position, msg.LocationData.ZRotation, msg.WorkshopID);

        if (wire == null)
        {
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
            {
                // A failed creation still uses RequestType 112, but with a zero build count, a
                // false status and no item id.
                item.BuildCount = 0;
                item.ItemFormID = 0;
                item.RequestType = 112;
                item.Status = false;
                item.Operation = 0;
                item.ErrorCode = 0;
                item.ComponentCount = 0;
                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
            }));
            return;
        }

        //the new cable is acknowledged with its id and a component the client recognises as the cable-length item.
        world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
        {
            item.BuildCount = 1;
            // The receipt returns the new cable's entity id. Its single component echoes the
            // client's reference form id, with every count set to 1.
            item.ItemFormID = wire.EntityId;
            item.RequestType = 112;
            item.Status = true;
            item.Operation = 0;
            item.ErrorCode = 0;
            item.ComponentCount = 0;
            item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>()
            {
                new() { AvailableCount = 1, RequiredCount = 1, ComponentID = msg.ClientReferenceFormID, AvailableCountAtWorkshop = 1 },
            };
        }));
    }

    /// <summary>
    /// Moves an existing cable to new endpoints. It drops the cable's links from the old ends,
    /// rewrites the stored wire, refits the spline between the new connect points, records the link
    /// on both new ends, and recomputes the owning workshop's power.
    /// </summary>
    public void WorkshopNetworkReconnectWire(AccountSession session, WorkshopNetworkReconnectWireMessage msg)
    {
        Logging.Write(LogLevel.Debug, "WorkshopNetworkReconnectWireMessage {0}", msg.ToString());

        WireData data = msg.WireConectionData;
        Workshop? owner;

        // Prefer the workshop the client named; when it does not hold this cable, follow the wire to the
        // workshop that really tracks it.
        owner = Workshops.TryGetValue(msg.WorkshopID, out Workshop? named)
                && named.wires.Any(wire => wire.WireEntityId == msg.WireID)
            ? named
            : Workshops.Values.FirstOrDefault(w => w.wires.Any(wire => wire.WireEntityId == msg.WireID));
        // If no workshop holds the cable, owner is null and so is stored, which refuses the
        // request below.
        WorkshopWire? stored = owner?.wires.FirstOrDefault(wire => wire.WireEntityId == msg.WireID);
        TesObject? object_ = world.ObjectManager.Contains(msg.WireID) ? world.ObjectManager[msg.WireID] : null;
        TesObject? end0 = world.ObjectManager.Contains(data.Endpoint0) ? world.ObjectManager[data.Endpoint0] : null;
        TesObject? end1 = world.ObjectManager.Contains(data.Endpoint1) ? world.ObjectManager[data.Endpoint1] : null;

        // The cable entry, the cable object and both new endpoints must all exist. Otherwise
        // eDisconnectWireFailed is sent and nothing has been changed yet.
        if (stored == null || object_ == null || end0 == null || end1 == null)
        {
            Logging.Write(LogLevel.Warning,
                "ReconnectWire: wire {0} / endpoints {1}/{2} not tracked (cable {3}, wire {4}, ends {5}/{6}); refused",
                TypeHelpers.ToHex(msg.WireID), TypeHelpers.ToHex(data.Endpoint0), TypeHelpers.ToHex(data.Endpoint1),
                stored != null, object_ != null, end0 != null, end1 != null);
            BlueprintReceipts(session, msg.WireID, BlueprintRecieptRequestType.ReconnectCable, 115,
                WorkshopPlacementErrors.eDisconnectWireFailed);
            return;
        }

        // both plugs of the old run are about to be torn down - scrub the endpoints this cable leaves behind.
        foreach (uint oldEndpoint in new[] { stored.Endpoint0, stored.Endpoint1 }
                     .Where(endpoint => world.ObjectManager.Contains(endpoint)))
            if (world.ObjectManager.Contains(oldEndpoint))
                world.ObjectManager[oldEndpoint].UpdateComponent<ExtraPowerLinksSnapshotComponent>(component =>
                    component.WiredLinks?.RemoveAll(link => link.FormID == stored.WireEntityId));

        // The endpoints are overwritten only after the scrub above, which needs the old ids to
        // find the stale links.
        stored.Endpoint0 = data.Endpoint0;
        stored.Endpoint1 = data.Endpoint1;
        stored.ConnectType0 = data.ConnectType0;
        stored.ConnectType1 = data.ConnectType1;

        // The cable's pose is recomputed from its two new endpoints.
        (Vector3 center, Vector3 halfExtents) = WireSpan(end0, data.ConnectType0, end1, data.ConnectType1);

        stored.Position = center;
        // The Z rotation comes from the client's location data, while the centre comes from the
        // computed span.
        stored.ZRotation = msg.LocationData.ZRotation;

        // The spline rotation is reset to zero on every reconnect.
        Vector3 rotation = Vector3.Zero;

        object_.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.ReservedForEdit = false;
        });

        object_.UpdateComponent<BGSBendableSpline_SnapshotComponent>(item =>
        {
            item.HalfExtents = halfExtents;
            item.SplineRotation = rotation;
        });

        // both endpoint pieces must record the new link (one linkIdx per side)
        object_.UpdateComponent<ExtraPowerLinksSnapshotComponent>(item =>
        {
            item.ExtraExists = true;
            // The cable's own link list is replaced outright: the first endpoint is recorded as
            // type 1 and the second as type 2.
            item.WiredLinks = [new() { FormID = data.Endpoint0, LinkType = 1 }, new() { FormID = data.Endpoint1, LinkType = 2 }];
        });
        foreach ((TesObject endpoint, uint connectType) in new[] { (end0, data.ConnectType0), (end1, data.ConnectType1) })
        {
            // The component is enabled before it is updated, so the update reaches endpoints that
            // had no power links before.
            endpoint.EnableComponent<ExtraPowerLinksSnapshotComponent>();
            endpoint.UpdateComponent<ExtraPowerLinksSnapshotComponent>(component =>
            {
                // Only connect types 1, 2, 4 and 8 are recorded. An existing link of the same type
                // is removed first, so each socket type on a piece holds one cable. For example, a
                // piece already linked as type 2 to another cable has that link replaced by this
                // one. Any other type is only logged, and the request still ends with a success
                // receipt.
                if (connectType is 1 or 2 or 4 or 8)
                {
                    component.ExtraExists = true;
                    component.WiredLinks ??= new();
                    component.WiredLinks.RemoveAll(link => link.LinkType == connectType);
                    component.WiredLinks.Add(new() { FormID = msg.WireID, LinkType = connectType });
                }
                else
                    Logging.Write(LogLevel.Warning,
                        "ConnectWirePart: endpoint {0} has unsupported connect type {1}",
                        TypeHelpers.ToHex(msg.WireID), connectType);
            });
        }

        //the power totals follow the new links.
        RecalculatePower(owner!);

        // Tell the client the move took.
        BlueprintReceipts(session, msg.WireID, BlueprintRecieptRequestType.ReconnectCable, 115,
            WorkshopPlacementErrors.eConnectWireSuccess);
    }

    /// <summary>
    /// A cable lies along the span of its two endpoints' connect points: its centre is their midpoint, its
    /// half-extent half their separation.
    /// </summary>
    (Vector3 Center, Vector3 HalfExtents) WireSpan(TesObject end0, uint connectType0, TesObject end1, uint connectType1)
    {
        Vector3 a = WireConnectPoint(end0, connectType0);
        Vector3 b = WireConnectPoint(end1, connectType1);

        // The centre is the midpoint and the half extents are half the signed difference. For
        // example, a = (0, 0, 0) and b = (4, 2, 0) give a centre of (2, 1, 0) and half extents of
        // (2, 1, 0). Swapping the ends flips the sign of the half extents.
        return ((a + b) / 2, (b - a) / 2);
    }
}
