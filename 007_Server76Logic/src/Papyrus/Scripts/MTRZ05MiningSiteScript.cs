using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Mining-site activator - see <see cref="Default2StateActivator"/>.
/// </summary>
public class MTRZ05MiningSiteScript : Default2StateActivator
{
    /// <summary>
    /// Adds no behaviour of its own; all activation handling comes from the base class.
    /// </summary>
    public MTRZ05MiningSiteScript(VMAD data, WorldStateService world) : base(data, world) { }
}
