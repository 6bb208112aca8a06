/*
 * Adds nothing of its own; all behaviour comes from VaultDefaultMultiStateActivator, given the
 * same record data.
 */
namespace Server76.Logic.Papyrus.Scripts;

public class V96_1_CryoPipeScript : VaultDefaultMultiStateActivator
{
    public V96_1_CryoPipeScript(ESM.SubSignatures.VMAD data, Services.ServiceClasses.WorldStateService world)
        : base(data, world)
    {
    }
}
