/*
 * Runs a supply drop. When the story starts, it turns the CenterMarker alias into a world
 * position, spawns a vertibot well away from that point, and arms a timer. When the timer fires,
 * its callback spawns a crate at the same position and advances the stage. If the marker can't be
 * filled or has no position, the quest goes to the NoDropTargetStage stage and nothing spawns. The
 * completionTimer field links start and finish: DeliverDrop clears it when the timer fires, and
 * OnStoryFinishing deletes it if the quest ends first.
 */
using System;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class RE_SceneKMK02 : StoryTellerQuestBase
{
	/// <summary>
	/// Vertibot NPC form, also used as its resource ID and to build the enum name parsed in
	/// SpawnVertibot.
	/// </summary>
	private const uint VertibotBase = 0x4049;
	private const double FlightSeconds = 8.0;
	/// <summary>
	/// Pending delivery timer handle; 0 means no timer is pending.
	/// </summary>
	private uint completionTimer;
	private uint crateEntity;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode256;
		base.Init(eventData);
	}

	internal override void OnStoryStarted()
	{
		// AliasNamed returns uint.MaxValue for a missing alias; either that or a failed fill from
		// the plan sends the quest to the fallback stage.
		uint markerAliasId = Story.AliasNamed("CenterMarker");
		if (markerAliasId == uint.MaxValue ||
			!Story.TryFillAliasFromPlan(markerAliasId))
		{
			Story.SetStage((ushort)Story.BoundInt("NoDropTargetStage", 500), true);
			return;
		}
		uint markerEntityId = Story.GetAliasEntityId(markerAliasId);
		// A marker entity whose position can't be resolved takes the same fallback.
		var position = Story.ResolvePosition(markerEntityId);
		if (!position.HasValue)
		{
			Story.SetStage((ushort)Story.BoundInt("NoDropTargetStage", 500), true);
			return;
		}
		uint dropPointAliasId = Story.AliasNamed("SupplyDropPoint");
		if (dropPointAliasId != uint.MaxValue)
		{
			Story.FillAlias(dropPointAliasId, markerEntityId);
		}
		ushort startStage =
			(ushort)Story.BoundInt("DropStartStage", 20);
		// Moves forward only: a zero stage is skipped, and a quest already at or past it (e.g.
		// stage 30 against 20) keeps its stage.
		if (startStage != 0 && Story.CurrentStage < startStage)
		{
			Story.SetStage(startStage, true);
		}
		// SpawnVertibot returns silently on failure, so the timer and crate still follow without a
		// vertibot.
		SpawnVertibot(position.Value);
		completionTimer = Story.World.TimerService.CreateTimer(
			FlightSeconds,
			_ => DeliverDrop(position.Value),
			false,
			true,
			false);
	}

	internal override void OnStoryFinishing(bool failed)
	{
		if (completionTimer != 0)
		{
			Story.World.TimerService.Delete(completionTimer);
			completionTimer = 0;
		}
	}

	private void DeliverDrop(Vector3 position)
	{
		// Cleared first so OnStoryFinishing won't try to delete a timer that has already fired.
		completionTimer = 0;
		if (!Story.Active)
		{
			return;
		}
		uint crateBase = Story.BoundForm("AirDropContainer");
		// With no bound crate form the drop is abandoned and the stage stays where it is.
		if (crateBase == 0)
		{
			return;
		}
		uint serial = Story.World.GetPoolId(PoolTypes.ENTITY);
		TesObject crate = Story.World.ObjectManager.CreateAndSpawnObject(
			serial,
			crateBase,
			crateBase,
			1f,
			default,
			position,
			Story.OwnerActor?.LocationId ?? WorldStateService.Appalachia,
			1,
			0,
			0,
			false,
			false,
			0,
			false,
			0,
			0,
			false,
			0,
			0,
			false,
			false,
			500,
			false,
			false,
			LockLevel.None,
			false,
			false,
			false,
			default,
			WorldSpaceSignature.None,
			null,
			null,
			QuestIndex,
			true);
		if (crate == null)
		{
			return;
		}
		crate.IsQuestItem = true;
		crate.IsInstanced = true;
		crate.InstanceOwner = Story.OwningPlayer;
		crate.ShowOnlyToInstanceOwner = true;
		crateEntity = crate.EntityId;
		uint chestAliasId = Story.AliasNamed("supplyChest");
		if (chestAliasId != uint.MaxValue)
		{
			Story.FillAlias(chestAliasId, crateEntity);
		}
		// Same forward-only rule, using DropCompleteStage.
		ushort doneStage = (ushort)Story.BoundInt("DropCompleteStage", 50);
		if (doneStage != 0 && Story.CurrentStage < doneStage)
		{
			Story.SetStage(doneStage, true);
		}
	}

	private void SpawnVertibot(Vector3 dropPoint)
	{
		NPC_ npc = Story.World.DataService.Get<NPC_>(VertibotBase);
		if (npc == null)
		{
			return;
		}
		// The parse results are ignored, so a name that matches no member leaves the enum's
		// default value.
		Enum.TryParse("NPC_" + TypeHelpers.ToHex(VertibotBase), out FormIndexLists.NPCs npcIndex);
		Enum.TryParse("RACE_" + TypeHelpers.ToHex(npc.Race), out FormIndexLists.RaceList race);
		NPCDefinition definition = new()
		{
			npcID = VertibotBase,
			npc = npcIndex,
			templateNPC = default,
			race = race,
			position = dropPoint + new Vector3(9000.0f, 9000.0f, 4500.0f),
			spawnlocationCell = Story.OwnerActor?.LocationId ?? WorldStateService.Appalachia,
			realCellID = Story.OwnerActor?.LocationId ?? WorldStateService.Appalachia,
			resourceId = VertibotBase,
			health = 500.0f,
			Name = string.Empty
		};
		Actor vertibot = Story.World.NPCDataHelper.BuildNPC(definition, true);
		if (vertibot == null)
		{
			return;
		}
		vertibot.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
		{
			item.BehaviorComponent.FlyState = FlyState.Ground;
		});
		uint aliasId = Story.AliasNamed("Vertibot");
		if (aliasId != uint.MaxValue)
		{
			Story.FillAlias(aliasId, vertibot.EntityId);
		}
	}
}
