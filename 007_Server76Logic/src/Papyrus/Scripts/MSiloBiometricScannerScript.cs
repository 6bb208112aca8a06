/*
 * Reacts only when a player enters the furniture it is attached to. It hands the player and the
 * furniture to the silo startup object for this world, if one exists. The Run overloads, Init and
 * Dispose do nothing.
 */
using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;
public class MSiloBiometricScannerScript : ScriptBase
{

    public MSiloBiometricScannerScript(VMAD data, WorldStateService world)
        : base(data, world) { }

    public override void Init() { }
    public override void Dispose() { }

    public override void Run(TesObject target) { }
    public override void Run(AccountSession session, TesObject target) { }
    public override void Run(Actor player, TesObject target) { }

    public override void OnFurnitureEntered(Actor player, TesObject furniture)
    {
        // If For returns null, the call is skipped.
        MSiloStartup.For(worldStateService)?.UseResidential(player, furniture);
    }
}
