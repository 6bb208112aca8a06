/*
 * A breakable object is kept in one of two synced script states, broken (4) or fixed (1). On spawn
 * the object is tracked and forced to broken. Each activation flips the state, and a change to
 * fixed plays the FixSound property's sound to nearby clients. All three Run overloads share
 * ToggleState, which consumes IsActivated so that one activation toggles once.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDefaultBreakable2StateActivator : ScriptBase
{
	/// <summary>
	/// Only these two values are written. Any other stored value counts as not fixed, so the next
	/// toggle yields fixed.
	/// </summary>
	private const uint BrokenState = 4;
	private const uint FixedState = 1;
	private const float SoundRange = 4096;

	public override void OnObjectSpawn(TesObject tesObject)
	{
		if (tesObject == null)
		{
			return;
		}

		worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
			tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType, 1);
		var tracked = worldStateService.ObjectManager[tesObject.EntityId];
		if (tracked == null)
		{
			return;
		}

		if (!tracked.HasComponent<ScriptObjectSnapshotComponent>())
		{
			tracked.EnableComponent<ScriptObjectSnapshotComponent>();
		}

		// Spawning overwrites whatever states the tracked entry had, so a spawned object starts
		// broken.
		tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
		{
			item.CurrentSyncedStates = [BrokenState];
			item.CurrentSyncedStatesCount = 1;
		});
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		ToggleState(tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		ToggleState(tesObject);
	}

	public override void Run(TesObject tesObject)
	{
		ToggleState(tesObject);
	}

	private void ToggleState(TesObject tesObject)
	{
		// Nothing happens unless the object was activated and has VMAD data. On these exits the
		// flag is left as it is.
		if (tesObject is null || !tesObject.IsActivated || ESMData is null)
		{
			return;
		}

		tesObject.IsActivated = false;
		// Tracking is requested before the lookup, so an object not yet tracked is registered
		// before its state is read.
		worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
			tesObject.ReferenceFormID, false, default, default, 0, tesObject.FormType, 1);
		var tracked = worldStateService.ObjectManager[tesObject.EntityId];
		if (tracked == null)
		{
			return;
		}

		if (tracked.GetComponent<ScriptObjectSnapshotComponent>() == null)
		{
			tracked.EnableComponent<ScriptObjectSnapshotComponent>();
		}

		var current = tracked.GetComponent<ScriptObjectSnapshotComponent>()?.CurrentSyncedStates ?? [];
		// Example: states [1] become [4], and [4] or an empty list become [1].
		var newState = current.Contains(FixedState) ? BrokenState : FixedState;
		var states = new List<uint> { newState };
		tracked.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
		{
			item.CurrentSyncedStates = states;
			item.CurrentSyncedStatesCount = (ushort)states.Count;
		});

		if (newState == FixedState)
		{
			var soundId = GetObjectProperty("FixSound");
			// The sound form id is written as eight hex digits after SNDR_ and must match a
			// SoundDescriptors member. A zero id or an unmatched name plays nothing, but the state
			// still changes.
			if (soundId != 0 && Enum.TryParse($"SNDR_{soundId:X8}", out FormIndexLists.SoundDescriptors snd))
			{
				// Goes to players within 4096 units who already know the object.
				worldStateService.QueueAllInRange(tesObject.Position, SoundRange,
					MessageTransformer.New<PlaySoundMsg>(item =>
					{
						item.FormID = snd;
						item.SourceEntityID = tesObject.EntityId;
					}),
					requireEntityBase: tesObject.EntityId);
			}
		}

		// This is logged for every toggle, including when no sound was played.
		Logging.Write(LogLevel.Debug, "VaultDefaultBreakable2StateActivator: {0} -> {1}",
			TypeHelpers.ToHex(tesObject.EntityId), newState == FixedState ? "fixed" : "broken");
	}

	public override void Dispose()
	{
	}

	public VaultDefaultBreakable2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
