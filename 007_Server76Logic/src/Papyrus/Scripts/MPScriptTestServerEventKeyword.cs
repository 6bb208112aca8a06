/*
 * Subclass of LinkedRefEnableOnActivateScriptBase with no members of its own beyond a constructor
 * forwarding VMAD data and world state.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class MPScriptTestServerEventKeyword : LinkedRefEnableOnActivateScriptBase
    {
        public MPScriptTestServerEventKeyword(VMAD data, WorldStateService world) : base(data, world)
        {
        }
    }
}
