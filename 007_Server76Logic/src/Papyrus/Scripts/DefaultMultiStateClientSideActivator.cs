using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Client-side variant of the multi-state activator.
/// </summary>
public sealed class DefaultMultiStateClientSideActivator : DefaultMultiStateActivator
{
	/// <summary>
	/// Adds nothing; spawn handling is the base class's.
	/// </summary>
	public DefaultMultiStateClientSideActivator(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
