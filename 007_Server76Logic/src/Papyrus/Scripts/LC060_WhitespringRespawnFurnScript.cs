using Server76.Logic.Common;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Whitespring respawn furniture — script declared, logic is a stub.
/// </summary>
public class LC060_WhitespringRespawnFurnScript : ScriptBase
{
    #region Stubbed ScriptBase methods
    /// <summary>
    /// There is one flag per logged method. Once a flag is set to true it stays true, so later
    /// calls of that method are silent.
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

    /// <summary>
    /// The message names the first script entry in the attached VMAD data, plus the session's
    /// account name and id.
    /// </summary>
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

    public override void Run(Logic.World.Classes.Actor actor, Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    /// <summary>
    /// This class holds no resources.
    /// </summary>
    public override void Dispose()
    {
    }
    #endregion

    public LC060_WhitespringRespawnFurnScript(Logic.ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
