/*
 * When the scripted actor dies, this looks up the placed REFR record behind the script's object
 * and reads its linked reference at key 0. It then resolves that form to a live actor and kills
 * it. One info line is logged per kill.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;
using static Server76.Logic.Common.Logging;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// When the scripted actor dies, the actor held as its first linked reference
/// (linked ref 0 in its LinkedReferences) is killed as well.
/// </summary>
public class Defaultkillmylinkedrefondeathscript : ScriptBase
{
	public override void OnActorDeath(Actor deadActor, TesObject tesObject)
	{
		if (deadActor == null || tesObject == null)
			return;

		// A nonzero originalFormID is used to find the record; otherwise the runtime EntityId is
		// used as the form ID.
		uint sourceFormId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
		REFR refr = worldStateService.DataService.Get<REFR>(sourceFormId);
		// A missing record, no link at key 0, or a zero form ends the call without effect.
		if (refr?.Linkedreferences == null ||
		    !refr.Linkedreferences.TryGetValue(0, out uint rootRefForm) || rootRefForm == 0)
			return;

		// The lookup first searches objects in the dead actor's location by original form ID. It
		// then falls back to the actor manager with the same value, including when the first match
		// is not an Actor.
		Actor root = worldStateService.ObjectManager.GetByOriginalFormId(rootRefForm, deadActor.LocationId) as Actor
		             ?? worldStateService.ActorManager.GetActor(rootRefForm);
		// A root that is already dead is left alone, so SetDead and the log line run only for a
		// living target.
		if (root == null || root.IsDead)
			return;

		root.SetDead("DefaultKillMyLinkedRefOnDeath", false, false, false, false);

		Write(Server76.Logic.Common.LogLevel.Info, "Defaultkillmylinkedrefondeathscript: {0} killed linked actor {1}",
			deadActor.EntityId.ToHex(), root.EntityId.ToHex());
	}

	public override void Dispose()
	{
	}

	public Defaultkillmylinkedrefondeathscript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
		worldStateService)
	{
	}
}
