/*
 * Sets up workshop objects and their shared WorkshopNetworkSnapshotComponent, and runs player camp
 * vending machines. SetupWorkshop registers a workshop once, reusing it on later calls. It then
 * sets the component's state: display, workshop, or a contest that SetWorkshopMode or a one-second
 * timer ends. ClaimWorkshop records the claimant that SetupWorkshop later checks. For vending,
 * VendingOwner finds the seller and QueueVendingInventory sends the seller's listings. Removing an
 * item updates the vendor's listings, the displayed object, the stash item's price data and the
 * client, then saves the owner.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.ObjectRefr;
using Server76.Logic.World.Classes;
using System.Text.Json;
using Server76.Logic.Common;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers
{
    public partial class WorkshopNetworkManager
    {
        /// <summary>
        /// Creates or reuses the workshop object and moves its snapshot component into the display,
        /// workshop or contest state chosen by the state argument, the session and the current
        /// claimant/contestant.
        /// </summary>
        public void SetupWorkshop(uint workshopID,
            uint resourceid,
            uint level,
            uint budget,
            uint health,
            Vector3 position,
            Vector3 angle,
            Server76.Common.Common.WorkshopState state = Server76.Common.Common.WorkshopState.default_Workshop,
            uint locationid = WorldStateService.Appalachia,
            uint workshopBase = 3921140,
            AccountSession session = null,
            bool requestStart = false)
        {
            // A zero workshop ID is ignored without any change.
            if (workshopID == 0)
                return;

            // A zero resource ID is looked up from the workshop's form ID.
            if (resourceid == 0)
                resourceid = world.DataService.GetResourceIDByFormID(workshopID);

            // These stay at zero unless the linked-reference lookup below finds a radius override
            // object, in which case the stored center falls back to position.
            float radius = 0f;
            Vector3 spawnRadiusPos = new Vector3();
            TesObject workshop;

            // First-time setup only: a workshop already in Workshops reuses the object from
            // ObjectManager and keeps its stored center and radius.
            if (!Workshops.ContainsKey(workshopID))
            {
                var getRefr = world.DataService.Get<REFR>(workshopID);
                if (getRefr != null)
                {
                    // When no linked reference has this key, FirstOrDefault yields a default pair
                    // whose value is 0, so the lookup below is skipped.
                    var getLinkedObject = getRefr.Linkedreferences
                        .Where(item => item.Key == 232459)
                        .FirstOrDefault().Value;
                    if (getLinkedObject != 0)
                    {
                        var findLinkedObject = world.DataService.Get<REFR>(getLinkedObject);
                        if (findLinkedObject != null)
                        {
                            // The linked object's position becomes the workshop center even when
                            // it carries no radius script.
                            spawnRadiusPos = findLinkedObject.Position.ToVector3();

                            var findScript =
                                findLinkedObject.Virtualmachineadapter?.Scripts
                                    .Where(item => string.Equals(
                                        item.Scriptname,
                                        "DefaultEventRadiusOverrideScript",
                                        StringComparison.OrdinalIgnoreCase))
                                    .ToList();

                            if (findScript?.Count > 0)
                            {
                                // Every matching script's SpawnRadius property is read in turn, so
                                // the last one found sets the radius.
                                foreach (var properties in findScript)
                                {
                                    foreach (var getProperty in properties.Properties)
                                    {
                                        if (getProperty.Propertyname == "SpawnRadius")
                                            radius = getProperty.Data.FloatData;
                                    }
                                }
                            }
                        }
                    }
                }

                // TryAdd leaves an existing entry untouched, so a concurrent first setup cannot
                // replace a stored workshop.
                Workshops.TryAdd(workshopID, new Workshop
                {
                    workshopObjectCenter = spawnRadiusPos != Vector3.Zero ? spawnRadiusPos : position,
                    workshopObjectRotation = angle,
                    objects = new List<WorkshopObject>(),
                    PublicWorkShop = true,
                    workshopRadius = radius
                });

                workshop = world.QuestManager.CreateSimpleObject(
                    workshopID,
                    resourceid,
                    workshopBase,
                    1f,
                    angle,
                    position,
                    locationid);
            }
            else
            {
                workshop = world.ObjectManager[workshopID];
            }

            // The component is enabled before it is read so that getWorkshop is not null for a
            // freshly created object.
            workshop.EnableComponent<WorkshopNetworkSnapshotComponent>();
            var getWorkshop = workshop.GetComponent<WorkshopNetworkSnapshotComponent>();
            if (getWorkshop != null)
            {
                // With a session the caller's budget and health are ignored: the budget comes from
                // the component and health is forced to the bit pattern of 1.0f.
                if (session != null)
                {
                    budget = getWorkshop.Budget;
                    health = BitConverter.SingleToUInt32Bits(1f);
                }

                var workshopState = Server76.Common.Common.WorkshopState.default_display;

                // A session whose actor already holds the claim always gets the display state,
                // whatever state was asked for.
                if (session != null && getWorkshop.Claimant == session.ActiveActor.EntityId)
                    state = Server76.Common.Common.WorkshopState.default_display;
                switch (state)
                {
                    case Server76.Common.Common.WorkshopState.default_display:
                        workshopState = Server76.Common.Common.WorkshopState.default_display;
                        // The two false arguments are isPrivate and dontFlagUpdate (as named in
                        // ClaimWorkshop), so the change is public and flagged for update.
                        workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                        {
                            item.Budget = budget;
                            item.Health = health;
                            item.Level = level;
                            item.WorkshopState = Server76.Common.Common.WorkshopState.default_display;
                            item.Contestant = 0;
                        }, false, false);

                        if (session != null)
                        {
                            // Tells the requesting client the workshop is inactive, with the
                            // budget just stored.
                            world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
                            {
                                item.WorkshopID = workshopID;
                                item.Budget = budget;
                                item.WorkshopState = (uint)Common.TakeoverStateEnum.default_Inactive;
                            }));
                        }

                        return;

                    case Server76.Common.Common.WorkshopState.default_Workshop:
                        workshopState = Server76.Common.Common.WorkshopState.default_Workshop;
                        workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                        {
                            item.Budget = budget;
                            item.Level = level;
                            // Health is only replaced when the argument is 0, which sets 1.0f; any
                            // nonzero argument keeps the component's current health instead of the
                            // argument.
                            item.Health = health == 0
                                ? BitConverter.SingleToUInt32Bits(1f)
                                : getWorkshop.Health;
                            item.WorkshopState = Server76.Common.Common.WorkshopState.default_Workshop;
                            item.Contestant = 0;
                        }, false, false);
                        return;

                    // Only the manipulation (contest) state continues past the switch; unknown
                    // states return without changes.
                    case Server76.Common.Common.WorkshopState.default_manipulation:
                        break;

                    default:
                        return;
                }

                workshopState = Server76.Common.Common.WorkshopState.default_manipulation;

                // True only when the component is already in manipulation and its recorded
                // contestant is this session's actor; a null session is never the contestant.
                bool isSessionContestant = session != null &&
                                           getWorkshop.WorkshopState == Server76.Common.Common.WorkshopState.default_manipulation &&
                                           getWorkshop.Contestant == session.ActiveActor.EntityId;

                // Only the actor already recorded as contestant, asking to start, with
                // StateTransition at 75 or more, starts the workshop: it enters build mode claimed
                // by that actor (SetWorkshopMode).
                if (isSessionContestant && requestStart && getWorkshop.StateTransition >= 75)
                {
                    SetWorkshopMode(workshopID, workshop, session, requestStart, budget, level, health);
                    return;
                }

                // A start request from someone who is not starting the workshop is told another
                // player is taking over, unless the workshop is still in the display state.
                if (session != null && requestStart && getWorkshop.WorkshopState != Server76.Common.Common.WorkshopState.default_display)
                {
                    world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkWorkshopModeReceiptMessage>(item =>
                    {
                        item.WorkshopID = workshopID;
                        item.Budget = budget;
                        item.WorkshopState = (uint)Common.TakeoverStateEnum.default_OtherTakingOver;
                    }));
                }

                // For anyone but the contestant, the contest is dropped after 1 second: the
                // workshop goes back to the display state without a contestant.
                if (!isSessionContestant)
                    world.TimerService.CreateTimer(1.0, _timer =>
                    {
                        workshop.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
                        {
                            item.Contestant = 0;
                            item.WorkshopState = Server76.Common.Common.WorkshopState.default_display;
                        });
                    }, true);
            }
        }

        /// <summary>
        /// Records the entity that owns the workshop; SetupWorkshop compares it with a session's
        /// actor to force the display state. A missing workshop object is ignored.
        /// </summary>
        public void ClaimWorkshop(uint workshopId, uint entityId)
        {
            var workshop = world.ObjectManager[workshopId];
            workshop?.UpdateComponent<WorkshopNetworkSnapshotComponent>(item =>
            {
                item.Claimant = entityId;
            }, isPrivate: false, dontFlagUpdate: false);
        }

        /// <summary>
        /// Resets two actor values on the session's active actor to 0 when the camp loads.
        /// </summary>
        public void LoadPlayerCamp(AccountSession session)
        {
            session.ActiveActor.SetActorValue(FreeCampPlacementAv, 0);
            session.ActiveActor.SetActorValue(912, 0);
        }

        /// <summary>
        /// Finds the player actor selling from a vending object, or null when the object or its
        /// owner cannot be resolved.
        /// </summary>
        private Actor VendingOwner(uint machineId)
        {
            var machine = world.ObjectManager[machineId];
            if (machine == null)
                return null;

            // Actor-type machines carry their owner in Ownership extra data; the first Ownership
            // entry decides, and an actor without one has no owner.
            if (machine.IsActor)
            {
                var extraData = machine.GetComponent<ExtraDataCoreSnapshotComponent>();
                if (extraData != null)
                {
                    foreach (var data in extraData.DataObjectList)
                    {
                        if (data.Key == ExtraData.Ownership)
                            return world.ActorManager.GetPeerActor(((ExtraDataOwnership)data.Value).RefOwnerID);
                    }
                }

                return null;
            }

            // Placed objects use the builder ID from their REFR core snapshot component as the
            // owner.
            var placement = machine.GetComponent<TESObjectREFRCoreSnapshotComponent>();
            if (placement != null)
                return world.ActorManager.GetPeerActor((uint)placement.BuiltByID);

            return null;
        }

        /// <summary>
        /// Sums item quantities per vending category across all of the owner's vendors that
        /// IsVendingMachine accepts, for use in the camp marker.
        /// </summary>
        private MapVendingCategories CountVendorItems(Actor owner)
        {
            var counts = new MapVendingCategories();

            foreach (var vendor in owner.vendors.Values)
            {
                if (!IsVendingMachine(vendor.baseType))
                    continue;

                foreach (var vendingItem in vendor.vendorItems.Values)
                    AddToVendingCategory(counts, vendingItem.baseType, vendingItem.Quantity);
            }

            return counts;
        }

        /// <summary>
        /// Adds quantity to the one category matching the form's record type and keywords; anything
        /// unrecognised, including forms without a signature, counts as misc.
        /// </summary>
        private void AddToVendingCategory(MapVendingCategories counts, uint formId, uint quantity)
        {
            var signature = world.DataService.GetSignatureByFormID(formId)?.Signature;
            if (!signature.HasValue)
            {
                counts.MiscCount += quantity;
                return;
            }

            switch (signature.Value)
            {
                case WorldSpaceSignature.ARMO:
                    counts.ArmorCount += quantity;
                    return;
                case WorldSpaceSignature.WEAP:
                    // Thrown weapons count as explosives. For example, 3 of a thrown weapon add 3
                    // to ExplosiveCount and nothing to WeaponCount.
                    if (world.WeaponInfo?.GetWeapon(formId)?.IsThrown() == true)
                        counts.ExplosiveCount += quantity;
                    else
                        counts.WeaponCount += quantity;
                    return;
                case WorldSpaceSignature.AMMO:
                    counts.AmmoCount += quantity;
                    return;
                case WorldSpaceSignature.ALCH:
                {
                    var keywords = world.DataService.Get<ALCH>(formId)?.Keywordslist?.Keywords;
                    // Keywords are tested in order, so an item tagged both stimpak and food counts
                    // only as a stimpak; an ALCH with none of the three is counted as meds.
                    if (HasVendingKeyword(keywords, "ObjectTypeStimpak"))
                        counts.StimpakCount += quantity;
                    else if (HasVendingKeyword(keywords, "ObjectTypeFood"))
                        counts.FoodCount += quantity;
                    else if (HasVendingKeyword(keywords, "ObjectTypeDrink"))
                        counts.DrinkCount += quantity;
                    else
                        counts.MedsCount += quantity;
                    return;
                }
                case WorldSpaceSignature.BOOK:
                    // The set of items that teach a recipe is built from all COBJ records on first
                    // use and then reused for every later call through the field.
                    recipeTeachingItems ??= world.DataService
                        .GetAll<COBJ>()
                        .Where(cobj => cobj.Learnrecipefrom != 0)
                        .Select(cobj => cobj.Learnrecipefrom)
                        .ToHashSet();

                    // A book counts as a plan if any recipe is learned from it or it carries the
                    // recipe keyword; otherwise it is misc.
                    if (recipeTeachingItems.Contains(formId) || HasVendingKeyword(world.DataService.Get<BOOK>(formId)?.Keywordslist?.Keywords, "ObjectTypeRecipe"))
                        counts.PlanCount += quantity;
                    else
                        counts.MiscCount += quantity;
                    return;
                case WorldSpaceSignature.MISC:
                {
                    var misc = world.DataService.Get<MISC>(formId);
                    // The loose-mod keyword wins over components. For example, 5 of a MISC with
                    // components and no such keyword add 5 to JunkCount.
                    if (HasVendingKeyword(misc?.Keywordslist?.Keywords, "ObjectTypeLooseMod"))
                        counts.ModsCount += quantity;
                    else if (misc?.Components?.Count > 0)
                        counts.JunkCount += quantity;
                    else
                        counts.MiscCount += quantity;
                    return;
                }
                default:
                    counts.MiscCount += quantity;
                    return;
            }
        }

        /// <summary>
        /// Returns false for a null keyword list. Each editor ID is resolved to a KYWD form ID
        /// through the ESM, and the result is kept in vendingKeywords so later calls reuse it.
        /// </summary>
        private bool HasVendingKeyword(System.Collections.Generic.List<uint> keywords, string editorId)
        {
            return keywords != null &&
                   keywords.Contains(vendingKeywords.GetOrAdd(editorId,
                       id => world.ESM.GetRawFormIdByEditorId(id, "KYWD")));
        }

        /// <summary>
        /// Rebuilds the owner's camp marker with fresh category counts and broadcasts it. Nothing
        /// happens without an owner, a camp marker entry or a stored marker message.
        /// </summary>
        private void UpdateVendorMarker(Actor owner)
        {
            if (owner == null || !world.ObjectManager.TryGetCampMarker(owner.EntityId, out var campMarker) || campMarker.CampMarker == null)
                return;

            var current = campMarker.CampMarker;
            // A new message copies every field of the current marker, with only the category
            // counts recalculated.
            var update = MessageTransformer.New<CampMarkerChangeMsg>(item =>
            {
                item.MarkerRefID = current.MarkerRefID;
                item.MarkerOwnerRefID = current.MarkerOwnerRefID;
                item.MarkerPosition = current.MarkerPosition;
                item.IsTeammateCamp = current.IsTeammateCamp;
                item.IsVending = current.IsVending;
                item.MarkerType = current.MarkerType;
                item.ShouldRemoveMarker = current.ShouldRemoveMarker;
                item.ItemCategoryCounts = CountVendorItems(owner);
            });
            // The stored marker is replaced so later reads of the camp marker see the new counts.
            campMarker.CampMarker = update;
            world.QueueAll(update);
        }

        /// <summary>
        /// Gives the item exactly one vending price entry and marks it as shown in a display case.
        /// </summary>
        private static void SetVendingPrice(InventoryItemNetworkData item, uint machineId, Server76.Common.Common.MachineType type, uint price)
        {
            // Old price entries are removed before adding, so repeated calls never stack prices; a
            // null list becomes a new list.
            item.ExtraDataList = (item.ExtraDataList?.Where(extra => extra.ExtraDataType != ExtraData.PlayerVendingPrice).ToList()
                ?? new System.Collections.Generic.List<ExtraDataBase>());

            item.ExtraDataList.Add(new ExtraDataPlayerVendingPrice
            {
                ExtraDataType = ExtraData.PlayerVendingPrice,
                MachineID = machineId,
                MachineType = type,
                Price = price,
                IsStackable = true
            });
            item.IsInDisplayCase = true;
        }

        /// <summary>
        /// Removes any vending price and the display case flag; a null extra data list stays null.
        /// </summary>
        private static void ClearVendingPrice(InventoryItemNetworkData item)
        {
            item.ExtraDataList = item.ExtraDataList?.Where(extra => extra.ExtraDataType != ExtraData.PlayerVendingPrice).ToList();
            item.IsInDisplayCase = false;
        }

        /// <summary>
        /// Sends the viewer the listings of one vending machine as a large data transfer. A null
        /// owner or an unknown machine sends an empty list with stash ID 0.
        /// </summary>
        private void QueueVendingInventory(AccountSession viewer, uint machineId, Actor owner)
        {
            var entries = new List<LargeDataVendingInventory.VendingMachineEntry>();
            if (owner != null && owner.vendors.TryGetValue(machineId, out var machine))
            {
                foreach (var item in machine.vendorItems)
                {
                    // The dictionary key is the item handle; Value is used as the listing price.
                    entries.Add(new LargeDataVendingInventory.VendingMachineEntry
                    {
                        Count = item.Value.Quantity,
                        DisplaySlot = item.Value.Slot,
                        ItemHandle = item.Key,
                        Price = item.Value.Value
                    });
                }
            }

            var stashId = owner?.StashID ?? 0;
            // Listed stash items are synced only to viewers other than the owner.
            if (owner != null && viewer.ActiveActor != owner)
                world.Inventories.SyncVendorItemsTo(viewer, stashId, entries.Select(entry => entry.ItemHandle));

            world.QueueService.Queue(viewer, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.LargeDataVendingInventory;
                item.DataStream = new LargeDataVendingInventory
                {
                    StashID = stashId,
                    VendingMachineID = machineId,
                    VendingMachineEntries = entries,
                    VendingMachineEntriesCount = (uint)entries.Count
                };
            }));
        }

        /// <summary>
        /// Answers a request to start vending with the seller's name and the machine ID.
        /// </summary>
        public void CampVendingPlayerVendingBegin(AccountSession session, SecureTradingCampVendingRequestPlayerVendingBegin msg)
        {
            Logging.Write(LogLevel.Progress, $"Player {session.ActiveActor.EntityId.ToHex()} requests to begin vending on object {msg.VendingMachineID}");
            var owner = VendingOwner(msg.VendingMachineID);
            // The returned inventory is discarded; the call is made for its effect on the
            // inventory service, using the requester's actor when no owner is found.
            _ = world.Inventories.GetInventory(msg.VendingMachineID, owner ?? session.ActiveActor);
            var sellerName = owner?.Session?.AccountInfo?.DisplayName;
            // The display name is preferred, then the username, then an empty string when there is
            // no owner or account.
            if (string.IsNullOrEmpty(sellerName))
                sellerName = owner?.Session?.AccountInfo?.Username ?? "";

            world.QueueService.Queue(session, MessageTransformer.New<SecureTradingCampVendingPlayerVendingBegin>(item =>
            {
                item.SellerName = sellerName;
                item.VendingMachineId = msg.VendingMachineID;
            }));
        }

        /// <summary>
        /// Sends the requested machine's inventory to the requester, resolving the owner from the
        /// machine.
        /// </summary>
        public void GetSecureTradingCampVendingRequestCampVendingMachineInventory(AccountSession session, SecureTradingCampVendingRequestCampVendingMachineInventory msg)
        {
            Logging.Write(LogLevel.Progress, $"Player {session.ActiveActor.EntityId.ToHex()} requests inventory for vending object {msg.VendingMachineID}");
            QueueVendingInventory(session, msg.VendingMachineID, VendingOwner(msg.VendingMachineID));
        }

        /// <summary>
        /// Ending a vending session only logs the request.
        /// </summary>
        public void CampVendingRequestPlayerVendingEnd(AccountSession session, SecureTradingCampVendingRequestPlayerVendingEnd msg)
        {
            Logging.Write(LogLevel.Progress, $"Player {session.ActiveActor.EntityId.ToHex()} requests to end vending  on object {msg.VendingMachineID}");
        }

        /// <summary>
        /// Lets the owner take one listed item off a vending or display machine and brings the
        /// stash, the client and saved data up to date.
        /// </summary>
        public void PlayerDecoratingRequestRemoveDecorateItems(AccountSession session, PlayerDecoratingRequestRemoveDecorateItem msg)
        {
            Logging.Write(LogLevel.Progress, $"Player {session.ActiveActor.EntityId.ToHex()} requests to remove display or vending item on {msg.VendorId}. Message {msg}");
            var owner = VendingOwner(msg.VendorId);
            // Only the machine's own owner can remove items. The listing is matched by either its
            // server handle or its display handle, and the first match wins.
            var listing = owner != null && owner == session.ActiveActor && owner.vendors.TryGetValue(msg.VendorId, out var machine)
                ? machine.vendorItems.Values.FirstOrDefault(entry => entry.ServerHandle == msg.ItemServerId || entry.DisplayHandle == msg.ItemServerId)
                : null;
            if (listing == null)
            {
                Logging.Write(LogLevel.Progress, $"Display: {session.ActiveActor.EntityId.ToHex()} has no item {msg.ItemServerId.ToString("X")} on {msg.VendorId.ToHex()}");
                return;
            }

            // The listing is removed before the inventory is resent below, so the refreshed list
            // no longer contains it.
            owner.vendors[msg.VendorId].vendorItems.TryRemove(listing.ServerHandle, out _);
            HideFromMachine(msg.VendorId, listing.DisplayHandle);
            RemoveDisplayedItem(listing);

            var stash = world.Inventories.GetInventory(owner.StashID, true);
            var stashItem = stash.GetItem(listing.ServerHandle);
            // The price is cleared only when the stash item with this handle is found and its
            // serialize ID matches the listing.
            if (stashItem != null && stashItem.SerializeID == listing.ServerHandle)
            {
                ClearVendingPrice(stashItem);
                stash.ItemUpdate(stashItem, LargeDataInventoryUpdate.OperationTypes.Change);
            }

            world.QueueService.Queue(session, MessageTransformer.New<SecureTradingCampVendingPlayerVendingRemoveOffer>(offer =>
            {
                offer.VendorId = msg.VendorId;
                offer.ItemServerId = listing.ServerHandle;
                offer.ItemQuantity = listing.Quantity;
            }));
            // The refreshed listing goes to the owner, and a save is requested so the removal
            // persists.
            QueueVendingInventory(session, msg.VendorId, owner);
            world.RequestPlayerSave(owner, "display item removed");
        }
    }
}
