/*
 * Handles a set of per-session client requests for the world state service: book reading and
 * recipe learning, entering and leaving the daily operation arena, challenge progress and camera
 * events, console commands, companion names and peer removal. Most handlers take the requesting
 * session and a decoded message, read or change the session's active actor, and answer by queuing
 * messages through QueueService. Reading a book goes through ReadBookEvent, which can call
 * DispatchBookReadScripts to run script OnRead handlers and MarkBookRead to record and re-sync the
 * read-book set. Entering the arena saves the actor's prior position and location, and
 * ReturnToPreviousLocationFromDailyOp later teleports the actor back to them.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.QuestsContainer;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Numerics;


namespace Server76.Logic.Services.ServiceClasses
{
    public partial class WorldStateService : ServiceBase
    {
        private void ClientRealtimeMetrics(AccountSession session, ClientRealtimeMetricsComponent comp)
        {
            // The component is handed straight to the session, and nothing is sent back to the
            // client.
            session.SetClientMetrics(comp);
        }

        private void RefreshATXEntitlements(AccountSession session, RefreshEntitlementMappingsMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Refresh ATX Entitlements req by {0}", session.ActiveActor.EntityId.ToHex());
            // Consumables are delivered before the receipt is queued, and the receipt always
            // reports WasRefreshed as true, whatever the delivery did.
            MtxConsumables.DeliverIfInWorld(session);
            QueueService.Queue(
                                session,
                                new EntitlementMappingsRefreshReceiptMsg
                                {
                                    WasRefreshed = true
                                },
                                null);
        }

        private void SetupFriendshipLinks(AccountSession session, SetupFriendshipLinksMsg msg)
        {
            Logging.Write(LogLevel.Debug, "SetupFriendshipLinksMsg req by {0}", session.ActiveActor.EntityId.ToHex());
            // Reported friend IDs are only logged; no links are created or stored here.
            foreach (uint friend in msg.ReportedFriendshipEntityIds)
            {
                Logging.Write(LogLevel.Debug, "{0} reports friend {1}", session.ActiveActor.EntityId.ToHex(), friend.ToString());
            }
        }

        private void ConsoleCommand(AccountSession session, string line)
        {
            const int MAX_LINES_PER_MSG = 32;
            var output = new List<string>();

            ChatService chat = ServiceHost.GetService<ChatService>();

            // A missing ChatService and an unmatched line both produce the same single fallback
            // line; line?.Trim() keeps a null line from throwing while the text is built.
            if (chat == null || !chat.ExecuteConsoleLine(session, line, output.Add))
                output.Add($"Server: no command matches '{line?.Trim()}'");

            // The list can only be empty here when a command matched and wrote nothing, and then
            // no message is sent.
            if (output.Count == 0)
                return;

            // Output is split into messages of at most 32 lines; for example, 70 lines go out as
            // three messages of 32, 32 and 6 lines, in order.
            for (int i = 0; i < output.Count; i += MAX_LINES_PER_MSG)
            {
                // ToList takes a copy of each batch, so every message's StringList holds only its
                // own slice.
                var batch = output.Skip(i).Take(MAX_LINES_PER_MSG).ToList();
                QueueService.Queue(
                    session,
                    MessageTransformer.New<DebugPrintClientConsoleMessage>(m => m.StringList = batch)
                );
            }
        }

        private void RequestBackCredit(AccountSession session, RequestBackCreditChallengesMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Backcredit req by {0}", session.ActiveActor.EntityId.ToHex());
            // Every sync challenge the actor returns is queued as its own message.
            foreach (var challenge in session.ActiveActor.GetSyncChallenges())
                QueueService.Queue(session, challenge);
        }

        private void PlayerActivatedExplosion(AccountSession session, PlayerActivatedExplosionTimerMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Player activated explosion: entity {0} from {1}", msg.EntityId.ToHex(), session.ActiveActor.EntityId.ToHex());

            // The damage is applied to the requesting actor, with that same actor as the source;
            // msg.EntityId is used only in the log line.
            session.ActiveActor.ApplyDamage(
                50f,
                session.ActiveActor,
                5f,
                1,
                false,
                null,
                0,
                null,
                false,
                false
            );
        }

        public bool IsSessionPresent(ushort clientId)
            => ActorManager.IsClientIdInUse(clientId);

        public void ModifyStat(AccountSession session, ModifyStatChallengeMsg msg)
        {
            string targetList = "";
            int index = 0;
            // The loop only builds text for the debug log, in the form "Target 0:5, Target 1:9, ".
            foreach (uint target in msg.TargetCounts)
            {
                targetList += "Target " + index + ":" + target + ", ";
                index++;
            }
            Logging.Write(LogLevel.Debug, "ModifyStatChallengeMsg from {0} - Amount: {1}, StatID: {2}, TargetID: {3}, TargetFormID: {4}, UITargetCount: {5}, TargetCounts: {6} ", session.ActiveActor.EntityId.ToHex(), msg.Amount, msg.StatID, msg.TargetID, msg.TargetFormID, msg.uitargetCount, targetList);
            // Progress is saved on the actor first, and only then is the tracker UI slot looked
            // up.
            session.ActiveActor.UpsertChallengeProgress(msg);

            // An exact match on stat and target form wins; otherwise a slot for the same stat with
            // target form 0 is used. For example, StatID 7 with TargetFormID 0x100 takes the slot
            // (7, 0x100) if it exists, else (7, 0).
            TrackedChallengeSlot tracked = session.ActiveActor.TrackedChallenges
                .FirstOrDefault(t => t.StatId == msg.StatID && t.ProgressTargetFormId == msg.TargetFormID)
                ?? session.ActiveActor.TrackedChallenges
                .FirstOrDefault(t => t.StatId == msg.StatID && t.ProgressTargetFormId == 0);
            if (tracked != null)
            {
                // The tracker is given msg.Amount as sent by the client, not the stored total.
                session.ActiveActor.SetChallengeTrackerProgress(tracked.FormId, msg.Amount);
            }
        }

        public void CameraMsg(AccountSession session, CameraWeaponFireMsg msg)
        {
            string targetList = "";
            int index = 0;
            foreach (uint target in msg.TargetIDs)
            {
                targetList += "Target " + index + ":" + target + ", ";
                index++;
            }
            Logging.Write(LogLevel.Debug, "CameraMsg from {0} -  TargetCount: {1} , Targets: {2}, OriginalTargetCount {3}", session.ActiveActor.EntityId.ToHex(), msg.TargetCount, targetList, msg.OriginalTargetCount);
            // Challenge handling runs before the storyteller notification, and both get the same
            // target list.
            ChallengeManager.OnCameraPicture(session, msg);
            // Notify storytellers that a photo was taken of the given targets.
            StoryTellers.NotifyPhotoTaken(session.ActiveActor, msg.TargetIDs);
        }

        public void CompanionName(AccountSession session, RequestCompanionNameMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Companion name request from {0} for {1}", session.ActiveActor.EntityId.ToHex(), msg.CompanionID.ToString());

            // A missing actor and an actor without a core component both count as gone, and then
            // no reply is sent.
            ActorCoreSnapshotComponent getActorCore = ActorManager.GetActor(msg.CompanionID)?.GetComponent<ActorCoreSnapshotComponent>();
            if (getActorCore == null)
            {
                Logging.Write(
                    LogLevel.Debug,
                    "Companion {0} is no longer in the world; ignoring name request",
                    msg.CompanionID.ToHex());
                return;
            }

            QueueService.Queue(
                session,
                MessageTransformer.New<CompanionNameUpdateMsg>(item =>
                {
                    item.CompanionID = msg.CompanionID;
                    // The lambda captures getActorCore, so the name is read from that component
                    // while the message is being built.
                    item.CompanionName = getActorCore.Name;
                }));
        }

        private void RequestPlaySoundForNearbyPlayersMsg(AccountSession session, RequestPlaySoundForNearbyPlayersMsg msg)
        {
            // QueueAll is used with the sender's current position, so the sound is queued for
            // every session it reaches and not only for this one.
            QueueAll(new PlaySoundAtLocationMsg
            {
                FormID = msg.FormID,
                Position = session.ActiveActor.Position
            });
        }

        public void RemovePeer(uint entityId)
        {
            Logging.Write(LogLevel.Debug, "Removing Player {0} from pool", entityId.ToHex());

            // The actor is removed from the actor pool whether or not a session is found for the
            // same ID.
            ActorManager.RemoveActor(entityId, out Actor playerRemoved);
            if (ActorManager.RemovePeer(entityId, out AccountSession removedSession))
            {
                // Quest instances are released before the actor is disposed and detached from the
                // session.
                QuestManager.ReleasePlayerQuestInstances(removedSession.ActiveActor);
                removedSession.ActiveActor?.Dispose();
                removedSession.ClearActor();
            }

            // The inventory entry is removed in every case, even when no peer was found.
            Inventories.Remove(entityId);
        }

        public uint GetUsedAmmoForWeaponId(Actor actor, uint weaponId)
        {
            // weaponId is the inventory lookup key, and the ammo is chosen from the item's form
            // ID.
            var inventoryItem = actor.Inventory.GetItem(weaponId);

            if (inventoryItem != null)
            {
                // These item form IDs are mapped to fixed ammo IDs before the weapon table is
                // consulted, so table entries for them are never used.
                switch (inventoryItem.ItemFormID)
                {
                    case 775535:
                    case 3842739:
                        return 1862654;
                    case 4572314:
                        return 939854;
                    case 349283:
                        return 3329755;
                }

                // If the weapon table has no entry, the same fallback ammo ID is returned as when
                // the item is missing from the inventory.
                var weapon = WeaponInfo.GetWeapon(inventoryItem.ItemFormID);
                if (weapon == null)
                {
                    Logging.Write(
                        LogLevel.Debug,
                        "Actor {0} has weapon {1} in inventory but no projectile could be found for FormID {2}.",
                        actor.EntityId.ToHex(),
                        weaponId.ToHex(),
                        inventoryItem.ItemFormID.ToHex()
                    );
                    return 4655542;
                }
                return weapon.AmmoId;
            }

            Logging.Write(LogLevel.Debug, "Actor {0} does not have the weapon {1} in inventory.", actor.EntityId.ToHex(), weaponId.ToHex());
            return 4655542;
        }

        private void RequestStartDailyContent(AccountSession session, RequestStartDailyContentMsg msg)
        {
            Logging.Write(LogLevel.Debug, "Player {0} is joining Daily Quest {1}", session.ActiveActor.EntityId.ToHex(), msg.QuestFormID);

            // The arena index comes from the configured DailyOpsLocationIndex and then goes
            // through the quest's resolver.
            uint arenaLocationIndex = DailyOps_Mode01_Quest.ResolveArenaLocationIndex(this, Settings.Instance.DailyOpsLocationIndex);

            uint arenaLocationId = DataService.GetLCTNForm(arenaLocationIndex);
            LCTN arena = DataService.Get<LCTN>(arenaLocationId);
            // A missing location record ends the request without a log line, unlike the two checks
            // below.
            if (arena == null)
                return;

            uint arenaId = arena.FormID;
            CELL arenaCell = DailyOps_Mode01_Quest.ResolveArenaCell(this, arenaId);
            if (arenaCell == null)
            {
                Logging.Write(LogLevel.Warning, "Daily Ops: no arena cell for LCTN {0}", arenaId.ToHex());
                return;
            }

            uint arenaCellId = arenaCell.FormID;
            // The first object of type 0x32 in the arena cell gives the entry point; if there is
            // none, the player is not moved.
            WorldSpaceModel tpEntrance = DataService.QuerySpecificObjectsByCell(arenaCellId, 0x32)
                                    .FirstOrDefault();
            if (tpEntrance == null)
            {
                Logging.Write(LogLevel.Warning, "Daily Ops: arena cell {0} (LCTN {1}) has no COCMarkerHeading; cannot enter", arenaCellId.ToHex(), arenaId.ToHex());
                return;
            }
            // Position and location are copied before the teleport because TeleportCell replaces
            // them, and they are written to the actor afterwards for the return trip.
            Vector3 prePosition = session.ActiveActor.Position;
            uint preLocationId = session.ActiveActor.LocationId;
            TeleportCell(session.ActiveActor, new Vector3(tpEntrance.positionX, tpEntrance.positionY, tpEntrance.positionZ), arenaCellId);
            // The instanced cell is created after the teleport, with the arena cell as its base.
            CellManager.CreateInstancedCellInLocation(session, arenaCellId, true);
            session.ActiveActor.PositionPriorToDailyOp = prePosition;
            session.ActiveActor.LocationIdPriorToDailyOp = preLocationId;
        }

        /// <summary>
        /// Message overload; the message carries nothing the return needs.
        /// </summary>
        private void ReturnToPreviousLocationFromDailyOp(AccountSession session, RequestReturnToPreviousLocationFromDailyOp msg)
            => ReturnToPreviousLocationFromDailyOp(session);

        public void ReturnToPreviousLocationFromDailyOp(AccountSession session)
        {
            Logging.Write(LogLevel.Debug, "Player {0} is returning to world from Daily Op", session.ActiveActor.EntityId.ToHex());

            // The quest may be absent or of another type; each quest call below is then skipped,
            // but the teleport still happens.
            QuestInstance quest = session.ActiveActor.GetQuestInstance(global::Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.DailyOps_Main_Mode_001);

            (quest?.Quest as DailyOps_Mode01_Quest)?.CompleteOperationReportExit(session);

            // Teleport goes to the values saved on entry. If they were never set, the actor goes
            // to whatever those properties hold.
            TeleportCell(session.ActiveActor, session.ActiveActor.PositionPriorToDailyOp, session.ActiveActor.LocationIdPriorToDailyOp);

            (quest?.Quest as DailyOps_Mode01_Quest)?.ActorExitQuest(session);
        }

        public void ReadBookEvent(AccountSession session, ReadBookEventMessage msg, TesObject targetObject = null)
        {
            Logging.Write(LogLevel.Debug, "Player {0} has read {1}/{2}", session.ActiveActor.EntityId.ToHex(), msg.BookRefID.ToHex(), msg.InventoryHandleID.ToHex());

            // Zero and uint.MaxValue act as "no reference" markers, and only a real reference
            // notifies storytellers.
            if (msg.BookRefID != 0 && msg.BookRefID != uint.MaxValue)
                StoryTellers?.NotifyBookRead(session.ActiveActor, msg.BookRefID);

            // Parsed as (handle valid) || BookRefID != 0. Handle 0 with ref 0 does nothing; handle
            // MaxValue with ref 5 enters the inventory branch and uses ref 5.
            if (msg.InventoryHandleID != 0 && msg.InventoryHandleID != uint.MaxValue || msg.BookRefID != 0)
            {
                uint ItemID = 0;
                // A zero handle means the book is a world reference rather than an inventory item,
                // so BookRefID is the item ID.
                if (msg.InventoryHandleID == 0)
                {
                    ItemID = msg.BookRefID;

                    // A collectible buff takes priority: the world object is removed and the
                    // method returns before scripts, recipes or the read flag.
                    if (PerkHandler.TryApplyCollectibleBuff(session.ActiveActor, ItemID))
                    {
                        if (targetObject != null)
                            ObjectManager.RemoveObject(targetObject.EntityId, targetObject.ResourceId, targetObject.ReferenceFormID);
                        return;
                    }

                    // Scripts run before recipe handling, so OnRead still sees the world object
                    // before it may be removed.
                    DispatchBookReadScripts(session, ItemID, targetObject);

                    // The first recipe whose learn-from form is this book is used, and any others
                    // are ignored.
                    COBJ getCOBJ = DataService.Query<COBJ>(item => item.Learnrecipefrom == ItemID).FirstOrDefault();
                    if (getCOBJ != null)
                    {
                        uint getCOBJIndex = DataService.GetCOBJIndex(getCOBJ.FormID);
                        // The recipe is recorded by its index, and the world object is disabled
                        // and removed only the first time; if the recipe is already known, the
                        // object stays.
                        if (!session.ActiveActor.known_COBJ_Recipes.Contains(getCOBJIndex))
                        {
                            session.ActiveActor.known_COBJ_Recipes.Add(getCOBJIndex);
                            if (targetObject != null)
                            {
                                ObjectManager[targetObject.EntityId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                                {
                                    item.Disabled = true;
                                    item.DisableFade = true;
                                });
                                ObjectManager.RemoveObject(targetObject.EntityId, targetObject.ResourceId, targetObject.ReferenceFormID);
                            }
                        }

                        // The learned-recipe sync is queued even when the recipe was already
                        // known.
                        QueueService.Queue(session, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
                        {
                            item.LearnedRecipeID = getCOBJ.FormID;
                            item.ShowNotification = true;
                        }));
                    }
                    else if (targetObject != null && ObjectManager.Contains(targetObject.EntityId))
                    {
                        Inventories.AddItem(session.ActiveActor.EntityId, ItemID);
                        targetObject.NotifyAddedToPlayer(session.ActiveActor, ItemID);
                        targetObject.PickedUp(session.ActiveActor);
                        StoryTellers?.NotifyItemPickedUp(session.ActiveActor, targetObject.EntityId, ItemID);
                        ObjectManager.RemoveObject(targetObject.EntityId, targetObject.ResourceId, targetObject.ReferenceFormID, true);
                    }

                    // BookRefID equals ItemID on this path, and MarkBookRead filters out non-BOOK
                    // forms.
                    MarkBookRead(session, msg.BookRefID);
                }
                else
                {
                    // A MaxValue handle falls back to the reference ID, which is nonzero here
                    // because of the entry check.
                    if (msg.InventoryHandleID == uint.MaxValue)
                        ItemID = msg.BookRefID;
                    else
                        ItemID = msg.InventoryHandleID;

                    var getBook = session.ActiveActor.Inventory.GetItem(ItemID);

                    // This can happen if we've implicitly added a book to a players inventory to read and persist data.
                    if (getBook == null)
                    {
                        ESMFormIDToSignature getSignature = DataService.GetSignatureByFormID(ItemID);
                        // Only BOOK, NOTE and ALCH forms are added on demand; any other or unknown
                        // form ends the request.
                        if (getSignature?.Signature is not (WorldSpaceSignature.BOOK or WorldSpaceSignature.NOTE or WorldSpaceSignature.ALCH))
                            return;

                        // Finally, we know it's not there and needs adding after the signature check.
                        session.ActiveActor.Inventory.AddItem(ItemID);
                        // The item is read again after adding so that getBook is the inventory
                        // entry, which can still be null.
                        getBook = session.ActiveActor.Inventory.GetItem(ItemID);
                        if (targetObject != null)
                            ObjectManager.RemoveObject(targetObject.EntityId, targetObject.ResourceId, targetObject.ReferenceFormID);
                    }

                    if (getBook != null)
                    {
                        // Scripts, recipes and the read flag use the item's form ID, not the
                        // handle that located it.
                        DispatchBookReadScripts(session, getBook.ItemFormID, targetObject);

                        COBJ getCOBJ = DataService.Query<COBJ>(item => item.Learnrecipefrom == getBook.ItemFormID).FirstOrDefault();
                        if (getCOBJ != null)
                        {
                            uint getCOBJIndex = DataService.GetCOBJIndex(getCOBJ.FormID);
                            if (!session.ActiveActor.known_COBJ_Recipes.Contains(getCOBJIndex))
                            {
                                session.ActiveActor.known_COBJ_Recipes.Add(getCOBJIndex);
                                // On the first learn, one copy of the book is taken out of the
                                // inventory; a known recipe leaves the book in place but the sync
                                // is still sent.
                                Inventories.RemoveSome(session.ActiveActor.EntityId, getBook.ItemFormID, 1);
                            }

                            QueueService.Queue(session, MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
                            {
                                item.LearnedRecipeID = getCOBJ.FormID;
                                item.ShowNotification = true;
                            }));
                        }

                        MarkBookRead(session, getBook.ItemFormID);
                    }
                }
            }
        }

        // Dispatch OnRead to the target's bound Papyrus VM if attached; otherwise, for forms carrying script data,
        // instantiate each script directly from the form.
        private void DispatchBookReadScripts(AccountSession session, uint bookFormId, TesObject targetObject)
        {
            // A bound VM handles the read by itself, and the form's script data is then not
            // consulted.
            if (targetObject?.VirtualMachine != null)
            {
                targetObject.VirtualMachine.DispatchRead(session);
                return;
            }

            ESMFormIDToSignature sigInfo = DataService.GetSignatureByFormID(bookFormId);
            // Only ALCH and BOOK forms run scripts through this path; a NOTE returns here.
            if (sigInfo?.Signature is not (WorldSpaceSignature.ALCH or WorldSpaceSignature.BOOK))
                return;

            VMAD vmad = DataService.GetSignature(bookFormId, sigInfo.Signature)?.GetValue<VMAD>("Virtualmachineadapter");
            if (vmad?.Scripts == null || vmad.Scripts.Count == 0)
                return;

            // The stub object stands in for a reference that isn't in the world: form ID as entity
            // ID, uint.MaxValue as the second ID, and no components.
            var stubTarget = new TesObject(bookFormId, uint.MaxValue, PoolTypes.SERVER, new List<ComponentType>(), false, null)
            {
                ReferenceFormID = bookFormId,
                FormType = sigInfo.Signature
            };

            foreach (VMAD.ScriptStruct script in vmad.Scripts)
            {
                // Colons are removed to match cache keys, so "A:B" is looked up as "AB"; unknown
                // scripts are skipped.
                Type scriptType = ScriptCache.Get(script.Scriptname?.Replace(":", "") ?? string.Empty);
                if (scriptType == null)
                    continue;

                // A new script instance is made per dispatch from the form's VMAD and this
                // service, and its OnRead gets the stub.
                TypeHelpers.GetInstance<ScriptBase>(scriptType, vmad, this).OnRead(session, stubTarget);
            }
        }

        // Persist a book's one-time "has been read" flag in the character save and push the full set back;
        // collectible books are excluded.
        private void MarkBookRead(AccountSession session, uint bookFormId)
        {
            // The same no-reference markers used by ReadBookEvent are rejected here.
            if (bookFormId == 0 || bookFormId == uint.MaxValue)
                return;

            ESMFormIDToSignature sigInfo = DataService.GetSignatureByFormID(bookFormId);
            // NOTE and ALCH forms that reach this method are ignored; only BOOK records are
            // tracked.
            if (sigInfo == null || sigInfo.Signature != WorldSpaceSignature.BOOK)
                return;

            if (DataService.IsCollectibleBook(bookFormId))
                return;

            // A false result from Add returns without queuing, so the sync is sent only when this
            // call added the book.
            if (!session.ActiveActor.ReadBooks.Add(bookFormId))
                return;

            // The whole read-book set is queued, not just the new entry.
            QueueService.Queue(session, session.ActiveActor.GetSyncBooksRead());
        }

        public BA2HashXRef GetAudioDuration(string fileName)
        {
            // Matching is a case-insensitive substring test on the file name, so a short name can
            // match a longer path; the whole record is returned.
            return DataService.QueryOne<BA2HashXRef>(item => item.Filename.Contains(fileName, StringComparison.OrdinalIgnoreCase));
        }

        public int GetBehaviorEventId(string behaviorGraphPath, string eventName)
        {
            // Returns -1 for a null or empty path or event name, when ESM is null, and when the
            // lookup yields null.
            if (string.IsNullOrEmpty(behaviorGraphPath) || string.IsNullOrEmpty(eventName))
                return -1;

            return ESM?.GetRawBehaviorEventId(behaviorGraphPath, eventName) ?? -1;
        }
    }
}
