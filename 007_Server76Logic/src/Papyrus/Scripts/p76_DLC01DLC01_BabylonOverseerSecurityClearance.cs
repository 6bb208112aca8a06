/*
 * On object spawn, runs LaserGridScript's spawn handling first, then passes the object, this
 * script's ESM data and the world state service to Vault51Access.ApplyClearanceLabel.
 */
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class p76_dlc01dlc01_babylonoverseersecurityclearance(
        ESM.SubSignatures.VMAD esmData,
        Services.ServiceClasses.WorldStateService worldStateService) : LaserGridScript(esmData, worldStateService)
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            base.OnObjectSpawn(tesObject);
            Vault51Access.ApplyClearanceLabel(tesObject, ESMData, worldStateService);
        }
    }
}
