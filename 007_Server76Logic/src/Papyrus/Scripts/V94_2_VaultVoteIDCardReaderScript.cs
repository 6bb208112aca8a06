/*
 * Inherits all behaviour unchanged from VaultIDCardReaderScript, passing through the same VMAD
 * data and world service.
 */
namespace Server76.Logic.Papyrus.Scripts;

public class V94_2_VaultVoteIDCardReaderScript(ESM.SubSignatures.VMAD data, Services.ServiceClasses.WorldStateService world)
    : VaultIDCardReaderScript(data, world)
{
}
