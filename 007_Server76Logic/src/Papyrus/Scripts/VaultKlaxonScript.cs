/*
 * Takes all of its behaviour from VaultDefault2StateActivator and only forwards the VMAD data and
 * world service.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultKlaxonScript : VaultDefault2StateActivator
{
    public VaultKlaxonScript(VMAD data, WorldStateService world) : base(data, world) { }
}
