/*
 * Records one decoration choice per instance. Choose maps a button to an alias property, resolves
 * it through the host, enables that world reference, and reports the choice to the host with the
 * StageToSet value. Reset clears the choice so another one can be made.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class E01F_Fasnacht_Decorations : ScriptBase
{
    private bool decorated;
    public bool Decorated => decorated;

    public bool Choose(IFasnachtHost host, uint station, int button)
    {
        // Only buttons 0 to 2 are accepted. Button 1 builds the name DecorItem02, for example.
        if (decorated || button is < 0 or > 2) return false;
        uint decoration = host.AliasReference(GetAliasProperty($"DecorItem0{button + 1}"));
        if (decoration == 0) return false;
        // Once decorated is set, later calls return false until Reset. A zero alias result returns
        // false and leaves the flag clear.
        decorated = true;
        worldStateService.CellManager.SetWorldReferenceEnabled(decoration, true);
        host.Decorated(station, decoration, (ushort)GetIntProperty("StageToSet"));
        return true;
    }

    public void Reset() => decorated = false;
    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }

    public E01F_Fasnacht_Decorations(VMAD? esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
