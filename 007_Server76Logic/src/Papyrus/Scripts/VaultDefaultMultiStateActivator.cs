/*
 * This class adds no members: all behaviour comes from DefaultMultiStateActivator, and the
 * constructor forwards the VMAD data and world service unchanged.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDefaultMultiStateActivator : DefaultMultiStateActivator
{
	public VaultDefaultMultiStateActivator(VMAD data, WorldStateService world) : base(data, world) { }
}
