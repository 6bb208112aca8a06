/*
 * Uses LinkedRefEnableOnActivateScriptBase with one change: LinkedIndex is fixed at 2, so the base
 * reads that index instead of its own value.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class MPScriptTestSyncPropertyKeyword : LinkedRefEnableOnActivateScriptBase
    {
        protected override int LinkedIndex => 2;

        public MPScriptTestSyncPropertyKeyword(VMAD data, WorldStateService world) : base(data, world)
        {
        }
    }
}
