using Server76.Logic.Common;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// LC080ConditionalElevatorScript.psc — Whitespring Bunker elevators; stub.
/// </summary>
public class LC080ConditionalElevatorScript : ScriptBase
{
    #region Stubbed ScriptBase methods
    /// <summary>
    /// These four flags are never reset, so a long-running server logs each method only on its
    /// first use.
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

    public override void Run(Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    /// <summary>
    /// The actor variant logs the actor's entity id in hex, not the object's.
    /// </summary>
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
    /// There is no setup beyond the base constructor.
    /// </summary>
    public LC080ConditionalElevatorScript(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
