/*
 * Registers a script type with no behaviour of its own; apart from an empty Dispose, every hook is
 * whatever ScriptBase provides.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultEventRadiusOverrideScript : ScriptBase
{
    public DefaultEventRadiusOverrideScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Dispose()
    {
    }
}
