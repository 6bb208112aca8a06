/*
 * Lets the script record be constructed and called while doing nothing but logging. Init and the
 * three Run overloads each write a Stubbed-level line on first use across the whole process,
 * guarded by their own static flag. Dispose releases nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class COMP_InitialQuestScript : ScriptBase
{
    /// <summary>
    /// Static, so the guard is process-wide rather than per object. Every instance after the first
    /// that calls Init stays silent.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public COMP_InitialQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,worldStateService) { }

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The flag flips before the message is built. If indexing Scripts[0] or reading
            // AccountInfo throws, that call fails and later calls return silently.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // The TesObject is used only for its hex-formatted entity id in the message.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
}
