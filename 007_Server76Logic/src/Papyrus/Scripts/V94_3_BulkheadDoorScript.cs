using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Vault 94 atrium bulkhead door; behaves as a plain two-state activator.
/// </summary>
public class V94_3_BulkheadDoorScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
    : Default2StateActivator(esmData, worldStateService)
{
}
