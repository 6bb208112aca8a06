/*
 * Activation becomes a timed pulse. Every Run overload calls Pulse. Pulse consumes the activated
 * flag, makes sure the object is tracked with a script snapshot component, and sets the active
 * network state. Five seconds later it sets the waiting state. Only an object whose IsActivated
 * flag is set does anything.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDefault1StateActivator : ScriptBase
{
	private const double DefaultPulseSeconds = 5.0;

	public override void Run(AccountSession session, TesObject tesObject)
	{
		Pulse(tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Pulse(tesObject);
	}

	public override void Run(TesObject tesObject)
	{
		Pulse(tesObject);
	}

	private void Pulse(TesObject target)
	{
		// The flag is cleared below, so each activation pulses once even if Run is called again
		// before the next activation.
		if (target == null || !target.IsActivated)
		{
			return;
		}

		target.IsActivated = false;
		// An entry already in ObjectManager is reused. Otherwise the object is tracked now, and if
		// that yields nothing the pulse stops.
		var tracked = worldStateService.ObjectManager[target.EntityId] ??
			worldStateService.ObjectManager.TrackObject(target.EntityId, target.ResourceId, target.ReferenceFormID, false, default, default, 0, target.FormType, 1f);
		if (tracked == null)
		{
			return;
		}

		if (!tracked.HasComponent<ScriptObjectSnapshotComponent>())
		{
			tracked.EnableComponent<ScriptObjectSnapshotComponent>();
		}

		// These fall back to 1 and 2 when the properties give no value.
		uint active = (uint)GetIntProperty("NetState_Active", 1);
		uint waiting = (uint)GetIntProperty("NetState_Waiting", 2);

		SetState(tracked, active);

		// Each pulse schedules its own reset. A pulse started within five seconds of another is
		// set to waiting when the earlier timer fires.
		worldStateService.TimerService.CreateTimer(DefaultPulseSeconds, _ =>
		{
			SetState(tracked, waiting);
		});
	}

	private static void SetState(TesObject target, uint state)
	{
		// A fresh single-element list replaces the synced states, and the count field is kept
		// equal to its length.
		var states = new System.Collections.Generic.List<uint> { state };
		target.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
		{
			item.CurrentSyncedStates = states;
			item.CurrentSyncedStatesCount = (ushort)states.Count;
		});
	}

	public override void Dispose()
	{
	}

	public VaultDefault1StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
