/*
 * Adds nothing of its own; all behaviour comes from VaultDefault2StateActivator, given the same
 * record data.
 */
namespace Server76.Logic.Papyrus.Scripts;

public class V96_1_DeconMistVFXScript : VaultDefault2StateActivator
{
    public V96_1_DeconMistVFXScript(ESM.SubSignatures.VMAD data, Services.ServiceClasses.WorldStateService world)
        : base(data, world)
    {
    }
}
