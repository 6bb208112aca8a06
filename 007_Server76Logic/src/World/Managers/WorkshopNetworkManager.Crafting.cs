/*
 * Handles workbench requests: crafting items from COBJ recipes, attaching mods to held items,
 * repairing items either at a COBJ's cost or with repair kits, answering workbench permission
 * requests and recognising Babylon workshops. CreateConstructible is the main entry point. It
 * resolves the COBJ and lets mod "craft" handlers cancel the craft. It then picks the actor's pack
 * or the power armor frame that holds the item, prices the recipe through RecipeCostLevel and
 * ResolveRecipeCost, and consumes components from the actor's crafting sources before changing
 * anything. Repairs whose constructible has no COBJ are handed to RepairWithKit. Results reach the
 * client as queued WorkbenchNetCreateConstructibleObjectResponseMessage replies carrying OP or
 * FAILED.
 */
using Server76.Logic.StoryTeller;
namespace Server76.Logic.World.Managers
{
	#region Using Directives
	
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Server76.Common;
	using Server76.Common.Common;
	using Server76.Logic.Common;
	using Server76.Logic.Data.Snapshots;
	using Server76.Logic.Data.Snapshots.Messages;
	using Server76.Logic.Data.Snapshots.Messages.ExtraData;
	using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
	using Server76.Logic.Data.Snapshots.Models;
	using Server76.Logic.Data.Snapshots.Structs;
	using Server76.Logic.ESM.Signatures;
	using Server76.Logic.ModSupport;
	using Server76.Logic.NetworkHandling;
	using Server76.Logic.Services.ServiceClasses;
	using Server76.Logic.World.Classes;
	using Server76.Logic.World.Structs;
	using Server76.Logic.World.Babylon;
	
