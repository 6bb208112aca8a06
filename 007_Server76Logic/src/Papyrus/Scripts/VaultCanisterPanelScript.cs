/*
 * This panel takes canisters in and gives them back, with each outcome mapped to numbered states
 * held in script properties. On spawn an object without a state gets CurrentStateIndex. On
 * activation, the panel either returns the canister and enters the removal state, or takes one
 * canister from the actor and enters the insertion state. Failing both, it shows a message and
 * asks the client to play a failure sound. Transition also consults the AnimationStates array and
 * can schedule a follow-up state.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultCanisterPanelScript : VaultRaidScriptBase
{
	protected override string ScriptName => "VaultCanisterPanelScript";
	public override void OnObjectSpawn(TesObject tesObject)
	{
		var index = GetIntProperty("CurrentStateIndex", -1);
		// A missing or negative CurrentStateIndex leaves the object alone. An object that already
		// has a state keeps it.
		if (tesObject is null || index < 0) return;
		if (GetState(tesObject) is null) SetState(tesObject, (uint)index, false);
	}

	protected override void OnActivated(Actor actor, TesObject source)
	{
		if (GetBooleanProperty("DeferActivationProcessingToQuest") || GetBooleanProperty("IsBlockingActivations")) return;
		var canister = GetObjectProperty("Canister");
		// The default of -2 stands for an absent property, and both branches below require a value
		// of 0 or more.
		var insertion = GetIntProperty("InsertionState", -2);
		var removal = GetIntProperty("RemovalState", -2);
		var state = GetState(source);
		// Removal is checked first. When the panel is in the insertion state, the canister is
		// handed back if there is an actor and a nonzero canister form. The removal state is
		// entered even without an actor.
		if (GetBooleanProperty("AllowRemoval") && removal >= 0 && state is not null && (int)state.Value == insertion)
		{
			if (actor is not null && canister != 0) worldStateService.Inventories.AddItem(actor, canister, 1, -2, transferReason: ItemTransferReason.DropItem);
			Transition(source, removal); return;
		}
		if (GetBooleanProperty("AllowInsertion") && insertion >= 0 && HasItem(actor, canister))
		{
			worldStateService.Inventories.RemoveSome(actor.EntityId, canister, 1, true); Transition(source, insertion); return;
		}
		// This is reached when neither branch applies, for example when insertion is allowed but
		// the actor carries no canister.
		ShowMessage(actor, GetObjectProperty("CanisterPanelRequiresCanisterMessage"));
		if (actor is not null) CallClient(actor, source, "CanisterPanel_PlayFailureSound");
	}

	private void Transition(TesObject source, int state)
	{
		SetState(source, (uint)state, true);
		var (transitional, next, anim) = AnimationState(state);
		// Example: entering state 1 whose entry is transitional with PostTransitionState 2 sets 1
		// now and 2 after the animation delay. A non-transitional entry or a negative next index
		// schedules nothing.
		if (transitional && next >= 0) After(AnimSeconds(source, anim, 2), () => SetState(source, (uint)next, true));
	}

	private (bool Transitional, int Next, string Anim) AnimationState(int index)
	{
		// This uses the first property named AnimationStates across all script entries. Element i
		// is a struct describing state i.
		var states = ESMData?.Scripts?.SelectMany(script => script.Properties ?? Enumerable.Empty<VMAD.VmadPropertyStruct>())
			.FirstOrDefault(item => item.Propertyname == "AnimationStates")?.Data?.ScriptArray;
		// Missing data or an index out of range gives a non-transitional result, so Transition
		// only sets the state.
		if (states is null || index < 0 || index >= states.Count) return (false, -1, null);
		var transitional = false;
		var next = -1;
		string anim = null;
		foreach (var prop in states[index].Properties ?? new System.Collections.Generic.List<VMAD.VmadPropertyStruct>())
		{
			// If a name repeats, the later property wins. Missing data falls back to false, -1 and
			// null.
			if (prop.Propertyname == "IsTransitionalState") transitional = prop.Data?.BooleanData ?? false;
			if (prop.Propertyname == "PostTransitionState") next = prop.Data?.Int32Data ?? -1;
			if (prop.Propertyname == "StateStartAnim") anim = prop.Data?.LenStringData;
		}
		return (transitional, next, anim);
	}

	public VaultCanisterPanelScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
