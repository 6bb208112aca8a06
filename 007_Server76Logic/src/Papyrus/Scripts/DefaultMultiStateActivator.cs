/*
 * Sets a spawned activator's starting animation state from its VMAD properties. On spawn it
 * chooses a state index, has the object manager track the object, writes that one index into the
 * object's script snapshot component, and optionally sets whether it can be activated. States come
 * from the AnimationStates struct array in order, so an index is a position in that array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultMultiStateActivator : ScriptBase
{
	/// <summary>
	/// BlockActivation takes effect only when EnableBlockActivation is true; otherwise CanActivate
	/// keeps whatever value it had.
	/// </summary>
	private sealed class StateDefinition
	{
		public string Name { get; set; }
		public bool EnableBlockActivation { get; set; }
		public bool BlockActivation { get; set; }
	}

	public override void OnObjectSpawn(TesObject tesObject)
	{
		if (tesObject == null || !TryGetInitialState(out int stateIndex, out StateDefinition selected))
			return;

		ObjectManager objectManager = worldStateService.ObjectManager;
		// The changes below go to the object that TrackObject returns, which need not be the
		// instance passed in. A null result stops the setup.
		TesObject trackedObject = objectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId,
			tesObject.ReferenceFormID, false, Vector3.Zero, Vector3.Zero, 0, tesObject.FormType,
			1.0f, false, false, 0, true);
		if (trackedObject == null)
			return;

		// The component is enabled on first use so that UpdateComponent has a component to update.
		if (!trackedObject.HasComponent<ScriptObjectSnapshotComponent>())
			trackedObject.EnableComponent<ScriptObjectSnapshotComponent>();

		// The synced state list holds exactly one entry, the chosen index, and its count is kept
		// in step. For example, index 2 gives [2] with a count of 1.
		var states = new List<uint> { (uint)stateIndex };
		trackedObject.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
		{
			item.CurrentSyncedStates = states;
			item.CurrentSyncedStatesCount = (ushort)states.Count;
		});

		if (selected.EnableBlockActivation)
			trackedObject.CanActivate = !selected.BlockActivation;
	}

	private bool TryGetInitialState(out int stateIndex, out StateDefinition selected)
	{
		List<StateDefinition> states = GetAnimationStates();
		// CurrentStateIndex defaults to 0. A StartStateName that matches a state name ignoring
		// case overrides it: with states [Closed, Open], StartStateName "open" gives index 1. An
		// unmatched name keeps the CurrentStateIndex value.
		stateIndex = GetIntProperty("CurrentStateIndex", 0);
		string startStateName = GetStringProperty("StartStateName");
		if (!string.IsNullOrEmpty(startStateName))
		{
			int start = states.FindIndex(state =>
				string.Equals(state.Name, startStateName, StringComparison.OrdinalIgnoreCase));
			if (start >= 0)
				stateIndex = start;
		}

		// An out-of-range index, which includes any index when AnimationStates is empty, makes
		// OnObjectSpawn skip tracking entirely.
		if (stateIndex < 0 || stateIndex >= states.Count)
		{
			selected = null;
			return false;
		}

		selected = states[stateIndex];
		return true;
	}

	private List<StateDefinition> GetAnimationStates()
	{
		// This takes the first AnimationStates property across all attached scripts, matched
		// ignoring case. A missing property yields an empty list.
		VMAD.VmadPropertyStruct property = ESMData?.Scripts?
			.SelectMany(script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
			.FirstOrDefault(item =>
				string.Equals(item.Propertyname, "AnimationStates", StringComparison.OrdinalIgnoreCase));

		var result = new List<StateDefinition>();
		List<VMAD.ScriptpropertiesStruct> structs = property?.Data?.ScriptArray ?? new();
		foreach (VMAD.ScriptpropertiesStruct item in structs)
		{
			var state = new StateDefinition();
			foreach (VMAD.VmadPropertyStruct field in item.Properties ??
			                                          new List<VMAD.VmadPropertyStruct>())
			{
				// Field names here are case-sensitive and unknown fields are ignored. A state
				// without StateName keeps a null Name, which never matches a non-empty
				// StartStateName.
				switch (field.Propertyname)
				{
					case "StateName":
						state.Name = field.Data?.LenStringData;
						break;
					case "EnableBlockActivation":
						state.EnableBlockActivation = field.Data?.BooleanData ?? false;
						break;
					case "BlockActivation":
						state.BlockActivation = field.Data?.BooleanData ?? false;
						break;
				}
			}

			result.Add(state);
		}

		return result;
	}

	public override void Dispose()
	{
	}

	public DefaultMultiStateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData,
		worldStateService)
	{
	}
}
