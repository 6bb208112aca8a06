/*
 * Entry points that only report, at error level, that they were called; Dispose does nothing. Each
 * entry point has its own static flag. Each message is therefore written at most once for the life
 * of the program, however many objects carry this script and however often they call it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;

public class SURV_DiseaseVectorEffectScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static, so it is shared by every instance: after the first Init call on any instance sets
    /// it, later Init calls log nothing.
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
            Logging.Write(LogLevel.Error, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Logs the script name from the first VMAD script entry, together with the session's
            // username and account ID.
            Logging.Write(LogLevel.Error, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // Uses its own flag, separate from the actor overload, so each Run overload reports
            // once on its own.
            Logging.Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose() { }
}