	#endregion
	public partial class WorkshopNetworkManager
	{
		/// <summary>Repairs an item at a repair-kit workbench.</summary>
		/// <remarks>The repair kit items map each kit's form to the health fraction it restores. The cheapest matching kit is used, and it is only consumed when it actually repairs, so a press on an item already at or above that health is free.</remarks>
		public void RepairWithKit(AccountSession session, uint itemHandle, uint kitHandle = 0u)
		{
			// The session, actor or inventory may be missing; the null-conditional chain then
			// leaves target null, and the notRepairable check catches that.
			Actor actor = session?.ActiveActor;
			InventoryItemNetworkData target = actor?.Inventory?.GetItem(itemHandle);
			// The signature is looked up only for a found item. A form with no signature entry
			// yields null, which the next line counts as not repairable.
			WorldSpaceSignature? signature = (target == null) ? null : world.DataService.GetSignatureByFormID(target.ItemFormID)?.Signature;
			// Only armor (ARMO) and weapons (WEAP) can take a kit; any other item is logged the
			// same way as an item the actor does not hold.
			bool notRepairable = target == null || (signature != WorldSpaceSignature.ARMO && signature != WorldSpaceSignature.WEAP);
			if (notRepairable)
			{
				Logging.Write(LogLevel.Info, "Repair-kit repair for item {0}: actor does not hold it", new object[]
				{
					itemHandle.ToString()
				});
			}
			else
			{
				// Maps each kit's form ID to the health fraction it restores; an empty map stops
				// the repair before the inventory is searched.
				Dictionary<uint, float> kits = this.ResolveRepairKitItems();
				bool noKits = kits.Count == 0;
				if (noKits)
				{
					Logging.Write(LogLevel.Debug, "Repair-kit repair requested but no repair kit items could be resolved from the ESM", new object[0]);
				}
				else
				{
					// Candidates are held stacks with a count above zero whose form is a kit. A
					// kitHandle of 0 accepts any kit, otherwise only that serialize ID. Sorting
					// ascending by restore fraction picks the weakest kit: holding kits that
					// restore 0.5 and 1.0 selects the 0.5 one. OrderBy is stable, so ties keep
					// inventory order.
					InventoryItemNetworkData kit = actor.Inventory.GetAllItems().Where((InventoryItemNetworkData inv) => inv.Count > 0u && kits.ContainsKey(inv.ItemFormID) && (kitHandle == 0u || inv.SerializeID == kitHandle)).OrderBy((InventoryItemNetworkData inv) => kits[inv.ItemFormID]).FirstOrDefault<InventoryItemNetworkData>();
					bool noKitHeld = kit == null;
					if (noKitHeld)
					{
						Logging.Write(LogLevel.Info, "Repair-kit repair for item {0}: actor {1} holds no repair kit", new object[]
						{
							itemHandle.ToString(),
							actor.EntityId.ToHex()
						});
						// The client is told the repair failed when no usable kit is held.
						this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage item)
						{
							item.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_FAILED;
						}), null);
					}
					else
					{
						// Clamping keeps the written health in 0..1, so a table value of 1.5
						// writes 1.0.
						float repairedHealth = Math.Clamp(kits[kit.ItemFormID], 0f, 1f);
						List<ExtraDataBase> extraDataList = target.ExtraDataList;
						// An item with no health entry counts as full health (1.0), so a kit never
						// changes it and is never consumed on it.
						float currentHealth = extraDataList?.OfType<ExtraDataHealth>().FirstOrDefault<ExtraDataHealth>()?.health ?? 1f;
						// Example: current health 0.8 with a 0.5 kit is already repaired, so
						// neither the item nor the kit changes.
						bool alreadyRepaired = currentHealth >= repairedHealth;
						if (!alreadyRepaired)
						{
							bool noExtraData = target.ExtraDataList == null;
							if (noExtraData)
							{
								target.ExtraDataList = new List<ExtraDataBase>();
							}
							// Removing every health entry before adding the new one leaves the
							// item with exactly one health value.
							target.ExtraDataList.RemoveAll((ExtraDataBase extra) => extra.ExtraDataType == ExtraData.Health);
							target.ExtraDataList.Add(new ExtraDataHealth
							{
								ExtraDataType = ExtraData.Health,
								health = repairedHealth
							});
							// Pushes the rewritten item as a Change so the new health reaches the
							// inventory's update.
							actor.Inventory.ItemUpdate(target, LargeDataInventoryUpdate.OperationTypes.Change);
							this.world.ChallengeManager?.RecordStat(actor, "Items Repaired", 1u, ChallengeTarget.Form(target.ItemFormID));
							// The chosen kit is deleted by its serialize ID only after the health
							// write and the stat have been recorded.
							actor.Inventory.DeleteItem(kit.SerializeID, false);
							Logging.Write(LogLevel.Info, "Actor {0} repaired item {1} (form {2}) with repair kit {3}", new object[]
							{
								actor.EntityId.ToHex(),
								itemHandle.ToString(),
								target.ItemFormID.ToString(),
								kit.ItemFormID.ToString()
							});
							// OP tells the client the kit repair succeeded.
							this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage r)
							{
								r.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_OP;
							}), null);
						}
					}
				}
			}
		}
		
		/// <summary>The level a recipe cost resolves at for one item: the target item's own instance level, else the level the caller asked to craft or mod at, else the crafter's normalized character level.</summary>
		private static int RecipeCostLevel(Actor actor, InventoryItemNetworkData target, int requestedLevel)
		{
			// Reads the level stored on the item's first ExtraDataObjectInstance; a null item,
			// null list or missing instance all end up as 0 through GetValueOrDefault.
			short? storedLevel = target?.ExtraDataList?.OfType<ExtraDataObjectInstance>().FirstOrDefault<ExtraDataObjectInstance>()?.ItemInstanceLevel;
			int instanceLevel = storedLevel.GetValueOrDefault();
			// Zero or negative counts as no stored level. Example: an item stored at level 45
			// costs at 45 even if the request asks for 50.
			bool hasInstanceLevel = instanceLevel > 0;
			int result;
			if (hasInstanceLevel)
			{
				result = instanceLevel;
			}
			else
			{
				bool hasRequestedLevel = requestedLevel > 0;
				if (hasRequestedLevel)
				{
					result = requestedLevel;
				}
				else
				{
					// A missing session or player session falls back to level 1 before
					// normalizing, so a fresh craft with request level 0 and no session costs at
					// NormalizePlayerLevel(1).
					int? playerLevel = actor?.Session?.PlayerSession?.Level;
					result = Actor.NormalizePlayerLevel(playerLevel.GetValueOrDefault(1));
				}
			}
			return result;
		}
		
		/// <summary>Resolves a recipe cost at a level. A component whose count is driven by a curvetable charges the table's value at that level; a component with no curve keeps its flat count.</summary>
		private List<COBJ.ComponentStruct> ResolveRecipeCost(IEnumerable<COBJ.ComponentStruct> components, int level)
		{
			// A null component list returns null, which callers treat as no cost; an empty list
			// returns an empty list.
			bool noComponents = components == null;
			List<COBJ.ComponentStruct> result;
			if (noComponents)
			{
				result = null;
			}
			else
			{
				List<COBJ.ComponentStruct> list = new List<COBJ.ComponentStruct>();
				foreach (COBJ.ComponentStruct component in components)
				{
					uint count = component.Count;
					// A Curvetable of 0 means the component has no curve and keeps its flat Count.
					bool hasCurve = component.Curvetable > 0u;
					if (hasCurve)
					{
						// The curve table may be absent or hold no points; either way the flat
						// count is charged and a debug line is logged.
						CurveTable curveTable = this.world.FetchCurveTable(component.Curvetable);
						List<CurvePoint> curvePoints = ((curveTable != null) ? curveTable.curve : null);
						bool curveFound = curvePoints != null && curvePoints.Count > 0;
						if (curveFound)
						{
							// The interpolated value is rounded half away from zero and floored at
							// 0 before the uint cast. For example, 2.5 charges 3 and -0.4 charges
							// 0.
							count = (uint)Math.Max(0.0, Math.Round(curveTable.GetInterpolatedPointForLevel(level), MidpointRounding.AwayFromZero));
						}
						else
						{
							Logging.Write(LogLevel.Debug, "Recipe component 0x{0:X8}: curve table 0x{1:X8} missing; charging flat count {2}", new object[]
							{
								component.Component,
								component.Curvetable,
								component.Count
							});
						}
					}
					// Builds a new struct instead of changing the input, keeping the component and
					// curve IDs so callers can report shortages per component.
					list.Add(new COBJ.ComponentStruct
					{
						Component = component.Component,
						Count = count,
						Curvetable = component.Curvetable
					});
				}
				result = list;
			}
			return result;
		}
		
		/// <summary>Crafts a COBJ, attaches a mod to an item, or repairs an item; these share one request and are told apart by the request's repair flag and whether the item is held</summary>
		/// <remarks>A repair whose constructible resolves to no COBJ is handled as a repair-kit repair. Otherwise a repair is charged the COBJ's repair component, scaled by the item's level; a COBJ without a repair component repairs for free.</remarks>
		public void CreateConstructible(AccountSession session, WorkbenchNetRequestCreateConstructibleObjectMessage msg)
		{
			// Maps the message's constructible field to a COBJ form ID; 0 means none resolved, and
			// then only a repair request does anything, via a repair kit.
			uint cobjFormId = this.world.DataService.GetCOBJForm(msg.ConstructibleObject_FormID);
			bool noCobj = cobjFormId == 0U;
			if (noCobj)
			{
				if (msg.Repair)
				{
					this.RepairWithKit(session, msg.ItemId, 0U);
				}
			}
			else if (cobjFormId != 0U)
			{
				// Fetched without a null check, so the COBJ form ID from GetCOBJForm is expected
				// to resolve here.
				COBJ cobj = this.world.DataService.Get<COBJ>(cobjFormId);
				Logging.Write(LogLevel.Info, "Returned COBJ:{0}, CNAM:{1}, IDX:{2}", new object[]
				{
					cobjFormId.ToString("X"),
					cobj.Createdobject.ToString("X"),
					msg.ConstructibleObject_FormID.ToString()
				});
				// Mod handlers may cancel the craft. A cancel sends FAILED and returns before any
				// cost is computed or components are consumed.
				bool hasCraftHandlers = this.world.Mods?.Events.HasHandlers("craft") == true;
				if (hasCraftHandlers)
				{
					CraftEvent craftEvent = this.world.Mods.Events.Raise<CraftEvent>("craft", new CraftEvent(session.ActiveActor, cobjFormId, cobj.Createdobject, msg.Repair));
					if (craftEvent.cancelled)
					{
						Logging.Write(LogLevel.Info, "Craft {0} denied by a mod for actor {1}", new object[]
						{
							cobjFormId.ToString("X"),
							session.ActiveActor.EntityId.ToHex()
						});
						this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage item)
						{
							item.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_FAILED;
						}), null);
						return;
					}
				}
				ContainerInventoryState inventory = session.ActiveActor.Inventory;
				uint powerArmorStation = 0U;
				// ItemId 0 means a new craft. A nonzero ID absent from the pack is searched for on
				// the actor's power armor frames.
				bool notInPack = msg.ItemId != 0U && inventory.GetItem(msg.ItemId) == null;
				if (notInPack)
				{
					powerArmorStation = this.world.PowerArmor.FindFrameHoldingItem(session.ActiveActor, msg.ItemId);
					bool onFrame = powerArmorStation != 0U;
					if (onFrame)
					{
						// Once the item is found on a frame, every later lookup and update uses
						// the frame's inventory instead of the pack.
						inventory = this.world.Inventories.GetInventory(powerArmorStation, false);
					}
				}
				InventoryItemNetworkData costTarget = inventory.GetItem(msg.ItemId);
				// The cost level is resolved from the target item when one is held, so repairs and
				// mods are priced at that item's level.
				int costLevel = WorkshopNetworkManager.RecipeCostLevel(session.ActiveActor, costTarget, msg.ItemInstanceLevel);
				// A repair charges only the COBJ's repair component, and only when its Count is
				// above zero; otherwise the cost is null and the repair is free. Crafting and
				// modding charge all of the COBJ's Components.
				List<COBJ.ComponentStruct> cost = msg.Repair ? ((cobj.Repair != null && cobj.Repair.Count > 0U) ? this.ResolveRecipeCost(new COBJ.ComponentStruct[]
				{
					new COBJ.ComponentStruct
					{
						Component = cobj.Repair.Component,
						Count = cobj.Repair.Count,
						Curvetable = cobj.Repair.Curvetable
					}
				}, costLevel) : null) : this.ResolveRecipeCost(cobj.Components, costLevel);
				List<uint> craftingSources = this.world.Inventories.GetCraftingSources(session.ActiveActor);
				// A null or empty cost skips consumption entirely. ConsumeComponents returning
				// false over the crafting sources marks the craft as insufficient.
				bool insufficient = cost != null && cost.Count > 0 && !this.world.Inventories.ConsumeComponents(craftingSources, cost);
				if (insufficient)
				{
					Logging.Write(LogLevel.Info, "Craft {0} denied: insufficient components for actor {1}", new object[]
					{
						cobjFormId.ToString("X"),
						session.ActiveActor.EntityId.ToHex()
					});
					// Only for diagnosis: each needed component is compared with its available
					// count, and the ones falling short are logged. The reply stays FAILED either
					// way.
					foreach (COBJ.ComponentStruct component in from c in cost
					where c.Count > 0U
					select c)
					{
						uint availableComponentCount = this.world.Inventories.GetAvailableComponentCount(craftingSources, component.Component);
						bool isShort = availableComponentCount < component.Count;
						if (isShort)
						{
							Logging.Write(LogLevel.Trace, "Craft {0}: short on component 0x{1:X8} - needs {2} (level {3}), has {4} (pack + stash + scrapbox, loose pool + junk)", new object[]
							{
								cobjFormId.ToString("X"),
								component.Component,
								component.Count,
								costLevel,
								availableComponentCount
							});
						}
					}
					this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage item)
					{
						item.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_FAILED;
					}), null);
				}
				else
				{
					// A non-repair request whose item is not in the chosen inventory, including
					// ItemId 0, crafts a new item; every other request changes the held item.
					bool craftNew = !msg.Repair && inventory.GetItem(msg.ItemId) == null;
					if (craftNew)
					{
						// The success reply is queued before the crafted item is built and added.
						this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage item)
						{
							item.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_OP;
						}), null);
						List<ExtraDataBase> extraData = new List<ExtraDataBase>();
						List<ExtraDataObjectInstance.ItemMods> itemMods;
						// When the created object is an OMOD, the new item carries that mod
						// resolved for the client; otherwise it gets the created object's default
						// mods.
						bool createsMod = this.world.DataService.Get<OMOD>(cobj.Createdobject) != null;
						if (createsMod)
						{
							itemMods = new List<ExtraDataObjectInstance.ItemMods>();
							// A result of 0 means the mod did not resolve, which leaves the item
							// with an empty mod list.
							uint modFormId = this.world.OMODConstructor.ResolveModForClient(cobj.Createdobject);
							bool modResolved = modFormId != 0U;
							if (modResolved)
							{
								itemMods.Add(new ExtraDataObjectInstance.ItemMods
								{
									index = this.world.DataService.GetIndexOfoMod(modFormId),
									ModData_Disabled = false,
									ModData_Index = 0
								});
							}
						}
						else
						{
							itemMods = this.world.OMODConstructor.BuildDefaultItemMods(cobj.Createdobject);
						}
						// The request level is narrowed to short and the mod count to byte; a new
						// item always starts with a durability roll of 1 and, below, full health.
						ExtraDataObjectInstance extraDataObjectInstance = new ExtraDataObjectInstance
						{
							ExtraDataType = ExtraData.ItemMod,
							ItemIndex = 0,
							ItemInstanceLevel = (short)msg.ItemInstanceLevel,
							DurabilityRoll = 1f,
							ModList = itemMods,
							ModCount = (byte)itemMods.Count
						};
						extraData.Add(extraDataObjectInstance);
						extraData.Add(new ExtraDataHealth
						{
							ExtraDataType = ExtraData.Health,
							health = 1f
						});
						// Adds one of the created object to the actor; the extra data carries the
						// instance and health entries built above.
						this.world.Inventories.AddItem(session.ActiveActor.EntityId, cobj.Createdobject, 1, -2, false, ItemTransferReason.TRANSFER_SCRIPT, false, false, extraData, false, true, false, false, false, false);
						Logging.Write(LogLevel.Info, "Crafting item {0} for actor {1}", new object[]
						{
							msg.ToString(),
							session.ActiveActor.EntityId.ToHex()
						});
						// Story tellers and challenges are notified, then the "crafted" event is
						// raised. It fires after the item exists, so its handlers observe the
						// craft rather than deciding it.
						this.world.StoryTellers?.NotifyItemCrafted(session.ActiveActor, cobj.Createdobject);
						this.world.ChallengeManager?.OnItemCrafted(session.ActiveActor, cobj.Createdobject);
						bool hasCraftedHandlers = this.world.Mods?.Events.HasHandlers("crafted") == true;
						if (hasCraftedHandlers)
						{
							this.world.Mods.Events.Raise<CraftedEvent>("crafted", new CraftedEvent(session.ActiveActor, cobjFormId, cobj.Createdobject));
						}
					}
					else
					{
						// Looked up again in the chosen inventory, which may be a power armor
						// frame's.
						InventoryItemNetworkData target = inventory.GetItem(msg.ItemId);
						bool notHeld = target == null;
						if (!notHeld)
						{
							bool noExtraData = target.ExtraDataList == null;
							if (noExtraData)
							{
								target.ExtraDataList = new List<ExtraDataBase>();
							}
							// Any existing instance supplies the index, level and durability that
							// the rebuilt instance keeps.
							ExtraDataObjectInstance existingInstance = target.ExtraDataList.OfType<ExtraDataObjectInstance>().FirstOrDefault<ExtraDataObjectInstance>();
							if (msg.Repair)
							{
								// A COBJ repair always restores full health (1.0), whatever the
								// item's current health.
								target.ExtraDataList.RemoveAll((ExtraDataBase extra) => extra.ExtraDataType == ExtraData.Health);
								target.ExtraDataList.Add(new ExtraDataHealth
								{
									ExtraDataType = ExtraData.Health,
									health = 1f
								});
								this.world.ChallengeManager?.RecordStat(session.ActiveActor, "Items Repaired", 1u, ChallengeTarget.Form(target.ItemFormID));
							}
							else
							{
								// Mod attachment needs the created object to be an OMOD; otherwise
								// the request is logged and the method returns.
								OMOD omod = this.world.DataService.Get<OMOD>(cobj.Createdobject);
								bool notAMod = omod == null;
								if (notAMod)
								{
									Logging.Write(LogLevel.Debug, "Mod apply on item {0}: COBJ {1} created object {2} is not an OMOD", new object[]
									{
										msg.ItemId.ToHex(),
										cobjFormId.ToHex(),
										cobj.Createdobject.ToHex()
									});
									return;
								}
								List<uint> modForms = new List<uint>();
								bool includesAdded = false;
								// A non-collection OMOD with includes applies each included mod,
								// resolved for the client, in place of itself. Collections and
								// OMODs without includes apply the OMOD itself.
								bool notCollection = !omod.IsModCollection;
								if (notCollection)
								{
									List<OMOD.OmodInclude> includes = omod.Data?.Includes;
									bool hasIncludes = includes != null && includes.Count > 0;
									if (hasIncludes)
									{
										foreach (OMOD.OmodInclude include in includes)
										{
											bool hasMod = include.Mod > 0U;
											if (hasMod)
											{
												modForms.Add(this.world.OMODConstructor.ResolveModForClient(include.Mod));
											}
										}
										includesAdded = true;
									}
								}
								if (!includesAdded)
								{
									modForms.Add(this.world.OMODConstructor.ResolveModForClient(cobj.Createdobject));
								}
								// Drops forms that failed to resolve (returned 0) so they never
								// reach the wire index lookup.
								modForms.RemoveAll((uint f) => f == 0U);
								bool hasExistingMods = existingInstance != null && existingInstance.ModList != null && existingInstance.ModList.Count > 0;
								List<ExtraDataObjectInstance.ItemMods> newModList;
								if (hasExistingMods)
								{
									// The new forms go first, followed by the item's current mods
									// resolved from their wire indices. DedupeMods then chooses
									// which survive and logs each dropped form with its reason.
									List<uint> allForms = new List<uint>(modForms);
									foreach (ExtraDataObjectInstance.ItemMods template in existingInstance.ModList)
									{
										uint existingForm = this.world.DataService.GetOModFormByWireIndex(template.index);
										bool resolved = existingForm > 0U;
										if (resolved)
										{
											allForms.Add(existingForm);
										}
									}
									newModList = (from f in this.world.OMODConstructor.DedupeMods<uint>(allForms, (uint f) => f, delegate(uint f, string reason)
									{
										Logging.Write(LogLevel.Info, "Mod apply on item {0}: dropping OMOD {1} ({2})", new object[]
										{
											msg.ItemId.ToHex(),
											f.ToHex(),
											reason
										});
									})
									select new ExtraDataObjectInstance.ItemMods
									{
										index = this.world.DataService.GetIndexOfoMod(f),
										ModData_Disabled = false,
										ModData_Index = 0
									}).ToList<ExtraDataObjectInstance.ItemMods>();
								}
								else
								{
									// An item with no mods yet builds its list from the item
									// form's own mod layout with the new forms applied through
									// BuildItemModsWithOverrides.
									newModList = this.world.OMODConstructor.BuildItemModsWithOverrides(target.ItemFormID, modForms);
								}
								// Keeps the existing instance's index, level and durability.
								// Without one it uses 0, the requested level and 1.
								ExtraDataObjectInstance newInstance = new ExtraDataObjectInstance
								{
									ExtraDataType = ExtraData.ItemMod,
									ItemIndex = ((existingInstance != null) ? existingInstance.ItemIndex : (ushort)0),
									ItemInstanceLevel = ((existingInstance != null) ? existingInstance.ItemInstanceLevel : ((short)msg.ItemInstanceLevel)),
									DurabilityRoll = ((existingInstance != null) ? existingInstance.DurabilityRoll : 1f),
									ModList = newModList,
									ModCount = (byte)newModList.Count
								};
								bool hadInstance = existingInstance != null;
								if (hadInstance)
								{
									// The first instance found is swapped for the rebuilt one.
									target.ExtraDataList.Remove(existingInstance);
								}
								target.ExtraDataList.Add(newInstance);
								target.InstancedItem = true;
								this.world.ChallengeManager?.RecordStat(session.ActiveActor, "Items Modded", 1u, ChallengeTarget.Form(target.ItemFormID));
								this.world.ChallengeManager?.RecordStat(session.ActiveActor, "Mod Attached", 1u, ChallengeTarget.Form(cobj.Createdobject));
							}
							// Sends the change through whichever inventory holds the item, the
							// pack or the frame.
							inventory.ItemUpdate(target, LargeDataInventoryUpdate.OperationTypes.Change);
							bool atPowerArmorStation = powerArmorStation != 0U;
							if (atPowerArmorStation)
							{
								// Items on a power armor frame also trigger a full sync of the
								// frame container for this session.
								this.world.Inventories.SendContainerFullSync(session, powerArmorStation, 0, true);
								Logging.Write(LogLevel.Info, "Power armor station: {0} piece {1} ({2}) on frame {3}", new object[]
								{
									msg.Repair ? "repaired" : "modded",
									msg.ItemId.ToHex(),
									target.ItemFormID.ToHex(),
									powerArmorStation.ToHex()
								});
							}
							// OP confirms the repair or mod attachment.
							this.world.QueueService.Queue(session, MessageTransformer.New<WorkbenchNetCreateConstructibleObjectResponseMessage>(delegate(WorkbenchNetCreateConstructibleObjectResponseMessage resp)
							{
								resp.Result = CreateConstructibleObjectResponse.CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_OP;
							}), null);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Answers each workbench permission request with All_PERMISSIONS for the requested
		/// workbench ID; nothing from the session is checked.
		/// </summary>
		public void WorkshopNetwork_RequestPermissionsForWorkbench(AccountSession session, WorkshopNetwork_RequestPermissionsForWorkbenchMsg msg)
		{
			this.world.QueueService.Queue(session, MessageTransformer.New<WorkshopNetwork_PermissionsForWorkbenchReceiptMsg>(delegate(WorkshopNetwork_PermissionsForWorkbenchReceiptMsg item)
			{
				item.WorkshopID = msg.WorkbenchID;
				item.Permissions = (ulong)WorkshopPermissions.All_PERMISSIONS;
			}), null);
		}

		/// <summary>
		/// True only in a Babylon world for a nonzero ID that is the match's selected map or
		/// appears in ModMapPool. A missing manager, match or state compares against 0, which a
		/// nonzero ID never equals.
		/// </summary>
		public bool IsBabylonWorkshop(uint workshopId)
		{
			return this.world.WorldType == WorldTypes.Babylon && workshopId != 0U && (workshopId == (this.world.BabylonManager?.Match?.State?.SelectedMap ?? 0) || BabylonConstants.ModMapPool.Contains(workshopId));
		}

	}
}
