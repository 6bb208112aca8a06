/*
 * Reuses VaultRespiteZoneExitToggleButtonScript under this script name, forwarding VMAD data and
 * world state unchanged and adding nothing.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    public class V96_1_VaultRespiteZoneExitTBScript : VaultRespiteZoneExitToggleButtonScript
    {
        public V96_1_VaultRespiteZoneExitTBScript(
            Server76.Logic.ESM.SubSignatures.VMAD data,
            Server76.Logic.Services.ServiceClasses.WorldStateService world
        )
            : base(data, world)
        {
        }
    }
}
