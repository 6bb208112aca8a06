/*
 * Handles three workshop edit requests from a client session and replies to each with a
 * WorkshopNetworkReceiptMessage queued through world.QueueService. Moving or swapping a piece
 * takes one of two routes: actor pieces are respawned as new actors and the old actor is removed,
 * while other objects are disabled in place and a new object is spawned with workshop link data
 * attached. The in-place edit handler only acknowledges. The lock handler rewrites the lock fields
 * of an object's core snapshot component. All three work on the shared Workshops map and
 * world.ObjectManager.
 */
using Discord;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static Server76.Logic.Data.Snapshots.Messages.WorkshopNetworkReceiptMessage;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Moves an item or swaps it for a variant by building a new entity. The new entity takes
        /// the position and Z rotation from msg.LocationData. X and Y rotation are set to zero.
        /// </summary>
        public void WorkshopNetworkEditItem(AccountSession session, WorkshopNetworkEditItemMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkEditItem {0}", msg.ToString());
            // GetPiece decides which route is taken. Only an Actor goes through the respawn
            // branch; anything else falls through to the ObjectManager route.
            TesObject obj = GetPiece(msg.ServerItemID);
            if (obj is Actor movedActor)
            {
                // Finds the workshop whose object list holds this actor. When none matches,
                // FirstOrDefault returns a default pair, so Key is 0.
                uint workshopId = Workshops
                    .FirstOrDefault(entry => entry.Value.objects.Any(o => o.objectID == movedActor.EntityId))
                    .Key;

                // A key of 0 means no workshop claimed the actor. The player's current workshop is
                // used instead.
                if (workshopId == 0)
                {
                    workshopId = session.ActiveActor.inWorkShopID;
                }

                // The variant is used only if it is nonzero and IsActorPiece accepts it. For
                // example, a variant of 0 keeps movedActor.ReferenceFormID.
                uint pieceFormId = msg.NewVariantFormID != 0 && IsActorPiece(msg.NewVariantFormID)
                    ? msg.NewVariantFormID
                    : movedActor.ReferenceFormID;

                Actor replacement = SpawnActorPiece(
                    pieceFormId,
                    msg.LocationData.Position,
                    new Vector3(0f, 0f, msg.LocationData.ZRotation),
                    movedActor.LocationId,
                    session.ActiveActor,
                    workshopId);

                // If the spawn returns null, the old actor stays where it was, and the receipt
                // below reports Status false.
                if (replacement != null)
                {
                    replacement.IsNuclearWinter = movedActor.IsNuclearWinter;

                    // Swaps the workshop list entry from the old entity ID to the replacement.
                    // This happens only if workshopId exists in Workshops; the old actor is
                    // removed either way.
                    if (Workshops.TryGetValue(workshopId, out Workshop workshop))
                    {
                        workshop.objects.RemoveAll(entry => entry.objectID == movedActor.EntityId);
                        workshop.objects.Add(new WorkshopObject
                        {
                            objectID = replacement.EntityId,
                            objectData = replacement
                        });
                    }

                    RemoveActorPiece(movedActor);
                }

                // This reply carries ItemFormID 0, and its Status reflects whether the spawn
                // succeeded. The method returns before reaching the object route.
                world.QueueService.Queue(session,
        MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
        {
            item.BuildCount = 0u;
            item.ItemFormID = 0u;
            item.RequestType = 0x68;
            item.Status = replacement is not null;
            item.Operation = 0x65;
            item.ErrorCode = 0;
            item.ComponentCount = 0u;
            item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
        }), null);
        return;
            }

            // An unknown ServerItemID returns here without queuing any receipt.
            if (!world.ObjectManager.Contains(msg.ServerItemID))
            {
                return;
            }

            TesObject tesObject = world.ObjectManager[msg.ServerItemID];

            // Runs before Position is overwritten, so the built-object entry is removed under the
            // old position.
            world.WorldSim?.RemoveBuiltObject(tesObject.EntityId, tesObject.Position, tesObject.LocationId);
            tesObject.Position = msg.LocationData.Position;
            tesObject.Rotation = new Vector3(0f, 0f, msg.LocationData.ZRotation);
            // The original object is kept but disabled and marked reserved for edit. The new
            // object created below stands in for it visually.
            tesObject.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(delegate (TESObjectREFRCoreSnapshotComponent item)
            {
                item.Disabled = true;
                item.DisableFade = true;
                item.ReservedForEdit = true;
            });
            // Takes a fresh entity ID from the pool for the replacement, so it never reuses
            // ServerItemID.
            uint freeID = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            // Unlike the actor route, any nonzero variant is accepted here without further checks.
            uint networkReferenceId = msg.NewVariantFormID != 0 ? msg.NewVariantFormID : tesObject.ReferenceFormID;
            // These values are read back after the assignments above. The new object therefore
            // gets the new position and the Z-only rotation, together with the original scale.
            float scale = world.ObjectManager[msg.ServerItemID].Scale;
            Vector3 rotation = world.ObjectManager[msg.ServerItemID].Rotation;
            Vector3 position = world.ObjectManager[msg.ServerItemID].Position;
            // Falls back to STAT when the data service has no signature for this form ID.
            WorldSpaceSignature currentSignature = world.DataService.GetSignatureByFormID(networkReferenceId)?.Signature ?? WorldSpaceSignature.STAT;
            TesObject replacementObject = world.ObjectManager.CreateAndSpawnObject(freeID, networkReferenceId, networkReferenceId, scale, rotation, position, WorldStateService.Appalachia,
                builtby: session.ActiveActor.EntityId, lockLevel: LockLevel.Non, formType: currentSignature);
            // Every replacement gets a link to the player's current workshop and a faction change
            // entry with index 0 and rank -1. A ParentReferenceFormID of 0 means the item is not
            // stacked, so only one link is written.
            if (msg.ParentReferenceFormID == 0)
            {
                replacementObject.UpdateComponent<ExtraDataCoreSnapshotComponent>(delegate (ExtraDataCoreSnapshotComponent item)
                {
                    item.AddExtraDatas(new List<ExtraDataBase>
        {
            new ExtraDataLinkedRef
            {
                ExtraDataType = ExtraData.LINKEDREF,
                linkCount = 1,
                bTransientRef = true,
                refDatas = new List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList>
                {
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                    {
                        KeywordIndex = WorkshopItemKeywordIndex,
                        RefID = session.ActiveActor.inWorkShopID
                    }
                }
            },
            new ExtraDataFactionChanges
            {
                ExtraDataType = ExtraData.FACTIONCHANGES,
                FactionChangeList = new List<ExtraDataFactionChanges.FactionChangesData>
                {
                    new ExtraDataFactionChanges.FactionChangesData
                    {
                        FactionIndex = 0u,
                        Rank = -1
                    }
                }
            }
        });
                });
            }
            else
            {
                // A stacked item gets a second link under the stacked-parent keyword pointing at
                // ParentReferenceFormID. linkCount is 2 to match the two entries.
                replacementObject.UpdateComponent<ExtraDataCoreSnapshotComponent>(delegate (ExtraDataCoreSnapshotComponent item)
                {
                    item.AddExtraDatas(new List<ExtraDataBase>
        {
            new ExtraDataLinkedRef
            {
                ExtraDataType = ExtraData.LINKEDREF,
                linkCount = 2,
                bTransientRef = true,
                refDatas = new List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList>
                {
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                    {
                        KeywordIndex = WorkshopItemKeywordIndex,
                        RefID = session.ActiveActor.inWorkShopID
                    },
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                    {
                        KeywordIndex = WorkshopStackedItemParentKeywordIndex,
                        RefID = msg.ParentReferenceFormID
                    }
                }
            },
            new ExtraDataFactionChanges
            {
                ExtraDataType = ExtraData.FACTIONCHANGES,
                FactionChangeList = new List<ExtraDataFactionChanges.FactionChangesData>
                {
                    new ExtraDataFactionChanges.FactionChangesData
                    {
                        FactionIndex = 0u,
                        Rank = -1
                    }
                }
            }
        });
                });
            }
            // Echoes the original ServerItemID, not the new entity ID, and always reports success
            // on this route.
            world.QueueService.Queue(session,
    MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
    {
        item.BuildCount = 0u;
        item.ItemFormID = msg.ServerItemID;
        item.RequestType = 0x68;
        item.Status = true;
        item.Operation = 0x65;
        item.ErrorCode = 0;
        item.ComponentCount = 0u;
        item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
    }), null);
            return;
        }

        /// <summary>
        /// Sends a success receipt echoing ServerItemID with RequestType 0x69 and Operation 0. No
        /// object or workshop state is read or changed.
        /// </summary>
        public void WorkshopNetworkEditItemInPlace(AccountSession session, WorkshopNetworkEditItemInPlaceMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkEditItemInPlaceMessage {0}", msg.ToString());
            world.QueueService.Queue(session,
    MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
    {
        item.BuildCount = 0u;
        item.ItemFormID = msg.ServerItemID;
        item.RequestType = 0x69;
        item.Status = true;
        item.Operation = 0x0;
        item.ErrorCode = 0;
        item.ComponentCount = 0u;
        item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
    }), null);
            return;
        }

        /// <summary>
        /// Sets the lock level and locked flag on ItemID's core component, then acknowledges with
        /// RequestType 0x73.
        /// </summary>
        public void WorkshopNetworkLockItem(AccountSession session, WorkshopNetworkLockItemMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkLockItemMessage {0}", msg.ToString());
            bool locked = false;
            LockLevel newLockLevel = LockLevel.Non;
            // Both uint.MaxValue and 0 leave the item unlocked at LockLevel.Non. Any other value
            // locks it.
            if (msg.NewLockLevel == uint.MaxValue)
            {
                newLockLevel = LockLevel.Non;
            }
            else if (msg.NewLockLevel != 0)
            {
                locked = true;
                // Only the low byte is kept. For example, 0x102 becomes level 0x02.
                newLockLevel = (LockLevel)(byte)msg.NewLockLevel;
            }
            // Both fields are written in one update, so the lock level and the locked flag always
            // change together.
            world.ObjectManager[msg.ItemID].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(delegate (TESObjectREFRCoreSnapshotComponent item)
            {
                item.LockLevel = newLockLevel;
                item.Locked = locked;
            });

            world.QueueService.Queue(session,
    MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
    {
        item.BuildCount = 0u;
        item.ItemFormID = msg.ItemID;
        item.RequestType = 0x73;
        item.Status = true;
        item.Operation = 0x0;
        item.ErrorCode = 0;
        item.ComponentCount = 0u;
        item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
    }), null);
            return;
        }
    }
}
