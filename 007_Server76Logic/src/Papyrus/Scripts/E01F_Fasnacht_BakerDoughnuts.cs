/*
 * Donation script whose item form id comes from the Eggs property; the stack removal and the host
 * report are inherited from the base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class E01F_Fasnacht_BakerDoughnuts : E01F_FasnachtDonationScript
{
    protected override string ItemProperty => "Eggs";
    public E01F_Fasnacht_BakerDoughnuts(VMAD? esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
