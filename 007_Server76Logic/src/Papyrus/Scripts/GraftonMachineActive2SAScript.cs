/*
 * Adds no members: Default2StateActivator supplies all behaviour, given this VMAD record and world
 * state.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class GraftonMachineActive2SAScript : Default2StateActivator
{
    public GraftonMachineActive2SAScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
