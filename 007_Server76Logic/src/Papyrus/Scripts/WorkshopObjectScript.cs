/*
 * Accepts all three Run overloads and Dispose and does nothing in any of them, so objects carrying
 * this script keep their state. Init is not overridden here and is inherited from ScriptBase.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopObjectScript : ScriptBase
    {
        public WorkshopObjectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            //no-op  
        }

        public override void Run(TesObject tesObject)
        {
            //no-op
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            //no-op
        }

        public override void Dispose()
        {
            //no-op
        }
    }
}
