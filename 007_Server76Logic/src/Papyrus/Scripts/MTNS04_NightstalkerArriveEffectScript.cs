/*
 * Supplies a server class for a Papyrus effect script that performs no game logic. Each of Init
 * and the three Run overloads writes a single Trace log entry the first time it is reached in the
 * process, then returns silently on later calls.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MTNS04_NightstalkerArriveEffectScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Shared across all instances because it is static, so Init is traced once per process rather
    /// than once per object.
    /// </summary>
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            // Flipped before logging, so a failing write still counts as logged and is not
            // retried.
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Trace, "Init called but method is not yet present.");
        }
    }

    private static bool _stubLoggedRun;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The script name is read from ESMData.Scripts[0], so at least one script record must
            // be present; the account name and id identify the player.
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    private static bool _stubLoggedRun2;
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    /// <summary>
    /// A flag separate from the other overloads lets the actor-based call log its own first use.
    /// </summary>
    private static bool _stubLoggedRun3;
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    /// <summary>
    /// No cleanup is needed; the class owns no per-instance state.
    /// </summary>
    public override void Dispose()
    {
    }
}
