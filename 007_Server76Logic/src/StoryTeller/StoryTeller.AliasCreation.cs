/*
 * Resolves and creates the references behind a quest's aliases. Location aliases with conditions
 * are filled by testing every loaded LCTN record and picking one matching record at random.
 * Reference aliases come from three sources: the start event's members, refs linked to an already
 * filled anchor alias, or an NPC or item spawned at a create-at alias. Spawned actors are recorded
 * in createdAliasActors and resolvedPositions, collection aliases can gain extra squad members,
 * and authored items go into inventory holders. Several methods call TryFillAliasFromPlan first so
 * that an anchor alias is filled before its entity is read.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;

namespace Server76.Logic.StoryTeller;

public sealed partial class StoryTeller
{
	/// <summary>
	/// Returns 0 as "no pick" when the alias has no conditions or there is no data service. It also
	/// returns 0 when any condition uses a function outside the supported set. On success the
	/// chosen LCTN is stored in the plan and its FormID is returned.
	/// </summary>
	private uint ResolveConditionalLocationAlias(uint aliasId)
	{
		LocationAlias locationAlias = plan.LocationAliasDef(aliasId);
		if (locationAlias?.Conditions == null || locationAlias.Conditions.Count == 0)
		{
			return 0u;
		}
		if (world.DataService == null)
		{
			return 0u;
		}
		// Only these five functions can be answered from an LCTN record alone, so a single
		// unsupported condition makes the whole alias unresolvable here instead of being partly
		// evaluated.
		HashSet<PapyrusFunctionIndex> supported = new HashSet<PapyrusFunctionIndex>
		{
			PapyrusFunctionIndex.GetInCurrentLocation, PapyrusFunctionIndex.LocationHasKeyword, PapyrusFunctionIndex.LocationHasRefType, PapyrusFunctionIndex.GetIsEditorLocation, PapyrusFunctionIndex.GetIsEditorLocationExact
		};
		if (locationAlias.Conditions.Any((ConditionsStruct condition) => !supported.Contains((PapyrusFunctionIndex)condition.Function)))
		{
			return 0u;
		}
		// Candidates are sorted by FormID so the list order is stable and the random index below
		// is the only source of variation between runs.
		List<LCTN> list = (from location in world.DataService.GetAll<LCTN>()
			where location != null && location.FormID != 0
			where QuestConditions.All(locationAlias.Conditions, CurrentStage, stagesDone, Active, false, (ConditionsStruct condition) => EvaluateLocationAliasCondition(location, condition))
			orderby location.FormID
			select location).ToList();
		if (list.Count == 0)
		{
			Logging.Write(LogLevel.None, "StoryTeller: {0} location alias 0x{1:X} ({2}) found no LCTN matching {3} CTDA condition(s)", QuestIndex, aliasId, locationAlias.Name, locationAlias.Conditions.Count);
			return 0u;
		}
		// With three matches, for example, Next(3) yields 0, 1 or 2, and each record is equally
		// likely.
		LCTN candidate = list[Random.Shared.Next(list.Count)];
		plan.SetLocationFor(aliasId, candidate.FormID);
		Logging.Write(LogLevel.None, "StoryTeller: {0} location alias 0x{1:X} ({2}) selected 0x{3:X8} ({4}) from {5} matching LCTN(s)", QuestIndex, aliasId, locationAlias.Name, candidate.FormID, candidate.EditorId, list.Count);
		return candidate.FormID;
	}

	/// <summary>
	/// Maps each supported function to 1 for true and 0 for false, and returns null for any other
	/// function; QuestConditions.All receives these values per condition.
	/// </summary>
	private float? EvaluateLocationAliasCondition(LCTN candidate, ConditionsStruct condition)
	{
		switch ((PapyrusFunctionIndex)condition.Function)
		{
		case PapyrusFunctionIndex.GetInCurrentLocation:
			// True when the candidate is the parameter location itself or has it somewhere up its
			// Parentlocation chain.
			if (!LocationIsOrDescendsFrom(candidate.FormID, condition.Paramone))
			{
				return 0f;
			}
			return 1f;
		case PapyrusFunctionIndex.LocationHasKeyword:
			if (candidate.Keywordslist?.Keywords?.Contains(condition.Paramone) != true)
			{
				return 0f;
			}
			return 1f;
		case PapyrusFunctionIndex.LocationHasRefType:
			// True when the data service reports at least one marker of the given ref type inside
			// the candidate location.
			if (world.DataService.GetLocationRefTypeMarkers(candidate.FormID, new uint[] { condition.Paramone }).Count <= 0)
			{
				return 0f;
			}
			return 1f;
		case PapyrusFunctionIndex.GetIsEditorLocation:
		// Both editor-location variants compare FormIDs exactly here, with no walk up the parent
		// chain.
		case PapyrusFunctionIndex.GetIsEditorLocationExact:
			if (candidate.FormID != condition.Paramone)
			{
				return 0f;
			}
			return 1f;
		default:
			return null;
		}
	}

	/// <summary>
	/// Walks parent links for at most 16 steps, stopping at 0 (no record or no parent) or at a
	/// record that is its own parent. For the chain A→B→C with ancestor C, A and B fail and C
	/// matches at depth 2; the depth cap also ends longer cycles.
	/// </summary>
	private bool LocationIsOrDescendsFrom(uint location, uint ancestor)
	{
		for (int depth = 0; depth < 16 && location != 0; depth++)
		{
			if (location == ancestor)
			{
				return true;
			}
			uint parent = world.DataService.Get<LCTN>(location)?.Parentlocation ?? 0;
			if (parent == location)
			{
				break;
			}
			location = parent;
		}
		return false;
	}

	private uint ResolveFromEventRef(RefAlias aliasDef)
	{
		return ResolveEventMember(aliasDef.FromEventData);
	}

	/// <summary>
	/// R1 and R2 map to the event's object refs, while R3 and R4 both map to the event actor's
	/// entity. An unknown member or uint.MaxValue comes back as 0.
	/// </summary>
	private uint ResolveEventMember(string member)
	{
		StoryManagerEventData startEvent = StartEvent;
		if (startEvent == null || string.IsNullOrEmpty(member))
		{
			return 0u;
		}
		uint result = member switch
		{
			"R1" => startEvent.objectRefID1, 
			"R2" => startEvent.objectRefID2, 
			"R3" => startEvent.actor?.EntityId ?? 0, 
			"R4" => startEvent.actor?.EntityId ?? 0, 
			_ => 0u, 
		};
		if (result != uint.MaxValue)
		{
			return result;
		}
		return 0u;
	}

	/// <summary>
	/// Fills the NearAlias anchor first, then takes the first passing ref linked to the anchor's
	/// entity. If none passes, it retries around the start event's first object ref, provided that
	/// ref is valid and differs from the anchor. The chosen ref goes into usedNearFillRefs so later
	/// near-fill aliases skip it.
	/// </summary>
	private uint ResolveNearAliasRef(uint aliasId, RefAlias aliasDef)
	{
		int? nearAlias = aliasDef.NearAlias;
		int anchorAliasId;
		// A missing or negative NearAlias means there is no anchor to search around.
		if (!nearAlias.HasValue || (anchorAliasId = nearAlias.GetValueOrDefault()) < 0)
		{
			return 0u;
		}
		if (!TryFillAliasFromPlan((uint)anchorAliasId) || !aliases.TryGetValue((uint)anchorAliasId, out var anchor) || anchor.EntityId == 0 || anchor.EntityId == uint.MaxValue)
		{
			return 0u;
		}
		uint clusterRef = anchor.EntityId;
		uint refId = PickLinkedRef(clusterRef, aliasDef);
		string via = "linked";
		if (refId == 0)
		{
			uint trigger = StartEvent?.objectRefID1 ?? 0;
			if (trigger != 0 && trigger != uint.MaxValue && trigger != clusterRef)
			{
				refId = PickLinkedRef(trigger, aliasDef);
				via = "trigger-cluster";
			}
		}
		if (refId != 0)
		{
			usedNearFillRefs.Add(refId);
			Logging.Write(LogLevel.None, "StoryTeller: {0} near-fill alias 0x{1:X} ({2}) -> ref 0x{3:X8} (anchor alias 0x{4:X} ref 0x{5:X8}, {6})", QuestIndex, aliasId, plan.AliasName(aliasId), refId, anchorAliasId, clusterRef, via);
		}
		else
		{
			Logging.Write(LogLevel.None, "StoryTeller: {0} near-fill alias 0x{1:X} ({2}) found NO candidate linked to 0x{3:X8} passing its {4} condition(s) [{5}]", QuestIndex, aliasId, plan.AliasName(aliasId), clusterRef, aliasDef.Conditions?.Count ?? 0, string.Join(",", (aliasDef.Conditions ?? new List<ConditionsStruct>()).Select((ConditionsStruct c) => ((PapyrusFunctionIndex)c.Function).ToString())));
		}
		return refId;
	}

	/// <summary>
	/// Returns the first passing ref in the order the ESM returns them, skipping the cluster ref
	/// itself and any ref already taken by an earlier near-fill.
	/// </summary>
	private uint PickLinkedRef(uint clusterRef, RefAlias aliasDef)
	{
		foreach (TESObjectREFR r in world.ESM?.GetRawRefsLinkingTo(clusterRef) ?? Enumerable.Empty<TESObjectREFR>())
		{
			if (r.FormId != clusterRef && !usedNearFillRefs.Contains(r.FormId) && CandidatePassesAliasConditions(r.FormId, aliasDef))
			{
				return r.FormId;
			}
		}
		return 0u;
	}

	/// <summary>
	/// No conditions means pass. Otherwise a synthetic event is built with the candidate as
	/// subject, plus resolvers so conditions can refer to other aliases and to collection counts.
	/// </summary>
	private bool CandidatePassesAliasConditions(uint candidateRef, RefAlias aliasDef)
	{
		List<ConditionsStruct> conditions = aliasDef?.Conditions;
		if (conditions == null || conditions.Count == 0)
		{
			return true;
		}
		StoryManagerEventData candidateEvent = new StoryManagerEventData
		{
			subjectRefId = candidateRef,
			actor = Owner?.ActiveActor,
			aliasRefResolver = AliasReferenceFormId,
			refCollectionCountResolver = RefCollectionCount,
			QuestInstanceId = InstanceID
		};
		return world.StoryManager.CheckConditions(conditions, candidateEvent, 0u, 0u, true);
	}

	/// <summary>
	/// Returns null for non-collection aliases. Otherwise it counts 1 for a valid main entity plus
	/// each extra actor that still exists and is not Deleted; a filled alias with three extras, one
	/// deleted, gives 3.
	/// </summary>
	internal int? RefCollectionCount(uint aliasId)
	{
		if (!plan.IsCollectionAlias(aliasId))
		{
			return null;
		}
		int count = ((GetAliasEntityId(aliasId) is var entityId && entityId != 0 && entityId != uint.MaxValue) ? 1 : 0);
		if (collectionExtraActors.TryGetValue(aliasId, out var extras))
		{
			count += extras.Count((uint id) => world.ActorManager.GetActor(id) is Actor { Deleted: false });
		}
		return count;
	}

	/// <summary>
	/// Conditions get the instanced object's originalFormID when it has one, otherwise the alias's
	/// entity ID itself; unfilled or invalid aliases give 0.
	/// </summary>
	internal uint AliasReferenceFormId(uint aliasId)
	{
		if (!TryFillAliasFromPlan(aliasId))
		{
			return 0u;
		}
		if (!aliases.TryGetValue(aliasId, out var alias) || alias.EntityId == 0 || alias.EntityId == uint.MaxValue)
		{
			return 0u;
		}
		TesObject instance = world.ObjectManager?.TryGet(alias.EntityId);
		if (instance == null || instance.originalFormID <= 0)
		{
			return alias.EntityId;
		}
		return instance.originalFormID;
	}

	/// <summary>
	/// Read-only view keyed by alias ID, holding the entity ID of the actor spawned for that alias.
	/// </summary>
	public IReadOnlyDictionary<uint, uint> CreatedAliasActors => createdAliasActors;

	/// <summary>
	/// Returns true only when an NPC or world item was spawned for the alias. The low 31 bits of
	/// CreateAtAlias hold the anchor alias ID, and the top bit asks for the object to go inside
	/// that alias's container: 0x80000005 means alias 5, in its container. Any exception is logged
	/// and reported as false.
	/// </summary>
	private bool TryCreateAliasReference(uint aliasId, RefAlias aliasDef)
	{
		try
		{
			if (plan.ObjectMinePlacement?.ContainerAlias == aliasId)
			{
				return false;
			}
			// A shared instance only creates references on its world owner.
			if (SharedInstance && !sharedWorldOwner)
			{
				return false;
			}
			uint createObject = aliasDef.CreateObject.GetValueOrDefault();
			uint createAliasId = aliasDef.CreateAtAlias.GetValueOrDefault() & 0x7FFFFFFF;
			bool createInAliasContainer = (aliasDef.CreateAtAlias.GetValueOrDefault() & 0x80000000u) != 0;
			if (createObject == 0)
			{
				return false;
			}
			if (!TryFillAliasFromPlan(createAliasId) || !aliases.TryGetValue(createAliasId, out var anchor) || anchor.EntityId == 0 || anchor.EntityId == uint.MaxValue)
			{
				Logging.Write(LogLevel.None, "StoryTeller: {0} create-ref alias 0x{1:X} ({2}): create-at alias 0x{3:X} is unfilled", QuestIndex, aliasId, plan.AliasName(aliasId), createAliasId);
				return false;
			}
			if (createInAliasContainer && IsInventoryHolder(anchor.EntityId))
			{
				// createInAliasesDone stops the item from being added twice and is cleared on
				// failure so a later call can retry. The method still returns false because no
				// alias is filled by this path.
				if (createInAliasesDone.Add(aliasId))
				{
					world.Inventories.GetItemsFor(anchor.EntityId, 0, null);
					uint addedNow = world.Inventories.AddItem(anchor.EntityId, createObject, 1, -2, true, ItemTransferReason.FillRef, false, false, null, playSound: false);
					if (addedNow == 0)
					{
						createInAliasesDone.Remove(aliasId);
					}
					Logging.Write(LogLevel.None, "StoryTeller: {0} create-IN alias 0x{1:X} ({2}): {5} item 0x{3:X8} to container 0x{4:X8}", QuestIndex, aliasId, plan.AliasName(aliasId), createObject, anchor.EntityId, (addedNow != 0) ? "added" : "FAILED to add");
				}
				return false;
			}
			Vector3? position = ResolvePosition(anchor.EntityId);
			if (!position.HasValue)
			{
				return false;
			}
			// The anchor's raw parent object decides the spawn cell: an interior CELL is used
			// directly, and anything else falls back to the Appalachia worldspace value.
			uint location = 0u;
			TESObjectREFR anchorRef = world.ESM?.GetRawForm(anchor.EntityId) as TESObjectREFR;
			if (anchorRef != null)
			{
				location = anchorRef.SourceNode.ParentObjectFormId;
			}
			CELL locationCell = ((location != 0) ? world.DataService.Get<CELL>(location) : null);
			uint createCell = ((locationCell != null && locationCell.Flags.HasFlag(CellFlags.IsInteriorCell)) ? location : WorldStateService.Appalachia);
			// Base data comes from the NPC record, or else from rolling the levelled NPC list for
			// the chosen cell. When neither yields data, the object is tried as a placed world
			// item.
			NPCBaseDataModel baseData = world.DataService.GetNPCBaseData(createObject) ?? world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(createObject), createCell);
			if (baseData == null)
			{
				if (TryCreateAliasWorldItem(aliasId, createObject, position.Value, createCell))
				{
					return true;
				}
				Logging.Write(LogLevel.None, "StoryTeller: {0} create-ref alias 0x{1:X} ({2}): base 0x{3:X8} is not an NPC_/LVLN/item — skipped", QuestIndex, aliasId, plan.AliasName(aliasId), createObject);
				return false;
			}
			// Race, NPC and template enums are parsed from hex-suffixed names; failed parses keep
			// default values, and a missing template falls back to the NPC itself.
			Enum.TryParse<RaceList>("RACE_" + global::Server76.Common.TypeHelpers.ToHex(baseData.RaceID), out var race);
			Enum.TryParse<NPCs>("NPC_" + global::Server76.Common.TypeHelpers.ToHex(baseData.FormID), out var npc);
			if (!Enum.TryParse<NPCs>("NPC_" + global::Server76.Common.TypeHelpers.ToHex(baseData.DefaultTemplateID), out var template))
			{
				template = npc;
			}
			List<uint> aliasPackages = aliasDef.Packages;
			// OwningQuestFormId is set only when the alias carries packages, while
			// OwningQuestStage is always the current stage.
			NPCDefinition npcDefinition = new NPCDefinition
			{
				achrID = 0u,
				npcID = baseData.FormID,
				npc = npc,
				templateNPC = template,
				race = race,
				Name = (string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName),
				position = position.Value,
				spawnlocationCell = createCell,
				realCellID = location,
				AliasPackages = aliasPackages,
				OwningQuestFormId = ((aliasPackages != null && aliasPackages.Count > 0) ? QuestFormID : 0u),
				OwningQuestStage = CurrentStage
			};
			Actor actor = world.NPCDataHelper.BuildNPC(npcDefinition, false, false);
			if (actor == null)
			{
				return false;
			}
			// The actor and its position are recorded, and StartsDead is applied before FillAlias.
			// Default items from the NPC_ record are added next, and squad spawning comes last.
			createdAliasActors[aliasId] = actor.EntityId;
			resolvedPositions[actor.EntityId] = position.Value;
			ApplyAliasStartsDead(aliasId, actor);
			FillAlias(aliasId, actor.EntityId);
			List<NPC_.DefaultItems> defaultItems = world.DataService.Get<NPC_>(baseData.FormID)?.Items;
			if (defaultItems != null && defaultItems.Count > 0)
			{
				AddAuthoredItems(actor.EntityId, defaultItems.Select((NPC_.DefaultItems entry) => (ItemId: entry.ItemId, entry.Count)));
			}
			Logging.Write(LogLevel.None, "StoryTeller: {0} create-ref alias 0x{1:X} ({2}) spawned 0x{3:X8} (base 0x{4:X8} '{5}') at alias 0x{6:X} pos {7}", QuestIndex, aliasId, plan.AliasName(aliasId), actor.EntityId, baseData.FormID, npcDefinition.Name, createAliasId, position.Value);
			SpawnCollectionSquad(aliasId, npcDefinition, position.Value, createCell);
			return true;
		}
		catch (Exception ex)
		{
			Logging.Write(LogLevel.None, "StoryTeller: {0} create-ref alias 0x{1:X} failed: {2}", QuestIndex, aliasId, ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Kills a living spawned actor when any script on the alias has StartsDead set, disabling its
	/// AI before marking it dead.
	/// </summary>
	private void ApplyAliasStartsDead(uint aliasId, Actor actor)
	{
		if (actor == null || actor.IsDead)
		{
			return;
		}
		QuestAliasScript dyingScript = plan.AliasScriptWhere(aliasId, (QuestAliasScript s) => s.StartsDead);
		if (dyingScript != null)
		{
			actor.AI?.SetDisabled();
			actor.SetDead("alias script StartsDead");
			Logging.Write(LogLevel.None, "StoryTeller: {0} alias 0x{1:X} spawned 0x{2:X8} dead ({3} StartsDead)", QuestIndex, aliasId, actor.EntityId, dyingScript.Name);
		}
	}

	/// <summary>
	/// Runs only for collection aliases that were filled explicitly or are listed in the plan's
	/// assault rule as attacker or defender.
	/// </summary>
	private void SpawnCollectionSquad(uint aliasId, NPCDefinition template, Vector3 center, uint location)
	{
		if (!plan.IsCollectionAlias(aliasId))
		{
			return;
		}
		bool explicitFill = explicitCollectionFills.Contains(aliasId);
		if (!explicitFill)
		{
			QuestAssaultRule rule = plan.AssaultRule;
			if (rule == null || (!rule.AttackerAliases.Contains(aliasId) && !rule.DefenderAliases.Contains(aliasId)))
			{
				return;
			}
		}
		QuestAliasScript script = plan.AliasScriptWhere(aliasId, (QuestAliasScript s) => s.MinimumCount > 0 || s.SpawnMapCenterAlias >= 0);
		byte? maxInitialFillCount = def?.RefCollectionAliases?.FirstOrDefault((RefCollectionAlias c) => c.Id == aliasId)?.MaxInitialFillCount;
		// The target size is the larger of MaxInitialFillCount and the script's MinimumCount,
		// capped at 8. A target of 1 or less means no extras, and the loop from index 1 builds
		// target minus one members.
		int desired = maxInitialFillCount ?? 0;
		desired = Math.Max(desired, script?.MinimumCount ?? 0);
		if (desired <= 1)
		{
			return;
		}
		desired = Math.Min(desired, 8);
		// The ring's center moves to the SpawnMapCenterAlias entity's recorded position when that
		// alias is filled and positioned.
		if (script != null && script.SpawnMapCenterAlias >= 0 && aliases.TryGetValue((uint)script.SpawnMapCenterAlias, out var centerAlias) && centerAlias.EntityId != 0 && centerAlias.EntityId != uint.MaxValue && resolvedPositions.TryGetValue(centerAlias.EntityId, out var centerPos))
		{
			center = centerPos;
		}
		if (!collectionExtraActors.TryGetValue(aliasId, out var extras))
		{
			extras = (collectionExtraActors[aliasId] = new List<uint>());
		}
		for (int index = 1; index < desired; index++)
		{
			// Members sit on a 300-unit circle at index × 2π/desired. With desired 4, offsets are
			// (0, 300), (−300, 0) and (0, −300) from the center, all at the center's height.
			double angle = index * (Math.PI * 2.0 / desired);
			Vector3 offset = new Vector3(center.X + (float)(Math.Cos(angle) * 300.0), center.Y + (float)(Math.Sin(angle) * 300.0), center.Z);
			NPCDefinition memberDefinition = new NPCDefinition
			{
				achrID = 0u,
				npcID = template.npcID,
				npc = template.npc,
				templateNPC = template.templateNPC,
				race = template.race,
				Name = template.Name,
				position = offset,
				spawnlocationCell = location,
				realCellID = template.realCellID,
				AliasPackages = template.AliasPackages,
				OwningQuestFormId = template.OwningQuestFormId,
				OwningQuestStage = template.OwningQuestStage
			};
			Actor extra = world.NPCDataHelper.BuildNPC(memberDefinition, false, false);
			if (extra != null)
			{
				extras.Add(extra.EntityId);
				resolvedPositions[extra.EntityId] = offset;
				MonitorAlias(aliasId, extra.EntityId);
			}
		}
		if (extras.Count > 0)
		{
			Logging.Write(LogLevel.None, "StoryTeller: {0} spawned {1} extra squad member(s) for collection alias 0x{2:X}", QuestIndex, extras.Count, aliasId);
		}
	}

	/// <summary>
	/// Places an alias's authored container items at most once per alias, and only into a valid
	/// entity that can hold an inventory.
	/// </summary>
	private void PopulateAliasContainerItems(uint aliasId, uint entityId)
	{
		if (entityId != 0 && entityId != uint.MaxValue)
		{
			RefAlias refAlias = plan.RefAliasDef(aliasId);
			if (refAlias != null && refAlias.ContainerItems.Count != 0 && aliasItemsPopulated.Add(aliasId) && IsInventoryHolder(entityId))
			{
				AddAuthoredItems(entityId, refAlias.ContainerItems);
				Logging.Write(LogLevel.None, "StoryTeller: {0} placed {1} authored item entry(ies) into alias 0x{2:X} ref 0x{3:X8}", QuestIndex, refAlias.ContainerItems.Count, aliasId, entityId);
			}
		}
	}

	/// <summary>
	/// The owner's player level, or 1 when absent, is normalized and used for levelled rolls. Item
	/// ID 0 is skipped and a count of 0 or less counts as 1. An LVLI is rolled once per unit, while
	/// other items are added in one call.
	/// </summary>
	private void AddAuthoredItems(uint entityId, IEnumerable<(uint ItemId, int Count)> items)
	{
		int level = Actor.NormalizePlayerLevel(OwnerActor?.Session?.PlayerSession?.Level ?? 1);
		foreach (var item in items)
		{
			uint itemBase = item.ItemId;
			if (itemBase != 0)
			{
				int amount = ((item.Count > 0) ? item.Count : 1);
				if (world.DataService.Get<LVLI>(itemBase) is LVLI levelledItemList)
				{
					for (int i = 0; i < amount; i++)
					{
						world.Inventories.ProcessLeveledItemList(levelledItemList, entityId, level);
					}
				}
				else
				{
					world.Inventories.AddItem(entityId, itemBase, amount, -2, true, ItemTransferReason.FillRef, false, false, null, playSound: false);
				}
			}
		}
	}

	/// <summary>
	/// Actors always hold inventories. An instanced object qualifies when its reference form's
	/// signature is CONT, and otherwise the raw ESM ref's base object signature decides.
	/// </summary>
	private bool IsInventoryHolder(uint refId)
	{
		if (world.ActorManager.HasActor(refId))
		{
			return true;
		}
		TesObject instanced = world.ObjectManager[refId];
		if (instanced != null)
		{
			ESMFormIDToSignature signature = world.DataService.GetSignatureByFormID(instanced.ReferenceFormID);
			if (signature == null)
			{
				return false;
			}
			return signature.Signature == WorldSpaceSignature.CONT;
		}
		uint baseForm = (world.ESM?.GetRawForm(refId) as TESObjectREFR)?.BaseObjectFormId ?? 0;
		if (baseForm == 0)
		{
			return false;
		}
		ESMFormIDToSignature baseSignature = world.DataService.GetSignatureByFormID(baseForm);
		if (baseSignature == null)
		{
			return false;
		}
		return baseSignature.Signature == WorldSpaceSignature.CONT;
	}

	/// <summary>
	/// Tags a spawned item as a quest item when it is one of the taggable types and any alias of
	/// this active, non-server-owned quest holds its entity.
	/// </summary>
	public void NotifyWorldObjectSpawned(TesObject spawned)
	{
		if (!Active || ServerOwned || spawned == null || !IsTaggablePlacedItem(spawned))
		{
			return;
		}
		foreach (Alias alias in aliases.Values)
		{
			if (alias.EntityId == spawned.EntityId)
			{
				MarkQuestItem(spawned);
				break;
			}
		}
	}

	/// <summary>
	/// Adds this instance ID to the component's list only once, so several quest instances can tag
	/// the same item without duplicates.
	/// </summary>
	private void MarkQuestItem(TesObject item)
	{
		item.IsQuestItem = true;
		item.EnableComponent<TESObjectREFRQuestItemSnapshotComponent>();
		item.UpdateComponent<TESObjectREFRQuestItemSnapshotComponent>(delegate(TESObjectREFRQuestItemSnapshotComponent component)
		{
			component.MasterDisabled = false;
			if (component.QuestInstanceIDs == null)
			{
				component.QuestInstanceIDs = new List<uint>();
			}
			if (!component.QuestInstanceIDs.Contains(InstanceID))
			{
				component.QuestInstanceIDs.Add(InstanceID);
			}
		});
	}

	/// <summary>
	/// Only these nine item form types can be tagged; everything else, including null, returns
	/// false.
	/// </summary>
	private static bool IsTaggablePlacedItem(TesObject spawned)
	{
		if (spawned != null)
		{
			return spawned.FormType switch
			{
				WorldSpaceSignature.ALCH => true, 
				WorldSpaceSignature.AMMO => true, 
				WorldSpaceSignature.ARMO => true, 
				WorldSpaceSignature.BOOK => true, 
				WorldSpaceSignature.INGR => true, 
				WorldSpaceSignature.KEYM => true, 
				WorldSpaceSignature.MISC => true, 
				WorldSpaceSignature.NOTE => true, 
				WorldSpaceSignature.WEAP => true, 
				_ => false, 
			};
		}
		return false;
	}
}
