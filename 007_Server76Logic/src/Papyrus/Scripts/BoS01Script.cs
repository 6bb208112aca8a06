/*
 * Answers each script entry point by writing one debug log line the first time that entry point is
 * reached, and otherwise changes nothing. The four flags are static, so every instance of this
 * class shares them. After the first Init, session Run, object Run or actor Run anywhere in the
 * process, later calls of that same overload stay silent. Each log line names the first script in
 * the VMAD data and the account or entity involved.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS01Script(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, nameof(Init) + " called but method is not yet present."); }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Reads the account name and ID from the session, so both the session and its account info
        // must be non-null when this overload first runs.
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
    }

    public override void Dispose()
    {
    }
}
