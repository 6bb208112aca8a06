using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// IDCardReaderScript that accepts any one of a set of cards (property
/// "IDCards" object array). 
/// </summary>
public class MultiIDCardReaderScript : IDCardReaderScript
{
    /// <summary>
    /// Returns the first card, in property order, of which the actor holds at least one. A null
    /// actor or an empty array gives false with card 0.
    /// </summary>
    protected override bool TryGetRequiredCard(Actor actor, out uint card)
    {
        foreach (uint candidate in GetObjectArrayProperty("IDCards"))
        {
            if (actor?.Inventory?.GetItem(candidate)?.Count is > 0)
            {
                card = candidate;
                return true;
            }
        }

        card = 0;
        return false;
    }

    public MultiIDCardReaderScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
