/*
 * Handles the keypad switch-door script type by inheriting DefaultKeypadTargetScript unchanged. On
 * spawn its object is made unactivatable only when BlockActivationOnInit is true.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultKeypadSwitchDoorScript : DefaultKeypadTargetScript
{
	public DefaultKeypadSwitchDoorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
		worldStateService)
	{
	}
}
