/*
 * On effect start, sets to 1 on the target the actor value whose form id is held in the
 * ProtectronInitializedStatus property. Init and the three Run overloads each write one debug line
 * on their first call in the process and otherwise do nothing. They use static flags shared across
 * all instances.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class abProtectronRaceScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// Each flag is set before its message is written. Because the flags are static, one call
    /// through any instance silences that entry point for all of them.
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
            // The Run messages read ESMData.Scripts[0], plus the session's AccountInfo or the
            // object's or actor's entity id. Those must be present.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void OnEffectStart(Actor target, TesObject host,
        Actor caster, float magnitude, uint duration)
    {
        // A property of 0 or a null target leaves the actor untouched. The value is written every
        // time the effect starts, not only the first time.
        uint state = GetObjectProperty("ProtectronInitializedStatus");
        if (target != null && state != 0)
            target.SetActorValue(state, 1.0f, true, 0f, 0f, 0f, 1);
    }

    public override void Dispose()
    {
    }

    public abProtectronRaceScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
