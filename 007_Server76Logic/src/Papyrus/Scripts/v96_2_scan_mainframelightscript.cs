/*
 * Reuses VaultDefaultMultiStateActivator under this name, forwarding VMAD data and world state
 * unchanged and adding no behaviour.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    public class V96_2_Scan_MainframeLightScript : VaultDefaultMultiStateActivator
    {
        public V96_2_Scan_MainframeLightScript(
            Server76.Logic.ESM.SubSignatures.VMAD data,
            Server76.Logic.Services.ServiceClasses.WorldStateService world
        )
            : base(data, world)
        {
        }
    }
}
