/*
 * When an object carrying this script spawns, it reads BlockActivationOnInit, defaulting to false,
 * and clears the object's CanActivate flag if the value is true. A false or missing property
 * leaves CanActivate untouched rather than setting it to true.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultKeypadTargetScript : ScriptBase
{
	public override void OnObjectSpawn(TesObject target)
	{
		if (target == null)
			return;
		if (GetBooleanProperty("BlockActivationOnInit", false))
			target.CanActivate = false;
	}

	public override void Dispose()
	{
	}

	public DefaultKeypadTargetScript(VMAD data, WorldStateService world) : base(data, world)
	{
	}
}
