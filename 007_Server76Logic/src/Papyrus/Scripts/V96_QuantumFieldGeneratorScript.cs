/*
 * Takes all of its behaviour from VaultDefaultMultiStateActivator, passing the VMAD data and world
 * state service straight to that base.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_QuantumFieldGeneratorScript : VaultDefaultMultiStateActivator
{
	public V96_QuantumFieldGeneratorScript(VMAD data, WorldStateService world)
		: base(data, world)
	{
	}
}
