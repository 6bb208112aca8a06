/*
 * Handles a player's request to place a workshop item: it picks the branch that builds it, creates
 * the object or actor, sends the client a receipt and updates workshop and camp bookkeeping.
 * PlaceItem first resolves the worldspace. For a Babylon workshop it creates that workshop on
 * demand through EnsureBabylonWorkshop and charges a kit through TrySpendBabylonKit, whose recipe
 * table is built once from COBJ records and cached. Defense items in a z_GNW world become a turret
 * or decoy, BNVCTRL records spawn an actor, and anything else spawns a scripted object. Both spawn
 * paths record the piece in its Workshops entry and call TakeFromStored, and vendor keywords or
 * camp-quest forms trigger extra registration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Maps each crafted product form to the kit it costs, as (kit MISC form, count). The table
        /// is built on the first call and kept in babylonKitRecipes, so later data changes are not
        /// seen. An empty result is still a non-null dictionary and is cached too, so the records
        /// are not rescanned.
        /// </summary>
        private Dictionary<UInt32, (uint ComponentForm, uint Count)> BabylonKitRecipes()
        {
            if (babylonKitRecipes != null) return babylonKitRecipes;

            var dict = new Dictionary<UInt32, (uint, uint)>();
            foreach (COBJ cobj in world.DataService.GetAll<COBJ>())
            {
                // Recipes with no component list, or with a created form of 0, cannot map a
                // product and are skipped.
                if (cobj?.Components == null || cobj.Createdobject == 0) continue;
                foreach (COBJ.ComponentStruct comp in cobj.Components)
                {
                    var misc = world.DataService.Get<MISC>(comp.Component);
                    // A component counts as a kit only if it resolves to a MISC record whose
                    // editor id starts with the prefix, compared without regard to case. The `!=
                    // true` check treats a missing record or a null editor id as "not a kit".
                    if (misc?.EditorId?.StartsWith("Babylon_c_", StringComparison.OrdinalIgnoreCase) != true)
                        continue;
                    // Indexing by product means that if a recipe lists two kit components, the
                    // later one wins, and if two recipes create the same product, the last one
                    // enumerated wins. Math.Max raises a listed count of 0 to 1, so a recipe with
                    // kit K x0 still stores (K, 1).
                    dict[cobj.Createdobject] = (comp.Component, Math.Max(1u, comp.Count));
                }
            }
            // Assigning the field and returning it in one step caches the table for every later
            // call.
            return babylonKitRecipes = dict;
        }

        // A Nuclear Winter player builds with a survey kit: a place attempt consumes one matching kit,
        // a refused attempt consumes nothing.
        private bool TrySpendBabylonKit(AccountSession session, uint productForm)
        {
            Actor actor = session.ActiveActor;
            // Spending needs both a recipe for the product and at least kit.Count kits in the
            // actor's inventory; a null inventory counts as zero kits. Example: with kit (K, 2)
            // and three K held, two are removed and one stays.
            if (BabylonKitRecipes().TryGetValue(productForm, out var kit)
                && (actor.Inventory?.GetItemCount(kit.ComponentForm) ?? 0) >= kit.Count)
            {
                // Removal happens only after the count check has passed, so a refused attempt
                // leaves the inventory untouched.
                world.Inventories.RemoveSome(actor.EntityId, kit.ComponentForm, kit.Count, true);
                Logging.Write(LogLevel.Debug, "Nuclear Winter build: {0} spent kit {1} x{2} for {3}",
                    TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(kit.ComponentForm), kit.Count,
                    TypeHelpers.ToHex(productForm));
                return true;
            }

            Logging.Write(LogLevel.Debug, "Nuclear Winter build refused: {0} has no kit for {1}",
                TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(productForm));
            // On refusal the client gets a failed receipt carrying the product form, ErrorCode 1
            // and a build count of 0. PlaceItem then returns null without sending a receipt of its
            // own.
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
            {
                item.BuildCount = 0;
                item.ItemFormID = productForm;
                item.RequestType = 100;
                item.Status = false;
                item.Operation = 0;
                item.ErrorCode = 1;
                item.ComponentCount = 0;
                item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
            }));
            return false;
        }

        // The Nuclear Winter zone's workshop: created once, unowned and open to every player.
        public Workshop EnsureBabylonWorkshop(uint workshopId)
        {
            // Non-Babylon ids get null, so callers can pass any workshop id.
            if (!IsBabylonWorkshop(workshopId)) return null;
            // Repeated calls return the same entry, which makes the setup below run at most once
            // per id.
            if (Workshops.TryGetValue(workshopId, out var existing)) return existing;

            var refr = world.DataService.Get<REFR>(workshopId);
            // Without a REFR record for the id, the centre falls back to the origin.
            Vector3 center = refr?.Position.ToVector3() ?? Vector3.Zero;

            var workshop = new Workshop()
            {
                workshopObjectCenter = center,
                objects = new List<WorkshopObject>(),
                PublicWorkShop = false,
            };

            // If an entry appeared between the lookup and the add, that entry is returned and the
            // world-object setup below is skipped.
            if (!Workshops.TryAdd(workshopId, workshop))
                return Workshops[workshopId];

            // An existing live object with this id is reused; otherwise a simple object of
            // BabylonWorkshopBase is created at the centre in the Appalachia worldspace.
            TesObject workshopObject = world.ObjectManager.TryGet(workshopId)
                ?? world.QuestManager.CreateSimpleObject(
                       workshopId,
                       world.DataService.GetResourceIDByFormID(workshopId),
                       BabylonWorkshopBase,
                       1f,
                       Vector3.Zero,
                       center,
                       WorldStateService.Appalachia);
            if (workshopObject != null)
            {
                workshopObject.IsNuclearWinter = true;
                workshopObject.EnableComponent<WorkshopNetworkSnapshotComponent>();
                // The snapshot starts open and unclaimed, with no owner, claimant or contestant.
                // The float fields are stored as raw IEEE bits, so 50f is written as 0x42480000.
                workshopObject.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                {
                    item.WorkshopState = WorkshopState.OPEN;
                    item.WorkshopFlagStatus = WorkshopState.UNCLAIMED;
                    item.StateTransition = 0x00;
                    item.StateTimeout = 0;
                    item.Budget = BitConverter.SingleToUInt32Bits(50f);
                    item.Level = BitConverter.SingleToUInt32Bits(272f);
                    item.Health = BitConverter.SingleToUInt32Bits(0.2f);
                    item.Owner = 0;
                    item.Claimant = 0;
                    item.Contestant = 0;
                    item.QPContextId = 0;
                    item.QPContextDefenderIdx = 0xFFFFFFFF;
                    item.QPContextAttackerIdx = 0xFFFFFFFF;
                    item.WallActive = false;
                    item.CampCenterOverride = Vector3.Zero;
                });
            }

            Logging.Write(LogLevel.Debug,
                "Nuclear Winter workshop {0} ready (unowned, open to every player)",
                TypeHelpers.ToHex(workshopId));
            return workshop;
        }

        public TesObject PlaceItem(AccountSession session, WorkshopNetworkPlaceItemMessage msg, bool sendReceipt = true)
        {
            TesObject placedObject = null;
            // An entity id is taken from the pool up front. The actor branch hands it back,
            // because the spawned actor does not use it.
            var itemid = world.PoolService.GetFreeID(PoolTypes.ENTITY);

            uint worldSpaceFormID = msg.LocationData.WorldSpaceFormID;

            Logging.Write(LogLevel.Debug, "Placing item {0}", msg.ToString());

            // A worldspace of 0 in the message falls back to the actor's current location.
            if (worldSpaceFormID == 0)
            {
                worldSpaceFormID = session.ActiveActor.LocationId;
            }

            // Placement counts as Babylon when either the message's workshop or the actor's
            // current workshop is a Babylon workshop; the message id is preferred when both are
            // candidates.
            bool babylon = IsBabylonWorkshop(msg.WorkshopID) || IsBabylonWorkshop(session.ActiveActor.inWorkShopID);
            if (babylon)
            {
                EnsureBabylonWorkshop(IsBabylonWorkshop(msg.WorkshopID)
                    ? msg.WorkshopID : session.ActiveActor.inWorkShopID);
                // A refused kit aborts the placement with null; the refusal receipt has already
                // been queued.
                if (!TrySpendBabylonKit(session, msg.PlacedItemFormID))
                    return null;
            }

            // Babylon defense main branch
            if (world.WorldType == WorldTypes.z_GNW && world.IsBabylonDefenseItem(msg.PlacedItemFormID))
            {
                // The turret kit product and one other form build a turret, and the decoy kit
                // product builds a decoy dummy. Any other defense item falls through and builds
                // nothing, and every case returns null without a receipt from this method.
                switch (msg.PlacedItemFormID)
                {
                    case AIBabylon.TurretKitProduct:
                    case 0x003CE6C6:
                        world.CreateTurret(msg.LocationData.Position, msg.LocationData.ZRotation, session, msg.PlacedItemFormID);
                        break;
                    case AIBabylon.DecoyKitProduct:
                        world.CreateDecoyDummy(msg.LocationData.Position, msg.LocationData.ZRotation, session);
                        break;
                }

                return null;
            }

            // GNW Description - Resets any placement builds inside the Main Settlement (CWTowne) to the
            // worldspace instead of the exterior
            if (msg.WorkshopID == 0x0044D2E1)
            {
                worldSpaceFormID = 0x0044D04C;
            }

            var placedItemSignature = world.DataService.GetSignatureByFormID(msg.PlacedItemFormID)?.Signature 
                ?? WorldSpaceSignature.REFR; // Default to REFR if signature is unknown

            // GNW Description - Placed Item spawns an actor instead of an object
            if (placedItemSignature == WorldSpaceSignature.BNVCTRL)
            {
                // Returns the unused pre-allocated id to the pool before the actor is spawned.
                world.PoolService.MarkAvailable(PoolTypes.ENTITY, itemid);

                // A message workshop id of 0 falls back to the workshop the actor is standing in,
                // which becomes the spawned actor's owner.
                uint campOwner = msg.WorkshopID != 0 ? msg.WorkshopID : session.ActiveActor.inWorkShopID;
                Actor turret = SpawnActorPiece(msg.PlacedItemFormID, msg.LocationData.Position, new Vector3(0, 0, msg.LocationData.ZRotation), worldSpaceFormID, session.ActiveActor, campOwner);

                // The receipt reflects the outcome: build count 1 and ErrorCode 0 on success, or 0
                // and 1 when no actor was spawned.
                if (sendReceipt)
                {
                    world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                    {
                        item.BuildCount = (uint)(turret != null ? 1 : 0);
                        item.ItemFormID = 0;
                        item.RequestType = 100;
                        item.Status = turret != null;
                        item.Operation = 0;
                        item.ErrorCode = (sbyte)(turret == null ? 1 : 0);
                        item.ComponentCount = 0;
                        item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
                    }));
                }

                if (turret == null)
                    return null;

                if (babylon)
                    turret.IsNuclearWinter = true;

                // The workshop list is keyed by msg.WorkshopID alone, not by campOwner.
                if (Workshops.TryGetValue(msg.WorkshopID, out Workshop workshop))
                {
                    workshop.objects.Add(new WorkshopObject() { objectID = turret.EntityId, objectData = turret });
                }

                // A sentry built out of the stash lowers the stored count like any other placed item.
                TakeFromStored(session, msg.WorkshopID, msg.PlacedItemFormID);

                world.ChallengeManager?.OnWorkshopObjectPlaced(session.ActiveActor, msg.PlacedItemFormID);

                return turret;
            }

            // Spawns the object under the pre-allocated id, using the message's form, rotation and
            // position, the resolved worldspace and signature, the placing actor's entity id and
            // the session.
            placedObject = world.ObjectManager.CreateAndSpawnObject(
                itemid, 
                msg.PlacedItemFormID, 
                msg.PlacedItemFormID,
                1f, 
                new Vector3(0, 0, msg.LocationData.ZRotation),
                msg.LocationData.Position, 
                worldSpaceFormID, 
                1, 
                0, 
                0, 
                false, 
                false,
                session.ActiveActor.EntityId, 
                false,
                0,
                0,
                false,
                0,
                0,
                false, false,
                500f, 
                false,
                false,
                LockLevel.Unlocked,
                false,
                false,
                false,
                default(UInt128),
                placedItemSignature, 
                null,
                null,
                default(FormIndexLists.Quests), 
                true,
                false,
                0f,
                false,
                0f,
                false,
                0,
                false,
                false,
                false,
                false,
                false,
                1f,
                false,
                0,
                false,
                null,
                uint.MaxValue,
                session,
                true);
            placedObject.CanActivate = true;

            placedObject.EnableComponent<ExtraDataCoreSnapshotComponent>();

            // Enable Papyrus scripts
            placedObject.EnableComponent<ScriptObjectSnapshotComponent>();

            // Unlike the actor branch, this receipt always reports success, and it is queued
            // before the workshop bookkeeping below.
            if (sendReceipt)
            {
                world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkReceiptMessage>(item =>
                {
                    item.BuildCount = 1;
                    item.ItemFormID = 0;
                    item.RequestType = 100;
                    item.Status = true;
                    item.Operation = 0;
                    item.ErrorCode = 0;
                    item.ComponentCount = 0;
                    item.Components = new List<WorkshopNetworkReceiptMessage.WorkshopComponent>();
                }));
            }

            if (babylon)
                placedObject.IsNuclearWinter = true;

            // Only a workshop already present in Workshops records the object; otherwise the
            // object exists in the world but is not listed.
            if (Workshops.TryGetValue(msg.WorkshopID, out Workshop found_workshop))
            {
                found_workshop.objects.Add(new WorkshopObject() { objectID = placedObject.EntityId, objectData = placedObject });
            }

            // Decrements the stash only when the target workshop is the actor's own camp.
            TakeFromStored(session, msg.WorkshopID, msg.PlacedItemFormID);

            // Power is recalculated after the object has been added to the workshop list.
            RecalculatePower(msg.WorkshopID);

            // The script virtual machine is initialised first; then OnWorkshopObjectPlaced is
            // dispatched with the placing actor as its argument.
            placedObject.InitVirtualMachine();
            placedObject.DispatchScriptEvent("OnWorkshopObjectPlaced", session.ActiveActor);

            world.StoryTellers?.NotifyWorkshopObjectPlaced(session.ActiveActor, placedObject);
            world.ChallengeManager?.OnWorkshopObjectPlaced(session.ActiveActor, msg.PlacedItemFormID);

            if (Ally.CampObjectToCampQuest.ContainsKey(msg.PlacedItemFormID))
            {
                // The form id and session are copied into locals captured by the timer callback,
                // which fires 5 s later and ignores its own argument.
                var placedItemFormId = msg.PlacedItemFormID;
                var placeSession = session;
                world.TimerService.CreateTimer(5, (itemId) => HandleCampObjectQuests(placedItemFormId, placeSession));
            }

            // Only REFR-typed objects are checked for vendor keywords.
            if (placedObject != null && placedObject.FormType == WorldSpaceSignature.REFR)
            {
                var acti = world.DataService.Get<ACTI>(placedObject.ReferenceFormID);
                if (acti != null && acti.Keywordslist.Keywords != null) {
                    if (acti.Keywordslist.Keywords.Contains(PlayerVendingMachineKeyword) || 
                        acti.Keywordslist.Keywords.Contains(PlayerDisplayCaseKeyword) )
                    {
                        // Either keyword registers a vendor, indexed by how many the actor had
                        // before: the first gets 0, the second 1. TryAdd keeps any existing entry
                        // for the same entity.
                        session.ActiveActor.vendors.TryAdd(placedObject.EntityId, new Vendor()
                        {
                            baseType = placedObject.ReferenceFormID,
                            index = (uint)session.ActiveActor.vendors.Count(),
                            vendorItems = new ConcurrentDictionary<uint, VendingItems>(),
                        });
                    }
                }
            }

            return placedObject;
        }

        // A placed camp item comes out of the camp stash when the layout has one of that form left.
        private void TakeFromStored(AccountSession session, uint workshopId, uint formId)
        {
            Actor actor = session.ActiveActor;
            // Nothing is taken unless the workshop is the actor's camp, the stash map exists and
            // it holds a non-zero count of this form.
            if (workshopId != actor.CampId
                || actor.StoredCampObjects == null
                || !actor.StoredCampObjects.TryGetValue(formId, out uint count)
                || count == 0)
                return;

            // A count of 1 removes the key entirely; a count of 3 becomes 2.
            if (count <= 1)
                actor.StoredCampObjects.Remove(formId);
            else
                actor.StoredCampObjects[formId] = count - 1;

            // Tells the client one item of this form left storage (Stored = false) for this
            // workshop.
            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkStoredItemTransactionMessage>(item =>
            {
                item.StoredItemID = formId;
                item.WorkshopID = workshopId;
                item.Stored = false;
            }));

            Logging.Write(LogLevel.Debug, "Camp: {0} placed stored {1}, {2} left in storage",
                TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(formId), count - 1);
        }

        /// <summary>
        /// Starts the camp quest tied to a placed camp object (Ally.CampObjectToCampQuest) for the
        /// player who placed it, the way a lite ally's sponsoring quest starts. It runs 5 s after
        /// the placement; a session without an active actor by then starts nothing.
        /// </summary>
        private void HandleCampObjectQuests(uint placedItemFormId, AccountSession session)
        {
            // The mapping is looked up again because this runs on a timer; a session that lost its
            // actor meanwhile starts nothing.
            if (session?.ActiveActor == null ||
                !Ally.CampObjectToCampQuest.TryGetValue(placedItemFormId, out uint campQuestId))
                return;
            // The result is only logged; a quest that fails to start is not retried.
            bool started = world.StoryManager.StartQuestPlayer(campQuestId, session,
                new StoryManagerEventData { actor = session.ActiveActor });
            Logging.Write(LogLevel.Info, "Camp object {0} placed by {1}: camp quest {2} {3}",
                TypeHelpers.ToHex(placedItemFormId), TypeHelpers.ToHex(session.ActiveActor.EntityId),
                TypeHelpers.ToHex(campQuestId), started ? "started" : "not started");
        }
    }
}
