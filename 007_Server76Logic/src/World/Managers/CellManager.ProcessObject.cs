using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
	public partial class CellManager
	{
		/// <summary>
		/// Build objectMap and InstancedIdByOriginal for an instanced cell from the authoritative formid-sorted child list,
		/// and assign instanced ids by list index (block + listIndex). This replicates the engine's compilation and is independent of runtime object enumeration order.
		/// </summary>
		private Dictionary<uint, uint> BuildInstancedIdMap(InstancedCell instance, uint blockBase)
		{
			var idMap = new Dictionary<uint, uint>();
			var raw = world.ESM.GetRawCellChildren(instance.ParentCell);
			if (raw.Count == 0)
				Logging.Write(LogLevel.Error, "Instanced cell {0}: raw ESM returned 0 children for parent {1} - instanced ids will not resolve. Check the parent cell form id is correct and present in the loaded ESM.",
					TypeHelpers.ToHex(blockBase), TypeHelpers.ToHex(instance.ParentCell));

			// Refs listed in XCRP ExcludedRefs are not instanced
			var xcrpExcludedRefs = world.ESM.GetRawCellExcludedRefs(instance.ParentCell);
			Logging.Write(LogLevel.Verbose, "[INSTANCE MAP] parent {0} raw children={1} xcrpExcluded={2}",
				TypeHelpers.ToHex(instance.ParentCell), raw.Count, xcrpExcludedRefs.Count);

			// Only simple placed-ref types are instanced.
			var refs = raw.Where(c => InstancedRefRecordTypes.Contains(c.RecordTag) && !xcrpExcludedRefs.Contains(c.FormId))
				.OrderBy(c => c.FormId).GroupBy(c => c.FormId).Select(g => g.Last()).ToList();
			uint offset = 0;
			foreach (var child in refs)
			{
				// Offsets must fit in 14 bits: the spawn log reads the slot back as FormID &
				// 0x3FFF. Refs past 0x3FFF get no instanced id.
				if (offset >= 0x4000)
				{
					Logging.Write(LogLevel.Error, "Instanced cell {0} (parent {1}) has more than 0x4000 refs; truncating id map", TypeHelpers.ToHex(blockBase), TypeHelpers.ToHex(instance.ParentCell));
					break;
				}
				// The offset advances before the Deleted check, so a deleted ref still takes its
				// slot. Skipping the increment would shift every later ref's id. With ids 0x10,
				// 0x20 (deleted) and 0x30, the map gets blockBase+0 and blockBase+2.
				uint instanceId = blockBase + offset++;
				if (child.Deleted) continue;
				idMap[child.FormId] = instanceId;
				WorldSpaceSignature tag = Enum.TryParse<WorldSpaceSignature>(child.BaseTag, out var sig) ? sig : WorldSpaceSignature.Unknown;
				instance.ObjectMap[instanceId] = new InstancedObjectInfo(child.BaseObject, child.FormId, tag, child.Persistent);
				instance.InstancedIdByOriginal[child.FormId] = instanceId;
			}
			Logging.Write(LogLevel.Debug, "Built formid-sorted id map for instance {0} (parent {1}): {2} refs, ids {3}..{4}",
				TypeHelpers.ToHex(blockBase), TypeHelpers.ToHex(instance.ParentCell), idMap.Count, TypeHelpers.ToHex(blockBase), TypeHelpers.ToHex(blockBase + offset - 1));
			return idMap;
		}
		/// <summary>
		/// Places one REFR from the data files into cellReference. An instanced or combine-merged
		/// cell gets a remapped id and is spawned by signature. Any other cell gets per-signature
		/// extra data and goes through CreateAndSpawnObject.
		/// </summary>
		private void ProcessObject(Cell cellReference, bool interior, InstancedCell checkInstancedCells, REFR obj, CELL cell, ConcurrentQueue<uint> InstancedObjectIDs, Dictionary<uint, uint> instancedIdByFormId = null)
		{
			// Health stays 0 unless a TERM or ACTI base has destructible data.
			float health = 0;
			// Some vaults are client-owned (lair spawned per character in the vault51 grid by OnVaultEnter), not world-loaded - remove them.
			if (world.ObjectManager.RegisterClientOwnedVault51Grid(obj, interior ? cell.FormID : WorldStateService.Appalachia)) return;
			// Kept the temp layer out of it
			if ((obj.Layer == 3948097) && obj.ReferenceSignature?.ToESMSignature() is WorldSpaceSignature.ACHR or WorldSpaceSignature.NPC_) return;
			if (obj.Signature == "REFR" && obj.ReferenceSignature.ToESMSignature() is WorldSpaceSignature.Unknown or WorldSpaceSignature.REFR) return; // Also deactivated
			// An object at the exact origin is never spawned.
			if (obj.Position.ToVector3() == Vector3.Zero) return; //Doesn't make sense to spawn. Technically has location reference.
			// This does not skip the object. The flag is passed to CreateAndSpawnObject.
			bool noHavok = obj.REFRFlags.HasFlag(REFRFlags.GridMarker) || obj.REFRFlags.HasFlag(REFRFlags.InitiallyDisabled) 
										|| obj.ReferenceSignature?.ToESMSignature() is WorldSpaceSignature.TES4 or WorldSpaceSignature.IDLM or WorldSpaceSignature.LAND
															or WorldSpaceSignature.LCTN or WorldSpaceSignature.NAVM or WorldSpaceSignature.STRD or WorldSpaceSignature.PGRE or WorldSpaceSignature.PMIS;

			bool ConstructibleExists = cell.Flags.HasFlag(CellFlags.IsCombineMerged);
			// Combine-merged and instanced cells take this branch, and it always returns. Objects
			// here are not dropped for being initially disabled. They are spawned and then
			// disabled.
			if (ConstructibleExists || checkInstancedCells != null)
			{
				// This is read before cell.FormID is overwritten below, so the non-instanced
				// fallback still sees the data file's cell id.
				uint parentCellID = checkInstancedCells?.ParentCell ?? cell.FormID;
				// Update the child to have its interior cell's Form ID
				cell.FormID = cellReference.CellId;
				obj.LocationReference = cellReference.locationId;
				// The original form id is captured before FormID is replaced by the instanced id.
				// Later lookups and logs need it.
				uint origId = obj.FormID;
				// The REFR's own enableStateChildren flags (NoWait etc.) must drive initial visibility for both inst and non-inst paths - see ResolveInitialDisabled.
				bool instanceDisabled = ResolveInitialDisabled(obj);
				if (instancedIdByFormId != null)
				{
					// Server-compilation reproduction: use the id the engine would have assigned from the formid-sorted compile.
					if (!instancedIdByFormId.TryGetValue(origId, out uint mapped))
					{
						Logging.Write(LogLevel.Verbose, "Instanced child {0} ({1}) not instanced (persistent/navmesh); skipping FC spawn",
							TypeHelpers.ToHex(origId), obj.EditorId);
						return;
					}
					// One id is still taken from the queue so its count matches the number of
					// children processed, even though the value is discarded.
					InstancedObjectIDs.TryDequeue(out _); // keep the queue balanced; ignored when the formid map is used
					obj.FormID = mapped;
				}
				else
				{
					// With the queue empty and no map, the object is not spawned at all.
					if (!InstancedObjectIDs.TryDequeue(out uint dequeued)) return;
					obj.FormID = dequeued;
				}
				string origName = world.ESM.GetRawNode(obj.Reference)?.EditorId;
				Logging.Write(LogLevel.Verbose, "[INSTANCE SPAWN] orig {0} \"{1}\" base {2} ({3}) -> instanced {4} offset {5} | parent {6}",
					TypeHelpers.ToHex(origId), origName ?? obj.EditorId ?? "?", TypeHelpers.ToHex(obj.Reference), obj.Signature, TypeHelpers.ToHex(obj.FormID), obj.FormID & 0x3FFF, TypeHelpers.ToHex(parentCellID));
				obj.ResourceId = parentCellID;
				// RegisterEnableParentEdge stays keyed by the ORIGINAL cell form id - that is what LoadCell's XESP registration uses.
				RegisterEnableParentEdge(obj);
				if (obj.Scale == 0)//Changing it after the instanced id so that it doesn't screw up the instance id logic
					obj.Scale = 1.0f;


				if (obj.Signature == "ACHR")
					SpawnActor(cellReference, obj, cell, cell.FormID, checkInstancedCells, false, 0);
				else
				switch (obj.ReferenceSignature.ToESMSignature())
				{
					case WorldSpaceSignature.ACHR:
						SpawnActor(cellReference, obj, cell, cell.FormID, checkInstancedCells, false, 0);
						break;
					case WorldSpaceSignature.NPC_: // Enemy actor spawn
						SpawnActor(cellReference, obj, cell, cell.FormID, checkInstancedCells, false, 0);
						break;
					case WorldSpaceSignature.LVLI:
						SpawnLVLI(cellReference, obj, cell, checkInstancedCells, instanceDisabled);
						break;
					case WorldSpaceSignature.HAZD:
						// Instanced hazards attach to the instanced cell id. The non-instanced
						// path uses the data file's cell or Appalachia.
						uint hazardReference = CreateHazard(cellReference, obj, cellReference.CellId);
						if (hazardReference != 0)
							lock (cellReference.CreatedTimer)
								cellReference.CreatedTimer.Add(hazardReference);
						break;
					default:
						// Both the instanced id and origId are passed. RestoreV96ObjectState
						// matches on originalFormID, not the runtime id.
						TesObject tracked = world.ObjectManager.TrackInstancedObject(obj.FormID, origId, obj.ResourceId, obj.Reference, false, TypeHelpers.ToVector3(obj.Rotation), TypeHelpers.ToVector3(obj.Position), cellReference.CellId, obj.ReferenceSignature.ToESMSignature(), obj.Scale);
						if (tracked != null && instanceDisabled)
							SetObjectEnabled(tracked, obj.Reference, false);
						if (tracked != null)
							lock (cellReference.CreatedObjects)
								cellReference.CreatedObjects.Add(tracked.EntityId);
						// This runs even when tracked is null; RestoreV96ObjectState checks for
						// null itself.
						RestoreV96ObjectState(checkInstancedCells, tracked);
						if (tracked != null && obj.ReferenceSignature.ToESMSignature() == WorldSpaceSignature.FURN)
							world.PowerArmor.PrepareWorldFrame(tracked);
						break;
				}
				// Updated only after spawning, since early returns leave the cell untouched.
				cellReference.LastTouched = DateTime.Now;
				return;
			}

			// Process and filter objects NOT in instanced cells better in this block of code
			bool navmeshDoor = obj.Actionflags == 0x1;
			List<ExtraDataObjectInstance.ItemMods> itemMods = new();
			bool hasMods = false;

			if (obj.Scale == 0)
				obj.Scale = 1.0f;

			// These are copies. The STAT placement jitter below changes only what
			// CreateAndSpawnObject receives, not obj.
			Vector3 rotation = obj.Rotation.ToVector3(), position = obj.Position.ToVector3();
			RegisterEnableParentEdge(obj);
			bool initiallyDisabled = ResolveInitialDisabled(obj);
			// The enable-parent edge is registered above before this return, so a disabled child
			// can still be enabled later by its parent. Actors continue even when disabled.
			if (initiallyDisabled && obj.Signature != "ACHR")
				return; // nothing to skip, we aren't processing its database data right now as it is disabled, skip and keep looping
			if (obj.Signature == "ACHR" && obj.ReferenceSignature is null)
				SpawnActor(cellReference, obj, cell, cell.FormID, checkInstancedCells, false, 0);
			else
			switch (obj.ReferenceSignature.ToESMSignature())
			{
				case WorldSpaceSignature.LVLI:
					SpawnLVLI(cellReference, obj, cell, checkInstancedCells, initiallyDisabled);
					// Level-list spawns create their own objects, so this returns before
					// CreateAndSpawnObject.
					return;
				case WorldSpaceSignature.TERM:
					health = world.DataService.Get<ACTI>(obj.Reference)?.Destructible is { } termDestruct
						? world.DataService.ResolveDestructibleHealth(termDestruct)
						: 0;
					break;
				case WorldSpaceSignature.ACTI:
					health = world.DataService.Get<ACTI>(obj.Reference)?.Destructible is { } actiDestruct
						? world.DataService.ResolveDestructibleHealth(actiDestruct)
						: 0;
					break;
				case WorldSpaceSignature.STAT:
					STAT statObj = world.DataService.Get<STAT>(obj.Reference);
					if (statObj?.Objectplacementdefaults is not null)
					{
						// Scale is replaced, not multiplied, so the placed scale is lost for
						// statics with placement defaults. Sink and the angles are added to the
						// placed values.
						obj.Scale = Jitter(statObj.Objectplacementdefaults.Scale, statObj.Objectplacementdefaults.ScaleVar);
						position.Z = position.Z + Jitter(statObj.Objectplacementdefaults.Sink, statObj.Objectplacementdefaults.SinkVar);
						rotation.X = rotation.X + Jitter(statObj.Objectplacementdefaults.AngleX, statObj.Objectplacementdefaults.AngleXVar);
						rotation.Y = rotation.Y + Jitter(statObj.Objectplacementdefaults.AngleY, statObj.Objectplacementdefaults.AngleYVar);
						rotation.Z = rotation.Z + Jitter(statObj.Objectplacementdefaults.AngleZ, statObj.Objectplacementdefaults.AngleZVar);
					}
					break;
				case WorldSpaceSignature.WEAP:
					WEAP weapon = world.DataService.Get<WEAP>(obj.Reference);
					// A missing base record leaves the item without mods, but it is still spawned
					// below.
					if (weapon is null) break;
					itemMods = world.OMODConstructor.BuildDefaultItemMods(obj.Reference);
					hasMods = itemMods.Count > 0;
					break;
				case WorldSpaceSignature.ARMO:
					ARMO armor = world.DataService.Get<ARMO>(obj.Reference);
					if (armor is null) break;
					itemMods = world.OMODConstructor.BuildDefaultItemMods(obj.Reference);
					hasMods = itemMods.Count > 0;
					break;
				case WorldSpaceSignature.HAZD:
					uint reference = CreateHazard(cellReference, obj, interior ? cell.FormID : WorldStateService.Appalachia);
					if (reference == 0) break;
					lock (cellReference.CreatedTimer)
						cellReference.CreatedTimer.Add(reference);
					break;
				case WorldSpaceSignature.FURN:
					FURN furn = world.DataService.Get<FURN>(obj.Reference);
					if (furn is null) break;

					var includes = world.ESM.GetRawOmodIncludes(obj.Reference);
					// A furniture with no includes is spawned without mods.
					if (includes is null) break;
					foreach (var include in includes)
					{
						itemMods.Add(new ExtraDataObjectInstance.ItemMods
						{
							index = world.DataService.GetIndexOfoMod(include.ModFormID),
							ModData_Disabled = false, // Defaults to 'disabled' off
							ModData_Index = 0  // Defaults to 'slot index' 0
						});
					}

					hasMods = itemMods.Count > 0;
					break;
				case WorldSpaceSignature.DOOR:
					// In the VaultTecHQ world, load doors are not placed.
					if (world.WorldType == WorldTypes.VaultTecHQ && IsLoadDoor(obj))
						return;

					break;
				// These signatures need no extra data and go straight to the generic spawn below.
				case WorldSpaceSignature.ACRE:
				case WorldSpaceSignature.CREA:
				case WorldSpaceSignature.CELL:
				case WorldSpaceSignature.DIAL:
				case WorldSpaceSignature.DOBJ:
				case WorldSpaceSignature.INFO:
				case WorldSpaceSignature.LAND:
				case WorldSpaceSignature.NAVM:
				case WorldSpaceSignature.REFR:
				case WorldSpaceSignature.PGRE:
					break;
				case WorldSpaceSignature.LIGH:
					break;
				default:
					Logging.Write(LogLevel.Warning, "Missing sig {0}", obj.ReferenceSignature);
					world.ObjectManager.TrackInstancedObject(obj.FormID, obj.FormID, obj.ResourceId, obj.Reference, false, TypeHelpers.ToVector3(obj.Rotation), TypeHelpers.ToVector3(obj.Position), cellReference.CellId, obj.ReferenceSignature.ToESMSignature(), obj.Scale);
					break;
			}
			
            if(obj.ReferenceSignature is "ACHR" or "NPC_" or "LVLI" || (obj.Signature == "ACHR" && obj.ReferenceSignature is null)) // Handle spawning within each sig
				return;
			Logging.Write(LogLevel.Verbose, "Tracking object: {0} as {1}", TypeHelpers.ToHex(obj.Reference), obj.ReferenceSignature);
			var objRef = world.ObjectManager.CreateAndSpawnObject(obj.FormID, obj.ResourceId, obj.Reference, obj.Scale, rotation, position,
			interior ? cell.FormID : WorldStateService.Appalachia,1, 0, 0, false, false,
					  0, hasMods, 0, 0, false, 0, 0, false, false, health, navmeshDoor, obj.Lockdata?.Level > LockLevel.Unlocked, 
					  obj.Lockdata?.Level ?? LockLevel.Unlocked, false, true, false,
					  new UInt128(), obj.ReferenceSignature.ToESMSignature(), null, null, Common.FormIDRemapper.FormIndexLists.Quests.NotQuestItem,
					  true, false, 0f, noHavok, 0f, false, 0, false, initiallyDisabled,
					  false, false, hasMods, 1f, false, 0, false, itemMods, uint.MaxValue, null, false, 0, uint.MaxValue);
			// Power armor frames are furniture that open PowerArmorEmbarkList when activated. Mark them
			// so DialogueManager applies the PA gate and calls PreparePowerArmor before the GetExchangePower handshake.
			if (obj.ReferenceSignature.ToESMSignature() == WorldSpaceSignature.FURN)
				world.PowerArmor.PrepareWorldFrame(objRef);
			lock(cellReference.CreatedObjects)
				cellReference.CreatedObjects.Add(objRef.EntityId);

			// Track placed NEXT quest startups so their saved quest item spawns after restart.
			world.QuestManager.NotifyQuestObjectSpawned(objRef);

			// Hand any StoryTeller quest-state object to the manager. Cheap when StoryTellers disabled.
			world.StoryTellers?.NotifyWorldObjectSpawned(objRef);

			// Index PRCH placed dispensers by their post-remap entityId so the flora tick can walk
			// each camp's dispenser list directly instead of scanning every object.
			var hqCellFormId = interior ? cell.FormID : WorldStateService.Appalachia;
			bool isMarineHarvester = obj.ReferenceSignature.ToESMSignature() == WorldSpaceSignature.PRCH;
			if (isMarineHarvester) {
				world.FloraManager.OnDispenserLoaded(objRef.EntityId, position, hqCellFormId);
			}
			if (IsIngredientLayer(obj.Layer)) {
				// Objects on the ingredient layer are indexed too so a dispenser-linked static claims the child directly.
				if (!isMarineHarvester || obj.FormID != objRef.EntityId) {
					world.FloraManager.OnDispenserLoaded(obj.FormID, position, hqCellFormId);
				}
			}
			cellReference.LastTouched = DateTime.Now;
		}

		#region
		/// <summary>
		/// The flag is set first so instances spawned later get the open state through
		/// RestoreV96ObjectState. The loop covers instances that already exist.
		/// </summary>
		public void OpenV96EmsBulkhead()
		{
			v96EmsBulkheadOpen = true;
			foreach (KeyValuePair<uint, InstancedCell> entry in instancedCells)
			{
				if (entry.Value.ParentCell != V96MainCell)
					continue;

				// The lookup uses the original bulkhead form id scoped to each instance key, since
				// each instance gives the bulkhead a different runtime id.
				TesObject bulkhead = world.ObjectManager.GetByOriginalFormId(V96GearRoomBulkhead, entry.Key);
				MarkV96BulkheadOpen(bulkhead);
			}
		}

		/// <summary>
		/// Reapplies v96-specific object state that is not part of ordinary initial
		/// cell visibility. On today's Exodus path the bulkhead starts disabled, so lazy
		/// spawns would otherwise miss an "already open" marker that LoadCell remaps to a
		/// deterministic runtime id. Generic instanced cells remain untouched.
		/// </summary>
		private void RestoreV96ObjectState(
			InstancedCell instance,
			TesObject obj)
		{
			// Only the bulkhead in instances of the main v96 cell is touched, and only after
			// OpenV96EmsBulkhead has run.
			if (v96EmsBulkheadOpen
				&& instance != null
				&& instance.ParentCell == V96MainCell
				&& obj != null
				&& obj.originalFormID == V96GearRoomBulkhead)
			{
				MarkV96BulkheadOpen(obj);
			}
		}
		#endregion
	}
}
