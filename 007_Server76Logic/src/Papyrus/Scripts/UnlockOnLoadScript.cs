/*
 * When an object spawns, clears its lock on the object and in its core snapshot component. The
 * lock is kept only when the UnlockIfQuestCompleted property is set and the object sits in an
 * owned, unshared instanced cell whose owner actor has not completed that quest.
 */
using System;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Cells;

namespace Server76.Logic.Papyrus.Scripts;

public class UnlockOnLoadScript : ScriptBase
{
	public override void OnObjectSpawn(TesObject tesObject)
	{
		if (tesObject == null)
		{
			return;
		}
		uint objectProperty = GetObjectProperty("UnlockIfQuestCompleted");
		// The low 14 bits of LocationId are masked off to form the instanced-cell key. If the cell
		// is missing, unowned or shared, or the owner actor is not found, the code falls through
		// and unlocks.
		if (objectProperty != 0 && worldStateService.CellManager.instancedCells.TryGetValue(tesObject.LocationId & 0xFFFFC000u, out var cell) && cell.Owner != 0 && !cell.Shared && worldStateService.ActorManager.TryGetActor(cell.Owner, out var actor) && !actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(objectProperty)))
		{
			return;
		}
		tesObject.IsLocked = false;
		tesObject.LockLevel = Server76.Common.Common.LockLevel.None;
		// Enables the core snapshot component first, so UpdateComponent has a component to write
		// the unlocked state into.
		if (!tesObject.HasComponent<TESObjectREFRCoreSnapshotComponent>())
		{
			tesObject.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
		}
		tesObject.UpdateComponent(delegate(TESObjectREFRCoreSnapshotComponent state)
		{
			state.Locked = false;
			state.LockLevel = Server76.Common.Common.LockLevel.None;
		});
	}

	public override void Dispose()
	{
	}

	public UnlockOnLoadScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
