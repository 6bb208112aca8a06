/*
 * Takes all its behavior from CreaturesMrHandySelfDestructScript and only forwards the VMAD data
 * and world state to that base constructor.
 */
using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;


namespace Server76.Logic.Papyrus.Scripts
{
    // Creatures/MrHandySelfDestructScript.pex, 17
    // Creatures/MrHandyselfDestructScript.pex, 17
    public class MrHandySelfDestructScript : CreaturesMrHandySelfDestructScript
    {
        public MrHandySelfDestructScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
