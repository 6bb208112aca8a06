using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class ReconScopeEquippedEffectScript : ScriptBase
{
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            // Raising the flag first means a failed log write is not repeated on later calls.
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
        }
    }

    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // On the first call, ESMData.Scripts needs an entry and session.AccountInfo must be
            // set, or the index or the member access throws.
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Todo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
        }
    }

    /// <summary>
    /// No resources are held.
    /// </summary>
    public override void Dispose()
    {
    }

    public ReconScopeEquippedEffectScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
