/*
 * For each object run, passes the object and the world state service to
 * DecalParentFollower.Follow, and reports that it polls on update; Init and Dispose do nothing.
 */
using Server76.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_DecalParentScript : ScriptBase
    {
        public override bool PollsOnUpdate => true;

        public override void Run(TesObject tesObject)
        {
            DecalParentFollower.Follow(worldStateService, tesObject);
        }

        public override void Init() { }
        public override void Dispose() { }

        public EN02_DecalParentScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
