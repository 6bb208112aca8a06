/*
 * Keeps a decal reference attached to its parent. The script opts into update polling, and on each
 * poll it hands the object to DecalParentFollower.Follow with the shared world state. Init and
 * Dispose do nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ENz01_DecalParentScript : ScriptBase
{
    public override bool PollsOnUpdate => true;

    /// <summary>Polled on update: keeps the decal with its parent.</summary>
    public override void Run(TesObject tesObject)
        => DecalParentFollower.Follow(worldStateService, tesObject);
    public override void Init() { }
    public override void Dispose() { }

    public ENz01_DecalParentScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    { }
}
