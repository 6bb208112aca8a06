/*
 * This class adds no members, so it behaves exactly as VaultDefaultMultiStateActivator and,
 * through it, DefaultMultiStateActivator.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultDefaultDestMultiStateActivator : VaultDefaultMultiStateActivator
{
	public VaultDefaultDestMultiStateActivator(VMAD data, WorldStateService world) : base(data, world) { }
}
