/*
 * Gives the repairable-actor script a handler whose session, object and actor Run overloads and
 * Dispose all return without acting, so calls routed here change no state.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DefaultRepairableActorScript(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession? session, TesObject tesObject)
        {
        }

        public override void Run(TesObject tesObject)
        {
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
        }

        public override void Dispose()
        {
        }
    }
}
