/*
 * Registers a script type with no effect. The session-based Run, Init and Dispose are overridden
 * with empty bodies, so these calls do nothing and log nothing. The other Run overloads are left
 * to ScriptBase.
 */
using System.Numerics;
using System.Security.AccessControl;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ENz04_SpawnTubeRefScript : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Init() { }
    public override void Dispose() { }

    public ENz04_SpawnTubeRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    { }
}
