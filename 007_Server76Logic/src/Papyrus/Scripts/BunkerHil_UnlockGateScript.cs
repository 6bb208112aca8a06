using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Handles BunkerHil_UnlockGateScript: when its host trigger is entered, unlocks
/// the REFR referenced by the LinkCustom01 VMAD property and removes the trigger.
/// </summary>
public class BunkerHil_UnlockGateScript : ScriptBase
{
	/// <summary>
	/// The footprint volume decides when OnTriggerEnter fires for this trigger.
	/// </summary>
	public override TrapVolume ContactVolume => TrapVolume.Footprint;

	/// <summary>
	/// The trigger deletes itself after a successful unlock, so this runs once per trigger. Any
	/// early return leaves the trigger in place to fire again.
	/// </summary>
	public override void OnTriggerEnter(Actor actor, TesObject tesObject)
	{
		// The Deleted check stops a second entry from unlocking again once the trigger has been
		// removed.
		if (actor?.Session == null || tesObject == null || tesObject.Deleted)
		{
			return;
		}

		// Resolve the original REFR this object was spawned from.
		uint hostFormId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;

		// Find the linked gate REFR via the VMAD property.
		uint gateRefId = GetObjectProperty("LinkCustom01");
		REFR hostRefr = worldStateService.DataService.Get<REFR>(hostFormId);
		// Linkedreferences is keyed by the LinkCustom01 value and holds the gate's REFR id. A
		// missing key or a zero id means there is no gate.
		if (hostRefr?.Linkedreferences == null || !hostRefr.Linkedreferences.TryGetValue(gateRefId, out uint linkedRefId) || linkedRefId == 0)
		{
			return;
		}

		// Retrieve the gate REFR from the ESM so we can spawn it if needed.
		REFR gateRefr = worldStateService.DataService.Get<REFR>(linkedRefId);
		if (gateRefr == null)
		{
			return;
		}

		// Find or create the TesObject for the gate.
		TesObject gateObject = worldStateService.ObjectManager.GetByOriginalFormId(linkedRefId, actor.LocationId)
			?? worldStateService.ObjectManager.TryGet(linkedRefId)
			?? worldStateService.ObjectManager.TrackObject(
				linkedRefId,
				gateRefr.ResourceId,
				gateRefr.Reference,
				hasLocation: true,
				rotation: gateRefr.Rotation.ToVector3(),
				position: gateRefr.Position.ToVector3(),
				locationId: actor.LocationId,
				signature: worldStateService.DataService.GetSignatureByFormID(gateRefr.Reference)?.Signature ?? WorldSpaceSignature.REFR,
				scale: gateRefr.Scale > 0 ? gateRefr.Scale : 1f);
		// The gate is looked up in the actor's location first, then by id. It is tracked anew only
		// if both lookups miss, so an existing gate is reused rather than duplicated.
		if (gateObject == null)
		{
			return;
		}

		// Unlock the gate.
		gateObject.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
		gateObject.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
		{
			state.Locked = false;
			state.LockLevel = LockLevel.None;
		});

		// Remove this trigger.
		tesObject.Delete();

		Logging.Write(LogLevel.Trace,
			"BunkerHil_UnlockGateScript: trigger {0} unlocked linked gate {1}",
			hostFormId.ToHex(), linkedRefId.ToHex());
	}

	/// <inheritdoc/>
	public override void Dispose()
	{
	}

	public BunkerHil_UnlockGateScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
