/*
 * Gives Default1StateActivator's behaviour, unchanged, a second script name. The constructor only
 * forwards its two arguments to the base.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class TestRevised1StateActivator : Default1StateActivator
{
    public TestRevised1StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
