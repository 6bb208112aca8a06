/*
 * Reuses DeconArchScript under this script name, passing the VMAD data and world state service
 * through unchanged.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class WorkshopDeconArchScript : DeconArchScript
{
    public WorkshopDeconArchScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
