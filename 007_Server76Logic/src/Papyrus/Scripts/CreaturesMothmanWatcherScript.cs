/*
 * Handles the engine's calls for one ESM-attached script by logging one informational line the
 * first time each entry point is reached. It does no other work, so Init, the Run overloads and
 * Dispose may come in any order.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

using Server76.Common;
namespace Server76.Logic.Papyrus.Scripts;

public class CreaturesMothmanWatcherScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// These flags are shared by all instances of the class. Later instances stay silent once an
    /// entry point has logged anywhere in the process.
    /// </summary>
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Nfo, "Init called but method is not yet present.");
        }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Nfo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // The script name is taken from the first VMAD script entry, which must exist. The
            // object is identified by its entity id in hex.
            Logging.Write(LogLevel.Nfo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Nfo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }
    public override void Dispose()
    {
    }
}
