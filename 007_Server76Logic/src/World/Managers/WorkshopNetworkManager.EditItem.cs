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
        public void WorkshopNetworkEditItem(AccountSession session, WorkshopNetworkEditItemMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkEditItem {0}", (object)msg.ToString());
            TesObject obj = GetPiece(msg.ServerItemID);
            if (obj is Actor movedActor)
            {
                uint workshopId = Workshops
                    .FirstOrDefault(entry => entry.Value.objects.Any(o => o.objectID == movedActor.EntityId))
                    .Key;

                if (workshopId == 0)
                {
                    workshopId = session.ActiveActor.inWorkShopID;
                }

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

                if (replacement != null)
                {
                    replacement.IsNuclearWinter = movedActor.IsNuclearWinter;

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

            if (!world.ObjectManager.Contains(msg.ServerItemID))
            {
                return;
            }

            TesObject tesObject = world.ObjectManager[msg.ServerItemID];

            world.WorldSim?.RemoveBuiltObject(tesObject.EntityId, tesObject.Position, tesObject.LocationId);
            tesObject.Position = msg.LocationData.Position;
            tesObject.Rotation = new Vector3(0f, 0f, msg.LocationData.ZRotation);
            tesObject.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(delegate (TESObjectREFRCoreSnapshotComponent item)
            {
                item.Disabled = true;
                item.DisableFade = true;
                item.ReservedForEdit = true;
            });
            ObjectManager objectManager = world.ObjectManager;
            uint freeID = world.PoolService.GetFreeID(PoolTypes.ENTITY);
            uint networkReferenceId = msg.NewVariantFormID != 0 ? msg.NewVariantFormID : tesObject.ReferenceFormID;
            uint formId = networkReferenceId;
            float scale = world.ObjectManager[msg.ServerItemID].Scale;
            Vector3 rotation = world.ObjectManager[msg.ServerItemID].Rotation;
            Vector3 position = world.ObjectManager[msg.ServerItemID].Position;
            uint lastModifiedTimestamp = 2480661;
            short lastUpdateCell = 1;
            uint lastUpdateCounter = 0;
            uint followerWaitInfoPackageId = 0;
            bool allowSpawnWhenLoadingGame = false;
            bool bSetEncounterZoneDeferred = false;
            uint activePackageId = session.ActiveActor.EntityId;
            bool bIsInPostSpawnInternal = false;
            uint packageExecSerialCounter = 0;
            uint sleepRefID = 0;
            bool bChatterQuiet = false;
            uint followerScriptGroup = 0;
            uint followerScriptIndex = 0;
            bool bForceStayOnPlanet = false;
            bool bForceStayPlanet = false;
            float playAreaRange = 500f;
            bool bPlayerAddPerksOptimized = false;
            bool bPreventCombatLoggingExit = false;
            LockLevel lockLevel = LockLevel.Non;
            bool bLockedByParent = false;
            bool bLoaded = false;
            bool bIsReplacement = false;
            UInt128 magicItemSerialNumber = 0;
            WorldSpaceSignature currentSignature = world.DataService.GetSignatureByFormID(formId)?.Signature ?? WorldSpaceSignature.STAT;
            TesObject tesObject2 = objectManager.CreateAndSpawnObject(freeID, formId, networkReferenceId, scale, rotation, position, lastModifiedTimestamp, lastUpdateCell, lastUpdateCounter, followerWaitInfoPackageId, allowSpawnWhenLoadingGame, bSetEncounterZoneDeferred, activePackageId, bIsInPostSpawnInternal, packageExecSerialCounter, sleepRefID, bChatterQuiet, followerScriptGroup, followerScriptIndex, bForceStayOnPlanet, bForceStayPlanet, playAreaRange, bPlayerAddPerksOptimized, bPreventCombatLoggingExit, lockLevel, bLockedByParent, bLoaded, bIsReplacement, magicItemSerialNumber, currentSignature);
            if (msg.ParentReferenceFormID == 0)
            {
                tesObject2.UpdateComponent<ExtraDataCoreSnapshotComponent>(delegate (ExtraDataCoreSnapshotComponent item)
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
                        KeywordIndex = 625u,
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
                tesObject2.UpdateComponent<ExtraDataCoreSnapshotComponent>(delegate (ExtraDataCoreSnapshotComponent item)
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
                        KeywordIndex = 625u,
                        RefID = session.ActiveActor.inWorkShopID
                    },
                    new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
                    {
                        KeywordIndex = 2766u,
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

        public void WorkshopNetworkEditItemInPlace(AccountSession session, WorkshopNetworkEditItemInPlaceMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkEditItemInPlaceMessage {0}", (object)msg.ToString());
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

        public void WorkshopNetworkLockItem(AccountSession session, WorkshopNetworkLockItemMessage msg)
        {
            Logging.Write(LogLevel.Warn, "WorkshopNetworkLockItemMessage {0}", (object)msg.ToString());
            bool locked = false;
            LockLevel newLockLevel = LockLevel.Non;
            if (msg.NewLockLevel == uint.MaxValue)
            {
                newLockLevel = LockLevel.Non;
            }
            else if (msg.NewLockLevel != 0)
            {
                locked = true;
                newLockLevel = (LockLevel)(byte)msg.NewLockLevel;
            }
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
