/*
 * Ignores every call: all three Run overloads are empty and Dispose does nothing. Init is not
 * overridden, so the base ScriptBase behavior applies.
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
    // Creatures/MrHandyScript.pex, 17
    public class MrHandyScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
        }

        public override void Run(TesObject tesObject)
        {
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
        }

        public override void Dispose() { }

        public MrHandyScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
