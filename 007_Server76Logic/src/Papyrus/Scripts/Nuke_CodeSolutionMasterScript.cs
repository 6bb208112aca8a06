using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Nuke_CodeSolutionMasterScript.psc.
///
/// When the object spawns, invalidates the shared Nuke Codes solution-board cache
/// for the silo group named by the SiloGroupID property.
/// </summary>
public class Nuke_CodeSolutionMasterScript : AuthoredTriggerScriptBase
{
    public Nuke_CodeSolutionMasterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

    /// <summary>
    /// Runs on every spawn, so each respawn drops the cached board for this silo group.
    /// </summary>
    public override void OnObjectSpawn(TesObject tesObject)
    {
        Nuke_Codes nukeCodesQuest = Nuke_Codes.Active(worldStateService);
        // With no active Nuke Codes quest, nothing is invalidated.
        nukeCodesQuest?.InvalidateBoard(GetIntProperty("SiloGroupID"));
    }

    /// <summary>
    /// The activation overloads are left empty; this class's work is in OnObjectSpawn.
    /// </summary>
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
}
