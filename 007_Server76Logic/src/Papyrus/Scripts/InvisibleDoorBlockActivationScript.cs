/*
 * Turns off activation on each object this script is attached to when that object spawns. The Run
 * overloads and Dispose do nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class InvisibleDoorBlockActivationScript : ScriptBase
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            // This runs once, at spawn. Nothing here sets CanActivate back to true, and a null
            // object is ignored.
            if (tesObject != null)
                tesObject.CanActivate = false;
        }

        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        public InvisibleDoorBlockActivationScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
