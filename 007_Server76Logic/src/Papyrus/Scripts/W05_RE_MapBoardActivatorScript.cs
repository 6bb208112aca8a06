/*
 * Placeholder behaviour for a script record: every entry point only writes an informational log
 * line saying the behaviour is missing, and does nothing else. Each of the four logging entry
 * points logs at most once per process, since its guard flag is static, shared by all instances of
 * the class and never reset.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_RE_MapBoardActivatorScript : ScriptBase
{
    /// <summary>
    /// Set on the first Init call; later calls from any instance skip the log.
    /// </summary>
    private static bool _stubLoggedInit;

    private static bool _stubLoggedRun;

    private static bool _stubLoggedRun2;

    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Info, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The message names the first script entry of the record, so ESMData.Scripts needs at
            // least one entry; the peer shows as username and account id.
            Logging.Write(LogLevel.Info, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Info, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Info, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }

    public W05_RE_MapBoardActivatorScript(
        VMAD esmData,
        WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
