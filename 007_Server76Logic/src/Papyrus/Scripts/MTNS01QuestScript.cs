/*
 * A quest script whose three Run overloads have empty bodies. Triggering it changes no state and
 * writes nothing to the log, unlike the warning stubs. The constructor only forwards the VMAD data
 * and the world state to ScriptBase.
 */
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.World.Classes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Common;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class MTNS01QuestScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject target) { }
        public override void Run(Actor actor, TesObject target) { }
        public override void Run(TesObject target) { }

        public MTNS01QuestScript(VMAD data, WorldStateService world) : base(data, world) { }
    }
}
