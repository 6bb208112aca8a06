/*
 * Places or moves a player's camp workbench and, when saved camp pieces exist, respawns them under
 * new entity ids, carrying vendors, vending listings and cables over to the new ids. SpawnCamp
 * makes sure the actor has a camp id and picks a position. It then either moves the existing
 * workbench with its two markers, or spawns all three fresh and registers a Workshop under the
 * camp id. Next it marks the workbench owned and broadcasts the map marker. The piece-rebuild loop
 * fills the respawnedAs map, which RemapVendors, ReconcileVendorListings and the cable rebuild all
 * read. Shared state is the Workshops dictionary keyed by camp id and the actor's vendors,
 * CAMPObjects and CAMPWires.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
	//Spawns and changes where camp is
	public void SpawnCamp(AccountSession session, float heading, uint distance, Vector3 position = default(Vector3))
	{
		TesObject campWorkBench;
		Actor actor = session.ActiveActor;
		Logging.Write(LogLevel.Debug, "Spawning camp for {0} at {1}", session.AccountInfo.Username, position);
		PlayerCoreSnapshotComponent snapshotComponent = actor.GetComponent<PlayerCoreSnapshotComponent>();
		// Without a player core component the camp id lives only on actor.CampId, where 0 and
		// uint.MaxValue both count as unassigned and get a fresh pool id.
		if (snapshotComponent == null)
		{
			if (actor.CampId == 0 || actor.CampId == uint.MaxValue)
			{
				actor.CampId = world.PoolService.GetFreeID(PoolTypes.ENTITY);
			}
		}
		else if (snapshotComponent.CampWorkbenchId == uint.MaxValue)
		{
			// With the component, uint.MaxValue in CampWorkbenchId means no camp; the new id goes
			// into both the component and actor.CampId so the two agree.
			actor.UpdateComponent(delegate(PlayerCoreSnapshotComponent item)
			{
				item.CampWorkbenchId = world.PoolService.GetFreeID(PoolTypes.ENTITY);
				actor.CampId = item.CampWorkbenchId;
			});
		}
		float x = 0f;
		float y = 0f;
		float z = 0f;
		// Vector3.Zero is also the parameter default, so a requested position exactly at the
		// origin is handled as if none was supplied.
		if (position == Vector3.Zero)
		{
			// Server-chosen placement (see CampPlacementPosition).
			var place = CampPlacementPosition(actor, distance);
			x = place.X;
			y = place.Y;
			z = place.Z;
		}
		else
		{
			// Client-supplied placement.
			x = position.X;
			y = position.Y;
			z = position.Z;
		}
		Vector3 campPosition = new Vector3(x, y, z);
		// Only the heading is applied, as Z rotation; X and Y rotation are zero.
		Vector3 campRotation = new Vector3(0f, 0f, heading);
		// An object already registered under the camp id means a move. The code then expects a
		// Workshop under that same id.
		if (world.ObjectManager.Contains(actor.CampId))
		{
			campWorkBench = world.ObjectManager[actor.CampId];
			Workshop workshop = Workshops[actor.CampId];
			campWorkBench.SetPosition(campPosition, campRotation, WorldStateService.Appalachia);
			//Move map marker and heading marker
			MoveCampMarker(workshop.headingMarkerId, campPosition, campRotation);
			MoveCampMarker(workshop.mapmarkerID, campPosition, campRotation);
			// Each of the three fixed camp elements (workbench, heading marker, map marker) gets
			// its own RefrMovedMessage queued to all clients.
			foreach (uint campFixedElementEntityID in new[] { actor.CampId, workshop.headingMarkerId, workshop.mapmarkerID })
			{
				uint movedId = campFixedElementEntityID;
				world.QueueAll(MessageTransformer.New<RefrMovedMessage>((RefrMovedMessage item) =>
				{
					item.Entity1 = movedId;
					item.Angle = campRotation;
					item.Position = campPosition;
				}));
			}
			// Position and rotation are read back from the workbench after SetPosition and stored
			// in both the workshop and the actor.
			actor.CampPosition = (workshop.workshopObjectCenter = campWorkBench.Position);
			actor.CampRotation = (workshop.workshopObjectRotation = campWorkBench.Rotation);
			MoveCampObjectsToStored(session);
		}
		else
		{
			// First placement: spawn the workbench, its map marker and its heading marker.
			uint markerID = world.PoolService.GetFreeID(PoolTypes.ENTITY);
			uint crateID = world.PoolService.GetFreeID(PoolTypes.ENTITY);
			campWorkBench = world.ObjectManager.CreateAndSpawnObject(actor.CampId, CampWorkbenchFormId, CampWorkbenchFormId, 1f, campRotation, campPosition, WorldStateService.Appalachia, 1, 0u, 0u, ismarker: false, reservedForEdit: false, session.ActiveActor.EntityId, hasExtraData: true, 229u, markerID, hasExtraOwnership: true, actor.EntityId, 0u, extraHasCrime: false, destructible: true, 500f);
			campWorkBench.IsQuestItem = true;
			world.ObjectManager.CreateAndSpawnObject(markerID, 16u, 16u, 1f, campWorkBench.Rotation, campWorkBench.Position, WorldStateService.Appalachia, 1, 0u, 0u, ismarker: false, reservedForEdit: false, 0u, hasExtraData: true, 0u, crateID, hasExtraOwnership: false, 0u, 0u, extraHasCrime: false, destructible: false, 500f).IsQuestItem = true;
			world.ObjectManager.CreateAndSpawnObject(crateID, 52u, 52u, 1f, campWorkBench.Rotation, campWorkBench.Position, WorldStateService.Appalachia, 1, 0u, 0u, ismarker: false, reservedForEdit: false, 0u, hasExtraData: true, 0u, crateID, hasExtraOwnership: false, 0u, 0u, extraHasCrime: false, destructible: false, 500f).IsQuestItem = true;
			actor.CampPosition = campWorkBench.Position;
			actor.CampRotation = campWorkBench.Rotation;
			// TryAdd keyed by camp id leaves any existing entry under that id unchanged.
			Workshops.TryAdd(actor.CampId, new Workshop
			{
				ownerEntityID = actor.EntityId,
				ownerAccountId = session.AccountInfo.Id,
				ownerCharacterId = session.PlayerSession.Id,
				workshopObjectCenter = campWorkBench.Position,
				workshopObjectRotation = campWorkBench.Rotation,
				objects = new List<WorkshopObject>(),
				PlayerCAMP = true,
				mapmarkerID = markerID,
				headingMarkerId = crateID
			});
		}
		// Bulldozing is centred on the workbench's final position with radius CampBuildRadius.
		world.CellManager.SetCampBulldoze(actor.EntityId, campWorkBench.Position, CampBuildRadius);
		Logging.Write(LogLevel.Debug, "Player {0} requests CAMP at {1}/{2}/{3}. Heading {4}, Distance from player {5}. Player position {6}/{7}/{8}., rotation {9}", TypeHelpers.ToHex(actor.Session.ActiveActor.EntityId), campWorkBench.Position.X, campWorkBench.Position.Y, campWorkBench.Position.Z, heading, distance, actor.Position.X, actor.Position.Y, actor.Position.Z, actor.Rotation.Z);
		campWorkBench.EnableComponent<WorkshopNetworkSnapshotComponent>();
		// The workbench is set to OWNED by the active actor, with no claimant or contestant and
		// both QP context indexes set to uint.MaxValue.
		campWorkBench.UpdateComponent(delegate(WorkshopNetworkSnapshotComponent item)
		{
			item.WorkshopState = WorkshopState.OWNED;
			item.WorkshopFlagStatus = WorkshopState.UNOWNED;
			item.StateTransition = 200;
			item.StateTimeout = 0;
			item.Budget = 100u;
			item.Level = 100u;
			item.Health = 100u;
			item.Owner = session.ActiveActor.EntityId;
			item.Claimant = 0u;
			item.Contestant = 0u;
			item.QPContextId = 0u;
			item.QPContextDefenderIdx = uint.MaxValue;
			item.QPContextAttackerIdx = uint.MaxValue;
			item.WallActive = false;
			item.CampCenterOverride = campWorkBench.Position;
		});
		// The map marker is sent as a player vending marker whose item counts come from
		// CountVendorItems.
		CampMarkerChangeMsg msg = MessageTransformer.New<CampMarkerChangeMsg>(delegate(CampMarkerChangeMsg item)
		{
			item.MarkerRefID = Workshops[actor.CampId].mapmarkerID;
			item.MarkerOwnerRefID = actor.EntityId;
			item.MarkerPosition = campWorkBench.Position;
			item.IsTeammateCamp = false;
			item.IsVending = true;
			item.MarkerType = MapMarkerTypes.MAP_MARKER_PLAYER_VENDING;
			item.ShouldRemoveMarker = false;
			item.ItemCategoryCounts = CountVendorItems(actor);
		});
		// The marker is tracked with the workbench's workshop component before being queued to all
		// clients.
		world.ObjectManager.TrackCampMarker(session, msg, campWorkBench.GetComponent<WorkshopNetworkSnapshotComponent>());
		world.QueueAll(msg);
		world.QueueService.Queue(session, MessageTransformer.New<CampCreationResultMsg>(delegate(CampCreationResultMsg item)
		{
			item.IsQuickCamp = false;
			item.WorkshopCode = WorkshopPlacementErrors.TRIGGER_ASSIGNMENT_SUCESS;
		}));
		actor.CampPlaced = true;
		// Saved pieces are rebuilt only when some exist. Otherwise vendors and wires are left as
		// they are.
		if (actor.CAMPObjects.Count > 0)
		{
			// respawnedAs maps saved id to new id. For example, a piece saved as 0x1200 and
			// respawned as 0x3400 yields respawnedAs[0x1200] = 0x3400, so cables and listings
			// naming 0x1200 follow it to 0x3400.
			Dictionary<uint, Vendor> remappedVendors = new Dictionary<uint, Vendor>();
			Dictionary<uint, uint> respawnedAs = new Dictionary<uint, uint>();
			foreach (CAMPObjectData obj in actor.CAMPObjects)
			{
				bool reloadedCamp = false;
				// Form ids with no known signature are treated as REFR.
				WorldSpaceSignature type = world.DataService.GetSignatureByFormID(obj.BaseObjectID)?.Signature ?? WorldSpaceSignature.REFR;
				// Actor pieces spawn through SpawnActorPiece. A null result is not added to
				// respawnedAs, so cables ending on it are dropped later.
				if (type == WorldSpaceSignature.ACHR)
				{
					Actor npc = SpawnActorPiece(obj.BaseObjectID, new Vector3(obj.positionX, obj.positionY, obj.positionZ), new Vector3(obj.rotationX, obj.rotationY, obj.rotationZ), obj.LocationID, actor, campWorkBench.EntityId);
					if (npc != null)
					{
						// Remember the new entity so listings and cables naming the old one can follow it.
						respawnedAs[obj.Id] = npc.EntityId;
						obj.Id = npc.EntityId;
						Workshops[campWorkBench.EntityId].objects.Add(new WorkshopObject
						{
							objectID = npc.EntityId,
							objectData = npc
						});
					}
					continue;
				}
				// Every other piece gets a fresh pool id with its saved scale, transform,
				// location, lock level and power flag, owned by the actor.
				TesObject result = world.ObjectManager.CreateAndSpawnObject(world.PoolService.GetFreeID(PoolTypes.ENTITY), obj.BaseObjectID, obj.BaseObjectID, obj.Scale, new Vector3(obj.rotationX, obj.rotationY, obj.rotationZ), new Vector3(obj.positionX, obj.positionY, obj.positionZ), obj.LocationID, 1, 0u, 0u, ismarker: false, reservedForEdit: false, session.ActiveActor.EntityId, hasExtraData: false, 0u, 0u, hasExtraOwnership: true, actor.EntityId, 0u, extraHasCrime: false, destructible: true, 500f, isOpen: false, isLocked: false, obj.LockLevel, isDestroyed: false, usesScripts: true, hasExtraDisplayData: false, default(UInt128), type, isPowered: obj.isPowered, session: session);
				// This must run before obj.Id is overwritten, because RemapVendors finds the saved
				// vendor by the old id.
				reloadedCamp = RemapVendors(actor, remappedVendors, obj, reloadedCamp, result);
				respawnedAs[obj.Id] = result.EntityId;
				obj.Id = result.EntityId;
				// Each piece is linked back to the camp by a linked-ref entry pointing at CampId
				// under WorkshopItemKeywordIndex.
				result.UpdateComponent<ExtraDataCoreSnapshotComponent>(delegate(ExtraDataCoreSnapshotComponent item)
				{
					item.AddExtraDatas(new List<ExtraDataBase>
					{
						new ExtraDataLinkedRef
						{
							ExtraDataType = ExtraData.LinkedRef,
							linkCount = 1,
							bTransientRef = true,
							refDatas = new List<ExtraDataLinkedRef.ExtraLinkedRefKeywordList>(1)
							{
								new ExtraDataLinkedRef.ExtraLinkedRefKeywordList
								{
									KeywordIndex = WorkshopItemKeywordIndex,
									RefID = session.ActiveActor.CampId
								}
							}
						},
						new ExtraDataFlags
						{
							ExtraDataType = ExtraData.Flags,
							uiFlags = 0u
						},
						new ExtraDataFactionChanges
						{
							ExtraDataType = ExtraData.FactionChanges,
							FactionChangeList = new List<ExtraDataFactionChanges.FactionChangesData>(1)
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
				// A new empty Vendor is created only when RemapVendors found no saved vendor and
				// the piece is an ACTI carrying the vending machine or display case keyword. index
				// is the count before adding, so the first is 0, the next 1.
				if (!reloadedCamp && result.FormType == WorldSpaceSignature.REFR && (world.DataService.Get<ACTI>(result.ReferenceFormID) is { Keywordslist: var keywordList } && keywordList.Keywords != null) && (keywordList.Keywords.Contains(PlayerVendingMachineKeyword) || keywordList.Keywords.Contains(PlayerDisplayCaseKeyword)))
				{
					remappedVendors.TryAdd(result.EntityId, new Vendor
					{
						baseType = result.ReferenceFormID,
						index = (uint)remappedVendors.Count,
						vendorItems = new ConcurrentDictionary<uint, VendingItems>()
					});
				}
				// The workbench entity id is the camp id, so this is the Workshop registered
				// above.
				Workshops[campWorkBench.EntityId].objects.Add(new WorkshopObject
				{
					objectID = result.EntityId,
					objectData = result
				});
			}
			// The rebuilt vendors fully replace the old set, so vendors whose pieces were not
			// respawned are gone.
			actor.vendors.Clear();
			actor.vendors = remappedVendors;
			// This runs after vendors are replaced so that machine lookups hit the new ids.
			ReconcileVendorListings(actor, respawnedAs);
			UpdateVendorMarker(actor);
			// Displays are restored once, five seconds later.
			world.TimerService.CreateTimer(5.0, delegate
			{
				// The timer can outlive the session, so only restore displays for the still-active actor.
				if (actor.Session?.ActiveActor == actor)
				{
					// The actor check stops the timer restoring displays for an actor that is no
					// longer the session's active one.
					RestoreDisplays(actor);
				}
			}, repeat: false);
			// A cable is recreated only when both its endpoints were respawned. The saved list is
			// then replaced with an empty one.
			foreach (CAMPWireData value in actor.CAMPWires.ToList())
			{
				if (respawnedAs.TryGetValue(value.Endpoint0, out var endpoint) && respawnedAs.TryGetValue(value.Endpoint1, out var endpoint2))
				{
					CreateWire(session, endpoint, endpoint2, value.ConnectType0, value.ConnectType1, new Vector3(value.positionX, value.positionY, value.positionZ), value.rotationZ, campWorkBench.EntityId);
				}
				else
				{
					Logging.Write(LogLevel.Warning, "Camp reload: cable {0}->{1} lost an end and was dropped", TypeHelpers.ToHex(value.Endpoint0), TypeHelpers.ToHex(value.Endpoint1));
				}
			}
			actor.CAMPWires = new List<CAMPWireData>();
			// Power is recalculated after all pieces and cables exist.
			RecalculatePower(campWorkBench.EntityId);
		}
		if (snapshotComponent != null)
		{
			actor.UpdateComponent<PlayerCoreSnapshotComponent>(delegate(PlayerCoreSnapshotComponent item)
			{
				// The move timestamp and currency refresh need the core component, so they are
				// skipped when it is absent.
				item.LastMoveCampTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				item.OwnedCurrency = world.Inventories.GetCurrencies(actor.EntityId, true);
			});
		}
		actor.CampObjectsLoaded = true;
		world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetworkCampPlacedSendPowered>((item) => { item.CampID = campWorkBench.EntityId; }));
	}

	//If camp is reloaded, there is potential that extra data such as vendor id and stash id will be lost.
	//this moves the vendor and its listings from the old object id to the respawned one.
	private bool RemapVendors(Actor actor, Dictionary<uint, Vendor> remappedVendors, CAMPObjectData obj, bool reloadedCamp, TesObject campObject)
	{
		// Vendors are looked up by the piece's old id. With no match, reloadedCamp is returned
		// unchanged.
		if (actor.vendors.TryGetValue(obj.Id, out var vendor))
		{
			remappedVendors.Add(campObject.EntityId, vendor);
			Dictionary<uint, VendingItems> remappedVendingItems = new Dictionary<uint, VendingItems>();
			foreach (KeyValuePair<uint, VendingItems> invItem in vendor.vendorItems.ToList())
			{
				var inv = world.Inventories.GetInventory(actor.StashID, false);
				// A listing first matches a stash item by its server handle, then falls back to
				// any stash item of the same base type.
				InventoryItemNetworkData Owned = inv.GetAllItems().FirstOrDefault(it => it.SerializeID == invItem.Value.ServerHandle);
				InventoryItemNetworkData data = Owned ?? inv.GetItem(invItem.Value.baseType);
				// A fallback match must hold at least the listed quantity. For example, a listing
				// of 5 against a stack of 3 is dropped.
				if (Owned == null && data != null && data.Count < invItem.Value.Quantity)
				{
					data = null;
				}
				// Every listing is removed from the old dictionary and kept only if a stash item
				// was found.
				vendor.vendorItems.Remove(invItem.Key, out var value);
				// A handle-matched listing is clamped to the stack it points at: 10 listed against
				// 4 owned becomes 4.
				if (Owned != null && value.Quantity > Owned.Count)
				{
					value.Quantity = Owned.Count;
				}
				if (data != null)
				{
					value.ServerHandle = data.SerializeID;
					List<ExtraDataBase> extraDataList = new List<ExtraDataBase>();
					foreach (ExtraDataBase item in data.ExtraDataList)
					{
						// The price tag is pointed at the respawned machine so the stash item
						// follows the new entity id.
						if (item.ExtraDataType == ExtraData.PlayerVendingPrice)
						{
							ExtraDataPlayerVendingPrice pp = (ExtraDataPlayerVendingPrice)item;
							pp.MachineID = campObject.EntityId;
							extraDataList.Add(pp);
						}
						else
						{
							extraDataList.Add(item);
						}
					}
					InventoryItemNetworkData newItem = inv.GetItem(data.SerializeID);
					newItem.ExtraDataList = extraDataList;
					inv.ItemUpdate(newItem);
					// Surviving listings are rekeyed by the matched item's serialize id.
					remappedVendingItems.TryAdd(data.SerializeID, value);
				}
			}
			// The remapped listings replace the vendor's dictionary.
			remappedVendors[campObject.EntityId].vendorItems = new ConcurrentDictionary<uint, VendingItems>(remappedVendingItems);
			reloadedCamp = true;
		}
		return reloadedCamp;
	}

	//Brings price-tagged items in line with the respawned vendors and display cases.
	//Tagged items carried outside the stash are taken off sale.
	private void ReconcileVendorListings(Actor actor, Dictionary<uint, uint> respawnedAs)
	{
		// MachineFor maps a saved machine id to its respawned id and returns ids that were not
		// respawned unchanged.
		uint MachineFor(uint tagged)
		{
			if (!respawnedAs.TryGetValue(tagged, out var respawned))
			{
				return tagged;
			}
			return respawned;
		}
		var stash = world.Inventories.GetInventory(actor.StashID, true);
		foreach (InventoryItemNetworkData stashItem in stash.GetAllItems())
		{
			ExtraDataPlayerVendingPrice price = stashItem.ExtraDataList?.OfType<ExtraDataPlayerVendingPrice>().FirstOrDefault();
			// Items tagged for a display case are reconciled against the mapped machine.
			if (price != null && price.MachineType == MachineType.DisplayCase)
			{
				ReconcileDisplayedItem(actor, stash, stashItem, price, MachineFor(price.MachineID));
			}
			else if (price == null && stashItem.IsInDisplayCase)
			{
				// A stash item flagged as displayed but with no price tag loses the flag.
				stashItem.IsInDisplayCase = false;
				stash.ItemUpdate(stashItem);
			}
			else if (price != null && price.MachineType == MachineType.VendingMachine)
			{
				uint machineId = MachineFor(price.MachineID);
				// A vending-tagged item is relisted only when its mapped machine is a current
				// vendor with a vending machine base type and the item is not already listed. It
				// is relisted at its full stack count, slot 0 and the tagged price.
				if (actor.vendors.TryGetValue(machineId, out var vendor) && IsVendingMachine(vendor.baseType) && !vendor.vendorItems.ContainsKey(stashItem.SerializeID))
				{
					// The tag is rewritten to the new machine id before the listing is added.
					price.MachineID = machineId;
					stash.ItemUpdate(stashItem);
					vendor.vendorItems[stashItem.SerializeID] = new VendingItems
					{
						baseType = stashItem.ItemFormID,
						ServerHandle = stashItem.SerializeID,
						Quantity = stashItem.Count,
						Value = price.Price,
						Slot = 0u
					};
					Logging.Write(LogLevel.Debug, "Vending: {0} relisted tagged stash item {1} ({2} x{3} at {4}) on {5}", TypeHelpers.ToHex(actor.EntityId), stashItem.SerializeID.ToString("X"), TypeHelpers.ToHex(stashItem.ItemFormID), stashItem.Count, price.Price, TypeHelpers.ToHex(machineId));
				}
			}
		}
		// Any carried item tagged for a display case, or tagged for a vending machine still among
		// the vendors, has its price cleared. Vending tags naming unknown machines are left in
		// place.
		var carried = world.Inventories.GetInventory(actor.EntityId, false);
		foreach (InventoryItemNetworkData carriedItem in carried.GetAllItems())
		{
			ExtraDataPlayerVendingPrice price = carriedItem.ExtraDataList?.OfType<ExtraDataPlayerVendingPrice>().FirstOrDefault();
			bool isDisplayed = price != null && price.MachineType == MachineType.DisplayCase;
			if (price != null)
			{
				if (isDisplayed || (price.MachineType == MachineType.VendingMachine && actor.vendors.ContainsKey(MachineFor(price.MachineID))))
				{
					ClearVendingPrice(carriedItem);
					carried.ItemUpdate(carriedItem);
					Logging.Write(LogLevel.Debug, "Vending: {0} carries tagged item {1} ({2}) outside the stash, taken off sale", TypeHelpers.ToHex(actor.EntityId), carriedItem.SerializeID.ToString("X"), TypeHelpers.ToHex(carriedItem.ItemFormID));
				}
			}
		}
	}
}
