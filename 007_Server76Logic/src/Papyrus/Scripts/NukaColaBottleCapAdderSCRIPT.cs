using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Magic-effect script for the Nuka-Cola Bottle Cap Adder effect: when the
/// effect starts on a player it adds a single bottle cap to the target's
/// inventory.
/// </summary>
public class NukaColaBottleCapAdderSCRIPT : ScriptBase
{
    public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster,
        float magnitude, uint duration)
    {
        uint caps = GetObjectProperty("Caps001");
        // Only session-bound targets receive anything, and only when Caps001 is set. Each effect
        // start adds exactly one cap.
        if (target?.IsSessionBound == true && caps != 0)
            worldStateService.Inventories.AddCurrency(target.EntityId, caps, 1);
    }

    public override void Dispose() { }

    public NukaColaBottleCapAdderSCRIPT(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
