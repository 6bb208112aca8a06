/*
 * When a player or actor presses the fabricator, it consumes the object's activated flag and asks
 * the quest manager to accept the activation. If the quest manager accepts, it broadcasts
 * ClientFabricateCloth to clients with an animation time of 3000.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class Momfabricatoractivatorscript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject)
	{
		Press(session?.ActiveActor, tesObject);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Press(actor, tesObject);
	}

	private void Press(Actor actor, TesObject tesObject)
	{
		if (tesObject is null || !tesObject.IsActivated || actor is null)
			return;

		// The flag is cleared before the quest check, so a rejected activation still uses up the
		// press, and repeated Run calls act once per activation.
		tesObject.IsActivated = false;
		if (!worldStateService.QuestManager.TryQuestActivation(actor, tesObject))
			return;

		const float AnimationTime = 3000f;
		ClientScriptCalls.Broadcast(worldStateService, tesObject,
			"MoMFabricatorActivatorScript", "ClientFabricateCloth", AnimationTime);
	}

	public override void Init()
	{
	}

	public override void Dispose()
	{
	}

	public Momfabricatoractivatorscript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
