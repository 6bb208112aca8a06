using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Chain variant of DefaultEnableDisableTrigScript; it shares the base trigger behaviour.
/// </summary>
public class DefaultEnableDisableChainTrigScript : DefaultEnableDisableTrigScript
{
    /// <summary>
    /// Adds nothing of its own. Footprint contact, properties and enable/disable handling all come
    /// from DefaultEnableDisableTrigScript.
    /// </summary>
    public DefaultEnableDisableChainTrigScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
