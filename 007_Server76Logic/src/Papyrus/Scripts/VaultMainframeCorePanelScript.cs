/*
 * Takes all of its behaviour from VaultDefaultMultiStateActivator and only forwards the VMAD data
 * and world service.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultMainframeCorePanelScript : VaultDefaultMultiStateActivator
{
    public VaultMainframeCorePanelScript(VMAD data, WorldStateService world) : base(data, world) { }
}
