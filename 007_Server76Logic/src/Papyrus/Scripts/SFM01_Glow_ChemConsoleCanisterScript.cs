/*
 * Replaces the multi-state activator behaviour with logging only. Init and all three Run overloads
 * are overridden without calling the DefaultMultiStateActivator base. Activating the object
 * therefore runs none of the base class's handling for these entry points. Each one instead writes
 * one Stub-level log entry on its first call in the process and does nothing on later calls.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SFM01_Glow_ChemConsoleCanisterScript : DefaultMultiStateActivator
{
    /// <summary>
    /// The static flags are per entry point and shared by all instances of this class. They are
    /// never reset.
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
            Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Like the other overloads, this branch does not call the base Run. The first VMAD
            // script entry supplies the name, so it must exist.
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }
    public override void Dispose()
    {
    }

    public SFM01_Glow_ChemConsoleCanisterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
