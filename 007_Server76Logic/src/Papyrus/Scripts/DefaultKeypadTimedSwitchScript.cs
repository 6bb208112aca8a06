/*
 * Handles the timed keypad switch script type with DefaultKeypadTargetScript's spawn behaviour,
 * blocking activation only when BlockActivationOnInit is set.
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

public class DefaultKeypadTimedSwitchScript : DefaultKeypadTargetScript
{
	public DefaultKeypadTimedSwitchScript(VMAD data, WorldStateService world) : base(data, world)
	{
	}
}
