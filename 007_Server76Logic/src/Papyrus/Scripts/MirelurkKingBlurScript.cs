/*
 * Fills every script entry point by writing one debug line the first time it is reached in the
 * process, and otherwise does nothing. The four static flags are shared by all instances, so later
 * instances stay silent once a flag is set. The messages take the script name from the first
 * script entry in the VMAD data passed to the constructor.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkKingBlurScript : ScriptBase
{
    /// <summary>
    /// Static and shared across instances; nothing in this class clears them.
    /// </summary>
    static bool _stubLoggedInit = false;
    static bool _stubLoggedRun = false;
    static bool _stubLoggedRun2 = false;
    static bool _stubLoggedRun3 = false;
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
            // Dereferences session.AccountInfo and ESMData.Scripts[0], so the first call needs
            // both to be present.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }
    public override void Dispose()
    {

    }
public MirelurkKingBlurScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
