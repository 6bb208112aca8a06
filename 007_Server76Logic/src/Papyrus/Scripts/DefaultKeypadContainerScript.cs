/*
 * Handles the keypad container script type by inheriting DefaultKeypadScript unchanged, so it
 * shares that class's static keypad detection and property reading.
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

public class Defaultkeypadcontainerscript : DefaultKeypadScript
{
	public Defaultkeypadcontainerscript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
		worldStateService)
	{
	}
}
