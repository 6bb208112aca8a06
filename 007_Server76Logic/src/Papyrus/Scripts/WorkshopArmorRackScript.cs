/*
 * Gives this script type Debug logging on the first call to Init and to each of the three Run
 * overloads, and does nothing else with the session, actor or object. The four static guards are
 * shared by every instance, so a message never repeats within a process. The script name comes
 * from the first script entry in the VMAD data, and callers are identified by account name and id
 * or by entity id in hex.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class WorkshopArmorRackScript : ScriptBase
{
    /// <summary>
    /// One flag per entry point; being static, each is set once for the whole process.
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
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Reads Username and Id from session.AccountInfo, so both must be reachable when this
            // overload is called.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString() });
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // Logs the entity id as hex text from TypeHelpers.ToHex.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId) });
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId) });
        }
    }

    /// <summary>
    /// Nothing to free, so Dispose is left empty.
    /// </summary>
    public override void Dispose()
    {
    }


    public WorkshopArmorRackScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
