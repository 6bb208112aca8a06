using Server76.Logic.Common;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// lc080_MODUSRevealObjectScript.psc — MODUS facility reveal object; stub.
/// </summary>
public class LC080_MODUSRevealObjectScript : ScriptBase
{
    #region Stubbed ScriptBase methods
    /// <summary>
    /// These are class-level flags: the first instance to reach a method sets its flag for all
    /// other instances.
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
            Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
        }
    }

    public override void Run(Logic.NetworkHandling.AccountSession session, Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    /// <summary>
    /// The object overload logs the script name from the first VMAD entry and the object's entity
    /// id as rendered by TypeHelpers.ToHex.
    /// </summary>
    public override void Run(Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Logic.World.Classes.Actor actor, Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
    #endregion

    /// <summary>
    /// Only forwards its arguments to ScriptBase.
    /// </summary>
    public LC080_MODUSRevealObjectScript(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
