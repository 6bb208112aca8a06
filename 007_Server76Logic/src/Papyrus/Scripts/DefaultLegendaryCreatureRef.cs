/*
 * All three Run overloads funnel into Run(TesObject), which ignores the actor and session
 * arguments. It skips any object that is not an Actor and hands an Actor to
 * EpicCreaturesScript.Convert together with the world state and the value 3.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Converts the scripted actor into a legendary by applying EpicCreaturesScript at tier 3.
/// </summary>
public class Defaultlegendarycreatureref : ScriptBase
{
	public override void Run(TesObject tesObject)
	{
		if (tesObject is Actor actor)
			EpicCreaturesScript.Convert(actor, worldStateService, 3);
	}

	public override void Run(Actor actor, TesObject tesObject) => Run(tesObject);

	public override void Run(Server76.Logic.NetworkHandling.AccountSession session, TesObject tesObject) =>
		Run(tesObject);

	public override void Dispose()
	{
	}

	public Defaultlegendarycreatureref(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
